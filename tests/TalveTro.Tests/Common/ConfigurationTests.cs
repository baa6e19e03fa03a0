/*
 * Checks how app settings load: from the seed embedded in the test assembly, and with a
 * FileNotFoundException in a separate process that has neither store nor seed. It also checks the
 * DPAPI-backed config store, which reports failure where DPAPI is unavailable, and how stored
 * settings payloads are unwrapped.
 */
using System.Diagnostics;
using System.IO;
using TalveTro.Common.Configuration;
using TalveTro.Common.Security;
using Xunit;

namespace TalveTro.Tests.Common;

public class ConfigurationTests
{
    [Fact]
    public void EnsureLoaded_AppliesTheEmbeddedSeedWhenTheStoreIsUnavailable()
    {
        LocalAppSettings.EnsureLoaded();

        Assert.Equal("5b1f0c7e-3d2a-4c1b-9e8f-0a1b2c3d4e5f", LocalAppSettings.Guid);
        Assert.Equal("AuthTest", LocalAppSettings.DirectorySubKey);
        Assert.Equal("test-crypto-factor", LocalAppSettings.CryptoFactorKey);
    }

    [Fact]
    public void EnsureLoaded_ThrowsFileNotFoundWithNeitherStoreNorSeed()
    {
        // Runs a probe assembly in its own dotnet process, because settings load once per process
        // and this process already holds its seed. The probe is expected to print only the name of
        // the exception it caught.
        var probe = Path.Combine(Path.GetDirectoryName(typeof(ConfigurationTests).Assembly.Location)!, "SeedProbe.dll");
        using var process = Process.Start(new ProcessStartInfo("dotnet", $"\"{probe}\"") { RedirectStandardOutput = true })!;
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();

        Assert.Equal("FileNotFoundException", output.Trim());
    }

    [Fact]
    public void AppConfig_ReportsFailureWithoutThrowingWhereDpapiIsUnavailable()
    {
        // Load and save both return false rather than throwing, and blank JSON is refused as well.
        Assert.False(AppConfig.TryLoadJson(out var json));
        Assert.Null(json);
        Assert.False(AppConfig.SaveJson("{\"Guid\":\"x\"}"));
        Assert.False(AppConfig.SaveJson("  "));
    }

    /// <summary>
    /// Only text holding a JSON object is kept as is, surrounding whitespace included. An array or
    /// an empty string becomes {}.
    /// </summary>
    [Theory]
    [InlineData("  {\"a\":1}", "  {\"a\":1}")]
    [InlineData("{\"a\":1}\n", "{\"a\":1}\n")]
    [InlineData("[1,2]", "{}")]
    [InlineData("", "{}")]
    public void UnprotectSettingsPayload_KeepsPlainJsonObjectsAndOtherwiseGivesEmptyObject(string stored, string expected)
    {
        Assert.Equal(expected, DpapiProtector.UnprotectSettingsPayload(stored));
    }
}
