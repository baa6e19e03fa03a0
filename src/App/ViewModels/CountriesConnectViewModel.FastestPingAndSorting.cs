/*
 * Manages the fastest server and fastest location entries, favourite flags under location filters,
 * ending or cancelling a connection, ping refresh and the sort order of the country list for the
 * countries connect view. ProcessFastestServer and ProcessFastestLocation copy latency and
 * favourite state from the loaded AtomModel lists onto the fastest entries, then rebuild the
 * one-item FastestModel. Connection state lives in both ConnectionStatus and AtomModel, so
 * Disconnect and Cancel reset both. A sort choice flows from SortOptionSelectionChanged into
 * SortLocation, which either shows a cached or fetched global list or reorders Countries.
 * SortLocation saves the choice to user settings so RestoredLastSortingOrder can select it again
 * later.
 */
using Caliburn.Micro;
using MahApps.Metro.Controls;
using TalveTro.App.Extension;
using TalveTro.App.Helper;
using TalveTro.App.Models;
using TalveTro.App.Properties;
using TalveTro.App.Views;
using TalveTro.Common;
using TalveTro.Entity.Enums;
using TalveTro.Entity.Models;
using TalveTro.Service.Contracts;
using TalveTro.Service.Helper;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using TalveTro.Common.Logging;
using TalveTro.Service;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;

namespace TalveTro.App.ViewModels
{
    public partial class CountriesConnectViewModel : ConnectionStatus, IHandle<OnUpdateDedicatedIP>, IHandle<OnClearPreference>, IHandle<ShowP2PLocations>
    {
        /// <summary>
        /// Stamps the city with the filter set active in AtomModel.locationFilters. Each flag is
        /// set to true only for a filter in the list, so a flag is never false here; a filter not
        /// in the list stays null. Example: with filters P2P and TOR, AddedWithP2pFilter and
        /// AddedWithTorFilter become true and the other three stay null. Values other than the five
        /// handled filters set nothing.
        /// </summary>
        private void ApplyFilter(CityModel city)
        {            
            // Clearing first keeps flags from an earlier filter set from surviving; with no
            // filters active, the city ends with all five flags null.
            city.AddedWithObfFilter = null;
            city.AddedWithP2pFilter = null;
            city.AddedWithQRFilter = null;
            city.AddedWithTorFilter = null;
            city.AddedWithVirtualFilter = null;

            if (AtomModel.locationFilters is not null && AtomModel.locationFilters.Count > 0)
            {
                // Duplicate entries in the list do no harm, as each one only sets the same flag to
                // true again.
                foreach (var flt in AtomModel.locationFilters)
                {
                    if (flt == LocationFilter.ACB)
                        city.AddedWithObfFilter = true;
                    else if (flt == LocationFilter.P2P)
                        city.AddedWithP2pFilter = true;
                    else if (flt == LocationFilter.QR)
                        city.AddedWithQRFilter = true;
                    else if (flt == LocationFilter.TOR)
                        city.AddedWithTorFilter = true;
                    else if (flt == LocationFilter.Virtual)
                        city.AddedWithVirtualFilter = true;           
                }

            }
        }

