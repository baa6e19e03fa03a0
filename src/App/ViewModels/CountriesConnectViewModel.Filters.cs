using Caliburn.Micro;
using TalveTro.App.Models;
using TalveTro.App.Properties;
using TalveTro.Common;
using TalveTro.Common.Logging;
using TalveTro.Entity.Enums;
using TalveTro.Entity.Models;
using TalveTro.Service.Helper;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Linq.Expressions;
using System.Text;
using System.Threading.Tasks;

namespace TalveTro.App.ViewModels
{
    public partial class CountriesConnectViewModel : ConnectionStatus, IHandle<OnUpdateDedicatedIP>, IHandle<OnClearPreference>, IHandle<ShowP2PLocations>
    {
        /// <summary>
        /// Static, so one lock object is shared by every instance of this view model.
        /// </summary>
        private static readonly object _globalListCacheLock = new object();

        public bool IsAllServers
        {
            get { return _IsAllServers; }
            // Unlike the other filter flags, this setter saves settings on a background task
            // rather than on the calling thread.
            set
            {
                _IsAllServers = value;
                // Turning all-servers on clears ShowBackToCity; turning it off leaves
                // ShowBackToCity as it was.
                ShowBackToCity = !value && ShowBackToCity;
                NotifyOfPropertyChange(() => IsAllServers);
                NotifyOfPropertyChange(() => ShowGlobalLocationsList);
                NotifyOfPropertyChange(() => GlobalLocationsHeading);

                Common.UserSettings.AllServers = value;
                Task.Run(() =>
                {
                    return Common.SaveSettings(true);
                });
            }
        }

        public string FavoritesCount
        {
            // The backing field holds only the raw count string, so setting "5" displays as the
            // favorites tab label followed by " (5)".
            get { return $"{Resources.FavoritesTabLabel} ({_favoritesCount})"; }
            set
            {
                _favoritesCount = value;
                NotifyOfPropertyChange(() => FavoritesCount);
            }
        }


        /// <summary>
        /// Clears the search text and turns off the other panes before showing favorites. Setting
        /// IsAllServers to false here also triggers a settings save.
        /// </summary>
        public void Favorites()
        {
            Filter = string.Empty;
            txtLocationSearchBar = false;
            IsAllServers = false;
            IsLocationRecent = false;
            ShowDedicatedIpPane = false;

            ShowCities = false;
            ShowCountries = true;
            ShowFavorites = true;
            ShowBackToCity = false;
            RefreshFavoritesTab();
            // Raised after all pane flags are set, so the binding reads the final combination
            // rather than an intermediate one.
            NotifyOfPropertyChange(() => ShowGlobalLocationsList);
        }
        /// <summary>
        /// Same reset sequence as Favorites, but selects the recent-locations pane and refreshes
        /// its data.
        /// </summary>
        public void RecentLocation()
        {
            Filter = string.Empty;
            txtLocationSearchBar = false;

            ShowCities = false;
            ShowCountries = true;
            ShowBackToCity = false;
            IsAllServers = false;
            IsLocationRecent = true;
            ShowFavorites = false;
            ShowDedicatedIpPane = false;
            RefreshRecentTab();
            NotifyOfPropertyChange(() => ShowGlobalLocationsList);
        }

        /// <summary>
        /// Same reset sequence, but shows the dedicated-IP pane and rebinds its data before
        /// notifying the view.
        /// </summary>
        public void DedicatedIpTab()
        {
            Filter = string.Empty;
            txtLocationSearchBar = false;
            IsAllServers = false;
            IsLocationRecent = false;
            ShowFavorites = false;

            ShowCities = false;
            ShowCountries = true;
            ShowBackToCity = false;
            ShowDedicatedIpPane = true;
            BindDedicatedIp();
            NotifyOfPropertyChange(() => ShowGlobalLocationsList);
        }


