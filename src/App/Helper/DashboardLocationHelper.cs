/*
 * Keeps the dashboard's selected location in static AtomModel fields: its label, flag, country
 * slug and city name. It resolves countries from names, slugs, ISO codes, "code - city" labels or
 * city names, and builds the dashboard label. Every public Set and Sync entry point turns its
 * input into a CountryModel plus label and funnels into SetLabel. SetLabel writes AtomModel first,
 * can repaint the Country Connect checkmarks, and then updates QuickConnectViewModel on the UI
 * thread. Callers should know that resolution also writes FastestCityName onto the shared
 * CountryModel instances in AtomModel.Countries.
 */
using System;
using System.Linq;
using TalveTro.App.Models;
using TalveTro.Common.Logging;
using TalveTro.Entity.Models;

namespace TalveTro.App.Helper;

/// <summary>
/// Single source of truth for the dashboard "Fastest location" label.
/// </summary>
public static class DashboardLocationHelper
{
    /// <summary>
    /// Set by ArmDashboardSelectionCheckmarks and cleared by ClearDashboardSelectionCheckmarks;
    /// while true, the dashboard Popular checkmark shows even when disconnected.
    /// </summary>
    private static bool _dashboardSelectionCheckmarksArmed;

    /// <summary>
    /// Quick connect Popular row checkmark: while connected/connecting, or after selection is armed.
    /// </summary>
    public static bool ShouldShowDashboardPopularSelectionCheckmark
    {
        get
        {
            return AtomModel.IsConnected
                   || AtomModel.IsConnecting
                   || _dashboardSelectionCheckmarksArmed;
        }
    }

    /// <summary>
    /// Locations screen checkmarks: only connected / connecting — not a leftover
    /// dashboard selection row from before a disconnect.
    /// </summary>
    public static bool ShouldShowLocationsScreenSelectionCheckmark
    {
        get
        {
            return AtomModel.IsConnected || AtomModel.IsConnecting;
        }
    }

    /// <summary>
    /// Alias of the Popular-row rule, so it includes the armed flag. IsCitySelected and
    /// IsCountrySelected use the stricter Locations screen rule instead.
    /// </summary>
    public static bool ShouldShowLocationSelectionCheckmark
    {
        get { return ShouldShowDashboardPopularSelectionCheckmark; }
    }

    public static void ArmDashboardSelectionCheckmarks()
    {
        _dashboardSelectionCheckmarksArmed = true;
    }

    public static void ClearDashboardSelectionCheckmarks()
    {
        _dashboardSelectionCheckmarksArmed = false;
    }

    /// <summary>Resolves a country by display name, slug, or ISO code from AtomModel.Countries.</summary>
    public static CountryModel ResolveCountry(string countryNameOrSlug)
    {
        // Countries are checked in list order, and each one is tested on name, slug and ISO code,
        // so a name match on an earlier country beats a slug match on a later one.
        if (string.IsNullOrWhiteSpace(countryNameOrSlug) || AtomModel.Countries == null)
            return null;

        return AtomModel.Countries.FirstOrDefault(c =>
            string.Equals(c.Name, countryNameOrSlug, StringComparison.OrdinalIgnoreCase)
            || string.Equals(c.CountrySlug, countryNameOrSlug, StringComparison.OrdinalIgnoreCase)
            || string.Equals(c.ISOCode, countryNameOrSlug, StringComparison.OrdinalIgnoreCase));
    }

