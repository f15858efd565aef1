/*
 * Records whether the internet, the API and S3 were reachable, as an immutable value compared
 * field by field.
 */
namespace Scribe.Common.Models.WebAPI;

public struct WebServiceAvailability(bool internet, bool api, bool s3) : IEquatable<WebServiceAvailability>
{
    public bool InternetAvailable { get; } = internet;

    public bool IsAPIAvailable { get; } = api;

    public bool IsS3Available { get; } = s3;

    public override readonly bool Equals(object? obj) =>
        obj is WebServiceAvailability availability &&
        availability == this;

    public readonly bool Equals(WebServiceAvailability other) => this == other;

    /// <summary>
    /// Each flag adds a distinct bit, so the eight combinations hash to 0 through 7 without
    /// collision; internet and S3 up with the API down gives 1 + 4 = 5.
    /// </summary>
    public override readonly int GetHashCode() =>
        (this.InternetAvailable ? 1 : 0) +
        (this.IsAPIAvailable ? 2 : 0) +
        (this.IsS3Available ? 4 : 0);

    public static bool operator ==(WebServiceAvailability left, WebServiceAvailability right) =>
        left.InternetAvailable == right.InternetAvailable &&
        left.IsAPIAvailable == right.IsAPIAvailable &&
        left.IsS3Available == right.IsS3Available;

    public static bool operator !=(WebServiceAvailability left, WebServiceAvailability right) =>
        !(left == right);
}
