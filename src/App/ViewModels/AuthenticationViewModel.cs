/*
 * Runs the login screen. When the view loads, it tries to restore a cached OAuth2 session and
 * refreshes the token if needed. Otherwise it waits for a grant code, which arrives through
 * App.OnNewAuthCodeRecieved or an OnLoginWithGrantCodeRequest message and is exchanged for tokens.
 * Both paths meet in ProcessLoginRequest, which loads the profile, picks a VPN username and
 * fetches its password in ProcessLoginReply. DoLogin then loads countries, token and SDK
 * credentials, saves settings and closes the window. Most state lives in static Common and
 * AtomModel, and failures show a dialog with a numeric code that defaults to 7000 or 7001.
 */
using Caliburn.Micro;
using TalveTro.App.Extension;
using TalveTro.App.Helper;
using TalveTro.App.Models;
using TalveTro.App.Properties;
using TalveTro.App.UserControls;
using TalveTro.Common.Logging;
using TalveTro.Core.Exceptions;
using TalveTro.Core.Interfaces;
using TalveTro.Core.Models;
using TalveTro.Descifrar;
using TalveTro.Entity.Enums;
using TalveTro.Entity.Models;
using TalveTro.Entity.Models.DTO;
using TalveTro.Service.Contracts;
using TalveTro.Service.Helper;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Action = System.Action;