        /// <summary>
        /// Replaces the filter list with one entry: P2P when P2P is on, otherwise All (the enum's
        /// default value). Any other server-type filters are dropped.
        /// </summary>
        public void AllServers()
        {
            txtLocationSearchBar = true;
            ShowFavorites = false;
            ShowDedicatedIpPane = false;
            ShowCountries = false;
            ShowCities = true;
            Filter = string.Empty;
            IsLocationRecent = false;
            AtomModel.locationFilters = new List<LocationFilter>();
            LocationFilter locationFilter = LocationFilter.All;
            if (IsP2PServers == true)
            {
                locationFilter = Entity.Enums.LocationFilter.P2P;
            }
            AtomModel.locationFilters.Add(locationFilter);
            // With P2P off, the list is [All]. SetUIProperties empties it, clears every type flag
            // and sets IsAllServers true. With P2P on, the list stays [P2P] and only IsP2PServers
            // is set.
            SetUIProperties(locationFilter, true);
            if (IsP2PServers == true)
            {
                // Set after SetUIProperties because that call has just set IsAllServers to false
                // for a non-empty, non-All list.
                IsAllServers = true;
            }

            ResetFilters(true);
        }

        /// <summary>
        /// Syncs the bound flags with the filter list after the caller has changed the list. Every
        /// flag setter reached here also saves user settings.
        /// </summary>
        private void SetUIProperties(LocationFilter filter, bool value)
        {
            // Must run before the count is read: a list holding only All is emptied first, so it
            // counts as zero.
            checkForAllServerfilter();
            var count = AtomModel.locationFilters.Count;
            // Example: removing Tor from [Tor] leaves the count at 0, so IsAllServers becomes
            // true. Adding Tor to [] gives a count of 1, so IsAllServers becomes false.
            if (filter != Entity.Enums.LocationFilter.All && count <= 0)
            {
                IsAllServers = true;
            }
            else
            {
                IsAllServers = false;
            }
            switch (filter)
            {
                // Selecting All with value true clears every specific type flag and leaves
                // IsAllServers true, overriding the choice made above.
                case Entity.Enums.LocationFilter.All:
                    IsTorServers = !value;
                    IsP2PServers = !value;
                    IsObfuscatedServers = !value;
                    IsQuantumServers = !value;
                    IsVirtualServers = !value;
                    IsAllServers = value;
                    break;
                case Entity.Enums.LocationFilter.Obfuscated:
                    IsObfuscatedServers = value;
                    break;
                case Entity.Enums.LocationFilter.Tor:
                    IsTorServers = value;
                    break;
                case Entity.Enums.LocationFilter.P2P:
                    IsP2PServers = value;
                    break;
                case Entity.Enums.LocationFilter.QR:
                    IsQuantumServers = value;
                    break;
                case Entity.Enums.LocationFilter.Virtual:
                    IsVirtualServers = value;
                    break;
                default:
                    break;
            }
        }

        public bool IsTorServers
        {
            get { return _IsTorServers; }
            set
            {
                _IsTorServers = value;
                NotifyOfPropertyChange(() => IsTorServers);
                Common.UserSettings.TorServer = value;
                Common.SaveSettings(true);
            }
        }
        /// <summary>
        /// Toggles Tor in the filter list. Adding it with no other filters switches IsAllServers
        /// off through SetUIProperties; removing the last filter switches it back on.
        /// </summary>
        public void TorServers()
        {
            if (AtomModel.locationFilters.Contains(Entity.Enums.LocationFilter.Tor))
            {
                AtomModel.locationFilters.Remove(Entity.Enums.LocationFilter.Tor);
                SetUIProperties(Entity.Enums.LocationFilter.Tor, false);
            }
            else
            {
                AtomModel.locationFilters.Add(Entity.Enums.LocationFilter.Tor);
                SetUIProperties(Entity.Enums.LocationFilter.Tor, true);
            }

            ResetFilters(true);
        }

        public bool IsVirtualServers
        {
            get { return _IsVirtualServers; }
            set
            {
                _IsVirtualServers = value;
                NotifyOfPropertyChange(() => IsVirtualServers);

                Common.UserSettings.VirtualServer = value;
                Common.SaveSettings(true);
            }
        }

