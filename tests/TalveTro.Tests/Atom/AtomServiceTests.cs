/*
 * Drives AtomService through its location queries, connect, quick-connect, change-server,
 * dedicated-IP, disconnect, cancel, pause and split-tunnel paths, and checks the statuses it
 * raises. One static service is built and initialized once for the class. Each test's constructor
 * resets the simulation settings and the AtomModel credentials, then subscribes that test's own
 * queues to the service's status and disconnect events. Dispose disconnects and unsubscribes, so
 * the next test starts with the tunnel down and no leftover handlers. Assertions read the queued
 * statuses in arrival order, with paused statuses filtered out wherever a sequence is compared.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Atom.SDK.Core;
using Atom.SDK.Core.Enumerations;
using TalveTro.Entity.Enums;
using TalveTro.Entity.Models;
using TalveTro.Service;
using TalveTro.Tests.Api;
using Xunit;

namespace TalveTro.Tests.Atom;

/// <summary>
/// The VPN jobs through AtomService over the SDK stand-in. The tunnel and AtomModel are
/// process-wide, so these run one at a time on one service.
/// </summary>
[Collection("api")]
public sealed class AtomServiceTests : IDisposable
{
    /// <summary>
    /// Static, so the one SDK session and its event registration are shared by every test. It is
    /// built when the class loads, so a failed Initialize fails the type initializer rather than a
    /// single test.
    /// </summary>
    private static readonly AtomService Service = CreateService();

    /// <summary>
    /// Each test instance gets fresh queues. They are concurrent because the service's events can
    /// arrive on other threads while the test reads them.
    /// </summary>
    private readonly ConcurrentQueue<StatusModel> _statuses = new ConcurrentQueue<StatusModel>();
    private readonly ConcurrentQueue<AfterConnectionModel> _ended = new ConcurrentQueue<AfterConnectionModel>();

    private readonly ApiServerFixture _api;

    public AtomServiceTests(ApiServerFixture api)
    {
        _api = api;
        // A short connect delay keeps each dial quick; the cancel test raises it and relies on
        // this line to restore it. The restore test sets StateFile to its own path, and clearing
        // it here keeps that path out of other tests.
        SimulationSettings.ConnectDelay = TimeSpan.FromMilliseconds(50);
        SimulationSettings.StateFile = null;
        AtomModel.IsIksEnable = false;
        AtomModel.Username = "vpnuser";
        AtomModel.Password = "vpnpass";
        // SetCredentials runs after the AtomModel username and password are assigned, so it picks
        // up this test's values.
        Service.SetCredentials();
        // These are method-group handlers, and Dispose removes them with new delegates; that works
        // because delegate equality compares target and method.
        Service.StatusChanged += _statuses.Enqueue;
        Service.DisconnectedOccured += _ended.Enqueue;
    }

    public void Dispose()
    {
        // This is a blocking wait because Dispose is synchronous. Disconnecting before
        // unsubscribing lets this test's queues still receive the final statuses.
        Service.Disconnect().Wait();
        Service.StatusChanged -= _statuses.Enqueue;
        Service.DisconnectedOccured -= _ended.Enqueue;
    }

    private static AtomService CreateService()
    {
        var service = new AtomService();
        service.RegisterEvents();
        Assert.True(service.Initialize("sdk-key", "TALVETRO").GetAwaiter().GetResult());
        return service;
    }

    /// <summary>
    /// Paused statuses are dropped, so sequence asserts compare only connect and disconnect
    /// transitions, such as Connecting then Connected.
    /// </summary>
    private List<CurrentStatus> Sequence() => _statuses.Where(s => !s.IsPaused).Select(s => s.CurrentStatus).ToList();

    /// <summary>
    /// Polls every 10 ms for up to 1000 tries, about ten seconds. It then checks the condition once
    /// more, so a timeout fails with the condition false.
    /// </summary>
    private static async Task WaitUntil(Func<bool> condition)
    {
        for (var i = 0; i < 1000 && !condition(); i++)
            await Task.Delay(10);
        Assert.True(condition());
    }

    [Theory]
    [InlineData("sdk-key", true)]
    [InlineData(" ", false)]
    public async Task Initialize_ReportsWhetherTheSdkStarted(string key, bool expected)
    {
        // Uses a fresh service so a failed start does not touch the shared one. With the blank
        // key, both the return value and the raised status are expected to be false.
        var service = new AtomService();
        InitializingStatusModel reported = null;
        service.InitializingStatusChanged += s => reported = s;

        Assert.Equal(expected, await service.Initialize(key, "TALVETRO"));
        Assert.Equal(expected, reported.IsInitializingSuccess);
        Assert.Equal(expected, AtomModel.ISSDKInitialized);
        // A blank key leaves this flag false, and the shared service's tests need it set, so it is
        // restored here.
        AtomModel.ISSDKInitialized = true;
    }

    [Fact]
    public async Task CountriesAndCities_ForAProtocol_CarryTheServerFlagsAndPing()
    {
        var countries = Service.GetAtomCountriesByProtocolSync("WireGuard");
        // Countries not served over WireGuard are left out. The city query below passes the
        // protocol in lower case and is still filtered.
        Assert.DoesNotContain(countries, c => c.CountrySlug == "ro" || c.CountrySlug == "br");
        var netherlands = countries.Single(c => c.CountrySlug == "nl");
        Assert.True(netherlands.IsTorServer && netherlands.IsP2P && netherlands.IsObfuscatedServer);
        Assert.False(netherlands.IsVirtual);
        Assert.Equal("NL", netherlands.ISOCode);

        var cities = await Service.GetCitiesByProtocol("wireguard");
        Assert.DoesNotContain(cities, c => c.Name == "Manchester" || c.Name == "Tokyo");
        Assert.Equal(9, cities.Single(c => c.Name == "Amsterdam").Latency);

        // Brazil is absent over WireGuard but present over TCP, flagged virtual and carrying its
        // own latency.
        var brazil = (await Service.GetCountriesWithPingByProtocol("tcp")).Single(c => c.CountrySlug == "br");
        Assert.True(brazil.IsVirtual);
        Assert.Equal(118, brazil.Latency);
    }

    [Fact]
    public async Task ATunnelAnEarlierRunLeftUp_IsConnected_WhenTheSdkStartsAgain()
    {
        // A unique file under the local data folder, so the saved tunnel state belongs to this
        // test alone.
        SimulationSettings.StateFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "atom-tunnel-" + Guid.NewGuid().ToString("N") + ".json");
        try
        {
            await Service.ConnectCity("Berlin", "Automatic", false, false);
            // The saved state is read before Disconnect and written back after it, so the file
            // looks as if the earlier session never went down.
            var saved = File.ReadAllText(SimulationSettings.StateFile);
            await Service.Disconnect();
            File.WriteAllText(SimulationSettings.StateFile, saved);
            // Cleared so the assertion below shows that Initialize itself set it back.
            AtomModel.BackgroundVpnStatus = false;

            Assert.True(await Service.Initialize("sdk-key", "TALVETRO"));

            Assert.True(AtomModel.BackgroundVpnStatus && AtomModel.IsConnected);
            Assert.Equal("Berlin", Service.GetConnectedLocation().City.Name);
        }
        finally
        {
            // Disconnecting and clearing the path run even when the test fails, so no restored
            // tunnel or state file leaks into later tests.
            await Service.Disconnect();
            SimulationSettings.StateFile = null;
        }
    }

    [Fact]
    public async Task FastestLocation_IsTheLowestLatencyCityForTheProtocol()
    {
        var fastest = await Service.GetFastestLocationByProtocol("udp");

        Assert.Equal("Netherlands", fastest.Name);
        Assert.Equal("nl", fastest.CountrySlug);
        Assert.Equal("Amsterdam", fastest.City.Name);
    }

    [Theory]
    [InlineData(false, "de", "Automatic", "198.51.100.30", "Germany", null)]
    [InlineData(true, "Berlin", "WireGuard", "198.51.100.31", "Germany", "Berlin")]
    public async Task Connect_ReportsConnectingThenConnected_WithTheServerIp(bool city, string location, string protocol,
        string ip, string country, string? cityName)
    {
        // A country dial reports a null city. A city dial reports Berlin and a different server
        // IP.
        if (city)
            await Service.ConnectCity(location, protocol, false, false);
        else
            await Service.ConnectCountry(location, protocol, false, ConnectingFrom.Country, false);

        Assert.Equal(new[] { CurrentStatus.Connecting, CurrentStatus.Connected }, Sequence());
        // The last status is the Connected one, which carries the server details.
        var connected = _statuses.Last();
        Assert.Equal(ip, connected.Ip);
        Assert.Equal(country, connected.Country);
        Assert.Equal(cityName, connected.City);
        Assert.True(AtomModel.IsConnected);
        Assert.Equal(ip, Service.GetConnectedLocation().Ip);
    }

    [Fact]
    public async Task QuickConnect_DialsTheFastestLocation()
    {
        await Service.QuickConnect("udp", false, false);

        Assert.Equal(new[] { CurrentStatus.Connecting, CurrentStatus.Connected }, Sequence());
        Assert.Equal("Amsterdam", Service.GetConnectedLocation().City.Name);
    }

    [Fact]
    public async Task ChangeServer_AvoidsTheLiveSessionsServer()
    {
        await Service.QuickConnect("udp", false, false);
        // The quick-connect server's IP is recorded first, so the later dial can be seen to pick a
        // different server.
        Assert.Equal("198.51.100.40", _statuses.Last().Ip);
        // The change-server path clears the dashboard status first, AtomModel.ServerIP with it.
        AtomModel.ServerIP = string.Empty;

        // QuickConnectFavCountry with isFromUserPreference takes the change-server path to the
        // same country, and the result must be another server in it.
        await Service.ConnectCountry("nl", "udp", false, ConnectingFrom.QuickConnectFavCountry, false, isFromUserPreference: true);

        Assert.Equal(CurrentStatus.Connected, _statuses.Last().CurrentStatus);
        Assert.Equal("198.51.100.41", _statuses.Last().Ip);
    }

    [Theory]
    [InlineData("IKEv2", null, "ikev2")]
    [InlineData("UDP", "OpenVpn", "udp")]
    public async Task DedicatedIp_DialsTheHostForTheProtocol(string protocol, string? hostsRewrittenTo, string dialed)
    {
        // Signs in and fetches the dedicated-IP hosts through the API fixture, which is why this
        // class joins the shared api collection.
        await _api.SignIn("ada@example.test", "Lamp-Orchid-42");
        await _api.Dialer.GetAuthenticationKeyByUserName("purpleotter", (await _api.Manager.GetAccessToken()).UserId);
        var hosts = (await _api.Dialer.GetUserProfile()).body.DedicatedIpDetail.hosts;
        // A host that is not linux: the app dials every host as OpenVpn.
        if (hostsRewrittenTo != null)
            hosts.ForEach(h => h.protocol = hostsRewrittenTo);

        await Service.ConnectDedicatedIP(hosts, protocol);

        Assert.Equal(CurrentStatus.Connected, _statuses.Last().CurrentStatus);
        Assert.Equal("dip-de-1.stub.test", _statuses.Last().Ip);
        // IKEv2 on the profile's own hosts dials ikev2. With the hosts rewritten to OpenVpn and
        // UDP requested, it dials udp.
        Assert.Equal(dialed, AtomModel.DialedProtocol);
    }

    [Fact]
    public async Task Disconnect_EndsTheSession_AndReportsWhereItWas()
    {
        // gotThumbsUp is set on the dial so the end report can be checked to carry it back.
        await Service.ConnectCity("London", "ikev2", false, false, "nas-1", gotThumbsUp: true);

        // A user-invoked disconnect is expected to raise exactly one end report, holding the
        // connection type and city.
        await Service.Disconnect(invokedFormUser: true);

        Assert.Equal(CurrentStatus.Disconnected, _statuses.Last().CurrentStatus);
        Assert.False(AtomModel.IsConnected);
        Assert.Null(Service.GetConnectedLocation());
        var ended = Assert.Single(_ended);
        Assert.Equal(ConnectingFrom.City, ended.ConnectionType);
        Assert.Equal("London", ended.City.Name);
        Assert.True(ended.GotThumbsUp);
    }

    [Fact]
    public async Task Cancel_MidConnect_StopsTheAttempt()
    {
        // Five seconds leaves time to cancel before the dial completes; the next test's
        // constructor sets 50 ms again.
        SimulationSettings.ConnectDelay = TimeSpan.FromSeconds(5);

        var connecting = Service.ConnectCountry("jp", "udp", false, ConnectingFrom.Country, false);
        // Cancel is called only once the service reports connecting; before that there is no
        // attempt to stop.
        await WaitUntil(() => AtomModel.IsConnecting);
        Service.Cancel();
        await connecting;

        // A cancelled dial ends Disconnected with no error and raises no end report, unlike a user
        // disconnect.
        Assert.Equal(new[] { CurrentStatus.Connecting, CurrentStatus.Disconnected }, Sequence());
        Assert.False(_statuses.Last().ErrorOccured);
        Assert.False(AtomModel.IsConnected || AtomModel.IsConnecting);
        Assert.Empty(_ended);
    }

    [Fact]
    public async Task Pause_TakesTheTunnelDown_UntilResumed()
    {
        await Service.ConnectCountry("fr", "tcp", false, ConnectingFrom.Country, false);

        // Pausing raises a status marked paused, which is the case Sequence filters out.
        await Service.Pause(PauseVPNTimer.FIVE);
        Assert.True(_statuses.Last().IsPaused);
        Assert.Equal(VpnState.Paused, VpnEngine.Instance.State);

        Service.Resume();

        // The engine's state changes before its event reaches the service, so the test waits
        // for the status itself.
        await WaitUntil(() => _statuses.Last() is { IsPaused: false, CurrentStatus: CurrentStatus.Connected });
        Assert.Equal(VpnState.Connected, VpnEngine.Instance.State);
        Assert.Equal("198.51.100.50", _statuses.Last().Ip);
    }

    [Fact]
    public async Task SplitApps_ArePushedToTheLiveTunnel()
    {
        await Service.ConnectCountry("se", "Automatic", false, ConnectingFrom.Country, false);
        var browser = new ApplicationListModel { Name = "Browser", Path = @"C:\Apps\browser.exe" };
        var mail = new ApplicationListModel { Name = "Mail", Path = @"C:\Apps\mail.exe" };

        // Adding two apps and then removing one leaves only the browser's path on the engine,
        // which shows both calls reach the live tunnel.
        await Service.AddSplitApplication(new List<ApplicationListModel> { browser, mail });
        await Service.RemoveSplitApplication(new List<ApplicationListModel> { mail });

        Assert.Equal(new[] { browser.Path }, VpnEngine.Instance.SplitApplications);
    }

    [Fact]
    public async Task ALocationThatCannotBeDialled_ReportsAnError()
    {
        // An unknown country slug fails before any Connecting status, so the queue holds a single
        // errored Disconnected status.
        await Service.ConnectCountry("atlantis", "Automatic", false, ConnectingFrom.Country, false);

        var status = Assert.Single(_statuses);
        Assert.Equal(CurrentStatus.Disconnected, status.CurrentStatus);
        Assert.True(status.ErrorOccured);
        Assert.Equal("5001", status.ErrorCode);
        Assert.False(AtomModel.IsConnected || AtomModel.IsConnecting);
    }
}
