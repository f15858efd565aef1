/*
 * Gives a role value equality by its nullable Code, so two roles with the same code, or two roles
 * both without one, compare equal.
 */
using System.Text.Json.Serialization;

namespace Scribe.Common.Models.WebAPI.UserData;

public sealed class SuperOrganizationRole :
    IEquatable<SuperOrganizationRole>
{
    [JsonPropertyName("code")]
    public int? Code { get; set; }

    public override bool Equals(object? obj)
    {
        //Check for null and compare run-time types.
        if (obj is null || GetType() != obj.GetType())
        {
            return false;
        }
        else
        {
            return Equals((SuperOrganizationRole)obj);
        }
    }

    /// <summary>
    /// With a null other, other?.Code is null, so a role without a Code equals null here.
    /// </summary>
    public bool Equals(SuperOrganizationRole? other) => this.Code == other?.Code;

    /// <summary>
    /// A null Code hashes as 0, the same as Code 0, which still agrees with Equals.
    /// </summary>
    public override int GetHashCode() => this.Code.HasValue ? this.Code.GetValueOrDefault() : 0;

    /// <summary>
    /// The reference check makes two nulls equal; after it, a single null side gives false before
    /// Equals runs.
    /// </summary>
    public static bool operator ==(SuperOrganizationRole obj1, SuperOrganizationRole obj2)
    {
        if (ReferenceEquals(obj1, obj2))
        {
            return true;
        }
        else if (obj1 is null || obj2 is null)
        {
            return false;
        }
        else
        {
            return obj1.Equals(obj2);
        }
    }

    public static bool operator !=(SuperOrganizationRole obj1, SuperOrganizationRole obj2) => !(obj1 == obj2);
}
