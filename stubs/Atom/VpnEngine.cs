// Stands in for the vendor's VPN SDK: a simulated tunnel that drives no network device. It picks a
// server from the inventory, reports connecting then connected, counts simulated traffic, pauses
// and resumes, holds the kill-switch state and the split-tunnel application list. The tunnel is
// machine-wide, so a live session is kept in a state file and is still up when the app starts again;
// while connected without a network, traffic can't pass and the engine reports it can't browse.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using Atom.SDK.Core.Enumerations;
using Newtonsoft.Json;

namespace Atom.SDK.Core
{
    /// <summary>
    /// Timings of the simulation. Pause lengths are counted in PauseMinute units.
    /// </summary>
    public static class SimulationSettings
    {
        public static TimeSpan ConnectDelay { get; set; } = TimeSpan.FromSeconds(1.5);
        public static TimeSpan TrafficInterval { get; set; } = TimeSpan.FromSeconds(1);
        public static TimeSpan PauseMinute { get; set; } = TimeSpan.FromMinutes(1);
        /// <summary>Where the live session is kept between runs; null keeps none.</summary>
        public static string? StateFile { get; set; } = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AtomSdk", "tunnel.json");
    }

    public static class VpnErrorCodes
    {
        public const int LocationNotFound = 5001;
        public const int ProtocolNotSupported = 5002;
        public const int NoServerAvailable = 5003;
        public const int CredentialsMissing = 5004;
    }

    public sealed class ConnectRequest
    {
        public ConnectTarget Target { get; set; }
        /// <summary>Country slug/ISO/name, city slug/name, or the dedicated host; unused for Fastest.</summary>
        public string? Location { get; set; }
        /// <summary>Protocol slug or name; blank or "automatic" lets the engine choose.</summary>
        public string? Protocol { get; set; }
        /// <summary>When the location lacks the protocol, dial it with another one instead of failing.</summary>
        public bool UseFallback { get; set; }
        /// <summary>A failed attempt leaves traffic blocked until released or redialled.</summary>
        public bool KillSwitch { get; set; }
        public bool RequireObfuscated { get; set; }
        public bool RequireP2P { get; set; }
        public bool RequireQuantumResistant { get; set; }
        public bool RequireTor { get; set; }
        public bool RequireVirtual { get; set; }
        /// <summary>A server address to pass over when the location has another (changing server).</summary>
        public string? AvoidServer { get; set; }
    }

    public sealed class VpnSession
    {
        public ConnectRequest Request { get; internal set; } = null!;
        public CountryInfo? Country { get; internal set; }
        public CityInfo? City { get; internal set; }
        public string ServerIp { get; internal set; } = string.Empty;
        public ProtocolInfo? Protocol { get; internal set; }
        public DateTime? ConnectedAt { get; internal set; }
        public long BytesReceived { get; internal set; }
        public long BytesSent { get; internal set; }
        /// <summary>True while traffic can't pass through the connected tunnel.</summary>
        public bool UnableToBrowse { get; internal set; }
    }

    /// <summary>
    /// The state file's content: enough to take up a connected session again.
    /// </summary>
    sealed class SavedSession
    {
        public ConnectRequest Request { get; set; } = null!;
        public string? CitySlug { get; set; }
        public string ServerIp { get; set; } = string.Empty;
        public string? ProtocolSlug { get; set; }
        public DateTime ConnectedAt { get; set; }
    }

    public sealed class VpnStateEventArgs : EventArgs
    {
        public VpnState State { get; internal set; }
        public VpnSession? Session { get; internal set; }
        public int ErrorCode { get; internal set; }
        public bool KillSwitchEngaged { get; internal set; }
    }

    public sealed class VpnTrafficEventArgs : EventArgs
    {
        public long BytesReceived { get; internal set; }
        public long BytesSent { get; internal set; }
    }

    public sealed class VpnEngine
    {
        /// <summary>
        /// The tunnel is machine-wide, so the process holds one engine.
        /// </summary>
        public static VpnEngine Instance { get; } = new VpnEngine();

        readonly object _sync = new object();
        readonly Random _random = new Random();
        List<string> _splitApplications = new List<string>();
        CancellationTokenSource? _dialCts;
        Timer? _trafficTimer;
        Timer? _resumeTimer;
        string? _username;
        string? _password;

        VpnEngine()
        {
        }

        public Inventory? Inventory { get; private set; }
        public VpnState State { get; private set; } = VpnState.Disconnected;
        /// <summary>The session being dialled, connected or paused; null when disconnected.</summary>
        public VpnSession? Session { get; private set; }
        public ConnectRequest? LastRequest { get; private set; }
        public bool IsKillSwitchEngaged { get; private set; }

