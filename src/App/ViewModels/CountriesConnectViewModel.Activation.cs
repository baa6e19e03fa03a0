/*
 * Drives activation of the Locations tab view model, choosing between reusing loaded data and
 * rebuilding the location lists. OnActivate takes one of three paths: a connected or connecting
 * path that only refreshes selection checkmarks, a warm path that reuses country and city data
 * plus a cached global list, and a cold path that calls ViewLoaded or rebuilds filters, ping
 * flags, dedicated IP and the list. State is shared through static AtomModel and Common settings,
 * and through instance flags such as _suppressLocationSearch and _locationsPaneInitialized, which
 * block search while filters change and keep pane setup to one run. Concurrent requests for the
 * global list share one TaskCompletionSource, which the RefreshGlobalLocationsList callback
 * completes.
 */
namespace TalveTro.App.ViewModels
{
    using TalveTro.App.Helper;
    using TalveTro.App.Models;
    using TalveTro.App.Properties;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Threading;
    using Caliburn.Micro;
    using TalveTro.Core.Interfaces;
    using TalveTro.Entity.Enums;
    using Action = System.Action;
    using TalveTro.Entity.Models;
    using TalveTro.Infrastructure;
    using TalveTro.Service.Contracts;
    using static TalveTro.Service.Helper.Extensions;