    public static CountryModel GetCountryBySlug(string countrySlug)
    {
        if (string.IsNullOrWhiteSpace(countrySlug) || AtomModel.Countries == null)
            return null;

        return AtomModel.Countries.FirstOrDefault(c =>
            string.Equals(c.CountrySlug, countrySlug, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Select a country (optionally with a specific city name, e.g. from favourites).</summary>
    public static void SetFromCountry(
        CountryModel country,
        string cityName = null,
        bool updatePopularHighlight = true,
        bool syncLocationsUi = true)
    {
        if (country == null)
            return;

        // The instance with the same slug in AtomModel.Countries is preferred, so FastestCityName
        // is set on the shared list object. The argument itself is used only when no slug matches.
        var resolved = GetCountryBySlug(country.CountrySlug) ?? country;

        // FastestCityName is always overwritten: a blank cityName clears a city left over from an
        // earlier selection, which gives a country-level label.
        if (!string.IsNullOrWhiteSpace(cityName))
            resolved.FastestCityName = cityName;
        else
            resolved.FastestCityName = null;

        // With a city, ResolveDashboardLabel builds the label, e.g. ISO code "FI" with only one
        // listed city gives "FI-Helsinki". Without a city, the country's own
        // DashboardLocationLabel is used.
        var label = !string.IsNullOrWhiteSpace(resolved.FastestCityName)
            ? ResolveDashboardLabel(resolved, resolved.FastestCityName)
            : resolved.DashboardLocationLabel;

        SetLabel(label, resolved, updatePopularHighlight: updatePopularHighlight, syncLocationsUi: syncLocationsUi);
    }

    /// <summary>Select a specific city.</summary>
    public static void SetFromCity(
        CityModel city,
        bool updatePopularHighlight = true,
        bool syncLocationsUi = true)
    {
        if (city == null)
            return;

        // Known country: take the country path, where SetLabel records the slug and city from the
        // FastestCityName set just before.
        var country = GetCountryBySlug(city.CountrySlug);
        if (country != null)
        {
            country.FastestCityName = city.Name;
            SetLabel(
                ResolveDashboardLabel(country, city.Name),
                country,
                updatePopularHighlight: updatePopularHighlight,
                syncLocationsUi: syncLocationsUi);
            return;
        }

        // Unknown country: the selection is recorded here directly, because SetLabel writes slug
        // and city only when it has a country.
        AtomModel.DashboardSelectedCountrySlug = city.CountrySlug ?? string.Empty;
        AtomModel.DashboardSelectedCityName = city.Name ?? string.Empty;
        if (syncLocationsUi)
            SyncSelectionUi();

        // SetLabel may still recover a country by parsing GlobalLocationLabel. syncLocationsUi is
        // false here because SyncSelectionUi has already run above when it was asked for.
        SetLabel(
            city.GlobalLocationLabel,
            null,
            flag: city.Flag,
            updatePopularHighlight,
            syncLocationsUi: false);
    }

    /// <summary>Select from a recent quick-access row (city-level or country-level).</summary>
    public static void SetFromRecentLocation(
        LocationModel recent,
        bool updatePopularHighlight = true,
        bool syncLocationsUi = false)
    {
        if (recent == null)
            return;

        Common.NormalizeRecentLocationMetadata(recent);

        if (recent.IsCity)
        {
            // Use the attached CityModel if there is one; otherwise find a city in
            // AtomModel.Cities whose name and country slug both match, ignoring case.
            var city = recent.City
                       ?? AtomModel.Cities?.FirstOrDefault(c =>
                           string.Equals(c.Name, recent.Name, StringComparison.OrdinalIgnoreCase) &&
                           string.Equals(c.CountrySlug, recent.CountrySlug, StringComparison.OrdinalIgnoreCase));

            if (city != null)
            {
                SetFromCity(city, updatePopularHighlight, syncLocationsUi: syncLocationsUi);
                return;
            }

            // The city is not listed, so fall back to its country and keep recent.Name as the
            // city, so the label still shows the city part.
            var inferredCountry = GetCountryBySlug(recent.CountrySlug)
                                  ?? ResolveCountry(recent.CountrySlug);
            if (inferredCountry != null)
            {
                SetFromCountry(
                    inferredCountry,
                    recent.Name,
                    updatePopularHighlight,
                    syncLocationsUi: syncLocationsUi);
                return;
            }
        }

        // Country-level rows end here, and so do city rows whose country was not found.
        // ResolveCountry(recent.Name) lets a display name stand in for a missing slug; if nothing
        // matches, nothing changes.
        var country = GetCountryBySlug(recent.CountrySlug)
                      ?? ResolveCountry(recent.Name);
        if (country != null)
        {
            SetFromCountry(
                country,
                null,
                updatePopularHighlight,
                syncLocationsUi: syncLocationsUi);
        }
    }

    /// <summary>Sync after a successful Atom connect (manual or resume).</summary>
    public static void SyncFromAtomLocation(
        LocationModel location,
        bool updatePopularHighlight = false,
        bool syncLocationsUi = false)
    {
        if (location == null)
            return;

        var countryName = location.Country?.Name ?? location.Name;
        // Code precedence: the location's own slug, then its country's slug, then its ISO code.
        // ResolveCountry accepts any of these.
        var code = location.CountrySlug ?? location.Country?.CountrySlug ?? location.ISOCode;
        var cityName = location.City?.Name;

        var country = ResolveCountry(code) ?? ResolveCountry(countryName);
        if (country == null)
        {
            // No known country: show the city name, or else the country name, with the location's
            // flag. If both are blank, nothing is changed.
            var displayName = string.IsNullOrWhiteSpace(cityName)
                ? countryName ?? string.Empty
                : cityName;
            if (string.IsNullOrWhiteSpace(displayName))
                return;

            SetLabel(displayName, null, flag: location.Flag, updatePopularHighlight, syncLocationsUi);
            return;
        }

        // A connect from the dashboard's fastest location may report no city, so reuse the last
        // connected city or the remembered dashboard city. Only null is skipped by ??, so an empty
        // string ends in the country-level branch below.
        if (AtomModel.connectingFrom == Entity.Enums.ConnectingFrom.DashboardFastestLocation
            && string.IsNullOrWhiteSpace(cityName))
        {
            cityName = AtomModel.LastConnectedCityName
                       ?? AtomModel.DashboardSelectedCityName;
        }

        if (!string.IsNullOrWhiteSpace(cityName))
        {
            country.FastestCityName = cityName;
            SetLabel(
                ResolveDashboardLabel(country, cityName),
                country,
                flag: country.Flag ?? location.Flag,
                updatePopularHighlight,
                syncLocationsUi);
        }
        else
        {
            country.FastestCityName = null;
            SetLabel(
                country.DashboardLocationLabel,
                country,
                flag: country.Flag ?? location.Flag,
                updatePopularHighlight,
                syncLocationsUi);
        }
    }

    /// <summary>
    /// True only while connected or connecting, and only when the remembered slug and city name
    /// both match this city, ignoring case.
    /// </summary>
    public static bool IsCitySelected(CityModel city)
    {
        if (!ShouldShowLocationsScreenSelectionCheckmark)
            return false;
        if (city == null || string.IsNullOrWhiteSpace(AtomModel.DashboardSelectedCountrySlug))
            return false;
        if (!string.Equals(city.CountrySlug, AtomModel.DashboardSelectedCountrySlug, StringComparison.OrdinalIgnoreCase))
            return false;
        if (string.IsNullOrWhiteSpace(AtomModel.DashboardSelectedCityName))
            return false;

        return string.Equals(city.Name, AtomModel.DashboardSelectedCityName, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Counts only when the remembered selection is country-level, with no city name, so a country
    /// and one of its cities are never both checked.
    /// </summary>
    public static bool IsCountrySelected(CountryModel country)
    {
        if (!ShouldShowLocationsScreenSelectionCheckmark)
            return false;
        if (country == null || string.IsNullOrWhiteSpace(AtomModel.DashboardSelectedCountrySlug))
            return false;
        if (!string.Equals(country.CountrySlug, AtomModel.DashboardSelectedCountrySlug, StringComparison.OrdinalIgnoreCase))
            return false;

        return string.IsNullOrWhiteSpace(AtomModel.DashboardSelectedCityName);
    }

    /// <summary>
    /// Code and city: single-city countries use "FI-Helsinki", multi-city countries
    /// use "US - Ashburn".
    /// </summary>
    public static string ResolveDashboardLabel(CountryModel country, string cityName)
    {
        if (country == null)
            return string.Empty;

        if (string.IsNullOrWhiteSpace(cityName))
            return country.DashboardLocationLabel ?? string.Empty;

        // Keep only the text before the first comma, e.g. "Paris, Centre" becomes "Paris".
        var cleanCity = cityName.Trim();
        if (cleanCity.Contains(","))
            cleanCity = cleanCity.Split(',')[0].Trim();

        // Use the ISO code, or the slug when there is no ISO code, upper-cased: slug "us" with no
        // ISO code gives "US". When both are blank, the bare city is returned.
        var code = string.IsNullOrWhiteSpace(country.ISOCode)
            ? (country.CountrySlug ?? string.Empty).ToUpperInvariant()
            : country.ISOCode.ToUpperInvariant();

        if (string.IsNullOrWhiteSpace(code))
            return cleanCity;

        // Zero or one listed city gives the compact "FI-Helsinki" form; two or more give "US -
        // Ashburn". NormalizeConnectedCity and TryResolveCountryFromLabel parse both forms back.
        var cityCount = GetCountryCityCount(country);
        return cityCount <= 1
            ? code + "-" + cleanCity
            : code + " - " + cleanCity;
    }

    /// <summary>Remember a manual selection.</summary>
    public static void RecordSelection(string countrySlug, string cityName = null, bool syncLocationsUi = true)
    {
        // Writes only the selection, not the label or flag. Null is stored as an empty string,
        // which IsCitySelected and IsCountrySelected treat as no selection.
        AtomModel.DashboardSelectedCountrySlug = countrySlug ?? string.Empty;
        AtomModel.DashboardSelectedCityName = cityName ?? string.Empty;
        if (syncLocationsUi)
            SyncSelectionUi();
    }

    /// <summary>Repaint country/city check marks on Country Connect list.</summary>
    public static void SyncSelectionUi()
    {
        // When the slug is blank, the loop is skipped and no city's IsSelected changes.
        var selectedSlug = AtomModel.DashboardSelectedCountrySlug;

        // The cities of the selected country are updated, and cities of other countries still
        // marked selected are cleared; other cities keep their current IsSelected.
        if (AtomModel.Cities != null && !string.IsNullOrWhiteSpace(selectedSlug))
        {
            foreach (var city in AtomModel.Cities
                         .Where(c => c.IsSelected || string.Equals(c.CountrySlug, selectedSlug, StringComparison.OrdinalIgnoreCase)))
            {
                var isSelected = IsCitySelected(city);
                if (city.IsSelected != isSelected)
                    city.IsSelected = isSelected;
            }
        }

        // The Country Connect view model is refreshed only while its tab is active. The refresh is
        // queued at Background priority on the dispatcher and is skipped when there is no
        // Application.
        if (AtomModel.ActiveTab != Entity.Enums.TabScreen.CountryConnect)
            return;

        System.Windows.Application.Current?.Dispatcher.BeginInvoke(
            System.Windows.Threading.DispatcherPriority.Background,
            new Action(() =>
            {
                try
                {
                    ResolveCountriesConnectViewModel()?.RefreshGlobalLocationSelection();
                }
                catch (Exception ex)
                {
                    // Logged and swallowed, so a failed refresh does not escape from the queued
                    // dispatcher callback.
                    DiagnosticLog.Warning(ex, "Non-fatal exception suppressed");
                }
            }));
    }

    /// <summary>
    /// Prefer the view model owned by the active dashboard, then fall back to Caliburn.Micro's IoC
    /// container. Returns null if that lookup throws.
    /// </summary>
    private static ViewModels.CountriesConnectViewModel ResolveCountriesConnectViewModel()
    {
        var vm = ViewModels.DashboardViewModel.ActiveInstance?.CountriesConnectViewModel;
        if (vm != null)
            return vm;

        try
        {
            return Caliburn.Micro.IoC.Get<ViewModels.CountriesConnectViewModel>();
        }
        catch (Exception ex)
        {
            DiagnosticLog.Warning(ex, "Non-fatal exception suppressed");
            return null;
        }
    }

    /// <summary>Sync dashboard label from VPN session details.</summary>
    public static void SyncFromConnection(string displayCity, string city, string country, string flag)
    {
        // The country is resolved from the country argument, then by parsing displayCity as a
        // label, then by finding cityName in AtomModel.Cities. Every path passes false for both
        // updatePopularHighlight and syncLocationsUi.
        var cityName = NormalizeConnectedCity(displayCity, city);
        var resolved = ResolveCountry(country)
                       ?? TryResolveCountryFromLabel(displayCity, cityName, country);

        if (resolved == null && !string.IsNullOrWhiteSpace(cityName))
        {
            resolved = TryResolveCountryFromConnectedCity(cityName, country);
        }

        if (resolved != null && !string.IsNullOrWhiteSpace(cityName))
        {
            resolved.FastestCityName = cityName;
            SetLabel(
                ResolveDashboardLabel(resolved, cityName),
                resolved,
                flag: resolved.Flag ?? flag,
                updatePopularHighlight: false,
                syncLocationsUi: false);
            return;
        }

        if (resolved != null)
        {
            resolved.FastestCityName = null;
            SetLabel(
                resolved.DashboardLocationLabel,
                resolved,
                flag: resolved.Flag ?? flag,
                updatePopularHighlight: false,
                syncLocationsUi: false);
            return;
        }

        // No country found: the label is the city, else the trimmed displayCity, else the trimmed
        // country text. If all are blank, nothing changes.
        var label = !string.IsNullOrWhiteSpace(cityName)
            ? cityName
            : string.IsNullOrWhiteSpace(displayCity)
                ? country?.Trim() ?? string.Empty
                : displayCity.Trim();

        if (string.IsNullOrWhiteSpace(label))
            return;

        SetLabel(label, null, flag: flag, updatePopularHighlight: false, syncLocationsUi: false);
    }

    /// <summary>
    /// Examples: "US - Ashburn" splits at " - " into "Ashburn", "FI-Helsinki" becomes "Helsinki"
    /// because its dash is at index 2, and "Oslo, Norway" becomes "Oslo". The dash rule applies
    /// only at index 1 to 3, so "Winston-Salem", with its dash at 7, stays whole. A non-blank city
    /// argument wins and is only trimmed.
    /// </summary>
    private static string NormalizeConnectedCity(string displayCity, string city)
    {
        if (!string.IsNullOrWhiteSpace(city))
            return city.Trim();

        if (string.IsNullOrWhiteSpace(displayCity))
            return null;

        var label = displayCity.Trim();
        var sep = label.IndexOf(" - ", StringComparison.Ordinal);
        if (sep > 0)
            return label.Substring(sep + 3).Trim();

        var dash = label.IndexOf('-');
        if (dash > 0 && dash < 4)
            return label.Substring(dash + 1).Trim();

        var comma = label.IndexOf(',');
        if (comma > 0)
            return label.Substring(0, comma).Trim();

        return label;
    }

    /// <summary>
    /// Returns 0 for a country without a slug or when the city list is null, and
    /// ResolveDashboardLabel then uses the compact form.
    /// </summary>
    private static int GetCountryCityCount(CountryModel country)
    {
        if (country == null || string.IsNullOrWhiteSpace(country.CountrySlug))
            return 0;

        var cities = AtomModel.Cities;
        return cities?.Count(c =>
                   string.Equals(c.CountrySlug, country.CountrySlug, StringComparison.OrdinalIgnoreCase))
               ?? 0;
    }

    /// <summary>
    /// A city of the hinted country is tried first, since one city name can appear under several
    /// countries. Otherwise the first city with that name anywhere decides, and its country is
    /// looked up by slug.
    /// </summary>
    private static CountryModel TryResolveCountryFromConnectedCity(string connectedCity, string countryHint = null)
    {
        if (string.IsNullOrWhiteSpace(connectedCity) || AtomModel.Cities == null)
            return null;

        var resolvedHint = ResolveCountry(countryHint);
        if (resolvedHint != null)
        {
            var match = AtomModel.Cities.FirstOrDefault(c =>
                string.Equals(c.CountrySlug, resolvedHint.CountrySlug, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(c.Name, connectedCity, StringComparison.OrdinalIgnoreCase));
            if (match != null)
                return resolvedHint;
        }

        var city = AtomModel.Cities.FirstOrDefault(c =>
            string.Equals(c.Name, connectedCity, StringComparison.OrdinalIgnoreCase));
        if (city == null)
            return null;

        return GetCountryBySlug(city.CountrySlug);
    }

    /// <summary>
    /// Tries the "US - Ashburn" form, then the "FI-Helsinki" form with the dash at index 1 to 3,
    /// where the code part must resolve through ResolveCountry. As a side effect, a non-empty city
    /// part is written to the resolved country's FastestCityName. Then it falls back to the country
    /// text and finally to the city.
    /// </summary>
    private static CountryModel TryResolveCountryFromLabel(string label, string city, string country)
    {
        if (!string.IsNullOrWhiteSpace(label))
        {
            var sep = label.IndexOf(" - ", StringComparison.Ordinal);
            if (sep > 0)
            {
                var code = label.Substring(0, sep).Trim();
                var cityPart = label.Substring(sep + 3).Trim();
                var fromCode = ResolveCountry(code);
                if (fromCode != null)
                {
                    if (!string.IsNullOrWhiteSpace(cityPart))
                        fromCode.FastestCityName = cityPart;
                    return fromCode;
                }
            }

            var dash = label.IndexOf('-');
            if (dash > 0 && dash <= 3)
            {
                var code = label.Substring(0, dash).Trim();
                var cityPart = label.Substring(dash + 1).Trim();
                var fromCode = ResolveCountry(code);
                if (fromCode != null)
                {
                    if (!string.IsNullOrWhiteSpace(cityPart))
                        fromCode.FastestCityName = cityPart;
                    return fromCode;
                }
            }
        }

        var fromCountry = ResolveCountry(country);
        if (fromCountry != null)
            return fromCountry;

        if (!string.IsNullOrWhiteSpace(city))
        {
            return TryResolveCountryFromConnectedCity(city, country);
        }

        return null;
    }

    public static void ResetDashboardToRecentIfDisconnected()
    {
        // The disconnected check runs inside the UI-thread callback, so if a connection starts
        // before the callback runs, the dashboard is left alone.
        Caliburn.Micro.Execute.OnUIThread(() =>
        {
            if (!ConnectionStatus.IsDisconnected)
                return;

            var quickConnect = ResolveQuickConnectViewModel();
            quickConnect?.SetDashboardAfterDisconnect(false);
        });
    }

    /// <summary>Refresh the default dashboard label if still disconnected.</summary>
    public static void RefreshDashboardDefaultIfDisconnected()
    {
        Caliburn.Micro.Execute.OnUIThread(() =>
        {
            if (!ConnectionStatus.IsDisconnected)
                return;

            var quickConnect = ResolveQuickConnectViewModel();
            quickConnect?.SetDashboardDefaultLocation(false);
        });
    }

    /// <summary>
    /// Same lookup order as ResolveCountriesConnectViewModel: the active dashboard first, then the
    /// IoC container, with null on failure.
    /// </summary>
    private static ViewModels.QuickConnectViewModel ResolveQuickConnectViewModel()
    {
        var quickConnect = ViewModels.DashboardViewModel.ActiveInstance?.QuickConnectViewModel;
        if (quickConnect != null)
            return quickConnect;

        try
        {
            return Caliburn.Micro.IoC.Get<ViewModels.QuickConnectViewModel>();
        }
        catch (Exception ex)
        {
            DiagnosticLog.Warning(ex, "Non-fatal exception suppressed");
            return null;
        }
    }

    /// <summary>
    /// Every public Set and Sync method writes through here. AtomModel is updated before any UI
    /// work, so SyncSelectionUi and the view model read the new values.
    /// </summary>
    private static void SetLabel(
        string label,
        CountryModel country,
        string flag = null,
        bool updatePopularHighlight = false,
        bool syncLocationsUi = false)
    {
        // A missing country may be recovered from the label, e.g. "FI-Helsinki" resolves FI and
        // sets its FastestCityName to "Helsinki".
        if (country == null && !string.IsNullOrWhiteSpace(label))
            country = TryResolveCountryFromLabel(label, null, null);

        // A known country's flag wins over the flag passed in, which is used when the country
        // has none.
        var resolvedFlag = country != null
            ? country.Flag ?? flag ?? string.Empty
            : flag ?? string.Empty;

        AtomModel.DashboardSelectedLocationLabel = label ?? string.Empty;
        AtomModel.DashboardSelectedFlag = resolvedFlag;
        if (country != null)
        {
            AtomModel.DashboardSelectedCountrySlug = country.CountrySlug ?? string.Empty;
            // The city comes from country.FastestCityName, so callers must set it, or clear it to
            // null, before calling.
            AtomModel.DashboardSelectedCityName = country.FastestCityName ?? string.Empty;
        }

        if (syncLocationsUi)
            SyncSelectionUi();

        // The view model is updated on the UI thread, so this may run later than the AtomModel
        // writes above.
        Caliburn.Micro.Execute.OnUIThread(() =>
        {
            var quickConnect = ResolveQuickConnectViewModel();
            if (quickConnect == null)
                return;

            if (country != null)
            {
                // syncLocationsUi is false because AtomModel has already been updated above.
                quickConnect.ApplyDashboardLocation(
                    country,
                    label,
                    resolvedFlag,
                    updatePopularHighlight: updatePopularHighlight,
                    syncLocationsUi: false);
            }
            else
            {
                // Without a country, only the label text is refreshed from AtomModel.
                quickConnect.RefreshDashboardSelectedLocationLabel();
            }
        });
    }
}