        /// <summary>
        /// Sets the favourite state and icon of a country from a saved favourite. With filters
        /// active, the country counts as a favourite only if the favourite was saved under the
        /// current filter set. Without filters, it counts only if the favourite was saved with no
        /// filter flag.
        /// </summary>
        private void CheckFilterForFavIcon(CountryModel country, LocationModel favmodel, bool IsForPendingItemRemoval)
        {
            if (AtomModel.locationFilters is not null && AtomModel.locationFilters.Count > 0)
            {

                // A pending removal whose filter flags all match the country's leaves the current
                // favourite state untouched.
                if ((IsForPendingItemRemoval) && favmodel.AddedWithObfFilter == country.AddedWithObfFilter &&
                    favmodel.AddedWithP2pFilter == country.AddedWithP2pFilter &&
                    favmodel.AddedWithQRFilter == country.AddedWithQRFilter &&
                    favmodel.AddedWithTorFilter == country.AddedWithTorFilter &&
                    favmodel.AddedWithVirtualFilter == country.AddedWithVirtualFilter)
                {
                    // function should not execute.
                    return;
                }


                // When this is a pending removal, the country is always shown as not favourite
                // here.
                if (!IsForPendingItemRemoval && favmodel.IsAddedWithFilters(AtomModel.locationFilters))
                {
                    country.IsFavorite = true;
                    country.FavImgSource = Resources.FavoriteIconSelected;

                }
                else
                {
                    country.IsFavorite = false;
                    country.FavImgSource = Resources.FavoriteIconUnSelected;
                }
            }
            else
            {
                // Local list object should be without any filter added.
                if (favmodel.AddedWithVirtualFilter != true && favmodel.AddedWithTorFilter != true &&
                    favmodel.AddedWithQRFilter != true && favmodel.AddedWithP2pFilter != true && favmodel.AddedWithObfFilter != true)
                {
                    country.IsFavorite = true;
                    country.FavImgSource = Resources.FavoriteIconSelected;
                    return;
                }

                // Reached only when at least one flag is set on the favourite. A favourite saved
                // with P2P set keeps whatever favourite state the country already had. Any other
                // flagged favourite, for example one saved with only TOR, is shown as not
                // favourite.
                if (favmodel.AddedWithP2pFilter != true)
                {
                    country.IsFavorite = false;
                    country.FavImgSource = Resources.FavoriteIconUnSelected;
                }
            }
        }

        /// <summary>
        /// Refreshes FastestCountry from the entry in AtomModel.Countries with the same name, then
        /// rebuilds FastestModel. When idle, it also pushes a disconnected status for the fastest
        /// country. Favourite state here can only be switched on: a name found in
        /// Common.lstFavoriteLocation sets IsFavorite true, but a name that is missing leaves the
        /// country's earlier value. That value is then mirrored to FastestCountry and
        /// ConnectionStatus.IsFavorite.
        /// </summary>
        public void ProcessFastestServer()
        {
            // Get the latest fastest server Data
            if (AtomModel.Countries != null && AtomModel.Countries.Count > 0 && FastestCountry != null)
            {
                var matchingCountry = AtomModel.Countries.Where(x => x.Name == FastestCountry.Name)?.FirstOrDefault();
                if (matchingCountry != null)
                {

                    if (Common.lstFavoriteLocation != null && Common.lstFavoriteLocation.Count > 0)
                    {
                        var existingLocation = Common.lstFavoriteLocation.Where(x => x.Name == matchingCountry.Name)?.FirstOrDefault();
                        if (existingLocation != null)
                        {
                            matchingCountry.IsFavorite = true;                            
                        }
                    }
                    // Copying latency makes the fastest entry show the ping from the latest
                    // country list.
                    this.FastestCountry.Latency = matchingCountry.Latency;

                    if (matchingCountry.IsFavorite)
                    {
                        this.FastestCountry.FavImgSource = Resources.FavoriteIconSelected;
                        this.FastestCountry.IsFavorite = true;
                        ConnectionStatus.IsFavorite = true;

                    }
                    else
                    {
                        this.FastestCountry.FavImgSource = Resources.FavoriteIconUnSelected;
                        this.FastestCountry.IsFavorite = false;
                        ConnectionStatus.IsFavorite = false;

                    }
                }
            }            

            // FastestModel holds at most one item, FastestLocation.City, even on this country
            // path; with no FastestLocation it is empty.
            _fastestmodel = new BindableCollection<CityModel>();
            List<CityModel> fastestCities = new List<CityModel>();
            if (this.FastestLocation != null)
                fastestCities.Add(this.FastestLocation.City);

            this.FastestModel = new BindableCollection<CityModel>(fastestCities);
            // ToList forces the lazy Select to run, and that run is what applies the ShowPing
            // setting to each item; the returned list is discarded.
            this.FastestModel.Select(c =>
            {
                c.ShowPing = Common.UserSettings.IsShowPingValues;
                return c;
            }).ToList();
            // Runs only while neither connected nor connecting, so the status of an active or
            // pending connection is not overwritten with Disconnected.
            if (!AtomModel.IsConnected && !AtomModel.IsConnecting && FastestCountry != null)
            {
                StatusModel model = new StatusModel();
                model.Country = this.FastestCountry.Name;
                model.CurrentStatus = Entity.Enums.CurrentStatus.Disconnected;
                model.IsFavorite = this.FastestCountry.IsFavorite;
                if (this.FastestCountry != null)
                {
                    model.IsFastestServerAvailable = true;
                    model.Flag = this.FastestCountry.Flag;
                }
                else
                    model.IsFastestServerAvailable = false;
                SetCountryCityFlag(model);
            }
        }

