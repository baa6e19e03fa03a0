using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using TalveTro.Common.Configuration;
using TalveTro.Descifrar;
using TalveTro.Descifrar.Infrastructure;
using Xunit;

namespace TalveTro.Tests.Layers;

/// <summary>
/// The codecs' error paths (the decodes themselves run in every sign-in and VPN key test against
/// the stand-in server). The keys come from the test seed appsettings.json embedded in this assembly.
/// </summary>
public class CryptoTests
{
    // The server's side of the VPN key codec: AES-256-CBC, key SHA-256(secret), Base64(IV || ciphertext || HMAC).
    private static string Encode(string plain, string secret, string macSecret)
    {
        using var aes = Aes.Create();
        aes.Key = SHA256.HashData(Encoding.UTF8.GetBytes(secret));
        var payload = new MemoryStream();
        payload.Write(aes.IV);
        payload.Write(aes.EncryptCbc(Encoding.UTF8.GetBytes(plain), aes.IV));
        payload.Write(HMACSHA256.HashData(SHA256.HashData(Encoding.UTF8.GetBytes(macSecret)), payload.ToArray()));
        return Convert.ToBase64String(payload.ToArray());
    }

    static CryptoTests() => LocalAppSettings.EnsureLoaded();

    [Fact]
    public void VpnPassword_Tampered_IsRejectedByItsMac()
    {
        var encoded = Encode("vpn-pass-ÄÖ", LocalAppSettings.StrongMedication1, LocalAppSettings.StrongMedication2);
        Assert.Equal("vpn-pass-ÄÖ", Manager.Decrypt(encoded, true));

        var bytes = Convert.FromBase64String(encoded);
        bytes[0] ^= 1;  // in the IV: without the MAC check this decodes, to other text
        Assert.Throws<CryptographicException>(() => Manager.Decrypt(Convert.ToBase64String(bytes), true));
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
