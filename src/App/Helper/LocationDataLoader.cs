/*
 * Loads the country and city lists for the active protocol into AtomModel and shares one load task
 * among all callers, so concurrent requests for the same protocol join a single fetch.
 * EnsureLocationsLoadedAsync keeps that task together with the protocol key it was started for.
 * The load uses the on-disk cache when offline, otherwise fetches from the SDK, falls back to
 * persisted copies, then saves the result and warms SDK caches in the background.
 * GetFastestLocationAsync memoizes one task per protocol key in the same way. Invalidate and
 * NotifyProtocolChanged clear these tasks, and LocationOfflineCache reads and writes the JSON
 * file.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using TalveTro.Entity.Models;
using TalveTro.Common.Logging;
using TalveTro.Service;
using TalveTro.Service.Contracts;
using TalveTro.Service.Helper;
using TalveTro.App.Properties;

namespace TalveTro.App.Helper
{
    /// <summary>
    /// Shared location load for connect dialog and remote servers (single fetch per protocol).
    /// </summary>
    public static class LocationDataLoader
    {
        /// <summary>
        /// Guards the task and key fields so that the check-then-start steps in
        /// EnsureLocationsLoadedAsync and GetFastestLocationAsync happen as one unit.
        /// </summary>
        private static readonly object Sync = new object();
        /// <summary>
        /// The shared load task, paired with the protocol key in _loadedProtocolKey that it was
        /// started for; a task is never reused for a different key.
        /// </summary>
        private static Task _ensureLoadedTask;
        private static string _loadedProtocolKey;
        /// <summary>
        /// Memoized fastest-location task and the key it belongs to, compared case-insensitively.
        /// </summary>
        private static Task<LocationModel> _fastestLocationTask;
        private static string _fastestProtocolKey;
        /// <summary>
        /// Callers set this flag through MarkViewStateMerged; Invalidate and NotifyProtocolChanged
        /// reset it to false.
        /// </summary>
        private static bool _viewStateMerged;

        public static bool IsViewStateMerged => _viewStateMerged;

        public static void MarkViewStateMerged()
        {
            _viewStateMerged = true;
        }

        public static bool IsLocationsReady
        {
            get
            {
                lock (Sync)
                {
                    // All five conditions must hold. If the protocol switches from "automatic" to
                    // a manual slug, the key mismatch alone makes this false. A faulted load task
                    // also makes it false, so the next call retries.
                    return Common.HasCountriesLoaded
                           && HasLocationData()
                           && string.Equals(_loadedProtocolKey, ResolveProtocolKey(), StringComparison.OrdinalIgnoreCase)
                           && _ensureLoadedTask != null
                           && _ensureLoadedTask.Status == TaskStatus.RanToCompletion;
                }
            }
        }

        public static void NotifyProtocolChanged()
        {
            // Invalidate drops the cached tasks. Clearing HasCountriesLoaded keeps
            // IsLocationsReady false until a new load completes, even though AtomModel still holds
            // the old lists.
            Invalidate();
            _viewStateMerged = false;
            Common.HasCountriesLoaded = false;
            Common.ReloadLocations = true;
            AtomService.InvalidateSdkLocationCache();
        }

        public static Task EnsureLocationsLoadedAsync(IAtomService atomService, bool force = false)
        {
            if (atomService == null)
                throw new ArgumentNullException(nameof(atomService));

            // Fast path taken outside the lock. IsLocationsReady takes Sync itself.
            if (!force && IsLocationsReady)
                return Task.CompletedTask;

            var protocolKey = ResolveProtocolKey();

            lock (Sync)
            {
                // Checked again under the lock because another caller may have finished or started
                // a load in between. C# locks are reentrant, so IsLocationsReady locking Sync
                // again here does not deadlock.
                if (!force && IsLocationsReady)
                    return Task.CompletedTask;

                // A running load for the same key is joined. A running load for another key is not
                // joined; the field is pointed at a new load instead.
                if (!force && _ensureLoadedTask != null && !_ensureLoadedTask.IsCompleted
                    && string.Equals(_loadedProtocolKey, protocolKey, StringComparison.OrdinalIgnoreCase))
                {
                    return _ensureLoadedTask;
                }

                // With force true, a new load always starts, even while one is running.
                _loadedProtocolKey = protocolKey;
                _ensureLoadedTask = LoadLocationsInternalAsync(atomService);
                return _ensureLoadedTask;
            }
        }

        public static Task<LocationModel> GetFastestLocationAsync(IAtomService atomService, string protocolSlug)
        {
            if (atomService == null)
                throw new ArgumentNullException(nameof(atomService));

            // An empty or blank slug is cached under "automatic", but the raw protocolSlug is
            // still what goes to the SDK.
            var key = string.IsNullOrWhiteSpace(protocolSlug) ? "automatic" : protocolSlug;

            lock (Sync)
            {
                // A running or successfully completed task for the same key is returned. A faulted
                // or cancelled one falls through and is replaced, so failures are retried on the
                // next call.
                if (_fastestLocationTask != null
                    && string.Equals(_fastestProtocolKey, key, StringComparison.OrdinalIgnoreCase)
                    && !_fastestLocationTask.IsCompleted)
                {
                    return _fastestLocationTask;
                }

                if (_fastestLocationTask != null
                    && string.Equals(_fastestProtocolKey, key, StringComparison.OrdinalIgnoreCase)
                    && _fastestLocationTask.Status == TaskStatus.RanToCompletion)
                {
                    return _fastestLocationTask;
                }

                _fastestProtocolKey = key;
                _fastestLocationTask = atomService.GetFastestLocationByProtocol(protocolSlug);
                return _fastestLocationTask;
            }
        }

        /// <summary>
        /// Clears only the cached tasks, keys and merge flag. AtomModel lists and Common flags are
        /// left as they are.
        /// </summary>
        public static void Invalidate()
        {
            lock (Sync)
            {
                _ensureLoadedTask = null;
                _loadedProtocolKey = null;
                _fastestLocationTask = null;
                _fastestProtocolKey = null;
                _viewStateMerged = false;
            }
        }

        public static void InvalidateFastestLocation()
        {
            lock (Sync)
            {
                _fastestLocationTask = null;
                _fastestProtocolKey = null;
            }
        }

        private static async Task LoadLocationsInternalAsync(IAtomService atomService)
        {
            // Empty string when the protocol is automatic.
            var protocolName = ResolveProtocolNameForSdk();
            var hasNetwork = Utilities.IsNetworkInterfaceAvailable();

            // Offline with a usable disk cache: the load uses it and returns early, and nothing is
            // saved back.
            if (!hasNetwork && LocationOfflineCache.TryLoad())
            {
                Common.HasCountriesLoaded = true;
                // Not awaited. Since the network was unavailable a moment ago, the warm-up
                // normally returns at its own network check.
                _ = WarmAtomConnectCacheAsync(atomService);
                return;
            }

            List<CityModel> cities;
            List<CountryModel> countries;

            if (!hasNetwork)
            {
                // Offline without a disk cache: synchronous protocol-filtered calls. If the
                // filtered country list comes back empty, the unfiltered GetCountries is used
                // instead.
                countries = atomService.GetAtomCountriesByProtocolSync(protocolName);
                if (countries == null || !countries.Any())
                    countries = await atomService.GetCountries().ConfigureAwait(false);

                cities = atomService.GetCitiesByProtocolSync(protocolName);
            }
            else
            {
                // Both requests start before any await so they run at the same time. If either
                // throws, WhenAll throws, the load task faults and HasCountriesLoaded stays unset.
                var citiesTask = atomService.GetCitiesByProtocol(protocolName);
                var countriesTask = atomService.GetCountriesWithPingByProtocol(protocolName);

                await Task.WhenAll(citiesTask, countriesTask).ConfigureAwait(false);

                // Both tasks are already complete here; these awaits only read their results.
                cities = await citiesTask.ConfigureAwait(false);
                countries = await countriesTask.ConfigureAwait(false);
            }

            // Only non-empty results overwrite AtomModel, so an empty response keeps the previous
            // lists.
            if (cities != null && cities.Any())
                AtomModel.Cities = cities;

            if (countries != null && countries.Any())
                AtomModel.Countries = countries;

            if (!HasLocationData())
                TryLoadFromPersistedFallback();

            // Both lists must be non-empty. The settings fallback restores countries only, so with
            // no cities HasCountriesLoaded stays false and nothing is saved.
            if (HasLocationData())
            {
                Common.HasCountriesLoaded = true;
                LocationOfflineCache.Save();
                PersistCountriesToUserSettings();
            }

            _ = WarmAtomConnectCacheAsync(atomService);
        }

        /// <summary>
        /// The disk cache is tried first because it restores both lists. Otherwise only countries
        /// are read from the AllCountries setting JSON.
        /// </summary>
        private static void TryLoadFromPersistedFallback()
        {
            if (LocationOfflineCache.TryLoad())
                return;

            try
            {
                var countriesJson = Settings.Default.AllCountries;
                if (string.IsNullOrWhiteSpace(countriesJson))
                    return;

                var countries = JsonConvert.DeserializeObject<List<CountryModel>>(countriesJson);
                if (countries == null || !countries.Any())
                    return;

                AtomModel.Countries = countries;
            }
            catch (Exception ex)
            {
                DiagnosticLog.Warning(ex, "Non-fatal exception suppressed");
            }
        }

        private static void PersistCountriesToUserSettings()
        {
            try
            {
                // An empty list is not written, so the last good copy in settings is kept.
                if (AtomModel.Countries == null || !AtomModel.Countries.Any())
                    return;

                Settings.Default.AllCountries = JsonConvert.SerializeObject(AtomModel.Countries);
                Settings.Default.Save();
            }
            catch (Exception ex)
            {
                DiagnosticLog.Warning(ex, "Non-fatal exception suppressed");
            }
        }

        /// <summary>
        /// Warms SDK network-interface caches used by <c>AtomConnect()</c>.
        /// </summary>
        private static async Task WarmAtomConnectCacheAsync(IAtomService atomService)
        {
            // Checked again here because this method also runs from the offline path.
            if (!Utilities.IsNetworkInterfaceAvailable())
                return;

            try
            {
                var countriesTask = atomService.GetAtomCountries();
                // Passes an empty protocol name, the same value the loader uses for automatic.
                var citiesTask = atomService.GetAtomCitiesByProtocol(string.Empty);
                var protocolsTask = atomService.GetAtomProtocols();

                // The results are discarded; the calls are made only for their caching side
                // effect, and any failure is logged.
                await Task.WhenAll(countriesTask, citiesTask, protocolsTask).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                DiagnosticLog.Warning(ex, "Non-fatal exception suppressed");
            }
        }

        private static bool HasLocationData()
        {
            return AtomModel.Countries != null && AtomModel.Countries.Any()
                   && AtomModel.Cities != null && AtomModel.Cities.Any();
        }

        private static string ResolveProtocolKey()
        {
            // Precedence is the current protoselection, then the saved slug when protocol is
            // manual, else "automatic".
            if (!string.IsNullOrWhiteSpace(AtomModel.protoselection))
                return AtomModel.protoselection;

            // The comparison with false means a null UserSettings or a null flag is treated as
            // automatic.
            if (Common.UserSettings?.IsAutomaticProtocol == false)
            {
                if (!string.IsNullOrWhiteSpace(Common.UserSettings?.SelectedProtocol?.ProtocolSlug))
                    return Common.UserSettings.SelectedProtocol.ProtocolSlug;
            }

            return "automatic";
        }

        private static string ResolveProtocolNameForSdk()
        {
            var slug = ResolveProtocolKey();
            // The comparison ignores case, so "Automatic" also maps to an empty name.
            if (slug.Equals("automatic", StringComparison.OrdinalIgnoreCase))
                return string.Empty;

            // A manual protocol is passed to the SDK by display name when one exists, otherwise by
            // slug. The saved protocol's name is used only when the key is that protocol's slug.
            if (Common.UserSettings?.IsAutomaticProtocol == false
                && string.Equals(slug, Common.UserSettings.SelectedProtocol?.ProtocolSlug, StringComparison.OrdinalIgnoreCase))
            {
                if (!string.IsNullOrWhiteSpace(Common.UserSettings?.SelectedProtocol?.Name))
                    return Common.UserSettings.SelectedProtocol.Name;
            }

            return slug;
        }
    }

    /// <summary>
    /// Stores both lists together as one JSON file under App.SettingsDirectory.
    /// </summary>
    internal static class LocationOfflineCache
    {
        private const string CacheFileName = "locations_cache.json";

        private static string CacheFilePath => System.IO.Path.Combine(App.SettingsDirectory, CacheFileName);

        public static bool TryLoad()
        {
            try
            {
                if (!System.IO.File.Exists(CacheFilePath))
                    return false;

                var json = System.IO.File.ReadAllText(CacheFilePath);
                var cache = JsonConvert.DeserializeObject<LocationCacheDto>(json);
                // Both lists must be present and non-empty. A partial file returns false and
                // leaves AtomModel unchanged.
                if (cache?.Countries == null || !cache.Countries.Any()
                    || cache.Cities == null || !cache.Cities.Any())
                {
                    return false;
                }

                AtomModel.Countries = cache.Countries;
                AtomModel.Cities = cache.Cities;
                return true;
            }
            catch (Exception ex)
            {
                DiagnosticLog.Warning(ex, "Non-fatal exception suppressed");
                return false;
            }
        }

        public static void Save()
        {
            try
            {
                // Skipped when either list is empty, so an existing complete file is not replaced
                // by partial data.
                if (AtomModel.Countries == null || !AtomModel.Countries.Any()
                    || AtomModel.Cities == null || !AtomModel.Cities.Any())
                {
                    return;
                }

                if (!System.IO.Directory.Exists(App.SettingsDirectory))
                    System.IO.Directory.CreateDirectory(App.SettingsDirectory);

                var dto = new LocationCacheDto
                {
                    Countries = AtomModel.Countries,
                    Cities = AtomModel.Cities
                };

                // Replaces the whole file on each save.
                System.IO.File.WriteAllText(CacheFilePath, JsonConvert.SerializeObject(dto));
            }
            catch (Exception ex)
            {
                DiagnosticLog.Warning(ex, "Non-fatal exception suppressed");
            }
        }

        /// <summary>
        /// Its property names become the JSON keys, so renaming them makes existing cache files
        /// unreadable to TryLoad.
        /// </summary>
        private class LocationCacheDto
        {
            public List<CountryModel> Countries { get; set; }
            public List<CityModel> Cities { get; set; }
        }
    }
}
