/*
 * Encrypt writes a fresh IV, then the AES ciphertext, then an optional HMAC over both into one
 * stream and Base64-encodes it. Decrypt reverses this: it normalises the text, checks the length
 * against the block layout, compares the trailing HMAC, and only then decrypts using the payload's
 * first 16 bytes as IV. Sha256 turns a text secret into the 32-byte key both methods take, and
 * passing a null macKey on both sides selects the envelope without a MAC.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace TalveTro.Descifrar
{
    /// <summary>
    /// The AES envelope that the codecs share: AES-256-CBC with PKCS7 padding and a random 16-byte
    /// IV, payload = IV || ciphertext, followed by HMAC-SHA256(macKey, IV || ciphertext) when a
    /// MAC key is given. Text travels as Base64; the URL-safe alphabet ('-', '_', no padding) is
    /// accepted as well.
    /// </summary>
    internal static class Cipher
    {
        private const int IvSize = 16, MacSize = 32;

        internal static byte[] Sha256(string secret)
        {
            using (var sha = SHA256.Create())
            {
                // Null is hashed as an empty string; the 32-byte digest is exactly the size of an
                // AES-256 key.
                return sha.ComputeHash(Encoding.UTF8.GetBytes(secret ?? string.Empty));
            }
        }

        internal static string Encrypt(string plainText, byte[] key, byte[] macKey)
        {
            using (var aes = Aes.Create())
            {
                aes.Key = key;
                // A new IV is generated on every call, so encrypting the same text twice gives
                // different output.
                aes.GenerateIV();
                using (var encryptor = aes.CreateEncryptor())
                using (var output = new MemoryStream())
                {
                    output.Write(aes.IV, 0, IvSize);
                    byte[] plain = Encoding.UTF8.GetBytes(plainText ?? string.Empty);
                    byte[] cipher = encryptor.TransformFinalBlock(plain, 0, plain.Length);
                    output.Write(cipher, 0, cipher.Length);
                    if (macKey != null)
                    {
                        // At this point the stream holds IV || ciphertext, so the MAC covers
                        // exactly the bytes Decrypt recomputes it over.
                        byte[] mac = Mac(macKey, output.ToArray(), (int)output.Length);
                        output.Write(mac, 0, mac.Length);
                    }
                    return Convert.ToBase64String(output.ToArray());
                }
            }
        }

        /// <summary>Throws CryptographicException when the text is not a payload for this key.</summary>
        internal static string Decrypt(string text, byte[] key, byte[] macKey)
        {
            byte[] payload = FromBase64(text);
            // length counts IV and ciphertext only; a payload shorter than the MAC makes it small
            // or negative, and the next check rejects it before any indexing.
            int length = payload.Length - (macKey != null ? MacSize : 0);
            // CBC with PKCS7 always yields whole 16-byte blocks, at least one: a 5-byte text gives
            // 16 bytes, so the payload is 16 + 16 + 32 = 64 bytes with a MAC.
            if (length < IvSize + 16 || (length - IvSize) % 16 != 0)
            {
                throw new CryptographicException("Not an encrypted payload.");
            }
            if (macKey != null)
            {
                byte[] expected = Mac(macKey, payload, length);
                // Every byte is compared and the differences are OR-ed together, so the loop does
                // the same work wherever the first mismatch lies.
                int diff = 0;
                for (int i = 0; i < MacSize; i++)
                {
                    diff |= expected[i] ^ payload[length + i];
                }
                if (diff != 0)
                {
                    throw new CryptographicException("The payload does not authenticate with this key.");
                }
            }
            using (var aes = Aes.Create())
            {
                aes.Key = key;
                byte[] iv = new byte[IvSize];
                Buffer.BlockCopy(payload, 0, iv, 0, IvSize);
                aes.IV = iv;
                using (var decryptor = aes.CreateDecryptor())
                {
                    return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(payload, IvSize, length - IvSize));
                }
            }
        }

        private static byte[] Mac(byte[] macKey, byte[] data, int count)
        {
            using (var hmac = new HMACSHA256(macKey))
            {
                return hmac.ComputeHash(data, 0, count);
            }
        }

        private static byte[] FromBase64(string text)
        {
            string base64 = (text ?? string.Empty).Trim().Replace('-', '+').Replace('_', '/');
            // Restores the padding: 86 unpadded characters get (4 - 86 % 4) % 4 = 2 '=' signs,
            // making 88; a length already divisible by 4 gets none.
            return Convert.FromBase64String(base64.PadRight(base64.Length + (4 - base64.Length % 4) % 4, '='));
        }
    }
}
