/*
 * Backs the all-locations list, the search box, the Favorites and Recent tabs, and starting a
 * connection to a chosen country or city. A refresh snapshots the filter, sort mode, favorites and
 * location lists, then uses a cached list or builds one on a worker thread. A version counter lets
 * only the newest build reach the UI; each finished build is cached and the other sort order may
 * be built ahead. A click on a row connects only if the pointer stayed within a small threshold
 * between press and release. Starting a connection writes the shared ConnectionStatus and
 * AtomModel state first, then dials, then clears the loading flag once the dispatcher is idle.
 */
using Caliburn.Micro;
using TalveTro.App.Helper;
using TalveTro.App.Models;
using TalveTro.App.Properties;
using TalveTro.Common;
using TalveTro.Common.Logging;
using TalveTro.Entity.Enums;
using Action = System.Action;
using TalveTro.Entity.Models;
using TalveTro.Service.Helper;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Application = System.Windows.Application;
using Point = System.Windows.Point;

namespace TalveTro.App.ViewModels
{
    public partial class CountriesConnectViewModel : ConnectionStatus, IHandle<OnUpdateDedicatedIP>, IHandle<OnClearPreference>, IHandle<ShowP2PLocations>
    {
        /// <summary>
        /// Keeps only the cities that match every active location filter, using one Dynamic LINQ
        /// predicate joined with And. For example, filters {P2P, TorServers} give "IsP2P=true And
        /// IsTorServer=true", so a city must be both P2P and Tor.
        /// </summary>
        private static List<CityModel> FilterCitiesForLocationFilters(List<CityModel> cities)
        {
            // A null input gives a new empty list; an empty input is returned as the same
            // instance.
            if (cities == null || cities.Count == 0)
            {
                return cities ?? new List<CityModel>();
            }

            // Having LocationFilter.None in the set turns filtering off, even if other filters are
            // also present.
            if (AtomModel.locationFilters == null || AtomModel.locationFilters.Count == 0
                || AtomModel.locationFilters.Contains(LocationFilter.None))
            {
                return cities;
            }

            var queryString = new StringBuilder();
            // Distinct is needed because the separator test below skips " And " only for values
            // equal to the first element. A repeated first value would otherwise be glued on with
            // no separator, as in "IsP2P=trueIsP2P=true".
            List<LocationFilter> locationFilters = AtomModel.locationFilters.Distinct().ToList();

            foreach (LocationFilter locationFilter in locationFilters)
            {
                if (locationFilters[0] != locationFilter)
                {
                    queryString.Append(" And ");
                }

                switch (locationFilter)
                {
                    case LocationFilter.Obfuscated:
                        queryString.Append("IsObfuscatedServer=true");
                        break;
                    case LocationFilter.P2P:
                        queryString.Append("IsP2P=true");
                        break;
                    case LocationFilter.QrServers:
                        queryString.Append("IsQrServer=true");
                        break;
                    case LocationFilter.TorServers:
                        queryString.Append("IsTorServer=true");
                        break;
                    case LocationFilter.VirtualServers:
                        queryString.Append("IsVirtual=true");
                        break;
                }
            }

            // Reached when none of the filters maps to a property clause, so no predicate was
            // built.
            if (queryString.Length == 0)
            {
                return cities;
            }

            // The string is parsed against CityModel's boolean properties, and the matches come
            // back as a new list.
            return cities.AsQueryable()
                .Where(queryString.ToString())
                .ToList();
        }

        /// <summary>
        /// Records where a left-button press happened so the release handler can tell a click from
        /// a scroll or drag. Both positions are read with GetPosition(null), so they share one
        /// coordinate space.
        /// </summary>
        public void OnGlobalLocationPress(MouseButtonEventArgs e)
        {
            if (e?.ChangedButton == MouseButton.Left)
            {
                _globalLocationPointerDown = e.GetPosition(null);
            }
        }