        /// <summary>
        /// Same flow as ProcessFastestServer, applied to the city of FastestLocation, which is
        /// matched by name in AtomModel.Cities. This version does not build a status model.
        /// </summary>
        public void ProcessFastestLocation()
        {
            // Get the latest fastest Location Data
            if (AtomModel.Cities != null && AtomModel.Cities.Count > 0 && FastestLocation != null)
            {
                var matchingCity = AtomModel.Cities.Where(x => x.Name == FastestLocation.City.Name)?.FirstOrDefault();
                if (matchingCity != null)
                {
                    if (Common.lstFavoriteLocation != null && Common.lstFavoriteLocation.Count > 0)
                    {
                        var existingLocation = Common.lstFavoriteLocation.Where(x => x.Name == matchingCity.Name)?.FirstOrDefault();
                        if (existingLocation != null)
                        {
                            matchingCity.IsFavorite = true;
                        }
                    }
                    this.FastestLocation.City.Latency = matchingCity.Latency;

                    if (matchingCity.IsFavorite)
                    {
                        this.FastestLocation.City.FavImgSource = Resources.FavoriteIconSelected;
                        this.FastestLocation.City.IsFavorite = true;
                        ConnectionStatus.IsFavorite = true;
                        
                    }
                    else
                    {
                        this.FastestLocation.City.FavImgSource = Resources.FavoriteIconUnSelected;
                        this.FastestLocation.City.IsFavorite = false;
                        ConnectionStatus.IsFavorite = false;
                    }
                }
            }

            _fastestmodel = new BindableCollection<CityModel>();
            List<CityModel> fastestCities = new List<CityModel>();
            if (this.FastestLocation != null)
                fastestCities.Add(this.FastestLocation.City);

            this.FastestModel = new BindableCollection<CityModel>(fastestCities);
            this.FastestModel.Select(c =>
            {
                c.ShowPing = Common.UserSettings.IsShowPingValues;
                return c;
            }).ToList();
        }

