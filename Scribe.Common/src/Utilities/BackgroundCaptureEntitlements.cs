using System.Text;
using System.Text.Json;

namespace Scribe.Common.Utilities;

/// <summary>
/// Reads the background-capture products the back end granted from the access token's claims.
/// </summary>
public static class BackgroundCaptureEntitlements
{
    /// <summary>
    /// The claim holding the granted product names.
    /// </summary>
    public const string ProductsClaim = "background_capture_products";

    /// <summary>
    /// The names in the token's products claim; empty for a missing, malformed or unentitled token.
    /// The signature is the back end's to check, not the app's.
    /// </summary>
    public static IReadOnlyList<string> GetProductsFromAccessToken(string? accessToken)
    {
        var parts = accessToken?.Split('.');

        if (parts is not { Length: 3 })
        {
            return [];
        }

        try
        {
            var payload = parts[1].Replace('-', '+').Replace('_', '/');
            payload = payload.PadRight(payload.Length + ((4 - (payload.Length % 4)) % 4), '=');

            using var document = JsonDocument.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(payload)));

            return document.RootElement.TryGetProperty(ProductsClaim, out var products) && products.ValueKind == JsonValueKind.Array
                ? products.EnumerateArray().Where(i => i.ValueKind == JsonValueKind.String).Select(i => i.GetString()!).ToList()
                : [];
        }
        catch (Exception exception) when (exception is FormatException or JsonException or ArgumentException)
        {
            return [];
        }
    }
}