        /// <summary>
        /// Connects to the country or city a list row stands for. A null event, as when the call
        /// does not come from a mouse, skips the button and movement checks.
        /// </summary>
        public void ConnectGlobalLocation(GlobalLocationListItemModel item, MouseButtonEventArgs e = null)
        {
            if (item == null || _suppressLocationConnect)
            {
                return;
            }

            // Releases of the right or middle button never connect.
            if (e != null && e.ChangedButton != MouseButton.Left)
            {
                return;
            }

            // A press and release too far apart means the user was scrolling the list, so no
            // connection starts.
            if (IsLocationScrollGesture(e))
            {
                return;
            }

            // The stored press is cleared so a later release without a fresh press is not compared
            // against an old point.
            _globalLocationPointerDown = null;

            if (item.IsCountry)
            {
                ConnectCountry(item.Country);
            }
            else if (item.City != null)
            {
                ConnectCity(item.City);
            }
        }

        /// <summary>
        /// Returns false when no press was recorded or there is no event. Otherwise it returns true
        /// if the pointer moved more than LocationClickMoveThreshold on either axis. For example, a
        /// press at (10,10) and release at (12,40) has a Y delta of 30, which counts as a scroll
        /// whenever the threshold is below 30.
        /// </summary>
        private bool IsLocationScrollGesture(MouseButtonEventArgs e)
        {
            if (!_globalLocationPointerDown.HasValue || e == null)
            {
                return false;
            }

            Point release = e.GetPosition(null);
            Point press = _globalLocationPointerDown.Value;
            return Math.Abs(release.X - press.X) > LocationClickMoveThreshold
                   || Math.Abs(release.Y - press.Y) > LocationClickMoveThreshold;
        }

        /// <summary>
        /// Blocks ConnectGlobalLocation for 100 ms. The finally block clears the flag and the
        /// stored press point even if the delay is interrupted, so connects are not left disabled.
        /// </summary>
        private async void SuppressLocationConnectBriefly()
        {
            _suppressLocationConnect = true;
            try
            {
                await Task.Delay(100);
            }
            finally
            {
                _suppressLocationConnect = false;
                _globalLocationPointerDown = null;
            }
        }

        /// <summary>
        /// Unlike ConnectGlobalLocation, a country row here also needs a non-null Country; a
        /// country row without one falls through to the city branch.
        /// </summary>
        public void MarkRemoveGlobalLocationFavorite(GlobalLocationListItemModel item)
        {
            if (item == null)
            {
                return;
            }

            if (item.IsCountry && item.Country != null)
            {
                MarkRemoveCountryFavorites(item.Country);
            }
            else if (item.City != null)
            {
                MarkRemoveCityFavorites(item.City);
            }
        }

        /// <summary>
        /// Fills display fields on favorite or recent entries in place, looking them up in
        /// AtomModel.Countries. Null entries are skipped, and each entry's recent-location metadata
        /// is normalized before the lookup.
        /// </summary>
        private void EnrichLocationModels(IEnumerable<LocationModel> locations)
        {
            if (locations == null)
            {
                return;
            }

            foreach (LocationModel location in locations)
            {
                if (location == null)
                {
                    continue;
                }

                Common.NormalizeRecentLocationMetadata(location);

                if (!location.IsCity)
                {
                    // A country entry matches by slug or, failing that, by name, both
                    // case-insensitive. The first match wins.
                    CountryModel country = AtomModel.Countries?.FirstOrDefault(c =>
                        string.Equals(c.CountrySlug, location.CountrySlug, StringComparison.OrdinalIgnoreCase)
                        || string.Equals(c.Name, location.Name, StringComparison.OrdinalIgnoreCase));

                    // With no matching country, or a country with no city list, the count becomes
                    // 0.
                    location.CitiesCount = country?.Cities?.Count ?? 0;

                    // Latency is copied from the country only when the entry has none of its own
                    // (zero or negative).
                    if (country != null && location.Latency <= 0)
                    {
                        location.Latency = country.Latency;
                    }
                }
                else
                {
                    // City entries always report zero cities. Their parent country is found by
                    // slug only.
                    location.CitiesCount = 0;
                    CountryModel parent = AtomModel.Countries?.FirstOrDefault(c =>
                        string.Equals(c.CountrySlug, location.CountrySlug, StringComparison.OrdinalIgnoreCase));

                    // A missing ISO code falls back to the parent's ISO code, then to the country
                    // slug.
                    if (string.IsNullOrWhiteSpace(location.ISOCode))
                    {
                        location.ISOCode = !string.IsNullOrWhiteSpace(parent?.ISOCode)
                            ? parent.ISOCode
                            : location.CountrySlug;
                    }
                }
            }
        }

