// Stands in for the vendor's web API: the encodings its replies use, paired with the app's
// Descifrar codecs. AES-256-CBC/PKCS7 with a random IV, key = SHA-256(UTF-8 secret), payload =
// IV || ciphertext [|| HMAC-SHA256(macKey, IV || ciphertext)]. The secrets are the app's
// HardMedication / StrongMedication1 / StrongMedication2 settings (accounts.json "Keys", or the
// same names given on the command line).
using System.Security.Cryptography;
using System.Text;

static class Codec
{
    public static Dictionary<string, string> Keys = new();

    static byte[] Key(string name) => SHA256.HashData(Encoding.UTF8.GetBytes(Keys[name]));

    static byte[] Seal(string plain, byte[] key, byte[]? macKey)
    {
        using var aes = Aes.Create();
        aes.Key = key;
        var payload = aes.IV.Concat(aes.EncryptCbc(Encoding.UTF8.GetBytes(plain), aes.IV)).ToArray();
        return macKey is null ? payload : payload.Concat(HMACSHA256.HashData(macKey, payload)).ToArray();
    }

    /// <summary>The grant code as it travels to the app: URL-safe Base64, no MAC (DiseaseHelper.CureHardly).</summary>
    public static string EncodeGrantCode(string code) =>
        Convert.ToBase64String(Seal(code, Key("HardMedication"), null)).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>A VPN user's password as it travels to the app: Base64 with a MAC (Manager.Decrypt(text, true)).</summary>
    public static string EncodeVpnPassword(string password) =>
        Convert.ToBase64String(Seal(password, Key("StrongMedication1"), Key("StrongMedication2")));
}
