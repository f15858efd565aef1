namespace Scribe.Common.Models;

/// <summary>
/// Strings taken from `WinDev 2025 - Default Browser Reqs.pdf`.
/// </summary>
public static class WindowsBrowserBundles
{
    /// <summary>
    /// Each value is joined from a publisher and an executable name with a double underscore and
    /// must be compared exactly as written.
    /// </summary>
    public const string Chrome = "Google LLC__chrome";
    public const string Edge = "Microsoft Corporation__msedge";
    public const string Firefox = "Mozilla Corporation__firefox";
}