        /// <summary>
        /// Rebuilds the Favorites tab from the shared favorites list, with a null list shown as
        /// empty. The heading is notified because it depends on the new collection.
        /// </summary>
        private void RefreshFavoritesTab()
        {
            List<LocationModel> favorites = Common.lstFavoriteLocation ?? new List<LocationModel>();
            FavoriteLocationRecent = new BindableCollection<LocationModel>(favorites);
            EnrichLocationModels(FavoriteLocationRecent);
            NotifyOfPropertyChange(() => FavoritesTabHeading);
        }

        /// <summary>
        /// The stored recent list is deduplicated first, so the tab, its count and its heading are
        /// all built from the cleaned data.
        /// </summary>
        public void RefreshRecentTab()
        {
            AtomModel.LocationsRecent = Common.DeduplicateRecentLocations(AtomModel.LocationsRecent);
            LocationsRecent = new BindableCollection<LocationModel>(Common.GetRecentLocationsForLocationsTab());
            EnrichLocationModels(LocationsRecent);

            NotifyOfPropertyChange(() => RecentLocationsCount);
            NotifyOfPropertyChange(() => RecentTabHeading);
            NotifyOfPropertyChange(() => HideLocationRecent);
        }

        /// <summary>
        /// Sets each city's star icon and IsFavorite flag. A city counts as a favorite when a
        /// favorite entry marked as a city has the same name. A null favorites list leaves every
        /// city unselected.
        /// </summary>
        private void ApplyCityFavoriteState(IEnumerable<CityModel> cities)
        {
            if (cities == null)
            {
                return;
            }

            foreach (CityModel city in cities)
            {
                LocationModel matchingFavorite = Common.lstFavoriteLocation?.FirstOrDefault(x => x.Name == city.Name && x.IsCity);
                if (matchingFavorite != null && matchingFavorite.IsCity)
                {
                    city.FavImgSource = Properties.Resources.FavoriteIconSelected;
                    city.IsFavorite = true;
                }
                else
                {
                    city.FavImgSource = Properties.Resources.FavoriteIconUnSelected;
                    city.IsFavorite = false;
                }
            }
        }

        /// <summary>
        /// Keeps global list star icons in sync with shared country and favorite city models.
        /// </summary>
        private void SyncGlobalLocationFavoriteState()
        {
            if (GlobalLocations == null || GlobalLocations.Count == 0)
            {
                return;
            }

            // The list is read once so every row is checked against the same favorites list.
            var lstFavoriteLocation = Common.lstFavoriteLocation;
            foreach (GlobalLocationListItemModel item in GlobalLocations)
            {
                if (item.IsCountry && item.Country != null)
                {
                    CountryModel country = item.Country;
                    // A country matches only non-city favorites and a city matches only city
                    // favorites, so a country and a city with the same name do not share a star.
                    LocationModel matchingFavorite = lstFavoriteLocation?.FirstOrDefault(x =>
                        x.Name == country.Name && !x.IsCity);

                    country.IsFavorite = matchingFavorite != null;
                    country.FavImgSource = matchingFavorite != null
                        ? Properties.Resources.FavoriteIconSelected
                        : Properties.Resources.FavoriteIconUnSelected;
                    // The row's flag copies the model's flag so the row and the shared model stay
                    // in step.
                    item.IsFavorite = country.IsFavorite;
                }
                else if (!item.IsCountry && item.City != null)
                {
                    CityModel city = item.City;
                    LocationModel matchingFavorite = lstFavoriteLocation?.FirstOrDefault(x =>
                        x.Name == city.Name && x.IsCity);

                    city.IsFavorite = matchingFavorite != null;
                    city.FavImgSource = matchingFavorite != null
                        ? Properties.Resources.FavoriteIconSelected
                        : Properties.Resources.FavoriteIconUnSelected;
                    item.IsFavorite = city.IsFavorite;
                }
            }
        }