namespace TalveTro.App.ViewModels
{
    /// <summary>
    /// The constructor subscribes this instance to the event aggregator, so Handle receives
    /// OnLoginWithGrantCodeRequest messages. It derives from ConnectionStatus, whose static
    /// ClearStatus and DoAchieved members are used during startup and profile loading.
    /// </summary>
    public class AuthenticationViewModel : ConnectionStatus,
        IHandle<OnLoginWithGrantCodeRequest>
    {
        #region DI

        IDialerToServerService _dialerToServerService;
        IAtomService _atomService;
        IEventAggregator _events;
        private IWindowManager WindowManager { get; set; }

        #endregion
        #region Private
        #region Fields

        private UpdateViewModel _updateViewModel;
        /// <summary>
        /// Qualified with the app helper namespace to pick the app's own worker type. It is
        /// initialized during view load only when Common.HasSubscription is true.
        /// </summary>
        private TalveTro.App.Helper.BackgroundWorker _backgroundWorker;
        private IFactory _authFactory;
        /// <summary>
        /// Timeout timer for a browser login started by AuthLogin. Its interval is 30 seconds and
        /// it needs two ticks to give up, so loaders stop about 60 seconds after the start if no
        /// grant code arrives.
        /// </summary>
        DispatcherTimer dispatcherTimer;
        /// <summary>
        /// Counts timer ticks since the last start. It is reset to 0 by AuthLogin, by the second
        /// tick and when a grant code arrives, so each attempt starts with the soft first tick.
        /// </summary>
        int loginTimeoutTickCount;

        /// <summary>
        /// Prefilled from saved settings only when RememberMe was on at the last save; otherwise
        /// the form starts empty.
        /// </summary>
        private string _username = (Properties.Settings.Default.RememberMe ? Properties.Settings.Default.Username : string.Empty);
        private string _password;

        private bool _isLoading;
        private bool _rememberMe = Properties.Settings.Default.RememberMe;

        private string _message;
        private bool _isError;
        /// <summary>
        /// Gate for incoming grant codes. It starts false, so a code arriving before AuthLogin,
        /// Handle or ClearTokenFromCache opens the gate is ignored. It is set back to false when a
        /// code is accepted, so a second code for the same attempt is dropped.
        /// </summary>
        private bool _shouldLoginRequestProcessed = false;
        private string _grantCode;
        /// <summary>
        /// Records which path started the login: login_form, already_logged_in or code. The
        /// already_logged_in value makes profile loading prefer cached data and lets DoLogin
        /// recover from refresh failures.
        /// </summary>
        private FetchUserDetailsSource _fetchUserDetailsSource;
        /// <summary>
        /// Nullable step marker. It is set to access_token during the token exchange, cleared
        /// afterwards, and set to user_info before the profile request.
        /// </summary>
        private FetchUserDetailsAction? _fetchUserDetailsAction;
        /// <summary>
        /// The one SDK initialization task shared by every caller, so concurrent callers await the
        /// same work. A faulted or cancelled task is replaced on the next EnsureSdkInitializedAsync
        /// call.
        /// </summary>
        private Task<bool> _sdkInitializationTask;
        /// <summary>
        /// Makes sure the status-changed handler is attached to the SDK service at most once,
        /// however often initialization is retried.
        /// </summary>
        private bool _sdkInitHandlerRegistered;

        #endregion

        #region Ctor.
        /// <summary>
        /// Besides storing the dependencies, it gives the aggregator to the three message box types
        /// so they can publish, subscribes to the app-level grant code event, and creates the
        /// timeout timer without starting it.
        /// </summary>
        public AuthenticationViewModel(
            IEventAggregator events,
            IDialerToServerService dialerToServerService,
            IAtomService atomService,
            UpdateViewModel updateViewModel,
            BackgroundWorker backgroundWorker,
            ISettingsProvider settingsProvider,
            IFactory authFactory)
        {
            _dialerToServerService = dialerToServerService;

            _events = events;
            _events.Subscribe(this);

            this._atomService = atomService;
            this._updateViewModel = updateViewModel;
            this._backgroundWorker = backgroundWorker;
            this.Settings = settingsProvider;
            this._authFactory = authFactory;
            MessageBoxExtended.EventAggregator = _events;
            MessageBoxExtendedVerticalButton.EventAggregator = _events;

            MessageBoxExtendedThreeVerticalButton.EventAggregator = _events;

            App.OnNewAuthCodeRecieved += App_OnNewAuthCodeRecieved;
            InitializeTimer();
        }

        void InitializeTimer()
        {
            dispatcherTimer = new DispatcherTimer();
            dispatcherTimer.Tick += dispatcherTimer_Tick;
            dispatcherTimer.Interval = new TimeSpan(0, 0, 30);
        }

        /// <summary>
        /// Tick trace: AuthLogin starts the timer with the count at 0. At 30 s the count becomes 1
        /// and IsLoginViaButton is set true, which only matters while IsLoading is true. At 60 s
        /// the loader stops, the timer stops and the count returns to 0.
        /// </summary>
        void dispatcherTimer_Tick(object sender, EventArgs e)
        {
            if (loginTimeoutTickCount == 0)
            {
                loginTimeoutTickCount++;
                IsLoginViaButton = true;
                return;
            }
            //Stop Loaders.
            IsLoading = false;
            dispatcherTimer.Stop();
            loginTimeoutTickCount = 0;
            IsLoginViaButton = false;
        }

        /// <summary>
        /// Runs on each activation and resets the OAuth2 and callback flags and the home tab. After
        /// a logout it shows the loader at once. Any exception is logged and swallowed, so
        /// activation always completes.
        /// </summary>
        protected override void OnActivate()
        {
            try
            {

                HasOAuth2UrlBeenSet = false;
                HasLoginCallbackUrlBeenSet = false;
                AtomModel.ActiveTab = TabScreen.HOME;

                if (Common.IsFromLogout == true)
                    IsLoading = true;
            }
            catch (Exception ex)
            {
                DiagnosticLog.Warning(ex, "Non-fatal exception suppressed");
            }
        }

        /// <summary>
        /// Startup sequence: make sure the settings file exists, publish a centered login attempt,
        /// migrate settings once after an update, clear the password, then try to restore a cached
        /// session. As an async void handler it catches everything itself. The finally block clears
        /// IsLoading, so the form becomes usable whenever no session was restored.
        /// </summary>
        protected async override void OnViewLoaded(object view)
        {
            try
            {

                base.OnViewLoaded(view);
                IsLoading = true;
                await Common.EnsureSettingsFileAsync();

                await _events.PublishOnUIThreadAsync(new OnLoginAttemptMessage() { IsCenter = true });
                // After app update -> First one time upgrade settings
                if (App.UpgradeSettings == true)
                {
                    // Upgrade pulls values over from the previous settings version. The flag is
                    // cleared and saved right after, so the migration runs only once.
                    Properties.Settings.Default.Upgrade();
                    App.UpgradeSettings = false;
                    Properties.Settings.Default.Save();
                }

                Password = string.Empty;
                Common.KillMessageBoxIsBusy = false;

                if (Common.HasSubscription)
                    _backgroundWorker.Initialize();

                #region Check for updates
                try
                {
                    // The automatic update check is skipped when returning from logout. Its
                    // failures are only logged, so login continues.
                    if (!Common.IsFromLogout)
                        await _updateViewModel.AutoUpdate(false);
                }
                catch (Exception ex)
                {
                    DiagnosticLog.Warning(ex, "Non-fatal exception suppressed");
                }
                #endregion

                #region Load possible saved authentication token
                ConnectionStatus.ClearStatus();
                IsLoading = true;
                // Captured before LoadTokenFromCache runs, so the expired-session branches can
                // tell apart "a cached token existed but failed" and "nothing was cached".
                bool hadCachedAuth = AuthTokenHelper.IsAuthTokenAvailableInCache() || AuthTokenHelper.IsAuthTokenAvailableInRegCache();
                // Restore counts as successful if LoadTokenFromCache yields a usable token, or if
                // some token was cached and the helper can recover the session. An expired session
                // is still rejected here before any profile request.
                if (await LoadTokenFromCache() || (hadCachedAuth && AuthTokenHelper.TryRecoverSessionFromCache()))
                {
                    if (AuthTokenHelper.IsCachedSessionExpired())
                    {
                        AuthTokenHelper.ShowSessionExpiredMessage();
                        ClearTokenFromCache();
                        return;
                    }

                    // Awaited here and again inside DoLogin. The second call returns at once or
                    // gives back the same task, so initialization is not started twice.
                    await EnsureSdkInitializedAsync();

                    // Marks this as a restore, so LoadUserProfileForLoginAsync takes the cached
                    // profile without waiting on the network and DoLogin keeps the session on
                    // refresh errors.
                    _fetchUserDetailsSource = FetchUserDetailsSource.already_logged_in;
                    await ProcessLoginRequest();
                    return;
                }
                else if (hadCachedAuth && AuthTokenHelper.IsCachedSessionExpired())
                {
                    AuthTokenHelper.ShowSessionExpiredMessage();
                    ClearTokenFromCache();
                }
                #endregion
            }
            catch (Exception ex)
            {
                // The exception code is taken only from a TalveTroCoreException. An expired cached
                // session takes priority and clears the cache; otherwise the failure dialog shows
                // the extracted code, or 7000 if there is none.
                string strCode = ExtractCodeFromException(ex);

                if (ShouldClearTokenOnStartupFailure(ex, strCode))
                {
                    AuthTokenHelper.ShowSessionExpiredMessage();
                    ClearTokenFromCache();
                }
                else if (strCode.IsStringNotNullorEmptyorWhitespace())
                    ShowLoginFailureMessage(ex?.GetInnerMostMessage(), strCode);
                else
                    ShowLoginFailureMessage(ex?.GetInnerMostMessage(), 7000.ToString());
                IsLoading = false;
            }
            finally
            {
                IsLoading = false;
            }

        }


        /// <summary>
        /// Called when the SDK reports its initialization outcome. It hides the loader flag and
        /// publishes the result. On failure it also sets Common.IsSdkInitializationFailed, which
        /// DoLogin reads when it republishes the status.
        /// </summary>
        private void _atomService_InitializingStatusChanged(InitializingStatusModel status)
        {
            Common.IsShowInitializingSdkLoader = false;

            if (status.IsInitializingSuccess)
                _ = _events.PublishOnUIThreadAsync(new OnShowInitializingSdkLoader
                {
                    ShowInitializingSdkLoader = false,
                    IsSdkInitializationSuccessful = true
                });
            else
            {
                Common.IsSdkInitializationFailed = true;
                _ = _events.PublishOnUIThreadAsync(new OnShowInitializingSdkLoader
                {
                    ShowInitializingSdkLoader = false,
                    IsSdkInitializationSuccessful = false
                });
            }
        }

        #endregion

        #endregion

        #region Public
        #region Properties

        /// <summary>
        /// Both credential setters also raise CanLogin, because its getter reads Username and
        /// Password.
        /// </summary>
        public string Username
        {
            get { return _username; }
            set
            {
                _username = value;
                NotifyOfPropertyChange(() => Username);
                NotifyOfPropertyChange(() => CanLogin);
            }
        }

        public string Password
        {
            get { return _password; }
            set
            {
                _password = value;
                NotifyOfPropertyChange(() => Password);
                NotifyOfPropertyChange(() => CanLogin);
            }
        }

        /// <summary>
        /// True when both fields are filled. Change notification for it is raised only from the
        /// IsLoading setter, so the binding refreshes when loading toggles rather than on every
        /// keystroke.
        /// </summary>
        public bool FocusOnLoginButton
        {
            get
            {
                if (!string.IsNullOrEmpty(Username) && !string.IsNullOrEmpty(Password))
                    return true;
                else
                    return false;
            }
        }

        /// <summary>
        /// Central busy flag. The setter raises change events for IsLoginViaButton, CanLogin,
        /// EnableControls and FocusOnLoginButton, because each of their getters reads it.
        /// </summary>
        public bool IsLoading
        {
            get { return _isLoading; }
            set
            {
                _isLoading = value;
                NotifyOfPropertyChange(() => IsLoading);
                NotifyOfPropertyChange(() => IsLoginViaButton);
                NotifyOfPropertyChange(() => CanLogin);
                NotifyOfPropertyChange(() => EnableControls);
                NotifyOfPropertyChange(() => FocusOnLoginButton);

            }
        }

        public string Message
        {
            get { return _message; }
            set
            {
                _message = value;
                NotifyOfPropertyChange(() => Message);
            }
        }

        public bool IsError
        {
            get { return _isError; }
            set
            {
                _isError = value;
                NotifyOfPropertyChange(() => IsError);
            }
        }

        /// <summary>
        /// True only with both fields non-empty and no login in progress. For example, Username "a"
        /// with an empty Password gives false, and so do both fields filled while IsLoading is
        /// true.
        /// </summary>
        public bool CanLogin
        {
            get
            {
                return !string.IsNullOrEmpty(Username) && !string.IsNullOrEmpty(Password) && !IsLoading;
            }
        }

        public bool EnableControls
        {
            get
            {
                return !IsLoading;
            }
        }

        public ISettingsProvider Settings { get; }

        /// <summary>
        /// Returns a completed true task when the SDK reports it is initialized. Otherwise it
        /// reuses a pending or successfully completed task, or attaches the status handler once and
        /// starts a new initialization. For the title, spaces become underscores, so "My App"
        /// becomes "My_App".
        /// </summary>
        private Task<bool> EnsureSdkInitializedAsync()
        {
            if (AtomModel.ISSDKInitialized)
                return Task.FromResult(true);

            // A task that ran to completion is reused as well, so one instance initializes the SDK
            // only once unless an attempt faulted or was cancelled.
            if (_sdkInitializationTask != null && !_sdkInitializationTask.IsFaulted && !_sdkInitializationTask.IsCanceled)
                return _sdkInitializationTask;

            if (!_sdkInitHandlerRegistered)
            {
                _sdkInitHandlerRegistered = true;
                _atomService.InitializingStatusChanged += _atomService_InitializingStatusChanged;
            }

            // The key constant is stored as base64. Its decoded bytes are read as ASCII text
            // before being passed to the SDK.
            string key = Encoding.ASCII.GetString(Convert.FromBase64String(Constants.AtomKey));
            string appTitle = Resources.AppTitle.Replace(" ", "_");
            _sdkInitializationTask = _atomService.Initialize(key, appTitle);
            return _sdkInitializationTask;
        }

        /// <summary>
        /// Starts initialization without waiting, so it can overlap other work. Later callers of
        /// EnsureSdkInitializedAsync await the same task.
        /// </summary>
        public void StartSdkInitializationInBackground()
        {
            _ = EnsureSdkInitializedAsync();
        }

        #endregion

        #region Action Methods

        /// <summary>
        /// Starts a browser-based login. It records login_form as the source, opens the grant-code
        /// gate, resets location and banner state, saves the username, shows the loader, asks the
        /// helper to start the token request and starts the timeout timer. The result arrives later
        /// through App_OnNewAuthCodeRecieved.
        /// </summary>
        public async void AuthLogin()
        {
            try
            {
                _fetchUserDetailsSource = FetchUserDetailsSource.login_form;
                _shouldLoginRequestProcessed = true;
                AtomModel.BeforeConnectionLocation = string.Empty;
                AtomModel.AfterConnectionLocation = string.Empty;
                AtomModel.IsBannerManuallyClosed = false;
                Common.IsFromLogout = false;
                QuickConnectViewModel.ResetAutoConnectOnLaunch();
                //Hide Login Error Message
                IsError = false;
                Settings.Username = Username;
                // Only the username is saved; the stored password is blanked before settings are
                // written.
                Settings.Password = string.Empty;
                Properties.Settings.Default.Save();
                // The tick count is reset before the timer starts, so the first tick only flags
                // IsLoginViaButton instead of stopping the loader.
                loginTimeoutTickCount = 0;
                IsLoginViaButton = false;
                IsLoading = true;
                AuthTokenHelper.IntiateTokenRequest();
                dispatcherTimer.Start();

            }
            catch (Exception ex)
            {
                DiagnosticLog.Warning(ex, "Non-fatal exception suppressed");
                IsLoading = false;
                // As an async void method, AuthLogin must handle its own errors. The loader is
                // cleared before the generic error box appears.
                await ShowMessageBox(MessageBoxFor.Exception);
            }
        }

        /// <summary>
        /// Opens the external account page in the default browser.
        /// </summary>
        public void CreateAccount()
        {
            BrowserHelper.OpenBrowser("", "https://portal.example/#account", false);
        }

        #endregion

        #region Common Methods
        /// <summary>
        /// Process login reply from the server
        /// </summary>
        /// <returns></returns>
        public async Task<bool> ProcessLoginReply()
        {
            // Starts true and is set to false only on failure. Callers treat false as "stop this
            // login, clear the loader and clear the cache if the session expired".
            bool bProceed = true;
            try
            {
                // Status is compared as a string against enum names and a resource text. A null
                // SelectedVpnUsername gives a null status, which falls to the last branch and
                // clears all three account flags.
                var vpnStatus = Common.SelectedVpnUsername?.status;

                if (vpnStatus == UserStatusCode.Expired.ToString())
                {
                    Common.IsExpiredUser = true;
                    // A server-supplied expiry reason takes priority over the default resource
                    // message.
                    if (!string.IsNullOrEmpty(Common.SelectedVpnUsername?.expiry_reason))
                        Common.AccountExpiredMessage = Common.SelectedVpnUsername?.expiry_reason;
                    else
                        Common.AccountExpiredMessage = Resources.AccountExpiredMessage;
                    IsLoading = false;
                }
                else if (vpnStatus == UserStatusCode.Disabled.ToString()) // in app it is called AccountDisabled
                {
                    Common.IsDisabledUser = true;
                    IsLoading = false;
                    await ShowMessageBox(MessageBoxFor.AccountDisabled);
                }
                else if (Common.SelectedVpnUsername?.status == Resources.InActive.ToString())
                {
                    Common.IsInActiveUser = true;
                    IsLoading = false;
                    await ShowMessageBox(MessageBoxFor.AccountInActive);
                }
                else
                {
                    Common.IsExpiredUser = false;
                    Common.IsDisabledUser = false;
                    Common.IsInActiveUser = false;
                }
                // The loader is turned back on after the status checks, including the branches
                // that showed a message box, because the method goes on to the password lookup
                // either way.
                IsLoading = true;

                // A VPN password already held in AtomModel skips the server request entirely.
                if (TryApplyCachedVpnPassword())
                {
                    // Use the password already restored from cache.
                }
                else if (!string.IsNullOrEmpty(Common.SelectedVpnUsername?.username))
                {
                    Common.IsUnpaidUser = false;
                    // The password is requested for the selected VPN username and the device UUID
                    // set in GenerateToken. It comes back encrypted and is decrypted by
                    // Manager.Decrypt.
                    LoginReply login = await _dialerToServerService.GetAuthenticationKeyByUserName(Common.SelectedVpnUsername?.username, AtomModel.UUID);
                    if (login?.body != null && !string.IsNullOrEmpty(login.body.password))
                    {
                        AtomModel.Password = Manager.Decrypt(login.body.password, true);
                    }
                    else
                    {
                        IsLoading = false;
                        // Uses the server header's message and response code when they exist.
                        // Otherwise it uses fixed text and a null code, so the dialog shows no
                        // code suffix.
                        ShowLoginFailureMessage(login?.header?.message ?? "user/accountinfo failed", login?.header?.response_code.ToString());
                        // For phone-number logins, the account email is put into the Username
                        // field.
                        if (Common.loginReply.body.Method == LoginMethod.PHONE.ToString())
                        {
                            Username = Common.UserEmail;
                        }
                        bProceed = false;
                    }
                }
                else
                    Common.IsUnpaidUser = true;

            }
            catch (ForceLogoutException ex)
            {
                // A forced logout ends the login quietly, with no failure dialog.
                bProceed = false;
            }
            catch (Exception ex)
            {
                // Any other error shows its core error code, or 7001 when it carries none.
                string strCode = ExtractCodeFromException(ex);
                if (strCode.IsStringNotNullorEmptyorWhitespace())
                    ShowLoginFailureMessage(ex?.GetInnerMostMessage(), strCode);
                else
                    ShowLoginFailureMessage(ex?.GetInnerMostMessage(), 7001.ToString());
                bProceed = false;
            }

            return bProceed;
        }

        /// <summary>
        /// Shows SwitchAccountViewModel as a modal dialog on the UI dispatcher. It makes up to
        /// three attempts when showing throws and stops after the first success. Callers then read
        /// Common.SwitchAccountCancelled and Common.SelectedVpnUsername to learn the outcome.
        /// </summary>
        public void ShowSwitchAccountWindow()
        {
            int retryCount = 0;
            while (retryCount < 3)
            {
                try
                {
                    // heavily dependent upon WindowManager and it behaves strangely on each
                    //of three attempst so needed to catch here.
                    var windowManager = new WindowManager();
                    // Dynamic window settings that the Caliburn.Micro window manager applies to
                    // the created dialog window: centered on its owner, fixed size, borderless and
                    // kept out of the taskbar.
                    dynamic settings = new System.Dynamic.ExpandoObject();
                    settings.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                    settings.ResizeMode = ResizeMode.NoResize;
                    settings.ShowInTaskbar = false;
                    settings.WindowStyle = WindowStyle.None;

                    SwitchAccountViewModel switchAccount = IoC.Get<SwitchAccountViewModel>();
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        windowManager.ShowDialog(switchAccount, null, settings);
                    });
                }

                catch (Exception ex)
                {
                    DiagnosticLog.Warning(ex, "Non-fatal exception suppressed");
                    retryCount += 1;
                    continue;
                }
                break;
            }
        }

        /// <summary>
        /// Finish login process:
        /// 1- set user agent for use in future requests to Dialer.
        /// 2- load countries data from the server
        /// 3- save settings
        /// </summary>
        /// <returns></returns>
        private async Task DoLogin()
        {
            // On a fresh login any exception is rethrown to the caller, which shows the failure
            // dialog. Only during a saved-session restore is it absorbed by the recovery in the
            // catch block.
            try
            {
                Common.LoadUserSettings();
                // For USERNAME logins the password typed in the form becomes the VPN password,
                // replacing any value set in ProcessLoginReply.
                if (Common.loginReply.body.Method == LoginMethod.USERNAME.ToString())
                {
                    AtomModel.Password = Password;
                }


                AtomModel.IsLoggedIn = true;
                // The offline location cache is preferred. Otherwise the countries JSON saved in
                // settings is deserialized on the thread pool, and an empty string gives an empty
                // list. ConfigureAwait(true) resumes on the UI context for the code that follows.
                if (!LocationOfflineCache.TryLoad())
                {
                    var cachedCountriesJson = Properties.Settings.Default.AllCountries;
                    AtomModel.Countries = string.IsNullOrEmpty(cachedCountriesJson)
                        ? new List<CountryModel>()
                        : await Task.Run(
                            () => Newtonsoft.Json.JsonConvert.DeserializeObject<List<CountryModel>>(cachedCountriesJson))
                        .ConfigureAwait(true);
                }

                // Countries count as loaded only when both countries and cities are non-null and
                // non-empty.
                if (AtomModel.Countries != null && AtomModel.Countries.Any() && AtomModel.Cities != null
                                && AtomModel.Cities.Any())
                    Common.HasCountriesLoaded = true;

                AtomModel.ClientId = Common.loginReply?.body?.ClientId?.ToString();
                // On a restore this prefers the cached access token, so a failed refresh does not
                // block the login.
                AtomModel.UserToken = await GetTokenForSessionAsync();
                await EnsureSdkInitializedAsync();
                // Credentials are set only after SDK initialization has been awaited.
                _atomService.SetCredentials();

                await Common.ReadRecentJson();
                // Protocols, locations and profile status are fetched only if the location loader
                // is not ready yet.
                if (!LocationDataLoader.IsLocationsReady)
                    await LoadPostLoginDataAsync();
                ApplyRandomBitSettings();

                await _events.PublishOnUIThreadAsync(new OnLoginAttemptMessage()
                {
                    UserName = Username,
                    IsLoginSuccessful = true
                });
                //Close MessageBox while SDK initialization successful.
                Common.IsShowInitializingSdkLoader = false;
                // Republished only if the SDK is already initialized. Otherwise the
                // InitializingStatusChanged handler publishes the outcome when initialization
                // finishes.
                if (AtomModel.ISSDKInitialized)
                {
                    await _events.PublishOnUIThreadAsync(new OnShowInitializingSdkLoader
                    {
                        ShowInitializingSdkLoader = false,
                        IsSdkInitializationSuccessful = !Common.IsSdkInitializationFailed
                    });
                }
                TryClose(); //Close Authentication window after successful login.
                Common.IsUserLoggedOut = false;
                Common.UserSettings.loginReply = Common.loginReply;
                Properties.Settings.Default.IsLoggedInWithAuth = true;
                Properties.Settings.Default.Save();

            }
            catch (Exception ex)
            {
                // UI navigation should continue even if background login prewarm fails.
                if (IsRestoringSavedSession())
                {
                    // Restore recovery: if the cached access token is present, its refresh token
                    // is still valid and a profile is loaded, the user is marked logged in with
                    // that token and the window closes as on success. Otherwise the login screen
                    // stays. Errors during recovery are only logged.
                    try
                    {
                        var cachedAuth = AuthTokenHelper.RetrieveAuthTokenFromCache();
                        if (!string.IsNullOrWhiteSpace(cachedAuth?.Token) && !cachedAuth.IsRefreshTokenExpired)
                        {
                            // Keep UI navigation alive for cached-session restore scenarios,
                            // even when profile/country refresh hits transient request/network failures.
                            if (Common.loginReply?.body != null)
                            {
                                AtomModel.UserToken = cachedAuth.Token;
                                AtomModel.IsLoggedIn = true;
                                Common.UserSettings.loginReply = Common.loginReply;
                                Properties.Settings.Default.IsLoggedInWithAuth = true;
                                Properties.Settings.Default.Save();

                                await _events.PublishOnUIThreadAsync(new OnLoginAttemptMessage()
                                {
                                    UserName = Username,
                                    IsLoginSuccessful = true
                                });
                                TryClose();
                            }
                        }
                    }
                    catch (Exception recoveryEx)
                    {
                        DiagnosticLog.Warning(recoveryEx, "Non-fatal exception suppressed");
                    }
                }
                else
                    throw;
            }

        }

        /// <summary>
        /// Picks a per-user bit of 0 or 1 once, from a cryptographic random byte. For example, byte
        /// 183 gives 183 % 2 = 1. IsRandomBitGenerated then stops it being regenerated, and later
        /// logins copy the stored value. Nothing happens when UserSettings is null.
        /// </summary>
        private void ApplyRandomBitSettings()
        {
            if (Common.UserSettings == null)
                return;

            if (!Common.UserSettings.IsRandomBitGenerated)
            {
                var buffer = new byte[1];
                using (var randomNumberGenerator = RandomNumberGenerator.Create())
                    randomNumberGenerator.GetBytes(buffer);
                Common.UserSettings.RandomBit = buffer[0] % 2;
                AtomModel.RandomBit = Common.UserSettings.RandomBit;
                Common.UserSettings.IsRandomBitGenerated = true;
            }
            else
            {
                AtomModel.RandomBit = Common.UserSettings.RandomBit;
            }
        }

        /// <summary>
        /// Loads protocols if none are held, ensures locations are loaded, saves the countries in
        /// the background, refreshes account status for subscribers, then saves settings. Every
        /// error is logged and swallowed, so it never throws to DoLogin.
        /// </summary>
        private async Task LoadPostLoginDataAsync()
        {
            try
            {
                if (AtomModel.Protocols == null || AtomModel.Protocols.Count == 0)
                    AtomModel.Protocols = await _atomService.GetProtocols();

                await LocationDataLoader.EnsureLocationsLoadedAsync(_atomService, force: false)
                    .ConfigureAwait(true);

                if (AtomModel.Countries != null && AtomModel.Countries.Count > 0)
                {
                    // Serialization works on a new list copied here, so the background task does
                    // not enumerate AtomModel.Countries while other code replaces or changes it.
                    var countriesToPersist = AtomModel.Countries.ToList();
                    _ = Task.Run(() =>
                    {
                        try
                        {
                            Properties.Settings.Default.AllCountries = Newtonsoft.Json.JsonConvert.SerializeObject(countriesToPersist);
                            Properties.Settings.Default.Save();
                        }
                        catch (Exception ex)
                        {
                            DiagnosticLog.Warning(ex, "Non-fatal exception suppressed");
                        }
                    });
                }

                if (Common.HasSubscription)
                {
                    try
                    {
                        // An already loaded profile is reused, so this refresh does a network call
                        // only when no profile is held yet.
                        if (AtomModel.Profile == null)
                            AtomModel.Profile = await _dialerToServerService.GetUserProfile();

                        if (AtomModel.Profile?.body != null)
                        {
                            if (!string.IsNullOrEmpty(AtomModel.Profile?.body.Status))
                            {
                                // A missing DesiredOutcome counts as 0. The value is copied into
                                // both the user settings and ConnectionStatus.
                                Common.UserSettings.IsDoAchieved = AtomModel.Profile?.body?.DesiredOutcome ?? 0;
                                ConnectionStatus.DoAchieved = Common.UserSettings.IsDoAchieved;
                                // The account flags are recomputed from the profile status, so
                                // they override the values set earlier in ProcessLoginReply.
                                Common.IsExpiredUser = AtomModel.Profile?.body.Status == UserStatusCode.Expired.ToString();
                                Common.IsDisabledUser = AtomModel.Profile?.body.Status == UserStatusCode.Disabled.ToString();
                                Common.IsInActiveUser = AtomModel.Profile?.body.Status == Resources.InActive.ToString();
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        DiagnosticLog.Warning(ex, "Non-fatal exception suppressed");
                    }
                }

                Common.SaveSettings(true);
            }
            catch (Exception ex)
            {
                DiagnosticLog.Warning(ex, "Non-fatal exception suppressed");
            }
        }

        /// <summary>
        /// Show message box.
        /// </summary>
        /// <param name="messageBoxFor"></param>
        /// <param name="code"></param>
        /// <returns></returns>
        private async Task ShowMessageBox(MessageBoxFor messageBoxFor, int code = -1)
        {
            MessageBoxResponse response;
            // Each case shows a modal box. An OK or primary answer opens the purchase or support
            // page in the browser, except where the app is exiting. The AccountExpired case can
            // chain into the switch-account dialog and run ProcessLoginReply again for the newly
            // chosen username.
            switch (messageBoxFor)
            {
                case MessageBoxFor.Subscribe:
                    if (MessageBoxExtended.Show("Your account doesn't have a valid subscription. Please purchase to continue accessing our premium features.",
                        "Subscription Required", MessageBoxButton.OKCancel, Properties.Resources.TalveTroAlert, false, Resources.BuyNowButtonText, Resources.Cancel, true) == MessageBoxResult.OK)
                        BrowserHelper.OpenBrowser("", "https://portal.example/#account", true);
                    break;
                case MessageBoxFor.AccountExpired:
                    response = MessageBoxResponse.Primary;
                    response = ShowAccountExpiredMessage(Common.AccountExpiredMessage);
                    // A secondary answer means the user wants another account. It is skipped if
                    // the app is shutting down.
                    if (!Common.AppIsExiting && response == MessageBoxResponse.Secondary)
                    {
                        ShowSwitchAccountWindow();
                        if (!Common.SwitchAccountCancelled && Common.SelectedVpnUsername != null)
                        {
                            // Applies the chosen username's defaults before ProcessLoginReply
                            // reads Common.SelectedVpnUsername.
                            Common.SetDefaultUserValues(Common.SelectedVpnUsername);
                            await ProcessLoginReply();
                        }
                    }
                    break;
                case MessageBoxFor.MultipleUsernames:
                    MessageBoxExtended.Show(
                        $"{Properties.Resources.ThereAreMultipeleUsernamesAssociated}",
                        Properties.Resources.MessageBoxAlertCaption, MessageBoxButton.OK, Properties.Resources.TalveTroAlert, false, Resources.OK, "", true);
                    break;
                case MessageBoxFor.AccountDisabled:
                    if (MessageBoxExtended.Show(Resources.AccountDisabledMessage, Resources.AccountDisabled, MessageBoxButton.OK, Properties.Resources.TalveTroAlert, false, Resources.ChatNow, Resources.NotNow, true) == MessageBoxResult.OK)
                    {
                        if (!Common.AppIsExiting)
                            BrowserHelper.OpenBrowser("", "https://support.example/Home/LiveChat?linkId=382", true);
                    }
                    break;
                case MessageBoxFor.AccountInActive:
                    if (MessageBoxExtended.Show(Resources.AccountInActiveMessage, Resources.AccountInActive,
                        MessageBoxButton.OK, Properties.Resources.TalveTroAlert, false, Resources.OK, "", true) == MessageBoxResult.OK)
                    {
                        if (!Common.AppIsExiting)
                            BrowserHelper.OpenBrowser("", "https://support.example/Home/LiveChat?linkId=382", true);
                    }
                    break;
                case MessageBoxFor.AccountNotAvailable:

                    if (MessageBoxExtended.Show(Resources.AccountNotAvailableMessage, Resources.MessageBoxSorryCaption,
                        MessageBoxButton.OKCancel, Properties.Resources.TalveTroAlert, false, Resources.ContactSupport, Resources.Cancel, true) == MessageBoxResult.OK)
                        BrowserHelper.OpenBrowser("", "https://support.example/Home/LiveChat?linkId=382", true);

                    break;

                case MessageBoxFor.Exception:
                    MessageBoxExtended.Show(Resources.Somethingwentwrong, Resources.MessageBoxSorryCaption,
                        MessageBoxButton.OK, Properties.Resources.TalveTroAlert, false, Resources.OK, "", true);
                    break;
            }
        }

        /// <summary>
        /// Only the Return key acts, and it calls AuthLogin directly without checking CanLogin.
        /// Other keys and non-keyboard events are ignored.
        /// </summary>
        public void KeyDownAction(ActionExecutionContext context)
        {
            var args = context.EventArgs as KeyEventArgs;

            if (args != null)
            {
                if (args.Key == Key.Return)
                    AuthLogin();
            }
        }

        #endregion

        #region Util
        /// <summary>
        /// Load token and user details from cache.
        /// </summary>
        /// <returns></returns>
        private async Task<bool> LoadTokenFromCache()
        {
            // Returns true when a usable token is now held: either unexpired, refreshed, or kept
            // after a refresh error that was not a rejection. Returns false when nothing is
            // cached, the token is blank, the refresh token is missing or expired, or loading
            // fails.
            try
            {
                if (!AuthTokenHelper.IsAuthTokenAvailableInCache() &&
                    !AuthTokenHelper.IsAuthTokenAvailableInRegCache())
                    return false;

                var cachedAuth = AuthTokenHelper.RetrieveAuthTokenFromCache();
                if (cachedAuth == null || string.IsNullOrWhiteSpace(cachedAuth.Token))
                    return false;

                // A default TokenGenerationTime is replaced with the current UTC time; every other
                // field is copied unchanged from the cache.
                var authToken = new Authentication
                {
                    Token = cachedAuth.Token,
                    ExpiresIn = cachedAuth.ExpiresIn,
                    TokenType = cachedAuth.TokenType,
                    RefreshTokenExpiresIn = cachedAuth.RefreshTokenExpiresIn,
                    UserId = cachedAuth.UserId,
                    RefreshToken = cachedAuth.RefreshToken,
                    TokenGenerationTime = cachedAuth.TokenGenerationTime == default
                        ? DateTime.UtcNow
                        : cachedAuth.TokenGenerationTime
                };

                // The token is registered with the helper before the expiry check, so a following
                // refresh works from the restored state.
                AuthTokenHelper.SetRetrievedTokenToAuthenticationManager(authToken);

                if (!authToken.IsTokenExpired)
                    return true;

                // Without a live refresh token an expired access token cannot be renewed. The
                // caller may still try TryRecoverSessionFromCache.
                if (string.IsNullOrWhiteSpace(authToken.RefreshToken) || authToken.IsRefreshTokenExpired)
                    return false;

                try
                {
                    await AuthTokenHelper.GenerateTokenFromRefreshToken(authToken.RefreshToken);
                }
                catch (TalveTroCoreException ex) when (ex.ErrorCode == TalveTroCoreException.TokenNotAvailable || ex.ErrorCode == TalveTroCoreException.RefreshTokenRejected)
                {
                    // After a rejected or unavailable refresh, the result depends on the refresh
                    // token fields checked again. If they still look valid, execution falls
                    // through to the final true.
                    if (string.IsNullOrWhiteSpace(authToken.RefreshToken) || authToken.IsRefreshTokenExpired)
                        return false;
                }
                catch (Exception ex)
                {
                    // Other refresh errors, such as network failures, still report success, so the
                    // restore keeps going with the existing token.
                    DiagnosticLog.Warning(ex, "Non-fatal exception suppressed");
                    return true;
                }

                return true;
            }
            catch (Exception ex)
            {
                DiagnosticLog.Warning(ex, "Non-fatal exception suppressed");
                return false;
            }
        }

        /// <summary>
        /// The decision depends only on whether the cached session has expired.
        /// </summary>
        private static bool ShouldClearTokenOnStartupFailure(Exception exception, string code)
        {
            return AuthTokenHelper.IsCachedSessionExpired();
        }

        /// <summary>
        /// Clears the cached login reply and settings file, logs the helper out and blanks the
        /// stored authentication JSON. It then reopens the grant-code gate, so the next code
        /// received starts a new login.
        /// </summary>
        private void ClearTokenFromCache()
        {
            ClearUserLoginDetailsFromCache();
            AuthTokenHelper.Logout();
            Settings.AuthenticationJson = string.Empty;
            Settings.SaveSettings();
            _shouldLoginRequestProcessed = true;
        }

        private void ClearUserLoginDetailsFromCache()
        {
            Common.loginReply = null;
            if (Common.UserSettings != null)
                Common.UserSettings.IsLoggedIn = false;

            // Waits for the settings-file clear to finish before returning, so the helper logout
            // that follows happens after it.
            Common.ClearSettingsFileOnLogoutAsync().GetAwaiter().GetResult();
        }
        /// <summary>
        /// Login or get user profile details
        /// </summary>
        /// <returns></returns>
        private async Task ProcessLoginRequest()
        {
            // Persists the logged-in-with-auth flags before the profile loads. It then picks the
            // VPN username: exactly one is used directly; with several, the one flagged
            // is_selected wins, or the user chooses in the switch-account dialog; with none, no
            // VPN user is set. Finally it calls DoLogin.
            Properties.Settings.Default.IsLoggedInWithAuth = true;
            Properties.Settings.Default.Save();
            Settings.IsUserloginWithAuthAfterUpdate = true;
            Settings.SaveSettings();
            await Common.ReadUserLoginDetail();
            await LoadUserProfileForLoginAsync();
           
            // A missing profile body stops the login with code 7001.
            if (Common.loginReply?.body == null)
            {
                IsLoading = false;
                ShowLoginFailureMessage(null, 7001.ToString());
                return;
            }

            Common.UserEmail = Common.loginReply.body.Email;
            AtomModel.Username = null;
            Common.SelectedVpnUsername = null;
            var vpnUsernames = Common.loginReply.body.VPNUsers;
            if (vpnUsernames != null && vpnUsernames.Count > 0)
            {
                // The first VPN user's defaults are applied here. SelectedVpnUsername is reset
                // again below and then chosen by how many users exist.
                Common.SetDefaultUserValues(vpnUsernames.FirstOrDefault());
            }
            else
            {
                AtomModel.Username = null;
            }


            // An empty client type, or "unpaid" in any letter case such as "Unpaid", marks the
            // user as unpaid.
            if (string.IsNullOrEmpty(Common.loginReply.body.ClientType) ||
                Common.loginReply.body.ClientType.Equals("unpaid", StringComparison.OrdinalIgnoreCase))
                Common.IsUnpaidUser = true;

            Common.VpnUsernames = Common.loginReply.body.VPNUsers;
            Common.SelectedVpnUsername = null;

            if (Common.VpnUsernames?.Count == 1)
            {
                Common.SelectedVpnUsername = Common.VpnUsernames?.FirstOrDefault();
                AtomModel.Username = Common.SelectedVpnUsername.username;
                Common.SetDefaultUserValues(Common.SelectedVpnUsername);
                if (!await ProcessLoginReply())
                {
                    // Every failed ProcessLoginReply branch clears the cache only if the session
                    // has expired, then stops the loader and leaves the form open.
                    if (AuthTokenHelper.IsCachedSessionExpired())
                    {
                        AuthTokenHelper.ShowLogoutReasonMessage(LogoutPopupReason.SessionCleared);
                        ClearTokenFromCache();
                    }
                    IsLoading = false;
                    return;
                }
            }
            else if (Common.VpnUsernames?.Count > 1)
            {
                // The first entry flagged is_selected is taken. When none is flagged, the user
                // must choose in the dialog.
                bool hasSelected =
                    Common.VpnUsernames != null &&
                    Common.VpnUsernames.Any() &&
                    Common.VpnUsernames.Any(x => x.is_selected);

                if (hasSelected)
                {
                    Common.SelectedVpnUsername = Common.VpnUsernames
                       .FirstOrDefault(x => x.is_selected);
                    AtomModel.Username = Common.SelectedVpnUsername.username;
                    Common.SetDefaultUserValues(Common.SelectedVpnUsername);
                    if (!await ProcessLoginReply())
                    {
                        if (AuthTokenHelper.IsCachedSessionExpired())
                        {
                            AuthTokenHelper.ShowLogoutReasonMessage(LogoutPopupReason.SessionCleared);
                            ClearTokenFromCache();
                        }
                        IsLoading = false;
                        return;
                    }

                }
                else
                {
                    // The dialog sets Common.SelectedVpnUsername or Common.SwitchAccountCancelled.
                    // Cancelling or choosing nothing ends the login with the form enabled.
                    ShowSwitchAccountWindow();
                    if (Common.SwitchAccountCancelled || Common.SelectedVpnUsername == null)
                    {
                        IsLoading = false;
                        return;
                    }
                    AtomModel.Username = Common.SelectedVpnUsername.username;
                    Common.SetDefaultUserValues(Common.SelectedVpnUsername);
                    if (!await ProcessLoginReply())
                    {
                        if (AuthTokenHelper.IsCachedSessionExpired())
                        {
                            AuthTokenHelper.ShowLogoutReasonMessage(LogoutPopupReason.SessionCleared);
                            ClearTokenFromCache();
                        }
                        IsLoading = false;
                        return;
                    }
                }
            }
            else
            {
                AtomModel.Username = null;
                Common.SelectedVpnUsername = null;

                // With no VPN users, the account email goes into Username for phone logins or
                // whenever an email is known.
                if (Common.loginReply.body.Method == LoginMethod.PHONE.ToString() ||
                    !string.IsNullOrWhiteSpace(Common.UserEmail))
                {
                    Username = Common.UserEmail;
                }
            }

            // Exceptions thrown by DoLogin propagate to the caller, whose catch shows the failure
            // dialog.
            await DoLogin();
        }

        /// <summary>
        /// Three cases. A cached profile during a restore, with a logged-in flag or without a
        /// network, is used as is. A cached profile on an online fresh login is applied, then a
        /// refresh is tried, and the cached one is kept if the refresh fails or is empty. With no
        /// cached profile, a token is ensured and the profile fetched, and errors propagate.
        /// </summary>
        private async Task LoadUserProfileForLoginAsync()
        {
            var cachedProfile = Common.UserSettings?.loginReply;
            var hasCachedProfile = HasUsableProfile(cachedProfile);
            var shouldUseCachedProfileWithoutBlockingNetwork =
                _fetchUserDetailsSource == FetchUserDetailsSource.already_logged_in ||
                (Common.UserSettings?.IsLoggedIn ?? false) ||
                !Utilities.IsNetworkInterfaceAvailable();

            if (hasCachedProfile && shouldUseCachedProfileWithoutBlockingNetwork)
            {
                ApplyCachedUserProfile(cachedProfile);
                return;
            }

            if (hasCachedProfile)
            {
                ApplyCachedUserProfile(cachedProfile);

                try
                {
                    var refreshedProfile = await _dialerToServerService.GetUserProfile();
                    if (HasUsableProfile(refreshedProfile))
                    {
                        Common.loginReply = refreshedProfile;
                        AtomModel.Profile = refreshedProfile;
                    }
                }
                catch (Exception ex)
                {
                    DiagnosticLog.Warning(ex, "Non-fatal exception suppressed");
                }
                return;
            }

            await GetToken();
            _fetchUserDetailsAction = FetchUserDetailsAction.user_info;
            try
            {
                Common.loginReply = await _dialerToServerService.GetUserProfile();
                // A null reply keeps the previous AtomModel.Profile. Common.loginReply is still
                // null then, so ProcessLoginRequest stops with code 7001.
                AtomModel.Profile = Common.loginReply ?? AtomModel.Profile;
            }
            catch (Exception ex)
            {
                throw;
            }
        }

        /// <summary>
        /// Usable means the profile and its body are both non-null.
        /// </summary>
        private static bool HasUsableProfile(ProfileReply profile)
        {
            return profile?.body != null;
        }

        private void ApplyCachedUserProfile(ProfileReply cachedProfile)
        {
            Common.loginReply = cachedProfile;
            AtomModel.Profile = cachedProfile;

            if (!string.IsNullOrEmpty(cachedProfile?.body?.Email))
            {
                Common.UserEmail = cachedProfile.body.Email;
            }
        }

        /// <summary>
        /// True when this login began from a cached session, or when user settings say the user was
        /// logged in.
        /// </summary>
        private bool IsRestoringSavedSession()
        {
            return _fetchUserDetailsSource == FetchUserDetailsSource.already_logged_in ||
                   (Common.UserSettings?.IsLoggedIn ?? false);
        }

        /// <summary>
        /// Only reports whether AtomModel.Password already holds a value; nothing is assigned here.
        /// </summary>
        private bool TryApplyCachedVpnPassword()
        {
            return !string.IsNullOrEmpty(AtomModel.Password);
        }

        /// <summary>
        /// Returns the cached access token only while its refresh token is unexpired. It returns
        /// null for a missing cache, a blank token or any error during retrieval.
        /// </summary>
        private static string TryGetCachedAccessTokenForSession()
        {
            try
            {
                var cachedAuth = AuthTokenHelper.RetrieveAuthTokenFromCache();
                if (cachedAuth == null || cachedAuth.IsRefreshTokenExpired)
                    return null;
                return string.IsNullOrWhiteSpace(cachedAuth.Token) ? null : cachedAuth.Token;
            }
            catch (Exception ex)
            {
                DiagnosticLog.Warning(ex, "Non-fatal exception suppressed");
                return null;
            }
        }

        /// <summary>
        /// Restore flow should keep working if a background token refresh fails.
        /// Prefer the currently cached access token before surfacing refresh errors.
        /// </summary>
        private async Task<string> GetTokenForSessionAsync()
        {
            // During a restore the cached token is returned first. Otherwise, or if none exists,
            // the helper provides the token. If that throws, a cached token is used as a fallback
            // before the exception is rethrown.
            if (IsRestoringSavedSession())
            {
                var cachedToken = TryGetCachedAccessTokenForSession();
                if (!string.IsNullOrWhiteSpace(cachedToken))
                    return cachedToken;
            }

            try
            {
                var authToken = await AuthTokenHelper.GetAuthToken();
                return authToken.Token;
            }
            catch (Exception ex)
            {
                var cachedFallback = TryGetCachedAccessTokenForSession();
                if (!string.IsNullOrWhiteSpace(cachedFallback))
                    return cachedFallback;
                throw;
            }
        }

        /// <summary>
        /// Its result is not used in LoadUserProfileForLoginAsync. The call only ensures the helper
        /// holds a valid token before the profile request.
        /// </summary>
        private async Task<string> GetToken()
        {
            var authToken = await AuthTokenHelper.GetAuthToken();
            return authToken.Token;
        }


        public string AutherizationCode { get; set; }

        #region OAuth2 Authentication Resolver

        #region Events Handler
        /// <summary>
        /// Asks the shell to bring back the login screen, as it does when a grant code arrives
        /// while this screen is inactive.
        /// </summary>
        public async void LaunchLoginScreen()
        {
            await _events.PublishOnUIThreadAsync(new OnViewActivateLoginScreenOnCancelRequest());
        }
        #endregion

        /// <summary>
        /// Accepts a grant code only when the gate is open, then closes the gate so duplicates are
        /// dropped. It stops the timeout, hides the button-loader state and reactivates the login
        /// screen if needed before the code exchange.
        /// </summary>
        private void App_OnNewAuthCodeRecieved(string authGrantcode)
        {
            try
            {
                if (_shouldLoginRequestProcessed == false)
                    return;

                _shouldLoginRequestProcessed = false;
                IsLoading = true;
                IsLoginViaButton = false;
                loginTimeoutTickCount = 0;
                dispatcherTimer.Stop();
                if (!IsActive)
                    LaunchLoginScreen();
                // GetAuthToken is async void, so this call returns before the exchange finishes.
                // Its errors are handled inside GetAuthToken, not by the catch here.
                GetAuthToken(authGrantcode);
            }
            catch
            {
                IsLoading = false;
            }
        }

        /// <summary>
        /// Exchanges the received code for a DTO through the helper and passes its grant code on to
        /// GenerateToken. A missing code or any failure stops loading and shows a dialog,
        /// defaulting to code 7000.
        /// </summary>
        public async void GetAuthToken(string code)
        {
            try
            {
                IsLoading = true;
                AuthTokenDTO authTokenDto = await AuthTokenHelper.GetAuthTokenFromCode(code);
                // AuthCode is dereferenced without a null check, so a DTO that has no AuthCode
                // throws here; the catch below then stops loading and shows the login failure.
                if (authTokenDto?.AuthCode.Code != null)
                {
                    GenerateToken(authTokenDto?.AuthCode.Code);
                }
                else
                {
                    IsLoading = false;
                    ShowLoginFailureMessage(null, 7000.ToString());
                }
            }
            catch (Exception ex)
            {
                IsLoading = false;
                string strCode = ExtractCodeFromException(ex);
                ShowLoginFailureMessage(ex?.GetInnerMostMessage(), strCode.IsStringNotNullorEmptyorWhitespace() ? strCode : 7000.ToString());
            }
        }

        /// <summary>
        /// Turns the grant code into tokens, takes the token's UserId as the device UUID and runs
        /// ProcessLoginRequest. On any failure it shows a dialog, clears the cache if the session
        /// expired and stops loading.
        /// </summary>
        public async void GenerateToken(string authGrantcode)
        {
            try
            {
                _grantCode = authGrantcode;
                IsLoading = true;
                dispatcherTimer.Stop();
                _fetchUserDetailsAction = FetchUserDetailsAction.access_token;
                await AuthTokenHelper.GenerateAuthToken(authGrantcode);
                // The UUID set here is later sent with the VPN password request in
                // ProcessLoginReply.
                AtomModel.UUID = (await AuthTokenHelper.GetAuthToken()).UserId;
                _fetchUserDetailsAction = null;
                await ProcessLoginRequest();
            }
            catch (Exception ex)
            {
                string code = ExtractCodeFromException(ex);
                if (code.IsStringNotNullorEmptyorWhitespace())
                    ShowLoginFailureMessage(ex?.GetInnerMostMessage(), code);
                else
                    ShowLoginFailureMessage(ex?.GetInnerMostMessage(), 7000.ToString());

                if (AuthTokenHelper.IsCachedSessionExpired())
                {
                    AuthTokenHelper.ShowLogoutReasonMessage(LogoutPopupReason.SessionCleared);
                    ClearTokenFromCache();
                }
                IsLoading = false;
            }
        }

        /// <summary>
        /// Abandons the browser wait: it stops the timeout, clears both loader states and asks the
        /// shell to show the screen for entering a code by hand.
        /// </summary>
        public async void ActivateAuthenticationCodeScreen()
        {
            dispatcherTimer.Stop();
            IsLoading = false;
            IsLoginViaButton = false;
            await _events.PublishOnUIThreadAsync(new OnViewAuthenticationCodeScreenRequest());
        }

        #endregion


        /// <summary>
        /// True only while loading and after the flag was set, which happens on the first timeout
        /// tick. For example, if IsLoading is false the getter returns false whatever the stored
        /// flag holds.
        /// </summary>
        public bool IsLoginViaButton
        {
            get
            {
                return IsLoading && _isLoginViaButton;
            }
            set
            {
                _isLoginViaButton = value;
                NotifyOfPropertyChange(() => IsLoginViaButton);
            }
        }

        #endregion
        #endregion
        #region Private
        #region Fields
        private bool _isLoginViaButton;
        #endregion

        #endregion

        /// <summary>
        /// Both flags are reset to false each time the screen activates; their setters are private.
        /// </summary>
        public bool HasOAuth2UrlBeenSet { get; private set; }
        public bool HasLoginCallbackUrlBeenSet { get; private set; }

        #region IHandle
        /// <summary>
        /// Handles a grant code delivered as a message. It records code as the source, starts SDK
        /// initialization without awaiting it, opens the gate and passes the code to
        /// App_OnNewAuthCodeRecieved.
        /// </summary>
        public void Handle(OnLoginWithGrantCodeRequest request)
        {
            IsLoading = true;
            dispatcherTimer.Stop();
            IsLoginViaButton = false;
            _fetchUserDetailsSource = FetchUserDetailsSource.code;
            _shouldLoginRequestProcessed = true;
            EnsureSdkInitializedAsync();
            App_OnNewAuthCodeRecieved(request.GrantCode);
        }

        #endregion
        #region Login Errors

        /// <summary>
        /// A code that is not numeric parses as 0. Codes from 8000 to 8999 show no dialog; any
        /// other code shows the generic message with the code appended. For example, "7001" shows
        /// the message followed by " (7001)", while "8123" shows nothing. Choosing the second
        /// button opens live-chat support.
        /// </summary>
        private void ShowLoginFailureMessage(string internalError, string code)
        {
            _ = int.TryParse(code, out int numericCode);
            internalError = internalError ?? Resources.LoginFailureErrorMessage;
            string message = Resources.LoginFailureErrorMessage;
            if (code.IsStringNotNullorEmptyorWhitespace())
                message += $" ({code})";

            if (numericCode < 8000 || numericCode >= 9000)
            {
                switch (MessageBoxExtended.Show(message, Resources.MessageBoxAlertCaption,
                    MessageBoxButton.YesNo, Properties.Resources.TalveTroAlert, false, Resources.LoginFailureErrorButtonText, Resources.TalkToSupport, true))
                {
                    case MessageBoxResult.None:
                        break;
                    case MessageBoxResult.Cancel:
                    case MessageBoxResult.No:
                        BrowserHelper.OpenBrowser("", "https://support.example/Home/LiveChat?linkId=382", false);
                        break;
                    default:
                        break;
                }
            }
        }

        /// <summary>
        /// Returns a TalveTroCoreException's ErrorCode as text when it is positive; otherwise it
        /// returns an empty string. For example, an ErrorCode of 0 gives an empty string.
        /// </summary>
        private string ExtractCodeFromException(Exception exception)
        {
            string code = string.Empty;
            // Matches the exact type only, so a subclass of TalveTroCoreException yields no code.
            // The caller then uses its default code, 7000 or 7001.
            if (exception.GetType() == typeof(TalveTroCoreException))
            {
                var zallanixEx = exception as TalveTroCoreException;

                if (zallanixEx?.ErrorCode > 0)
                    code = zallanixEx.ErrorCode.ToString();
            }
            return code;
        }

        #endregion
    }
}
