using System;
using TalveTro.Common.Configuration;

namespace TalveTro.Descifrar
{
    /// <summary>
    /// Decodes secrets that the vendor's servers send encoded (the VPN user's password).
    /// Scheme (the server encodes the same way), see Cipher: AES-256-CBC/PKCS7, random IV,
    /// Base64(IV || ciphertext [|| HMAC-SHA256]).
    /// - strong: AES key = SHA-256(UTF-8 LocalAppSettings.StrongMedication1), MAC key =
    ///   SHA-256(UTF-8 LocalAppSettings.StrongMedication2), the HMAC is present and checked.
    /// - not strong: AES key = SHA-256(UTF-8 LocalAppSettings.HardMedication), no HMAC (short
    ///   enough for a URL; see DiseaseHelper).
    /// </summary>
    public static class Manager
    {
        public static string Decrypt(string text, bool isStrong)
        {
            LocalAppSettings.EnsureLoaded();
            return isStrong
                ? Cipher.Decrypt(text, Cipher.Sha256(Secret(LocalAppSettings.StrongMedication1)), Cipher.Sha256(Secret(LocalAppSettings.StrongMedication2)))
                : Cipher.Decrypt(text, Cipher.Sha256(Secret(LocalAppSettings.HardMedication)), null);
        }

        private static string Secret(string value)
        {
            return string.IsNullOrEmpty(value) ? throw new InvalidOperationException("The decoding key is not configured.") : value;
        }
    }
}
