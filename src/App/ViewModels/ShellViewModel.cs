/*
 * Acts as the application shell: it hosts one active screen at a time, moving from a splash screen
 * to authentication, to the code screen, and on to the dashboard. It does this in response to
 * event-aggregator messages that it subscribes to on construction. Logout, forced logout and exit
 * requests, along with tray-icon and toast events, all pass through here. They share static state
 * in Common, AtomModel and the persisted settings. Exiting first hides the window, saves the
 * user's disconnect choice and settings, then shuts down, optionally starting a launcher first.
 * Closing the window only hides it to the tray.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Forms;
using Caliburn.Micro;
using Microsoft.Toolkit.Uwp.Notifications;
using Newtonsoft.Json;
using TalveTro.App.Helper;
using TalveTro.App.Models;
using TalveTro.App.Properties;
using TalveTro.App.UserControls;
using TalveTro.Entity.Models;
using TalveTro.Entity.Models.DTO;
using TalveTro.Service.Contracts;
using TalveTro.Service.Helper;
using TalveTro.Common.Logging;
using MessageBox = System.Windows.MessageBox;
using Application = System.Windows.Application;
using Screen = Caliburn.Micro.Screen;
namespace TalveTro.App.ViewModels
{
public class ShellViewModel : Conductor<Screen>.Collection.OneActive, IHandle<OnLoginAttemptMessage>, IHandle<OnViewAuthenticationCodeScreenRequest>, IHandle<OnViewActivateLoginScreenOnCancelRequest>, IHandle<OnShowOverlay>, IHandle<OnLogoutAttemptMessage>, IHandle<OnAppExitRequest>, IHandle<OnForcedLogoutRequest>, IHandle<OnNavigateToUrl>
    {
        private IEventAggregator _eventAggregator;
        private IAtomService _atomService;
        private bool _isLoggedIn;
        private bool _flowRTL;
        private bool _ShowOverlay;
        /// <summary>
        /// Guards the forced-logout handler against re-entry. It is set before that handler's first
        /// await and cleared in its finally block, so a second request that arrives during a token
        /// refresh returns at once.
        /// </summary>
        private bool _isHandlingForcedLogout;

        public ShellViewModel(
            IEventAggregator eventAggregator,
            IAtomService atomService,
            ICachingService cachingService,
            ISettingsProvider settings)
        {
            _eventAggregator = eventAggregator;
            // Subscribing here is what routes every message type in the IHandle list to this
            // instance. The static message-box classes get the same aggregator so the dialogs they
            // show can publish messages too.
            _eventAggregator.Subscribe(this);
            MessageBoxExtended.EventAggregator = eventAggregator;
            MessageBoxExtendedVerticalButton.EventAggregator = eventAggregator;
            MessageBoxExtendedThreeVerticalButton.EventAggregator = eventAggregator;
            _atomService = atomService;
            CachingService = cachingService;
            Settings = settings;

            // The tray exit menu and tray mouse-up are raised through static events on Common, so
            // these handlers stay attached for the lifetime of the process.
            Common.exitEventHandler += OnTrayContextMenuExit_Click;
            Common.NotifyIcon_MouseUp += NotifyIcon_MouseUp;

            ToastNotificationManagerCompat.OnActivated += ToastNotificationManagerCompat_OnActivated;
            Common.InitializeTrayIcon();

            // Cache initialisation runs on a pool thread so the constructor returns without
            // waiting for it. Any exception it throws is not observed here.
            Task.Run(() =>
            {
                CachingService.Initialize();
            });
        }

        private void ToastNotificationManagerCompat_OnActivated(ToastNotificationActivatedEventArgsCompat e)
        {
            // This argument is the one attached to the toast button shown by CanClose. Any other
            // argument, or a null event, is ignored.
            if (e?.Argument == "minimize_to_tray")
            {
                _eventAggregator.PublishOnUIThreadAsync(new OnChangeShowMinimizeToTrayNotificationSetting());
            }
        }

        protected override async void OnViewLoaded(object view)
        {
            base.OnViewLoaded(view);
            Application.Current.MainWindow.Title = App.AppName;
            // The window stays hidden until CenterWindow has computed its position and sets
            // IsShowWindow back to true.
            IsShowWindow = false;
            ActivateItem(IoC.Get<SplashViewModel>());

            var window = Application.Current.MainWindow;
            if (window != null)
            {
                window.UpdateLayout();
                // Yielding at Loaded priority lets pending layout passes finish, so ActualWidth
                // and ActualHeight are filled in before CenterWindow reads them.
                await Application.Current.Dispatcher
                    .InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.Loaded)
                    .Task.ConfigureAwait(true);
                window.UpdateLayout();
            }

            CenterWindow();
            await Common.EnsureSettingsFileAsync().ConfigureAwait(true);

            // The P2P ranking file is read off the UI thread and not awaited, so the rankings may
            // still be unset when the authentication screen appears.
            _ = Task.Run(() => GetCountryTagsAndRank());
            Application.Current.MainWindow.Activated += MainWindow_Activated;
            // The Activated handler is detached when the window closes so the window no longer
            // holds this view model through that event.
            Application.Current.MainWindow.Closing += (s, e) => Application.Current.MainWindow.Activated -= MainWindow_Activated;

            // The splash screen stays visible for at least 1.5 seconds before the authentication
            // screen replaces it.
            await Task.Delay(1500);
            ActivateItem(IoC.Get<AuthenticationViewModel>());
            CenterWindow();
        }

        /// <summary>
        /// Registers the running version when none is recorded. It re-registers only when the
        /// recorded version is strictly lower. Equal or higher recorded versions leave the
        /// registration untouched.
        /// </summary>
        public void RegisterInstalledVersion()
        {
            string exeName = TalveTro.Service.Helper.Common.ExeName;
            string lastInstalledVersion = Utilities.GetLastAppVersion(exeName);
            string currentVersion = TalveTro.Service.Helper.Common.ProductVersion;

            if (string.IsNullOrEmpty(lastInstalledVersion))
            {
                Utilities.RegisterProgram(exeName, currentVersion);
                return;
            }

            // Only the text before the first hyphen is compared, so "2.3.1-beta" is read as 2.3.1.
            // A remainder that Version cannot parse makes its constructor throw, and nothing here
            // catches it.
            string[] lastInstalledVersionParts = lastInstalledVersion.Split('-');
            Version lastVersion = new Version(lastInstalledVersionParts[0]);

            string[] currentVersionParts = currentVersion.Split('-');
            Version installVersion = new Version(currentVersionParts[0]);

            // Example: a recorded "2.3.0" against a current "2.3.1-rc" gives CompareTo < 0, so the
            // old entry is removed and "2.3.1-rc" is registered in full, suffix included.
            if (lastVersion.CompareTo(installVersion) < 0)
            {
                Utilities.RemoveProgram(exeName);
                Utilities.RegisterProgram(exeName, currentVersion);
            }
        }

        private void MainWindow_Activated(object sender, EventArgs e)
        {
            Common.ShowAppFromTaskBar();
        }

        public bool IsLoggedIn
        {
            get { return _isLoggedIn; }
            set
            {
                _isLoggedIn = value;
                NotifyOfPropertyChange(() => IsLoggedIn);
            }
        }

        public bool FlowRTL
        {
            get => _flowRTL;
            set
            {
                _flowRTL = value;
                NotifyOfPropertyChange(() => FlowRTL);
            }
        }

        /// <summary>
        /// The flags are checked in priority order: ShowLogin wins over IsLoginSuccessful, which
        /// wins over ShowCodeScreen. IsCenter is applied separately and can combine with any of
        /// them.
        /// </summary>
        public void Handle(OnLoginAttemptMessage message)
        {
            if (message.ShowLogin)
            {
                ActivateItem(IoC.Get<AuthenticationViewModel>());
            }
            else if (message.IsLoginSuccessful)
            {
                Common.ShowAppFromTaskBar();
                ActivateItem(IoC.Get<DashboardViewModel>());
                IsLoggedIn = true;
                // The login state is kept in two places: the bindable IsLoggedIn here and the
                // static AtomModel flag that the forced-logout handler checks.
                AtomModel.IsLoggedIn = true;
            }
            else if (message.ShowCodeScreen)
            {
                Common.ShowAppFromTaskBar();
                ActivateItem(IoC.Get<AuthenticationCodeViewModel>());
            }

            if (message.IsCenter)
            {
                CenterWindow();
            }
        }

        public void Handle(OnViewAuthenticationCodeScreenRequest request)
        {
            ActivateItem(IoC.Get<AuthenticationCodeViewModel>());
        }

        public async void Handle(OnLogoutAttemptMessage message)
        {
            // The 3-second wait comes before the tray's connect and recent-location entries are
            // removed and the settings are saved. After that, a real logout runs only if
            // IsLogoutUser is also set.
            if (message.ClearTrayIcon)
            {
                await Task.Delay(3000);
                Common.RemoveMenuItem("connect");
                Common.RemoveRecentsFromTrayOnLogout();
                await Common.SaveSettings(true);
            }
            if (message.IsLogoutUser)
            {
                Logout();
            }
        }

        public void Handle(OnViewActivateLoginScreenOnCancelRequest request)
        {
            ActivateItem(IoC.Get<AuthenticationViewModel>());
        }

        public bool ShowOverlay
        {
            get { return _ShowOverlay; }
            set
            {
                _ShowOverlay = value;
                NotifyOfPropertyChange(() => ShowOverlay);
            }
        }

        public void Handle(OnShowOverlay message)
        {
            ShowOverlay = message.ShowOverlayScreen;
        }

        public void Handle(OnNavigateToUrl request)
        {
            NavigateTo(request?.UrlName);
        }

        public void Handle(OnAppExitRequest request)
        {
            if (request.ShouldDisconnect)
            {
                QuitAndDisconnect(request.ShouldRelaunch);
            }
            else
            {
                QuitAndDontDisconnect(request.ShouldRelaunch);
            }
        }

        /// <summary>
        /// The session is recovered in stages. First the cached session is tried. Then, if the
        /// cache has not expired, a refresh with its refresh token is attempted. Only when both are
        /// unavailable is the user logged out.
        /// </summary>
        public async void Handle(OnForcedLogoutRequest request)
        {
            // Ignored while another forced logout is in progress, and when nobody is logged in, so
            // repeated expiry notices do not stack up dialogs.
            if (_isHandlingForcedLogout || !AtomModel.IsLoggedIn)
            {
                return;
            }

            _isHandlingForcedLogout = true;
            try
            {
                if (AuthTokenHelper.TryRecoverSessionFromCache())
                {
                    return;
                }

                if (!AuthTokenHelper.IsCachedSessionExpired())
                {
                    try
                    {
                        var cached = AuthTokenHelper.RetrieveAuthTokenFromCache();
                        if (!string.IsNullOrWhiteSpace(cached?.RefreshToken))
                        {
                            // A successful refresh returns without logging out. If the cached
                            // entry has no refresh token, control falls through to the forced
                            // logout below.
                            await AuthTokenHelper.GenerateTokenFromRefreshToken(cached.RefreshToken);
                            return;
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failure while reading the cache or refreshing is logged and the user
                        // stays logged in. The forced logout is reached only without an exception.
                        DiagnosticLog.Warning(ex);
                        return;
                    }
                }

                Logout(isForced: true);
            }
            finally
            {
                _isHandlingForcedLogout = false;
            }
        }

        public void ChangeFlow()
        {
            FlowRTL = !FlowRTL;
        }

        /// <summary>
        /// Maps a case-insensitive key to a destination. A null or unknown key leaves the target
        /// empty, and that empty string is still passed to OpenBrowser. Both member-area keys
        /// resolve to the same address.
        /// </summary>
        public void NavigateTo(string urlName)
        {
            var navigateToUrl = string.Empty;
            switch (urlName?.ToLower())
            {
                case "urlchat":
                    navigateToUrl = "https://www.portal.example/Home/LiveChat?linkId=382";
                    break;
                case "urlfaq":
                    navigateToUrl = "https://vpn.portal.example/#faqs";
                    break;
                case "loginscreensignup":
                    navigateToUrl = "https://vpn.portal.example/#account";
                    break;
                case "urlmemberarea":
                    navigateToUrl = "https://vpn.portal.example/";
                    break;
                case "urlmemberareasupportticket":
                    navigateToUrl = "https://vpn.portal.example/";
                    break;
            }

            BrowserHelper.OpenBrowser(url: navigateToUrl);
        }

        /// <summary>
        /// A forced logout skips every confirmation: it disconnects an active connection, shows the
        /// session-expired message and logs out. A user-requested logout always asks first, with
        /// wording that depends on whether a connection is active or being set up.
        /// </summary>
        public async void Logout(bool isForced = false)
        {
            if (isForced)
            {
                if (AtomModel.IsConnected)
                {
                    _atomService.Disconnect(isAppExiting: true);
                }
                AuthTokenHelper.ShowSessionExpiredMessage();
                DoLogout();
                return;
            }
            else
            {
                if (AtomModel.IsConnected || AtomModel.IsConnecting)
                {
                    var message = Properties.Resources.LogoutOnConnected;
                    Common.ShowAppFromTaskBar();
                    MessageBoxResult messageBoxResult = MessageBoxExtended.Show(message, Properties.Resources.Warning, MessageBoxButton.YesNo, Properties.Resources.TalveTroAlert, false, Properties.Resources.Logout, Properties.Resources.Cancel);
                    // Either Yes or OK counts as confirmation, since the custom dialog may report
                    // acceptance as either. Any other result cancels the logout without side
                    // effects.
                    if (messageBoxResult == MessageBoxResult.Yes || messageBoxResult == MessageBoxResult.OK)
                    {
                        // A connection that is still only connecting is not disconnected here.
                        // DoLogout checks IsConnected again later.
                        if (AtomModel.IsConnected)
                        {
                            _atomService.Disconnect(isAppExiting: true);
                        }
                        DoLogout();
                        return;
                    }
                    return;
                }
                else
                {
                    var messageBoxResult = MessageBoxExtended.Show(Properties.Resources.LogoutPopupDescription, Properties.Resources.Caution, MessageBoxButton.YesNo, Properties.Resources.TalveTroAlert, false, Properties.Resources.Yes, Properties.Resources.No);
                    if (messageBoxResult == MessageBoxResult.Yes || messageBoxResult == MessageBoxResult.OK)
                    {
                        DoLogout();
                    }
                    return;
                }
            }
        }

        /// <summary>
        /// Resets every per-user flag, cached profile and pane session before any await. The screen
        /// switch after the first await therefore starts from a logged-out state.
        /// </summary>
        public async void DoLogout()
        {
            Common.UtcError = null;
            Common.IsFromLogout = true;
            Common.UserPressedLogout = true;
            IsLoggedIn = false;
            AtomModel.IsLoggedIn = false;
            Common.IsExpiredUser = false;
            Common.IsUnpaidUser = false;
            Common.IsDisabledUser = false;
            Common.IsInActiveUser = false;
            Common.KillMessageBoxIsBusy = false;
            AtomModel.Profile = new ProfileReply();
            AtomModel.BeforeConnectionLocation = string.Empty;
            AtomModel.AfterConnectionLocation = string.Empty;
            Common.LoadFastestServer = true;
            Common.IsUserLoggedOut = true;
            LocationDataLoader.Invalidate();
            QuickConnectViewModel.ResetAutoConnectOnLaunch();
            CountriesConnectViewModel.ResetLocationsPaneSession();
            SettingsViewModel.ResetSettingsPaneSession();
            ProfileViewModel.ResetProfilePaneSession();

            if (AtomModel.IsConnected)
            {
                _atomService.Disconnect(isAppExiting: true);
            }
            // The username survives logout only when RememberMe is set. The password is always
            // cleared, both here and in AtomModel.
            Settings.Username = Properties.Settings.Default.RememberMe == true ? Settings.Username : string.Empty;
            Settings.Password = string.Empty;

            AtomModel.Password = string.Empty;

            AtomModel.IsBannerManuallyClosed = false;
            Properties.Settings.Default.IsLoggedInWithAuth = false;
            Settings.AuthenticationJson = null;
            Properties.Settings.Default.Save();
            AuthTokenHelper.Logout();
            AuthTokenHelper.DeleteTheTokenCache();
            // The settings file is cleared once before the authentication screen is shown and
            // again after the 5-second wait. The tray entries are also removed only after that
            // wait, while the screen shows its loading state.
            await Common.ClearSettingsFileOnLogoutAsync();
            // IsReinitialize is false, so subscribers are told that the user changed without being
            // asked to reinitialise.
            _eventAggregator.PublishOnUIThread(new OnUserSwitchedRequest() { IsReinitialize = false });
            var authViewModel = IoC.Get<AuthenticationViewModel>();
            authViewModel.IsLoading = true;
            ActivateItem(authViewModel);
            await Task.Delay(5000);
            Common.RemoveMenuItem("connect");
            Common.RemoveRecentsFromTrayOnLogout();
            await Common.ClearSettingsFileOnLogoutAsync();
            authViewModel.IsLoading = false;
        }

        /// <summary>
        /// Closing the main window only hides it while it stays shown in the taskbar. The callback
        /// is not called, so the close does not go ahead.
        /// </summary>
        public override void CanClose(Action<bool> callback)
        {
            Application.Current.MainWindow.WindowState = WindowState.Minimized;
            Application.Current.MainWindow.Visibility = Visibility.Hidden;
            Application.Current.MainWindow.ShowInTaskbar = true;

            // The minimise-to-tray toast is skipped once an exit has begun and whenever the user
            // has turned that notification off. Its button argument matches the check in the toast
            // activation handler.
            if (!Common.AppIsExiting && Common.UserSettings.IsShowMinimizeToTrayNotification)
            {
                Common.ShowToastWithButton(
                    Properties.Resources.AppTitle,
                    Properties.Resources.MinimizeToTrayNotification,
                    Properties.Resources.MinimizeToTrayNotificationButton,
                    "minimize_to_tray");
            }
        }

        private void OnTrayContextMenuExit_Click(object sender, EventArgs e)
        {
            // IsAppClosing is saved before any dialog is shown, so it is already stored even if
            // the user later dismisses the exit prompt.
            Properties.Settings.Default.IsAppClosing = true;
            Properties.Settings.Default.Save();

            if (AtomModel.IsConnected || AtomModel.IsConnecting)
            {
                var message = Properties.Resources.ExitMessage;
                Common.ShowAppFromTaskBar();

                // When "don't show again" is set, the stored QuitAndDisconnect choice decides
                // instead of a prompt. QuitAndDisconnect and QuitAndDontDisconnect both store the
                // user's choice for the next exit.
                if (Common.UserSettings.IsDontShowMessageAgain == false)
                {
                    var action = MessageBoxExtended.Show(message, Properties.Resources.MessageBoxCaptionExitNotification, MessageBoxButton.YesNo, Properties.Resources.TalveTroAlert, false, Properties.Resources.Yes, Properties.Resources.No, true, false, false, false, false, true);

                    // None means the dialog was dismissed without a choice, so the exit is
                    // abandoned and AppIsExiting is not set.
                    if (action == MessageBoxResult.None)
                    {
                        return;
                    }
                    else if (action == MessageBoxResult.Yes)
                    {
                        QuitAndDisconnect();
                    }
                    else
                    {
                        QuitAndDontDisconnect();
                    }
                }
                else
                {
                    if (Common.UserSettings.QuitAndDisconnect == true)
                    {
                        QuitAndDisconnect();
                    }
                    else
                    {
                        QuitAndDontDisconnect();
                    }
                }
            }
            else
            {
                // With no active or pending connection there is nothing to ask about, so the app
                // saves its settings, shows the background-process toast, removes the tray icon
                // and shuts down.
                Properties.Settings.Default.Save();
                ShowNotificationOnAppExit();
                Common.NotifyIcon.Dispose();
                System.Windows.Application.Current.Shutdown();
            }
            Common.AppIsExiting = true;
        }

        /// <summary>
        /// The order matters: the window is hidden, the choice is saved, the VPN is disconnected,
        /// and then the 5-second wait gives the disconnect time to proceed before shutdown.
        /// </summary>
        private void QuitAndDisconnect(bool isRelaunch = false)
        {
            MinimizeToTray();
            Common.UserSettings.QuitAndDisconnect = true;
            Common.SaveSettings(true);
            _atomService.Disconnect(isAppExiting: true);
            ApplyDelay(5);
            Properties.Settings.Default.Save();
            ExitApp(isRelaunch);
            Common.NotifyIcon.Dispose();
        }

        /// <summary>
        /// Same sequence as QuitAndDisconnect but leaves the connection up and skips the wait.
        /// </summary>
        private void QuitAndDontDisconnect(bool isRelaunch = false)
        {
            MinimizeToTray();
            Common.UserSettings.QuitAndDisconnect = false;
            Common.SaveSettings(true);
            Properties.Settings.Default.Save();
            ExitApp(isRelaunch);
            Common.NotifyIcon.Dispose();
        }

        /// <summary>
        /// When no relaunch is requested, the app just shuts down and shows the background-process
        /// toast.
        /// </summary>
        private static void ExitApp(bool isRelaunch)
        {
            if (isRelaunch)
            {
                try
                {
                    string appDir = Path.GetDirectoryName(System.Windows.Application.ResourceAssembly.Location);
                    string launcherPath = Path.Combine(appDir, "TALVETRO.Launcher.exe");
                    if (!File.Exists(launcherPath))
                    {
                        // Falls back to the mixed-case launcher name when the upper-case file is
                        // not present in the application directory.
                        launcherPath = Path.Combine(appDir, "TalveTro.Launcher.exe");
                    }
                    // The launcher is started only when its signature matches the expected signer
                    // subject. If the check fails, the app still shuts down, without a relaunch,
                    // because the callers have already hidden the window and drop the tray icon.
                    if (!TalveTro.Common.Security.SecureProcess.StartExecutable(
                        launcherPath,
                        "none",
                        appDir,
                        requireAuthenticode: true,
                        expectedPublisher: "Northwind Networks"))
                    {
                        // Security: do NOT fall back to running the launcher path
                        // unverified — that's how a planted exe could escalate.
                        System.Windows.Application.Current?.Shutdown();
                        return;
                    }
                }
                catch (Exception ex)
                {
                    // A failure while locating or starting the launcher is logged, and control
                    // continues to the normal shutdown below.
                    DiagnosticLog.Warning(ex);
                }
            }
            // Reached both after a successful launcher start and when no relaunch was asked for.
            // The exit toast is shown only in the second case.
            System.Windows.Application.Current?.Shutdown();
            if (!isRelaunch)
            {
                ShowNotificationOnAppExit();
            }
        }

        private static void ShowNotificationOnAppExit()
        {
            Common.ShowToast(Properties.Resources.AppTitle, Properties.Resources.BackgroundProcessesNotification);
        }

        /// <summary>
        /// Spins on the calling thread until the given number of seconds of UTC time has passed, so
        /// nothing else on that thread runs meanwhile. For example, ApplyDelay(5) returns after at
        /// least five seconds.
        /// </summary>
        private void ApplyDelay(int seconds)
        {
            DateTime start = DateTime.UtcNow;
            bool elapsed = false;

            while (elapsed == false)
            {
                if ((DateTime.UtcNow - start).TotalSeconds >= seconds)
                {
                    elapsed = true;
                }
            }
        }
        private void ShowLoader(bool show)
        {
            Task.Run(async () =>
            {
                await _eventAggregator.PublishOnUIThreadAsync(new OnShowLoader() { ShowLoader = show }); ;
            });
        }
        private void NotifyIcon_MouseUp(object sender, MouseEventArgs e)
        {
            try
            {
                // Only a left-button release restores the window. Other buttons are left to the
                // tray icon's own menu handling.
                if (e.Button == MouseButtons.Left)
                {
                    Common.ShowAppFromTaskBar();
                }
            }
            catch (Exception ex)
            {
                DiagnosticLog.Warning(ex);
            }
        }

        bool _isShowWindow;
        public bool IsShowWindow
        {
            get { return _isShowWindow; }
            set
            {
                _isShowWindow = value;
                NotifyOfPropertyChange(() => IsShowWindow);
            }
        }

        double _windowLeft;
        public double WindowLeft
        {
            get { return _windowLeft; }
            set
            {
                _windowLeft = value;
                NotifyOfPropertyChange(() => WindowLeft);
            }
        }

        double _windowTop;
        public double WindowTop
        {
            get { return _windowTop; }
            set
            {
                _windowTop = value;
                NotifyOfPropertyChange(() => WindowTop);
            }
        }

        public ICachingService CachingService { get; }
        public ISettingsProvider Settings { get; }

        private void CenterWindow()
        {
            var mainWindow = Application.Current?.MainWindow;
            if (mainWindow == null) return;

            // Falls back from the measured size to the declared size, then to 885 by 636, when the
            // window has not been measured yet.
            double assumedWidth = mainWindow.ActualWidth > 0 ? mainWindow.ActualWidth : (mainWindow.Width > 0 ? mainWindow.Width : 885);
            double assumedHeight = mainWindow.ActualHeight > 0 ? mainWindow.ActualHeight : (mainWindow.Height > 0 ? mainWindow.Height : 636);

            var workArea = SystemParameters.WorkArea;
            // Example: for a 1920-wide work area at Left 0 and a width of 885, Left is (1920 -
            // 885) / 2 = 517.5. For a height of 1040 and a window height of 636, Top is (1040 -
            // 636) / 2 = 202. The work-area offset keeps this right when the taskbar sits on the
            // left or top.
            WindowLeft = (workArea.Width - assumedWidth) / 2 + workArea.Left;
            WindowTop = (workArea.Height - assumedHeight) / 2 + workArea.Top;
            // This is the step that makes the window visible again after OnViewLoaded hid it.
            IsShowWindow = true;
        }

        public void MinimizeToTray()
        {
            try
            {
                if (Application.Current != null)
                {
                    // The window is minimised both before and after it is hidden, and it is
                    // removed from the taskbar so that only the tray icon remains.
                    Application.Current.MainWindow.WindowState = WindowState.Minimized;
                    Application.Current.MainWindow.ShowInTaskbar = false;
                    Application.Current.MainWindow.Hide();
                    Application.Current.MainWindow.WindowState = WindowState.Minimized;
                    Application.Current.MainWindow.Visibility = Visibility.Hidden;
                }
            }
            catch (Exception ex)
            {
                DiagnosticLog.Warning(ex);
            }
        }

        /// <summary>
        /// Unlike MinimizeToTray, this keeps the taskbar button and leaves the window visible in
        /// its minimised state.
        /// </summary>
        public void MinimizeToTaskBar()
        {
            try
            {
                Application.Current.MainWindow.WindowState = WindowState.Minimized;
                Application.Current.MainWindow.ShowInTaskbar = true;
            }
            catch (Exception ex)
            {
                DiagnosticLog.Warning(ex);
            }
        }
        public void GetCountryTagsAndRank()
        {
            try
            {
                // If the file is missing or is not valid JSON, the error is logged and the current
                // p2P_CountryRankings value stays as it was.
                Common.p2P_CountryRankings = JsonConvert.DeserializeObject<P2pCountryRanking>(File.ReadAllText(Path.Combine(Common.ApplicationRootPath, "countries_p2p_sorting.json")));
            }
            catch (Exception ex)
            {
                DiagnosticLog.Warning(ex);
            }
        }
    }
}
