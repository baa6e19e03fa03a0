namespace TalveTro.Descifrar.Infrastructure
{
    /// <summary>
    /// Encrypts text at rest under a key string.
    /// </summary>
    public interface ISymmetricManager
    {
        string Encrypt(string plainText, string key);

        /// <summary>Throws CryptographicException when the key is not the one the text was encrypted with.</summary>
        string Decrypt(string cipherText, string key);
    }
}
