/*
 * Backs the locations pane of the VPN client: the all-locations list, favorites, recently used,
 * dedicated IP and fastest-server sections, plus a search box and filter and sort panels. The
 * all-locations list is built in two sort orders and held in static fields, so every instance of
 * the view model shares one cache. A background prewarm fills that cache, and lookups reuse it
 * only while the key computed from the current country, city, favorite and filter state still
 * matches. Most properties read or write shared AtomModel and Common state and raise change
 * notifications for the derived properties that depend on them, so bindings re-read in step.
 */
using Caliburn.Micro;
using TalveTro.App.Helper;
using TalveTro.App.Models;
using TalveTro.App.Properties;
using TalveTro.Common;
using TalveTro.Entity.Enums;
using Action = System.Action;
using TalveTro.Entity.Models;
using TalveTro.Service.Helper;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using TalveTro.Core.Interfaces;
using TalveTro.Service.Contracts;

namespace TalveTro.App.ViewModels
{
    public partial class CountriesConnectViewModel : ConnectionStatus,
        IHandle<OnUpdateDedicatedIP>,
        IHandle<OnClearPreference>,
        IHandle<ShowP2PLocations>
    {
        IAtomService _atomService = IoC.Get<IAtomService>();
        private IEventAggregator _events;
        ILogger logger = IoC.Get<TalveTro.Core.Interfaces.ILogger>();
        IDialerToServerService _dialerToServerService;

        int _locationsLoadToken;
        private CountryModel _selectedCountry;
        bool _isSearchingCountry = false;
        bool _suppressLocationSearch;

        /// <summary>
        /// True after first locations pane UI setup this app run (tab + session reset).
        /// </summary>
        static bool _locationsPaneInitialized;

        /// <summary>
        /// These two lists and the key are static and shared by all instances; they are read and
        /// written only under _globalListCacheLock, and the key records the data state both lists
        /// were built against.
        /// </summary>
        static List<GlobalLocationListItemModel> _cachedGlobalListAlphabet;
        static List<GlobalLocationListItemModel> _cachedGlobalListPopularity;
        static string _globalListCacheKey;
        bool _suppressLocationConnect;
        Point? _globalLocationPointerDown;
        /// <summary>
        /// Cancelled when the search box is cleared, so a search that was scheduled but has not yet
        /// run is dropped.
        /// </summary>
        CancellationTokenSource _filterSearchCts;
        int _globalListBuildVersion;
        TaskCompletionSource<bool> _globalLocationsLoadTcs;

        const double LocationClickMoveThreshold = 6;

        bool _isLocationRecent;
        bool _showFavorites;
        bool _isShowPingValues;
        string _lastPingTime;
        string _selectedSortingOption;
        bool _isLoading;
        bool _P2PServersFilter;

        /// <summary>
        /// Clears the one-time setup flag and the shared list cache, so the next pane setup starts
        /// from scratch.
        /// </summary>
        public static void ResetLocationsPaneSession()
        {
            _locationsPaneInitialized = false;
            InvalidateGlobalListCache();
        }

        /// <summary>
        /// Warms the global locations list on a background thread right after locations are loaded,
        /// so the first user click renders instantly without flicker.
        /// </summary>
        public static void ScheduleGlobalLocationsPrewarm()
        {
            // Prewarming is skipped until locations are ready and cached data exists; otherwise
            // the build would cache an empty or partial list.
            if (!TalveTro.App.Helper.LocationDataLoader.IsLocationsReady || !HasCachedLocationData())
            {
                return;
            }
            // The task is discarded: the caller returns at once and the build finishes on a
            // thread-pool thread.
            _ = Task.Run(() => PrewarmGlobalLocationsListCore());
        }

        /// <summary>
        /// Builds and caches the global location list (both sort orders) off the UI thread.
        /// The underlying source lists are copied first so the build works on a stable snapshot.
        /// </summary>
        static void PrewarmGlobalLocationsListCore()
        {
            // Both sort orders are built under one lock, so a reader never sees one order built
            // against a different snapshot than the other; an order that is already cached under the
            // current key is kept and only the missing or outdated one is built.
            lock (_globalListCacheLock)
            {
                // If both orders are already present, nothing is rebuilt, whatever the current
                // key.
                if (_cachedGlobalListPopularity != null && _cachedGlobalListAlphabet != null)
                {
                    return;
                }

                // Copies are taken with ToList so the builds below iterate fixed lists even if the
                // shared collections change meanwhile.
                var countriesSnapshot = AtomModel.Countries.ToList();
                var citiesSnapshot = AtomModel.Cities.ToList();
                var favoritesLookup = FavoriteLookup.From(Common.lstFavoriteLocation);
                var showPingValues = Common.UserSettings?.IsShowPingValues ?? false;
                var cacheKey = ComputeGlobalListCacheKey(string.Empty);
                // The lock is reentrant, so calling InvalidateGlobalListCache while already
                // holding it does not deadlock; a changed key empties both orders so they are
                // rebuilt together.
                if (_globalListCacheKey != cacheKey)
                    InvalidateGlobalListCache();

                if (_cachedGlobalListPopularity == null)
                {
                    _cachedGlobalListPopularity = BuildGlobalLocationList(
                        countriesSnapshot, citiesSnapshot, string.Empty, sortByAlphabet: false, favoritesLookup, showPingValues);
                }

                if (_cachedGlobalListAlphabet == null)
                {
                    _cachedGlobalListAlphabet = BuildGlobalLocationList(
                        countriesSnapshot, citiesSnapshot, string.Empty, sortByAlphabet: true, favoritesLookup, showPingValues);
                }

                // The key is stored only after both orders are set, so a reader under the lock
                // never sees the new key alongside a missing order.
                _globalListCacheKey = cacheKey;
            }
        }

        static void InvalidateGlobalListCache()
        {
            lock (_globalListCacheLock)
            {
                _cachedGlobalListAlphabet = null;
                _cachedGlobalListPopularity = null;
                _globalListCacheKey = null;
            }
        }

        /// <summary>
        /// The key changes only when a collection count, the active filter set or the filter text
        /// changes. For example, 5 countries, 20 cities, 2 favorites, filters {"tor","p2p"} and no
        /// filter text give "5:20:2:p2p|tor:"; the filters are sorted first, so their order does
        /// not change the key.
        /// </summary>
        static string ComputeGlobalListCacheKey(string filter)
        {
            var filterSnapshot = AtomModel.locationFilters != null && AtomModel.locationFilters.Count > 0
                ? string.Join("|", AtomModel.locationFilters.OrderBy(f => f))
                : string.Empty;
            return $"{AtomModel.Countries?.Count ?? 0}:{AtomModel.Cities?.Count ?? 0}:{Common.lstFavoriteLocation?.Count ?? 0}:{filterSnapshot}:{filter ?? string.Empty}";
        }

        /// <summary>
        /// Only the unfiltered list is ever cached, so any search text is an immediate miss.
        /// </summary>
        bool TryGetCachedGlobalList(string filter, bool sortByAlphabet, out List<GlobalLocationListItemModel> list)
        {
            list = null;
            if (!string.IsNullOrWhiteSpace(filter)) return false;

            lock (_globalListCacheLock)
            {
                if (!string.Equals(_globalListCacheKey, ComputeGlobalListCacheKey(filter), StringComparison.Ordinal)) return false;
                list = sortByAlphabet ? _cachedGlobalListAlphabet : _cachedGlobalListPopularity;
                // An empty cached list also counts as a miss, so the caller builds it again
                // instead of showing nothing.
                return list != null && list.Count > 0;
            }
        }

        static void StoreGlobalListCache(string filter, bool sortByAlphabet, List<GlobalLocationListItemModel> list)
        {
            // Filtered or empty results are never stored, which keeps the cache limited to the
            // full unfiltered list in each order.
            if (!string.IsNullOrWhiteSpace(filter) || list == null || list.Count == 0) return;

            lock (_globalListCacheLock)
            {
                // Storing one sort order under a new key drops the other order, which was built
                // under the old key.
                var cacheKey = ComputeGlobalListCacheKey(filter);
                if (_globalListCacheKey != cacheKey)
                    InvalidateGlobalListCache();
                _globalListCacheKey = cacheKey;
                if (sortByAlphabet)
                {
                    _cachedGlobalListAlphabet = list;
                }
                else
                {
                    _cachedGlobalListPopularity = list;
                }
            }
        }

        /// <summary>
        /// Assigning GlobalLocations raises its dependent notifications and may stop the loader;
        /// the view flags then switch to the city list with no back-to-city button.
        /// </summary>
        void ApplyGlobalLocationsList(List<GlobalLocationListItemModel> list)
        {
            GlobalLocations = new BindableCollection<GlobalLocationListItemModel>(list);

            ShowCountries = false;
            ShowCities = true;
            ShowBackToCity = false;

            NotifyOfPropertyChange(() => GlobalLocationsHeading);
            NotifyOfPropertyChange(() => GlobalLocationsCount);
            NotifyOfPropertyChange(() => ShowGlobalLocationsList);
            // Runs after the new collection is in place, so selection is applied to the rows just
            // bound.
            RefreshGlobalLocationSelection();
            NotifyOfPropertyChange(() => ShowConnectedCityCheckmark);
            NotifyOfPropertyChange(() => ConnectedCityName);
        }

        /// <summary>
        /// Background priority queues this behind higher-priority dispatcher work such as rendering
        /// and input, so the pane can appear before these updates run.
        /// </summary>
        void RunDeferredLocationPaneSetup()
        {
            Application.Current?.Dispatcher.BeginInvoke(
                System.Windows.Threading.DispatcherPriority.Background,
                new Action(() =>
                {
                    if (AtomModel.IsDisconnected)
                    {
                        // While disconnected, the fastest location is recomputed only if it or its
                        // model is missing or empty.
                        if (FastestLocation == null || FastestModel == null || FastestModel.Count == 0)
                        {
                            ProcessFastestLocation();
                        }
                    }
                    BindDedicatedIp();
                }));
        }

        /// <summary>
        /// Safe to call repeatedly; the options are created once and a non-empty selection is kept.
        /// </summary>
        void EnsureSortingOptionsDropDown()
        {
            if (SortingOptionsDropDown != null && SortingOptionsDropDown.Count > 0)
            {
                return;
            }

            SortingOptionsDropDown = new BindableCollection<string>
            {
                Resources.SortByAlphabet,
                Resources.SortByPopularity
            };

            if (string.IsNullOrWhiteSpace(SelectedSortingOption))
            {
                // Falls back to sorting by popularity when no last-used sort option is saved.
                SelectedSortingOption = Extensions.IsStringNotNullorEmptyorWhitespace(Common.UserSettings.LastSortedOption)
                    ? Common.UserSettings.LastSortedOption
                    : Resources.SortByPopularity;
            }
        }

        /// <summary>
        /// Resets the favorites and loading state and shows the search bar when travelling
        /// between tabs, so the pane renders without flashing the previous tab's content.
        /// </summary>
        void PrepareLocationsPaneForImmediateDisplay()
        {
            OnFav = false;
            IsLoading = false;
            txtLocationSearchBar = true;

            NotifyOfPropertyChange(() => ShowLocationEmptyState);
            NotifyOfPropertyChange(() => GlobalLocationsHeading);
        }

        /// <summary>
        /// The backing field is written directly, so the Filter setter and its debounced search do
        /// not run; the suppress flag stays set during the refresh so that any Filter write made
        /// meanwhile does not schedule a search either.
        /// </summary>
        void ClearSearchFilterAndRefreshList()
        {
            _filterSearchCts?.Cancel();
            _suppressLocationSearch = true;
            filter = string.Empty;
            NotifyOfPropertyChange(() => Filter);
            NotifyOfPropertyChange(() => IsFilter);

            if (HasCachedLocationData())
            {
                // The all-servers view rebuilds the global list with no filter; other views reset
                // filters and reselect using ping values.
                if (IsAllServers)
                {
                    RefreshGlobalLocationsList(null);
                }
                else
                {
                    ResetFilters(false);
                    SelectLocationWithPingValues();
                }
            }

            _suppressLocationSearch = false;
        }

        #region DEDICATED IP MODEL
        public BindableCollection<DedicatedIPModel> DedicatedModel
        {
            get => _dedicatedmodel;
            set
            {
                _dedicatedmodel = value;
                NotifyOfPropertyChange(() => DedicatedModel);
                // HideDedicatedIP is computed from this collection's count, so it is re-announced
                // too.
                NotifyOfPropertyChange(() => HideDedicatedIP);
            }
        }
        #endregion

        #region FASTEST MODEL
        public BindableCollection<CityModel> FastestModel
        {
            get => _fastestmodel;
            set
            {
                _fastestmodel = value;
                NotifyOfPropertyChange(() => FastestModel);
                NotifyOfPropertyChange(() => HideFastestServer);
                NotifyOfPropertyChange(() => ShowFastestServer);
            }
        }
        #endregion

        #region COUNTRIES
        public BindableCollection<CountryModel> Countries
        {
            get => _countries;
            set
            {
                _countries = value;
                NotifyOfPropertyChange(() => Countries);
            }
        }
        #endregion

        #region CITIES
        /// <summary>
        /// Each assigned city's selection mark is recomputed from the dashboard's current choice;
        /// null is stored without that pass.
        /// </summary>
        public BindableCollection<CityModel> Cities
        {
            get => _cities;
            set
            {
                _cities = value;
                if (_cities != null)
                {
                    foreach (var city in _cities)
                    {
                        city.IsSelected = DashboardLocationHelper.IsCitySelected(city);
                    }
                }
                NotifyOfPropertyChange(() => Cities);
                NotifyOfPropertyChange(() => GlobalLocationsHeading);
                NotifyOfPropertyChange(() => GlobalLocationsCount);
            }
        }
        #endregion

        #region ALL LOCATIONS (ALL TAB)
        public BindableCollection<GlobalLocationListItemModel> GlobalLocations
        {
            get => _globalLocations;
            set
            {
                _globalLocations = value;
                NotifyOfPropertyChange(() => GlobalLocations);
                NotifyOfPropertyChange(() => GlobalLocationsHeading);
                NotifyOfPropertyChange(() => GlobalLocationsCount);
                NotifyOfPropertyChange(() => ShowLocationEmptyState);
                // The loader stops only once a non-country row exists, so a list made only of
                // country rows keeps it running.
                if (GlobalLocationsCount > 0)
                {
                    StopLocationsLoader();
                }
            }
        }

        #endregion

        #region COUNTRIES RECENT
        public BindableCollection<CountryModel> CountriesRecent
        {
            get => _countriesRecent;
            set
            {
                _countriesRecent = value;
                NotifyOfPropertyChange(() => CountriesRecent);
            }
        }
        #endregion

        public bool IsLocationRecent
        {
            get => _isLocationRecent;
            set
            {
                _isLocationRecent = value;
                NotifyOfPropertyChange(() => IsLocationRecent);
                NotifyOfPropertyChange(() => ShowGlobalLocationsList);
                NotifyOfPropertyChange(() => RecentTabHeading);
            }
        }

        #region LOCATION RECENT
        public BindableCollection<LocationModel> LocationsRecent
        {
            get => _locationsRecent;
            set
            {
                _locationsRecent = value;
                NotifyOfPropertyChange(() => LocationsRecent);
                NotifyOfPropertyChange(() => HideLocationRecent);
                NotifyOfPropertyChange(() => RecentLocationsCount);
                NotifyOfPropertyChange(() => RecentTabHeading);
            }
        }

        public bool HideLocationRecent
        {
            // True when there are no recent locations.
            get => LocationsRecent.Count == 0;
        }
        #endregion

        #region DEDICATED IP VISIBILITY
        bool _showDedicatedIPVisibility;

        public bool ShowDedicatedIPVisibility
        {
            get => _showDedicatedIPVisibility;
            set
            {
                _showDedicatedIPVisibility = value;
                this.NotifyOfPropertyChange(nameof(ShowDedicatedIPVisibility));
            }
        }

        #endregion
        #region SHOW DEDICATED IP
        bool _showDedicatedIP;
        public bool ShowDedicatedIP
        {
            get
            {
                // The getter recomputes the value from the profile on every read, so a value
                // passed to the setter is replaced on the next read; the setter's lasting effect
                // is the change notification that makes bindings read it again.
                _showDedicatedIP = AtomModel.Profile.body.DedicatedIpDetail != null && AtomModel.Profile.body.DedicatedIpDetail.ip != null &&
                                 AtomModel.Profile.body.DedicatedIpDetail.hosts != null;
                return _showDedicatedIP;
            }
            set
            {
                _showDedicatedIP = value;
                NotifyOfPropertyChange(() => ShowDedicatedIP);
            }
        }

        #endregion

        #region IS SHOW FILTERS
        bool _isShowFilters;
        public bool IsShowFilters
        {
            get
            {
                return _isShowFilters;
            }
            set
            {
                _isShowFilters = value;
                NotifyOfPropertyChange(() => IsShowFilters);
                NotifyOfPropertyChange(() => IsShowDialog);
            }
        }

        /// <summary>
        /// True while either panel is open; ShowFilters and ShowSortOptions close one panel before
        /// opening the other, so at most one is open through them.
        /// </summary>
        public bool IsShowDialog => IsShowFilters || IsSortOptionOpen;

        #endregion

        #region IS SORT OPTION OPEN
        bool _isSortOptionOpen;
        public bool IsSortOptionOpen
        {
            get
            {
                return _isSortOptionOpen;
            }
            set
            {
                _isSortOptionOpen = value;
                NotifyOfPropertyChange(() => IsSortOptionOpen);
                NotifyOfPropertyChange(() => IsShowDialog);
            }
        }
        #endregion

        #region IS TO CITY
        bool _isToCity;
        public bool IsToCity
        {
            get
            {
                return _isToCity;
            }
            set
            {
                _isToCity = value;
                NotifyOfPropertyChange(() => IsToCity);
            }
        }
        #endregion

        public void ShowFilters()
        {
            IsSortOptionOpen = false;
            IsShowFilters = true;
        }

        public void ShowSortOptions()
        {
            // The options list is filled before the panel opens, so it never opens empty.
            EnsureSortingOptionsDropDown();
            IsShowFilters = false;
            IsSortOptionOpen = true;
        }

        public void SortCanceled()
        {
            IsSortOptionOpen = false;
        }

        /// <summary>
        /// Hides the location filters / sort panel and restores the list area.
        /// </summary>
        public void DismissLocationDialog()
        {
            // Filters take precedence: when both flags are set, one call closes only the filters
            // panel.
            if (IsShowFilters)
            {
                FiltersCanceled();
                return;
            }

            if (IsSortOptionOpen)
            {
                SortCanceled();
            }
        }

        #region FAST COUNTRY / FASTEST LOCATION
        public CountryModel FastestCountry
        {
            get => AtomModel.FastestCountry;
            set
            {
                // The value lives in shared AtomModel state; ProcessFastestServer runs before the
                // notifications so bound views read the refreshed fastest model.
                AtomModel.FastestCountry = value;
                ProcessFastestServer();
                NotifyOfPropertyChange(() => FastestCountry);
                NotifyOfPropertyChange(() => FastestModel);
                NotifyOfPropertyChange(() => ShowFastestServer);
                NotifyOfPropertyChange(() => HideFastestServer);
            }
        }

        public LocationModel FastestLocation
        {
            get => AtomModel.FastestLocation;
            set
            {
                // The same order as FastestCountry: update shared state, recompute, then notify.
                AtomModel.FastestLocation = value;
                ProcessFastestLocation();
                NotifyOfPropertyChange(() => FastestLocation);
                NotifyOfPropertyChange(() => FastestModel);
                NotifyOfPropertyChange(() => ShowFastestServer);
                NotifyOfPropertyChange(() => HideFastestServer);
            }
        }
        #endregion

        public bool ShowFastestServer
        {
            get
            {
                // The fastest server is hidden on the favorites tab even when a fastest location
                // exists.
                if (FastestLocation != null && !OnFav)
                {
                    return true;
                }
                return false;
            }
        }

        /// <summary>The fastest server section is always shown.</summary>
        public bool ShowFastestServerSection => true;

        public bool HideDedicatedIP
        {
            get
            {
                return DedicatedModel.Count == 0;
            }
        }

        public bool HideFastestServer
        {
            get
            {
                // Hidden when there is no fastest entry or the favorites tab is active.
                if (FastestModel.Count == 0 || OnFav)
                {
                    return true;
                }

                return false;
            }
        }

        #region CITIES RECENT
        public BindableCollection<CityModel> CitiesRecent
        {
            get => _citiesRecent;
            set
            {
                _citiesRecent = value;
                NotifyOfPropertyChange(() => CitiesRecent);
            }
        }
        #endregion

        #region FAVORITES RECENT
        public BindableCollection<CountryModel> FavoriteRecent
        {
            get => _favoriteRecent;
            set
            {
                _favoriteRecent = value;
                NotifyOfPropertyChange(() => FavoriteRecent);
            }
        }
        #endregion

        #region FAVORITE LOCATION RECENT
        public BindableCollection<LocationModel> FavoriteLocationRecent
        {
            get => _favoritelocationRecent;
            set
            {
                _favoritelocationRecent = value;
                NotifyOfPropertyChange(() => FavoriteLocationRecent);
                NotifyOfPropertyChange(() => HideFavorites);
            }
        }
        #endregion

        #region HIDE FAVORITES
        public bool HideFavorites
        {
            get => FavoriteLocationRecent.Count == 0;
        }
        #endregion

        #region SELECTED COUNTRY
        public CountryModel SelectedCountry
        {
            get => _selectedCountry;
            set
            {
                _selectedCountry = value;
                NotifyOfPropertyChange(() => SelectedCountry);
            }
        }
        #endregion

        #region ON FAV TAB CHECK
        bool _OnFav = false;
        public bool OnFav
        {
            get
            {
                return _OnFav;
            }
            set
            {
                // The fastest-server visibility properties both read OnFav, so they are
                // re-announced here.
                _OnFav = value;
                NotifyOfPropertyChange(() => OnFav);
                NotifyOfPropertyChange(() => HideFastestServer);
                NotifyOfPropertyChange(() => ShowFastestServer);
            }
        }
        #endregion

        #region HIDE SEARCH BAR
        bool _txtLocationSearchBar;
        public bool txtLocationSearchBar
        {
            get
            {
                return _txtLocationSearchBar;
            }
            set
            {
                _txtLocationSearchBar = value;
                NotifyOfPropertyChange(() => txtLocationSearchBar);
            }
        }

        #endregion

        #region FILTER (DEBOUNCED SEARCH)
        public string Filter
        {
            get => filter;
            set
            {
                // Assigning the same text does nothing, which avoids scheduling a search on
                // repeated identical writes.
                if (value != filter)
                {
                    filter = value;
                    if (!_suppressLocationSearch)
                    {
                        // ClearSearchFilterAndRefreshList sets the suppress flag, which keeps
                        // Filter writes made during its refresh from scheduling a search.
                        ScheduleSearchCountry();
                    }
                    NotifyOfPropertyChange(() => Countries);
                    NotifyOfPropertyChange(() => Cities);
                    NotifyOfPropertyChange(() => DockHeight);
                    NotifyOfPropertyChange(() => IsFilter);
                    NotifyOfPropertyChange(() => Filter);
                }
            }
        }
        #endregion

        #region IS FILTER
        public bool IsFilter
        {
            get
            {
                // A null filter gives null > 0, which is false, so null and "" both report no
                // filter.
                return Filter?.Length > 0;
            }
        }
        #endregion

        #region SHOW CITIES
        bool _showCities;
        public bool ShowCities
        {
            get
            {
                return _showCities;
            }
            set
            {
                _showCities = value;
                NotifyOfPropertyChange(() => ShowCities);
                NotifyOfPropertyChange(() => ShowGlobalLocationsList);
                NotifyOfPropertyChange(() => ShowBackToCity);
            }
        }
        #endregion

        #region SHOW BACK TO CITY
        bool _showBackToCity;
        public bool ShowBackToCity
        {
            get
            {
                return _showBackToCity;
            }
            set
            {
                _showBackToCity = value;
                // ShowCities is re-announced even though it does not change here, which keeps its
                // bindings in step with the back button.
                NotifyOfPropertyChange(() => ShowCities);
                NotifyOfPropertyChange(() => ShowBackToCity);
                NotifyOfPropertyChange(() => ShowCityText);
                NotifyOfPropertyChange(() => ShowLocationsHeading);
            }
        }
        #endregion

        public bool ShowLocationsHeading
        {
            get
            {
                // Reads the field directly; same value as ShowCityText.
                return !_showBackToCity;
            }
        }

        #region SHOW CITY TEXT
        public bool ShowCityText
        {
            get
            {
                return !ShowBackToCity;
            }
        }
        #endregion

        #region SHOW DEDICATED IP
        public bool ShowDedicatedIp
        {
            get
            {
                return _showDedicatedip;
            }
            set
            {
                _showDedicatedip = value;
                NotifyOfPropertyChange(() => ShowDedicatedIp);
            }
        }
        #endregion

        #region SHOW COUNTRIES
        public bool ShowCountries
        {
            get
            {
                return _showCountries;
            }
            set
            {
                _showCountries = value;
                NotifyOfPropertyChange(() => ShowCountries);
                NotifyOfPropertyChange(() => ShowGlobalLocationsList);
            }
        }
        #endregion

        /// <summary>Location tab list (Cities / Countries / City view). Hidden on Favorites, Recent, and Dedicated IP panes.</summary>
        public bool ShowGlobalLocationsList
        {
            get
            {
                // The list shows only on the all-servers view when none of the favorites, recent
                // or dedicated IP panes is active.
                return IsAllServers && !ShowFavorites && !IsLocationRecent && !ShowDedicatedIpPane;
            }
        }

        /// <summary>Active locations in the global list; excludes country rows.</summary>
        public int GlobalLocationsCount
        {
            get
            {
                var items = GlobalLocations;
                if (items == null)
                {
                    return 0;
                }

                // Country header rows and null entries are not counted; for example, 3 country
                // rows and 40 city rows give 40.
                return items.Count(item => item != null && !item.IsCountry);
            }
        }

        public bool ShowLocationEmptyState
        {
            get
            {
                // Not shown while loading, so an empty list mid-load does not flash the empty
                // state.
                return !IsLoading && ShowGlobalLocationsList && GlobalLocationsCount < 1;
            }
        }

        public string GlobalLocationsHeading
        {
            get
            {
                // The count is left out while loading so the heading does not briefly show "(0)".
                if (IsLoading)
                    return "Global Locations";
                return $"Global Locations ({GlobalLocationsCount})";
            }
        }

        public string FavoritesTabHeading => $"Favorites ({FavoriteLocationRecent?.Count ?? 0})";

        /// <summary>
        /// Uses the capped count, so the heading matches what the Recent tab displays.
        /// </summary>
        public string RecentTabHeading => $"Recently Used ({RecentLocationsCount})";

        /// <summary>Recent tab lists at most the 3 most recently used locations.</summary>
        public int RecentLocationsCount => Math.Min(LocationsRecent?.Count ?? 0, Common.MaxRecentLocations);

        #region SHOW DEDICATED IP PANE
        bool _showDedicatedIpPane;

        public bool ShowDedicatedIpPane
        {
            get
            {
                return _showDedicatedIpPane;
            }
            set
            {
                _showDedicatedIpPane = value;
                NotifyOfPropertyChange(() => ShowDedicatedIpPane);
                NotifyOfPropertyChange(() => ShowGlobalLocationsList);
            }
        }
        #endregion

        /// <summary>
        /// True when VPN is connected and the session was established from this locations list (checkmark on this row).
        /// </summary>
        public bool ShowConnectedCityCheckmark =>
            ConnectionStatus.IsConnected
            && AtomModel.IsConnectedToCity
            && IsConnectedFromLocationsList();

        /// <summary>
        /// Name of the last connected city.
        /// </summary>
        public string ConnectedCityName => AtomModel.LastConnectedCityName ?? string.Empty;
    }
}
