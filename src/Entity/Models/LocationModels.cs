using System;
using System.Collections.Generic;
using TalveTro.Entity.Enums;

namespace TalveTro.Entity.Models
{
    /// <summary>
    /// What countries, cities and recent/favourite locations share. The names matter: location
    /// lists are filtered by Dynamic LINQ on the server flags (IsObfuscatedServer, IsP2P,
    /// IsQrServer, IsTorServer, IsVirtual) and CopyProperties copies between the three by name.
    /// </summary>
    public abstract class LocationsBaseModel : NotifyModel
    {
        private string _name;
        private string _flag;
        private bool _isFavorite;
        private string _favImgSource;
        private int _latency;
        private bool _showPing;

        public string Name { get => _name; set => Set(ref _name, value); }
        public string Flag { get => _flag; set => Set(ref _flag, value); }
        public string CountrySlug { get; set; }
        public bool IsFavorite { get => _isFavorite; set => Set(ref _isFavorite, value); }
        public string FavImgSource { get => _favImgSource; set => Set(ref _favImgSource, value); }
        /// <summary>Ping in milliseconds; 0 when not measured.</summary>
        public int Latency { get => _latency; set => Set(ref _latency, value); }
        public bool ShowPing { get => _showPing; set => Set(ref _showPing, value); }
        public int Rank { get; set; }
        public string NasIdentifier { get; set; }
        public bool GotThumbsUp { get; set; }
        public bool GotThumbsDown { get; set; }
        public bool FromTrayIcon { get; set; }
        public bool IsFromDashboardRecentBox { get; set; }

        public bool IsObfuscatedServer { get; set; }
        public bool IsP2P { get; set; }
        public bool IsQrServer { get; set; }
        public bool IsTorServer { get; set; }
        public bool IsVirtual { get; set; }

        /// <summary>The filters active when the location was picked; null is "not applied".</summary>
        public bool? AddedWithObfFilter { get; set; }
        public bool? AddedWithP2pFilter { get; set; }
        public bool? AddedWithQRFilter { get; set; }
        public bool? AddedWithTorFilter { get; set; }
        public bool? AddedWithVirtualFilter { get; set; }
        public List<ProtocolModel> Protocols { get; set; }
    }

    public class CountryModel : LocationsBaseModel
    {
        private bool _isRecommendedCountry;
        private bool _isSelected;

        public string ISOCode { get; set; }
        public List<CityModel> Cities { get; set; }
        public string DashboardLocationLabel { get; set; }
        public string FastestCityName { get; set; }
        public bool IsRecommendedCountry { get => _isRecommendedCountry; set => Set(ref _isRecommendedCountry, value); }
        /// <summary>True when the country offers a choice of cities.</summary>
        public bool HasCities { get; set; }
        public bool IsSelected { get => _isSelected; set => Set(ref _isSelected, value); }
    }

    public class CityModel : LocationsBaseModel
    {
        private bool _isSelected;

        public string CountryIsoCode { get; set; }
        public string GlobalLocationLabel { get; set; }
        public bool IsSelected { get => _isSelected; set => Set(ref _isSelected, value); }
    }

    /// <summary>
    /// A recent, favourite or fastest location: a country, or a city (IsCity) with its country.
    /// Stored in recent.json and fav.json.
    /// </summary>
    public class LocationModel : LocationsBaseModel
    {
        public string ISOCode { get; set; }
        public bool IsCity { get; set; }
        public CountryModel Country { get; set; }
        public CityModel City { get; set; }
        public int CitiesCount { get; set; }
        public string Ip { get; set; }
        public DateTime DateCreated { get; set; }
        public bool ProtocolSupported { get; set; }
        public List<LocationFilter> ActiveFiltersWhenAdded { get; set; }

        /// <summary>A city reads "City, slug" (as the status panel shows it); a country its name.</summary>
        [Newtonsoft.Json.JsonIgnore]
        public string DisplayNameWithSlug => IsCity && !string.IsNullOrWhiteSpace(CountrySlug) ? Name + ", " + CountrySlug : Name;
    }

    /// <summary>One row of the searchable all-locations list: a country or one of its cities.</summary>
    public class GlobalLocationListItemModel : NotifyModel
    {
        private bool _isFavorite;
        private bool _isSelected;

        public bool IsCountry { get; set; }
        public string DisplayLabel { get; set; }
        public string Flag { get; set; }
        public CountryModel Country { get; set; }
        public CityModel City { get; set; }
        public bool ShowFavorite { get; set; }
        public bool IsFavorite { get => _isFavorite; set => Set(ref _isFavorite, value); }
        public bool IsSelected { get => _isSelected; set => Set(ref _isSelected, value); }
    }

    /// <summary>The server filters of the last connection, reused to reconnect to it.</summary>
    public class LocationFilters
    {
        public bool? IsObfFilter { get; set; }
        public bool? IsQRFilter { get; set; }
        public bool? IsP2PFilter { get; set; }
    }

    public class DedicatedIPModel : NotifyModel
    {
        private bool _showPing;

        public string IP { get; set; }
        public string Host { get; set; }
        public string CountrySlug { get; set; }
        public bool ShowPing { get => _showPing; set => Set(ref _showPing, value); }
    }

    /// <summary>A location the user connected through, kept to reconnect with the same choice.</summary>
    public class ServerPreference
    {
        public ConnectingFrom ConnectingFrom { get; set; }
        public string LocationSlug { get; set; }
        public string SelectedProtocol { get; set; }
    }
}
