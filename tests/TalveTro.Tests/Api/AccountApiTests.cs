/*
 * Drives account-facing client calls against the shared server fixture and checks the reply bodies
 * and headers. Each test that needs an account signs in itself through the fixture, then calls the
 * dialer service. Every class in the "api" collection shares one fixture instance, so one server
 * process and one authentication manager serve them all. The caching test points the process-wide
 * app data folder at a new folder. It then reads the cache through a provider with no listening
 * address, to show that earlier copies are still served.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using TalveTro.Core.Interfaces;
using TalveTro.Descifrar;
using TalveTro.Entity.Models.DTO;
using TalveTro.Service.Services;
using Xunit;
using ServiceCommon = TalveTro.Service.Helper.Common;

namespace TalveTro.Tests.Api;

[Collection("api")]
public class AccountApiTests(ApiServerFixture api)
{
    [Fact]
    public async Task VpnKey_DecodesToTheVpnUsersPassword()
    {
        await api.SignIn("ada@example.test", "Lamp-Orchid-42");
        // The VPN key is requested with the signed-in account's user id from its current access
        // token.
        var uuid = (await api.Manager.GetAccessToken()).UserId;

        var key = await api.Dialer.GetAuthenticationKeyByUserName("greyheron", uuid);

        // The key's password field comes back encrypted, and decrypting it with the flag set must
        // yield greyheron's plain password.
        Assert.Equal("Fjord*Canvas-17", Manager.Decrypt(key.body.password, true));
    }

    [Fact]
    public async Task SupportTicket_IsCreated_WithATicketId()
    {
        await api.SignIn("bruno@example.test", "Quiet-Meadow-7");

        var reply = await api.Dialer.CreateTicketInZendesk("The tunnel drops every hour.", "Support Ticket");

        Assert.Equal("success", reply.body.status);
        Assert.False(string.IsNullOrEmpty(reply.body.ticket_id));
    }

    [Fact]
    public async Task ForceUpdate_IsForced_BelowTheMinimumVersion()
    {
        // Sets the process-wide product version to 0.9.0 and leaves it set. The reply must report
        // forcedVersion 1 and a version greater than 0.9.0.
        ServiceCommon.ProductFileVersion = "0.9.0";

        var reply = await api.Dialer.GetForceUpdate();

        Assert.Equal(1, reply.body.forcedVersion);
        Assert.True(new Version(reply.body.version) > new Version("0.9.0"));
    }

    [Fact]
    public async Task SetupDevices_ListsTheDownloads()
    {
        var reply = await api.Dialer.GetSetupOtherDevices();

        // Exactly three entries are expected, in this order, and each download link must use
        // https.
        Assert.Equal(new[] { "iOS", "Android", "Mac" }, reply.body.setup_devices.Select(d => d.title));
        Assert.All(reply.body.setup_devices, d => Assert.StartsWith("https://", d.url));
    }

    [Fact]
    public async Task DedicatedIpSession_IsKilled()
    {
        await api.SignIn("ada@example.test", "Lamp-Orchid-42");
        // The key is requested for purpleotter before the profile is read for its dedicated IP.
        // The connection check that follows expects that IP to show as connected.
        await api.Dialer.GetAuthenticationKeyByUserName("purpleotter", (await api.Manager.GetAccessToken()).UserId);
        var ip = (await api.Dialer.GetUserProfile()).body.DedicatedIpDetail.ip;
        Assert.True((await api.Dialer.GetDedicatedIPConnectionDetail(ip)).body.connected);

        // The kill must answer with header code 200, and a fresh connection check must then report
        // the IP as disconnected.
        var kill = await api.Dialer.KillDedicatedIpSession(ip);

        Assert.Equal(200, kill.header.response_code);
        Assert.False((await api.Dialer.GetDedicatedIPConnectionDetail(ip)).body.connected);
    }

    /// <summary>
    /// Points every URL at loopback port 0, so each request fails to connect. The client id and
    /// redirect match the fixture's values.
    /// </summary>
    private sealed class Unreachable : IOAuth2BaseURLProvider
    {
        public string OAuth2BaseURL => ApiBaseURL;
        public string ApiBaseURL => "http://127.0.0.1:0/";  // nothing listens on port 0
        public string ClientId => "talvetro-windows";
        public string RedirectURL => "vpn://home/";
    }

    [Fact]
    public void RemoteContent_IsFetchedIntoTheCache_AndServedFromIt_WhenTheServerIsGone()
    {
        // A new folder under local app data, named with a 32-hex-digit GUID, so the cache starts
        // empty and reads no earlier run's files.
        ServiceCommon.AppDataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "talvetro-api-" + Guid.NewGuid().ToString("N"));
        // This service fills the new cache folder from the live fixture server.
        new CachingService(api).Initialize();

        // The same cache folder, the server out of reach: every fetch fails and the cached copies stay.
        var offline = new CachingService(new Unreachable());
        // Initializing against the unreachable provider must not throw, and it must leave the
        // earlier cached files in place.
        offline.Initialize();

        var devices = JsonConvert.DeserializeObject<SetupDevicesBody>(offline.GetContent(ServiceCommon.CachedFiles.FileDevices));
        Assert.Equal(3, devices.setup_devices.Count);
        // The add-on details are cached under a key that ends with the current app locale.
        Assert.Contains("Dedicated IP", offline.GetContent("dedicated-ip-addon-details-" + ServiceCommon.AppLanguageLocale));
        Assert.NotEmpty(offline.GetContent(ServiceCommon.CachedFiles.RemoteConfig));
        // A key that was never fetched gives an empty string, not null or an exception.
        Assert.Equal(string.Empty, offline.GetContent("never-fetched"));
    }

    [Fact]
    public async Task DashboardNotification_FitsTheAccount()
    {
        await api.SignIn("chen@example.test", "Copper-Kite-3");

        // For an account with no VPN plan, the notification is built synchronously from the
        // dialer's data.
        var notice = new DashboardNotificationsService(api.Dialer).GetNotification();

        Assert.Equal("No VPN plan yet", notice.Title);
    }
}
