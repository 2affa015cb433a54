/*
 * Protect encrypts a secret for the current Windows user and stores it as base64 after a 'dpapi:'
 * prefix, and Unprotect reverses that.
 */
using System.Security.Cryptography;
using System.Text;

namespace SELTERO.Addin.Services;

// Windows-bound protection for API keys. ProtectedData.Protect(CurrentUser) ties the ciphertext
// to the Windows user account — no passphrase to type, but the value won't decrypt on another
// machine or profile.
internal static class SecretProtector
{
    private const string Prefix = "dpapi:";

    public static string? Protect(string? plain)
    {
        // Returns null for empty input and for any encryption failure.
        if (string.IsNullOrEmpty(plain)) return null;
        try
        {
            var bytes = ProtectedData.Protect(Encoding.UTF8.GetBytes(plain), null, DataProtectionScope.CurrentUser);
            return Prefix + Convert.ToBase64String(bytes);
        }
        catch
        {
            return null;
        }
    }

    public static string? Unprotect(string? stored)
    {
        // Returns null for text without the prefix, invalid base64, data protected by another
        // user, or a blank result, so callers need only check for null.
        if (string.IsNullOrEmpty(stored) || !stored.StartsWith(Prefix, StringComparison.Ordinal)) return null;
        try
        {
            var bytes = ProtectedData.Unprotect(Convert.FromBase64String(stored.Substring(Prefix.Length)), null, DataProtectionScope.CurrentUser);
            var str = Encoding.UTF8.GetString(bytes);
            return string.IsNullOrWhiteSpace(str) ? null : str;
        }
        catch
        {
            return null;
        }
    }
}