        public IReadOnlyList<string> SplitApplications
        {
            get { lock (_sync) return _splitApplications.ToList(); }
        }

        public event EventHandler<VpnStateEventArgs>? StateChanged;
        public event EventHandler<VpnTrafficEventArgs>? TrafficUpdated;
        /// <summary>Raised once when a connected tunnel stops passing traffic.</summary>
        public event EventHandler<VpnStateEventArgs>? UnableToBrowse;

        public Task InitializeAsync(string secretKey, string appName)
        {
            if (string.IsNullOrWhiteSpace(secretKey))
                throw new ArgumentException("A secret key is required.", nameof(secretKey));
            if (string.IsNullOrWhiteSpace(appName))
                throw new ArgumentException("An application name is required.", nameof(appName));

            return Task.Run(() =>
            {
                var inventory = Inventory.Load();
                lock (_sync)
                {
                    Inventory = inventory;
                    if (State == VpnState.Disconnected)
                        RestoreLocked();
                }
            });
        }

        public void SetCredentials(string? username, string? password)
        {
            lock (_sync)
            {
                _username = username;
                _password = password;
            }
        }

        public void SetSplitApplications(IEnumerable<string> applications)
        {
            var list = (applications ?? Enumerable.Empty<string>())
                .Where(a => !string.IsNullOrWhiteSpace(a))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            lock (_sync)
                _splitApplications = list;
        }

        /// <summary>
        /// Dials a new session, ending any current one first. Completes when the attempt has
        /// connected, failed or been cancelled.
        /// </summary>
        public Task ConnectAsync(ConnectRequest request)
        {
            if (request == null)
                throw new ArgumentNullException(nameof(request));

            VpnStateEventArgs? ended;
            CancellationTokenSource cts;
            lock (_sync)
            {
                EnsureInitialized();
                ended = EndSessionLocked();
                LastRequest = request;
                IsKillSwitchEngaged = false;
                _dialCts = cts = new CancellationTokenSource();
            }

            Raise(ended);
            return DialAsync(request, cts, null);
        }

        /// <summary>
        /// Redials the last request, which also lifts an engaged kill switch.
        /// </summary>
        public Task RedialAsync()
        {
            ConnectRequest? request;
            lock (_sync)
                request = LastRequest;

            if (request == null)
                throw new InvalidOperationException("There is no earlier connection to redial.");

            return ConnectAsync(request);
        }

        public void Disconnect()
        {
            VpnSession? session;
            lock (_sync)
            {
                IsKillSwitchEngaged = false;
                if (State == VpnState.Disconnected)
                    return;

                session = Session;
                StopLocked();
                State = VpnState.Disconnecting;
            }

            Raise(new VpnStateEventArgs { State = VpnState.Disconnecting, Session = session });

            lock (_sync)
            {
                if (State != VpnState.Disconnecting)
                    return;
                State = VpnState.Disconnected;
                Session = null;
            }

            Raise(new VpnStateEventArgs { State = VpnState.Disconnected, Session = session });
        }

        /// <summary>
        /// Stops an attempt that is still dialling; false when there is none.
        /// </summary>
        public bool Cancel()
        {
            VpnSession? session;
            bool engaged;
            lock (_sync)
            {
                if (State != VpnState.Connecting)
                    return false;

                session = Session;
                StopLocked();
                State = VpnState.Disconnected;
                Session = null;
                engaged = IsKillSwitchEngaged = LastRequest?.KillSwitch == true;
            }

            Raise(new VpnStateEventArgs { State = VpnState.Disconnected, Session = session, KillSwitchEngaged = engaged });
            return true;
        }

        /// <summary>
        /// Disarms the kill switch for the current attempt and lets traffic through again.
        /// </summary>
        public void ReleaseKillSwitch()
        {
            lock (_sync)
            {
                IsKillSwitchEngaged = false;
                if (LastRequest != null)
                    LastRequest.KillSwitch = false;
            }
        }

        /// <summary>
        /// Takes a connected tunnel down for the given minutes, after which it resumes by itself.
        /// </summary>
        public void Pause(PauseVPNTimer length)
        {
            VpnSession? session;
            lock (_sync)
            {
                if (State != VpnState.Connected)
                    throw new InvalidOperationException("Only a connected tunnel can be paused.");

                session = Session;
                _trafficTimer?.Dispose();
                _trafficTimer = null;
                State = VpnState.Paused;
                var due = TimeSpan.FromTicks(SimulationSettings.PauseMinute.Ticks * (int)length);
                _resumeTimer = new Timer(_ => _ = Resume(), null, due, Timeout.InfiniteTimeSpan);
            }

            Raise(new VpnStateEventArgs { State = VpnState.Paused, Session = session });
        }