        /// <summary>
        /// Shows the disconnecting state, clears the status and asks the service to disconnect. A
        /// failure in that sequence is only logged. The resets after the try block run either way,
        /// so AtomModel and ConnectionStatus end up disconnected with ConnectedTo set to None.
        /// </summary>
        public void Disconnect()
        {
            try
            {
                ConnectionStatus.IsConnecting = false;
                ConnectionStatus.IsConnected = false;

                DashboardLocationHelper.ClearDashboardSelectionCheckmarks();

                ConnectionStatus.CurrentStatus = Resources.ConnectionStatusDisconnecting;
                ClearStatus();
                _atomService.Disconnect(true);
            }
            catch (Exception ex)
            {
                DiagnosticLog.Warning(ex, "Non-fatal exception suppressed");
            }
            AtomModel.IsConnected = false;
            AtomModel.IsConnecting = false;
            AtomModel.ConnectedTo = ConnectedTo.None;
            ConnectionStatus.ConnectedTo = ConnectedTo.None;
            // Checkmarks are cleared again after the flags are reset. The global selection and the
            // quick connect highlight are then refreshed, so those views rebuild from the reset
            // state.
            DashboardLocationHelper.ClearDashboardSelectionCheckmarks();
            RefreshGlobalLocationSelection();
            DashboardViewModel.ActiveInstance?.QuickConnectViewModel?.SyncPopularLocationHighlightFromGlobals();
            // The chained assignment evaluates to false, so OnFav becomes false and
            // txtLocationSearchBar becomes true; the ProgressRing is created only for this
            // expression.
            OnFav = new ProgressRing().IsActive = false;
            //Change the OnFav for Not allowing Text Change for Search bar
            txtLocationSearchBar = !OnFav;
        }
        /// <summary>
        /// Cancels a connection attempt once: while AtomModel.IsCancelled is set, a repeated call
        /// skips the whole block. The prior ConnectedTo is saved in LastConnectedTo before both
        /// copies are set to None. As async void, it cannot be awaited and returns to its caller at
        /// the first await.
        /// </summary>
        public async void Cancel()
        {
            try
            {
                if (!AtomModel.IsCancelled)
                {
                    ConnectionStatus.IsConnecting = false;
                    ConnectionStatus.IsConnected = false;
                    ConnectionStatus.CurrentStatus = Resources.ConnectionStatusCancelling;
                    ClearStatus();
                    AtomModel.LastConnectedTo = AtomModel.ConnectedTo;
                    AtomModel.ConnectedTo = ConnectedTo.None;
                    ConnectionStatus.ConnectedTo = ConnectedTo.None;
                    AtomModel.IsCancelled = true;
                    _atomService.Cancel();
                    // The one-second wait gives the cancel time to take effect. If the service
                    // still reports connected after it, the connection is torn down with
                    // Disconnect.
                    await Task.Delay(1000);
                    if (AtomModel.IsConnected)
                    {
                        _atomService.Disconnect(true);
                        Dictionary<string, object> props = new Dictionary<string, object>();
                        props.Add("selected_interface", AtomModel.LastConnectedTo.GetEnumDescription());
                        props.Add("iks_enabled", AtomModel.IsIksEnable);
                        props.Add("is_obfuscated_server_requested", AtomModel.isObfSupported);
                        props.Add("is_quantum_resistant_server_requested", AtomModel.isQrSupported);
                    }
                }
            }
            catch (Exception)
            {
                // On failure the status is cleared, and the flag resets below still run.
                ClearStatus();
            }
            AtomModel.IsConnected = false;
            AtomModel.IsConnecting = false;
            OnFav = new ProgressRing().IsActive = false;
            //Change the OnFav for Not allowing Text Change for Search bar
            txtLocationSearchBar = !OnFav;
        }

        /// <summary>
        /// Handles only the first name in AtomModel.PendingToMarkFavorite, looks it up by name in
        /// AtomModel.LocationsRecent and passes the match to MarkRemoveFavorites. The pending list
        /// is then replaced by an empty one whether or not a match was found. So with pending names
        /// A and B, only A is processed and B is dropped.
        /// </summary>
        public void MarkRemoveFavoritesFromPendingList()
        {
            if (AtomModel.PendingToMarkFavorite != null && AtomModel.PendingToMarkFavorite.Any())
            {
                string locname = AtomModel.PendingToMarkFavorite?.FirstOrDefault();
                if (!string.IsNullOrEmpty(locname) && AtomModel.LocationsRecent.Any(x => x.Name == locname))
                {
                    var favlocation = AtomModel.LocationsRecent.FirstOrDefault(x => x.Name == AtomModel.PendingToMarkFavorite?.FirstOrDefault());
                    this.MarkRemoveFavorites(favlocation);
                }
            }
            AtomModel.PendingToMarkFavorite = new List<string>();
        }

        /// <summary>
        /// Chooses the interface screen and connection type for a city. A city not chosen from the
        /// tray keeps User or Dedicated if AtomModel already holds one, otherwise takes Filter when
        /// IsFilter is set, otherwise AllCities, and that choice is also written to
        /// AtomModel.ConnectedTo. A tray city always gives User and QuickConnect without touching
        /// AtomModel. Example: AtomModel.ConnectedTo SmartLocation with IsFilter false yields
        /// AllCities and AllCitiesMenu.
        /// </summary>
        internal SelectedInterfaceScreen GetSelectedInterfaceScreenForCity(CityModel city, ConnectedTo connectedTo, out ConnectedTo connectedToType)
        {
            SelectedInterfaceScreen iface = SelectedInterfaceScreen.QualityLocations;
            if (!city.FromTrayIcon)
            {
                connectedTo = AtomModel.ConnectedTo = AtomModel.ConnectedTo == ConnectedTo.User ||
                    AtomModel.ConnectedTo == ConnectedTo.Dedicated ? AtomModel.ConnectedTo : IsFilter ? ConnectedTo.Filter : ConnectedTo.AllCities;
                iface = SelectedInterfaceScreen.AllCitiesMenu;
            }
            else
            {
                connectedTo = ConnectedTo.User;
                iface = SelectedInterfaceScreen.QuickConnect;
            }

            // The recent box flag changes only the screen, never the connection type.
            if (city.IsFromDashboardRecentBox)
                iface = SelectedInterfaceScreen.RecentLocations;


            // The type handed back is the one chosen above, falling back to AllCities when it is
            // None.
            connectedTo = connectedTo != ConnectedTo.None ? connectedTo : ConnectedTo.AllCities;

            connectedToType = connectedTo;

            return iface;
        }

