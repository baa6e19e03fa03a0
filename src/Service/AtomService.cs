/*
 * Maps the VPN SDK's inventory to the app's country, city and location models and drives
 * connections for the screens. Location lists are cached per protocol in static dictionaries that
 * all instances share. Each connect call records a Dial for its ConnectRequest, and OnStateChanged
 * finds it again through the session's request to build the status and after-connection reports.
 * SDK state changes are copied into AtomModel's static flags before StatusChanged fires, and
 * traffic totals are turned into per-second rates. RegisterEvents has to run once for state,
 * traffic or unable-to-browse events to reach the screens.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Atom.SDK.Core;
using Atom.SDK.Core.Enumerations;
using Newtonsoft.Json;
using TalveTro.Common.Logging;
using TalveTro.Entity.Enums;
using TalveTro.Entity.Models;
using TalveTro.Entity.Models.DTO;
using TalveTro.Service.Contracts;

namespace TalveTro.Service
{
    /// <summary>
    /// The app's VPN service over the SDK: turns the SDK's inventory into the app's location models,
    /// dials what the screens ask for, and reports the tunnel's state as StatusModel and
    /// AfterConnectionModel while keeping AtomModel's tunnel state in step.
    /// </summary>
    public class AtomService : IAtomService
    {
        /// <summary>
        /// The placeholder takes the country's ISO code in lower case: a country with ISO code "DE"
        /// gets .../ic_rounded_de.png.
        /// </summary>
        private const string FlagPathFormat = "/TalveTro.Common;component/assets/flags/ic_rounded_{0}.png";

        // The SDK's location lists per protocol, shared by every instance until the protocol changes.
        private static readonly object CacheSync = new object();
        /// <summary>
        /// Keys compare case-insensitively, and a null protocol is stored under the empty key.
        /// "IKEv2" and "ikev2" therefore share one entry, as do null and "".
        /// </summary>
        private static readonly Dictionary<string, List<CountryModel>> CountryCache = new Dictionary<string, List<CountryModel>>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, List<CityModel>> CityCache = new Dictionary<string, List<CityModel>>(StringComparer.OrdinalIgnoreCase);

        private readonly VpnEngine _engine = VpnEngine.Instance;
        // What each attempt was asked for, kept until its session ends.
        private readonly ConditionalWeakTable<ConnectRequest, Dial> _dials = new ConditionalWeakTable<ConnectRequest, Dial>();
        /// <summary>
        /// Guards RegisterEvents, so a second call does not subscribe the handlers again and double
        /// every report.
        /// </summary>
        private bool _eventsRegistered;
        /// <summary>
        /// True only while Disconnect runs. State changes handled in that window raise neither
        /// StatusChanged nor DisconnectedOccured.
        /// </summary>
        private bool _isAppExiting;
        /// <summary>
        /// Starts at DateTime.MinValue, so the first traffic sample divides by an enormous interval
        /// and reports a rate close to zero.
        /// </summary>
        private DateTime _lastTrafficSample;

        public event Action<StatusModel> StatusChanged;
        public event Action<AfterConnectionModel> DisconnectedOccured;
        public event Action<StatusModel> PacketTransmitOccured;
        public event Action<InitializingStatusModel> InitializingStatusChanged;

        /// <summary>
        /// Drops the cached location lists, so the next call reads them for the protocol now selected.
        /// </summary>
        public static void InvalidateSdkLocationCache()
        {
            // Both caches are cleared together under the same lock the readers take, so no reader
            // sees one list refreshed and the other stale.
            lock (CacheSync)
            {
                CountryCache.Clear();
                CityCache.Clear();
            }
        }

        public async Task<bool> Initialize(string key, string appTitle)
        {
            bool success;
            try
            {
                await _engine.InitializeAsync(key, appTitle).ConfigureAwait(false);
                // Cleared after a successful start, so lists cached from an earlier inventory are
                // not served again.
                InvalidateSdkLocationCache();
                success = true;
            }
            catch (Exception ex)
            {
                DiagnosticLog.Warning(ex, "The VPN SDK did not initialize");
                success = false;
            }

            // Set on both outcomes, so a failed start leaves the flag false rather than at its old
            // value.
            AtomModel.ISSDKInitialized = success;
            // A tunnel an earlier run left up is still connected: the dashboard takes it up.
            if (success && _engine.State == VpnState.Connected && _engine.Session != null)
            {
                // No Dial exists for a tunnel from an earlier run. OnConnected therefore updates
                // the connection flags and conn.json but records no last-connected location and no
                // server preference.
                OnConnected(_engine.Session, null);
                AtomModel.BackgroundVpnStatus = true;
            }
            // Raised for success and failure alike, after any adopted tunnel has been reflected in
            // AtomModel.
            InitializingStatusChanged?.Invoke(new InitializingStatusModel { IsInitializingSuccess = success });
            return success;
        }

        public void RegisterEvents()
        {
            if (_eventsRegistered)
                return;

            _eventsRegistered = true;
            _engine.StateChanged += OnStateChanged;
            _engine.TrafficUpdated += OnTrafficUpdated;
            // Unable-to-browse is reported as a Connected status with IsUTBOccured set. Unlike
            // state changes, it is not held back during app exit.
            _engine.UnableToBrowse += (sender, e) => StatusChanged?.Invoke(new StatusModel { CurrentStatus = CurrentStatus.Connected, IsUTBOccured = true });
        }

        public void SetCredentials()
        {
            _engine.SetCredentials(AtomModel.Username, AtomModel.Password);
        }

        #region Inventory

        public Task<List<ProtocolModel>> GetProtocols()
        {
            return GetAtomProtocols();
        }

        public Task<List<ProtocolModel>> GetAtomProtocols()
        {
            // The app keys protocols by Name ("ikev2") and shows ProtocolSlug ("IKEv2").
            var protocols = Inventory.Protocols
                .Select(p => new ProtocolModel { Name = p.Slug, ProtocolSlug = p.Name, IsActive = true })
                .ToList();
            // Built afresh on each call rather than cached, and wrapped in an already completed
            // task.
            return Task.FromResult(protocols);
        }

        public Task<List<CountryModel>> GetCountries()
        {
            return GetAtomCountries();
        }

        public Task<List<CountryModel>> GetAtomCountries()
        {
            // The empty protocol selects every country and is cached under its own key.
            return Task.FromResult(GetAtomCountriesByProtocolSync(string.Empty));
        }

        /// <summary>
        /// The countries that carry the protocol (all for a blank or automatic protocol), by rank,
        /// from the cache; their latency is the last one measured, 0 if none was.
        /// </summary>
        public List<CountryModel> GetAtomCountriesByProtocolSync(string protocol)
        {
            lock (CacheSync)
            {
                // The lookup, build and store all happen under CacheSync, so two callers asking
                // for a new protocol at once build the list only once.
                if (!CountryCache.TryGetValue(protocol ?? string.Empty, out var countries))
                {
                    var info = Inventory.FindProtocol(protocol);
                    // A country is kept when it supports the protocol and is ordered by its SDK
                    // rank. Each model's city list and server flags are filtered by the same
                    // protocol.
                    countries = Inventory.Countries.Where(c => c.Supports(info)).OrderBy(c => c.Rank)
                        .Select(c => ToCountryModel(c, info)).ToList();
                    CountryCache[protocol ?? string.Empty] = countries;
                }

                // The list is copied, but its CountryModel objects are the cached ones. Changes
                // callers make to them, such as the Latency set by GetCountriesWithPingByProtocol,
                // therefore show in every later result for this protocol.
                return countries.ToList();
            }
        }

        public List<CityModel> GetCitiesByProtocolSync(string protocol)
        {
            lock (CacheSync)
            {
                if (!CityCache.TryGetValue(protocol ?? string.Empty, out var cities))
                {
                    var info = Inventory.FindProtocol(protocol);
                    // Cities are taken country by country in rank order and then filtered one by
                    // one. The result keeps the country rank order and drops each city that does
                    // not support the protocol.
                    cities = Inventory.Countries.OrderBy(c => c.Rank).SelectMany(c => c.Cities)
                        .Where(c => c.Supports(info)).Select(ToCityModel).ToList();
                    CityCache[protocol ?? string.Empty] = cities;
                }

                // As with countries, the list is new, but the CityModel objects are shared with
                // the cache.
                return cities.ToList();
            }
        }

        public Task<List<CityModel>> GetAtomCitiesByProtocol(string protocol)
        {
            return Task.FromResult(GetCitiesByProtocolSync(protocol));
        }

        /// <summary>
        /// The countries for the protocol with each one's ping: the best latency of its servers
        /// that carry the protocol.
        /// </summary>
        public Task<List<CountryModel>> GetCountriesWithPingByProtocol(string protocol)
        {
            var info = Inventory.FindProtocol(protocol);
            var countries = GetAtomCountriesByProtocolSync(protocol);
            foreach (var country in countries)
                country.Latency = Inventory.FindCountry(country.CountrySlug)?.LatencyFor(info) ?? 0;
            return Task.FromResult(countries);
        }

        public Task<List<CityModel>> GetCitiesByProtocol(string protocol)
        {
            var cities = GetCitiesByProtocolSync(protocol);
            foreach (var city in cities)
                city.Latency = Inventory.FindCity(city.Name)?.Latency ?? 0;
            return Task.FromResult(cities);
        }

        /// <summary>
        /// The city with the lowest latency among those that carry the protocol, with its country;
        /// null when none does.
        /// </summary>
        public Task<LocationModel> GetFastestLocationByProtocol(string protocol)
        {
            var info = Inventory.FindProtocol(protocol);
            // OrderBy is stable, so among cities with equal latency the first in inventory order
            // wins. When no city supports the protocol, the result is null.
            var city = Inventory.Cities.Where(c => c.Supports(info)).OrderBy(c => c.Latency).FirstOrDefault();
            // No IP is passed, so the location's Ip stays null.
            return Task.FromResult(city == null ? null : ToLocationModel(city.Country, city, null, info));
        }

        /// <summary>
        /// Where the tunnel is up (or paused), or null; AtomModel.IsConnected follows the SDK.
        /// </summary>
        public LocationModel GetConnectedLocation()
        {
            var session = _engine.Session;
            var state = _engine.State;
            // Paused counts as connected, and the flag is refreshed on every call whatever the
            // state.
            AtomModel.IsConnected = state == VpnState.Connected || state == VpnState.Paused;
            if (!AtomModel.IsConnected || session == null)
                return null;

            // A session without a country, as when dialling a dedicated host, is shown by its
            // server IP alone.
            if (session.Country == null)
                return new LocationModel { Name = session.ServerIp, Ip = session.ServerIp };

            return ToLocationModel(session.Country, session.City, session.ServerIp, session.Protocol);
        }

        #endregion

        #region Connection

        public Task ConnectCountry(string countrySlug, string protocol, bool isConnectToFallback, ConnectingFrom connectingFrom, bool isLocalLanEnabled,
            string nasIdentifier = "", bool gotThumbsUp = false, bool gotThumbsDown = false, bool isFromUserPreference = false,
            bool? isObfFilter = null, bool? isTorFilter = null, bool? isQRFilter = null, bool? isP2PFilter = null, bool? isVirtualFilter = null)
        {
            // isFromUserPreference becomes the request's change-server flag, which asks for a
            // different server than the live session's.
            var request = NewRequest(ConnectTarget.Country, countrySlug, protocol, isConnectToFallback, isFromUserPreference,
                isObfFilter, isTorFilter, isQRFilter, isP2PFilter, isVirtualFilter);
            // The Dial records this as a country connection, while From keeps where the screen
            // said the request came from.
            return Connect(request, new Dial(ConnectingFrom.Country, connectingFrom, protocol, nasIdentifier, gotThumbsUp, gotThumbsDown));
        }

        public Task ConnectCity(string city, string protocol, bool isConnectToFallback, bool isLocalLanEnabled,
            string nasIdentifier = "", bool gotThumbsUp = false, bool gotThumbsDown = false, bool isFromUserPreference = false,
            bool? isObfFilter = null, bool? isTorFilter = null, bool? isQRFilter = null, bool? isP2PFilter = null, bool? isVirtualFilter = null)
        {
            var request = NewRequest(ConnectTarget.City, city, protocol, isConnectToFallback, isFromUserPreference,
                isObfFilter, isTorFilter, isQRFilter, isP2PFilter, isVirtualFilter);
            // Both kind and origin are City, so OnConnected stores the city slug in the server
            // preference.
            return Connect(request, new Dial(ConnectingFrom.City, ConnectingFrom.City, protocol, nasIdentifier, gotThumbsUp, gotThumbsDown));
        }

        /// <summary>
        /// Dials the dedicated host that serves the protocol, or the first host.
        /// </summary>
        public Task ConnectDedicatedIP(List<DedicatedIpHost> hosts, string protocol)
        {
            // For example, hosts for tcp and ikev2 with protocol "IKEV2" pick the ikev2 host. With
            // protocol "udp" neither matches, and the tcp host, the first, is dialled. A null or
            // empty list leaves no host.
            var host = hosts?.FirstOrDefault(h => string.Equals(h?.protocol, protocol, StringComparison.OrdinalIgnoreCase))
                       ?? hosts?.FirstOrDefault();
            // When the first host stands in, its own protocol is dialled rather than the one asked
            // for. With no host at all, the location is null and the requested protocol goes
            // through.
            var request = NewRequest(ConnectTarget.DedicatedIp, host?.dns, host?.protocol ?? protocol, false, false, null, null, null, null, null);
            // The host is no inventory location: the screens show the country the profile gives the IP.
            return Connect(request, new Dial(ConnectingFrom.Dedicated, ConnectingFrom.Dedicated, protocol, string.Empty, false, false)
            {
                Country = Inventory.FindCountry(AtomModel.Profile?.body?.DedicatedIpDetail?.iso)
            });
        }

        public Task QuickConnect(string protocol, bool isConnectToFallback, bool isLocalLanEnabled)
        {
            // No location is given. The Dial records the connection as a country connection that
            // came from quick connect.
            var request = NewRequest(ConnectTarget.Fastest, null, protocol, isConnectToFallback, false, null, null, null, null, null);
            return Connect(request, new Dial(ConnectingFrom.Country, ConnectingFrom.QuickConnectFavCountry, protocol, string.Empty, false, false));
        }

        /// <summary>
        /// Takes the tunnel down. The disconnect is the app's own, so no disconnect alert follows
        /// it; while the app exits, the screens are not told.
        /// </summary>
        public Task Disconnect(bool invokedFormUser = false, bool isAppExiting = false)
        {
            // Both flags are set only for the length of the SDK call and are reset in finally,
            // even when it throws, so a failed disconnect does not leave events muted.
            AtomModel.IsDisconnecting = true;
            _isAppExiting = isAppExiting;
            try
            {
                _engine.Disconnect();
            }
            finally
            {
                AtomModel.IsDisconnecting = false;
                _isAppExiting = false;
            }

            // The SDK call has already returned by the time the completed task is handed back.
            return Task.CompletedTask;
        }

        public void Cancel()
        {
            _engine.Cancel();
        }

        /// <summary>
        /// Pauses a connected tunnel; the SDK resumes it when the time is up.
        /// </summary>
        public Task Pause(PauseVPNTimer pauseFor)
        {
            // In any other state, paused included, the request is ignored.
            if (_engine.State == VpnState.Connected)
                _engine.Pause(pauseFor);
            return Task.CompletedTask;
        }

        public void Resume()
        {
            // The SDK's resume task is not awaited, so the call returns straight away.
            _ = _engine.Resume();
        }

        public void DisableIKS()
        {
            _engine.ReleaseKillSwitch();
            // Records that the kill switch is no longer held at the SDK. The Disconnected handler
            // otherwise sets this from the event.
            AtomModel.IsIksEnableAtAtom = false;
        }

        public void RedialFromIKS()
        {
            // Redial catches and logs its own failures, so discarding its task loses no exception.
            _ = Redial();
        }

        public void ReconnectAfterUTB()
        {
            _ = Redial();
        }

        public Task AddSplitApplication(List<ApplicationListModel> applications)
        {
            // The given applications are appended to the SDK's current list. They pass through
            // ApplicationPaths, so blank entries are dropped.
            _engine.SetSplitApplications(_engine.SplitApplications.Concat(ApplicationPaths(applications)));
            return Task.CompletedTask;
        }

        public Task RemoveSplitApplication(List<ApplicationListModel> applications)
        {
            // Removal compares paths without regard to case: "C:\Apps\Tool.exe" removes
            // "c:\apps\tool.exe".
            var removed = new HashSet<string>(ApplicationPaths(applications), StringComparer.OrdinalIgnoreCase);
            _engine.SetSplitApplications(_engine.SplitApplications.Where(a => !removed.Contains(a)));
            return Task.CompletedTask;
        }

        private async Task Redial()
        {
            try
            {
                // The kill-switch setting is taken from the user's current choice before
                // redialling, just as Connect takes it from the request.
                AtomModel.IsIksEnableAtAtom = AtomModel.IsIksEnable;
                await _engine.RedialAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                DiagnosticLog.Warning(ex, "Redial failed");
            }
        }

        /// <summary>
        /// Each nullable filter becomes required only when it is true; null and false both leave it
        /// off. KillSwitch reads the user's setting at the moment the request is built.
        /// </summary>
        private ConnectRequest NewRequest(ConnectTarget target, string location, string protocol, bool useFallback,
            bool changeServer, bool? obf, bool? tor, bool? qr, bool? p2p, bool? isVirtual)
        {
            return new ConnectRequest
            {
                Target = target,
                Location = location,
                Protocol = protocol,
                UseFallback = useFallback,
                KillSwitch = AtomModel.IsIksEnable,
                RequireObfuscated = obf == true,
                RequireTor = tor == true,
                RequireQuantumResistant = qr == true,
                RequireP2P = p2p == true,
                RequireVirtual = isVirtual == true,
                // Reconnecting from a saved preference asks for another server than the live session's.
                AvoidServer = changeServer ? _engine.Session?.ServerIp : null
            };
        }

        private Task Connect(ConnectRequest request, Dial dial)
        {
            // The split-tunnel list is applied as the user's settings now have it.
            AtomModel.RefreshSplitTunnelState?.Invoke();
            // With split tunnelling off, the SDK gets an empty list, which clears any applications
            // set earlier.
            _engine.SetSplitApplications(AtomModel.IsSplitEnable ? ApplicationPaths(AtomModel.SelectedAppsForSplit) : Enumerable.Empty<string>());

            // The AtomModel flags copy the request, so the screens show what this attempt asked
            // for before any state event arrives.
            AtomModel.IsIksEnableAtAtom = request.KillSwitch;
            AtomModel.isObfSupported = request.RequireObfuscated;
            AtomModel.isTorSupported = request.RequireTor;
            AtomModel.isQrSupported = request.RequireQuantumResistant;
            AtomModel.isP2pSupported = request.RequireP2P;
            AtomModel.isVirtualSupported = request.RequireVirtual;

            // The Dial is stored before ConnectAsync, so the Connecting event for this request
            // already finds it. ConditionalWeakTable.Add throws for a key already present, which a
            // fresh request never is.
            _dials.Add(request, dial);
            return _engine.ConnectAsync(request);
        }

        private static IEnumerable<string> ApplicationPaths(IEnumerable<ApplicationListModel> applications)
        {
            // Null lists and null entries are skipped, Path is preferred over ExeName, and entries
            // with neither are dropped. The sequence is lazy and is evaluated only when
            // enumerated.
            return (applications ?? Enumerable.Empty<ApplicationListModel>())
                .Where(a => a != null)
                .Select(a => !string.IsNullOrWhiteSpace(a.Path) ? a.Path : a.ExeName)
                .Where(p => !string.IsNullOrWhiteSpace(p));
        }

        #endregion

        #region SDK events

        private void OnStateChanged(object sender, VpnStateEventArgs e)
        {
            try
            {
                var session = e.Session;
                Dial dial = null;
                // Without a session, or for a request this instance did not dial, dial stays null,
                // and the reports leave out what only the Dial knows.
                if (session != null)
                    _dials.TryGetValue(session.Request, out dial);

                StatusModel status;
                switch (e.State)
                {
                    case VpnState.Connecting:
                        AtomModel.IsConnecting = true;
                        AtomModel.IsConnected = false;
                        AtomModel.IsDisconnected = false;
                        AtomModel.ShowCancelButton = true;
                        // Set while the tunnel is still coming up, naming what is being dialled.
                        AtomModel.BeforeConnectionLocation = TargetName(session, dial);
                        // Both protocol fields take the SDK slug, the key form such as "ikev2",
                        // while the connection-details field takes its display name.
                        AtomModel.SelectedProtocol = session.Protocol?.Slug;
                        AtomModel.DialedProtocol = session.Protocol?.Slug;
                        AtomModel.DialedProtocolForConnectionDetails = session.Protocol?.Name;
                        status = new StatusModel
                        {
                            CurrentStatus = CurrentStatus.Connecting,
                            StatusString = "Connecting",
                            Country = (session.Country ?? dial?.Country)?.Name,
                            City = dial?.Type == ConnectingFrom.City ? session.City?.Name : null
                        };
                        break;

                    case VpnState.Connected:
                        // AtomModel is updated first, so StatusChanged handlers already see the
                        // new connection state.
                        OnConnected(session, dial);
                        status = new StatusModel
                        {
                            CurrentStatus = CurrentStatus.Connected,
                            StatusString = "Connected",
                            Country = (session.Country ?? dial?.Country)?.Name,
                            City = dial?.Type == ConnectingFrom.City ? session.City?.Name : null,
                            Flag = session.Country == null ? null : Flag(session.Country),
                            Ip = session.ServerIp,
                            ServeIP = session.ServerIp,
                            IsFastestServerAvailable = true
                        };
                        break;

                    case VpnState.Paused:
                        // A pause reports as still Connected with IsPaused set, and the AtomModel
                        // flags are left as they were.
                        status = new StatusModel { CurrentStatus = CurrentStatus.Connected, StatusString = "Paused", IsPaused = true };
                        break;

                    case VpnState.Disconnected:
                        AtomModel.IsConnected = false;
                        AtomModel.IsConnecting = false;
                        AtomModel.IsDisconnected = true;
                        AtomModel.ShowCancelButton = false;
                        // The kill switch can stay engaged after the tunnel drops, so both the
                        // AtomModel flag and the status carry the event's value.
                        AtomModel.IsIksEnableAtAtom = e.KillSwitchEngaged;
                        // Zeroing the last totals makes the next session's first sample count from
                        // zero.
                        AtomModel.LastByteRecieved = 0;
                        AtomModel.LastByteSent = 0;
                        // Error code 0 means a clean disconnect; any other code is passed on as
                        // text.
                        status = new StatusModel
                        {
                            CurrentStatus = CurrentStatus.Disconnected,
                            StatusString = "Disconnected",
                            ErrorOccured = e.ErrorCode != 0,
                            ErrorCode = e.ErrorCode != 0 ? e.ErrorCode.ToString() : null,
                            IsIksEnable = e.KillSwitchEngaged
                        };
                        break;

                    default:
                        // Disconnecting is reported once it is done.
                        return;
                }

                // Both reports are held back while Disconnect runs for an app exit, although
                // AtomModel is updated either way. DisconnectedOccured also needs a session that
                // reached Connected and a Dial from this instance.
                if (!_isAppExiting)
                    StatusChanged?.Invoke(status);

                // A session that was up reports where it went once it ends.
                if (e.State == VpnState.Disconnected && session?.ConnectedAt != null && dial != null && !_isAppExiting)
                    DisconnectedOccured?.Invoke(ToAfterConnection(session, dial));
            }
            catch (Exception ex)
            {
                // Every exception, including one thrown by an event handler, is logged and
                // swallowed here, so it does not travel back into the SDK's event call.
                DiagnosticLog.Warning(ex, "Non-fatal exception suppressed");
            }
        }

        private static void OnConnected(VpnSession session, Dial dial)
        {
            AtomModel.IsConnected = true;
            AtomModel.IsConnecting = false;
            AtomModel.IsDisconnected = false;
            AtomModel.ServerIP = session.ServerIp;
            AtomModel.ServerAddress = session.ServerIp;
            // Both flags come from the city, so a session without a city reads false for both.
            AtomModel.IsObfuscatedServer = session.City?.IsObfuscated == true;
            AtomModel.IsQuantumResistantServer = session.City?.IsQuantumResistant == true;
            // conn.json is rewritten on every connect, including for a tunnel adopted at start-up.
            SaveBackgroundVpnDetails(session);

            // An unknown or dedicated dial stops here, so no last-connected names, no
            // after-connection location and no server preference are recorded.
            if (dial == null || dial.Type == ConnectingFrom.Dedicated)
                return;

            AtomModel.IsConnectedToCity = dial.Type == ConnectingFrom.City;
            AtomModel.LastConnectedCountryName = session.Country?.Name;
            // The city name is cleared for country connections, so an earlier city connection does
            // not linger.
            AtomModel.LastConnectedCityName = AtomModel.IsConnectedToCity ? session.City?.Name : null;
            AtomModel.AfterConnectionLocation = AtomModel.IsConnectedToCity ? session.City?.Name : session.Country?.Name;

            // Kept so "change server" can dial the same choice again.
            AtomModel.UserPreferenceServers ??= new List<ServerPreference>();
            AtomModel.UserPreferenceServers.Add(new ServerPreference
            {
                ConnectingFrom = dial.From,
                LocationSlug = AtomModel.IsConnectedToCity ? session.City?.Slug : session.Country?.Slug,
                SelectedProtocol = dial.Protocol
            });
        }

        /// <summary>
        /// Keeps what a relaunched app shows of the live session (conn.json in the app's data folder).
        /// </summary>
        private static void SaveBackgroundVpnDetails(VpnSession session)
        {
            try
            {
                // The folder is created first so a first run can write the file. Any failure is
                // only logged, and connecting goes on.
                Directory.CreateDirectory(Helper.Common.AppDataFolder);
                File.WriteAllText(Path.Combine(Helper.Common.AppDataFolder, "conn.json"), JsonConvert.SerializeObject(new BackgroundVpnModel
                {
                    ConnectedProtocol = session.Protocol?.Name,
                    Obfuscation = session.City?.IsObfuscated == true ? "Enabled" : "Disabled",
                    ConnectedTime = session.ConnectedAt ?? DateTime.UtcNow
                }));
            }
            catch (Exception ex)
            {
                DiagnosticLog.Warning(ex, "The connection details were not saved");
            }
        }

        /// <summary>
        /// Reports the traffic since the last sample as a rate with its unit.
        /// </summary>
        private void OnTrafficUpdated(object sender, VpnTrafficEventArgs e)
        {
            try
            {
                var now = DateTime.UtcNow;
                // The interval has a floor of one millisecond, so two samples in the same tick do
                // not divide by zero.
                var seconds = Math.Max((now - _lastTrafficSample).TotalSeconds, 0.001);
                _lastTrafficSample = now;

                // A total below the last one belongs to a new session.
                var received = e.BytesReceived >= AtomModel.LastByteRecieved ? e.BytesReceived - AtomModel.LastByteRecieved : e.BytesReceived;
                var sent = e.BytesSent >= AtomModel.LastByteSent ? e.BytesSent - AtomModel.LastByteSent : e.BytesSent;
                AtomModel.LastByteRecieved = e.BytesReceived;
                AtomModel.LastByteSent = e.BytesSent;

                var status = new StatusModel { CurrentStatus = CurrentStatus.Connected };
                // For example, 2048 bytes over one second scale to 2 KB/s, and 3,500,000 bytes per
                // second scale to 3.34 MB/s.
                status.BytesRecieved = Scale(received / seconds, out var unitReceived);
                status.MeasureUnitRcv = unitReceived;
                status.BytesSent = Scale(sent / seconds, out var unitSent);
                status.MeasureUnitSent = unitSent;
                PacketTransmitOccured?.Invoke(status);
            }
            catch (Exception ex)
            {
                DiagnosticLog.Warning(ex, "Non-fatal exception suppressed");
            }
        }

        private static double Scale(double bytesPerSecond, out string unit)
        {
            string[] units = { "B/s", "KB/s", "MB/s", "GB/s" };
            var index = 0;
            // Division stops at GB/s, so larger rates stay in GB/s with a value above 1024.
            while (bytesPerSecond >= 1024 && index < units.Length - 1)
            {
                bytesPerSecond /= 1024;
                index++;
            }

            unit = units[index];
            return Math.Round(bytesPerSecond, 2);
        }

        #endregion

        #region Mapping

        /// <summary>
        /// Each inventory method throws InvalidOperationException when the engine has no inventory,
        /// rather than returning an empty list.
        /// </summary>
        private Inventory Inventory => _engine.Inventory ?? throw new InvalidOperationException("The VPN SDK is not initialized.");

        private static string Flag(CountryInfo country) => string.Format(FlagPathFormat, country.IsoCode.ToLowerInvariant());

        private static List<ProtocolModel> ToProtocolModels(Inventory inventory, IEnumerable<string> slugs)
        {
            // Slugs the inventory does not know are dropped. As elsewhere, Name gets the slug and
            // ProtocolSlug the display name.
            return slugs.Select(s => inventory.FindProtocol(s)).Where(p => p != null)
                .Select(p => new ProtocolModel { Name = p.Slug, ProtocolSlug = p.Name, IsActive = true }).ToList();
        }

        private CountryModel ToCountryModel(CountryInfo country, ProtocolInfo protocol)
        {
            var cities = country.Cities.Where(c => c.Supports(protocol)).ToList();
            return new CountryModel
            {
                Name = country.Name,
                CountrySlug = country.Slug,
                ISOCode = country.IsoCode,
                Flag = Flag(country),
                Rank = country.Rank,
                DashboardLocationLabel = country.Name,
                FastestCityName = cities.OrderBy(c => c.Latency).FirstOrDefault()?.Name,
                IsObfuscatedServer = cities.Any(c => c.IsObfuscated),
                IsP2P = cities.Any(c => c.IsP2P),
                IsQrServer = cities.Any(c => c.IsQuantumResistant),
                IsTorServer = cities.Any(c => c.IsTor),
                IsVirtual = cities.Any(c => c.IsVirtual),
                Protocols = ToProtocolModels(Inventory, country.Protocols),
                Cities = cities.Select(ToCityModel).ToList()
            };
        }

        private CityModel ToCityModel(CityInfo city)
        {
            return new CityModel
            {
                Name = city.Name,
                CountrySlug = city.Country.Slug,
                CountryIsoCode = city.Country.IsoCode,
                Flag = Flag(city.Country),
                Rank = city.Country.Rank,
                GlobalLocationLabel = city.Name + ", " + city.Country.Name,
                IsObfuscatedServer = city.IsObfuscated,
                IsP2P = city.IsP2P,
                IsQrServer = city.IsQuantumResistant,
                IsTorServer = city.IsTor,
                IsVirtual = city.IsVirtual,
                Protocols = ToProtocolModels(Inventory, city.Protocols)
            };
        }

        private LocationModel ToLocationModel(CountryInfo country, CityInfo city, string ip, ProtocolInfo protocol)
        {
            var countryModel = ToCountryModel(country, protocol);
            var cityModel = city == null ? null : ToCityModel(city);
            if (cityModel != null)
                cityModel.Latency = city.Latency;

            // The location's latency is the city's when a city is given, otherwise the country's
            // best for the protocol. CitiesCount counts only the cities that support the protocol.
            return new LocationModel
            {
                Name = country.Name,
                CountrySlug = country.Slug,
                ISOCode = country.IsoCode,
                Flag = countryModel.Flag,
                Rank = country.Rank,
                Latency = city?.Latency ?? country.LatencyFor(protocol),
                Country = countryModel,
                City = cityModel,
                CitiesCount = countryModel.Cities.Count,
                Ip = ip,
                ProtocolSupported = true
            };
        }

        private AfterConnectionModel ToAfterConnection(VpnSession session, Dial dial)
        {
            return new AfterConnectionModel
            {
                ConnectionType = dial.Type,
                CountryName = session.Country?.Name,
                CityName = session.City?.Name,
                City = dial.Type == ConnectingFrom.City && session.City != null ? ToCityModel(session.City) : null,
                NasIdentifier = dial.NasIdentifier,
                GotThumbsUp = dial.GotThumbsUp,
                GotThumbsDown = dial.GotThumbsDown
            };
        }

        private static string TargetName(VpnSession session, Dial dial)
        {
            // City dials name the city even when it is null. Other dials use the country, or the
            // server IP for a session without one.
            if (dial?.Type == ConnectingFrom.City)
                return session.City?.Name;
            return session.Country?.Name ?? session.ServerIp;
        }

        #endregion

        /// <summary>
        /// What the screens asked an attempt for: the kind of location (as recents keep it), where
        /// the request came from, the protocol as given, and the rating to carry into recents.
        /// </summary>
        private sealed class Dial
        {
            /// <summary>
            /// Immutable apart from Country, which only the dedicated-IP path sets.
            /// </summary>
            public Dial(ConnectingFrom type, ConnectingFrom from, string protocol, string nasIdentifier, bool gotThumbsUp, bool gotThumbsDown)
            {
                Type = type;
                From = from;
                Protocol = protocol;
                NasIdentifier = nasIdentifier;
                GotThumbsUp = gotThumbsUp;
                GotThumbsDown = gotThumbsDown;
            }

            public ConnectingFrom Type { get; }
            public ConnectingFrom From { get; }
            public string Protocol { get; }
            public string NasIdentifier { get; }
            public bool GotThumbsUp { get; }
            public bool GotThumbsDown { get; }
            public CountryInfo Country { get; set; }
        }
    }
}
