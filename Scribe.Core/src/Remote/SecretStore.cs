using System.Security.Cryptography;
using System.Text;

namespace Scribe.Core.Remote;

/// <summary>
/// The server key stored in settings: DPAPI-protected (current user) so it doesn't sit in the
/// settings file as plain text next to the meetings.
/// </summary>
public static class SecretStore
{
    // Never change this string: stored keys must keep decrypting.
    private static readonly byte[] Entropy = "TaldeLia.Scribe.ServerKey"u8.ToArray();

    public static string Protect(string secret) =>
        Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(secret), Entropy,
                                                     DataProtectionScope.CurrentUser));

    /// <summary>Null if the blob is empty or from another user/machine (so: re-pair the server).</summary>
    public static string? Unprotect(string? protectedValue)
    {
        if (string.IsNullOrEmpty(protectedValue)) return null;
        try
        {
            // ProtectedData is Windows-only; the blob decrypts only for the same user on the same
            // machine, with the same entropy.
            return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(protectedValue),
                                                                   Entropy, DataProtectionScope.CurrentUser));
        }
        catch (Exception e) when (e is CryptographicException or FormatException) { return null; }
    }
}
