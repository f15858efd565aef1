// Stand-in back end: the signed access tokens it issues and checks (HS256 JWTs).

using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ScribeBackend;

public sealed class Tokens
{
    private readonly byte[] key = RandomNumberGenerator.GetBytes(32);

    public TimeSpan AccessLifetime { get; set; } = TimeSpan.FromMinutes(15);

    /// <summary>
    /// An access token for the user, with the products their entitlement holds.
    /// </summary>
    public string Issue(UserRecord user)
    {
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var payload = new JsonObject
        {
            ["jti"] = Guid.NewGuid().ToString("N"),
            ["sub"] = user.ID,
            ["email"] = user.Email,
            ["iat"] = now,
            ["exp"] = now + (long)AccessLifetime.TotalSeconds,
            ["generation"] = user.TokenGeneration,
            ["background_capture_products"] = new JsonArray(user.Products.Select(i => (JsonNode)i!).ToArray())
        };
        var unsigned = $"{Encode("{\"alg\":\"HS256\",\"typ\":\"JWT\"}"u8.ToArray())}.{Encode(Encoding.UTF8.GetBytes(payload.ToJsonString()))}";

        return $"{unsigned}.{Encode(HMACSHA256.HashData(key, Encoding.ASCII.GetBytes(unsigned)))}";
    }

    /// <summary>
    /// The claims of a token this server signed that has not expired, else null.
    /// </summary>
    public JsonObject? Read(string? token)
    {
        var parts = token?.Split('.');

        if (parts is not { Length: 3 } ||
            !CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(parts[2]), Encoding.ASCII.GetBytes(Encode(HMACSHA256.HashData(key, Encoding.ASCII.GetBytes($"{parts[0]}.{parts[1]}"))))))
        {
            return null;
        }

        var claims = JsonNode.Parse(Decode(parts[1]))!.AsObject();

        return claims["exp"]!.GetValue<long>() > DateTimeOffset.UtcNow.ToUnixTimeSeconds() ? claims : null;
    }

    private static byte[] Decode(string text) =>
        Convert.FromBase64String(text.Replace('-', '+').Replace('_', '/').PadRight(text.Length + ((4 - (text.Length % 4)) % 4), '='));

    private static string Encode(byte[] bytes) => Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
