using System.Globalization;

namespace Scribe.Common.Extensions;

public static class UnixTimeSecondsExtensions
{
    /// <summary>
    /// Describes Unix seconds as a UTC time and how long ago it was, for example
    /// "2026-05-01 10:00:00 UTC (5 minutes ago)". Zero or less reads "never".
    /// </summary>
    public static string ToTimestampDescription(this long unixSeconds) => ToTimestampDescription(unixSeconds, DateTimeOffset.UtcNow);

    internal static string ToTimestampDescription(long unixSeconds, DateTimeOffset now)
    {
        if (unixSeconds <= 0)
        {
            return "never";
        }

        var time = DateTimeOffset.FromUnixTimeSeconds(unixSeconds);
        var age = now - time;
        var future = age < TimeSpan.Zero;
        age = age.Duration();

        var amount = age.TotalMinutes < 1 ? Unit((long)age.TotalSeconds, "second")
            : age.TotalHours < 1 ? Unit((long)age.TotalMinutes, "minute")
            : age.TotalDays < 1 ? Unit((long)age.TotalHours, "hour")
            : Unit((long)age.TotalDays, "day");

        return $"{time.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)} UTC ({amount} {(future ? "from now" : "ago")})";
    }

    private static string Unit(long count, string name) => count == 1 ? $"1 {name}" : $"{count} {name}s";
}
