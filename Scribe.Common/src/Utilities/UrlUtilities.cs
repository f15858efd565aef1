namespace Scribe.Common.Utilities;

/// <summary>
/// Reads deep links such as selvorio://update-application?silent&amp;t=abc.
/// </summary>
public static class UrlUtilities
{
    /// <summary>
    /// The part after the scheme up to the first '/', '?' or '#', lower-cased: "update-application".
    /// Null when it is empty.
    /// </summary>
    public static string? ExtractPath(string url)
    {
        var rest = StripScheme(url);
        var end = rest.IndexOfAny(['/', '?', '#']);
        var path = (end < 0 ? rest : rest[..end]).ToLowerInvariant();

        return path.Length == 0 ? null : path;
    }

    /// <summary>
    /// The query parameters, URL-decoded; a parameter without '=' gets an empty value, and of two
    /// with the same name the last wins.
    /// </summary>
    public static Dictionary<string, string> ExtractQueryParameters(string url)
    {
        var parameters = new Dictionary<string, string>();

        foreach (var pair in GetQuery(url).Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var separator = pair.IndexOf('=');
            var name = Uri.UnescapeDataString(separator < 0 ? pair : pair[..separator]);
            parameters[name] = separator < 0 ? string.Empty : Uri.UnescapeDataString(pair[(separator + 1)..].Replace('+', ' '));
        }

        return parameters;
    }

    /// <summary>
    /// True when the query names the parameter, with or without a value.
    /// </summary>
    public static bool HasQueryParameter(string url, string name) => ExtractQueryParameters(url).ContainsKey(name);

    private static string GetQuery(string url)
    {
        var start = url.IndexOf('?');

        if (start < 0)
        {
            return string.Empty;
        }

        var end = url.IndexOf('#', start);

        return end < 0 ? url[(start + 1)..] : url[(start + 1)..end];
    }

    private static string StripScheme(string url)
    {
        var schemeEnd = url.IndexOf("://", StringComparison.Ordinal);

        return schemeEnd < 0 ? url : url[(schemeEnd + 3)..];
    }
}
