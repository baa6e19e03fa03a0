/*
 * Backs the account details pane. It loads the user profile from the server, or reuses the copy
 * cached in AtomModel, and turns it into display strings, visibility flags and an addon list.
 * OnActivate and the RefreshAddonDetails handler both go through UpdateProfile, which refreshes
 * AtomModel.Profile and Common.loginReply before formatting. SwitchUser runs a fixed sequence:
 * refresh the profile, open the modal account picker, check the chosen account and fetch its
 * password in ProcessLoginReply, then apply it in DoLogin, rolling the selection back if either
 * step fails. State is shared through the static AtomModel and Common, loaders and errors are
 * reported by publishing events, and the static _lastInitiatedModel makes only the newest instance
 * answer broadcast messages.
 */
using Caliburn.Micro;
using Microsoft.Toolkit.Uwp.Notifications;
using Newtonsoft.Json;
using TalveTro.App.Helper;
using TalveTro.App.Interface;
using TalveTro.App.Models;
using TalveTro.App.Properties;
using TalveTro.App.UserControls;
using TalveTro.Common.Logging;
using TalveTro.Entity.Enums;
using TalveTro.Entity.Models;
using TalveTro.Entity.Models.DTO;
using TalveTro.Service;
using TalveTro.Service.Helper;
using TalveTro.Descifrar;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using System.Web;
using Application = System.Windows.Application;
using Microsoft.Web.WebView2.Core;
using TalveTro.Service.Contracts;
using System.Net.Http;

