namespace TalveTro.Entity.Enums
{
    /// <summary>
    /// Actions a notification or error can carry. The snake_case names are the wire texts
    /// (Common.GetStringForActionEnum); the others are the app's own actions.
    /// </summary>
    public enum Action
    {
        none,
        share_url,
        exit,
        show_locations_screen,
        show_protocols_screen,
        logout,
        network_analysis,
        Close,
        ManualReinstall,
        OpenWebBrowser,
        ShowSupport
    }

    public enum NonTroubleshootAction
    {
        GotoAccount,
        PromptPurchase = GotoAccount
    }

    public enum AddonType
    {
        DedicatedIP
    }

    public enum FetchUserDetailsSource
    {
        login_form,
        code,
        already_logged_in
    }

    public enum FetchUserDetailsAction
    {
        access_token,
        user_info
    }

    /// <summary>How the account signs in; the text is compared with the profile's login method.</summary>
    public enum LoginMethod
    {
        Email,
        USERNAME,
        PHONE,
        LocalCredentials,
        SyncCredentials,
        ProfileManager
    }

    public enum MessageBoxFor
    {
        GenericError,
        Exception,
        SomethingwentwrongUtc,
        NoAccountAvailable,
        AccountNotAvailable,
        AccountDisabled,
        AccountExpired,
        AccountInActive,
        MultipleUserName,
        MultipleUsernames = MultipleUserName,
        Subscribe
    }

    public enum PurchasePopupVia
    {
        connect
    }

    /// <summary>Settings tabs, in the order of the settings screen's tab index.</summary>
    public enum SettingsTab
    {
        General,
        Protocol,
        Advanced,
        Language
    }

    /// <summary>The screen shown in the main window. Home and Dashboard are one screen, as are
    /// CountryConnect and Locations; HOME is the sign-in screen.</summary>
    public enum TabScreen
    {
        HOME,
        Home,
        Dashboard = Home,
        CountryConnect,
        Locations = CountryConnect,
        Profile,
        Settings,
        Support,
        MemberLinks,
        ScreenDevices
    }

    /// <summary>Pending update; None is the default. IsFile and Required both re-run the update
    /// once the tunnel is down.</summary>
    public enum UpdateType
    {
        None,
        NoUpdate = None,
        Required,
        IsFile = Required,
        Forced,
        Blocking
    }

    /// <summary>Account statuses; the text is compared with the status the web API sends.</summary>
    public enum UserStatusCode
    {
        Expired,
        Disabled
    }

    public enum WebBrowserMessageType
    {
        GetGrantCome,
        RedirectUrl,
        AddonDetailsShared
    }
}
