/*
 * Checks SecureProcess's input rules: which download URLs are allowed by scheme and host, and
 * which strings count as absolute HTTP URIs. It also covers how command-line arguments are quoted,
 * how SHA-256 digests are normalized and which files may be started, along with the TLS floor
 * TlsConfig sets.
 */
using System;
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
    public void IsAllowedDownloadUrl_AppliesSchemeAndHostRules(string url, bool expected)
    {
        // Subdomains of the allowed host pass. Plain HTTP fails, and so does a host that only ends
        // in the same letters without a dot boundary.
        Assert.Equal(expected, SecureProcess.IsAllowedDownloadUrl(url));
    }

    [Fact]
    public void IsAllowedDownloadUrl_TakesExtraHostsTrimmedAndSkipsBlanks()
    {
        // Extra hosts are trimmed and matched without regard to case, and null or empty entries
        // are skipped. Passing only null allows no other host.
        Assert.True(SecureProcess.IsAllowedDownloadUrl("https://help.portal.example/faq", " Portal.Example ", null, ""));
        Assert.False(SecureProcess.IsAllowedDownloadUrl("https://other.example/", null));
    }

    [Theory]
    [InlineData(" http://host.example/a ", true)]
    [InlineData("file:///etc/passwd", false)]
    [InlineData("relative/path", false)]
    [InlineData("", false)]
    public void TryGetSafeHttpUri_AcceptsOnlyAbsoluteHttp(string url, bool expected)
    {
        // A true result always comes with a non-null uri. Surrounding whitespace is tolerated, but
        // file and relative URLs are not.
        Assert.Equal(expected, SecureProcess.TryGetSafeHttpUri(url, out var uri));
        Assert.Equal(expected, uri != null);
    }

    [Fact]
    public void BuildQuotedArguments_QuotesValuesAndSkipsBlankFlags()
    {
        // Arguments come in flag/value pairs, and a blank flag drops its value. Values are quoted,
        // with inner quotes escaped and a trailing backslash doubled. The last flag has no value,
        // so it gets an empty quoted one.
        var args = SecureProcess.BuildQuotedArguments("/path", @"C:\a b\", "", "dropped", "/q", "say \"hi\"", "/last");
        Assert.Equal("/path \"C:\\a b\\\\\" /q \"say \\\"hi\\\"\" /last \"\"", args);
    }

    [Theory]
    [InlineData("sha256: ab-CD ef0123456789abcdef0123456789abcdef0123456789abcdef0123456789", "ABCDEF0123456789ABCDEF0123456789ABCDEF0123456789ABCDEF0123456789")]
    [InlineData("abcd", null)]
    [InlineData("zz23456789abcdef0123456789abcdef0123456789abcdef0123456789abcdef", null)]
    [InlineData(" ", null)]
    public void NormalizeSha256Hex_StripsPrefixAndSeparatorsAndRejectsBadDigests(string input, string? expected)
    {
        Assert.Equal(expected, SecureProcess.NormalizeSha256Hex(input));
    }

    [Fact]
    public void StartExecutable_RefusesNonExeAndUnsignedTargets()
    {
        // Both files run here (shell scripts), so each refusal below is the rule's, not the OS's.
        // (An elevated start goes through the shell's runas, which never starts here, so its
        // metacharacter rule can't be told apart from that failure.)
        var dir = Directory.CreateTempSubdirectory().FullName;
        var script = Path.Combine(dir, "tool.sh");
        var exe = Path.Combine(dir, "tool.exe");
        File.WriteAllText(script, "#!/bin/sh\nexit 0\n");
        File.SetUnixFileMode(script, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        File.Copy(script, exe);
        try
        {
            // The .exe copy starts, while the same script under a .sh name is refused by its
            // extension. The .exe is also refused when a signature is required, since a copied
            // script carries none.
            Assert.True(SecureProcess.StartExecutable(exe));
            Assert.False(SecureProcess.StartExecutable(script));
            Assert.False(SecureProcess.StartExecutable(exe, requireAuthenticode: true));
        }
        finally
        {
            Directory.Delete(dir, true);
        }
    }

    [Fact]
    public void EnforceModernTls_SetsTls12BaselineAndRaisesTheConnectionLimit()
    {
        // Starting from TLS 1.1 alone shows that the call both adds 1.2 and removes 1.1.
        System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls11;
        TlsConfig.EnforceModernTls();

        Assert.True(System.Net.ServicePointManager.SecurityProtocol.HasFlag(System.Net.SecurityProtocolType.Tls12));
        Assert.False(System.Net.ServicePointManager.SecurityProtocol.HasFlag(System.Net.SecurityProtocolType.Tls11));
        Assert.True(System.Net.ServicePointManager.DefaultConnectionLimit >= 20);
    }
}
