namespace Scribe.Common.Utilities;

public static class ApplicationBundleUtilities
{
    /// <summary>
    /// The executable part of a bundle id: trimmed, lower-cased and without ".exe", so
    /// "chrome.exe" gives "chrome". Null gives an empty string.
    /// </summary>
    public static string NormalizeBundleComponent(string? component)
    {
        var normalized = (component ?? string.Empty).Trim().ToLowerInvariant();

        return normalized.EndsWith(".exe", StringComparison.Ordinal) ? normalized[..^4] : normalized;
    }
}