        /// <summary>
        /// Brings a paused tunnel back on the same server; does nothing unless paused.
        /// </summary>
        public Task Resume()
        {
            VpnSession? session;
            CancellationTokenSource cts;
            lock (_sync)
            {
                if (State != VpnState.Paused || Session == null)
                    return Task.CompletedTask;

                session = Session;
                StopLocked();
                _dialCts = cts = new CancellationTokenSource();
            }

            return DialAsync(session.Request, cts, session);
        }

        async Task DialAsync(ConnectRequest request, CancellationTokenSource cts, VpnSession? known)
        {
            int errorCode = 0;
            VpnSession? session;
            lock (_sync)
                session = known ?? Plan(request, out errorCode);

            if (session == null)
            {
                bool engaged;
                lock (_sync)
                {
                    if (_dialCts != cts)
                        return;
                    _dialCts = null;
                    State = VpnState.Disconnected;
                    Session = null;
                    engaged = IsKillSwitchEngaged = request.KillSwitch;
                }

                Raise(new VpnStateEventArgs { State = VpnState.Disconnected, ErrorCode = errorCode, KillSwitchEngaged = engaged });
                return;
            }

            lock (_sync)
            {
                if (_dialCts != cts)
                    return;
                session.ConnectedAt = null;
                Session = session;
                State = VpnState.Connecting;
            }

            Raise(new VpnStateEventArgs { State = VpnState.Connecting, Session = session });

            try
            {
                await Task.Delay(SimulationSettings.ConnectDelay, cts.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Cancel, Disconnect or a newer attempt already set the state.
                return;
            }

            lock (_sync)
            {
                if (_dialCts != cts)
                    return;
                _dialCts = null;
                session.ConnectedAt = DateTime.UtcNow;
                State = VpnState.Connected;
                _trafficTimer = new Timer(_ => CountTraffic(session), null, SimulationSettings.TrafficInterval, SimulationSettings.TrafficInterval);
                SaveLocked(session);
            }

            Raise(new VpnStateEventArgs { State = VpnState.Connected, Session = session });
        }

        /// <summary>
        /// Chooses the city, server and protocol for a request, or gives the reason it can't be dialled.
        /// </summary>
        VpnSession? Plan(ConnectRequest request, out int errorCode)
        {
            errorCode = 0;
            var inventory = Inventory!;

            if (string.IsNullOrEmpty(_username) || string.IsNullOrEmpty(_password))
                return Error(VpnErrorCodes.CredentialsMissing, out errorCode);

            bool automatic = string.IsNullOrWhiteSpace(request.Protocol) || request.Protocol!.Equals("automatic", StringComparison.OrdinalIgnoreCase);
            var protocol = inventory.FindProtocol(request.Protocol);
            bool unknownProtocol = !automatic && protocol == null;

            if (request.Target == ConnectTarget.DedicatedIp)
            {
                if (string.IsNullOrWhiteSpace(request.Location))
                    return Error(VpnErrorCodes.LocationNotFound, out errorCode);
                if (unknownProtocol && !request.UseFallback)
                    return Error(VpnErrorCodes.ProtocolNotSupported, out errorCode);

                return new VpnSession
                {
                    Request = request,
                    ServerIp = request.Location!.Trim(),
                    Protocol = protocol ?? inventory.Protocols.FirstOrDefault()
                };
            }

            IEnumerable<CityInfo> cities;
            switch (request.Target)
            {
                case ConnectTarget.Country:
                    var country = inventory.FindCountry(request.Location);
                    if (country == null)
                        return Error(VpnErrorCodes.LocationNotFound, out errorCode);
                    cities = country.Cities;
                    break;
                case ConnectTarget.City:
                    var city = inventory.FindCity(request.Location);
                    if (city == null)
                        return Error(VpnErrorCodes.LocationNotFound, out errorCode);
                    cities = new[] { city };
                    break;
                default:
                    cities = inventory.Cities;
                    break;
            }

            var matching = cities.Where(c => (!request.RequireObfuscated || c.IsObfuscated)
                                             && (!request.RequireP2P || c.IsP2P)
                                             && (!request.RequireQuantumResistant || c.IsQuantumResistant)
                                             && (!request.RequireTor || c.IsTor)
                                             && (!request.RequireVirtual || c.IsVirtual)
                                             && c.Servers.Count > 0).ToList();
            if (matching.Count == 0)
                return Error(VpnErrorCodes.NoServerAvailable, out errorCode);

            var carrying = unknownProtocol ? new List<CityInfo>() : matching.Where(c => c.Supports(protocol)).ToList();
            if (carrying.Count == 0)
            {
                if (!request.UseFallback)
                    return Error(VpnErrorCodes.ProtocolNotSupported, out errorCode);

                protocol = null;
                carrying = matching;
            }

            // The fastest server wins, unless it is the one to avoid and another is there.
            var servers = carrying.SelectMany(c => c.Servers.Select(s => new { City = c, Server = s }))
                .OrderBy(x => x.Server.Latency).ToList();
            var chosen = servers.Where(x => x.Server.Ip != request.AvoidServer).DefaultIfEmpty(servers[0]).First();
            // An automatic choice takes the first protocol, in inventory order, that the city offers.
            protocol ??= inventory.Protocols.FirstOrDefault(p => chosen.City.Supports(p));

            return new VpnSession
            {
                Request = request,
                Country = chosen.City.Country,
                City = chosen.City,
                ServerIp = chosen.Server.Ip,
                Protocol = protocol
            };
        }

        static VpnSession? Error(int code, out int errorCode)
        {
            errorCode = code;
            return null;
        }

        void CountTraffic(VpnSession session)
        {
            VpnTrafficEventArgs? args = null;
            bool report;
            lock (_sync)
            {
                if (State != VpnState.Connected || Session != session)
                    return;
                // Without a network nothing passes; the first such sample reports it.
                var lost = !NetworkInterface.GetIsNetworkAvailable();
                report = lost && !session.UnableToBrowse;
                session.UnableToBrowse = lost;
                if (!lost)
                {
                    session.BytesReceived += _random.Next(20000, 400000);
                    session.BytesSent += _random.Next(5000, 80000);
                    args = new VpnTrafficEventArgs { BytesReceived = session.BytesReceived, BytesSent = session.BytesSent };
                }
            }

            if (report)
                UnableToBrowse?.Invoke(this, new VpnStateEventArgs { State = VpnState.Connected, Session = session });
            if (args != null)
                TrafficUpdated?.Invoke(this, args);
        }

        void SaveLocked(VpnSession session)
        {
            var file = SimulationSettings.StateFile;
            if (file == null)
                return;
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            File.WriteAllText(file, JsonConvert.SerializeObject(new SavedSession
            {
                Request = session.Request,
                CitySlug = session.City?.Slug,
                ServerIp = session.ServerIp,
                ProtocolSlug = session.Protocol?.Slug,
                ConnectedAt = session.ConnectedAt ?? DateTime.UtcNow
            }));
        }

        /// <summary>
        /// Takes up the session an earlier run left connected, if the state file holds one.
        /// </summary>
        void RestoreLocked()
        {
            var file = SimulationSettings.StateFile;
            if (file == null || !File.Exists(file))
                return;

            var saved = JsonConvert.DeserializeObject<SavedSession>(File.ReadAllText(file));
            if (saved?.Request == null)
                return;

            var city = Inventory!.FindCity(saved.CitySlug);
            var session = new VpnSession
            {
                Request = saved.Request,
                Country = city?.Country,
                City = city,
                ServerIp = saved.ServerIp,
                Protocol = Inventory.FindProtocol(saved.ProtocolSlug),
                ConnectedAt = saved.ConnectedAt
            };
            Session = session;
            LastRequest = saved.Request;
            State = VpnState.Connected;
            _trafficTimer = new Timer(_ => CountTraffic(session), null, SimulationSettings.TrafficInterval, SimulationSettings.TrafficInterval);
        }

        /// <summary>
        /// Drops the current session, if any, and gives the event that reports it ended.
        /// </summary>
        VpnStateEventArgs? EndSessionLocked()
        {
            if (State == VpnState.Disconnected)
                return null;

            var session = Session;
            StopLocked();
            State = VpnState.Disconnected;
            Session = null;
            return new VpnStateEventArgs { State = VpnState.Disconnected, Session = session };
        }

        void StopLocked()
        {
            if (SimulationSettings.StateFile != null && File.Exists(SimulationSettings.StateFile))
                File.Delete(SimulationSettings.StateFile);
            _dialCts?.Cancel();
            _dialCts = null;
            _trafficTimer?.Dispose();
            _trafficTimer = null;
            _resumeTimer?.Dispose();
            _resumeTimer = null;
        }

        void EnsureInitialized()
        {
            if (Inventory == null)
                throw new InvalidOperationException("The VPN SDK is not initialized.");
        }

        void Raise(VpnStateEventArgs? args)
        {
            if (args != null)
                StateChanged?.Invoke(this, args);
        }
    }
}
