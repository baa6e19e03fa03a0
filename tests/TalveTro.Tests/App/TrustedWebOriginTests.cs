/*
 * Checks TrustedWebOrigin's rules. IsTrusted accepts https URIs on a listed host or its
 * subdomains, plus the runtime add-on URL's exact host when that URL is https. IsAllowedNavigation
 * accepts https pages and about:blank.
 */
using TalveTro.App.Helper;
using Xunit;
using AppCommon = TalveTro.App.Common;

namespace TalveTro.Tests.App;

public class TrustedWebOriginTests
{
    /// <summary>
    /// A plain-http URI, a host that merely ends in the listed name without a dot boundary, and a
    /// string without a scheme are all refused.
    /// </summary>
    [Theory]
    [InlineData("https://vpnprovider.example/", true)]
    [InlineData("https://a.b.pvpn.vpnprovider.example/", true)]
    [InlineData("http://vpnprovider.example/", false)]
    [InlineData("https://evilvpnprovider.example/", false)]
    [InlineData("vpnprovider.example", false)]
    public void IsTrusted_HttpsListedHostsAndTheirSubdomains(string? uri, bool trusted)
    {
        Assert.Equal(trusted, TrustedWebOrigin.IsTrusted(uri));
    }

    [Fact]
    public void IsTrusted_TheRuntimeAddonOrigin_WhenHttps_ExactHostOnly()
    {
        try
        {
            // Only the add-on URL's host counts, so the path and query are ignored, and subdomains
            // of that host are not trusted.
            AppCommon.SetAddonURL("https://shop.addons.test/buy?plan=1");
            Assert.True(TrustedWebOrigin.IsTrusted("https://shop.addons.test/done"));
            Assert.False(TrustedWebOrigin.IsTrusted("https://x.shop.addons.test/"));

            // Once the add-on URL is http, its host stops being trusted even for https pages.
            AppCommon.SetAddonURL("http://shop.addons.test/buy");
            Assert.False(TrustedWebOrigin.IsTrusted("https://shop.addons.test/done"));
        }
        finally
        {
            // Clearing the add-on URL keeps its origin from leaking into other tests.
            AppCommon.SetAddonURL(null);
        }
    }

    [Theory]
    [InlineData("about:blank", true)]
    [InlineData("https://any.other.test/page", true)]
    [InlineData("http://any.other.test/page", false)]
    [InlineData("", false)]
    public void IsAllowedNavigation_AnyHttpsPageOrBlank(string? uri, bool allowed)
    {
        // An empty string and plain-http pages are refused.
        Assert.Equal(allowed, TrustedWebOrigin.IsAllowedNavigation(uri));
    }
}