        /// <summary>
        /// Makes the same choice as the city version, except that a null or recommended country
        /// yields SmartLocation with AllCitiesMenu and leaves AtomModel.ConnectedTo as it was.
        /// </summary>
        internal SelectedInterfaceScreen GetSelectedInterfaceScreenForCountry(CountryModel country, ConnectedTo connectedTo, out ConnectedTo connectedToType)
        {
            SelectedInterfaceScreen iface = SelectedInterfaceScreen.QualityLocations;
            if (country != null && !country.IsRecommendedCountry)
            {
                if (!country.FromTrayIcon)
                {
                    connectedTo = AtomModel.ConnectedTo = AtomModel.ConnectedTo == ConnectedTo.User ||
                    AtomModel.ConnectedTo == ConnectedTo.Dedicated ? AtomModel.ConnectedTo : IsFilter ? ConnectedTo.Filter : ConnectedTo.AllCities;
                    iface = SelectedInterfaceScreen.AllCitiesMenu;
                }
                else
                {
                    iface = SelectedInterfaceScreen.QuickConnect;
                    connectedTo = ConnectedTo.User;
                }
            }
            else
            {
                connectedTo = ConnectedTo.SmartLocation;
                iface = SelectedInterfaceScreen.AllCitiesMenu;
            }

            if (country != null && country.IsFromDashboardRecentBox)
                iface = SelectedInterfaceScreen.RecentLocations;
            // The type handed back is the one chosen above, falling back to AllCities when it is
            // None.
            connectedTo = connectedTo != ConnectedTo.None ? connectedTo : ConnectedTo.AllCities;

            connectedToType = connectedTo;

            return iface;
        }
        /// <summary>
        /// Refreshes ping values, and every path that does not throw ends by reselecting the
        /// location with them. Without a network interface it reselects from existing data. Before
        /// locations are loaded it runs ViewLoaded instead of a ping fetch. Errors are only logged,
        /// and as async void it cannot be awaited.
        /// </summary>
        public async void RefreshPing()
        {
            try
            {
                if (!Utilities.IsNetworkInterfaceAvailable())
                {
                    SelectLocationWithPingValues();
                    return;
                }

                // Cold start: location data not loaded yet.
                // Fetch list + ping together so sorting is by ping (fastest first).
                if (!LocationDataLoader.IsLocationsReady)
                {
                    await ViewLoaded();
                    SelectLocationWithPingValues();
                    return;
                }

                string protocol = "";
                // ConfigureAwait(true) resumes on the captured context, so when called from the UI
                // thread the collection assignments below run back on it.
                List<CountryModel> countriesWithPing = await _atomService.GetCountriesWithPingByProtocol(protocol).ConfigureAwait(true);
                // A null or empty result keeps the previous AtomModel.Countries. The bound list is
                // rebuilt, ordered by Rank, only if it already holds items.
                if (countriesWithPing != null && countriesWithPing.Any())
                {
                    AtomModel.Countries = countriesWithPing;
                    if (Countries is not null && Countries.Any())
                    {
                        Countries = new BindableCollection<CountryModel>(AtomModel.Countries.OrderBy(y => y.Rank));
                    }
                }
                SelectLocationWithPingValues();
            }
            catch (Exception ex)
            {
                DiagnosticLog.Warning(ex, "Non-fatal exception suppressed");
            }
        }