        /// <summary>
        /// Same toggle pattern as TorServers, applied to the Virtual filter and its flag.
        /// </summary>
        public void VirtualServers()
        {
            if (AtomModel.locationFilters.Contains(Entity.Enums.LocationFilter.Virtual))
            {
                AtomModel.locationFilters.Remove(Entity.Enums.LocationFilter.Virtual);
                SetUIProperties(Entity.Enums.LocationFilter.Virtual, false);
            }
            else
            {
                AtomModel.locationFilters.Add(Entity.Enums.LocationFilter.Virtual);
                SetUIProperties(Entity.Enums.LocationFilter.Virtual, true);
            }
            ResetFilters(true);

        }

        public bool IsQuantumServers
        {
            get { return _IsQuantumServers; }
            set
            {
                _IsQuantumServers = value;
                NotifyOfPropertyChange(() => IsQuantumServers);
                Common.UserSettings.QRServer = value;
                Common.SaveSettings(true);
            }
        }

        /// <summary>
        /// Same toggle pattern as TorServers, applied to the QR filter, which drives
        /// IsQuantumServers.
        /// </summary>
        public void QuantumServers()
        {
            if (AtomModel.locationFilters.Contains(Entity.Enums.LocationFilter.QR))
            {
                AtomModel.locationFilters.Remove(Entity.Enums.LocationFilter.QR);
                SetUIProperties(Entity.Enums.LocationFilter.QR, false);
            }
            else
            {
                if (!AtomModel.locationFilters.Contains(Entity.Enums.LocationFilter.QR))
                {
                    AtomModel.locationFilters.Add(Entity.Enums.LocationFilter.QR);
                }
                SetUIProperties(Entity.Enums.LocationFilter.QR, true);
            }
            ResetFilters(true);
        }

        /// <summary>
        /// The pending P2PServersFilter follows every change to the committed flag, so the filter
        /// panel opens showing the current state.
        /// </summary>
        public bool IsP2PServers
        {
            get { return _IsP2PServers; }
            set
            {
                _IsP2PServers = value;
                P2PServersFilter = value;
                // Enabling P2P clears ShowBackToCity; disabling it leaves that flag unchanged.
                ShowBackToCity = !value && ShowBackToCity;
                NotifyOfPropertyChange(() => IsP2PServers);

                Common.UserSettings.P2PServer = value;
                Common.SaveSettings(true);
            }
        }

        /// <summary>
        /// Holds the P2P choice in the filter panel before it is applied. FiltersApplied copies it
        /// into IsP2PServers; FiltersCanceled reverts it.
        /// </summary>
        public bool P2PServersFilter
        {
            get { return _P2PServersFilter; }
            set
            {
                _P2PServersFilter = value;
                NotifyOfPropertyChange(() => P2PServersFilter);
            }
        }
        /// <summary>
        /// Same toggle pattern as TorServers, applied to the P2P filter. Adding P2P sets
        /// IsP2PServers, which also updates the pending P2PServersFilter.
        /// </summary>
        public void P2PServers()
        {
            if (AtomModel.locationFilters.Contains(Entity.Enums.LocationFilter.P2P))
            {
                AtomModel.locationFilters.Remove(Entity.Enums.LocationFilter.P2P);
                SetUIProperties(Entity.Enums.LocationFilter.P2P, false);
            }
            else
            {
                if (!AtomModel.locationFilters.Contains(Entity.Enums.LocationFilter.P2P))
                {
                    AtomModel.locationFilters.Add(Entity.Enums.LocationFilter.P2P);
                }
                SetUIProperties(Entity.Enums.LocationFilter.P2P, true);
            }
            ResetFilters(true);

        }

        public void FiltersApplied()
        {
            // Must be copied before AllServers runs, because AllServers reads IsP2PServers to
            // choose between the P2P and All filters.
            IsP2PServers = P2PServersFilter;
            AllServers();
            IsShowFilters = false;
        }

        public void FiltersCanceled()
        {
            // Discards the pending panel choice by restoring it from the committed flag.
            P2PServersFilter = IsP2PServers;
            IsShowFilters = false;
        }

