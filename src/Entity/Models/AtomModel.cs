/*
 * Holds process-wide session values as plain static auto-properties, so a write from any screen or
 * service changes the value for every reader at once. Nothing here validates, locks or links
 * related values: each one is whatever the last writer set. Values without an initialiser take C#
 * defaults: booleans are false, strings and the other lists are null, and enums start at their
 * first member.
 */
using System.Collections.Generic;
using TalveTro.Entity.Enums;
using TalveTro.Entity.Models.DTO;

namespace TalveTro.Entity.Models
{
    /// <summary>
    /// The session's shared state: the signed-in account, the location inventory, the tunnel's
    /// state and the choices behind the current connection. The app and the VPN service read and
    /// write it from every screen.
    /// </summary>
    public static class AtomModel
    {
        // Account
        public static bool IsLoggedIn { get; set; }
        public static string Username { get; set; }
        public static string Password { get; set; }
        public static string UUID { get; set; }
        public static string ClientId { get; set; }
        public static string UserToken { get; set; }
        public static ProfileReply Profile { get; set; }
        public static int RandomBit { get; set; }

        // Inventory
        public static bool ISSDKInitialized { get; set; }
        /// <summary>
        /// Countries, Cities and LocationsRecent start as empty lists, so they can be enumerated
        /// before the inventory loads; Protocols, LocationsRecentCache and PendingToMarkFavorite
        /// start as null.
        /// </summary>
        public static List<CountryModel> Countries { get; set; } = new List<CountryModel>();
        public static List<CityModel> Cities { get; set; } = new List<CityModel>();
        public static List<ProtocolModel> Protocols { get; set; }
        public static CountryModel FastestCountry { get; set; }
        public static LocationModel FastestLocation { get; set; }
        public static List<LocationModel> LocationsRecent { get; set; } = new List<LocationModel>();
        public static List<LocationModel> LocationsRecentCache { get; set; }
        public static List<string> PendingToMarkFavorite { get; set; }

        // Tunnel state
        public static bool IsConnected { get; set; }
        public static bool IsConnecting { get; set; }
        /// <summary>
        /// Only IsDisconnected starts true, so before any connection the flags read as
        /// disconnected; they are separate booleans, and nothing here keeps exactly one of them
        /// set.
        /// </summary>
        public static bool IsDisconnected { get; set; } = true;
        public static bool IsDisconnecting { get; set; }
        public static bool IsCancelled { get; set; }
        public static bool StartConnecting { get; set; }
        public static bool ShowCancelButton { get; set; }
        public static bool IsInternetDown { get; set; }
        public static bool IsEventsRegister { get; set; }
        public static bool BackgroundVpnStatus { get; set; }
        public static string ServerIP { get; set; }
        public static string ServerAddress { get; set; }
        public static double LastByteRecieved { get; set; }
        public static double LastByteSent { get; set; }

        // The current and last connection
        public static ConnectingFrom connectingFrom { get; set; }
        /// <summary>
        /// connectingFrom defaults to ConnectingFrom.Country, value 0, and so does
        /// LastConnectionType.
        /// </summary>
        public static ConnectingFrom LastConnectionType { get; set; }
        /// <summary>
        /// Alias names store their base value: setting ConnectedTo.Server stores CountryLocation,
        /// so ConnectedTo == ConnectedTo.Core is then true; the default is None.
        /// </summary>
        public static ConnectedTo ConnectedTo { get; set; }
        public static ConnectedTo LastConnectedTo { get; set; }
        /// <summary>
        /// Defaults to ConnectionInitiatedBy.User, and selectedInterfaceScreen below defaults to
        /// Dashboard, because each is its enum's first member.
        /// </summary>
        public static ConnectionInitiatedBy connectionInitiatedBy { get; set; }
        public static SelectedInterfaceScreen selectedInterfaceScreen { get; set; }
        public static bool IsConnectedToCity { get; set; }
        public static string LastConnectedCountryName { get; set; }
        public static string LastConnectedCityName { get; set; }
        public static string BeforeConnectionLocation { get; set; }
        public static string AfterConnectionLocation { get; set; }
        public static string SelectedProtocol { get; set; }
        public static string DialedProtocol { get; set; }
        public static string DialedProtocolForConnectionDetails { get; set; }
        public static string protoselection { get; set; }
        public static bool IsObfuscatedServer { get; set; }
        public static bool IsQuantumResistantServer { get; set; }
        /// <summary>
        /// Null until assigned, unlike LastConnectionLocationFilters below, which starts as a new
        /// LocationFilters instance.
        /// </summary>
        public static List<ServerPreference> UserPreferenceServers { get; set; }
        public static LocationFilters LastConnectionLocationFilters { get; set; } = new LocationFilters();

        // Location list filters and what they were when the location was picked
        public static List<LocationFilter> locationFilters { get; set; }
        /// <summary>
        /// Every is…Supported flag starts false, and locationFilters above starts null.
        /// </summary>
        public static bool isObfSupported { get; set; }
        public static bool isP2pSupported { get; set; }
        public static bool isQrSupported { get; set; }
        public static bool isTorSupported { get; set; }
        public static bool isVirtualSupported { get; set; }

        // Dashboard selection
        public static string DashboardSelectedCountrySlug { get; set; }
        public static string DashboardSelectedCityName { get; set; }
        public static string DashboardSelectedFlag { get; set; }
        public static string DashboardSelectedLocationLabel { get; set; }

        // Settings mirrored for the VPN service
        public static bool IsIksEnable { get; set; }
        public static bool IsIksEnableAtAtom { get; set; }
        public static bool IsSplitEnable { get; set; }
        /// <summary>
        /// Starts as an empty list; the RefreshSplitTunnelState delegate below is null until the
        /// app assigns it.
        /// </summary>
        public static List<ApplicationListModel> SelectedAppsForSplit { get; set; } = new List<ApplicationListModel>();
        /// <summary>Set by the app: brings IsSplitEnable and SelectedAppsForSplit up to date from the user's settings.</summary>
        public static System.Action RefreshSplitTunnelState { get; set; }
        public static bool IsEnableNetworkAnalysis { get; set; }
        public static bool IsSameExperienceCheckEnable { get; set; }

        // Screens, updates, banners
        public static TabScreen ActiveTab { get; set; }
        /// <summary>
        /// UpdateType starts as None, the same value as NoUpdate; ActiveTab above starts at HOME,
        /// value 0, which is the sign-in screen.
        /// </summary>
        public static UpdateType UpdateType { get; set; }
        /// <summary>
        /// A separate flag from UpdateType.Forced; nothing here keeps the two in agreement.
        /// </summary>
        public static bool IsUpdateForced { get; set; }
        /// <summary>
        /// Held as text rather than a boolean, and null until set.
        /// </summary>
        public static string IsAutoUpdateEnabled { get; set; }
        public static bool IsBannerManuallyClosed { get; set; }
        public static bool ShowAppSurvey { get; set; }
    }
}