        /// <summary>
        /// Uses the text of the first added item as the new option. With no item, or a blank one,
        /// it falls back to the current SelectedSortingOption, so the list is still re-sorted with
        /// the same option. The popup closes in every case.
        /// </summary>
        public void SortOptionSelectionChanged(object sender, SelectionChangedEventArgs args)
        {

            string sortOption = args?.AddedItems?.Count > 0 && args != null &&
                    args.AddedItems?[0] is not null && Extensions.IsStringNotNullorEmptyorWhitespace(args.AddedItems?[0].ToString())
                    ? args?.AddedItems[0].ToString() : SelectedSortingOption;

            if (Extensions.IsStringNotNullorEmptyorWhitespace(sortOption))
            {
                this.SelectedSortingOption = sortOption;
                this.SortLocation(sortOption);
            }

            this.IsSortOptionOpen = false;
        }

        /// <summary>
        /// In the global all-servers view it saves the option, shows a list matching the current
        /// Filter and alphabet choice, then returns; there, any option other than SortByAlphabet
        /// counts as non-alphabetic. Otherwise it reorders the bound Countries: SortByAlphabet by
        /// Name, SortByPopularity by Rank. Any other value leaves the order unchanged but is still
        /// saved.
        /// </summary>
        private void SortLocation(string sortingValue)
        {
            try
            {
                // Global List: sort by rank or alphabet
                if (IsAllServers && AtomModel.Countries is not null && AtomModel.Countries.Any())
                {
                    Common.UserSettings.LastSortedOption = sortingValue;
                    // The settings save runs on a pool thread and is not awaited, so sorting goes
                    // on without waiting for it.
                    _ = Task.Run(() => Common.SaveSettings(true));

                    var sortAlphabet = sortingValue.Equals(TalveTro.App.Properties.Resources.SortByAlphabet);

                    // Use cached global list — don't re-fetch from server just for sorting
                    if (TryGetCachedGlobalList(Filter ?? string.Empty, sortAlphabet, out var cachedList))
                    {
                        ApplyGlobalLocationsList(cachedList);
                    }
                    else
                    {
                        // No cache yet — fetch once
                        RefreshGlobalLocationsList(null);
                    }
                    return;
                }

                // With no bound list there is nothing to reorder, and in this case the option is
                // not saved.
                if (Countries is null)
                    return;

                var countries = Countries;
                if (sortingValue.Equals(TalveTro.App.Properties.Resources.SortByAlphabet))
                {
                    this.AutomationId = "Tbx_SortbyAlphabet";
                    Countries = new BindableCollection<CountryModel>(countries.OrderBy(y => y.Name));
                }
                else if (sortingValue.Equals(TalveTro.App.Properties.Resources.SortByPopularity))
                {
                    this.AutomationId = "Tbx_Sort by Popularity";
                    Countries = new BindableCollection<CountryModel>(countries.OrderBy(y => y.Rank));
                }
                Common.UserSettings.LastSortedOption = sortingValue;
                _ = Task.Run(() => Common.SaveSettings(true));
            }
            catch (Exception ex)
            {
                DiagnosticLog.Warning(ex, "Non-fatal exception suppressed");
            }
        }

        /// <summary>
        /// Restores only the selected option from saved settings and does not reorder any list. A
        /// blank saved value keeps the current selection.
        /// </summary>
        private void RestoredLastSortingOrder()
        {
            try
            {
                if (Extensions.IsStringNotNullorEmptyorWhitespace(Common.UserSettings.LastSortedOption))
                {
                    SelectedSortingOption = Common.UserSettings.LastSortedOption;
                }
            }
            catch (Exception ex)
            {
                DiagnosticLog.Warning(ex, "Non-fatal exception suppressed");
            }
        }

        /// <summary>
        /// Only the Secondary response to the account-expired prompt publishes a switch-account
        /// request on the UI thread; any other response does nothing further.
        /// </summary>
        private void ShowAccountDialog(string message)
        {
            if (ShowAccountExpiredMessage(message) == MessageBoxResponse.Secondary)
            {
                _events.PublishOnUIThread(new OnShowSwitchAccountRequest());
            }
        }

        /// <summary>
        /// Writes the current ShowDedicatedIP back to itself, so the property setter runs again
        /// with an unchanged value.
        /// </summary>
        public void Handle(OnUpdateDedicatedIP message)
        {
            var isVisible = this.ShowDedicatedIP;
            this.ShowDedicatedIP = isVisible;

        }
    }
}