        public bool IsObfuscatedServers
        {
            get { return _IsObfuscatedServers; }
            set
            {
                _IsObfuscatedServers = value;
                NotifyOfPropertyChange(() => IsObfuscatedServers);

                Common.UserSettings.ObfuscatedServer = value;
                Common.SaveSettings(true);
            }
        }
        public void ObfuscatedServers()
        {
            if (AtomModel.locationFilters.Contains(Entity.Enums.LocationFilter.Obfuscated))
            {
                AtomModel.locationFilters.Remove(Entity.Enums.LocationFilter.Obfuscated);
                SetUIProperties(Entity.Enums.LocationFilter.Obfuscated, false);
            }
            else
            {
                if (!AtomModel.locationFilters.Contains(Entity.Enums.LocationFilter.Obfuscated))
                {
                    AtomModel.locationFilters.Add(Entity.Enums.LocationFilter.Obfuscated);
                }
                SetUIProperties(Entity.Enums.LocationFilter.Obfuscated, true);
            }

            ResetFilters(true);

        }



        /// <summary>
        /// Returns at once when there are no countries, so Countries, the search results and the
        /// favorites count keep their previous values.
        /// </summary>
        private void ResetFilters(bool IsFilterEvent = false)
        {
            if (AtomModel.Countries == null || AtomModel.Countries.Count == 0)
            {
                return;
            }

            StringBuilder queryString = new StringBuilder();
            // Distinct keeps a repeated enum value from being handled twice. " And " is written
            // before every value that is not the list's first element; for example, [Tor, P2P]
            // yields "IsTorServer=true And IsP2P=true".
            if (AtomModel.locationFilters != null && AtomModel.locationFilters.Count > 0)
            {
                foreach (var filter in AtomModel.locationFilters.Distinct().ToList())
                {
                    if (AtomModel.locationFilters.First() != filter)
                    {
                        queryString.Append(" And ");
                    }
                    switch (filter)
                    {
                        case LocationFilter.All:
                            // An All entry resets Countries to the full country list ordered by
                            // Rank.
                            Countries = new BindableCollection<CountryModel>(AtomModel.Countries.OrderBy(y => y.Rank));
                            break;
                        case Entity.Enums.LocationFilter.Obfuscated:
                            queryString.Append("IsObfuscatedServer=true");
                            break;
                        case Entity.Enums.LocationFilter.P2P:
                            queryString.Append("IsP2P=true");
                            break;
                        case Entity.Enums.LocationFilter.QR:
                            queryString.Append("IsQrServer=true");
                            break;
                        case Entity.Enums.LocationFilter.Tor:
                            queryString.Append("IsTorServer=true");
                            break;
                        case Entity.Enums.LocationFilter.Virtual:
                            queryString.Append("IsVirtual=true");
                            break;
                        case LocationFilter.Favorite:
                            queryString.Append("IsFavorite=true");
                            queryString.Append("IsFavorite=true");
                            break;
                        default: break;
                    }
                }
            }
            else
            {
                // With no filters, favorite markers are refreshed on the country models before the
                // full list, ordered by Rank, is rebound.
                HandleFavIcon(Common.lstFavoriteLocation, AtomModel.Countries);
                Countries = new BindableCollection<CountryModel>(AtomModel.Countries.OrderBy(y => y.Rank));
            }

            if (!_suppressLocationSearch && !_suppressLocationSearch)
            {
                // Reruns the current search over the rebuilt list unless searching is suppressed
                // by the flag.
                SearchCountry();
            }

            if (IsFilterEvent)
            {
                // Only filter changes (IsFilterEvent true) invalidate the global list cache.
                InvalidateGlobalListCache();
            }
            FavoritesCount = FavoriteLocationRecent.Count.ToString();
        }