        /// <summary>
        /// When the all-servers view is off, no list is built: only the heading and count are
        /// notified and the callback runs. Otherwise the callback runs once the list is applied, or
        /// once the build fails or is cancelled.
        /// </summary>
        private void RefreshGlobalLocationsList(Action onCompleted = null)
        {
            if (!IsAllServers)
            {
                NotifyOfPropertyChange(() => GlobalLocationsHeading);
                NotifyOfPropertyChange(() => GlobalLocationsCount);
                onCompleted?.Invoke();
                return;
            }

            // The filter is captured once so the worker and the cache key see the same value even
            // if the user keeps typing.
            string filterSnapshot = Filter ?? string.Empty;
            // The sort mode is decided by comparing the saved option with the alphabetical sort
            // resource string; any other value means popularity order.
            bool sortByAlphabet = Common.UserSettings.LastSortedOption == Properties.Resources.SortByAlphabet;

            // A cache hit is applied at once on the calling thread, and no build starts.
            if (TryGetCachedGlobalList(filterSnapshot, sortByAlphabet, out List<GlobalLocationListItemModel> cachedList))
            {
                ApplyGlobalLocationsList(cachedList);
                StopLocationsLoader();
                onCompleted?.Invoke();
                return;
            }

            // Each build gets a higher version number. Results from an older build are dropped
            // wherever the number no longer matches the current one.
            int buildVersion = ++_globalListBuildVersion;

            // The loader shows only when the list is empty, so an existing list stays visible
            // while it is rebuilt.
            if (GlobalLocationsCount < 1)
            {
                StartLocationsLoader();
            }

            // The lists are copied with ToList so the worker does not enumerate collections that
            // may change during the build.
            var countriesSnapshot = AtomModel.Countries?.ToList();
            var citiesSnapshot = AtomModel.Cities?.ToList();
            var favorites = FavoriteLookup.From(Common.lstFavoriteLocation);
            // The ping setting is captured on this thread so the worker does not read the view
            // model while it builds.
            bool showPing = IsShowPingValues;

            Task.Run(() => BuildGlobalLocationList(
                    countriesSnapshot,
                    citiesSnapshot,
                    filterSnapshot,
                    sortByAlphabet,
                    favorites,
                    showPing))
                .ContinueWith(t =>
                {
                    // A failed or cancelled build still stops the loader and runs the callback,
                    // but only if no newer build has started. Nothing is cached in that case.
                    if (t.IsFaulted || t.IsCanceled)
                    {
                        Execute.OnUIThread(() =>
                        {
                            if (buildVersion != _globalListBuildVersion)
                            {
                                return;
                            }

                            StopLocationsLoader();
                            onCompleted?.Invoke();
                        });
                        return;
                    }

                    // A superseded result is thrown away before caching, so an older build cannot
                    // overwrite the cache.
                    if (buildVersion != _globalListBuildVersion)
                    {
                        return;
                    }

                    List<GlobalLocationListItemModel> list = t.Result;
                    StoreGlobalListCache(filterSnapshot, sortByAlphabet, list);
                    // Once one sort order is cached, the other order may be built in the
                    // background so switching sort can hit the cache.
                    PrewarmAlternateGlobalListSort(
                        filterSnapshot,
                        sortByAlphabet,
                        countriesSnapshot,
                        citiesSnapshot,
                        favorites,
                        showPing);

                    Execute.OnUIThread(() =>
                    {
                        // Checked again on the UI thread because a newer refresh may have started
                        // while this work was queued.
                        if (buildVersion != _globalListBuildVersion)
                        {
                            return;
                        }

                        ApplyGlobalLocationsList(list);
                        StopLocationsLoader();
                        onCompleted?.Invoke();
                    });
                }, TaskScheduler.Default);
        }

