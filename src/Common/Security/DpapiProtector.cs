/*
 * Encrypts data with Windows DPAPI in two ways: strings for the current Windows user, stored as
 * Base64, and byte arrays for the whole machine with optional entropy. The settings helpers wrap
 * encrypted JSON behind a fixed prefix. On read they fall back to unprefixed JSON or "{}", so
 * callers never receive null.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace TalveTro.Common.Security
{
    public static class DpapiProtector
    {
        public const string SettingsFilePrefix = "PTCLDPAPI1:";

        public static string ProtectToBase64(string plaintext)
        {
            if (plaintext == null) plaintext = string.Empty;
            byte[] plainBytes = Encoding.UTF8.GetBytes(plaintext);
            // CurrentUser scope means only the same Windows account can decrypt the result.
            byte[] cipherBytes = ProtectedData.Protect(plainBytes, null, DataProtectionScope.CurrentUser);
            return Convert.ToBase64String(cipherBytes);
        }

        public static bool TryUnprotectFromBase64(string cipherBase64, out string plaintext)
        {
            plaintext = null;
            if (string.IsNullOrWhiteSpace(cipherBase64)) return false;
            try
            {
                byte[] cipher = Convert.FromBase64String(cipherBase64);
                // Bad Base64, data from another user and corrupted ciphertext all map to false,
                // and plaintext stays null in those cases.
                byte[] plain = ProtectedData.Unprotect(cipher, null, DataProtectionScope.CurrentUser);
                plaintext = Encoding.UTF8.GetString(plain);
                return true;
            }
            catch (FormatException) { return false; }
            catch (CryptographicException) { return false; }
            catch (ArgumentException) { return false; }
        }

        public static string ProtectSettingsPayload(string json)
        {
            // Null input is stored as an encrypted "{}". The prefix lets UnprotectSettingsPayload
            // tell encrypted values from plain JSON.
            return SettingsFilePrefix + ProtectToBase64(json ?? "{}");
        }

        public static string UnprotectSettingsPayload(string stored)
        {
            if (string.IsNullOrWhiteSpace(stored)) return "{}";

            if (stored.StartsWith(SettingsFilePrefix, StringComparison.Ordinal))
            {
                var b64 = stored.Substring(SettingsFilePrefix.Length);
                // A value that decrypts to an empty string is treated like a failure and yields
                // "{}".
                return TryUnprotectFromBase64(b64, out var json) && !string.IsNullOrEmpty(json)
                    ? json
                    : "{}";
            }

            var trimmed = stored.Trim();
            // Unprefixed text is accepted only if, once trimmed, it starts with '{' and ends with
            // '}'. The untrimmed original is returned, so "  {"a":1} " comes back with its spaces.
            return trimmed.StartsWith("{", StringComparison.Ordinal) && trimmed.EndsWith("}", StringComparison.Ordinal)
                ? stored
                : "{}";
        }

        public static byte[] ProtectLocalMachine(byte[] plaintext, byte[] optionalEntropy)
        {
            if (plaintext == null) plaintext = Array.Empty<byte>();
            // LocalMachine scope lets any account on this machine decrypt, and the same entropy
            // must be passed to TryUnprotectLocalMachine.
            return ProtectedData.Protect(plaintext, optionalEntropy, DataProtectionScope.LocalMachine);
        }

        public static bool TryUnprotectLocalMachine(byte[] cipher, byte[] optionalEntropy, out byte[] plaintext)
        {
            plaintext = null;
            if (cipher == null || cipher.Length == 0) return false;
            try
            {
                plaintext = ProtectedData.Unprotect(cipher, optionalEntropy, DataProtectionScope.LocalMachine);
                // An empty decrypted result returns false, but plaintext then still holds the
                // empty array.
                return plaintext != null && plaintext.Length > 0;
            }
            catch (CryptographicException) { return false; }
            catch (ArgumentException) { return false; }
        }
    }
}
