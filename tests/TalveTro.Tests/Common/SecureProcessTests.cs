using System.IO;
using TalveTro.Common.Security;
using Xunit;

namespace TalveTro.Tests.Common;

public class SecureProcessTests
{
    [Theory]
    [InlineData("https://carrier.example/x", true)]
    [InlineData("https://a.b.carrier.example/", true)]
    [InlineData("http://carrier.example/x", false)]
    [InlineData("https://evilcarrier.example/x", false)]
    [InlineData("https://portal.example/faq", false)]
    [InlineData("ftp://carrier.example/x", false)]
    [InlineData("not a url", false)]
    public void IsAllowedDownloadUrl_AppliesSchemeAndHostRules(string url, bool expected)
    {
        Assert.Equal(expected, SecureProcess.IsAllowedDownloadUrl(url));
    }

    [Fact]
    public void IsAllowedDownloadUrl_TakesExtraHostsTrimmedAndSkipsBlanks()
    {
        Assert.True(SecureProcess.IsAllowedDownloadUrl("https://help.portal.example/faq", " Portal.Example ", null, ""));
        Assert.False(SecureProcess.IsAllowedDownloadUrl("https://other.example/", null));
    }

    [Theory]
    [InlineData("http://host.example/a", true)]
    [InlineData(" https://host.example ", true)]
    [InlineData("file:///etc/passwd", false)]
    [InlineData("/relative", false)]
    [InlineData("", false)]
    public void TryGetSafeHttpUri_AcceptsOnlyAbsoluteHttp(string url, bool expected)
    {
        Assert.Equal(expected, SecureProcess.TryGetSafeHttpUri(url, out var uri));
        Assert.Equal(expected, uri != null);
    }

    [Fact]
    public void BuildQuotedArguments_QuotesValuesAndSkipsBlankFlags()
    {
        var args = SecureProcess.BuildQuotedArguments("/path", @"C:\a b\", "", "dropped", "/q", "say \"hi\"", "/last");
        Assert.Equal("/path \"C:\\a b\\\\\" /q \"say \\\"hi\\\"\" /last \"\"", args);
    }

    [Theory]
    [InlineData("sha256: ab-CD ef0123456789abcdef0123456789abcdef0123456789abcdef0123456789", "ABCDEF0123456789ABCDEF0123456789ABCDEF0123456789ABCDEF0123456789")]
    [InlineData("abcd", null)]
    [InlineData("zz23456789abcdef0123456789abcdef0123456789abcdef0123456789abcdef", null)]
    [InlineData(" ", null)]
    public void NormalizeSha256Hex_StripsPrefixAndSeparatorsAndRejectsBadDigests(string input, string expected)
    {
        Assert.Equal(expected, SecureProcess.NormalizeSha256Hex(input));
    }

    [Fact]
    public void StartExecutable_RefusesMissingNonExeAndUnsignedTargets()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        var script = Path.Combine(dir, "tool.sh");
        var exe = Path.Combine(dir, "tool.exe");
        File.WriteAllText(script, "echo");
        File.WriteAllText(exe, "not a signed program");

        Assert.False(SecureProcess.StartExecutable(Path.Combine(dir, "missing.exe")));
        Assert.False(SecureProcess.StartExecutable(script));
        Assert.False(SecureProcess.StartExecutable(exe, requireAuthenticode: true));
        Assert.False(SecureProcess.StartExecutable(exe, "a | b", elevated: true));
    }

    [Fact]
    public void EnforceModernTls_SetsTls12BaselineAndRaisesTheConnectionLimit()
    {
        System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls11;
        TlsConfig.EnforceModernTls();

        Assert.True(System.Net.ServicePointManager.SecurityProtocol.HasFlag(System.Net.SecurityProtocolType.Tls12));
        Assert.False(System.Net.ServicePointManager.SecurityProtocol.HasFlag(System.Net.SecurityProtocolType.Tls11));
        Assert.True(System.Net.ServicePointManager.DefaultConnectionLimit >= 20);
    }
}
