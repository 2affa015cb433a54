/*
 * Yields a primary and a backup key string by Base64-decoding a constant and XOR-ing it byte by
 * byte with a fixed salt. A result is cached in a static field only when it decodes to non-blank
 * text. GetKey and HasEmbeddedKey share the primary cache, and GetBackupKey keeps its own. A null
 * result is never cached, so every later call decodes again.
 */
using System;

namespace SELTERO.Addin.Services
{
    /// <summary>
    /// Resolves the build-time-embedded LLM key (and a backup key) from the encoded Base64
    /// constants below. The decoded value is cached for the session.
    /// </summary>
    internal static class ApiKeyStore
    {
        private const string EncryptedKeyBase64 = "REPLACE_WITH_ENCRYPTED_KEY";
        private const string EncryptedBackupKeyBase64 = "REPLACE_WITH_ENCRYPTED_KEY";

        private static readonly byte[] Salt = System.Text.Encoding.UTF8.GetBytes("REPLACE_WITH_SALT");

        private static string _cached;
        private static string _backupCached;
        private static bool _initAttempted;

        private static string Decrypt(string base64)
        {
            if (string.IsNullOrEmpty(base64) || base64 == "REPLACE_WITH_ENCRYPTED_KEY")
            {
                return null;
            }

            try
            {
                byte[] bytes = Convert.FromBase64String(base64);
                if (bytes == null || bytes.Length == 0)
                {
                    return null;
                }

                byte[] result = new byte[bytes.Length];
                for (int i = 0; i < bytes.Length; i++)
                {
                    // The salt repeats cyclically. With a 4-byte salt, the fifth input byte (index
                    // 4) is XOR-ed with salt byte index 0, since 4 % 4 = 0.
                    result[i] = (byte)(bytes[i] ^ Salt[i % Salt.Length]);
                }

                // Leading and trailing NUL characters are stripped, so zero-padded output still
                // yields the bare text. Output that is blank after that counts as no key.
                string key = System.Text.Encoding.UTF8.GetString(result).Trim('\0');
                return string.IsNullOrWhiteSpace(key) ? null : key;
            }
            catch
            {
                // Malformed Base64 or any other decoding failure is reported as no key instead of
                // being thrown to the caller.
                return null;
            }
        }

        /// <summary>Returns the embedded key, or null when none is embedded.</summary>
        public static string GetKey()
        {
            if (_cached != null)
            {
                return _cached;
            }
            if (_initAttempted)
            {
                return null;
            }

            _initAttempted = true;
            _cached = Decrypt(EncryptedKeyBase64);
            if (_cached == null)
            {
                _initAttempted = false; // allow retry on subsequent read attempts
            }
            return _cached;
        }

        public static string GetBackupKey()
        {
            if (_backupCached != null)
            {
                return _backupCached;
            }

            _backupCached = Decrypt(EncryptedBackupKeyBase64);
            return _backupCached;
        }

        public static bool HasEmbeddedKey => GetKey() != null;
    }
}
