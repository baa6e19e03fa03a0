namespace TalveTro.App.Properties {
    /// <summary>
    ///   A strongly-typed resource class, for looking up localized strings, etc.
    /// </summary>
    // Written in the form of the StronglyTypedResourceBuilder's output; one property per entry of
    // Resources.resx. Public because XAML reads entries through x:Static.
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    public class Resources {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        internal Resources() {
        }
        
        /// <summary>
        ///   Returns the cached ResourceManager instance used by this class.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("TalveTro.App.Properties.Resources", typeof(Resources).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        /// <summary>
        ///   Overrides the current thread's CurrentUICulture property for all
        ///   resource lookups using this strongly typed resource class.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        public static string AboutUsMenuText => ResourceManager.GetString("AboutUsMenuText", resourceCulture);
        public static string AccountDetailsMenuText => ResourceManager.GetString("AccountDetailsMenuText", resourceCulture);
        public static string AccountDisabled => ResourceManager.GetString("AccountDisabled", resourceCulture);
        public static string AccountDisabledMessage => ResourceManager.GetString("AccountDisabledMessage", resourceCulture);
        public static string AccountExpired => ResourceManager.GetString("AccountExpired", resourceCulture);
        public static string AccountExpiredMessage => ResourceManager.GetString("AccountExpiredMessage", resourceCulture);
        public static string AccountInActive => ResourceManager.GetString("AccountInActive", resourceCulture);
        public static string AccountInActiveMessage => ResourceManager.GetString("AccountInActiveMessage", resourceCulture);
        public static string AccountIsDisabled => ResourceManager.GetString("AccountIsDisabled", resourceCulture);
        public static string AccountIsDisabledDesc => ResourceManager.GetString("AccountIsDisabledDesc", resourceCulture);
        public static string AccountIsExpired => ResourceManager.GetString("AccountIsExpired", resourceCulture);
        public static string AccountIsExpiredDesc => ResourceManager.GetString("AccountIsExpiredDesc", resourceCulture);
        public static string AccountNotAvailableMessage => ResourceManager.GetString("AccountNotAvailableMessage", resourceCulture);
        public static string AccountWithNoSubscriptionMessage => ResourceManager.GetString("AccountWithNoSubscriptionMessage", resourceCulture);
        public static string AddOnExpiresOn => ResourceManager.GetString("AddOnExpiresOn", resourceCulture);
        public static string APIFailureErrorBackground => ResourceManager.GetString("APIFailureErrorBackground", resourceCulture);
        public static string APIFailureErrorMessage => ResourceManager.GetString("APIFailureErrorMessage", resourceCulture);
        public static string ApplicationError => ResourceManager.GetString("ApplicationError", resourceCulture);
        public static string AppTitle => ResourceManager.GetString("AppTitle", resourceCulture);
        public static string AtomDependenciesMissingDesc => ResourceManager.GetString("AtomDependenciesMissingDesc", resourceCulture);
        public static string AtomDependenciesMissingTitle => ResourceManager.GetString("AtomDependenciesMissingTitle", resourceCulture);
        public static string AutoConnectOnLaunchWarningMessage => ResourceManager.GetString("AutoConnectOnLaunchWarningMessage", resourceCulture);
        public static string AutoConnectOptionRecentlyConnected => ResourceManager.GetString("AutoConnectOptionRecentlyConnected", resourceCulture);
        public static string AutoConnectOptionRecommendedLocation => ResourceManager.GetString("AutoConnectOptionRecommendedLocation", resourceCulture);
        public static string AutoConnectOptionSpecificLocation => ResourceManager.GetString("AutoConnectOptionSpecificLocation", resourceCulture);
        public static string BackgroundProcessesNotification => ResourceManager.GetString("BackgroundProcessesNotification", resourceCulture);
        public static string BuyNowButtonText => ResourceManager.GetString("BuyNowButtonText", resourceCulture);
        public static string Cancel => ResourceManager.GetString("Cancel", resourceCulture);
        public static string CancelConnection => ResourceManager.GetString("CancelConnection", resourceCulture);
        public static string CannotCancelConnection => ResourceManager.GetString("CannotCancelConnection", resourceCulture);
        public static string Caution => ResourceManager.GetString("Caution", resourceCulture);
        public static string ChangeLanguage => ResourceManager.GetString("ChangeLanguage", resourceCulture);
        public static string ChangeLanguageDialog => ResourceManager.GetString("ChangeLanguageDialog", resourceCulture);
        public static string ChangeLocation => ResourceManager.GetString("ChangeLocation", resourceCulture);
        public static string ChangeVPNProtocol => ResourceManager.GetString("ChangeVPNProtocol", resourceCulture);
        public static string ChatNow => ResourceManager.GetString("ChatNow", resourceCulture);
        public static string CheckForUpdateDisconnectVPN => ResourceManager.GetString("CheckForUpdateDisconnectVPN", resourceCulture);
        public static string Clear => ResourceManager.GetString("Clear", resourceCulture);
        public static string ClearPreference => ResourceManager.GetString("ClearPreference", resourceCulture);
        public static string ClearPreferenceMessage => ResourceManager.GetString("ClearPreferenceMessage", resourceCulture);
        public static string ConfirmationMessage => ResourceManager.GetString("ConfirmationMessage", resourceCulture);
        public static string Connection => ResourceManager.GetString("Connection", resourceCulture);
        public static string ConnectionFeedbackText => ResourceManager.GetString("ConnectionFeedbackText", resourceCulture);
        public static string ConnectionOverConnectionConsentMessage => ResourceManager.GetString("ConnectionOverConnectionConsentMessage", resourceCulture);
        public static string ConnectionOverConnectionErrorMessageWithSplitTunneling => ResourceManager.GetString("ConnectionOverConnectionErrorMessageWithSplitTunneling", resourceCulture);
        public static string ConnectionStatusCancelling => ResourceManager.GetString("ConnectionStatusCancelling", resourceCulture);
        public static string ConnectionStatusConnected => ResourceManager.GetString("ConnectionStatusConnected", resourceCulture);
        public static string ConnectionStatusConnecting => ResourceManager.GetString("ConnectionStatusConnecting", resourceCulture);
        public static string ConnectionStatusDisconnected => ResourceManager.GetString("ConnectionStatusDisconnected", resourceCulture);
        public static string ConnectionStatusDisconnecting => ResourceManager.GetString("ConnectionStatusDisconnecting", resourceCulture);
        public static string ConnectSupportAgent => ResourceManager.GetString("ConnectSupportAgent", resourceCulture);
        public static string ConnectToDedicatedIPText => ResourceManager.GetString("ConnectToDedicatedIPText", resourceCulture);
        public static string ContactSupport => ResourceManager.GetString("ContactSupport", resourceCulture);
        public static string ContextMenuItemConnect => ResourceManager.GetString("ContextMenuItemConnect", resourceCulture);
        public static string ContextMenuItemDisconnect => ResourceManager.GetString("ContextMenuItemDisconnect", resourceCulture);
        public static string Days => ResourceManager.GetString("Days", resourceCulture);
        public static string DedicatedIPHeading => ResourceManager.GetString("DedicatedIPHeading", resourceCulture);
        public static string DeleteRequestCreated => ResourceManager.GetString("DeleteRequestCreated", resourceCulture);
        public static string DeleteTicketHeading => ResourceManager.GetString("DeleteTicketHeading", resourceCulture);
        public static string Disabled => ResourceManager.GetString("Disabled", resourceCulture);
        public static string DisableStickBannerButtonText => ResourceManager.GetString("DisableStickBannerButtonText", resourceCulture);
        public static string DisableStickBannerMessage => ResourceManager.GetString("DisableStickBannerMessage", resourceCulture);
        public static string DisableStickBannerTitle => ResourceManager.GetString("DisableStickBannerTitle", resourceCulture);
        public static string EnableAutomaticProtocol => ResourceManager.GetString("EnableAutomaticProtocol", resourceCulture);
        public static string EnableAutomaticProtocolDesc => ResourceManager.GetString("EnableAutomaticProtocolDesc", resourceCulture);
        public static string Enabled => ResourceManager.GetString("Enabled", resourceCulture);
        public static string ErrorMsg => ResourceManager.GetString("ErrorMsg", resourceCulture);
        public static string Exit => ResourceManager.GetString("Exit", resourceCulture);
        public static string ExitMessage => ResourceManager.GetString("ExitMessage", resourceCulture);
        public static string ExpireStickBannerButtonText => ResourceManager.GetString("ExpireStickBannerButtonText", resourceCulture);
        public static string ExpireStickBannerMessage => ResourceManager.GetString("ExpireStickBannerMessage", resourceCulture);
        public static string ExpireStickBannerTitle => ResourceManager.GetString("ExpireStickBannerTitle", resourceCulture);
        public static string FallbackWarning => ResourceManager.GetString("FallbackWarning", resourceCulture);
        public static string FavoriteIconSelected => ResourceManager.GetString("FavoriteIconSelected", resourceCulture);
        public static string FavoriteIconUnSelected => ResourceManager.GetString("FavoriteIconUnSelected", resourceCulture);
        public static string FavoritesTabLabel => ResourceManager.GetString("FavoritesTabLabel", resourceCulture);
        public static string FetchingLocationlbl => ResourceManager.GetString("FetchingLocationlbl", resourceCulture);
        public static string FetchingRecommendedServer => ResourceManager.GetString("FetchingRecommendedServer", resourceCulture);
        public static string ForcedLogoutMessage => ResourceManager.GetString("ForcedLogoutMessage", resourceCulture);
        public static string GracePeriodPopupDescription => ResourceManager.GetString("GracePeriodPopupDescription", resourceCulture);
        public static string GracePeriodPopupTitle => ResourceManager.GetString("GracePeriodPopupTitle", resourceCulture);
        public static string GracePeriodPrimaryButton => ResourceManager.GetString("GracePeriodPrimaryButton", resourceCulture);
        public static string GracePeriodSecondaryButton => ResourceManager.GetString("GracePeriodSecondaryButton", resourceCulture);
        public static string HeadingCurrentLocation => ResourceManager.GetString("HeadingCurrentLocation", resourceCulture);
        public static string HeadingFastestServer => ResourceManager.GetString("HeadingFastestServer", resourceCulture);
        public static string HeadingSelectedLocation => ResourceManager.GetString("HeadingSelectedLocation", resourceCulture);
        public static string HeadingSelectedServer => ResourceManager.GetString("HeadingSelectedServer", resourceCulture);
        public static string HomeMenuText => ResourceManager.GetString("HomeMenuText", resourceCulture);
        public static string IksCancelWarning => ResourceManager.GetString("IksCancelWarning", resourceCulture);
        public static string IKSDisconnectVPN => ResourceManager.GetString("IKSDisconnectVPN", resourceCulture);
        public static string InActive => ResourceManager.GetString("InActive", resourceCulture);
        public static string InactiveStickBannerButtonText => ResourceManager.GetString("InactiveStickBannerButtonText", resourceCulture);
        public static string InactiveStickBannerMessage => ResourceManager.GetString("InactiveStickBannerMessage", resourceCulture);
        public static string InactiveStickBannerTitle => ResourceManager.GetString("InactiveStickBannerTitle", resourceCulture);
        public static string InstallNotAvailableHeading => ResourceManager.GetString("InstallNotAvailableHeading", resourceCulture);
        public static string InstallNotAvailableMessage => ResourceManager.GetString("InstallNotAvailableMessage", resourceCulture);
        public static string InvalidCredentials => ResourceManager.GetString("InvalidCredentials", resourceCulture);
        public static string InvalidCredentialsDesc => ResourceManager.GetString("InvalidCredentialsDesc", resourceCulture);
        public static string IPTypeDedicated => ResourceManager.GetString("IPTypeDedicated", resourceCulture);
        public static string IPTypeShared => ResourceManager.GetString("IPTypeShared", resourceCulture);
        public static string KillSessionMessage => ResourceManager.GetString("KillSessionMessage", resourceCulture);
        public static string KillSessionMessageTitle => ResourceManager.GetString("KillSessionMessageTitle", resourceCulture);
        public static string KillSessionOK => ResourceManager.GetString("KillSessionOK", resourceCulture);
        public static string LanguageEnglish => ResourceManager.GetString("LanguageEnglish", resourceCulture);
        public static string LastPingPrefix => ResourceManager.GetString("LastPingPrefix", resourceCulture);
        public static string LocationsMenuText => ResourceManager.GetString("LocationsMenuText", resourceCulture);
        public static string LoginFailureErrorButtonText => ResourceManager.GetString("LoginFailureErrorButtonText", resourceCulture);
        public static string LoginFailureErrorMessage => ResourceManager.GetString("LoginFailureErrorMessage", resourceCulture);
        public static string Logout => ResourceManager.GetString("Logout", resourceCulture);
        public static string LogoutOnConnected => ResourceManager.GetString("LogoutOnConnected", resourceCulture);
        public static string LogoutPopupDescription => ResourceManager.GetString("LogoutPopupDescription", resourceCulture);
        public static string LogoutReasonInvalidCredentials => ResourceManager.GetString("LogoutReasonInvalidCredentials", resourceCulture);
        public static string LogoutReasonLoginCancelled => ResourceManager.GetString("LogoutReasonLoginCancelled", resourceCulture);
        public static string LogoutReasonSessionCleared => ResourceManager.GetString("LogoutReasonSessionCleared", resourceCulture);
        public static string ManualProtocolSwitchWarning => ResourceManager.GetString("ManualProtocolSwitchWarning", resourceCulture);
        public static string ManualProtocolWarning => ResourceManager.GetString("ManualProtocolWarning", resourceCulture);
        public static string MessageBoxAlertCaption => ResourceManager.GetString("MessageBoxAlertCaption", resourceCulture);
        public static string MessageBoxCaptionExitNotification => ResourceManager.GetString("MessageBoxCaptionExitNotification", resourceCulture);
        public static string MessageBoxConnectionCaption => ResourceManager.GetString("MessageBoxConnectionCaption", resourceCulture);
        public static string MessageBoxReconnectText => ResourceManager.GetString("MessageBoxReconnectText", resourceCulture);
        public static string MessageBoxSorryCaption => ResourceManager.GetString("MessageBoxSorryCaption", resourceCulture);
        public static string MinimizeToTrayNotification => ResourceManager.GetString("MinimizeToTrayNotification", resourceCulture);
        public static string MinimizeToTrayNotificationButton => ResourceManager.GetString("MinimizeToTrayNotificationButton", resourceCulture);
        public static string NetworkError => ResourceManager.GetString("NetworkError", resourceCulture);
        public static string No => ResourceManager.GetString("No", resourceCulture);
        public static string NoInternetConnection => ResourceManager.GetString("NoInternetConnection", resourceCulture);
        public static string NotAvailable => ResourceManager.GetString("NotAvailable", resourceCulture);
        public static string NotificationVPNConnected => ResourceManager.GetString("NotificationVPNConnected", resourceCulture);
        public static string NotificationVPNDisconnected => ResourceManager.GetString("NotificationVPNDisconnected", resourceCulture);
        public static string NotNow => ResourceManager.GetString("NotNow", resourceCulture);
        public static string OFF => ResourceManager.GetString("OFF", resourceCulture);
        public static string OK => ResourceManager.GetString("OK", resourceCulture);
        public static string ON => ResourceManager.GetString("ON", resourceCulture);
        public static string PreferencesMenuText => ResourceManager.GetString("PreferencesMenuText", resourceCulture);
        public static string Proceed => ResourceManager.GetString("Proceed", resourceCulture);
        public static string RatingText => ResourceManager.GetString("RatingText", resourceCulture);
        public static string Reconnect => ResourceManager.GetString("Reconnect", resourceCulture);
        public static string ReInstallTalveTroAppMessage => ResourceManager.GetString("ReInstallTalveTroAppMessage", resourceCulture);
        public static string RemainingDaysText => ResourceManager.GetString("RemainingDaysText", resourceCulture);
        public static string RenewNow => ResourceManager.GetString("RenewNow", resourceCulture);
        public static string Restart => ResourceManager.GetString("Restart", resourceCulture);
        public static string Resume => ResourceManager.GetString("Resume", resourceCulture);
        public static string ResumeInternetMessage => ResourceManager.GetString("ResumeInternetMessage", resourceCulture);
        public static string SelectCity => ResourceManager.GetString("SelectCity", resourceCulture);
        public static string SelectCountry => ResourceManager.GetString("SelectCountry", resourceCulture);
        public static string SettingsDisconnectVPN => ResourceManager.GetString("SettingsDisconnectVPN", resourceCulture);
        public static string SettingsDisconnectVPNOnConnecting => ResourceManager.GetString("SettingsDisconnectVPNOnConnecting", resourceCulture);
        public static string SetupOnDevicesMenuText => ResourceManager.GetString("SetupOnDevicesMenuText", resourceCulture);
        public static string Skip => ResourceManager.GetString("Skip", resourceCulture);
        public static string Somethingwentwrong => ResourceManager.GetString("Somethingwentwrong", resourceCulture);
        public static string SomethingWentWrongKillDedicatedIp => ResourceManager.GetString("SomethingWentWrongKillDedicatedIp", resourceCulture);
        public static string SomethingwentwrongSwitchUser => ResourceManager.GetString("SomethingwentwrongSwitchUser", resourceCulture);
        public static string SomethingwentwrongUtc => ResourceManager.GetString("SomethingwentwrongUtc", resourceCulture);
        public static string SortByAlphabet => ResourceManager.GetString("SortByAlphabet", resourceCulture);
        public static string SortByPopularity => ResourceManager.GetString("SortByPopularity", resourceCulture);
        public static string splitenableprotocolwarning => ResourceManager.GetString("splitenableprotocolwarning", resourceCulture);
        public static string SplitTunnelingWarningText => ResourceManager.GetString("SplitTunnelingWarningText", resourceCulture);
        public static string SubscriptionStatus => ResourceManager.GetString("SubscriptionStatus", resourceCulture);
        public static string SupportMenuText => ResourceManager.GetString("SupportMenuText", resourceCulture);
        public static string SupportTicketCreated => ResourceManager.GetString("SupportTicketCreated", resourceCulture);
        public static string SupportTicketHeading => ResourceManager.GetString("SupportTicketHeading", resourceCulture);
        public static string SwitchAccount => ResourceManager.GetString("SwitchAccount", resourceCulture);
        public static string SwitchUserDisconnectVPN => ResourceManager.GetString("SwitchUserDisconnectVPN", resourceCulture);
        public static string TalkToSupport => ResourceManager.GetString("TalkToSupport", resourceCulture);
        public static string TalveTroAlert => ResourceManager.GetString("TalveTroAlert", resourceCulture);
        public static string ThereAreMultipeleUsernamesAssociated => ResourceManager.GetString("ThereAreMultipeleUsernamesAssociated", resourceCulture);
        public static string TryAgain => ResourceManager.GetString("TryAgain", resourceCulture);
        public static string TryAnotherLocation => ResourceManager.GetString("TryAnotherLocation", resourceCulture);
        public static string TryAnotherLocationDesc => ResourceManager.GetString("TryAnotherLocationDesc", resourceCulture);
        public static string UnabletoConnectHeading => ResourceManager.GetString("UnabletoConnectHeading", resourceCulture);
        public static string UnpaidAccountHeading => ResourceManager.GetString("UnpaidAccountHeading", resourceCulture);
        public static string UnpaidAccountMessage => ResourceManager.GetString("UnpaidAccountMessage", resourceCulture);
        public static string UTBDialogDescription => ResourceManager.GetString("UTBDialogDescription", resourceCulture);
        public static string UTBDialogReconnectButton => ResourceManager.GetString("UTBDialogReconnectButton", resourceCulture);
        public static string UTBDialogTitle => ResourceManager.GetString("UTBDialogTitle", resourceCulture);
        public static string UTBDialogWaitButton => ResourceManager.GetString("UTBDialogWaitButton", resourceCulture);
        public static string UtcDedicatedContactDesc => ResourceManager.GetString("UtcDedicatedContactDesc", resourceCulture);
        public static string UtcDedicatedContactDesc5059 => ResourceManager.GetString("UtcDedicatedContactDesc5059", resourceCulture);
        public static string UtcDedicatedContactTitle => ResourceManager.GetString("UtcDedicatedContactTitle", resourceCulture);
        public static string UtcDedicatedTryAgainDesc => ResourceManager.GetString("UtcDedicatedTryAgainDesc", resourceCulture);
        public static string UtcDedicatedTryAgainTitle => ResourceManager.GetString("UtcDedicatedTryAgainTitle", resourceCulture);
        public static string ValidateConnectionOverConnection => ResourceManager.GetString("ValidateConnectionOverConnection", resourceCulture);
        public static string ValidationAlreadyConnectingMessage => ResourceManager.GetString("ValidationAlreadyConnectingMessage", resourceCulture);
        public static string Warning => ResourceManager.GetString("Warning", resourceCulture);
        public static string Yes => ResourceManager.GetString("Yes", resourceCulture);
    }
}
