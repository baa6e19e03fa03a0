using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using TalveTro.Common.Configuration;
using TalveTro.Descifrar;
using TalveTro.Descifrar.Infrastructure;
using Xunit;

namespace TalveTro.Tests.Layers;

/// <summary>The keys come from the test seed appsettings.json embedded in this assembly.</summary>
public class CryptoTests
{
    // The servers' side of the codecs: AES-256-CBC, key SHA-256(secret), Base64(IV || ciphertext [|| HMAC]).
    private static string Encode(string plain, string secret, string macSecret, bool urlSafe)
    {
        using var aes = Aes.Create();
        aes.Key = SHA256.HashData(Encoding.UTF8.GetBytes(secret));
        var cipher = aes.EncryptCbc(Encoding.UTF8.GetBytes(plain), aes.IV);
        var payload = new MemoryStream();
        payload.Write(aes.IV);
        payload.Write(cipher);
        if (macSecret != null)
        {
            payload.Write(HMACSHA256.HashData(SHA256.HashData(Encoding.UTF8.GetBytes(macSecret)), payload.ToArray()));
        }
        var text = Convert.ToBase64String(payload.ToArray());
        return urlSafe ? text.TrimEnd('=').Replace('+', '-').Replace('/', '_') : text;
    }

    static CryptoTests() => LocalAppSettings.EnsureLoaded();

    [Fact]
    public void VpnPassword_FromServer_IsDecoded_AndTamperingIsRejected()
    {
        var encoded = Encode("vpn-pass-ÄÖ", LocalAppSettings.StrongMedication1, LocalAppSettings.StrongMedication2, false);
        Assert.Equal("vpn-pass-ÄÖ", Manager.Decrypt(encoded, true));

        var bytes = Convert.FromBase64String(encoded);
        bytes[20] ^= 1;
        Assert.Throws<CryptographicException>(() => Manager.Decrypt(Convert.ToBase64String(bytes), true));
    }

    [Fact]
    public void GrantCode_FromRedirect_IsDecoded()
    {
        var code = Encode("grant-code-0123456789", LocalAppSettings.HardMedication, null, true);
        Assert.Equal("grant-code-0123456789", DiseaseHelper.CureHardly(code));
    }

    [Fact]
    public void SymmetricManager_RoundTrips_AndRefusesAWrongKey()
    {
        var manager = new SymmetricManager();
        var cipher = manager.Encrypt("{\"Token\":\"abc\"}", "key-one");

        Assert.Equal("{\"Token\":\"abc\"}", manager.Decrypt(cipher, "key-one"));
        Assert.Throws<CryptographicException>(() => manager.Decrypt(cipher, "key-two"));
    }
}
