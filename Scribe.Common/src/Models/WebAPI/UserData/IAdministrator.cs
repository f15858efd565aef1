/*
 * Describes an administrator; Name joins the first and last names with a space.
 */
namespace Scribe.Common.Models.WebAPI.UserData;

public interface IAdministrator
{
    string Email { get; }
    string FirstName { get; }
    string LastName { get; }

    public string Name => this.FirstName + " " + this.LastName;
}