        /// <summary>
        /// Builds and caches the list in the sort order that was not just built. For example, after
        /// a popularity build it fills the alphabetical cache unless one exists already.
        /// </summary>
        private static void PrewarmAlternateGlobalListSort(
            string filter,
            bool builtSortByAlphabet,
            IList<CountryModel> countries,
            IList<CityModel> cities,
            FavoriteLookup favorites,
            bool showPing)
        {
            // Only the unfiltered list is prewarmed, and only when both location snapshots exist.
            if (!string.IsNullOrWhiteSpace(filter) || countries == null || cities == null)
            {
                return;
            }

            bool alternateSortByAlphabet = !builtSortByAlphabet;
            lock (_globalListCacheLock)
            {
                // The cache slots are checked under the same lock that guards them, so an existing
                // alternate list is never rebuilt.
                if (alternateSortByAlphabet ? _cachedGlobalListAlphabet != null : _cachedGlobalListPopularity != null)
                {
                    return;
                }
            }

            Task.Run(() =>
            {
                var list = BuildGlobalLocationList(
                    countries,
                    cities,
                    filter,
                    alternateSortByAlphabet,
                    favorites,
                    showPing);
                StoreGlobalListCache(filter, alternateSortByAlphabet, list);
            });
        }

        /// <summary>
        /// Rebuilds the country and city lists from Filter. The _isSearchingCountry flag returns
        /// early on a nested call, and the finally block clears it. An exception is logged as a
        /// warning and swallowed.
        /// </summary>
        private void SearchCountry()
        {
            if (_isSearchingCountry)
            {
                return;
            }

            try
            {
                _isSearchingCountry = true;

                if (AtomModel.Countries.Any())
                {
                    // In the all-servers view, search goes through the cached and versioned list
                    // refresh instead of the collections below.
                    if (IsAllServers)
                    {
                        RefreshGlobalLocationsList();
                        return;
                    }

                    if (!AtomModel.Cities.Any())
                    {
                        return;
                    }

                    if (Filter.Length == 0)
                    {
                        IsToCity = false;
                    }
                    else
                    {
                        IsToCity = true;
                    }

                    if (Filter.Length >= 1)
                    {
                        // A country matches when its slug equals the filter exactly or its name
                        // contains the filter, ignoring case. Matches are ordered by Rank.
                        Countries = new BindableCollection<CountryModel>(
                            AtomModel.Countries
                                    .Where(x => x.CountrySlug.Equals(Filter, StringComparison.OrdinalIgnoreCase)
                                                || x.Name.IndexOf(Filter, StringComparison.OrdinalIgnoreCase) >= 0)
                                    .OrderBy(x => x.Rank)
                        );

                        // Cities with a latency of 0 are sorted last, then the rest by latency.
                        // For example, latencies 0, 40, 15 give 15, 40, 0.
                        Cities = new BindableCollection<CityModel>(
                             AtomModel.Cities
                                  .Where(x => x.Name.ToLower().Contains(Filter.ToLower()))
                                  .OrderBy(x => x.Latency == 0)
                                  .ThenBy(x => x.Latency)
                        );

                        // Extra server-type filters are applied only when at least one filter is
                        // set and None is not among them.
                        if (AtomModel.locationFilters != null
                            && AtomModel.locationFilters.Count > 0
                            && !AtomModel.locationFilters.Contains(LocationFilter.None))
                        {
                            Countries = applyFilterOnCountrySearch(Countries);
                            Cities = applyFilterOnCitySearch(Cities);
                        }

                        ApplyCityFavoriteState(Cities);
                        ShowDedicatedIp = false;
                        ShowCountries = true;
                        ShowCities = false;
                        // A non-empty search switches to the all-servers view, so later searches
                        // go through RefreshGlobalLocationsList.
                        IsAllServers = true;
                        ShowBackToCity = false;
                        ShowFavorites = false;
                    }
                    else if (Filter.Length < 1)
                    {
                        // With an empty filter, a user browsing a country's cities stays on that
                        // country. Otherwise the full country list is restored in rank order.
                        if (ShowCities && SelectedCountry != null && !string.IsNullOrEmpty(SelectedCountry.CountrySlug))
                        {
                            BindCity(SelectedCountry);
                        }
                        else
                        {
                            ShowCities = false;
                            ShowDedicatedIp = true;
                            Countries = new BindableCollection<CountryModel>(AtomModel.Countries.OrderBy(x => x.Rank));
                            if (AtomModel.locationFilters != null && !AtomModel.locationFilters.Contains(LocationFilter.None))
                            {
                                Countries = applyFilterOnCountrySearch(Countries);
                            }

                            // The restored list is re-sorted by the saved option, or by popularity
                            // when none is saved.
                            if (Extensions.IsStringNotNullorEmptyorWhitespace(Common.UserSettings.LastSortedOption))
                            {
                                SortLocation(Common.UserSettings.LastSortedOption);
                            }
                            else
                            {
                                SortLocation(Properties.Resources.SortByPopularity);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                DiagnosticLog.Warning(ex, "Non-fatal exception suppressed");
            }
            finally
            {
                _isSearchingCountry = false;
            }
        }

        /// <summary>
        /// Marks the country as recommended on the shared model before the normal country connect.
        /// </summary>
        public void ConnectFastestCountry(CountryModel country)
        {
            country.IsRecommendedCountry = true;
            ConnectCountry(country);
        }

        public void ConnectCountryFromCities()
        {
            ConnectCountry(SelectedCountry);
        }

        public void BeginLocationConnectTransition()
        {
            IsLoading = true;
        }

        public void EndLocationConnectTransition()
        {
            IsLoading = false;
        }

        /// <summary>
        /// Puts every shared status field into the connecting state before dialing, so the UI shows
        /// progress at once. It then routes to the country or city dial, depending on
        /// connectingFrom and which argument is set.
        /// </summary>
        private void StartLocationConnection(
            CountryModel country,
            CityModel city,
            SelectedInterfaceScreen interfaceScreenType,
            ConnectedTo connectedTo,
            bool isFromAutoConnectOnLaunch,
            bool isFromDeepLinks,
            ConnectingFrom connectingFrom)
        {
            BeginLocationConnectTransition();

            if (AtomModel.IsEnableNetworkAnalysis)
            {
                ConnectionStatus.ShowSpeedTestProgressRingBeforeConnection = false;
            }

            // A connection that is already up is shown as disconnected while the new one is
            // dialed.
            if (AtomModel.IsConnected)
            {
                ConnectionStatus.IsConnected = false;
            }

            // The status always reports Core here, while AtomModel.ConnectedTo takes the value
            // passed in.
            ConnectionStatus.ConnectedTo = TalveTro.Entity.Enums.ConnectedTo.Core;
            ConnectionStatus.CurrentStatus = Resources.ConnectionStatusConnecting;
            ConnectionStatus.IsConnecting = true;
            ConnectionStatus.Heading = string.Empty;
            AtomModel.IsConnecting = true;
            AtomModel.IsCancelled = false;
            AtomModel.LastConnectionType = connectingFrom;
            AtomModel.connectingFrom = connectingFrom;
            AtomModel.connectionInitiatedBy = TalveTro.Entity.Enums.ConnectionInitiatedBy.User;

            // An auto-connect at launch replaces the user initiator and releases the dashboard
            // hold that was waiting for it.
            if (isFromAutoConnectOnLaunch)
            {
                AtomModel.connectionInitiatedBy = TalveTro.Entity.Enums.ConnectionInitiatedBy.AutoConnect;
                QuickConnectViewModel.ReleaseAutoConnectDashboardHold();
            }

            AtomModel.selectedInterfaceScreen = interfaceScreenType;
            AtomModel.ConnectedTo = connectedTo;

            ConnectionStatus.Heading = Resources.HeadingSelectedLocation;

            // The list highlight and the dashboard popular-location highlight are synced before
            // the dashboard tab is shown.
            RefreshGlobalLocationSelection();
            DashboardViewModel.ActiveInstance?.QuickConnectViewModel?.SyncPopularLocationHighlightFromGlobals();
            DashboardViewModel.ActiveInstance?.ShowDashboardTab();
            QuickConnectViewModel quickConnectDashboard = DashboardViewModel.ActiveInstance?.QuickConnectViewModel;

            // A country connect clears any fastest-city name and city status text, so no city from
            // an earlier connection is shown.
            if (connectingFrom == ConnectingFrom.Countries && country != null)
            {
                country.FastestCityName = null;
                ConnectionStatus.City = string.Empty;
                ConnectionStatus.DisplayCity = string.Empty;
                ConnectionStatus.IsNotCity = true;
                SetCountryCityFlag(new StatusModel
                {
                    Country = country.Name,
                    CurrentStatus = TalveTro.Entity.Enums.CurrentStatus.Connected
                });
                quickConnectDashboard?.ApplyDashboardConnectionTarget(country);
            }
            else if (city != null)
            {
                // For a city connect, the flag is set using the city's country slug as the
                // country.
                SetCountryCityFlag(new StatusModel
                {
                    Country = city.CountrySlug,
                    City = city.Name,
                    CurrentStatus = TalveTro.Entity.Enums.CurrentStatus.Connected
                });

                // The dashboard target is set only when the slug resolves to a country.
                var dashboardCountry = DashboardLocationHelper.GetCountryBySlug(city.CountrySlug);
                if (dashboardCountry != null)
                {
                    quickConnectDashboard?.ApplyDashboardConnectionTarget(dashboardCountry, city);
                }
            }

            // The protocol is reported as "Automatic" when automatic selection is on; otherwise it
            // is the selected protocol's name.
            string protocol = Common.UserSettings.IsAutomaticProtocol
                ? "Automatic"
                : Common.UserSettings.SelectedProtocol.Name;

            if (connectingFrom == ConnectingFrom.Countries && country != null)
            {
                // The filters this location was listed under are recorded with the connection
                // attempt.
                AtomModel.LastConnectionLocationFilters = new LocationFilters
                {
                    IsObfFilter = country.AddedWithObfFilter,
                    IsQRFilter = country.AddedWithQRFilter,
                    IsP2PFilter = country.AddedWithP2pFilter
                };
                // The dial is started without await, so this method continues while the dial runs.
                DialCountryConnectionAsync(country, protocol, isFromDeepLinks);
            }
            else if (city != null)
            {
                AtomModel.LastConnectionLocationFilters = new LocationFilters
                {
                    IsObfFilter = city.AddedWithObfFilter,
                    IsQRFilter = city.AddedWithQRFilter,
                    IsP2PFilter = city.AddedWithP2pFilter
                };
                DialCityConnectionAsync(city, protocol);
            }

            // The loading flag is cleared at ApplicationIdle priority, so it stays set until the
            // dispatcher has handled more urgent queued work.
            Application.Current?.Dispatcher.BeginInvoke(
                DispatcherPriority.ApplicationIdle,
                (Action)EndLocationConnectTransition);
        }
    }
}
