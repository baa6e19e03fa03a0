using Caliburn.Micro;
using TalveTro.Entity.Enums;
using TalveTro.Entity.Models;
using System;
using System.Collections.Generic;

namespace TalveTro.App.Models
{
    /// <summary>
    /// Published to request a logout; the flags choose whether the user is logged out and whether
    /// the tray icon is removed.
    /// </summary>
    public class OnLogoutAttemptMessage
    {
        public bool IsLogoutUser { get; set; }
        public bool ClearTrayIcon { get; set; }
    }

    /// <summary>
    /// Published to request app exit, optionally relaunching and disconnecting first.
    /// </summary>
    public class OnAppExitRequest
    {
        public bool ShouldRelaunch { get; set; }
        public bool ShouldDisconnect { get; set; }
    }

    public class OnSelectSpecificApplication
    {
        public BindableCollection<ApplicationListModel> Applications { get; set; }
    }

    public class OnSelectSpecificLocation
    {
        public string SelectedLocation { get; set; }
        public string SelectedLocationFlag { get; set; }
    }


    public class NavigateToRequest
    {
        public Type ViewModelType { get; set; }
        public SettingsTab SelectedSettingsTab { get; set; }
    }

    public class OnShowOverlay
    {
        public bool ShowOverlayScreen { get; set; }
    }

    /// <summary>
    /// Defaults to showing the loader, so a bare instance turns it on.
    /// </summary>
    public class OnShowInitializingSdkLoader
    {
        public bool ShowInitializingSdkLoader { get; set; } = true;
        public bool IsSdkInitializationSuccessful { get; set; }
    }

    public class OnShowSwitchAccountLoader
    {
        public bool ShowSwitchAccountLoader { get; set; }
    }

    public class OnShowLoader
    {
        public bool ShowLoader { get; set; }
    }

    /// <summary>
    /// Carries everything a banner or dialog needs; Code and RetryAble let handlers choose an
    /// action without parsing Message.
    /// </summary>
    public class OnErrorMessage
    {
        public bool IsError { get; set; }
        public string Message { get; set; }
        public string Heading { get; set; }
        public string ActionButtonText { get; set; }
        public string ActionButtonUrl { get; set; }
        public string BackgroundColor { get; set; }
        public bool ShowCloseButton { get; set; }
        public string Action { get; set; }
        public bool RetryAble { get; set; }

        public int Code { get; set; }

    }

    /// <summary>
    /// One message drives navigation after login; the Show flags select which screen the handler
    /// opens.
    /// </summary>
    public class OnLoginAttemptMessage
    {
        public string UserName { get; set; }
        public bool IsLoginSuccessful { get; set; }
        public bool ShowDashboard { get; set; }
        public bool IsCenter { get; set; }

        public bool ShowLogin { get; set; }

        public bool ShowSettings { get; set; }
        public bool ShowSplitTunneling { get; set; }
        public bool ShowProtocol { get; set; }
        public bool ShowCodeScreen { get; set; }
        public bool OpenMenu { get; set; }
    }

    public class OnClearPreference
    {
        public bool ClearCountryViewModelProps { get; set; }
    }

    /// <summary>
    /// Published after the profile is refreshed so the locations screen rebuilds its dedicated IP entry.
    /// </summary>
    public class OnUpdateDedicatedIP
    {
    }

    /// <summary>
    /// Asks the locations screen to show the P2P servers.
    /// </summary>
    public class ShowP2PLocations
    {
    }

    /// <summary>
    /// Asks the dashboard to connect with the quick-connect choice if nothing is connected.
    /// </summary>
    public class ConnectionRequest
    {
    }

    public class OnNavigateToUrl
    {
        public string UrlName { get; set; }
    }

    /// <summary>
    /// Published when the session can no longer be refreshed and the user must sign in again.
    /// </summary>
    public class OnForcedLogoutRequest
    {
    }

    public class OnLoginWithGrantCodeRequest
    {
        public string GrantCode { get; set; }
    }

    public class OnViewAuthenticationCodeScreenRequest
    {
    }

    public class OnViewActivateLoginScreenOnCancelRequest
    {
    }

    public class OnShowSwitchAccountRequest
    {
    }

    public class OnUserSwitchedRequest
    {
        public bool IsReinitialize { get; set; }
    }

    public class OnShowFetchingUserNamesLoader
    {
        public bool ShowFetchingUserNamesLoader { get; set; }
    }

    /// <summary>
    /// Sets the minimize-to-tray notice on or off; the notice's own "don't show again" sends off.
    /// </summary>
    public class OnChangeShowMinimizeToTrayNotificationSetting
    {
        public bool Value { get; set; }
    }

    public class OnAutoConnecAfterAppLaunch
    {
    }

    /// <summary>
    /// Published when an add-on was bought, so the profile is fetched again.
    /// </summary>
    public class RefreshAddonDetails
    {
        public AddonType AddonType { get; set; }
    }

    /// <summary>
    /// Property names are lowercase so JSON maps onto them without attributes.
    /// </summary>
    public class P2pCountryRanking
    {
        public List<P2pCountryRankingBody> p2pCountryRanking { get; set; }
    }

    public class P2pCountryRankingBody
    {
        public string code { get; set; }
        public bool is_p2p { get; set; }
        public string name { get; set; }
    }
}