        /// <summary>
        /// Groups favorites by name and, for each non-city favorite, finds the country with the
        /// same name (exact, case-sensitive match). It then lets CheckFilterForFavIcon update its
        /// marker. Processing of a group stops once its country is marked favorite, so later
        /// duplicates do not change it again.
        /// </summary>
        private void HandleFavIcon(List<LocationModel> favoriteLocations, List<CountryModel> countries, bool IsForPendingItemRemoval = false)
        {
            foreach (var group in favoriteLocations.GroupBy(x => x.Name))
            {
                foreach (var item in group.AsEnumerable())
                {
                    var country = countries.Where(x => x.Name == item.Name)?.FirstOrDefault();
                    if (country != null && !item.IsCity)
                    {
                        CheckFilterForFavIcon(country, item, IsForPendingItemRemoval);
                        if (country.IsFavorite)
                        {
                            break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Splits favorites into case-insensitive country-name and city-name sets for constant-time
        /// membership checks.
        /// </summary>
        private readonly struct FavoriteLookup
        {
            private readonly HashSet<string> _countryNames;
            private readonly HashSet<string> _cityNames;

            private FavoriteLookup(HashSet<string> countryNames, HashSet<string> cityNames)
            {
                _countryNames = countryNames;
                _cityNames = cityNames;
            }

            public static FavoriteLookup From(IList<LocationModel> favorites)
            {
                var countryNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                var cityNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                if (favorites != null)
                {
                    foreach (var fav in favorites)
                    {
                        // Null entries and blank names are skipped, and IsCity decides which set a
                        // name goes into. Example: country "Germany" and city "berlin" mean
                        // IsCountryFavorite("GERMANY") is true but IsCityFavorite("Germany") is
                        // false.
                        if (fav != null && !string.IsNullOrWhiteSpace(fav.Name))
                        {
                            if (fav.IsCity)
                            {
                                cityNames.Add(fav.Name);
                            }
                            else
                            {
                                countryNames.Add(fav.Name);
                            }
                        }
                    }
                }
                return new FavoriteLookup(countryNames, cityNames);
            }

            /// <summary>
            /// A blank name is never a favorite, even though no blank name can be in the set.
            /// </summary>
            public bool IsCountryFavorite(string name)
                => !string.IsNullOrWhiteSpace(name) && _countryNames.Contains(name);

            public bool IsCityFavorite(string name)
                => !string.IsNullOrWhiteSpace(name) && _cityNames.Contains(name);
        }

        /// <summary>
        /// Runs only when the message asks to clear this view model's properties. Each flag reset
        /// saves settings, and AllServers then rebuilds the filter list and the country list.
        /// </summary>
        public void Handle(OnClearPreference message)
        {
            try
            {
                if (message.ClearCountryViewModelProps)
                {
                    IsObfuscatedServers = false;
                    IsTorServers = false;
                    IsP2PServers = false;
                    IsVirtualServers = false;
                    IsQuantumServers = false;
                    IsAllServers = true;
                    SelectedSortingOption = Resources.SortByPopularity;
                    AllServers();
                }
            }
            catch (Exception ex)
            {
                // Any failure during the reset is logged as a warning and swallowed, so the rest
                // of the message handling is not interrupted.
                DiagnosticLog.Warning(ex, "Non-fatal exception suppressed");
            }

        }

        /// <summary>
        /// Takes and clears the field before completing, so this method completes a given source at
        /// most once. Anything reading the field after completion sees no pending load. With
        /// nothing pending, the call does nothing.
        /// </summary>
        private void CompletePendingGlobalLocationsLoad()
        {
            var tcs = _globalLocationsLoadTcs;
            _globalLocationsLoadTcs = null;
            tcs?.TrySetResult(true);
        }

        /// <summary>
        /// When P2P is off, AllServers leaves an empty filter list and P2PServers then adds P2P.
        /// The list is therefore narrowed to P2P before navigation to this view model is published.
        /// </summary>
        public void Handle(ShowP2PLocations message)
        {
            AllServers();
            P2PServers();
            _events.PublishOnUIThreadAsync(new NavigateToRequest() { ViewModelType = this.GetType() });
        }

        public void ExpandDedicatedIp()
        {
            ShowDedicatedIPVisibility = !ShowDedicatedIPVisibility;
        }

        public void ExpandCountries()
        {
            ShowCountries = !ShowCountries;
        }

        /// <summary>
        /// A list holding only All means no restriction, so it becomes an empty list that specific
        /// filters can be added into. A new list instance is assigned rather than clearing the
        /// existing one.
        /// </summary>
        private void checkForAllServerfilter()
        {
            if (AtomModel.locationFilters.Count == 1 && AtomModel.locationFilters.Contains(Entity.Enums.LocationFilter.All))
            {
                AtomModel.locationFilters = new List<Entity.Enums.LocationFilter>();
            }
        }

        /// <summary>
        /// Returns the input unchanged when it is null or empty or when no filters are set.
        /// Otherwise it keeps countries matching every filter, ANDed together, using the same
        /// separator rule as ResetFilters.
        /// </summary>
        private BindableCollection<CountryModel> applyFilterOnCountrySearch(BindableCollection<CountryModel> countries)
        {
            StringBuilder queryString = new StringBuilder();
            if (countries != null && countries.Count > 0 && AtomModel.locationFilters != null && AtomModel.locationFilters.Count > 0)
            {
                foreach (var filter in AtomModel.locationFilters.Distinct().ToList())
                {
                    if (AtomModel.locationFilters.First() != filter)
                    {
                        queryString.Append(" And ");
                    }
                    switch (filter)
                    {
                        case Entity.Enums.LocationFilter.Obfuscated:
                            queryString.Append("IsObfuscatedServer=true");
                            break;
                        case Entity.Enums.LocationFilter.P2P:
                            queryString.Append("IsP2P=true");
                            break;
                        case Entity.Enums.LocationFilter.QR:
                            queryString.Append("IsQrServer=true");
                            break;
                        case Entity.Enums.LocationFilter.Tor:
                            queryString.Append("IsTorServer=true");
                            break;
                        case Entity.Enums.LocationFilter.Virtual:
                            queryString.Append("IsVirtual=true");
                            break;
                        case LocationFilter.Favorite:
                            queryString.Append("IsFavorite=true");
                            break;
                        default: break;
                    }
                }
                // Dynamic LINQ resolves the property names in the string at run time. Renaming one
                // of these CountryModel properties therefore fails only when the filter is used,
                // not at compile time.
                countries = new BindableCollection<CountryModel>(countries.AsQueryable().Where(queryString.ToString()).ToList());
            }
            return countries;
        }

        /// <summary>
        /// Mirrors applyFilterOnCountrySearch for cities, but has no Favorite case, so a Favorite
        /// entry adds no condition to the city predicate.
        /// </summary>
        private BindableCollection<CityModel> applyFilterOnCitySearch(BindableCollection<CityModel> cities)
        {
            StringBuilder queryString = new StringBuilder();
            if (cities != null && cities.Count > 0 && AtomModel.locationFilters != null && AtomModel.locationFilters.Count > 0)
            {
                foreach (var filter in AtomModel.locationFilters.Distinct().ToList())
                {
                    if (AtomModel.locationFilters.First() != filter)
                    {
                        queryString.Append(" And ");
                    }
                    switch (filter)
                    {
                        case Entity.Enums.LocationFilter.Obfuscated:
                            queryString.Append("IsObfuscatedServer=true");
                            break;
                        case Entity.Enums.LocationFilter.P2P:
                            queryString.Append("IsP2P=true");
                            break;
                        case Entity.Enums.LocationFilter.QR:
                            queryString.Append("IsQrServer=true");
                            break;
                        case Entity.Enums.LocationFilter.Tor:
                            queryString.Append("IsTorServer=true");
                            break;
                        case Entity.Enums.LocationFilter.Virtual:
                            queryString.Append("IsVirtual=true");
                            break;
                        default: break;
                    }
                }
                // As with countries, the property names in the string are resolved on CityModel at
                // run time by Dynamic LINQ.
                cities = new BindableCollection<CityModel>(cities.AsQueryable().Where(queryString.ToString()).ToList());
            }
            return cities;
        }
    }
}