namespace TalveTro.App.ViewModels
{
    /// <summary>
    /// The two IHandle interfaces let the event aggregator deliver OnShowSwitchAccountRequest and
    /// RefreshAddonDetails to this instance once the constructor has subscribed it.
    /// </summary>
    public class ProfileViewModel : ConnectionStatus,
        IHandle<OnShowSwitchAccountRequest>,
        IHandle<RefreshAddonDetails>
    {
        #region ivars
        /// <summary>
        /// The same aggregator both delivers the handled messages and carries everything this class
        /// publishes: loader toggles, error messages, user-switched and dedicated IP notices, and
        /// logout requests.
        /// </summary>
        private IEventAggregator _events;
        private readonly IDialerToServerService _dialerToServerService;
        private readonly IAtomService _atomService;
        #endregion

        #region Addon Property Keys
        /// <summary>
        /// Matched as a substring of each active addon's Slug. Any match turns GetDedicatedIPAddon
        /// off.
        /// </summary>
        private const string _dedicatedIPKey = "dedicated_ip";
        private const string dedicatedIPUrlKey = "addondedicatedip";
        #endregion

        /// <summary>Identifies the most recently constructed or activated <see cref="ProfileViewModel"/> instance.</summary>
        private static ProfileViewModel _lastInitiatedModel;

        /// <summary>
        /// True once the profile pane has been activated in this session.
        /// </summary>
        private static bool _profilePaneInitialized;
        /// <summary>
        /// Set to the current UTC time on each activation. It starts at DateTime.MinValue, which
        /// ResetProfilePaneSession restores.
        /// </summary>
        private static DateTime _lastProfileApiFetchUtc = DateTime.MinValue;
        private static readonly TimeSpan ProfileApiRefreshInterval = TimeSpan.FromMinutes(2);

        /// <summary>
        /// Returns both static session fields to their starting values, as if the pane had never
        /// been activated. Because the fields are static, this affects every instance at once.
        /// </summary>
        public static void ResetProfilePaneSession()
        {
            _profilePaneInitialized = false;
            _lastProfileApiFetchUtc = DateTime.MinValue;
        }

        #region Properties

        /// <summary>
        /// UpdateProfile clears this on its failed-fetch, no-profile and normal paths, so the
        /// spinner does not stay up after an unsuccessful request.
        /// </summary>
        private bool _isLoading;
        /// <summary>Set while a profile fetch is in flight.</summary>
        public bool IsLoading
        {
            get => _isLoading;
            set
            {
                _isLoading = value;
                NotifyOfPropertyChange(() => IsLoading);
            }
        }

        /// <summary>
        /// Written only when the profile is in its grace period. Otherwise it keeps its last value,
        /// which is shown only while GracePeriodVisibility is Visible.
        /// </summary>
        private string _remainingDaysTxt;
        public string RemainingDaysTxt
        {
            get { return _remainingDaysTxt; }
            set
            {
                _remainingDaysTxt = value;
                NotifyOfPropertyChange(() => RemainingDaysTxt);
            }
        }

        /// <summary>
        /// "---" is the placeholder shown before any profile has loaded. Once a profile is
        /// processed, missing values are shown as "--" instead.
        /// </summary>
        private string _user = "---";
        public string User
        {
            get { return _user; }
            set
            {
                _user = value;
                NotifyOfPropertyChange(() => User);
            }
        }

        private string _userEmail = "---";
        public string UserEmail
        {
            get { return _userEmail; }
            set
            {
                _userEmail = value;
                NotifyOfPropertyChange(() => UserEmail);
            }
        }

        private string _userName = "---";
        public string UserName
        {
            get { return _userName; }
            set
            {
                _userName = value;
                NotifyOfPropertyChange(() => UserName);
            }
        }

        private string _subscriptionType = "---";
        public string SubscriptionType
        {
            get { return _subscriptionType; }
            set
            {
                _subscriptionType = value;
                NotifyOfPropertyChange(() => SubscriptionType);
            }
        }


        private string _subscriptionStatus = "---";
        public string SubscriptionStatus
        {
            get { return _subscriptionStatus; }
            set
            {
                _subscriptionStatus = value;
                NotifyOfPropertyChange(() => SubscriptionStatus);
            }
        }

        private string _expiry = "---";
        public string Expiry
        {
            get { return _expiry; }
            set
            {
                _expiry = value;
                NotifyOfPropertyChange(() => Expiry);
            }
        }

        private string _billingCycle = "---";
        public string BillingCycle
        {
            get { return _billingCycle; }
            set
            {
                _billingCycle = value;
                NotifyOfPropertyChange(() => BillingCycle);
            }
        }

        /// <summary>
        /// Built at the end of UpdateProfile from the SubscriptionStatus resource label and the
        /// formatted status, for example "&lt;label&gt; - Active".
        /// </summary>
        private string _substatus;
        public string SubsStatus
        {
            get { return _substatus; }
            set
            {
                _substatus = value;
                NotifyOfPropertyChange("SubsStatus");
            }
        }

        private bool _isShowAddons;
        public bool IsShowAddons
        {
            get { return _isShowAddons; }
            set
            {
                _isShowAddons = value;
                NotifyOfPropertyChange(() => IsShowAddons);
            }
        }

        /// <summary>
        /// The setter replaces the whole collection and recomputes IsShowAddons: true for one or
        /// more items, false for none.
        /// </summary>
        private BindableCollection<ActiveAddon> _addons = new BindableCollection<ActiveAddon>();
        public BindableCollection<ActiveAddon> Addons
        {
            get { return _addons; }
            set
            {
                _addons = value;
                // IsShowAddons follows the collection's size only when the property is assigned.
                // Adding items to the existing collection leaves it unchanged.
                if (value.Count() > 0)
                {
                    IsShowAddons = true;
                }
                else
                {
                    IsShowAddons = false;
                }
                NotifyOfPropertyChange(() => Addons);
            }
        }

        /// <summary>
        /// Only ever set to true. Once switching has been enabled, later profiles with a single
        /// account do not hide it.
        /// </summary>
        private bool _isSwitchUser;
        public bool IsSwitchUser
        {
            get { return _isSwitchUser; }
            set
            {
                _isSwitchUser = value;
                NotifyOfPropertyChange(() => IsSwitchUser);
            }
        }

        #region Addons visibility
        /// <summary>
        /// All three visibility values are reset at the start of every UpdateProfile call: grace
        /// period and expiry message collapsed, expiry date visible.
        /// </summary>
        private Visibility _gracePeriodVisibility;
        /// <summary>
        /// Properties for Grace Period Visibility.
        /// </summary>
        public Visibility GracePeriodVisibility
        {
            get
            {
                return _gracePeriodVisibility;
            }
            set
            {
                _gracePeriodVisibility = value;
                NotifyOfPropertyChange(() => GracePeriodVisibility);
            }
        }

        private Visibility _expiryMessageAndRenewButtonVisibility;
        /// <summary>
        /// Properties for ExpiryMessage And RenewButton Visibility.
        /// </summary>
        public Visibility ExpiryMessageAndRenewButtonVisibility
        {
            get
            {
                return _expiryMessageAndRenewButtonVisibility;
            }
            set
            {
                _expiryMessageAndRenewButtonVisibility = value;
                NotifyOfPropertyChange(() => ExpiryMessageAndRenewButtonVisibility);
            }
        }

        private Visibility _expiryDateVisibility;
        /// <summary>
        /// Properties for ExpiryDate Visibility.
        /// </summary>
        public Visibility ExpiryDateVisibility
        {
            get
            {
                return _expiryDateVisibility;
            }
            set
            {
                _expiryDateVisibility = value;
                NotifyOfPropertyChange(() => ExpiryDateVisibility);
            }
        }

        /// <summary>
        /// Set to true before each addon scan. It is cleared when any addon slug contains the
        /// dedicated IP key, and cleared again by HideAddonButtonsForExpireAndGracePeriodUser for
        /// trial, expired or incomplete profiles.
        /// </summary>
        private bool _getDedicatedIPAddon = false;

        public bool GetDedicatedIPAddon
        {
            get
            {
                return _getDedicatedIPAddon;
            }
            set
            {
                _getDedicatedIPAddon = value;
                NotifyOfPropertyChange(() => GetDedicatedIPAddon);
            }
        }
        #endregion
        #endregion


        #region Constructor
        /// <summary>
        /// Subscribing here is what lets the Handle methods receive messages. The menu image is
        /// looked up in application resources under the DisplayName key, and the instance records
        /// itself as the latest so its handlers respond.
        /// </summary>
        public ProfileViewModel(IEventAggregator events, IDialerToServerService dialerToServerService, IAtomService atomService)
        {
            _events = events;
            _events.Subscribe(this);
            _dialerToServerService = dialerToServerService;
            _atomService = atomService;
            DisplayName = "ic_menu_user";
            AutomationId = "ic_users_menu";
            DisplayImage = Application.Current.Resources[DisplayName] as DrawingImage;
            DisplayItemName = Resources.AccountDetailsMenuText;
            UnreadNotificationCount = String.Empty;
            _lastInitiatedModel = this;
        }
        #endregion

        /// <summary>
        /// First renders any cached profile without a network call, since its body is present. It
        /// then marks loading and fetches a fresh copy; the second UpdateProfile overwrites every
        /// field written by the first. Being async void, callers cannot await it.
        /// </summary>
        protected override async void OnActivate()
        {
            AtomModel.ActiveTab = TabScreen.Profile;
            _lastInitiatedModel = this;
            await _events.PublishOnUIThreadAsync(new OnErrorMessage() { IsError = false });

            if (AtomModel.Profile?.body != null)
            {
                await UpdateProfile(false);
            }

            IsLoading = true;
            // Both session markers are set before the fetch starts, so they record the attempt
            // even when it fails.
            _lastProfileApiFetchUtc = DateTime.UtcNow;
            _profilePaneInitialized = true;
            await UpdateProfile(fetchFromAPI: true);
        }

        /// <summary>
        /// Forces an API profile refresh and then saves settings. An exception from either step
        /// only clears IsLoading.
        /// </summary>
        private async Task CheckProfile()
        {
            IsLoading = true;
            try
            {
                await UpdateProfile(true);
                Common.SaveSettings(true);
            }
            catch (Exception ex)
            {
                IsLoading = false;
            }
        }

        protected override async void OnViewLoaded(object view)
        {
            base.OnViewLoaded(view);
        }

        #region Methods    
        /// <summary>
        /// Opens the account picker as a borderless, centred, non-resizable modal, trying up to
        /// three times. Each failure is logged and retried; after the third failure it returns
        /// without a dialog. Because ShowDialog blocks until the dialog closes, SwitchUser reads
        /// the selection only after the user has chosen.
        /// </summary>
        public void ShowSwitchAccountWindow()
        {
            for (int retryCount = 1; retryCount <= 3; retryCount++)
            {
                try
                {
                    var manager = new WindowManager();
                    dynamic settings = new System.Dynamic.ExpandoObject();
                    settings.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                    settings.ResizeMode = ResizeMode.NoResize;
                    settings.ShowInTaskbar = false;
                    settings.WindowStyle = WindowStyle.None;
                    // The dialog's view model is resolved from the container again on every
                    // attempt.
                    var dialogModel = IoC.Get<SwitchAccountViewModel>(null);
                    manager.ShowDialog(dialogModel, null, settings);
                    break;
                }
                catch (Exception ex)
                {
					DiagnosticLog.Warning(ex, "Non-fatal exception suppressed", "ShowSwitchAccountWindow", "C:\\Repository\\git-zallanix\\zallanix-windows\\zallanix-windows\\src\\TalveTro.App\\ViewModels\\ProfileViewModel.cs");
                }
            }
        }
        /// <summary>
        /// Runs on a thread-pool thread: it obtains a token and then requests the profile.
        /// Common.loginReply takes the reply as returned, while AtomModel.Profile keeps its old
        /// value when the reply is null. Exceptions are logged only, so SwitchUser always continues
        /// afterwards.
        /// </summary>
        private Task GetLatestUserInfoFromAuth() => Task.Run(async () =>
        {
            try
            {
                await GetToken();
                Common.loginReply = await _dialerToServerService.GetUserProfile();
                AtomModel.Profile = Common.loginReply ?? AtomModel.Profile;
                Common.SyncAccountStateFromProfile(AtomModel.Profile);
            }
            catch (Exception ex)
            {
                DiagnosticLog.Warning(ex, "Non-fatal exception suppressed", "GetLatestUserInfoFromAuth", "C:\\Repository\\git-zallanix\\zallanix-windows\\zallanix-windows\\src\\TalveTro.App\\ViewModels\\ProfileViewModel.cs");
            }
        });

        /// <summary>
        /// Switches the VPN account. The switch is refused while connected or connecting. The
        /// dialog changes Common.SelectedVpnUsername, and the rest only runs when the selected
        /// username is different afterwards.
        /// </summary>
        public async void SwitchUser()
        {
            if (AtomModel.IsConnected || AtomModel.IsConnecting)
            {
                MessageBoxExtended.Show(Resources.SwitchUserDisconnectVPN, Resources.Warning, MessageBoxButton.OK, icon: Resources.TalveTroAlert, primaryButtonText: Resources.OK); return;
            }
            // The previous account and password are kept for rollback. LastSelectionOfAccount lets
            // ProcessLoginReply remove the old account's stored login response once the new key
            // arrives.
            var PrevousSelection = Common.SelectedVpnUsername;
            var PrevousPassword = AtomModel.Password;
            Common.LastSelectionOfAccount = PrevousSelection.username;
            // The profile is refreshed before the picker opens, and the fetching loader covers
            // only that refresh.
            ShowFetchingUserNamesLoader(true);
            await GetLatestUserInfoFromAuth();
            ShowFetchingUserNamesLoader(false);

            ShowSwitchAccountWindow();
            // Compared by username, because the profile refresh above replaces the account
            // objects: choosing the same account again, or cancelling, does nothing.
            if (PrevousSelection.username != Common.SelectedVpnUsername?.username)
            {
                // Without a profile body, the new selection stays in Common.SelectedVpnUsername
                // and no login runs.
                if (AtomModel.Profile?.body != null)
                {
                    ShowLoader(true);
                    // Tray items stay disabled while the switch runs, and both ways out of this
                    // block enable them again. SetDefaultUserValues must come first because
                    // ProcessLoginReply reads the newly selected account.
                    Common.DisableTrayItems();
                    Common.SetDefaultUserValues(Common.SelectedVpnUsername);

                    bool hasLoginReply = await ProcessLoginReply();
                    if (!hasLoginReply)
                    {
                        // ProcessLoginReply has already hidden the loader; the tray items are
                        // enabled again here.
                        Common.SelectedVpnUsername = PrevousSelection;
                        Common.EnableTrayItems();
                        return;
                    }
                    bool loginResult = await DoLogin();
                    if (!loginResult)
                    {
                        // The old account's username and password go back to the SDK as well.
                        Common.SelectedVpnUsername = PrevousSelection;
                        Common.SetDefaultUserValues(PrevousSelection);
                        AtomModel.Password = PrevousPassword;
                        _atomService.SetCredentials();
                        // Clearing the body skips the display block below, so the fields keep
                        // showing their current values. It also makes the next UpdateProfile fetch
                        // from the API, since no cached body remains.
                        AtomModel.Profile.body = null;
                    }
                    else
                    {
                        User = AtomModel.Username;
                        // Published without awaiting, so the display update below does not wait
                        // for its listeners.
                        _events.PublishOnUIThreadAsync(new OnUserSwitchedRequest());
                    }

                    if (AtomModel.Profile?.body != null)
                    {
                        UserEmail = !string.IsNullOrEmpty(AtomModel.Profile?.body.Email) ? AtomModel.Profile?.body.Email : "--";
                        UserName = !string.IsNullOrEmpty(AtomModel.Profile?.body.Username) ? AtomModel.Profile?.body.Username : "--";
                        // Only the first character is upper-cased and the rest is kept, so
                        // "monthly" becomes "Monthly" and "ACTIVE" stays "ACTIVE"; an empty or
                        // null value gives "--".
                        SubscriptionType = !string.IsNullOrEmpty(AtomModel.Profile?.body.ClientType) ? AtomModel.Profile.body.ClientType[0].ToString().ToUpper() + AtomModel.Profile?.body.ClientType.Substring(1) : "--";
                        BillingCycle = !string.IsNullOrEmpty(AtomModel.Profile?.body.BillingCycle) ? AtomModel.Profile.body.BillingCycle[0].ToString().ToUpper() + AtomModel.Profile?.body.BillingCycle.Substring(1) : "--";
                        SubscriptionStatus = !string.IsNullOrEmpty(AtomModel.Profile?.body.Status) ? AtomModel.Profile.body.Status[0].ToString().ToUpper() + AtomModel.Profile?.body.Status.Substring(1) : "--";

                        #region Addons
                        // Here a null or empty addon list gives an empty collection, which hides
                        // the addon area. Automation ids are numbered from 1 in list order, so
                        // three addons get addon_1, addon_2 and addon_3.
                        if (AtomModel.Profile?.body.ActiveAddons != null)
                        {
                            if (AtomModel.Profile?.body.ActiveAddons.Count > 0)
                            {
                                var addonNumber = 1;
                                foreach (var item in AtomModel.Profile?.body.ActiveAddons)
                                {
                                    item.AddonText_AutomationId = "addon_" + addonNumber;
                                    addonNumber++;
                                }
                                Addons = new BindableCollection<ActiveAddon>(AtomModel.Profile?.body.ActiveAddons);
                            }
                            else
                            {
                                Addons = new BindableCollection<ActiveAddon>();
                            }
                        }
                        else
                        {
                            Addons = new BindableCollection<ActiveAddon>();
                        }

                        GetDedicatedIPAddon = true;
                        if (Addons != null && Addons.Count > 0)
                        {
                            foreach (var addon in Addons)
                            {
                                try
                                {
                                    if (addon != null)
                                    {
                                        // A parseable expiry is rewritten as a two-digit day, full
                                        // month name in the current culture, a comma and a
                                        // four-digit year, and the addon text gets the localized
                                        // "expires on" phrase. An unparseable expiry becomes "--"
                                        // and the text is just the title, or "" when the title is
                                        // null.
                                        var parsedExpiry = DateTimeOffset.TryParse(addon.Expiry, out var expiry);
                                        if (parsedExpiry)

                                        {
                                            addon.Expiry = expiry.ToString("dd MMMM, yyyy");
                                        }
                                        else
                                        {
                                            addon.Expiry = "--";
                                        }

                                        if (parsedExpiry)
                                        {
                                            addon.AddonText = addon.Title + " (" + Resources.AddOnExpiresOn + " " + expiry.ToString("dd MMMM, yyyy") + ")";
                                        }
                                        else
                                        {
                                            addon.AddonText = addon.Title ?? "";
                                        }

                                        // Once cleared, the flag stays false for the rest of the
                                        // loop; the second condition only avoids setting it again.
                                        if (addon.Slug.Contains(_dedicatedIPKey) && GetDedicatedIPAddon)
                                        {
                                            GetDedicatedIPAddon = false;
                                        }
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // An exception for one addon marks only that addon's expiry as
                                    // "--", and the loop moves on.
                                    addon.Expiry = "--";
                                }
                            }
                        }
                        #endregion Addons

                        try
                        {
                            // TryParse returns false for a null or unrecognised date, so both
                            // missing and malformed expiry dates are shown as "--".
                            Expiry = AtomModel.Profile?.body.ExpiryDate;
                            if (DateTimeOffset.TryParse(Expiry, out DateTimeOffset expiryTime))
                            {
                                Expiry = expiryTime.ToString("dd MMMM, yyyy");
                            }
                            else
                            {
                                Expiry = "--";
                            }
                        }
                        catch (Exception ex)
                        {
                            Expiry = "--";
                        }
                    }

                    // Reached on both login success and login failure: the loader is hidden, the
                    // tray is restored, and the dedicated IP flag is checked against the profile.
                    // After a failed login the body is null, so that check turns the flag off.
                    ShowLoader(false);
                    Common.EnableTrayItems();
                    HideAddonButtonsForExpireAndGracePeriodUser();
                }
            }
        }

        /// <summary>
        /// Returns false only when no password key could be fetched or an exception occurred, after
        /// hiding the loader and showing a generic error. The status branches set Common flags and
        /// show a dialog but do not stop the flow, which continues to the key fetch. With the
        /// LocalCredentials login method no key is fetched and it returns true.
        /// </summary>
        public async Task<bool> ProcessLoginReply()
        {
            try
            {
                // Statuses are compared as exact, case-sensitive strings: the enum member name for
                // Expired and Disabled, and the InActive resource text for the inactive case.
                if (Common.SelectedVpnUsername?.status == UserStatusCode.Expired.ToString())
                {
                    Common.IsExpiredUser = true;
                    // An account-specific expiry_reason is preferred over the generic
                    // AccountExpiredMessage resource.
                    if (!string.IsNullOrEmpty(Common.SelectedVpnUsername?.expiry_reason))
                    {
                        Common.AccountExpiredMessage = Common.SelectedVpnUsername?.expiry_reason;
                    }
                    else
                    {
                        Common.AccountExpiredMessage = Resources.AccountExpiredMessage;
                    }
                    ShowLoader(false);
                    ShowMessageBox(MessageBoxFor.AccountExpired);
                }
                else if (Common.SelectedVpnUsername?.status == UserStatusCode.Disabled.ToString())
                {
                    Common.IsDisabledUser = true;
                    ShowLoader(false);
                    ShowMessageBox(MessageBoxFor.AccountDisabled);
                }
                else if (Common.SelectedVpnUsername?.status == Resources.InActive.ToString())
                {
                    Common.IsInActiveUser = true;
                    ShowLoader(false);
                    ShowMessageBox(MessageBoxFor.AccountInActive);
                }
                else
                {
                    // All three flags are cleared only when no status matches. Each matching
                    // branch sets just its own flag and leaves the other two as they were.
                    Common.IsExpiredUser = false;
                    Common.IsDisabledUser = false;
                    Common.IsInActiveUser = false;
                }
                // The loader is shown again after any status dialog above has closed it.
                ShowLoader(true);

                if (Common.loginReply.body.Method != LoginMethod.LocalCredentials.ToString())
                {
                    // The username is lower-cased before the request and sent together with
                    // AtomModel.UUID.
                    LoginReply result = await _dialerToServerService.GetAuthenticationKeyByUserName(Common.SelectedVpnUsername?.username.ToLower(), AtomModel.UUID);
                    if (result.body != null && !string.IsNullOrEmpty(result.body.password))
                    {
                        // The returned password goes through Manager.Decrypt before it is stored.
                        // The previous account's saved login response is then removed and settings
                        // are saved.
                        AtomModel.Password = Manager.Decrypt(result.body.password, true);
                        await Common.RemoveLoginResponse(Common.LastSelectionOfAccount);
                        await Common.SaveSettings(false);
                    }
                    else
                    {
                        ShowLoader(false);
                        ShowMessageBox(MessageBoxFor.GenericError);

                        // With the SyncCredentials method, AtomModel.Username is set back to
                        // Common.UserEmail whenever the key step fails.
                        if (Common.loginReply.body.Method == LoginMethod.SyncCredentials.ToString())
                        {
                            AtomModel.Username = Common.UserEmail;
                        }
                        return false;
                    }
                }
            }
            catch (Exception ex)
            {
                ShowLoader(false);
                ShowMessageBox(MessageBoxFor.GenericError);
                if (Common.loginReply.body.Method == LoginMethod.SyncCredentials.ToString())
                {
                    AtomModel.Username = Common.UserEmail;
                }
                return false;
            }
            return true;
        }
        /// <summary>
        /// Applies the newly selected account: user settings and random bit, location list,
        /// credentials, recent and favorite lists, the logged-in flag, and a profile reload. It
        /// returns false only when the subscription profile reload fails. Exceptions anywhere else
        /// are logged and the result stays true.
        /// </summary>
        private async Task<bool> DoLogin()
        {
            var result = true;
            try
            {
                Common.LoadUserSettings();
                if (Common.UserSettings != null)
                {
                    // The random bit is generated once per user settings record and reused
                    // afterwards. randomBytes[0] % 2 gives 0 or 1, for example 37 gives 1 and 200
                    // gives 0.
                    if (!Common.UserSettings.IsRandomBitGenerated)
                    {
                        byte[] randomBytes = new byte[1];
                        using (var randomNumberGenerator = RandomNumberGenerator.Create())
                            randomNumberGenerator.GetBytes(randomBytes);
                        var randomBit = randomBytes[0] % 2;
                        Common.UserSettings.RandomBit = randomBit;
                        AtomModel.RandomBit = Common.UserSettings.RandomBit;
                        Common.UserSettings.IsRandomBitGenerated = true;
                    }
                    else
                    {
                        AtomModel.RandomBit = Common.UserSettings.RandomBit;
                    }
                }

                AtomModel.IsLoggedIn = true;
                // Countries come from the offline cache when it loads. Otherwise they are
                // deserialized from the AllCountries setting, and an empty setting gives an empty
                // list.
                if (!LocationOfflineCache.TryLoad())
                {
                    AtomModel.Countries = string.IsNullOrEmpty(Settings.Default.AllCountries)
                        ? new List<CountryModel>()
                        : JsonConvert.DeserializeObject<List<CountryModel>>(Settings.Default.AllCountries);
                }
                // Runs after ProcessLoginReply has stored the new password in AtomModel.Password
                // and SetDefaultUserValues has applied the new account.
                _atomService.SetCredentials();
                await Common.ReadRecentJson();
                await Common.ReadFavoriteJson();

                // Saved immediately, so the logged-in-with-auth state persists even if later steps
                // fail.
                Settings.Default.IsLoggedInWithAuth = true;
                Settings.Default.Save();
                // Clears the dedicated IP on the old profile body so that none is shown until the
                // fresh profile arrives. A profile without a detail object has none to clear.
                if (AtomModel.Profile.body.DedicatedIpDetail != null)
                    AtomModel.Profile.body.DedicatedIpDetail.ip = null;

                // Only users with a subscription reload the profile. A failure publishes the
                // API-failure error and returns false, which makes SwitchUser roll back to the
                // previous account.
                if (Common.HasSubscription)
                {
                    try
                    {
                        AtomModel.Profile = await _dialerToServerService.GetUserProfile();
                    }
                    catch (Exception ex)
                    {
                        await _events.PublishOnUIThreadAsync(Common.ErrorMessageForAPIFailure());
                        result = false;
                    }
                }
                // These reload flags and the recent menu update run after the profile step even
                // when it failed.
                Common.ReloadLocations = true;
                Common.LoadFastestServer = true;
                Common.AddRecentMenuItem(true);
            }
            catch (Exception ex)
            {
				DiagnosticLog.Warning(ex, "Non-fatal exception suppressed", "DoLogin", "C:\\Repository\\git-zallanix\\zallanix-windows\\zallanix-windows\\src\\TalveTro.App\\ViewModels\\ProfileViewModel.cs");
            }
            return result;
        }

        /// <summary>
        /// Maps each MessageBoxFor case to one dialog. The code argument is used only by
        /// AccountNotAvailable, where it is appended to the message, so the default -1 would show
        /// as "-1". For an expired account, choosing the secondary button starts SwitchUser again,
        /// opening another picker while the current switch has not finished.
        /// </summary>
        private void ShowMessageBox(MessageBoxFor messageBoxFor, int code = -1)
        {
            switch (messageBoxFor)
            {
                case MessageBoxFor.AccountExpired:
                    var response = ShowAccountExpiredMessage(Common.AccountExpiredMessage);
                    if (response == MessageBoxResponse.Secondary)
                    {
                        SwitchUser();
                    }
                    break;
                case MessageBoxFor.MultipleUserName:
                    MessageBoxExtended.Show(Resources.ThereAreMultipeleUsernamesAssociated, Resources.MessageBoxAlertCaption, MessageBoxButton.OK, icon: Resources.TalveTroAlert, primaryButtonText: Resources.OK);
                    break;
                case MessageBoxFor.AccountDisabled:
                    var disabledResponse = MessageBoxExtended.Show(Resources.AccountDisabledMessage, Resources.AccountDisabled, MessageBoxButton.OK, icon: Resources.TalveTroAlert, disabled: false, primaryButtonText: Resources.ChatNow, secondaryButtonText: Resources.NotNow);
                    // For disabled and inactive accounts, an OK result from the primary button
                    // opens the support chat page in the browser.
                    if (disabledResponse == MessageBoxResult.OK)
                    {
                        BrowserHelper.OpenBrowser("", "https://support.example/Home/LiveChat?linkId=382");
                    }
                    break;
                case MessageBoxFor.AccountInActive:
                    var inactiveResponse = MessageBoxExtended.Show(Resources.AccountInActiveMessage, Resources.AccountInActive, MessageBoxButton.OK, icon: Resources.TalveTroAlert, primaryButtonText: Resources.OK);
                    if (inactiveResponse == MessageBoxResult.OK)
                    {
                        BrowserHelper.OpenBrowser("", "https://support.example/Home/LiveChat?linkId=382");
                    }
                    break;
                case MessageBoxFor.AccountNotAvailable:
                    var notAvailableResponse = MessageBoxExtended.Show(Resources.AccountNotAvailableMessage + code.ToString(), Resources.MessageBoxSorryCaption, MessageBoxButton.OKCancel, icon: Resources.TalveTroAlert, disabled: false, primaryButtonText: Resources.ContactSupport, secondaryButtonText: Resources.Cancel);
                    if (notAvailableResponse == MessageBoxResult.OK)
                    {
                        BrowserHelper.OpenBrowser("", "https://support.example/Home/LiveChat?linkId=382");
                    }
                    break;
                case MessageBoxFor.GenericError:
                    MessageBoxExtended.Show(Resources.SomethingwentwrongSwitchUser, Resources.MessageBoxSorryCaption, MessageBoxButton.OK, icon: Resources.TalveTroAlert, primaryButtonText: Resources.OK);
                    break;
                default:
                    break;
            }
        }
        /// <summary>
        /// Publishes through Task.Run without awaiting, so the caller carries on before the loader
        /// message is delivered. ShowFetchingUserNamesLoader below does the same for the other
        /// loader.
        /// </summary>
        private void ShowLoader(bool show)
        {
            Task.Run(async () =>
            {
                await _events.PublishOnUIThreadAsync(new OnShowSwitchAccountLoader() { ShowSwitchAccountLoader = show });
            });
        }
        private void ShowFetchingUserNamesLoader(bool show)
        {
            Task.Run(async () =>
            {
                await _events.PublishOnUIThreadAsync(new OnShowFetchingUserNamesLoader() { ShowFetchingUserNamesLoader = show });
            });
        }

        #endregion Methods

        #region Button Click Event

        /// <summary>
        /// Both route methods only open account pages in the default browser.
        /// </summary>
        public void RouteToPaymentInfo()
        {
            BrowserHelper.OpenBrowser("", "https://account.example/#account");
        }

        public void RouteToMemberArea()
        {
            BrowserHelper.OpenBrowser("", "https://account.example/");
        }
        /// <summary>
        /// Older instances ignore the message. The latest one reloads the profile from the API with
        /// the fetching loader shown. For DedicatedIP addons, OnUpdateDedicatedIP is published only
        /// after that reload has completed.
        /// </summary>
        public async void Handle(RefreshAddonDetails message)
        {
            if (!ReferenceEquals(this, _lastInitiatedModel))
                return;
            ShowFetchingUserNamesLoader(true);
            await UpdateProfile(true);
            if (message.AddonType == AddonType.DedicatedIP)
            {
                await _events.PublishOnUIThreadAsync(new OnUpdateDedicatedIP());
            }
            ShowFetchingUserNamesLoader(false);
        }

        /// <summary>
        /// Only the latest instance passes the check, so one switch flow starts even if older view
        /// models are still subscribed.
        /// </summary>
        public void Handle(OnShowSwitchAccountRequest message)
        {
            if (!ReferenceEquals(this, _lastInitiatedModel))
                return;
            SwitchUser();
        }

        /// <summary>
        /// Fetches the profile when asked to, or when none is cached, and recovers a missing VPN
        /// password. It then writes every display field, addon, status flag and visibility from
        /// AtomModel.Profile. With no profile body at all, it clears IsLoading and returns without
        /// changing the fields.
        /// </summary>
        private async Task UpdateProfile(bool fetchFromAPI = false)
        {
            GracePeriodVisibility = Visibility.Collapsed;
            ExpiryMessageAndRenewButtonVisibility = Visibility.Collapsed;
            ExpiryDateVisibility = Visibility.Visible;

            // When fetchFromAPI is false and a cached body exists, AtomModel.Profile is used as
            // is, with no request.
            if (fetchFromAPI || AtomModel.Profile?.body == null)
            {
                try
                {
                    var profileReply = await _dialerToServerService.GetUserProfile();
                    // A null reply or null body keeps the cached profile. A successful reply
                    // replaces both AtomModel.Profile and Common.loginReply.
                    if (profileReply?.body != null)
                    {
                        AtomModel.Profile = profileReply;
                        Common.loginReply = profileReply;
                    }
                }
                catch (Exception ex)
                {
                    IsLoading = false;
                    // The error is published only when an explicit fetch failed and there is
                    // nothing cached to show. With a cached profile the failure is silent and the
                    // old data is displayed.
                    if (fetchFromAPI && AtomModel.Profile?.body == null)
                        await _events.PublishOnUIThreadAsync(Common.ErrorMessageForAPIFailure());
                }
            }

            if (AtomModel.Profile?.body == null)
            {
                IsLoading = false;
                return;
            }

            Common.SyncAccountStateFromProfile(AtomModel.Profile);

            // Runs only when the username is known, the password is empty and a VPN account is
            // selected. It fetches and decrypts that account's key, applies credentials and saves
            // settings. Errors are logged and the display update continues.
            if (!string.IsNullOrWhiteSpace(AtomModel.Username)
                && string.IsNullOrWhiteSpace(AtomModel.Password)
                && !string.IsNullOrWhiteSpace(Common.SelectedVpnUsername?.username))
            {
                try
                {
                    var result = await _dialerToServerService.GetAuthenticationKeyByUserName(
                        Common.SelectedVpnUsername.username.ToLower(), AtomModel.UUID);
                    if (result?.body != null && !string.IsNullOrEmpty(result.body.password))
                    {
                        AtomModel.Password = Manager.Decrypt(result.body.password, true);
                        _atomService.SetCredentials();
                        await Common.SaveSettings(false);
                    }
                }
                catch (Exception ex)
                {
					DiagnosticLog.Warning(ex, "Non-fatal exception suppressed", "UpdateProfile", "C:\\Repository\\git-zallanix\\zallanix-windows\\zallanix-windows\\src\\TalveTro.App\\ViewModels\\ProfileViewModel.cs");
                }
            }

            IsLoading = false;
            // Shows AtomModel.Username, falls back to the profile's VPNUsername, and shows "--"
            // when both are blank or whitespace.
            var displayUsername = AtomModel.Username;
            if (string.IsNullOrWhiteSpace(displayUsername))
                displayUsername = AtomModel.Profile?.body?.VPNUsername;

            User = string.IsNullOrWhiteSpace(displayUsername) ? "--" : displayUsername;
            UserEmail = !string.IsNullOrEmpty(AtomModel.Profile?.body?.Email)
                ? AtomModel.Profile.body.Email
                : "--";
            // Tries Username, then Name, then ClientName, treating whitespace-only values as
            // missing, and shows "--" when none is set.
            var displayName = AtomModel.Profile?.body?.Username;
            if (string.IsNullOrWhiteSpace(displayName))
                displayName = AtomModel.Profile?.body?.Name;
            if (string.IsNullOrWhiteSpace(displayName))
                displayName = AtomModel.Profile?.body?.ClientName;
            UserName = string.IsNullOrWhiteSpace(displayName) ? "--" : displayName;
            SubscriptionType = !string.IsNullOrEmpty(AtomModel.Profile?.body?.ClientType)
                ? AtomModel.Profile.body.ClientType[0].ToString().ToUpper() + AtomModel.Profile?.body.ClientType.Substring(1)
                : "--";
            BillingCycle = !string.IsNullOrEmpty(AtomModel.Profile?.body?.BillingCycle)
                ? AtomModel.Profile.body.BillingCycle[0].ToString().ToUpper() + AtomModel.Profile?.body.BillingCycle.Substring(1)
                : "--";

            if (!string.IsNullOrEmpty(AtomModel.Profile?.body?.Status))
            {
                SubscriptionStatus = AtomModel.Profile.body.Status[0].ToString().ToUpper()
                    + AtomModel.Profile?.body.Status.Substring(1);

                // Only an exact "Expired" status shows the expiry message and renew button. The
                // disabled and inactive flags are recomputed from the same status on every call.
                if (AtomModel.Profile?.body.Status == UserStatusCode.Expired.ToString())
                {
                    Common.IsExpiredUser = true;
                    ExpiryMessageAndRenewButtonVisibility = Visibility.Visible;
                }
                else
                {
                    Common.IsExpiredUser = false;
                }
                Common.IsDisabledUser = AtomModel.Profile?.body.Status == UserStatusCode.Disabled.ToString();
                Common.IsInActiveUser = AtomModel.Profile?.body.Status == Resources.InActive.ToString();
            }
            else
            {
                SubscriptionStatus = "--";
            }

            // The grace period overrides the expired layout set above. DaysRemaining is padded to
            // two digits with format "00": 5 shows as "05", 12 as "12" and 123 as "123".
            if (AtomModel.Profile?.body != null && AtomModel.Profile.body.GracePeriod)
            {
                try
                {
                    ExpiryDateVisibility = Visibility.Collapsed;
                    ExpiryMessageAndRenewButtonVisibility = Visibility.Collapsed;
                    GracePeriodVisibility = Visibility.Visible;
                    RemainingDaysTxt = $"{AtomModel.Profile?.body.DaysRemaining:00} {Resources.RemainingDaysText}";
                }
                catch (Exception ex)
                {
					DiagnosticLog.Warning(ex, "Non-fatal exception suppressed", "UpdateProfile", "C:\\Repository\\git-zallanix\\zallanix-windows\\zallanix-windows\\src\\TalveTro.App\\ViewModels\\ProfileViewModel.cs");
                }
            }

            // Unlike the switch path, a null addon list here leaves the previous Addons collection
            // in place instead of clearing it.
            var addonNumber = 1;
            if (AtomModel.Profile?.body?.ActiveAddons != null)
            {
                foreach (var item in AtomModel.Profile?.body.ActiveAddons)
                {
                    item.AddonText_AutomationId = "addon_" + addonNumber;
                    addonNumber++;
                }
                Addons = new BindableCollection<ActiveAddon>(AtomModel.Profile?.body.ActiveAddons);
            }

            // Same scan as in SwitchUser: the flag starts true and any slug containing the
            // dedicated IP key clears it.
            GetDedicatedIPAddon = true;
            if (Addons != null && Addons.Count > 0)
            {
                foreach (var addon in Addons)
                {
                    try
                    {
                        if (addon != null)
                        {
                            var parsedExpiry = DateTimeOffset.TryParse(addon.Expiry, out var expiry);
                            if (parsedExpiry)
                                addon.Expiry = expiry.ToString("dd MMMM, yyyy");
                            else
                                addon.Expiry = "--";

                            if (parsedExpiry)
                                addon.AddonText = addon.Title + " (" + Resources.AddOnExpiresOn + " " + expiry.ToString("dd MMMM, yyyy") + ")";
                            else
                                addon.AddonText = addon.Title ?? "";

                            if (addon.Slug.Contains(_dedicatedIPKey) && GetDedicatedIPAddon)
                                GetDedicatedIPAddon = false;
                        }
                    }
                    catch (Exception ex)
                    {
                        addon.Expiry = "--";
                    }
                }
            }

            try
            {
                Expiry = AtomModel.Profile?.body?.ExpiryDate;
                if (DateTimeOffset.TryParse(Expiry, out DateTimeOffset expiryTime))
                    Expiry = expiryTime.ToString("dd MMMM, yyyy");
                else
                    Expiry = "--";
            }
            catch (Exception ex)
            {
                Expiry = "--";
            }

            // Only turns switching on, when more than one VPN username is known.
            if (Common.VpnUsernames?.Count() > 1)
                IsSwitchUser = true;

            // An empty status gives just the label, or "" when the resource is null. Otherwise the
            // label and the formatted status are joined with " - ".
            if (string.IsNullOrEmpty(AtomModel.Profile.body.Status))
                SubsStatus = Resources.SubscriptionStatus ?? "";
            else
                SubsStatus = Resources.SubscriptionStatus + " - " + SubscriptionStatus;

            // Runs last so its checks override the outcome of the addon scan.
            HideAddonButtonsForExpireAndGracePeriodUser();
        }

        /// <summary>
        /// Returns only the Token property of the helper's result.
        /// </summary>
        private async Task<string> GetToken()
        {
            return (await AuthTokenHelper.GetAuthToken()).Token;
        }

        /// <summary>
        /// Never sets the flag to true, so it can only narrow the result of the addon scan. It
        /// turns the flag off for a missing profile or body, a blank ClientType or Status, a
        /// ClientType containing "trial", or a Status containing "expired"; these are
        /// case-sensitive substring checks.
        /// </summary>
        private void HideAddonButtonsForExpireAndGracePeriodUser()
        {
            if (AtomModel.Profile == null || AtomModel.Profile.body == null
                || AtomModel.Profile.body.ClientType.IsStringNullorEmptyorWhitespace()
                || AtomModel.Profile.body.ClientType.Contains("trial")
                || AtomModel.Profile.body.Status.IsStringNullorEmptyorWhitespace()
                || AtomModel.Profile.body.Status.Contains("expired"))
            {
                GetDedicatedIPAddon = false;
            }
        }

        /// <summary>
        /// Creates a support ticket for account deletion. Success requires a non-null reply,
        /// response code 200 and a body status of "success" in any letter case. Any other reply or
        /// an exception shows the error dialog.
        /// </summary>
        public async void DeleteAccount()
        {
            try
            {
                TicketReply result = await _dialerToServerService.CreateTicketInZendesk("Request for Account deletion", "Delete Account");
                if (result != null && result.header.response_code == 200 && result.body.status.ToLower() == "success")
                {
                    MessageBoxExtended.Show(Resources.DeleteRequestCreated, Resources.DeleteTicketHeading, MessageBoxButton.OK, icon: "", disabled: false, primaryButtonText: "", secondaryButtonText: Resources.OK, true, false, false, false, false, false, false, null);
                }
                else
                {
                    MessageBoxExtended.Show(Resources.ErrorMsg, Resources.TalveTroAlert, MessageBoxButton.OK, icon: "", disabled: false, primaryButtonText: "", secondaryButtonText: Resources.OK, true, false, false, false, false, false, false, null);
                }
            }
            catch (Exception)
            {
                MessageBoxExtended.Show(Resources.ErrorMsg, Resources.TalveTroAlert, MessageBoxButton.OK, icon: "", disabled: false, primaryButtonText: "", secondaryButtonText: Resources.OK, true, false, false, false, false, false, false, null);
            }
        }

        /// <summary>
        /// Only publishes the logout request for subscribers to act on, and the null-conditional
        /// skips publishing when _events is null.
        /// </summary>
        public void Logout()
        {
            _events?.PublishOnUIThread(new OnLogoutAttemptMessage { IsLogoutUser = true });
        }
        #endregion Button Click Events
    }
}
