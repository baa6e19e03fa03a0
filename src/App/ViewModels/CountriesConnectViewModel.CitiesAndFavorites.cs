/*
 * Drives the city view of the location picker and the toggling of favorites. BindCity swaps the
 * country list for one country's cities, sorted by latency and marked from the shared
 * Common.lstFavoriteLocation, and BackToCountry swaps it back. Each MarkRemove* entry point copies
 * a country, city or fastest entry into a LocationModel and passes it with a source tag to
 * MarkRemoveFavorites. That method toggles the entry in the shared favorites list, queues removed
 * entries in Common.PendingRemoveFavoriteList, mirrors the new flag onto AtomModel cities,
 * countries and recents, rebuilds the bound collections and saves. The ApplyFilter overloads
 * record on an item which of the five location filters were active at that moment.
 */
using Caliburn.Micro;
using Microsoft.Toolkit.Uwp.Notifications;
using Newtonsoft.Json;
using TalveTro.App.Extension;
using TalveTro.App.Helper;
using TalveTro.App.Models;
using TalveTro.App.Properties;
using TalveTro.Entity.Enums;
using TalveTro.Entity.Models;
using TalveTro.Service.Contracts;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
namespace TalveTro.App.ViewModels;

public partial class CountriesConnectViewModel : ConnectionStatus, 
                                            IHandle<OnUpdateDedicatedIP>,
                                            IHandle<OnClearPreference>,
                                            IHandle<ShowP2PLocations>
{
    /// <summary>
    /// Does nothing while AtomModel reports a connection in progress, and a null country only sets
    /// the status text. Because the method is async void, callers cannot catch its failures. Any
    /// exception is handled here by resetting both this view model's and AtomModel's connection
    /// state to not connected.
    /// </summary>
    public async void BindCity(CountryModel country)
    {
        try
        {
            if (country == null)
            {
                CurrentStatus = Resources.SelectCountry;
                return;
            }
            if (AtomModel.IsConnecting == false)
            {
                IsToCity = true;
                Filter = "";
                ShowCities = true;
                ShowCountries = false;
                ShowDedicatedIp = false;

                // Waits for locations to load on first use so that AtomModel.Cities is filled
                // before it is filtered by country slug.
                if (!LocationDataLoader.IsLocationsReady)
                {
                    await LocationDataLoader.EnsureLocationsLoadedAsync(_atomService, false);
                }

                var cityByCountry = AtomModel.Cities?.Where(x => x.CountrySlug == country.CountrySlug).ToList();
                if (cityByCountry == null || cityByCountry.Count == 0)
                {
                    Cities = new BindableCollection<CityModel>();
                }
                else
                {
                    // Ordering by Latency == 0 puts false (a measured latency) before true, so
                    // cities without a latency value go last and the rest ascend. Example:
                    // latencies 0, 40 and 12 come out as 12, 40, 0.
                    Cities = new BindableCollection<CityModel>(cityByCountry?.OrderBy(x => x.Latency == 0)
                        .ThenBy(x => x.Latency));
                }

                // The filter text was cleared just above, but the list is still passed through
                // applyFilterOnCitySearch, which replaces the collection.
                Cities = applyFilterOnCitySearch(Cities);

                // Resets each city's icon and flag from the shared favorites list. Only entries
                // marked IsCity count, so a country favorite with the same name does not mark a
                // city.
                foreach (var city in Cities)
                {
                    var sameNameCity = Cities.FirstOrDefault(x => x.Name == city.Name);
                    var matchingFavorite = Common.lstFavoriteLocation.Where(x => x.Name == sameNameCity.Name && x.IsCity)?.FirstOrDefault();
                    if (matchingFavorite!=null && matchingFavorite.IsCity)
                    {
                        sameNameCity.FavImgSource = Resources.FavoriteIconSelected;
                        sameNameCity.IsFavorite = true;
                    }
                    else
                    { sameNameCity.FavImgSource = Resources.FavoriteIconUnSelected;
                        sameNameCity.IsFavorite = false;
                    }
                }

                SelectedCountry = country;
                ShowBackToCity = true;

                // Select with ToList runs the lambda for its side effect, copying the current ping
                // visibility setting onto every bound city.
                if (Cities != null && Cities.Count > 0)
                {
                    Cities.Select(c =>
                    {
                        c.ShowPing = IsShowPingValues;
                        return c;
                    }).ToList();
                }
            }
        }
        catch (Exception ex)
        {
            IsConnecting = false;
            IsConnected = false;
            ClearStatus();
            AtomModel.IsConnected = false;
            AtomModel.IsConnecting = false;
            AtomModel.ConnectedTo = ConnectedTo.None;
            ConnectedTo = ConnectedTo.None;
        }
    }
    /// <summary>
    /// _suppressLocationSearch is set while the filter is cleared through its backing field and
    /// change-notified. The finally block resets the flag even if rebuilding the list throws.
    /// </summary>
    public void BackToCountry()
    {
        try
        {
            _suppressLocationSearch = true;
            filter = string.Empty;
            NotifyOfPropertyChange(() => Filter);

            ShowBackToCity = false;
            ShowDedicatedIp = true;
            SelectedCountry = new CountryModel();
            ShowDedicatedIpPane = false;
            // In all-servers mode the cities-style layout stays and the global list is rebuilt.
            // Otherwise the country list is shown and searched again.
            if (IsAllServers)
            {
                ShowCities = true;
                ShowCountries = false;
                RefreshGlobalLocationsList(null);
            }
            else
            {
                ShowCities = false;
                ShowCountries = true;
                SearchCountry();
            }
            
        }
        catch (Exception ex)
        {
            TalveTro.Common.Logging.DiagnosticLog.Warning(ex, "Non-fatal exception suppressed", "BackToCountry", "C:\\Repository\\git-zallanix\\zallanix-windows\\zallanix-windows\\src\\TalveTro.App\\ViewModels\\CountriesConnectViewModel.cs");
        }
        finally
        {
            _suppressLocationSearch = false;
        }

        // Runs after the suppression flag is cleared, whether or not the rebuild threw.
        SuppressLocationConnectBriefly();
    }



    /// <summary>
    /// Tags the toggle "Fastest". Like every source other than "Recent", this stamps the current
    /// filters onto the location before the toggle.
    /// </summary>
    public void MarkRemoveFastestFavorites(LocationModel location)
    {
        try
        {
            MarkRemoveFavorites(location, "Fastest");
        }
        catch (Exception ex)
        {
            TalveTro.Common.Logging.DiagnosticLog.Warning(ex, "Non-fatal exception suppressed", "MarkRemoveFastestFavorites", "C:\\Repository\\git-zallanix\\zallanix-windows\\zallanix-windows\\src\\TalveTro.App\\ViewModels\\CountriesConnectViewModel.cs");
        }
    }

    /// <summary>
    /// Toggles a copy of the country, then sets the AtomModel country with the same slug to the
    /// country's own IsFavorite value.
    /// </summary>
    public void MarkRemoveCountryFavorites(CountryModel country)
    {
        try
        {
            var loc = new LocationModel();
            country.CopyProperties(loc);
            MarkRemoveFavorites(loc, "Location");

            var atomCountry = AtomModel.Countries?.FirstOrDefault(x => x.CountrySlug == country.CountrySlug);
            if (atomCountry != null)
            {
                atomCountry.IsFavorite = country.IsFavorite;
            }
        }
        catch (Exception ex)
        {
            TalveTro.Common.Logging.DiagnosticLog.Warning(ex, "Non-fatal exception suppressed", "MarkRemoveCountryFavorites", "C:\\Repository\\git-zallanix\\zallanix-windows\\zallanix-windows\\src\\TalveTro.App\\ViewModels\\CountriesConnectViewModel.cs");
        }
    }
    /// <summary>
    /// Same conversion as the country toggle but tagged "Dashboard", with no write-back by slug.
    /// MarkRemoveFavorites still updates AtomModel countries matched by name.
    /// </summary>
    public void MarkRemoveDashboardFavorites(CountryModel country)
    {
        try
        {
            LocationModel loc = new LocationModel();
            country.CopyProperties(loc);
            MarkRemoveFavorites(loc, "Dashboard");
        }
        catch (Exception ex)
        {
            TalveTro.Common.Logging.DiagnosticLog.Warning(ex, "Non-fatal exception suppressed", "MarkRemoveDashboardFavorites", "C:\\Repository\\git-zallanix\\zallanix-windows\\zallanix-windows\\src\\TalveTro.App\\ViewModels\\CountriesConnectViewModel.cs");
        }
    }
    /// <summary>
    /// IsCity is set after the copy so the toggle is matched against city favorites and
    /// AtomModel.Cities rather than countries.
    /// </summary>
    public void MarkRemoveDashboardCityFavorites(CityModel city)
    {
        try
        {
            LocationModel loc = new LocationModel();
            city.CopyProperties(loc);
            loc.IsCity = true;
            MarkRemoveFavorites(loc, "Dashboard");
        }
        catch (Exception ex)
        {
            TalveTro.Common.Logging.DiagnosticLog.Warning(ex, "Non-fatal exception suppressed", "MarkRemoveDashboardCityFavorites", "C:\\Repository\\git-zallanix\\zallanix-windows\\zallanix-windows\\src\\TalveTro.App\\ViewModels\\CountriesConnectViewModel.cs");
        }
    }
    /// <summary>
    /// Same as the dashboard city toggle but tagged "Location". Both stamp the active filters
    /// before toggling.
    /// </summary>
    public void MarkRemoveCityFavorites(CityModel city)
    {
        try
        {
            LocationModel loc = new LocationModel();
            city.CopyProperties(loc);
            loc.IsCity = true;
            MarkRemoveFavorites(loc, "Location");
        }
        catch (Exception ex)
        {
            TalveTro.Common.Logging.DiagnosticLog.Warning(ex, "Non-fatal exception suppressed", "MarkRemoveCityFavorites", "C:\\Repository\\git-zallanix\\zallanix-windows\\zallanix-windows\\src\\TalveTro.App\\ViewModels\\CountriesConnectViewModel.cs");
        }
    }

    /// <summary>
    /// The single-argument overload uses the "Recent" source, which skips filter stamping, so the
    /// entry keeps the flags it already carries.
    /// </summary>
    public void MarkRemoveFavorites(LocationModel location)
    {
        MarkRemoveFavorites(location, "Recent");
    }
    /// <summary>
    /// An existing favorite with the same name and IsCity is removed and queued for pending
    /// removal. Otherwise the passed object itself is added as selected. Example: toggling city X
    /// twice adds it, then removes it and leaves it in PendingRemoveFavoriteList.
    /// </summary>
    public void MarkRemoveFavorites(LocationModel location, string source)
    {
        try
        {
            if (Common.lstFavoriteLocation == null)
            {
                Common.lstFavoriteLocation = new List<TalveTro.Entity.Models.LocationModel>();
            }
            // Stamping happens before the lookup. The lookup compares only name and IsCity, so the
            // stamped flags matter only for the recents match further down.
            if (source != "Recent")
            {
                ApplyFilter(location);
            }

            if (Common.lstFavoriteLocation != null && Common.lstFavoriteLocation.Count > 0)
            {
                var fav = Common.lstFavoriteLocation.Where(x => x.Name == location.Name&&x.IsCity==location.IsCity)?.FirstOrDefault();
                if (fav != null)
                {
                    location.FavImgSource = Resources.FavoriteIconUnSelected;
                    location.IsFavorite = false;

                    if (Common.PendingRemoveFavoriteList == null)
                    {
                        Common.PendingRemoveFavoriteList = new List<LocationModel>();
                    }
                    // The queued entry is the stored instance found in the list, not the argument,
                    // so the pending list holds what was actually saved.
                    Common.PendingRemoveFavoriteList.Add(fav);
                    Common.lstFavoriteLocation.Remove(fav);
                }
                else
                {
                    location.FavImgSource = Resources.FavoriteIconSelected;
                    location.IsFavorite = true;
                    // ProtocolSupported is true only when AtomModel.Countries contains the
                    // location's slug. AtomModel.Countries must be non-null at this point.
                    if (AtomModel.Countries.Any(x => x.CountrySlug == location.CountrySlug))
                    {
                        location.ProtocolSupported = true;
                    }
                    else
                    {
                        location.ProtocolSupported = false;
                    }
                    Common.lstFavoriteLocation.Add(location);
                }
            }
            else
            {
                // An empty list cannot hold a match, so the location is added exactly as in the
                // not-found branch.
                location.FavImgSource = Resources.FavoriteIconSelected;
                location.IsFavorite = true;
                if (AtomModel.Countries.Any(x => x.CountrySlug == location.CountrySlug))
                {
                    location.ProtocolSupported = true;
                }
                else
                {
                    location.ProtocolSupported = false;
                }
                Common.lstFavoriteLocation.Add(location);
            }

            // Copies the new state onto the first AtomModel city or country with the same name,
            // chosen by IsCity, so other lists bound to those models show the same icon.
            if (location.IsCity)
            {
                if (AtomModel.Cities.Any(x => x.Name == location.Name))
                {
                    AtomModel.Cities.FirstOrDefault(x => x.Name == location.Name).FavImgSource = location.FavImgSource;
                    AtomModel.Cities.FirstOrDefault(x => x.Name == location.Name).IsFavorite = location.IsFavorite;
                    // Rebuilds the visible city list only when it belongs to the location's
                    // country, using the same latency ordering as BindCity. The search filter is
                    // not reapplied here.
                    if (SelectedCountry != null && SelectedCountry.CountrySlug == location.CountrySlug)
                    {
                        Cities = new BindableCollection<CityModel>(AtomModel.Cities
                            ?.Where(x => x.CountrySlug == location.CountrySlug)?.ToList()?.OrderBy(x => x.Latency == 0).ThenBy(x => x.Latency));
                    }
                }

            }
            else
            {
                if (AtomModel.Countries.Any(x => x.Name == location.Name))
                {
                    AtomModel.Countries.FirstOrDefault(x => x.Name == location.Name).FavImgSource = location.FavImgSource;
                    AtomModel.Countries.FirstOrDefault(x => x.Name == location.Name).IsFavorite = location.IsFavorite;
                }
            }
            // A recent entry matches only on name plus all five AddedWith flags, so the same
            // location saved under a different filter set is left unchanged.
            if (AtomModel.LocationsRecent.Any(x => x.Name == location.Name&&x.AddedWithObfFilter==location.AddedWithObfFilter&&x.AddedWithP2pFilter==location.AddedWithP2pFilter
            &&x.AddedWithQRFilter==location.AddedWithQRFilter&&x.AddedWithTorFilter==location.AddedWithTorFilter&&x.AddedWithVirtualFilter==location.AddedWithVirtualFilter))
            {
                AtomModel.LocationsRecent.FirstOrDefault(x => x.Name == location.Name && x.AddedWithObfFilter == location.AddedWithObfFilter && x.AddedWithP2pFilter == location.AddedWithP2pFilter
            && x.AddedWithQRFilter == location.AddedWithQRFilter && x.AddedWithTorFilter == location.AddedWithTorFilter && x.AddedWithVirtualFilter == location.AddedWithVirtualFilter).FavImgSource = location.FavImgSource;

                AtomModel.LocationsRecent.FirstOrDefault(x => x.Name == location.Name && x.AddedWithObfFilter == location.AddedWithObfFilter && x.AddedWithP2pFilter == location.AddedWithP2pFilter
            && x.AddedWithQRFilter == location.AddedWithQRFilter && x.AddedWithTorFilter == location.AddedWithTorFilter && x.AddedWithVirtualFilter == location.AddedWithVirtualFilter).IsFavorite = location.IsFavorite;
            }

            // In the all-servers global list, filters are kept and the recents collection is not
            // rebuilt. The cache is cleared and favorite flags resynced before the favorites
            // collection is rebuilt, then favorites are saved and the method returns early.
            if (IsAllServers && ShowGlobalLocationsList)
            {
                InvalidateGlobalListCache();
                SyncGlobalLocationFavoriteState();
                FavoriteLocationRecent = new BindableCollection<LocationModel>(Common.lstFavoriteLocation);
                EnrichLocationModels(FavoriteLocationRecent);
                FavoritesCount = FavoriteLocationRecent.Count.ToString();
                if (ShowFavorites)
                {
                    RefreshFavoritesTab();
                }

                ProcessFastestLocation();
                Common.SaveFavorites();
                return;
            }

            // Outside the global list, filters are reset and both the favorites and recents
            // collections are rebuilt from Common. FavoritesCount holds the count as a string.
            ResetFilters(false);
            FavoriteLocationRecent = new BindableCollection<LocationModel>(Common.lstFavoriteLocation);
            EnrichLocationModels(FavoriteLocationRecent);
            FavoritesCount = FavoriteLocationRecent.Count.ToString();
            LocationsRecent = new BindableCollection<LocationModel>(Common.GetRecentLocationsForLocationsTab());
            EnrichLocationModels(LocationsRecent);
            if (ShowFavorites)
            {
                RefreshFavoritesTab();
            }

            if (ShowCities)
            {
                // In the city view with no selected country slug, the country search runs again.
                if (SelectedCountry == null || string.IsNullOrEmpty(SelectedCountry.CountrySlug))
                {
                    SearchCountry();
                }
            }
            // Both paths recompute the fastest location and save favorites only after the
            // collections have changed.
            ProcessFastestLocation();
            Common.SaveFavorites();
        }
        catch (Exception ex)
        {
            TalveTro.Common.Logging.DiagnosticLog.Warning(ex, "Non-fatal exception suppressed", "MarkRemoveFavorites", "C:\\Repository\\git-zallanix\\zallanix-windows\\zallanix-windows\\src\\TalveTro.App\\ViewModels\\CountriesConnectViewModel.cs");
        }
    }

   
    /// <summary>
    /// Acts only when filters are active: the five flags are cleared, then set from
    /// AtomModel.locationFilters. With no active filters the location keeps whatever flags it had.
    /// Filter values outside the five checked ones set nothing.
    /// </summary>
    private void ApplyFilter(LocationModel location)
    {
       if(AtomModel.locationFilters!=null && AtomModel.locationFilters.Count > 0)
        {
            location.AddedWithObfFilter = null;
            location.AddedWithP2pFilter = null;
            location.AddedWithQRFilter = null;
            location.AddedWithTorFilter = null;
            location.AddedWithVirtualFilter = null;

            foreach (var item in AtomModel.locationFilters)
            {
                if (item == LocationFilter.Obfuscated)
                {
                    location.AddedWithObfFilter = true;
                }
                else if (item == LocationFilter.P2P)
                {
                    location.AddedWithP2pFilter = true;
                }
                else if (item == LocationFilter.QR)
                {
                    location.AddedWithQRFilter = true;
                }
                else if(item == LocationFilter.Tor)
                {
                    location.AddedWithTorFilter = true;
                }
                else if(item == LocationFilter.Virtual)
                {
                    location.AddedWithVirtualFilter = true;
                }
            }
            // After these two lines the property refers to the list held in
            // AtomModel.locationFilters itself, so later changes to that list are visible through
            // it.
            location.ActiveFiltersWhenAdded = new List<LocationFilter>();
            location.ActiveFiltersWhenAdded = AtomModel.locationFilters;
        }
    }

    /// <summary>
    /// Unlike the location overload, this one always clears the five flags first. A country stamped
    /// while no filter is active therefore ends with all five flags null.
    /// </summary>
    private void ApplyFilter(CountryModel country)
    {
        country.AddedWithObfFilter = null;
        country.AddedWithP2pFilter = null;
        country.AddedWithQRFilter = null;
        country.AddedWithTorFilter = null;
        country.AddedWithVirtualFilter = null;
        if (AtomModel.locationFilters != null && AtomModel.locationFilters.Count > 0)
        {
            foreach (var item in AtomModel.locationFilters)
            {
                if (item == LocationFilter.Obfuscated)
                {
                    country.AddedWithObfFilter = true;
                }
                else if (item == LocationFilter.P2P)
                {
                    country.AddedWithP2pFilter = true;
                }
                else if (item == LocationFilter.QR)
                {
                    country.AddedWithQRFilter = true;
                }
                else if (item == LocationFilter.Tor)
                {
                    country.AddedWithTorFilter = true;
                }
                else if (item == LocationFilter.Virtual)
                {
                    country.AddedWithVirtualFilter = true;
                }
            }

        }
    }



   
}
