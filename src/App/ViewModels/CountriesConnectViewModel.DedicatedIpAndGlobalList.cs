    /*
     * Starts a connection to the account's dedicated IP from the countries screen, and builds the
     * flattened, filterable global location list. ConnectFromDedicatedIP first stops on an
     * existing TVPN connection or on a negative ShouldStartCOC answer. It then asks the server
     * whether the IP is already in use, optionally kills that session, and writes the connecting
     * state into both the view model and the shared AtomModel before awaiting DialDedicatedIP.
     * BuildGlobalLocationList groups cities by country slug through BuildCitiesByCountryMap and
     * orders countries by name or rank. It applies the text filter through CountryMatchesFilter
     * and CityMatchesFilter, and stamps ISO code, ping visibility and favourite state onto the
     * shared city and country objects before wrapping them in list items. The instance overloads
     * read AtomModel, Filter and Common, while the static overloads take everything as parameters.
     */
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Windows;
    using Caliburn.Micro;
    using TalveTro.Core.Exceptions;
    using TalveTro.App.Helper;
    using TalveTro.App.Models;
    using TalveTro.App.Properties;
    using TalveTro.App.UserControls;
    using TalveTro.Common;
    using TalveTro.Entity.Enums;
    using TalveTro.Entity.Models;
    using TalveTro.Entity.Models.DTO;
    using TalveTro.Service.Contracts;

    namespace TalveTro.App.ViewModels
    {
        public partial class CountriesConnectViewModel : ConnectionStatus, IHandle<OnUpdateDedicatedIP>, IHandle<OnClearPreference>, IHandle<ShowP2PLocations>
        {
            /// <summary>
            /// Declared async void, so callers cannot await it or observe its failures; errors
            /// raised inside the try block are handled by the outer catch, which resets state and
            /// shows a network error.
            /// </summary>
            public async void ConnectFromDedicatedIP()
            {
                // The IP is read before any guard runs; this same value is later sent to both the
                // in-use check and the session kill request.
                var dedicatedIp = AtomModel.Profile.body.DedicatedIpDetail.ip;
                // An existing TVPN connection ends the call with an alert and leaves all state
                // untouched; the user has to disconnect before dialling the dedicated IP.
                if (AtomModel.ConnectedTo == ConnectedTo.TVPN)
                {
                    MessageBoxExtended.Show(Resources.ValidateConnectionOverConnection, Resources.MessageBoxConnectionCaption,
                                            MessageBoxButton.OK, Resources.TalveTroAlert, false, Resources.OK, "");
                    return;
                }
                // Only when something is already connected is Common.ShouldStartCOC consulted,
                // with Common's dedicated IP, the Countries origin and the Dashboard screen; a
                // false answer returns without changing any state.
                if (!AtomModel.IsDisconnected && !Common.ShouldStartCOC(Common.DedicatedIpDetail.ip, ConnectingFrom.Countries, SelectedInterfaceScreen.Dashboard, AtomModel.ConnectedTo, false))
                {
                    return;
                }
                else
                {
                    try
                    {
                        // Captured here so that the null check after dialling tests the detail as
                        // it was before the dial started.
                        var dedicatedIpDetail = AtomModel.Profile.body.DedicatedIpDetail;
                        IsLoading = true;
                        // A true result means the IP already has a live session somewhere, which
                        // leads to the kill prompt; a false result dials directly in the else
                        // branch.
                        if (await CheckDedicatedIpInUse(dedicatedIp))
                        {
                            IsLoading = true;
                            var messageBoxResult = MessageBoxExtended.Show(Resources.KillSessionMessage, Resources.KillSessionMessageTitle, MessageBoxButton.YesNo, Resources.KillSessionMessageTitle, false, Resources.KillSessionOK, Resources.No);
                            // Only a MessageBoxResult.OK answer goes on to kill the remote
                            // session; any other answer takes the plain return further down.
                            if (messageBoxResult == MessageBoxResult.OK)
                            {
                                try
                                {
                                    // The kill counts as successful only when the response has a
                                    // header and its response_code is 200; any other response goes
                                    // to the retry prompt.
                                    var response = await _dialerToServerService.KillDedicatedIpSession(dedicatedIp);
                                    if (response.header != null && response.header.response_code == 200)
                                    {
                                        // The connecting state is set before DialDedicatedIP is
                                        // awaited so that the dashboard already shows the
                                        // connecting status and the dedicated flag.
                                        // AtomModel.ConnectedTo = TVPN is also what the outer
                                        // catch tests before rolling back.
                                        await _events.PublishOnUIThreadAsync(new OnLoginAttemptMessage { ShowDashboard = true });
                                        CurrentStatus = Resources.ConnectionStatusConnecting;
                                        IsConnecting = true;
                                        Heading = string.Empty;
                                        AtomModel.IsConnecting = true;
                                        AtomModel.IsCancelled = false;
                                        AtomModel.LastConnectionType = ConnectingFrom.Countries;
                                        AtomModel.connectingFrom = ConnectingFrom.Countries;
                                        AtomModel.ConnectedTo = ConnectedTo.TVPN;
                                        AtomModel.selectedInterfaceScreen = SelectedInterfaceScreen.Dashboard;
                                        AtomModel.connectionInitiatedBy = ConnectionInitiatedBy.User;
                                        // The view model's ConnectedTo records Location while
                                        // AtomModel.ConnectedTo records TVPN; each is read by
                                        // different code.
                                        ConnectedTo = Entity.Enums.ConnectedTo.Location;
                                        ClearStatus();
                                        Heading = Resources.HeadingSelectedLocation;
                                        SetCountryCityFlag(new StatusModel { Flag = Common.DedicatedFlag, CurrentStatus = Entity.Enums.CurrentStatus.Connecting });
                                        IsLoading = false;
                                        await DialDedicatedIP();
                                    }
                                    else
                                    {
                                        IsLoading = false;
                                        // Answering Yes calls this method again from its first
                                        // guard. Because it is async void, the call is not awaited
                                        // and this invocation returns as soon as it starts.
                                        var tryAgain = MessageBoxExtended.Show("Network Error", Resources.NetworkError, MessageBoxButton.YesNo, "", false, Resources.Yes, "");
                                        if (tryAgain == MessageBoxResult.Yes)
                                            ConnectFromDedicatedIP();
                                        return;
                                    }
                                }
                                catch (TalveTroCoreException ex)
                                {
                                    // A TalveTroCoreException rethrown here is caught by the outer
                                    // catch(Exception). That catch reports the failure and does not
                                    // dial.
                                    throw ex;
                                }
                            }
                            else
                            {
                                return;
                            }
                        }
                        else
                        {
                            #region Dial the dedicated IP (not in use elsewhere)
                            // This branch applies the same state as the kill path, but first
                            // clears IsConnected, because nothing else had to be torn down.
                            IsConnected = false;
                            IsConnecting = true;
                            await _events.PublishOnUIThreadAsync(new OnLoginAttemptMessage { ShowDashboard = true });
                            CurrentStatus = Resources.ConnectionStatusConnecting;
                            IsConnecting = true;
                            Heading = string.Empty;
                            AtomModel.IsConnecting = true;
                            AtomModel.IsCancelled = false;
                            AtomModel.LastConnectionType = ConnectingFrom.Countries;
                            AtomModel.connectingFrom = ConnectingFrom.Countries;
                            AtomModel.ConnectedTo = ConnectedTo.TVPN;
                            AtomModel.selectedInterfaceScreen = SelectedInterfaceScreen.Dashboard;
                            AtomModel.connectionInitiatedBy = ConnectionInitiatedBy.User;
                            ConnectedTo = Entity.Enums.ConnectedTo.Location;
                            ClearStatus();
                            Heading = Resources.HeadingSelectedLocation;
                            SetCountryCityFlag(new StatusModel { Flag = DedicatedFlag, CurrentStatus = Entity.Enums.CurrentStatus.Connecting });
                            IsLoading = false;
                            await DialDedicatedIP();
                            #endregion

                        }
                        // Runs after either dial path has finished. Expired, disabled and inactive
                        // accounts skip the connection handling and instead reach the account
                        // dialogs in the else branch.
                        if (!Common.IsExpiredUser && !Common.IsDisabledUser && !Common.IsInActiveUser)
                        {
                            // A live connection with split tunnelling enabled shows the
                            // connection-over-connection alert and returns.
                            if (AtomModel.IsConnected && AtomModel.IsSplitEnable)
                            {
                                MessageBoxExtended.Show(Resources.ConnectionOverConnectionErrorMessageWithSplitTunneling,
                                                        Resources.Connection, MessageBoxButton.OK, Resources.TalveTroAlert, false, Resources.OK, "");
                                return;
                            }
                            else if (dedicatedIpDetail == null)
                            {
                                CurrentStatus = Resources.SelectCountry; IsLoading = false; return;
                            }
                            else if (Common.UserSettings.IsAutomaticProtocol)
                            {
                                CurrentStatus = Resources.ConnectionStatusConnecting;
                                IsConnecting = true;
                                Heading = string.Empty;
                                AtomModel.IsConnecting = true;
                                AtomModel.IsCancelled = false;
                                AtomModel.LastConnectionType = ConnectingFrom.Countries;
                                AtomModel.connectingFrom = ConnectingFrom.Countries;
                                AtomModel.ConnectedTo = ConnectedTo.TVPN;
                                AtomModel.selectedInterfaceScreen = SelectedInterfaceScreen.Dashboard;
                                AtomModel.connectionInitiatedBy = ConnectionInitiatedBy.User;
                                ConnectedTo = Entity.Enums.ConnectedTo.Location;
                                ClearStatus();
                                Heading = Resources.HeadingSelectedLocation;
                                SetCountryCityFlag(new StatusModel { Flag = DedicatedFlag, CurrentStatus = Entity.Enums.CurrentStatus.Connecting });
                                return;
                            }


                            await _events.PublishOnUIThreadAsync(new OnLoginAttemptMessage { ShowDashboard = true });
                            // The connecting state is applied only while AtomModel is still
                            // connecting or its origin is Countries; in any other state the user
                            // gets the already-connecting alert instead.
                            if (AtomModel.IsConnecting || AtomModel.connectingFrom == ConnectingFrom.Countries)
                            {
                                // With network analysis on, the speed-test progress ring is hidden
                                // before the connection continues.
                                if (AtomModel.IsEnableNetworkAnalysis)
                                    ShowSpeedTestProgressRingBeforeConnection = false;

                                ClearStatus();
                                // Publishing IsError = false clears any error message that a
                                // subscriber is showing.
                                await _events.PublishOnUIThreadAsync(new OnErrorMessage { IsError = false });
                                if (AtomModel.IsConnected)
                                {
                                    IsConnected = false;
                                }
                                CurrentStatus = Resources.ConnectionStatusConnecting;
                                IsConnecting = true;
                                Heading = string.Empty;
                                AtomModel.IsConnecting = true;
                                AtomModel.IsCancelled = false;
                                AtomModel.LastConnectionType = ConnectingFrom.Countries;
                                AtomModel.connectingFrom = ConnectingFrom.Countries;
                                AtomModel.ConnectedTo = ConnectedTo.TVPN;
                                AtomModel.selectedInterfaceScreen = SelectedInterfaceScreen.Dashboard;
                                AtomModel.connectionInitiatedBy = ConnectionInitiatedBy.User;
                                ConnectedTo = Entity.Enums.ConnectedTo.Location;
                                ClearStatus();
                                Heading = Resources.HeadingSelectedLocation;
                                SetCountryCityFlag(new StatusModel { Flag = DedicatedFlag, CurrentStatus = Entity.Enums.CurrentStatus.Connecting });

                            }
                            else
                            {
                                MessageBoxExtended.Show(Resources.ValidationAlreadyConnectingMessage,
                                                        Resources.MessageBoxConnectionCaption, MessageBoxButton.OK, Resources.TalveTroAlert, false, Resources.OK, "");
                            }
                        }
                        else
                        {
                            if (Common.IsExpiredUser)
                            {
                                ShowAccountDialog(Common.AccountExpiredMessage);
                            }

                            else if (Common.IsDisabledUser)
                            {
                                // The affirmative button of this dialog is labelled ChatNow, and
                                // only an OK result opens the support chat in the browser.
                                if (MessageBoxExtended.Show(Resources.AccountDisabledMessage, Resources.AccountDisabled, MessageBoxButton.YesNo,
                                                        Resources.TalveTroAlert, false, Resources.ChatNow, Resources.NotNow) == MessageBoxResult.OK)
                                {
                                    BrowserHelper.OpenBrowser("", "https://livechat.example/Home/LiveChat?linkId=382", false);
                                }

                            }
                            else if (Common.IsInActiveUser)
                            {
                                // Inactive accounts get a single OK button; an OK result opens the
                                // same support chat page.
                                if (MessageBoxExtended.Show(Resources.AccountInActiveMessage, Resources.AccountInActive, MessageBoxButton.OK,
                                                            Resources.TalveTroAlert, false, Resources.OK, "") == MessageBoxResult.OK)
                                {
                                    BrowserHelper.OpenBrowser("", "https://livechat.example/Home/LiveChat?linkId=382", false);
                                }

                                IsLoading = false;
                            }
                        }
                        IsLoading = false;
                    }
                    catch (Exception)
                    {
                        // A failed in-use check, session kill or dial is reported and nothing is
                        // dialled. The connecting state is undone only when this call had set it
                        // (the method leaves at the top while ConnectedTo is already TVPN).
                        IsLoading = false;
                        if (AtomModel.ConnectedTo == ConnectedTo.TVPN)
                        {
                            // Both the view model flags and the AtomModel flags are reset, so the
                            // dashboard and the shared model agree that nothing is connecting.
                            IsConnecting = false;
                            AtomModel.IsConnecting = false;
                            AtomModel.ConnectedTo = ConnectedTo.None;
                            ConnectedTo = ConnectedTo.None;
                            ClearStatus();
                        }
                        MessageBoxExtended.Show(Resources.NetworkError, Resources.MessageBoxAlertCaption, MessageBoxButton.OK, Resources.MessageBoxAlertCaption, false, Resources.OK, "");
                    }
                }
            }

            /// <summary>
            /// Reads the cities currently held by AtomModel; the static overload below does the
            /// grouping.
            /// </summary>
            private Dictionary<string, List<CityModel>> BuildCitiesByCountryMap() => BuildCitiesByCountryMap(AtomModel.Cities);

        /// <summary>
        /// Cities are grouped by CountrySlug ignoring case, and cities with a blank slug are
        /// dropped. Inside each group, cities with Latency 0 go last because false sorts before
        /// true; the rest run in ascending latency. For example, latencies 0, 45 and 12 come out as
        /// 12, 45, 0. Null or empty input returns an empty map that uses the same comparer, so
        /// lookups behave the same either way.
        /// </summary>
        private static Dictionary<string, List<CityModel>> BuildCitiesByCountryMap(IList<CityModel> cities)
        {
            if (cities == null || cities.Count == 0)
            {
                return new Dictionary<string, List<CityModel>>(StringComparer.OrdinalIgnoreCase);
            }

            return cities
                .Where(c => !string.IsNullOrWhiteSpace(c.CountrySlug))
                .GroupBy(c => c.CountrySlug, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(
                    g => g.Key,
                    g => g.OrderBy(c => c.Latency == 0).ThenBy(c => c.Latency).ToList(),
                    StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Flattened location list: countries with multiple cities appear as several rows.
        /// </summary>
        private List<GlobalLocationListItemModel> BuildGlobalLocationList()
        {
            // Alphabetical order applies only when the saved option equals the localized
            // SortByAlphabet resource string; every other value falls back to rank order. Null
            // collections and a null filter are passed on as null lists and an empty string.
            var sortByAlphabet = Common.UserSettings.LastSortedOption == Resources.SortByAlphabet;
            return BuildGlobalLocationList(
                AtomModel.Countries?.ToList(),
                AtomModel.Cities?.ToList(),
                Filter ?? string.Empty,
                sortByAlphabet,
                FavoriteLookup.From(Common.lstFavoriteLocation),
                IsShowPingValues);
        }

        /// <summary>
        /// This method changes the CityModel and CountryModel instances it is given by setting ISO
        /// code, ping visibility and favourite fields. Any other view bound to those same objects
        /// sees the changes.
        /// </summary>
        private static List<GlobalLocationListItemModel> BuildGlobalLocationList(
            IList<CountryModel> countries,
            IList<CityModel> cities,
            string filter,
            bool sortByAlphabet,
            FavoriteLookup favorites,
            bool showPing)
        {
            var result = new List<GlobalLocationListItemModel>();
            // Without countries, the result is empty even when cities exist, because rows are
            // produced only while iterating countries.
            if (countries == null || !countries.Any())
                return result;

            var citiesByCountry = BuildCitiesByCountryMap(cities);
            // OrderBy is stable, so countries with equal names or equal ranks keep their input
            // order.
            foreach (var country in sortByAlphabet
                         ? countries.OrderBy(c => c.Name)
                         : countries.OrderBy(c => c.Rank))
            {
                // Null countries and countries without a slug are skipped, because the slug is the
                // key for both the city lookup and the ISO fallback.
                if (country == null || string.IsNullOrWhiteSpace(country.CountrySlug))
                    continue;

                // When ISOCode is blank, the upper-cased slug stands in; for example, slug "fr"
                // gives "FR". This value feeds both the filter matching and each city's
                // CountryIsoCode.
                var iso = string.IsNullOrWhiteSpace(country.ISOCode)
                    ? country.CountrySlug.ToUpperInvariant()
                    : country.ISOCode.ToUpperInvariant();

                // A country with no grouped cities continues with an empty list, so it can still
                // appear as a single country row.
                if (!citiesByCountry.TryGetValue(country.CountrySlug, out var countryCities))
                    countryCities = new List<CityModel>();

                // The country's cities pass through FilterCitiesForLocationFilters before any text
                // matching; if none remain, the country is handled as city-less.
                countryCities = FilterCitiesForLocationFilters(countryCities);

                // In filtered mode, a country that has rows to show contributes only city rows,
                // without a country header row.
                if (!string.IsNullOrWhiteSpace(filter))
                {
                    var countryMatch = CountryMatchesFilter(country, iso, filter);
                    var cityMatches = countryCities.Where(c => CityMatchesFilter(c, filter, iso)).ToList();
                    if (!countryMatch && cityMatches.Count == 0)
                        continue;

                    // If the country and some of its cities match, only those cities are shown; if
                    // only the country matches, all its cities are shown; otherwise only the
                    // matching cities are shown. With filter "fr" and ISO "FR", every city matches
                    // through its country code, so all of France's cities are listed.
                    var citiesToEmit = countryMatch
                        ? (cityMatches.Count > 0 ? cityMatches : countryCities)
                        : cityMatches;

                    // This can be reached only when the country matched and has no cities left
                    // after filtering, so the country is shown as a single row.
                    if (citiesToEmit.Count == 0)
                    {
                        if (countryMatch)
                            result.Add(CreateCountryListItem(country, favorites));
                        continue;
                    }

                    foreach (var city in citiesToEmit)
                    {
                        // ISO code and ping visibility are stored on the city itself before it is
                        // wrapped, because the city row reads them from the model.
                        city.CountryIsoCode = iso;
                        city.ShowPing = showPing;
                        ApplyCityFavoriteState(city, favorites);
                        result.Add(new GlobalLocationListItemModel
                        {
                            IsCountry = false,
                            DisplayLabel = city.GlobalLocationLabel,
                            Flag = city.Flag,
                            Country = country,
                            City = city,
                            ShowFavorite = true,
                            IsSelected = DashboardLocationHelper.IsCitySelected(city)
                        });
                    }

                    continue;
                }

                // In unfiltered mode, a country with no cities is shown on its own as a single
                // row.
                if (countryCities.Count == 0)
                {
                    if (string.IsNullOrWhiteSpace(filter) ||
                        country.Name.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0 ||
                        iso.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        result.Add(CreateCountryListItem(country, favorites));
                    }

                    continue;
                }

                // In unfiltered mode, each country row comes first and is followed by its cities
                // in the latency order set by BuildCitiesByCountryMap.
                result.Add(CreateCountryListItem(country, favorites));

                foreach (var city in countryCities)
                {
                    city.CountryIsoCode = iso;
                    city.ShowPing = showPing;
                    ApplyCityFavoriteState(city, favorites);
                    result.Add(new GlobalLocationListItemModel
                    {
                        IsCountry = false,
                        DisplayLabel = city.GlobalLocationLabel,
                        Flag = city.Flag,
                        Country = country,
                        City = city,
                        ShowFavorite = true,
                        IsSelected = DashboardLocationHelper.IsCitySelected(city)
                    });
                }
            }

            return result;
        }

        /// <summary>
        /// A case-insensitive substring match on either the country name or the resolved ISO code;
        /// a blank filter or a null country gives false.
        /// </summary>
        private static bool CountryMatchesFilter(CountryModel country, string iso, string filter)
        {
            if (string.IsNullOrWhiteSpace(filter) || country == null)
                return false;

            return (!string.IsNullOrEmpty(country.Name) &&
                    country.Name.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0) ||
                   (!string.IsNullOrEmpty(iso) &&
                    iso.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        /// <summary>
        /// Matching is tried in this order: a substring of the city name, then a substring of the
        /// country code, then the combined "ISO - city" label. The country code comes from the
        /// countryIso argument, then the city's CountryIsoCode, then its CountrySlug. For example,
        /// the city "Berlin, Mitte" with ISO "DE" gives the combined label "DE - Berlin", so the
        /// filter "de - ber" matches.
        /// </summary>
        private static bool CityMatchesFilter(CityModel city, string filter, string countryIso)
        {
            if (city == null || string.IsNullOrWhiteSpace(filter))
                return false;

            if (!string.IsNullOrEmpty(city.Name) &&
                city.Name.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0)
                return true;

            // Only the text before the first comma is used in the combined label, so qualifiers
            // after a comma cannot match in that form.
            var cityLabel = city.Name ?? string.Empty;
            if (cityLabel.Contains(","))
                cityLabel = cityLabel.Split(',')[0].Trim();

            var searchableCountry = !string.IsNullOrWhiteSpace(countryIso)
                ? countryIso
                : (!string.IsNullOrWhiteSpace(city.CountryIsoCode)
                    ? city.CountryIsoCode
                    : city.CountrySlug);

            if (string.IsNullOrWhiteSpace(searchableCountry))
                return false;

            if (searchableCountry.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0)
                return true;

            var combined = searchableCountry.ToUpperInvariant() + " - " + cityLabel;
            return combined.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static void ApplyCityFavoriteState(CityModel city, FavoriteLookup favorites)
        {
            if (city == null)
                return;

            // Favourites are looked up by city name, so cities that share a name share their
            // favourite state.
            var isFav = favorites.IsCityFavorite(city.Name);
            city.IsFavorite = isFav;
            city.FavImgSource = isFav ? Resources.FavoriteIconSelected : Resources.FavoriteIconUnSelected;
        }

        /// <summary>
        /// Sets the country's favourite flag and icon by looking up its name, then wraps the
        /// country as a country row labelled with DashboardLocationLabel. Whether the row is
        /// selected is decided by DashboardLocationHelper.
        /// </summary>
        private static GlobalLocationListItemModel CreateCountryListItem(CountryModel country, FavoriteLookup favorites)
        {
            var isFav = favorites.IsCountryFavorite(country.Name);
            country.IsFavorite = isFav;
            country.FavImgSource = isFav ? Resources.FavoriteIconSelected : Resources.FavoriteIconUnSelected;

            return new GlobalLocationListItemModel
            {
                IsCountry = true,
                DisplayLabel = country.DashboardLocationLabel,
                Flag = country.Flag,
                Country = country,
                ShowFavorite = true,
                IsSelected = DashboardLocationHelper.IsCountrySelected(country)
            };
        }
        }
    }
