using System.ComponentModel;

namespace TalveTro.Entity.Enums
{
    /// <summary>
    /// The flow a connection was started from. Each group of names is one flow, named differently
    /// by different screens, so its names are aliases.
    /// </summary>
    public enum ConnectingFrom
    {
        Country,
        country = Country,
        Countries = Country,
        CountryLocation = Country,
        FromCountry = Country,
        City,
        city = City,
        CityLocation = City,
        FromCity = City,
        QuickConnectFavCountry,
        CountryRecentLocation = QuickConnectFavCountry,
        Dedicated,
        DedicatedIpServer = Dedicated,
        Dedicated_IP = Dedicated,
        WireGuardLocation = Dedicated,
        LaunchLastUsedLocation,
        DashboardFastestLocation
    }

    /// <summary>
    /// What the current session is connected to. None (unset) and the country and city locations
    /// are the sessions the status panel shows; the names set while a session is shown alias into
    /// that set.
    /// </summary>
    public enum ConnectedTo
    {
        None,
        CountryLocation,
        Server = CountryLocation,
        Core = CountryLocation,
        Closest = CountryLocation,
        Location = CountryLocation,
        CityLocation,
        City = CityLocation,
        TVPN,
        Dedicated = TVPN,
        DedicatedIPLocation = TVPN,
        DedicatedIPConnect = TVPN,
        LocationConnect,
        AllCities = LocationConnect,
        Filter = LocationConnect,
        Recents,
        Recent = Recents,
        BestCity,
        Custom,
        DisConnected,
        FastestServerConnect,
        Favorites,
        Firewall,
        QuickConnect,
        Refresh,
        SelectedFromCitiesOrCountries,
        SmartLocation,
        TrayIcon,
        User
    }

    public enum ConnectionInitiatedBy
    {
        User,
        AutoConnect,
        Background,
        Local,
        TrayIcon
    }

    public enum CurrentStatus
    {
        Disconnected,
        Connecting,
        Connected,
        Disconnecting
    }

    /// <summary>Server filters of the location lists; All (no filter) is the default.</summary>
    public enum LocationFilter
    {
        All,
        None = All,
        Obfuscated,
        ObfuscatedOpenVpn = Obfuscated,
        ACB = Obfuscated,
        DataObfuscation = Obfuscated,
        P2P,
        PeerToPeer = P2P,
        QR,
        QRChannel = QR,
        QrServers = QR,
        Recommended = QR,
        Tor,
        TorServers = Tor,
        TOR = Tor,
        Virtual,
        VirtualServers = Virtual,
        Favorite
    }

    public enum ProtocolType
    {
        OpenVpn
    }

    /// <summary>A user's rating of a location; not rated is the default.</summary>
    public enum RatedType
    {
        NotRated,
        None = NotRated,
        ThumbsUp,
        Like = ThumbsUp,
        ThumbsDown,
        Dislike = ThumbsDown
    }

    public enum SelectedInterfaceScreen
    {
        Dashboard,
        MainInterface,
        MainScreen,
        QuickConnect,
        AllCitiesMenu,
        QualityLocations,
        RecentLocations,
        Auto
    }

    public enum AutoConnectOption
    {
        [Description("Recommended Location")]
        RecommendedLocation,
        [Description("Recently Connected Location")]
        RecentlyConnected,
        [Description("Specific Location")]
        SpecificLocation
    }
}