    public partial class CountriesConnectViewModel : ConnectionStatus,
        IHandle<OnUpdateDedicatedIP>, IHandle<OnClearPreference>, IHandle<ShowP2PLocations>
    {
        /// <summary>
        /// Semaphore with an initial and maximum count of 1, so only one holder can pass at a time.
        /// </summary>
        private readonly SemaphoreSlim _locationsLoadGate = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Backing collections start out empty rather than null, so bindings have something to
        /// enumerate before any load; ResetBindableCollection replaces them in one step.
        /// </summary>
        private BindableCollection<CountryModel> _countries = new BindableCollection<CountryModel>();
        private BindableCollection<CountryModel> _countriesRecent = new BindableCollection<CountryModel>();
        private BindableCollection<CityModel> _citiesRecent = new BindableCollection<CityModel>();
        private BindableCollection<LocationModel> _locationsRecent = new BindableCollection<LocationModel>();
        private BindableCollection<CountryModel> _favoriteRecent = new BindableCollection<CountryModel>();
        private BindableCollection<LocationModel> _favoritelocationRecent = new BindableCollection<LocationModel>();
        private BindableCollection<CityModel> _cities = new BindableCollection<CityModel>();
        private BindableCollection<GlobalLocationListItemModel> _globalLocations = new BindableCollection<GlobalLocationListItemModel>();
        private BindableCollection<DedicatedIPModel> _dedicatedmodel = new BindableCollection<DedicatedIPModel>();
        private BindableCollection<CityModel> _fastestmodel = new BindableCollection<CityModel>();

        /// <summary>
        /// True only when the current connection came from a location, a dedicated IP, the best
        /// city or the fastest server; every other ConnectedTo value gives false.
        /// </summary>
        private static bool IsConnectedFromLocationsList()
        {
            var connectedTo = AtomModel.ConnectedTo;
            return connectedTo == ConnectedTo.LocationConnect
                   || connectedTo == ConnectedTo.DedicatedIPConnect
                   || connectedTo == ConnectedTo.BestCity
                   || connectedTo == ConnectedTo.FastestServerConnect;
        }

        /// <summary>
        /// Refreshes every binding that shows which location is connected, including the
        /// quick-connect popular list. When the Locations tab is active, a second selection pass is
        /// queued at ApplicationIdle so it runs after pending layout and binding work has settled.
        /// </summary>
        public void NotifyConnectedLocationCheckmark()
        {
            // Never show a connected checkmark while neither connected nor connecting.
            if (!AtomModel.IsConnected && !AtomModel.IsConnecting)
            {
                DashboardLocationHelper.ClearDashboardSelectionCheckmarks();
            }

            NotifyOfPropertyChange(() => ShowConnectedCityCheckmark);
            NotifyOfPropertyChange(() => ConnectedCityName);
            RefreshGlobalLocationSelection();
            // The null-conditional chain makes this a no-op when there is no active dashboard or
            // quick-connect view model.
            DashboardViewModel.ActiveInstance?.QuickConnectViewModel?.SyncPopularLocationHighlightFromGlobals();
            if (AtomModel.ActiveTab == TabScreen.Locations)
            {
                // Application.Current can be null, and the null-conditional makes the queued
                // refresh a no-op in that case.
                Application.Current?.Dispatcher.BeginInvoke(
                    DispatcherPriority.ApplicationIdle,
                    new Action(RefreshGlobalLocationSelection));
            }
        }

        /// <summary>
        /// Recomputes IsSelected for each global row from DashboardLocationHelper: country rows are
        /// checked by country, and other rows by city. Does nothing when the list is null or empty.
        /// </summary>
        public void RefreshGlobalLocationSelection()
        {
            if (GlobalLocations == null || GlobalLocations.Count == 0)
            {
                return;
            }

            foreach (var item in GlobalLocations)
            {
                if (item.IsCountry)
                {
                    item.IsSelected = DashboardLocationHelper.IsCountrySelected(item.Country);
                }
                else
                {
                    // A non-country row whose City is null is always shown as unselected.
                    item.IsSelected = item.City != null && DashboardLocationHelper.IsCitySelected(item.City);
                }
            }
        }

        /// <summary>
        /// Debounces search by 250 ms. Each call cancels the previous delay, so only the last call
        /// in a burst runs SearchCountry. For example, keystrokes at 0, 100 and 200 ms lead to one
        /// search at about 450 ms.
        /// </summary>
        private void ScheduleSearchCountry()
        {
            _filterSearchCts?.Cancel();
            _filterSearchCts = new CancellationTokenSource();
            var token = _filterSearchCts.Token;
            // The continuation runs on the thread pool (TaskScheduler.Default), so SearchCountry
            // is marshalled back to the UI thread. A cancelled delay ends in the Canceled state,
            // and the IsCanceled check catches that.
            Task.Delay(250, token).ContinueWith(
                t =>
                {
                    if (t.IsCanceled)
                    {
                        return;
                    }

                    Execute.OnUIThread(SearchCountry);
                },
                TaskScheduler.Default);
        }

        /// <summary>
        /// Besides ShowFavorites, the setter also raises change notifications for
        /// ShowGlobalLocationsList and FavoritesTabHeading, so bindings on those re-read their
        /// values whenever this flag flips.
        /// </summary>
        public bool ShowFavorites
        {
            get => _showFavorites;
            set
            {
                _showFavorites = value;
                NotifyOfPropertyChange(() => ShowFavorites);
                NotifyOfPropertyChange(() => ShowGlobalLocationsList);
                NotifyOfPropertyChange(() => FavoritesTabHeading);
            }
        }

        public bool IsShowPingValues
        {
            get => _isShowPingValues;
            set
            {
                _isShowPingValues = value;
                NotifyOfPropertyChange(() => IsShowPingValues);
            }
        }


        private string filter = "";
        private string _favoritesCount = "0";
        /// <summary>
        /// Dock height is 420 while the filter text is empty and 3000 once at least one character
        /// is typed.
        /// </summary>
        public int DockHeight => Filter.Length < 1 ? 420 : 3000;
        private bool _showDedicatedip = true;
        private bool _showCountries = true;

        public string LastPingTime
        {
            get { return _lastPingTime; }
            set
            {
                _lastPingTime = value;
                NotifyOfPropertyChange(() => LastPingTime);
            }
        }

        public string SelectedSortingOption
        {
            get { return _selectedSortingOption; }
            set
            {
                _selectedSortingOption = value;
                NotifyOfPropertyChange(() => SelectedSortingOption);
            }
        }

        /// <summary>
        /// Server-type toggles are seeded from saved user settings when the instance is created.
        /// OnActivate later copies the settings into the properties again.
        /// </summary>
        private bool _IsAllServers = Common.UserSettings.AllServers;
        private bool _IsTorServers = Common.UserSettings.TorServer;
        private bool _IsVirtualServers = Common.UserSettings.VirtualServer;
        private bool _IsQuantumServers = Common.UserSettings.QRServer;
        private bool _IsP2PServers = Common.UserSettings.P2PServer;
        private bool _IsObfuscatedServers = Common.UserSettings.ObfuscatedServer;

        /// <summary>
        /// Sets the menu identity, subscribes to the event aggregator so the three IHandle handlers
        /// start receiving messages, sets an initial not-available ping text and builds the sorting
        /// dropdown. Any exception is logged and swallowed, so construction never throws; fields
        /// after the failing step stay unset.
        /// </summary>
        public CountriesConnectViewModel(IAtomService atomService, IEventAggregator events, ILogger logger, IDialerToServerService dialerToServerService)
        {
            try
            {
                DisplayName = "ic_menu_location";
                // The image is looked up under the same key as DisplayName. It is null when the
                // resource is missing or is not a DrawingImage.
                DisplayImage = Application.Current.Resources[DisplayName] as System.Windows.Media.DrawingImage;
                DisplayItemName = Resources.LocationsMenuText;
                AutomationId = "ic_locations_menu";

                _atomService = atomService;
                _dialerToServerService = dialerToServerService;
                this._events = events;
                // Subscribe is called only after _events is assigned, because handlers may run as
                // soon as the instance is registered.
                this._events.Subscribe(this);

                this.logger = logger;
                LastPingTime = $"{Resources.LastPingPrefix} {Resources.NotAvailable}";
                EnsureSortingOptionsDropDown();
            }
            catch (Exception ex)
            {
                TalveTro.Common.Logging.DiagnosticLog.Warning(ex, "Non-fatal exception suppressed", ".ctor", "C:\\Repository\\git-zallanix\\zallanix-windows\\zallanix-windows\\src\\TalveTro.App\\ViewModels\\CountriesConnectViewModel.cs");
            }
        }

        /// <summary>
        /// async void, so callers cannot await activation; the catch keeps exceptions from escaping
        /// to the dispatcher. The finally always clears _suppressLocationSearch, even on the early
        /// returns.
        /// </summary>
        protected override async void OnActivate()
        {
            try
            {
                // Setting ActiveTab first means NotifyConnectedLocationCheckmark, which checks it,
                // will queue its idle refresh while this tab is showing.
                AtomModel.ActiveTab = TabScreen.Locations;
                // When connected or connecting, the lists are left as they are. ConnectedTo
                // becomes Refresh only while connecting, and just the selection checkmarks are
                // refreshed. This return skips the SuppressLocationConnectBriefly call after the
                // try block.
                if (AtomModel.IsConnecting || IsConnecting || IsConnected)
                {
                    if (IsConnecting || AtomModel.IsConnecting)
                    {
                        ConnectedTo = ConnectedTo.Refresh;
                    }
                    Application.Current?.Dispatcher.BeginInvoke(
                        DispatcherPriority.ApplicationIdle,
                        new Action(RefreshGlobalLocationSelection));
                    base.OnActivate();
                    return;
                }

                // Runs on both the warm and the cold path, so each non-connected activation starts
                // with an empty search.
                ClearSearchFilterAndRefreshList();

                // Warm fast path: data already loaded and the Locations tab was built on a prior
                // activation or the global list is cached — switch tabs without rebuilding countries /
                // favourites / sort / dedicated IP.
                var reloadRequested = Common.ReloadLocations;
                // Warm path requires all of these: no reload request, the loader is ready,
                // countries and cities are non-empty, and either the pane was built before or a
                // global list is cached.
                if (!reloadRequested && LocationDataLoader.IsLocationsReady && HasCachedLocationData() &&
                    (_locationsPaneInitialized || HasWarmGlobalListCache()))
                {
                    PrepareLocationsPaneForImmediateDisplay();
                    EnsureSortingOptionsDropDown();
                    _events.PublishOnUIThreadAsync(new OnErrorMessage { IsError = false });
                    if (IsConnecting)
                    {
                        ConnectedTo = ConnectedTo.Refresh;
                    }
                    else if (!IsConnected)
                    {
                        ConnectedTo = ConnectedTo.DisConnected;
                    }

                    // Restore the server list from the cache when it is empty.
                    if (IsAllServers && GlobalLocationsCount < 1)
                    {
                        // Alphabetical ordering is used only when the saved option equals the
                        // SortByAlphabet resource text; any other value requests the
                        // non-alphabetical cache. The lookup uses empty search text because the
                        // filter was just cleared.
                        var warmSortAlpha = Common.UserSettings.LastSortedOption == Resources.SortByAlphabet;
                        List<GlobalLocationListItemModel> warmCached;
                        if (TryGetCachedGlobalList(string.Empty, warmSortAlpha, out warmCached))
                        {
                            ApplyGlobalLocationsList(warmCached);
                        }
                    }

                    // Setup that was deferred runs once, on the first warm activation. The flag is
                    // set before the call, so a re-entrant activation does not start it again.
                    if (!_locationsPaneInitialized)
                    {
                        _locationsPaneInitialized = true;
                        RunDeferredLocationPaneSetup();
                    }
                    // Background priority puts the selection refresh behind pending rendering, so
                    // the tab switch is not delayed.
                    Application.Current?.Dispatcher.BeginInvoke(
                        DispatcherPriority.Background,
                        new Action(RefreshGlobalLocationSelection));
                    base.OnActivate();
                    return;
                }

                // Location search stays suppressed for the rest of the cold path while filters and
                // lists are rebuilt; the finally block lifts it.
                _suppressLocationSearch = true;

                // While disconnected, fetch the fastest location only when it is not loaded yet.
                if (AtomModel.IsDisconnected
                    && (FastestLocation == null || FastestModel == null || FastestModel.Count == 0))
                {
                    ProcessFastestLocation();
                }

                // A reload request leaves recent-locations mode and resets the filters to all
                // servers before data is reloaded.
                if (reloadRequested)
                {
                    IsLocationRecent = false;
                    AllServers();
                }
                _events.PublishOnUIThreadAsync(new OnErrorMessage { IsError = false });
                if (IsConnecting)
                {
                    ConnectedTo = ConnectedTo.Refresh;
                }
                else if (!IsConnected)
                {
                    ConnectedTo = ConnectedTo.DisConnected;
                }
                // A full ViewLoaded runs when a reload was requested, when the loader is not
                // ready, or when countries or cities are empty. Only otherwise is the in-memory
                // data reused.
                if (reloadRequested || !LocationDataLoader.IsLocationsReady)
                {
                    await ViewLoaded();
                }
                else
                {
                    if (!HasCachedLocationData())
                    {
                        await ViewLoaded();
                    }
                    else
                    {
                        EnsureSortingOptionsDropDown();
                        // Properties are reset from saved settings, so changes made to the toggles
                        // outside this tab show up here.
                        IsShowPingValues = Common.UserSettings.IsShowPingValues;
                        IsAllServers = Common.UserSettings.AllServers;
                        IsP2PServers = Common.UserSettings.P2PServer;
                        IsTorServers = Common.UserSettings.TorServer;
                        IsVirtualServers = Common.UserSettings.VirtualServer;
                        IsQuantumServers = Common.UserSettings.QRServer;
                        IsObfuscatedServers = Common.UserSettings.ObfuscatedServer;
                        // All-servers mode with an empty list: a cached list is applied and
                        // deferred setup runs. Without a cache, the filtered state is rebuilt and
                        // the global list is loaded and awaited.
                        if (IsAllServers && GlobalLocationsCount < 1)
                        {
                            var sortAlpha = Common.UserSettings.LastSortedOption == Resources.SortByAlphabet;
                            List<GlobalLocationListItemModel> cached;
                            if (TryGetCachedGlobalList(string.Empty, sortAlpha, out cached))
                            {
                                ApplyGlobalLocationsList(cached);
                                _locationsPaneInitialized = true;
                                RunDeferredLocationPaneSetup();
                            }
                            else
                            {
                                // Order matters here: enabled setting filters are added before
                                // ResetFilters reads them, and ping flags are applied before
                                // dedicated IPs are bound.
                                AddToLocationFilters();
                                ResetFilters(false);
                                SelectLocationWithPingValues();
                                BindDedicatedIp();
                                // Assigning the backing field bypasses the Filter setter, so the
                                // change notification is raised by hand on the next line.
                                filter = string.Empty;
                                NotifyOfPropertyChange(() => Filter);
                                // Awaits the shared load task, so a load already in flight is
                                // joined rather than started a second time.
                                await EnsureGlobalLocationsLoadedAsync();
                                _locationsPaneInitialized = true;
                            }
                        }
                        else
                        {
                            AddToLocationFilters();
                            ResetFilters(false);
                            SelectLocationWithPingValues();
                            BindDedicatedIp();
                            filter = string.Empty;
                            NotifyOfPropertyChange(() => Filter);
                            // With all servers and a non-empty list, the list is rebuilt only on a
                            // reload request. The filtered view is rebuilt on a reload or on the
                            // first build of the pane.
                            if (IsAllServers)
                            {
                                if (reloadRequested)
                                {
                                    RefreshGlobalLocationsList();
                                }
                            }
                            else if (reloadRequested || !_locationsPaneInitialized)
                            {
                                RebindLocation();
                                if (!string.IsNullOrWhiteSpace(filter))
                                {
                                    SearchCountry();
                                }
                            }

                            _locationsPaneInitialized = true;
                        }

                        // Selection is refreshed in the background only when rows exist and no
                        // reload rebuilt them during this activation.
                        if (!reloadRequested && GlobalLocationsCount > 0)
                        {
                            Application.Current?.Dispatcher.BeginInvoke(
                                DispatcherPriority.Background,
                                new Action(RefreshGlobalLocationSelection));
                        }
                    }
                }

                base.OnActivate();
            }
            catch (Exception ex)
            {
                TalveTro.Common.Logging.DiagnosticLog.Warning(ex, "Non-fatal exception suppressed", "OnActivate", "C:\\Repository\\git-zallanix\\zallanix-windows\\zallanix-windows\\src\\TalveTro.App\\ViewModels\\CountriesConnectViewModel.cs");
            }
            finally
            {
                _suppressLocationSearch = false;
            }

            // Reached after the cold path, and also after a caught exception, but never after
            // either early return above.
            SuppressLocationConnectBriefly();
        }

        /// <summary>
        /// Adds the filter for each enabled server-type setting and skips any already present, so
        /// repeated calls add no duplicates. Creates the list when it is null. It only adds, so a
        /// filter already in the list stays when its setting is off.
        /// </summary>
        private void AddToLocationFilters()
        {
            if (AtomModel.locationFilters == null)
            {
                AtomModel.locationFilters = new List<LocationFilter>();
            }

            if (Common.UserSettings.ObfuscatedServer && !AtomModel.locationFilters.Contains(LocationFilter.ObfuscatedOpenVpn))
            {
                AtomModel.locationFilters.Add(LocationFilter.ObfuscatedOpenVpn);
            }
            if (Common.UserSettings.P2PServer && !AtomModel.locationFilters.Contains(LocationFilter.PeerToPeer))
            {
                AtomModel.locationFilters.Add(LocationFilter.PeerToPeer);
            }
            if (Common.UserSettings.QRServer && !AtomModel.locationFilters.Contains(LocationFilter.QRChannel))
            {
                AtomModel.locationFilters.Add(LocationFilter.QRChannel);
            }
            if (Common.UserSettings.TorServer && !AtomModel.locationFilters.Contains(LocationFilter.Tor))
            {
                AtomModel.locationFilters.Add(LocationFilter.Tor);
            }
            if (Common.UserSettings.VirtualServer && !AtomModel.locationFilters.Contains(LocationFilter.Virtual))
            {
                AtomModel.locationFilters.Add(LocationFilter.Virtual);
            }
        }

        private void SelectLocationWithPingValues()
        {
            // The ToList calls force the lambdas to run, which set ShowPing on every item; the
            // resulting lists are discarded.
            _ = Countries.Select(c => { c.ShowPing = IsShowPingValues; return c; }).ToList();
            _ = LocationsRecent.Select(c => { c.ShowPing = IsShowPingValues; return c; }).ToList();
            _ = FavoriteLocationRecent.Select(c => { c.ShowPing = IsShowPingValues; return c; }).ToList();
            _ = Cities.Select(c => { c.ShowPing = IsShowPingValues; return c; }).ToList();
            _ = DedicatedModel.Select(c => { c.ShowPing = IsShowPingValues; return c; }).ToList();
        }

        /// <summary>
        /// In all-servers mode the global list is rebuilt. Otherwise the collections are rebuilt
        /// from AtomModel. Returns without touching anything when there are no countries.
        /// </summary>
        private void RebindLocation()
        {
            if (IsAllServers)
            {
                RefreshGlobalLocationsList();
                return;
            }

            if (AtomModel.Countries == null || AtomModel.Countries.Count == 0)
            {
                return;
            }
            // Countries are ordered by ascending Rank.
            Countries = new BindableCollection<CountryModel>(AtomModel.Countries.OrderBy(y => y.Rank));
            if (AtomModel.Cities != null && AtomModel.Cities.Count > 0)
            {
                // OrderBy(Latency == 0) puts false before true, so measured cities come first by
                // ascending latency and unmeasured ones (0) go last. For example, latencies 0, 80
                // and 30 become 30, 80, 0.
                Cities = new BindableCollection<CityModel>(AtomModel.Cities.OrderBy(x => x.Latency == 0).ThenBy(x => x.Latency));
            }
            if (AtomModel.LocationsRecent != null)
            {
                // Duplicates are removed and written back to AtomModel before the tab list is
                // built from the cleaned data.
                AtomModel.LocationsRecent = Common.DeduplicateRecentLocations(AtomModel.LocationsRecent);
                LocationsRecent = new BindableCollection<LocationModel>(Common.GetRecentLocationsForLocationsTab());
            }
            if (Common.lstFavoriteLocation != null)
            {
                FavoriteLocationRecent = new BindableCollection<LocationModel>(Common.lstFavoriteLocation);
            }
            // The saved sort is reapplied only when a non-blank option was stored.
            if (Common.UserSettings.LastSortedOption.IsStringNotNullorEmptyorWhitespace())
            {
                SortLocation(Common.UserSettings.LastSortedOption);
            }
        }

        /// <summary>
        /// Holds the shared static cache lock while checking. True when either the popularity or
        /// the alphabetical cache has at least one item.
        /// </summary>
        private static bool HasWarmGlobalListCache()
        {
            lock (_globalListCacheLock)
            {
                return (_cachedGlobalListPopularity != null && _cachedGlobalListPopularity.Count > 0)
                    || (_cachedGlobalListAlphabet != null && _cachedGlobalListAlphabet.Count > 0);
            }
        }

        /// <summary>
        /// True only when countries and cities are both non-null and non-empty.
        /// </summary>
        private static bool HasCachedLocationData()
        {
            return AtomModel.Countries != null
                && AtomModel.Countries.Count > 0
                && AtomModel.Cities != null
                && AtomModel.Cities.Count > 0;
        }

        /// <summary>
        /// Needs a full reload when one is requested, when countries were never loaded, or when
        /// either AtomModel collection is null or empty.
        /// </summary>
        private bool NeedsFullLocationReload()
        {
            return Common.ReloadLocations
                || !Common.HasCountriesLoaded
                || AtomModel.Countries == null
                || AtomModel.Countries.Count == 0
                || AtomModel.Cities == null
                || AtomModel.Cities.Count == 0;
        }

        /// <summary>
        /// True only while loadToken equals the current _locationsLoadToken, so work that captured
        /// an earlier value can tell its result is stale once the field changes.
        /// </summary>
        private bool IsLocationsLoadCurrent(int loadToken)
        {
            return loadToken == _locationsLoadToken;
        }

        /// <summary>
        /// OnFav and IsLoading follow the loading state, and the search bar is shown only while not
        /// loading. The empty-state and heading bindings are refreshed because both depend on these
        /// flags.
        /// </summary>
        private void SetLocationLoading(bool isLoading)
        {
            OnFav = isLoading;
            IsLoading = isLoading;

            // The search bar is hidden while loading.
            txtLocationSearchBar = !isLoading;
            NotifyOfPropertyChange(() => ShowLocationEmptyState);
            NotifyOfPropertyChange(() => GlobalLocationsHeading);
        }

        /// <summary>
        /// No-op unless the global list is the visible pane.
        /// </summary>
        private void StartLocationsLoader()
        {
            if (!ShowGlobalLocationsList)
            {
                return;
            }

            SetLocationLoading(true);
        }

        /// <summary>
        /// Mirror of StartLocationsLoader, and likewise a no-op unless the global list is visible.
        /// </summary>
        private void StopLocationsLoader()
        {
            if (!ShowGlobalLocationsList)
            {
                return;
            }

            SetLocationLoading(false);
        }

        /// <summary>
        /// Reads AllServers from saved settings and falls back to the field when Settings is null.
        /// Without all servers, the shell finishes synchronously. With all servers, the shell skips
        /// its own list load, and the returned task tracks the load started by
        /// EnsureGlobalLocationsLoadedAsync.
        /// </summary>
        private Task CompleteViewLoadedShellWhenReadyAsync()
        {
            var allServers = Common.UserSettings?.AllServers ?? _IsAllServers;
            if (!allServers)
            {
                CompleteViewLoadedShell(null, loadGlobalList: true);
                return Task.CompletedTask;
            }

            CompleteViewLoadedShell(null, loadGlobalList: false);
            return EnsureGlobalLocationsLoadedAsync();
        }

        /// <summary>
        /// Returns a completed task when not in all-servers mode or when the list already has a
        /// non-country row. While a load is in flight, every caller gets the same task. Otherwise a
        /// new load is started and its callback completes the task.
        /// </summary>
        private Task EnsureGlobalLocationsLoadedAsync()
        {
            if (!IsAllServers)
            {
                return Task.CompletedTask;
            }

            if (GlobalLocations != null)
            {
                // A list holding only country rows still counts as not loaded and triggers a load.
                var hasServerRows = GlobalLocations.Any(item => item != null && !item.IsCountry);
                if (hasServerRows)
                {
                    return Task.CompletedTask;
                }
            }

            if (_globalLocationsLoadTcs != null)
            {
                return _globalLocationsLoadTcs.Task;
            }

            // RunContinuationsAsynchronously queues awaiters instead of running them inside
            // TrySetResult, so the field is reset to null before any awaiter resumes.
            _globalLocationsLoadTcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            StartLocationsLoader();
            RefreshGlobalLocationsList(() =>
            {
                _globalLocationsLoadTcs?.TrySetResult(true);
                _globalLocationsLoadTcs = null;
            });

            return _globalLocationsLoadTcs.Task;
        }

        /// <summary>
        /// Finishes view setup after data is available. When the global list is absent or empty,
        /// dedicated IP, fastest location and ping flags are bound directly; otherwise deferred
        /// setup runs. onGlobalListReady is invoked directly on each branch except an uncached
        /// load, where RefreshGlobalLocationsList receives it.
        /// </summary>
        private void CompleteViewLoadedShell(Action onGlobalListReady = null, bool loadGlobalList = true)
        {
            if (!IsAllServers || GlobalLocationsCount <= 0)
            {
                BindDedicatedIp();
                ProcessFastestLocation();
                SelectLocationWithPingValues();
            }
            else
            {
                RunDeferredLocationPaneSetup();
            }

            // Suppress location search while the filters are reset.
            _suppressLocationSearch = true;
            // The try/finally guarantees search is re-enabled even if filter reset or list binding
            // throws.
            try
            {
                if (AtomModel.locationFilters == null)
                {
                    AtomModel.locationFilters = new List<LocationFilter>();
                }
                // A null or empty filter list means no saved filters, so the view falls back to
                // all servers; otherwise the saved filters are reapplied without being treated as
                // a user filter event.
                if (AtomModel.locationFilters.Count <= 0)
                {
                    // No saved filters: show all servers.
                    AllServers();
                }
                else
                {
                    ResetFilters(IsFilterEvent: false);
                }

                filter = string.Empty;
                NotifyOfPropertyChange(() => Filter);

                // Leaves any drill-down state: the back-to-city control is hidden and the selected
                // country is an empty model rather than null.
                ShowBackToCity = false;
                ShowDedicatedIp = true;
                SelectedCountry = new CountryModel();

                ShowDedicatedIpPane = false;

                if (IsAllServers)
                {
                    // A global list is loaded only when requested and currently empty, preferring
                    // the cache over a fresh fetch; otherwise the callback fires at once.
                    if (loadGlobalList && GlobalLocationsCount < 1)
                    {
                        var sortAlpha = Common.UserSettings.LastSortedOption == Resources.SortByAlphabet;
                        List<GlobalLocationListItemModel> cached;
                        if (TryGetCachedGlobalList(string.Empty, sortAlpha, out cached))
                        {
                            ApplyGlobalLocationsList(cached);
                            onGlobalListReady?.Invoke();
                        }
                        else
                        {
                            RefreshGlobalLocationsList(onGlobalListReady);
                        }
                    }
                    else
                    {
                        onGlobalListReady?.Invoke();
                    }
                }
                else
                {
                    RebindLocation();
                    onGlobalListReady?.Invoke();
                }
            }
            finally
            {
                _suppressLocationSearch = false;
            }

            // Search runs after suppression is lifted and only for the filtered view; it applies
            // the just-cleared filter to the rebuilt collections.
            if (!IsAllServers)
            {
                SearchCountry();
            }

            // Shows the full month name, two-digit day, four-digit year and 12-hour time with an
            // AM/PM designator, formatted with the current culture.
            LastPingTime = $"{Resources.LastPingPrefix} {DateTime.Now.ToString("MMMM dd, yyyy hh:mm tt")}";
        }

        /// <summary>
        /// Replaces the backing fields directly without raising property change, so bound views
        /// keep the old instances until a notification for those properties is raised.
        /// </summary>
        private void ResetBindableCollection()
        {
            _countries = new BindableCollection<CountryModel>();
            _countriesRecent = new BindableCollection<CountryModel>();
            _citiesRecent = new BindableCollection<CityModel>();
            _locationsRecent = new BindableCollection<LocationModel>();
            _favoriteRecent = new BindableCollection<CountryModel>();
            _favoritelocationRecent = new BindableCollection<LocationModel>();
            _cities = new BindableCollection<CityModel>();
            _dedicatedmodel = new BindableCollection<DedicatedIPModel>();
            _fastestmodel = new BindableCollection<CityModel>();
        }
    }
}
