/*
 * Loads the location lists when the view appears and binds and dials the account's dedicated IP.
 * OnViewLoaded takes a short path when loaded locations are already available and no reload is
 * pending; otherwise it runs ViewLoaded. ViewLoaded runs one call at a time behind a semaphore and
 * uses a load token so a newer load can take over from an older one. It fetches SDK locations
 * through LocationDataLoader and merges them with favorites and recents on a worker thread. It
 * then binds the result on the dispatcher. The dedicated IP members build a one-item
 * DedicatedModel off the UI thread and connect through _atomService, with the connect path
 * depending on the server type of the first host.
 */
using Caliburn.Micro;
using ConnectionStatus = TalveTro.App.Models.ConnectionStatus;
using TalveTro.App.Helper;
using OnClearPreference = TalveTro.App.Models.OnClearPreference;
using TalveTro.App.Models;
using OnUpdateDedicatedIP = TalveTro.App.Models.OnUpdateDedicatedIP;
using TalveTro.Common.Logging;
using TalveTro.Core.Interfaces;
using TalveTro.Entity.Enums;
using Action = System.Action;
using TalveTro.Entity.Models;
using TalveTro.Entity.Models.DTO;
using TalveTro.Service;
using TalveTro.Service.Contracts;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace TalveTro.App.ViewModels
{
    public partial class CountriesConnectViewModel:ConnectionStatus, IHandle<OnUpdateDedicatedIP>, IHandle<OnClearPreference>, IHandle<TalveTro.App.Models.ShowP2PLocations>
    {
        /// <summary>
        /// Clears stale City/Country/LocationsRecent/DedicatedModel/FastestModel bindings
        /// so the user never sees the previous account's locations while the new SDK
        /// fetch is in flight. Called from <see cref="ViewLoaded"/> when
        /// Common.ReloadLocations is true.
        /// </summary>
        private void ClearReloadSideCollections()
        {
            // FastestModel + ShowFastestServer
            NotifyOfPropertyChange(() => ShowFastestServer);
            FastestModel = new BindableCollection<CityModel>(new List<CityModel>());

            // DedicatedModel + ShowDedicatedIP
            NotifyOfPropertyChange(() => ShowDedicatedIP);
            DedicatedModel = new BindableCollection<DedicatedIPModel>(new List<DedicatedIPModel>());

            // FavoriteLocationRecent + LocationsRecent
            FavoriteLocationRecent = new BindableCollection<LocationModel>(new List<LocationModel>());
            LocationsRecent = new BindableCollection<LocationModel>(new List<LocationModel>());
        }

        /// <summary>
        /// Being async void, nothing awaits this override, so any exception is caught here and
        /// logged as a warning. base.OnViewLoaded sits inside the try, so it is skipped whenever a
        /// loading step throws.
        /// </summary>
        protected override async void OnViewLoaded(object view)
        {
            try {
                // Both conditions must hold to skip the full load: the shared loader reports ready
                // and no reload was requested. An account change, which sets ReloadLocations,
                // always goes through ViewLoaded.
                if (LocationDataLoader.IsLocationsReady && !Common.ReloadLocations)
                {
                    await CompleteViewLoadedShellWhenReadyAsync().ConfigureAwait(true);
                }
                else
                {
                    await ViewLoaded();
                }
                // Raised after either path, so the dedicated and fastest sections re-evaluate
                // their visibility against the collections that were just bound or cleared.
                NotifyOfPropertyChange(() => ShowDedicatedIP);
                NotifyOfPropertyChange(() => ShowFastestServer);
               
                // A non-empty search text is applied again so the new collections show only
                // matching entries.
                if (Filter.Length > 0)
                {
                    SearchCountry();
                }

                base.OnViewLoaded(view);
            } catch (Exception ex) { DiagnosticLog.Warning(ex, "Non-fatal exception suppressed", "OnViewLoaded", @"C:\Repository\git-zallanix\zallanix-windows\zallanix-windows\src\TalveTro.App\ViewModels\CountriesConnectViewModel.cs"); }
        }
        /// <summary>
        /// Runs the full load pipeline: cached rebind, optional reset, SDK fetch, background merge,
        /// then dispatcher bind. Each await boundary is followed by a token check, so a superseded
        /// call returns before it touches any bindings.
        /// </summary>
        public async Task ViewLoaded()
        {
            // Serialize the whole function body behind a per-instance gate so
            // concurrent ViewLoaded() calls can't overlap.
            await _locationsLoadGate.WaitAsync().ConfigureAwait(true);
            // Each call gets a fresh token. IsLocationsLoadCurrent(loadToken) is checked after
            // every await, and a call that no longer holds the current token returns early.
            int loadToken = Interlocked.Increment(ref _locationsLoadToken);
            try
            {
            this.logger.Info("CountriesConnect ViewLoaded - Start Time: " + DateTime.Now.ToString());
            // The spinner is shown only when the global list is visible and empty, so a list that
            // already has items stays on screen during the reload.
            if (ShowGlobalLocationsList && GlobalLocationsCount < 1)
            {
                SetLocationLoading(true);
            }
            // This early return still passes through finally, which releases the gate and may stop
            // the loader.
            if (!NeedsFullLocationReload())
            {
                await CompleteViewLoadedShellWhenReadyAsync().ConfigureAwait(true);
                ScheduleGlobalLocationsPrewarm();
                return;
            }
            // Cached data is bound first so the user sees locations while the fetch below runs.
            if (HasCachedLocationData())
            {
                RebindLocation();
            }
            //Load Countries

            List<CityModel> lstCities = new List<CityModel>();
            List<CountryModel> countryList = new List<CountryModel>();

            // The flag is copied before it is cleared further down, because the fetch condition
            // and the merged-state shortcut both need its original value.
            bool forceLocationReload = Common.ReloadLocations;
            if (Common.ReloadLocations)
            {
                //Clear Location
                this.logger.Info("CountriesConnect ViewLoaded - Inside Common Reload Locations - Start Time: " + DateTime.Now.ToString());
                ClearReloadSideCollections();
                // Only reset the location bindings when no cached data is available
                // as a fallback; otherwise keep the old list until the merged
                // snapshot below swaps in the fresh data.
                if (!HasCachedLocationData())
                {
                    ResetBindableCollection();
                    Countries = new BindableCollection<CountryModel>(countryList);
                    Cities = new BindableCollection<CityModel>(lstCities);
                }
                // Clearing the flag here makes later ViewLoaded calls take the normal path instead
                // of wiping collections again.
                Common.ReloadLocations = false;
            }
            countryList = AtomModel.Countries?.OrderBy(x => x.Name).ToList() ?? new List<CountryModel>();

 
            // The protocol selection is set only once: the manually chosen protocol's name, or the
            // literal "automatic" when automatic protocol is on.
            if (AtomModel.protoselection == null)
            {
                this.logger.Info("CountriesConnect ViewLoaded - Inside protoselection == null - Start Time: " + DateTime.Now.ToString());
                if (!Common.UserSettings.IsAutomaticProtocol)
                {
                    AtomModel.protoselection = Common.UserSettings.SelectedProtocol.Name;
                }
                else
                {
                    AtomModel.protoselection = "automatic";
                }
            }
            // Ensure SDK locations are fetched. An explicit reload invalidates the
            // loader and the global list cache first.
            if (forceLocationReload || !TalveTro.App.Helper.LocationDataLoader.IsLocationsReady)
            {
                this.logger.Info("CountriesConnect ViewLoaded - Before location SDK fetch - Start Time: " + DateTime.Now.ToString());
                if (forceLocationReload)
                {
                    // On a forced reload the loader and the global list cache are invalidated
                    // before fetching, so stale entries cannot be served.
                    TalveTro.App.Helper.LocationDataLoader.Invalidate();
                    InvalidateGlobalListCache();
                }
                // ConfigureAwait(true) resumes on the captured context, which is the UI thread
                // when called from OnViewLoaded.
                await TalveTro.App.Helper.LocationDataLoader
                    .EnsureLocationsLoadedAsync(_atomService, force: forceLocationReload)
                    .ConfigureAwait(true);
                // A newer load may have taken over while the fetch ran.
                if (!IsLocationsLoadCurrent(loadToken))
                {
                    return;
                }
                this.logger.Info("CountriesConnect ViewLoaded - After location SDK fetch - Start Time: " + DateTime.Now.ToString());
            }
            // When the loader has already merged view state and no reload was forced, the merge is
            // skipped and the collections are only rebound from AtomModel.
            if (TalveTro.App.Helper.LocationDataLoader.IsLocationsReady
                && TalveTro.App.Helper.LocationDataLoader.IsViewStateMerged
                && !forceLocationReload)
            {
                await Application.Current.Dispatcher.InvokeAsync(RebindLocationCollectionsFromAtomModel).Task.ConfigureAwait(true);
                await CompleteViewLoadedShellWhenReadyAsync().ConfigureAwait(true);
                ScheduleGlobalLocationsPrewarm();
                return;
            }

            // ToList copies each source, so the worker-thread merge never enumerates a collection
            // that the UI thread may be replacing. A null source stays null.
            List<CountryModel> pingCountries = AtomModel.Countries?.ToList();
            List<CityModel> citiesSnapshot = AtomModel.Cities?.ToList();
            List<LocationModel> recentSnapshot = AtomModel.LocationsRecent?.ToList();
            List<LocationModel> recentCacheSnapshot = AtomModel.LocationsRecentCache?.ToList();
            List<LocationModel> favoritesSnapshot = Common.lstFavoriteLocation?.ToList();

            // Merge ping + favorites off the UI thread, then bind in one hop.
            this.logger.Info("CountriesConnect ViewLoaded - Merging location view data - Start Time: " + DateTime.Now.ToString());
            var mergeResult = await Task.Run(() => LocationViewMergeHelper.Build(
                pingCountries,
                citiesSnapshot,
                recentSnapshot,
                recentCacheSnapshot,
                favoritesSnapshot)).ConfigureAwait(true);
            if (!IsLocationsLoadCurrent(loadToken))
            {
                return;
            }

            // The token is checked again inside the dispatcher callback, because another load can
            // start between queueing this callback and running it.
            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                if (!IsLocationsLoadCurrent(loadToken))
                {
                    return;
                }

                ApplyLocationMergeResult(mergeResult);
                // Marking the view state as merged lets the next ViewLoaded take the cheaper
                // rebind branch above.
                TalveTro.App.Helper.LocationDataLoader.MarkViewStateMerged();
                RestoredLastSortingOrder();
            });

            if (!IsLocationsLoadCurrent(loadToken))
            {
                return;
            }

            await CompleteViewLoadedShellWhenReadyAsync().ConfigureAwait(true);
            ScheduleGlobalLocationsPrewarm();
            }
            catch (Exception ex) { logger?.Error(ex, "CountriesConnect ViewLoaded failed"); }
            finally
            {
                // The loader indicator is stopped only by the current load and only when no
                // global-locations load is pending. The gate is released on every exit, including
                // early returns and exceptions.
                if (IsLocationsLoadCurrent(loadToken) && _globalLocationsLoadTcs == null)
                {
                    StopLocationsLoader();
                }
                _locationsLoadGate.Release();
            }
        }
     

        /// <summary>
        /// Each collection is replaced only when its source exists. Countries also must be
        /// non-empty, so an empty model never blanks a populated list. Countries are ordered by
        /// Rank, so ranks 3, 1, 2 bind as 1, 2, 3. Recents come from
        /// Common.GetRecentLocationsForLocationsTab; AtomModel.LocationsRecent is only checked for
        /// null.
        /// </summary>
        private void RebindLocationCollectionsFromAtomModel()
        {
            if (AtomModel.Countries != null && AtomModel.Countries.Any())
            {
                Countries = new BindableCollection<CountryModel>(
                AtomModel.Countries.OrderBy(y => y.Rank));
            }

            if (AtomModel.Cities != null)
            {
                Cities = new BindableCollection<CityModel>(AtomModel.Cities);
            }

            if (AtomModel.LocationsRecent != null)
            {
                LocationsRecent = new BindableCollection<LocationModel>(Common.GetRecentLocationsForLocationsTab());
                EnrichLocationModels(LocationsRecent);
            }

            if (Common.lstFavoriteLocation != null)
            {
                FavoriteLocationRecent = new BindableCollection<LocationModel>(Common.lstFavoriteLocation);
                EnrichLocationModels(FavoriteLocationRecent);
            }
        }

        /// <summary>
        /// Writes the merged lists back into AtomModel, then rebinds the view collections from
        /// them. A null result changes nothing and leaves HasCountriesLoaded untouched. The same
        /// recent list is stored as both LocationsRecent and LocationsRecentCache.
        /// </summary>
        private void ApplyLocationMergeResult(LocationViewMergeResult mergeResult)
        {
            if (mergeResult == null)
            {
                return;
            }

            AtomModel.Countries = mergeResult.Countries;
            AtomModel.Cities = mergeResult.Cities;
            AtomModel.LocationsRecent = mergeResult.LocationsRecent;
            AtomModel.LocationsRecentCache = mergeResult.LocationsRecent;

            LocationsRecent = new BindableCollection<LocationModel>(Common.GetRecentLocationsForLocationsTab());
            EnrichLocationModels(LocationsRecent);
            if (Common.lstFavoriteLocation != null)
            {
                FavoriteLocationRecent = new BindableCollection<LocationModel>(Common.lstFavoriteLocation);
                EnrichLocationModels(FavoriteLocationRecent);
                // ToList forces the Select to run, setting ShowPing on every favorite. The
                // resulting list itself is discarded.
                _ = FavoriteLocationRecent
                    .Select(c => { c.ShowPing = IsShowPingValues; return c; })
                    .ToList();
            }
            Countries = new BindableCollection<CountryModel>(
                mergeResult.Countries.OrderBy(y => y.Rank));
            Cities = new BindableCollection<CityModel>(mergeResult.Cities);

            Common.HasCountriesLoaded = true;
        }

        public bool IsLoading
        {
            get { return _isLoading; }
            // The setter raises notifications even when the value is unchanged. The empty-state
            // and heading properties are notified too because they depend on the loading flag.
            set
            {
                _isLoading = value;
                NotifyOfPropertyChange(() => IsLoading);
                NotifyOfPropertyChange(() => ShowLocationEmptyState);
                NotifyOfPropertyChange(() => GlobalLocationsHeading);
            }
        }

        #region Dedicated IP

        public string DedicatedIP
        {
            // Null propagation returns null when the profile, its body or the dedicated IP detail
            // is missing.
            get { return AtomModel.Profile?.body?.DedicatedIpDetail?.ip; }
        }

        public string DedicatedFlag
        {
            get {
                return Common.DedicatedFlag;
            }
        }

        /// <summary>
        /// A Linux host with WireGuard or automatic protocol connects at once. A Linux host with
        /// any other protocol reaches the else branch, which makes the same connect call. A
        /// non-Linux host first has every host protocol set to OpenVpn. Settings are saved after
        /// each connect.
        /// </summary>
        private async Task DialDedicatedIP()
        {
            string selectedProtocol = Common.UserSettings.SelectedProtocol.ProtocolSlug;
            var hosts = AtomModel.Profile.body.DedicatedIpDetail.hosts;
           // The check uses only the first host and an exact, case-sensitive "linux" match. Null
           // or empty hosts give null, and null == true is false, so IsLinux is false.
           bool IsLinux = hosts?.FirstOrDefault()?.server_type.Equals("linux") == true;

            if (IsLinux)
            {
                // The protocol slug is lowered, so "WireGuard" and "wireguard" both match.
                if(Common.UserSettings.SelectedProtocol.ProtocolSlug.ToLower() == "wireguard" || Common.UserSettings.IsAutomaticProtocol == true)
                {
                    await _atomService.ConnectDedicatedIP(AtomModel.Profile.body.DedicatedIpDetail?.hosts, selectedProtocol);
                    Common.SaveSettings(true);
                    return;
                }
            }
                
            if(!IsLinux)
            {
                // change protocol to OpenVpn for non-linux hosts
                for (int i = 0; i < AtomModel.Profile.body.DedicatedIpDetail.hosts?.Count; i++)
                {
                    Common.DedicatedIpDetail.hosts[i].protocol = TalveTro.Entity.Enums.ProtocolType.OpenVpn.ToString();
                }

                await _atomService.ConnectDedicatedIP(AtomModel.Profile.body.DedicatedIpDetail.hosts, selectedProtocol);
            }
            else
            {
                await _atomService.ConnectDedicatedIP(AtomModel.Profile.body.DedicatedIpDetail.hosts, selectedProtocol);
            }
            Common.SaveSettings(true);
        }

        /// <summary>
        /// Returns the connected flag from the service response body for the given IP.
        /// </summary>
        private async Task<bool> CheckDedicatedIpInUse(string dedicatedIp)
        {
            var result = await _dialerToServerService.GetDedicatedIPConnectionDetail(dedicatedIp);

            return result.body.connected;
        }


        /// <summary>
        /// Builds the model on a worker thread and assigns DedicatedModel through
        /// Dispatcher.BeginInvoke, because the bound collection is replaced on the UI thread. If
        /// the detail, its IP or its hosts are missing, DedicatedModel keeps its current value.
        /// Host is the dns of the first host whose protocol matches AtomModel.SelectedProtocol
        /// ignoring case, or null when none matches.
        /// </summary>
        private void BindDedicatedIp()
        {

     
            try
            {
                _ = Task.Run(() =>
                {


                    var dedicatedIpModels = new List<DedicatedIPModel>();

                    DedicatedIPModel dedicatedIpModel = new DedicatedIPModel();
                    if (AtomModel.Profile?.body?.DedicatedIpDetail != null && AtomModel.Profile.body.DedicatedIpDetail.ip !=null && AtomModel.Profile.body.DedicatedIpDetail.hosts !=null) {
                        dedicatedIpModel = new DedicatedIPModel()
                        {
                            Host = AtomModel.Profile.body.DedicatedIpDetail.hosts.Where(hostEntry => hostEntry.protocol?.ToLower() == AtomModel.SelectedProtocol?.ToLower()).FirstOrDefault()?.dns,
                            IP = AtomModel.Profile.body.DedicatedIpDetail.ip,
                            CountrySlug = AtomModel.Profile.body.DedicatedIpDetail.iso,
                            ShowPing = IsShowPingValues
                        };

                        dedicatedIpModels.Add(dedicatedIpModel);

                        // Common.DedicatedIp is set on the worker thread before the UI assignment
                        // is queued.
                        Common.DedicatedIp = dedicatedIpModel;
                        Application.Current.Dispatcher.BeginInvoke(new Action(() => DedicatedModel = new BindableCollection<DedicatedIPModel>(dedicatedIpModels)));
                    }
                    

                });
            }
            catch (Exception ex) { DiagnosticLog.Warning(ex, "Non-fatal exception suppressed", "BindDedicatedIp", @"C:\Repository\git-zallanix\zallanix-windows\zallanix-windows\src\TalveTro.App\ViewModels\CountriesConnectViewModel.cs"); }

        }

        #endregion
    }
}
