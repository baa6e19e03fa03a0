namespace TalveTro.Descifrar
{
    /// <summary>
    /// Decodes the grant code that the sign-in server returns for the login code of the app's
    /// redirect URI (vpn://home/?code=...). Scheme (the server encodes the same way): Manager's "not strong"
    /// scheme, AES-256-CBC/PKCS7 with key SHA-256(UTF-8 LocalAppSettings.HardMedication), text =
    /// URL-safe Base64 of IV || ciphertext.
    /// </summary>
    public static class DiseaseHelper
    {
        public static string CureHardly(string code)
        {
            return Manager.Decrypt(code, false);
        }
    }
}
