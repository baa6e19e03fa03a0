using System;
using System.Security.Cryptography;
using System.Text;

namespace TalveTro.Descifrar.Infrastructure
{
    /// <summary>
    /// AES-256-CBC with an HMAC-SHA256 over IV and ciphertext; both keys come from SHA-512 of the
    /// key string (first and second half). Text is Base64(IV || ciphertext || HMAC).
    /// </summary>
    public class SymmetricManager : ISymmetricManager
    {
        public string Encrypt(string plainText, string key)
        {
            DeriveKeys(key, out byte[] aesKey, out byte[] macKey);
            return Cipher.Encrypt(plainText, aesKey, macKey);
        }

        public string Decrypt(string cipherText, string key)
        {
            DeriveKeys(key, out byte[] aesKey, out byte[] macKey);
            return Cipher.Decrypt(cipherText, aesKey, macKey);
        }

        private static void DeriveKeys(string key, out byte[] aesKey, out byte[] macKey)
        {
            if (string.IsNullOrEmpty(key))
            {
                throw new ArgumentException("A key is required.", nameof(key));
            }
            byte[] hash;
            using (var sha = SHA512.Create())
            {
                hash = sha.ComputeHash(Encoding.UTF8.GetBytes(key));
            }
            aesKey = new byte[32];
            macKey = new byte[32];
            Buffer.BlockCopy(hash, 0, aesKey, 0, 32);
            Buffer.BlockCopy(hash, 32, macKey, 0, 32);
        }
    }
}
