using TalveTro.Common.Security;
using Xunit;

namespace TalveTro.Tests;

public class SecureProcessTests
{
    [Theory]
    [InlineData("https://carrier.example/x", true)]
    [InlineData("https://cdn1.carrier.example/setup.exe", true)]
    [InlineData("https://a.b.carrier.example/", true)]
    [InlineData("http://carrier.example/x", false)]
    [InlineData("https://evilcarrier.example/x", false)]
    [InlineData("ftp://carrier.example/x", false)]
    [InlineData("not a url", false)]
    public void IsAllowedDownloadUrl_AppliesSchemeAndHostRules(string url, bool expected)
    {
        Assert.Equal(expected, SecureProcess.IsAllowedDownloadUrl(url));
    }
}
