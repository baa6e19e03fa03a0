/*
 * Round-trips login settings through SettingsProvider. The saved values are read back raw through
 * SettingsStore to show the password is stored encrypted, then through a second provider that
 * decrypts it.
 */
using TalveTro.Descifrar;
using TalveTro.Descifrar.Infrastructure;
using TalveTro.Service.Helper;
using Xunit;

namespace TalveTro.Tests.Layers;

public class SettingsProviderTests
{
    [Fact]
    public void Values_RoundTripThroughTheUserSettingsFile_WithThePasswordEncrypted()
    {
        var provider = new SettingsProvider(new SymmetricManager());
        try
        {
            provider.Username = "user@example.com";
            provider.Password = "s3cret";
            provider.LoginMethod = "Email";
            provider.IsUserloginWithAuthAfterUpdate = true;
            provider.SaveSettings();

            var file = new SettingsStore();
            Assert.Equal("user@example.com", file.Username);
            // The stored password differs from the plain text but is not empty, so it was written
            // in encrypted form.
            Assert.NotEqual("s3cret", file.Password);
            Assert.NotEmpty(file.Password);

            var again = new SettingsProvider(new SymmetricManager());
            Assert.Equal("s3cret", again.Password);
            Assert.Equal("Email", again.LoginMethod);
            Assert.True(again.IsUserloginWithAuthAfterUpdate);
        }
        finally
        {
            // Reset in finally so the shared user settings do not keep these test values for other
            // tests.
            provider.Username = provider.Password = provider.LoginMethod = string.Empty;
            provider.IsUserloginWithAuthAfterUpdate = false;
        }
    }
}
