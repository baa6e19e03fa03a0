/*
 * Settings and option models that the settings screens bind to and that are saved and read with
 * Newtonsoft.Json. SettingsModel's property initializers are the defaults that a fresh or cleared
 * profile starts from. A property missing from stored JSON keeps its initializer's value when the
 * file is read. The option types shown in lists derive from NotifyModel, so changes to IsActive,
 * IsSelected and IsItemChecked reach the bound views. AutoConnectOptionModel is the only one that
 * overrides equality, comparing by name, so a selection survives when its option list is rebuilt.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using TalveTro.Entity.Enums;
using TalveTro.Entity.Models.DTO;

namespace TalveTro.Entity.Models
{
    /// <summary>
    /// One user's settings, stored per user in settings.json. A new instance holds the defaults
    /// that clearing the preferences restores: automatic protocol (ikev2), the recommended location
    /// for auto-connect, fallback, alerts and pings on.
    /// </summary>
    public class SettingsModel
    {
        public bool IsLoggedIn { get; set; }
        /// <summary>
        /// The whole profile reply, header included, is serialized with the settings and is null
        /// until one is stored.
        /// </summary>
        public ProfileReply loginReply { get; set; }
        public bool AutoConnect { get; set; }
        /// <summary>
        /// The default option is built when the model is constructed and copies
        /// RecommendedLocationLocalizedDisplayName at that moment. A SettingsModel created before
        /// that static is set therefore carries a null DisplayName. Equality ignores DisplayName
        /// anyway, because it compares Name only.
        /// </summary>
        public AutoConnectOptionModel SelectedAutoConnectOption { get; set; } = new AutoConnectOptionModel
        {
            Id = 1,
            Name = "Recommended Location",
            OptionSlug = "Recommended Location",
            DisplayName = AutoConnectOptionModel.RecommendedLocationLocalizedDisplayName,
            IsActive = true,
        };
        /// <summary>
        /// Null until a location is chosen for auto-connect.
        /// </summary>
        public LocationModel AutoConnectSelectedLocation { get; set; }
        public bool IsAutomaticProtocol { get; set; } = true;
        /// <summary>
        /// Automatic protocol starts on, with ikev2 as the protocol. Name is the key form that the
        /// VPN service compares against the SDK's slugs, and ProtocolSlug is the text shown.
        /// </summary>
        public ProtocolModel SelectedProtocol { get; set; } = new ProtocolModel { Name = "ikev2", ProtocolSlug = "IKEv2", IsActive = true };
        public bool IsConnectToFallback { get; set; } = true;
        public bool IsLocalLanEnabled { get; set; }
        public bool IsIksEnable { get; set; }
        public bool IsSplitEnable { get; set; }
        /// <summary>
        /// Both application lists start null and stay null until something assigns them, so
        /// anything that reads them has to treat null as an empty list.
        /// </summary>
        public List<ApplicationListModel> SelectedApps { get; set; }
        public List<ApplicationListModel> AppsAddedByFileDialogue { get; set; }
        public bool IsEnableNetworkAnalysis { get; set; }
        public bool IsSameExperienceCheckEnable { get; set; }
        /// <summary>
        /// Alerts, the minimize-to-tray notice and ping values start on. The other flags without
        /// initializers start false.
        /// </summary>
        public bool ShowAlerts { get; set; } = true;
        public bool IsShowMinimizeToTrayNotification { get; set; } = true;
        public bool IsShowPingValues { get; set; } = true;
        public bool IsDontShowMessageAgain { get; set; }
        public bool QuitAndDisconnect { get; set; }
        public bool ShouldStartCOC { get; set; }
        public string LastSortedOption { get; set; }
        /// <summary>
        /// AllServers starts true while each specific server-type flag starts false, so a fresh
        /// profile starts on the all-servers choice with none of the type filters set.
        /// </summary>
        public bool AllServers { get; set; } = true;
        public bool ObfuscatedServer { get; set; }
        public bool P2PServer { get; set; }
        public bool QRServer { get; set; }
        public bool TorServer { get; set; }
        public bool VirtualServer { get; set; }
        /// <summary>
        /// Null until the first entry is saved. Each entry keeps the connection's origin, location
        /// slug and protocol, so a later reconnect can dial the same choice.
        /// </summary>
        public List<ServerPreference> UserPreferenceServers { get; set; }
        public int NumberOfSessions { get; set; }
        public bool IsFeedbackGiven { get; set; }
        public bool IsFriendReffered { get; set; }
        public int IsDoAchieved { get; set; }
        public bool IsRandomBitGenerated { get; set; }
        public int RandomBit { get; set; }
    }

    /// <summary>Which settings this build offers (AllowedSettings.json).</summary>
    public class AllowedSettingsModel
    {
        /// <summary>
        /// Every flag defaults to false, so a setting that AllowedSettings.json leaves out reads as
        /// not offered.
        /// </summary>
        public bool AutoConnect { get; set; }
        public bool AutoLaunch { get; set; }
        public bool AutoUpdate { get; set; }
        public bool ShowNotifications { get; set; }
        public bool ClearAllPreferences { get; set; }
        public bool AutomaticProtocol { get; set; }
        public bool ManualProtocol { get; set; }
        public bool ConnectToFallback { get; set; }
        public bool IKS { get; set; }
        public bool SplitTunneling { get; set; }
        public bool Language { get; set; }
    }

    /// <summary>
    /// One entry of the auto-connect choice list. IsActive raises PropertyChanged, so the bound
    /// list updates when the active choice moves.
    /// </summary>
    public class AutoConnectOptionModel : NotifyModel
    {
        private bool _isActive;

        /// <summary>The localised display name of the recommended-location option, set at start-up.</summary>
        public static string RecommendedLocationLocalizedDisplayName { get; set; }

        public int Id { get; set; }
        public string Name { get; set; }
        public string DisplayName { get; set; }
        public string OptionSlug { get; set; }
        public bool IsActive { get => _isActive; set => Set(ref _isActive, value); }

        // Options are the same option when their names are, so a rebuilt list keeps the selection.
        public override bool Equals(object obj) => obj is AutoConnectOptionModel other && string.Equals(Name, other.Name, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Hashes with the same case-insensitive comparer that Equals uses, so equal options share
        /// a hash; a null Name hashes like an empty one. For example, "Recommended Location" and
        /// "RECOMMENDED LOCATION" hash alike and compare equal, whatever their Id or IsActive.
        /// </summary>
        public override int GetHashCode() => StringComparer.OrdinalIgnoreCase.GetHashCode(Name ?? string.Empty);
    }

    /// <summary>
    /// Compared by reference, since it overrides no equality. Name holds the key form such as
    /// "ikev2", and ProtocolSlug holds the display text such as "IKEv2".
    /// </summary>
    public class ProtocolModel : NotifyModel
    {
        private bool _isActive;

        public string Name { get; set; }
        public string ProtocolSlug { get; set; }
        public bool IsActive { get => _isActive; set => Set(ref _isActive, value); }
    }

    public class LanguageModel : NotifyModel
    {
        private bool _isSelected;

        public string Name { get; set; }
        public string CultureCode { get; set; }
        public string Image { get; set; }
        public bool IsSelected { get => _isSelected; set => Set(ref _isSelected, value); }
    }

    /// <summary>An installed application offered for split tunnelling.</summary>
    public class ApplicationListModel : NotifyModel
    {
        private bool _isItemChecked;

        public string Name { get; set; }
        /// <summary>
        /// The VPN service sends Path to the SDK's split-tunnel list and falls back to ExeName only
        /// when Path is blank. An entry with both blank is left out.
        /// </summary>
        public string Path { get; set; }
        public string ExeName { get; set; }
        /// <summary>Read from the executable when listed; not stored.</summary>
        [JsonIgnore]
        public System.Drawing.Icon RawIcon { get; set; }
        public List<string> SupportingExe { get; set; }
        public bool IsAddedByFileBrowser { get; set; }
        public bool IsItemChecked { get => _isItemChecked; set => Set(ref _isItemChecked, value); }
    }

    public class DevicesModel
    {
        public string Title { get; set; }
        public string ImageUri { get; set; }
        public string URL { get; set; }
    }

    /// <summary>The notice shown on the dashboard, as the notifications service gives it.</summary>
    public class DashboardNotificationModel
    {
        public string Title { get; set; }
        public string Message { get; set; }
        public string Url { get; set; }
    }

    /// <summary>A message the sign-in and add-on web pages post to the app's browser.</summary>
    public class WebBrowserResponse
    {
        /// <summary>
        /// The posted message is nested under Response, so a payload deserializes here with Type
        /// and Data one level down.
        /// </summary>
        public WebBrowserMessage Response { get; set; }
    }

    public class WebBrowserMessage
    {
        public Enums.WebBrowserMessageType Type { get; set; }
        public WebBrowserMessageData Data { get; set; }
    }

    public class WebBrowserMessageData
    {
        public string GrantCode { get; set; }
        public string RedirectURL { get; set; }
    }
}
