/*
 * Runs the main screen after login as a Caliburn.Micro conductor: it holds two menu lists, keeps
 * one screen active, and turns event-aggregator messages into bindable banner, loader and
 * troubleshooting state. Menu clicks, navigation requests and redirect helpers move between
 * screens, and most of them set one selection index while clearing the other to -1. Showing the
 * troubleshooting panel runs TroubleShoot, which refetches the profile and raises outcome flags;
 * UtcTitle, UtcDesc, PrimaryCtaText and PrimaryCTA read those flags in a fixed priority. An
 * OnAutoConnecAfterAppLaunch message starts a guarded auto-connect that loads protocols and
 * locations, waits for the dashboard, then connects to a recent, recommended or specific location.
 * Much of the shared state sits in the static AtomModel and Common members, which other screens
 * also read and write.
 */
using Caliburn.Micro;
using MahApps.Metro.Controls;
using TalveTro.App.Extension;
using TalveTro.App.Helper;
using TalveTro.App.Interface;
using TalveTro.App.Models;
using TalveTro.App.Properties;
using TalveTro.App.UserControls;
using TalveTro.Common.Logging;
using TalveTro.Common.Security;
using TalveTro.Entity.Enums;
using Action = System.Action;
using TalveTro.Entity.Models;
using TalveTro.Service.Contracts;
using TalveTro.Service.Helper;
using System;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace TalveTro.App.ViewModels
{
    /// <summary>
    /// A OneActive conductor has exactly one active child screen at a time. Each IHandle interface
    /// listed here is called by the aggregator that the constructor subscribes to.
    /// </summary>
    public class DashboardViewModel : Conductor<object>.Collection.OneActive, IHandle<OnLoginAttemptMessage>, IHandle<OnErrorMessage>, IHandle<OnShowLoader>, IHandle<OnShowSwitchAccountLoader>, IHandle<OnShowFetchingUserNamesLoader>, IHandle<OnShowInitializingSdkLoader>, IHandle<NavigateToRequest>, IHandle<ConnectionRequest>, IHandle<OnUserSwitchedRequest>, IHandle<OnAutoConnecAfterAppLaunch>
    {
        private IAtomService _atomService;
        private IDialerToServerService _dialerToServerService;
        /// <summary>
        /// This is the only aggregator the constructor subscribes to. Messages published on it,
        /// including the ones this class publishes itself, come back through the Handle overloads.
        /// </summary>
        private IEventAggregator _eventAggregator;
        /// <summary>
        /// The constructor fills this field from the injected argument, while the public
        /// CountriesConnectViewModel property is filled from IoC. Auto-connect and
        /// RedirectToLocation use the field; Home, TryLocation and LogoutUtc use the property, so
        /// check both when changing either.
        /// </summary>
        private CountriesConnectViewModel _countriesConnectViewModel;
        private SettingsViewModel _settingsViewModel;
        /// <summary>
        /// Used only for publishing, in actioncta. Navigation and logout requests are sent through
        /// it.
        /// </summary>
        private IEventAggregator _events;
        public CountriesConnectViewModel CountriesConnectViewModel { get; set; }
        public QuickConnectViewModel QuickConnectViewModel { get; }

        /// <summary>
        /// Set in OnActivate. Handle(ConnectionRequest) acts only when this field points at the
        /// handling instance, so only the most recently activated dashboard answers a connection
        /// request.
        /// </summary>
        private static DashboardViewModel _lastDashboardViewModelInstance;
        /// <summary>
        /// Set to 1 while an auto-connect run is active and back to 0 in its finally block, always
        /// through Interlocked. It is static, so the guard covers every instance.
        /// </summary>
        private static int _autoConnectInProgress;
        public static DashboardViewModel ActiveInstance => _lastDashboardViewModelInstance;
        /// <summary>
        /// -1 means no option-menu entry is selected. It starts that way because the dashboard,
        /// main index 0, is shown first.
        /// </summary>
        private int _customSelectedOptionsItemIndex = -1;
        private bool _ShowInitializingSdkLoader = true;
        private bool _isShowUtcButtons = true;
        private string _version = TalveTro.Service.Helper.Common.ProductVersion;
        /// <summary>
        /// Default heading for the troubleshooting panel. CompleteSdkTraySetup replaces it with the
        /// application-error heading when SDK initialisation failed.
        /// </summary>
        private string _TroubleshootTitle = Resources.UnabletoConnectHeading;
        private int _customSelectedItemIndex;
        private bool _isError;
        private bool _OnFav;
        private bool _ShowSwitchAccountLoader;
        private bool _ShowFetchingUserNamesLoader;
        private bool _ShowLoaderForAtomInstallation;
        private bool _ShowOverlay;
        private string _backgroundColor;
        private bool _showCloseButton;
        private string _message;
        private string _heading;
        private string _actionButtonText;
        private string _actionButtonUrl;
        private string _action;
        /// <summary>
        /// Copied from the last OnErrorMessage. TroubleShoot checks it for 5059 and, on that value,
        /// skips every profile check and goes straight to the chat outcome.
        /// </summary>
        private int _code;
        private bool _isShowDependenciesMissingButtons;
        private bool _isMenuOpen;
        /// <summary>
        /// Once true, CompleteSdkTraySetup returns early, but only while SDK initialisation has not
        /// failed.
        /// </summary>
        private bool _sdkTraySetupCompleted;
        private bool _IsLoading;
        /// <summary>
        /// Backing field for IsShowUTC. TroubleShoot writes it directly in a few branches to hide
        /// the panel without going through the setter, whose true branch starts another
        /// troubleshooting run.
        /// </summary>
        private bool isShowUTC;
        private bool _IsShowSupport;
        private bool _IsInvalidCreds;
        private bool _IsAtomDependenciesMissing;
        private bool _IsExpired;
        private bool _IsDisabled;
        private bool _IsInactive;
        private bool _IsTryLocation;
        private bool _IsTryProtocol;
        private bool _IsRetryAble;
        private bool _IsTryAgain;
        private bool _IsContactSupport;
        private bool _IsContactSupportFor5059;
        private ICommonProperties _commonProperties;

        /// <summary>
        /// Parameters arrive through dependency injection. The menu lists built here fix the
        /// indices that the rest of the class hard-codes.
        /// </summary>
        public DashboardViewModel(QuickConnectViewModel quickConnectViewModel, CountriesConnectViewModel countriesConnectViewModel, SettingsViewModel settingsViewModel, IEventAggregator eventAggregator, IDialerToServerService dialerToServerService, IAtomService atomService, IEventAggregator events, ISettingsProvider settings, ICommonProperties commonProperties)
        {
            _atomService = atomService;
            _eventAggregator = eventAggregator;
            _dialerToServerService = dialerToServerService;
            _countriesConnectViewModel = countriesConnectViewModel;
            QuickConnectViewModel = quickConnectViewModel;
            _settingsViewModel = settingsViewModel;
            _events = events;
            Settings = settings;
            _commonProperties = commonProperties;
            // After this call the aggregator delivers every message type named in the class's
            // IHandle list to this instance.
            _eventAggregator.Subscribe(this);
            // Marks the dashboard content as still loading. ShowDashboardTab,
            // NotifyDashboardContentReady and a click on the quick-connect item clear it, and
            // Handle(OnShowInitializingSdkLoader) re-shows the loader only while it is set.
            Common.IsDashboardContentLoading = true;
            ShowInitializingSdkLoader = true;
            CountriesConnectViewModel = IoC.Get<CountriesConnectViewModel>();

            // Main-menu order defines the indices used elsewhere: 0 is quick connect, 1 is
            // countries, 2 is profile, 3 is devices and 4 is support. Home, TryLocation and
            // RedirectToLocation rely on 0 and 1.
            var menuItems = new BindableCollection<object>();
            menuItems.Add(this.QuickConnectViewModel);
            menuItems.Add(this.CountriesConnectViewModel);
            menuItems.Add(IoC.Get<ProfileViewModel>());
            menuItems.Add(IoC.Get<TalveTroDevicesViewModel>());
            menuItems.Add(IoC.Get<SupportViewModel>());

            MainItems = menuItems;
            // The option menu holds only the settings screen, so GetSettingsTabIndex returns 0
            // with this setup.
            var menuOptionItems = new BindableCollection<object>();
            menuOptionItems.Add(_settingsViewModel);

            OptionItems = menuOptionItems;

            // When the SDK is already initialised and a connection is up at construction time, the
            // quick-connect screen fetches its connected location straight away instead of waiting
            // for a connection event.
            if (AtomModel.ISSDKInitialized && AtomModel.IsConnected)
            {
                IoC.Get<QuickConnectViewModel>().GetConnectedLocation();
            }
        }

        /// <summary>
        /// The menu and back button visibilities are derived from this index, so both are
        /// re-notified whenever it changes.
        /// </summary>
        public int CustomSelectedItemIndex
        {
            get { return _customSelectedItemIndex; }
            set
            {
                _customSelectedItemIndex = value;
                NotifyOfPropertyChange(() => CustomSelectedItemIndex);
                NotifyOfPropertyChange(() => IsShowMenuButton);
                NotifyOfPropertyChange(() => IsShowBackButton);
            }
        }
        public int CustomSelectedOptionsItemIndex
        {
            get { return _customSelectedOptionsItemIndex; }
            set
            {
                _customSelectedOptionsItemIndex = value;
                NotifyOfPropertyChange(() => CustomSelectedOptionsItemIndex);
            }
        }

        /// <summary>
        /// Handles a click on a menu entry. Leaving Settings while split tunnelling is enabled with
        /// no apps chosen is blocked unless TryResolveEmptySplitTunnelPrompt returns true;
        /// otherwise the selection is updated and the clicked screen is activated.
        /// </summary>
        public async Task Change(ItemClickEventArgs eventArgs)
        {
            var settingsViewModel = IoC.Get<SettingsViewModel>();
            // The Settings check accepts either the conductor's active item or the shared
            // AtomModel.ActiveTab, so the guard also applies when only one of the two has been
            // updated.
            if (ActiveItem == _settingsViewModel || AtomModel.ActiveTab == TabScreen.Settings)
            {
                if (eventArgs?.ClickedItem != _settingsViewModel &&
                    settingsViewModel.IsSplitEnabledWithoutApps())
                {
                    StayOnSettingsScreen();
                    if (!settingsViewModel.TryResolveEmptySplitTunnelPrompt())
                    {
                        StayOnSettingsScreen();
                        // Queues one more StayOnSettingsScreen at Loaded priority. This makes the
                        // settings selection and active item apply again after dispatcher work
                        // already waiting at higher priority has run.
                        Application.Current?.Dispatcher?.BeginInvoke(
                            new Action(StayOnSettingsScreen),
                            System.Windows.Threading.DispatcherPriority.Loaded);
                        return;
                    }
                }
            }

            // Selection indices are updated before activation, so the menu highlight and the
            // button visibilities change even when activation is skipped below.
            SelectMenuItem(eventArgs?.ClickedItem);

            // Choosing quick connect ends the loading state right away and asks that screen to
            // prepare its view, rather than waiting for NotifyDashboardContentReady.
            if (eventArgs?.ClickedItem == this.QuickConnectViewModel)
            {
                Common.IsDashboardContentLoading = false;
                ShowInitializingSdkLoader = false;
                this.QuickConnectViewModel?.PrepareDashboardForImmediateDisplay();
            }
            if (eventArgs?.ClickedItem != null)
            {
                // Activation is skipped only when quick connect is clicked while it is already the
                // active item. Any other click, including a click on the current non-dashboard
                // screen, calls ActivateItem.
                if (eventArgs.ClickedItem != this.QuickConnectViewModel ||
                    ActiveItem != this.QuickConnectViewModel)
                {
                    ActivateItem(eventArgs.ClickedItem);
                }
            }
        }

        /// <summary>
        /// Looks the item up in MainItems first and then in OptionItems. For example, clicking the
        /// profile screen gives index 2, so the option index becomes -1 and the main index becomes
        /// 2. An item in neither list, or null, leaves both indices unchanged.
        /// </summary>
        private void SelectMenuItem(object clickedItem)
        {
            if (clickedItem == null)
            {
                return;
            }

            var mainIndex = MainItems.IndexOf(clickedItem);
            if (mainIndex >= 0)
            {
                // The other list's index is cleared first, so the two menus never show a selection
                // at the same moment.
                CustomSelectedOptionsItemIndex = -1;
                CustomSelectedItemIndex = mainIndex;
                return;
            }

            var settingsIndex = OptionItems.IndexOf(clickedItem);
            if (settingsIndex >= 0)
            {
                CustomSelectedItemIndex = -1;
                CustomSelectedOptionsItemIndex = settingsIndex;
            }
        }

        /// <summary>
        /// Forces the view back onto Settings. ChangeActiveItem with false leaves the previous
        /// screen open, and ActiveTab is set so that Change still recognises Settings on the next
        /// click.
        /// </summary>
        private void StayOnSettingsScreen()
        {
            CustomSelectedItemIndex = -1;
            CustomSelectedOptionsItemIndex = GetSettingsTabIndex();

            if (!ReferenceEquals(base.ActiveItem, _settingsViewModel))
            {
                base.ChangeActiveItem(_settingsViewModel, false);
            }

            AtomModel.ActiveTab = TabScreen.Settings;
        }
        public IObservableCollection<object> OptionItems { get; private set; }
        public IObservableCollection<object> MainItems { get; private set; }
        public bool IsError { get { return _isError; } set { _isError = value; NotifyOfPropertyChange(() => IsError); } }
        public bool OnFav { get { return _OnFav; } set { _OnFav = value; NotifyOfPropertyChange(() => OnFav); } }
        public bool ShowSwitchAccountLoader { get { return _ShowSwitchAccountLoader; } set { _ShowSwitchAccountLoader = value; NotifyOfPropertyChange(() => ShowSwitchAccountLoader); } }
        public bool ShowFetchingUserNamesLoader { get { return _ShowFetchingUserNamesLoader; } set { _ShowFetchingUserNamesLoader = value; NotifyOfPropertyChange(() => ShowFetchingUserNamesLoader); } }
        public bool ShowInitializingSdkLoader { get { return _ShowInitializingSdkLoader; } set { _ShowInitializingSdkLoader = value; NotifyOfPropertyChange(() => ShowInitializingSdkLoader); } }
        public bool ShowLoaderForAtomInstallation { get { return _ShowLoaderForAtomInstallation; } set { _ShowLoaderForAtomInstallation = value; NotifyOfPropertyChange(() => ShowLoaderForAtomInstallation); } }
        public bool ShowOverlay { get { return _ShowOverlay; } set { _ShowOverlay = value; NotifyOfPropertyChange(() => ShowOverlay); } }
        public string BackgroundColor { get { return _backgroundColor; } set { _backgroundColor = value; NotifyOfPropertyChange(() => BackgroundColor); } }
        public bool ShowCloseButton { get { return _showCloseButton; } set { _showCloseButton = value; NotifyOfPropertyChange(() => ShowCloseButton); } }
        public string Message { get { return _message; } set { _message = value; NotifyOfPropertyChange(() => Message); } }
        public string Heading { get { return _heading; } set { _heading = value; NotifyOfPropertyChange(() => Heading); } }
        public string ActionButtonText { get { return _actionButtonText; } set { _actionButtonText = value; NotifyOfPropertyChange(() => ActionButtonText); } }
        public string ActionButtonUrl { get { return _actionButtonUrl; } set { _actionButtonUrl = value; NotifyOfPropertyChange(() => ActionButtonUrl); } }
        public string Action { get { return _action; } set { _action = value; NotifyOfPropertyChange(() => Action); } }
        public int Code { get { return _code; } set { _code = value; NotifyOfPropertyChange(() => Code); } }
        public bool IsShowUtcButtons { get { return _isShowUtcButtons; } set { _isShowUtcButtons = value; NotifyOfPropertyChange(() => IsShowUtcButtons); } }
        public bool IsShowDependenciesMissingButtons { get { return _isShowDependenciesMissingButtons; } set { _isShowDependenciesMissingButtons = value; NotifyOfPropertyChange(() => IsShowDependenciesMissingButtons); } }
        /// <summary>
        /// The menu and back button visibilities depend on this flag as well as on the index, so
        /// all three are notified together.
        /// </summary>
        public bool IsMenuOpen { get { return _isMenuOpen; } set { _isMenuOpen = value; NotifyOfPropertyChange(() => IsMenuOpen); NotifyOfPropertyChange(() => IsShowMenuButton); NotifyOfPropertyChange(() => IsShowBackButton); } }

        /// <summary>
        /// The menu button shows only on the dashboard (index 0) with the pane closed. The back
        /// button shows on every other index, including -1 when Settings is active. For example,
        /// index -1 with the pane closed shows the back button.
        /// </summary>
        public bool IsShowMenuButton => CustomSelectedItemIndex == 0 && !IsMenuOpen;
        public bool IsShowBackButton => CustomSelectedItemIndex != 0 && !IsMenuOpen;

        public void OpenButton()
        {
            IsMenuOpen = true;
        }
        public void CloseButton()
        {
            IsMenuOpen = false;
        }
        /// <summary>
        /// Records this instance as ActiveInstance and as the one that answers ConnectionRequest
        /// messages.
        /// </summary>
        protected override void OnActivate()
        {
            _lastDashboardViewModelInstance = this;
        }
        /// <summary>
        /// async void, so every failure is caught and logged here and never reaches the caller.
        /// Steps in order: announce the centred login layout, resolve the connection-status screen,
        /// finish tray setup if the SDK is ready, show the dashboard, save the logged-in state,
        /// then offer the grace-period prompt.
        /// </summary>
        protected override async void OnViewLoaded(object view)
        {
            try
            {
                base.OnViewLoaded(view);
                // This message sets only IsCenter, and none of the flags that
                // Handle(OnLoginAttemptMessage) checks, so this instance's own handler ignores it.
                await _eventAggregator.PublishOnUIThreadAsync(new OnLoginAttemptMessage { IsCenter = true });
                // The returned instance is discarded. The call is made only so that IoC resolves
                // the connection-status view model at this point.
                IoC.Get<ConnectionStatusViewModel>();

                if (AtomModel.ISSDKInitialized)
                {
                    CompleteSdkTraySetup();
                }

                // Activates the first main item, the quick-connect screen, on the UI thread before
                // the saving and prompt steps that follow.
                await Execute.OnUIThreadAsync(() => ActivateItem(this.MainItems[0]));
                await Common.MarkLoggedInAndSaveAsync();

                // The prompt appears only when the profile body reports GracePeriod true. A null
                // profile or body skips it.
                if (AtomModel.Profile?.body?.GracePeriod == true)
                {
                    try
                    {
                        var result = MessageBoxExtended.Show(
                            Resources.GracePeriodPopupDescription,
                            Resources.GracePeriodPopupTitle,
                            MessageBoxButton.YesNo,
                            Resources.TalveTroAlert,
                            isTextWrap: true,
                            primaryButtonText: Resources.GracePeriodPrimaryButton,
                            secondaryButtonText: Resources.GracePeriodSecondaryButton);

                        // Either OK or Yes counts as the primary button. The browser is not opened
                        // while the application is exiting.
                        if (result == MessageBoxResult.OK || result == MessageBoxResult.Yes)
                        {
                            if (!Common.AppIsExiting)
                                BrowserHelper.OpenBrowser("", "https://account.vpnservice.example/#account", false);
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failure in the grace-period prompt is logged on its own and does not
                        // reach the outer catch.
                        DiagnosticLog.Warning(ex, "Non-fatal exception suppressed");
                    }
                }
            }
            catch (Exception e)
            {
                DiagnosticLog.Warning(e, "Non-fatal exception suppressed");
            }
        }
        /// <summary>
        /// Runs the banner's action button. Action is compared against fixed strings, and the first
        /// match runs and returns. A non-empty Action that matches nothing does nothing. A null or
        /// empty Action opens ActionButtonUrl instead.
        /// </summary>
        public async void actioncta()
        {
            try
            {
                if (!string.IsNullOrEmpty(Action))
                {
                    // GotoAccount and Close are compared with the enum's ToString, while every
                    // other action uses Common.GetStringForActionEnum. A new action must match the
                    // form its sender uses.
                    if (Action == NonTroubleshootAction.GotoAccount.ToString())
                    {
                        BrowserHelper.OpenBrowser("", "https://account.vpnservice.example/#account", false);
                        return;
                    }
                    if (Action == Common.GetStringForActionEnum(TalveTro.Entity.Enums.Action.network_analysis))
                    {
                        // Setting IsShowUTC to true starts TroubleShoot unless dependencies are
                        // missing. Tray items stay disabled until ClearUTC enables them again.
                        IsShowUTC = true;
                        Common.DisableTrayItems();
                        return;
                    }
                    if (Action == Common.GetStringForActionEnum(TalveTro.Entity.Enums.Action.share_url))
                    {
                        // After the link opens, the banner is hidden and the shared UtcError is
                        // cleared.
                        BrowserHelper.OpenBrowser("", ActionButtonUrl, false);
                        IsError = false;
                        Common.UtcError = null;
                        return;
                    }
                    if (Action == Common.GetStringForActionEnum(TalveTro.Entity.Enums.Action.ShowSupport))
                    {
                        _events?.PublishOnUIThread(new OnNavigateToUrl { UrlName = "urlmemberarea" });
                        return;
                    }
                    if (Action == Common.GetStringForActionEnum(TalveTro.Entity.Enums.Action.show_locations_screen))
                    {
                        // Navigation goes through the aggregator, so Handle(NavigateToRequest) on
                        // the subscribed dashboard does the index and activation work.
                        _events?.PublishOnUIThread(new NavigateToRequest { ViewModelType = typeof(CountriesConnectViewModel) });
                        return;
                    }
                    if (Action == Common.GetStringForActionEnum(TalveTro.Entity.Enums.Action.show_protocols_screen))
                    {
                        RedirectToProtocol();
                        return;
                    }
                    if (Action == Common.GetStringForActionEnum(TalveTro.Entity.Enums.Action.logout))
                    {
                        _events?.PublishOnUIThread(new OnLogoutAttemptMessage { IsLogoutUser = true });
                        return;
                    }
                    if (Action == Common.GetStringForActionEnum(TalveTro.Entity.Enums.Action.ManualReinstall))
                    {
                        // If InstallApp throws, the catch below also turns the installation loader
                        // off.
                        await InstallApp();
                        return;
                    }
                    if (Action == TalveTro.Entity.Enums.Action.Close.ToString())
                    {
                        closetopbanner();
                        return;
                    }
                }
                else
                {
                    BrowserHelper.OpenBrowser("", ActionButtonUrl, false);
                }
            }
            catch (Exception e)
            {
                DiagnosticLog.Warning(e, "Non-fatal exception suppressed");
                ShowLoaderForAtomInstallation = false;
            }
        }
        /// <summary>
        /// Marks the banner as closed by the user and publishes an empty error message.
        /// Handle(OnErrorMessage) then copies that message over every banner field, which hides the
        /// banner and resets its text, URL, action and code.
        /// </summary>
        public async void closetopbanner()
        {
            try {
            AtomModel.IsBannerManuallyClosed = true;
            await _eventAggregator.PublishOnUIThreadAsync(new OnErrorMessage() { IsError = false, ShowCloseButton = false });
            Common.UtcError = null;
            } catch (Exception e) { DiagnosticLog.Warning(e, "Non-fatal exception suppressed"); }
        }
        /// <summary>
        /// The flags are checked in a fixed order and the first true one wins. For example, a
        /// message with both ShowProtocol and ShowSettings opens the protocol tab. OpenMenu applies
        /// only when none of the four navigation flags is set.
        /// </summary>
        public void Handle(OnLoginAttemptMessage message)
        {
            try {
            if (message.ShowDashboard)
            {
                ShowDashboardTab();
                return;
            }

            if (message.ShowProtocol)
            {
                RedirectToProtocol();
                return;
            }

            if (message.ShowSettings)
            {
                RedirectToSettings();
                return;
            }

            if (message.ShowSplitTunneling)
            {
                RedirectToSplit();
                return;
            }
            if (message.OpenMenu)
            {
                OpenButton();
            }
            } catch (Exception e) { DiagnosticLog.Warning(e, "Non-fatal exception suppressed"); }
        }
        /// <summary>
        /// Every banner field is overwritten, including with null or default values, so a partial
        /// message clears whatever it leaves out. RetryAble and Code are kept for TroubleShoot.
        /// </summary>
        public void Handle(OnErrorMessage message)
        {
            try {
            IsError = message.IsError;
            Message = message.Message;
            Heading = message.Heading;
            ActionButtonText = message.ActionButtonText;
            ActionButtonUrl = message.ActionButtonUrl;
            BackgroundColor = message.BackgroundColor;
            ShowCloseButton = message.ShowCloseButton;
            Action = message.Action;
            IsRetryAble = message.RetryAble;
            Code = message.Code;
            } catch (Exception e) { DiagnosticLog.Warning(e, "Non-fatal exception suppressed"); }
        }
        /// <summary>
        /// The generic loader message drives the OnFav property, not one of the Show* loader
        /// properties.
        /// </summary>
        public void Handle(OnShowLoader message)
        {
            try { OnFav = message.ShowLoader; } catch (Exception e) { DiagnosticLog.Warning(e, "Non-fatal exception suppressed"); }
        }
        public void Handle(OnShowSwitchAccountLoader message)
        {
            try { ShowSwitchAccountLoader = message.ShowSwitchAccountLoader; } catch (Exception e) { DiagnosticLog.Warning(e, "Non-fatal exception suppressed"); }
        }

        public void Handle(OnShowFetchingUserNamesLoader message)
        {
            try { ShowFetchingUserNamesLoader = message.ShowFetchingUserNamesLoader; } catch (Exception e) { DiagnosticLog.Warning(e, "Non-fatal exception suppressed"); }
        }
        /// <summary>
        /// Records the loader state and the SDK result in Common. When the loader is hidden,
        /// CompleteSdkTraySetup runs; on success it leaves the local loader as it is, and on
        /// failure it hides the loader and shows the missing-dependencies panel. When the loader is
        /// shown, the local flag is set only while dashboard content is still loading.
        /// </summary>
        public void Handle(OnShowInitializingSdkLoader message)
        {
            try { Common.IsShowInitializingSdkLoader = message.ShowInitializingSdkLoader; Common.IsSdkInitializationFailed = !message.IsSdkInitializationSuccessful; if (!message.ShowInitializingSdkLoader) CompleteSdkTraySetup(); else if (Common.IsDashboardContentLoading) ShowInitializingSdkLoader = true; } catch (Exception e) { DiagnosticLog.Warning(e, "Non-fatal exception suppressed"); }
        }

        /// <summary>
        /// Finds the requested screen by type. IsInstanceOfType also matches subclasses. The option
        /// list is searched before the main list, and a negative index from Index counts as no
        /// match.
        /// </summary>
        public void Handle(NavigateToRequest navigationRequest)
        {
            try {
            if (navigationRequest != null && navigationRequest.ViewModelType != null)
            {
                Func<object, bool> matchesRequestedView = x => x != null && navigationRequest.ViewModelType.IsInstanceOfType(x);

                var settingsIndex = OptionItems.Index(matchesRequestedView);
                if (settingsIndex >= 0)
                {
                    CustomSelectedItemIndex = -1;
                    CustomSelectedOptionsItemIndex = settingsIndex;

                    // When the match is the settings screen, the requested settings tab is passed
                    // through to it, and the method returns without searching the main list.
                    if (OptionItems.ElementAtOrDefault(settingsIndex) is SettingsViewModel settingsVm)
                    {
                        settingsVm.SelectedSettingsTab = navigationRequest.SelectedSettingsTab;
                    }

                    return;
                }

                var mainIndex = MainItems.Index(matchesRequestedView);
                if (mainIndex >= 0)
                {
                    CustomSelectedOptionsItemIndex = -1;
                    CustomSelectedItemIndex = mainIndex;

                    var mainItem = MainItems.ElementAtOrDefault(mainIndex);
                    // The item is activated only if it is not already active, so the screen is not
                    // activated a second time.
                    if (mainItem != null && !ReferenceEquals(base.ActiveItem, mainItem))
                    {
                        ActivateItem(mainItem);
                    }

                    // Index 0 is the quick-connect screen, which gets the same immediate-display
                    // preparation as a direct menu click.
                    if (mainIndex == 0)
                    {
                        QuickConnectViewModel?.PrepareDashboardForImmediateDisplay();
                    }
                }
            }
            } catch (Exception e) { DiagnosticLog.Warning(e, "Non-fatal exception suppressed"); }
        }

        /// <summary>
        /// Acts only when this instance is the last one activated and AtomModel reports a
        /// disconnected state. A request that arrives while connecting or connected is ignored.
        /// </summary>
        public void Handle(ConnectionRequest connectionRequest)
        {
            if (this == _lastDashboardViewModelInstance)
            {
                try
                {
                    if (AtomModel.IsDisconnected)
                    {
                        this.QuickConnectViewModel.Connect();
                    }
                }
                catch (Exception ex)
                {
                    TalveTro.Common.Logging.DiagnosticLog.Warning(ex, "Non-fatal exception suppressed");
                }
            }
        }

        public void Handle(OnUserSwitchedRequest request)
        {
        }

        /// <summary>
        /// Returns to the dashboard. The indices are set even when MainItems is null or empty, but
        /// activation and loader changes happen only when a first item exists.
        /// </summary>
        public void ShowDashboardTab()
        {
            try
            {
                CustomSelectedOptionsItemIndex = -1;
                CustomSelectedItemIndex = 0;

                var dashboard = MainItems != null && MainItems.Count > 0 ? MainItems[0] : null;
                if (dashboard == null)
                {
                    return;
                }

                Common.IsDashboardContentLoading = false;
                ShowInitializingSdkLoader = false;

                if (!ReferenceEquals(base.ActiveItem, dashboard))
                {
                    // ChangeActiveItem with false switches screens without closing the one being
                    // left.
                    base.ChangeActiveItem(dashboard, false);
                }

                QuickConnectViewModel?.PrepareDashboardForImmediateDisplay();
            }
            catch (Exception e)
            {
                TalveTro.Common.Logging.DiagnosticLog.Warning(e, "Non-fatal exception suppressed");
            }
        }

        /// <summary>
        /// Hides the SDK loader and runs tray setup if it has not completed.
        /// HandleAtomSDKInitialization simply calls this method.
        /// </summary>
        public void NotifyDashboardContentReady()
        {
            Common.IsDashboardContentLoading = false;
            ShowInitializingSdkLoader = false;
            if (!_sdkTraySetupCompleted)
            {
                CompleteSdkTraySetup();
            }
        }

        public void HandleAtomSDKInitialization()
        {
            NotifyDashboardContentReady();
        }

        /// <summary>
        /// On success it adds the tray items once; after that, the early return makes later calls
        /// do nothing. After a failed initialisation the early return never applies, so each call
        /// shows the missing-dependencies panel again.
        /// </summary>
        public void CompleteSdkTraySetup()
        {
            if (_sdkTraySetupCompleted && !Common.IsSdkInitializationFailed)
                return;

            if (!Common.IsSdkInitializationFailed)
            {
                // The Connect tray item is added only while disconnected.
                if (AtomModel.IsDisconnected)
                    Common.AddConnectMenuItem(Properties.Resources.ContextMenuItemConnect);

                // RecentEventHandlersAdded is shared in Common, so the three recent-location tray
                // handlers are wired once per process. Removing before adding keeps this instance
                // from being subscribed twice to the same handler.
                if (!Common.RecentEventHandlersAdded)
                {
                    Common.recentEventHandler1 -= OnTrayRecentConnect_Click;
                    Common.recentEventHandler1 += OnTrayRecentConnect_Click;
                    Common.recentEventHandler2 -= OnTrayRecentConnect_Click;
                    Common.recentEventHandler2 += OnTrayRecentConnect_Click;
                    Common.recentEventHandler3 -= OnTrayRecentConnect_Click;
                    Common.recentEventHandler3 += OnTrayRecentConnect_Click;
                    Common.RecentEventHandlersAdded = true;
                }

                Common.AddRecentMenuItem(true);
                _sdkTraySetupCompleted = true;
                return;
            }

            Common.IsDashboardContentLoading = false;
            ShowInitializingSdkLoader = false;
            // IsAtomDependenciesMissing is set before IsShowUTC, so the IsShowUTC setter sees it
            // and does not start TroubleShoot. Clearing IsLoading then re-notifies the panel
            // texts.
            IsAtomDependenciesMissing = true;
            IsShowUTC = true;
            IsLoading = false;
            IsShowUtcButtons = false;
            IsShowDependenciesMissingButtons = true;
            TroubleshootTitle = Properties.Resources.ApplicationError;
        }

        /// <summary>
        /// Handles a click on a recent location in the tray menu. It closes every window except the
        /// one at index 0, then connects the recent entry whose name matches the clicked menu
        /// item's Name, ignoring case. With three windows open, the loop closes index 2 and then
        /// index 1.
        /// </summary>
        private void OnTrayRecentConnect_Click(object sender, EventArgs e)
        {
            try
            {
                var windows = Application.Current.Windows;
                if (windows != null && windows.Count > 1)
                {
                    for (int i = windows.Count - 1; i > 0; i--)
                    {
                        windows[i].Close();
                    }
                }

                System.Windows.Forms.MenuItem menuItem = sender as System.Windows.Forms.MenuItem;

                LocationModel recentLocation = AtomModel.LocationsRecent
                    .Where(x => x.Name.ToLower() == menuItem.Name.ToLower()).FirstOrDefault();
                if (recentLocation != null)
                {
                    // Marks the location as coming from the tray before connecting, and passes
                    // ConnectedTo.TrayIcon as the source.
                    recentLocation.FromTrayIcon = true;
                    IoC.Get<CountriesConnectViewModel>().ConnectLocationFromSidePanel(recentLocation,
                        ConnectedTo.TrayIcon);
                }
            }
            catch (Exception ex) { TalveTro.Common.Logging.DiagnosticLog.Warning(ex, "Non-fatal exception suppressed"); }
        }
        public string Version
        {
            get { return _version; }
            set { _version = value; NotifyOfPropertyChange(() => Version); }
        }
        /// <summary>
        /// Back or home action. While the countries screen (index 1) shows a city list with an
        /// empty filter, it goes back to the country list. Otherwise it returns to the dashboard,
        /// unless the countries screen has a dialog open, in which case it does nothing.
        /// </summary>
        public void Home()
        {
            if (CustomSelectedItemIndex == 1 && CountriesConnectViewModel.ShowCities == true && CountriesConnectViewModel.Filter.Length < 1)
            {
                CountriesConnectViewModel.BackToCountry();
            }
            else
            {
                if (CountriesConnectViewModel.IsShowDialog == false) 
                {
                    CustomSelectedItemIndex = 0;
                    CustomSelectedOptionsItemIndex = -1;
                    base.ChangeActiveItem(this.MainItems[0], false);
                }
            }
        }

        /// <summary>
        /// The outcome flag setters notify only themselves, so UtcTitle, UtcDesc, PrimaryCtaText
        /// and IsShowSolution are refreshed through this setter. Each TroubleShoot outcome sets its
        /// flag first and IsLoading false afterwards for that reason.
        /// </summary>
        public bool IsLoading
        {
            get { return _IsLoading; }
            set { _IsLoading = value; NotifyOfPropertyChange(() => IsLoading); NotifyOfPropertyChange(() => IsShowSolution); NotifyOfPropertyChange(() => UtcTitle); NotifyOfPropertyChange(() => UtcDesc); NotifyOfPropertyChange(() => PrimaryCtaText); }
        }
        public bool IsShowSolution { get { return false; } }
        /// <summary>
        /// Every assignment of true starts a new troubleshooting run, even if the panel is already
        /// shown, unless dependencies are missing. Assigning false only hides the panel.
        /// </summary>
        public bool IsShowUTC { get { return isShowUTC; } set { isShowUTC = value; NotifyOfPropertyChange(() => IsShowUTC); if (isShowUTC && !IsAtomDependenciesMissing) { TroubleShoot(); } } }
        public bool IsShowSupport { get { return _IsShowSupport; } set { _IsShowSupport = value; NotifyOfPropertyChange(() => IsShowSupport); } }
        public bool IsInvalidCreds { get { return _IsInvalidCreds; } set { _IsInvalidCreds = value; NotifyOfPropertyChange(() => IsInvalidCreds); } }
        public bool IsAtomDependenciesMissing { get { return _IsAtomDependenciesMissing; } set { _IsAtomDependenciesMissing = value; NotifyOfPropertyChange(() => IsAtomDependenciesMissing); } }
        public bool IsExpired { get { return _IsExpired; } set { _IsExpired = value; NotifyOfPropertyChange(() => IsExpired); } }
        public bool IsDisabled { get { return _IsDisabled; } set { _IsDisabled = value; NotifyOfPropertyChange(() => IsDisabled); } }
        public bool IsInactive { get { return _IsInactive; } set { _IsInactive = value; NotifyOfPropertyChange(() => IsInactive); } }
        public bool IsTryLocation { get { return _IsTryLocation; } set { _IsTryLocation = value; NotifyOfPropertyChange(() => IsTryLocation); } }
        public bool IsTryProtocol { get { return _IsTryProtocol; } set { _IsTryProtocol = value; NotifyOfPropertyChange(() => IsTryProtocol); } }
        public bool IsRetryAble { get { return _IsRetryAble; } set { _IsRetryAble = value; NotifyOfPropertyChange(() => IsRetryAble); } }
        public bool IsTryAgain { get { return _IsTryAgain; } set { _IsTryAgain = value; NotifyOfPropertyChange(() => IsTryAgain); } }
        public bool IsContactSupport { get { return _IsContactSupport; } set { _IsContactSupport = value; NotifyOfPropertyChange(() => IsContactSupport); } }
        public bool IsContactSupport5059 { get { return _IsContactSupportFor5059; } set { _IsContactSupportFor5059 = value; NotifyOfPropertyChange(() => IsContactSupport5059); } }
        public string TroubleshootTitle { get { return _TroubleshootTitle; } set { _TroubleshootTitle = value; NotifyOfPropertyChange(() => TroubleshootTitle); } }
        /// <summary>
        /// The priority order decides the heading. For example, with IsExpired and IsTryLocation
        /// both true, the expired heading wins. When no flag is set, the result is an empty string.
        /// </summary>
        public string UtcTitle
        {
            get
            {
                if (this.IsInvalidCreds) return Resources.InvalidCredentials;
                if (this.IsExpired) return Resources.AccountIsExpired;
                if (this.IsDisabled) return Resources.AccountIsDisabled;
                if (this.IsTryLocation) return Resources.TryAnotherLocation;
                if (this.IsTryProtocol) return Resources.EnableAutomaticProtocol;
                if (this.IsTryAgain) return Resources.UtcDedicatedTryAgainTitle;
                if (this.IsContactSupport || this.IsContactSupport5059) return Resources.UtcDedicatedContactTitle;
                if (this.IsAtomDependenciesMissing) return Resources.AtomDependenciesMissingTitle;
                return "";
            }
        }
        /// <summary>
        /// Uses the same order as UtcTitle, except that the two contact-support flags get separate
        /// descriptions here while they share one heading.
        /// </summary>
        public string UtcDesc
        {
            get
            {
                if (this.IsInvalidCreds) return Resources.InvalidCredentialsDesc;
                if (this.IsExpired) return Resources.AccountIsExpiredDesc;
                if (this.IsDisabled) return Resources.AccountIsDisabledDesc;
                if (this.IsTryLocation) return Resources.TryAnotherLocationDesc;
                if (this.IsTryProtocol) return Resources.EnableAutomaticProtocolDesc;
                if (this.IsTryAgain) return Resources.UtcDedicatedTryAgainDesc;
                if (this.IsContactSupport) return Resources.UtcDedicatedContactDesc;
                if (this.IsContactSupport5059) return Resources.UtcDedicatedContactDesc5059;
                if (this.IsAtomDependenciesMissing) return Resources.AtomDependenciesMissingDesc;
                return "";
            }
        }
        /// <summary>
        /// Keep this order in step with UtcTitle, UtcDesc and PrimaryCTA, so the button label
        /// matches the action the button runs.
        /// </summary>
        public string PrimaryCtaText
        {
            get
            {
                if (this.IsInvalidCreds) return Resources.Logout;
                if (this.IsExpired) return Resources.ExpireStickBannerButtonText;
                if (this.IsDisabled) return Resources.ConnectSupportAgent;
                if (this.IsTryLocation) return Resources.ChangeLocation;
                if (this.IsTryProtocol) return Resources.ChangeVPNProtocol;
                if (this.IsTryAgain) return Resources.TryAgain;
                if (this.IsContactSupport || this.IsContactSupport5059) return Resources.ContactSupport;
                if (this.IsAtomDependenciesMissing) return Resources.Restart;
                return "";
            }
        }

        public ISettingsProvider Settings { get; }

        /// <summary>
        /// async void, started by the IsShowUTC setter. It clears most outcome flags, refreshes the
        /// token and profile, and then sets the first outcome that applies. IsContactSupport,
        /// IsContactSupport5059 and IsAtomDependenciesMissing are not cleared at the start, so
        /// their values carry over from earlier runs.
        /// </summary>
        public async void TroubleShoot()
        {
            IsLoading = true;
            IsShowSupport = false;
            IsInvalidCreds = false;
            IsExpired = false;
            IsDisabled = false;
            IsTryLocation = false;
            IsTryProtocol = false;
            IsTryAgain = false;
            try
            {
                // Code 5059, taken from the last error banner, skips the network checks and the
                // account checks.
                if (this.Code != 5059)
                {
                    await AuthTokenHelper.GetAuthToken();
                    Common.loginReply = await this._dialerToServerService.GetUserProfile();
                    // A null reply keeps the previous profile for the account-state sync. The
                    // reply itself is still tested below and counts as invalid credentials.
                    AtomModel.Profile = Common.loginReply ?? AtomModel.Profile;
                    Common.SyncAccountStateFromProfile(AtomModel.Profile);
                    // Only an HTTP 200 response code continues. A null reply or any other code
                    // falls to the invalid-credentials outcome at the end; for example, a response
                    // code of 401 sets IsInvalidCreds.
                    if (Common.loginReply != null && Common.loginReply.header.response_code == (int)HttpStatusCode.OK)
                    {
                        Settings.LoginMethod = Common.loginReply.body?.Method ?? Settings.LoginMethod;
                        
                        if (Common.loginReply.body != null)
                        {
                            if (Common.loginReply.body.VPNUsers == null || Common.loginReply.body.VPNUsers?.Count <= 0)
                            {
                                // With no VPN usernames there is nothing to test, so the panel and
                                // the error banner are both hidden.
                                ShowMessageBox(MessageBoxFor.NoAccountAvailable);
                                this.isShowUTC = false;
                                IsError = false;
                                return;
                            }
                            else
                            {
                                Common.VpnUsernames = Common.loginReply.body.VPNUsers;
                                if (Common.SelectedVpnUsername != null)
                                {
                                    // The earlier selection is replaced by the entry with the same
                                    // username from the new list, so its status is current. If
                                    // that username is gone, the old object is kept. For example,
                                    // when a previously selected username is absent from the new
                                    // list, the old object and its old status stay selected.
                                    Common.SelectedVpnUsername = Common.VpnUsernames?.FirstOrDefault(x => x.username == Common.SelectedVpnUsername.username) ?? Common.SelectedVpnUsername;
                                }
                                else
                                {
                                    // With nothing selected yet, the first username becomes the
                                    // selection, and its defaults are applied only when one
                                    // exists.
                                    Common.SelectedVpnUsername = Common.VpnUsernames?.FirstOrDefault();
                                    if (Common.SelectedVpnUsername != null)
                                        Common.SetDefaultUserValues(Common.SelectedVpnUsername);
                                }
                                // Status is compared with the enum member's name as a string.
                                if (Common.SelectedVpnUsername?.status == UserStatusCode.Expired.ToString())
                                {
                                    IsExpired = true; 
                                    IsLoading = false;
                                    return;
                                }
                                if (Common.SelectedVpnUsername?.status == UserStatusCode.Disabled.ToString())
                                {
                                    IsDisabled = true;
                                    IsLoading = false;
                                    return;
                                }
                                // The password check runs for every login method except
                                // ProfileManager. It compares the decrypted password from the
                                // server with the one held in AtomModel.
                                if (Common.loginReply.body.Method != LoginMethod.ProfileManager.ToString())
                                {
                                    var profileReply = await this._dialerToServerService.GetAuthenticationKeyByUserName(Common.SelectedVpnUsername?.username.ToLower(), AtomModel.UUID);
                                    // A reply without a body or password is reported as a generic
                                    // failure, not as invalid credentials.
                                    if (profileReply.body != null && !string.IsNullOrEmpty(profileReply.body.password))
                                    {
                                        if (AtomModel.Password != TalveTro.Descifrar.Manager.Decrypt(profileReply.body.password, true))
                                        {
                                            IsInvalidCreds = true;
                                            IsLoading = false;
                                            return;
                                        }
                                    }
                                    else
                                    {
                                        ShowMessageBox(MessageBoxFor.SomethingwentwrongUtc);
                                        return;
                                    }
                                }
                                // With a dedicated IP, a retryable error offers Try Again together
                                // with the support link, while a non-retryable one offers contact
                                // support only.
                                if (AtomModel.connectingFrom == ConnectingFrom.DedicatedIpServer)
                                {
                                    if (IsRetryAble)
                                    {
                                        IsTryAgain = true;
                                        this.IsShowSupport = true;
                                    }
                                    else
                                    {
                                        IsContactSupport = true;
                                    }
                                    IsLoading = false;
                                    return;
                                }
                                else
                                {
                                    // For a regular location, a manually chosen protocol leads to
                                    // the suggestion to enable automatic protocol. With automatic
                                    // protocol already on, the suggestion is to try another
                                    // location, with support shown.
                                    if (!Common.UserSettings.IsAutomaticProtocol)
                                    {
                                        IsTryProtocol = true;
                                        IsLoading = false;
                                        return;
                                    }
                                    this.IsTryLocation = true;
                                    IsLoading = false;
                                    this.IsShowSupport = true;
                                    return;
                                }
                            }
                        }
                        else
                        {
                            // An OK response without a body shows the generic message and hides
                            // the panel and the banner.
                            ShowMessageBox(MessageBoxFor.SomethingwentwrongUtc);
                            this.isShowUTC = false;
                            IsError = false;
                            return;
                        }
                    }
                    else
                    {
                        IsInvalidCreds = true;
                        this.IsLoading = false;
                        return;
                    }
                }
                else
                {
                    IsContactSupport5059 = true;
                    this.IsLoading = false;
                    return;
                }
            }
            catch (Exception ex)
            {
                ShowMessageBox(MessageBoxFor.SomethingwentwrongUtc);
                return;
            }
        }
        /// <summary>
        /// Each known case ends in ClearUTC. The code argument is used only in the
        /// AccountNotAvailable text, where it is appended to the message, and it defaults to -1.
        /// Any other enum value does nothing.
        /// </summary>
        private void ShowMessageBox(MessageBoxFor messageBoxFor, int code = -1)
        {
            switch (messageBoxFor)
            {
                case MessageBoxFor.NoAccountAvailable:
                    {
                        ClearUTC();
                        break;
                    }
                case MessageBoxFor.AccountNotAvailable:
                    {
                        if (TalveTro.App.UserControls.MessageBoxExtended.Show(Resources.AccountNotAvailableMessage + code.ToString(), Resources.MessageBoxSorryCaption, MessageBoxButton.OKCancel, Resources.TalveTroAlert, false, Resources.ContactSupport, Resources.Cancel) == MessageBoxResult.OK)
                        {
                            BrowserHelper.OpenBrowser("", "https://support.vpnservice.example/Home/LiveChat?linkId=382");
                        }
                        ClearUTC();
                        break;
                    }
                case MessageBoxFor.SomethingwentwrongUtc:
                    {
                        TalveTro.App.UserControls.MessageBoxExtended.Show(Resources.SomethingwentwrongUtc, Resources.MessageBoxSorryCaption, MessageBoxButton.OK, Resources.TalveTroAlert, false, Resources.OK, "");
                        ClearUTC();
                        break;
                    }
            }
        }
        /// <summary>
        /// Runs the action for the first outcome flag in priority order. IsDisabled and IsInactive
        /// both lead to ContactSupport. With no outcome flag set, nothing happens.
        /// </summary>
        public void PrimaryCTA()
        {
            if (IsInvalidCreds) { LogoutUtc(); return; }
            if (IsExpired) { RenewNow(); return; }
            if (IsDisabled || IsInactive) { ContactSupport(); return; }
            if (IsTryLocation) { TryLocation(); return; }
            if (IsTryProtocol) { TryProtocol(); return; }
            if (IsTryAgain) { TryAgainDedicatedIp(); return; }
            if (IsContactSupport) { ContactSupport(); return; }
            if (IsContactSupport5059) { RouteToChat(); return; }
        }
        public void Cancel()
        {
            ClearUTC();
        }
        /// <summary>
        /// Logs the user out from the troubleshooting panel. It clears the panel and the account
        /// state, resets the other screens' sessions, disconnects if connected, removes
        /// credentials, tokens and tray entries, and then shows the login screen.
        /// </summary>
        public async void LogoutUtc()
        {
            ClearUTC();
            AuthTokenHelper.ShowLogoutReasonMessage(LogoutPopupReason.InvalidCredentials);
            Common.IsFromLogout = true;
            Common.UserPressedLogout = true;
            AtomModel.IsLoggedIn = false;
            Common.IsExpiredUser = false;
            Common.IsDisabledUser = false;
            Common.IsInActiveUser = false;
            Common.KillMessageBoxIsBusy = false;
            AtomModel.Profile = new TalveTro.Entity.Models.DTO.ProfileReply();
            AtomModel.BeforeConnectionLocation = string.Empty;
            AtomModel.AfterConnectionLocation = string.Empty;
            Common.LoadFastestServer = true;
            TalveTro.App.Helper.LocationDataLoader.Invalidate();
            Common.HasCountriesLoaded = false;
            QuickConnectViewModel.ResetAutoConnectOnLaunch();
            CountriesConnectViewModel.ResetLocationsPaneSession();
            SettingsViewModel.ResetSettingsPaneSession();
            ProfileViewModel.ResetProfilePaneSession();
            if (AtomModel.IsConnected)
            {
                _atomService.Disconnect(true);
            }
            // The username is kept only when RememberMe is on. The password is cleared in both
            // stored settings and memory in every case.
            if (!Properties.Settings.Default.RememberMe)
            {
                Settings.Username = string.Empty;
            }
            Settings.Password = string.Empty;
            AtomModel.Password = string.Empty;
            AtomModel.IsBannerManuallyClosed = false;
            Properties.Settings.Default.IsLoggedInWithAuth = false;
            Properties.Settings.Default.Save();
            AuthTokenHelper.DeleteTheTokenCache();
            Common.RemoveMenuItem(Properties.Resources.ContextMenuItemConnect);
            Common.RemoveRecentsFromTrayOnLogout();
            await Common.ClearSettingsFileOnLogoutAsync();
            var authViewModel = IoC.Get<AuthenticationViewModel>();
            // The login screen shows its loader for 5 seconds while the settings file is cleared a
            // second time. The second clear removes anything written to the file after the login
            // screen appeared.
            authViewModel.IsLoading = true;
            await this._eventAggregator.PublishOnUIThreadAsync(new OnLoginAttemptMessage { ShowLogin = true });
            await Task.Delay(5000);
            await Common.ClearSettingsFileOnLogoutAsync();
            authViewModel.IsLoading = false;
        }
        public void RenewNow()
        {
            BrowserHelper.OpenBrowser("", "https://account.vpnservice.example/", false); ClearUTC();
        }
        /// <summary>
        /// A dedicated-IP connection always opens the live-chat page. Otherwise the banner's
        /// ActionButtonUrl is used when present, with live chat as the fallback. The panel is
        /// cleared in every case.
        /// </summary>
        public void ContactSupport()
        {
            if (AtomModel.connectingFrom == ConnectingFrom.DedicatedIpServer)
            {
                BrowserHelper.OpenBrowser("", "https://support.vpnservice.example/Home/LiveChat?linkId=382");
            }else if (!string.IsNullOrEmpty(ActionButtonUrl))
            {
                BrowserHelper.OpenBrowser("", ActionButtonUrl);
            }
            else
            {
                BrowserHelper.OpenBrowser("", "https://support.vpnservice.example/Home/LiveChat?linkId=382");
            }
            ClearUTC();
        }
        /// <summary>
        /// Unlike ContactSupport, this opens chat without clearing the troubleshooting panel.
        /// </summary>
        public void RouteToChat()
        {
            BrowserHelper.OpenBrowser("", "https://support.vpnservice.example/Home/LiveChat?linkId=382", true);
        }
        /// <summary>
        /// Switches to the countries screen (main index 1) without closing the current screen, then
        /// clears the panel.
        /// </summary>
        public void TryLocation()
        {
            CustomSelectedItemIndex = 1;
            base.ChangeActiveItem(this.MainItems[1], false);
            ClearUTC();
        }
        public void TryProtocol()
        {
            RedirectToProtocol();
            ClearUTC();
        }
        /// <summary>
        /// The panel is cleared before the dedicated-IP connection is retried.
        /// </summary>
        public void TryAgainDedicatedIp()
        {
            ClearUTC();
            IoC.Get<CountriesConnectViewModel>().ConnectFromDedicatedIP();
        }
        /// <summary>
        /// Each redirect writes a settings sub-tab index to Common.SettingsTabIndex before
        /// switching: 0 here, 1 in RedirectToProtocol and 2 in RedirectToSplit. The main index is
        /// cleared so only the settings entry shows as selected.
        /// </summary>
        public void RedirectToSettings()
        {
            Common.SettingsTabIndex = 0;
            CustomSelectedItemIndex = -1;
            CustomSelectedOptionsItemIndex = GetSettingsTabIndex();
            base.ChangeActiveItem(_settingsViewModel, false);
        }
        /// <summary>
        /// Opens the countries screen and resets the injected instance to the country list with no
        /// filter.
        /// </summary>
        public void RedirectToLocation()
        {
            Common.SettingsTabIndex = 0;
            CustomSelectedOptionsItemIndex = -1;
            CustomSelectedItemIndex = 1;
            base.ChangeActiveItem(this.MainItems[1], false);
            _countriesConnectViewModel.ShowCities = false;
            _countriesConnectViewModel.Filter = "";
        }
        public void RedirectToProtocol()
        {
            Common.SettingsTabIndex = 1;
            CustomSelectedItemIndex = -1;
            CustomSelectedOptionsItemIndex = GetSettingsTabIndex();
            base.ChangeActiveItem(_settingsViewModel, false);
        }
        public void RedirectToSplit()
        {
            Common.SettingsTabIndex = 2;
            CustomSelectedItemIndex = -1;
            CustomSelectedOptionsItemIndex = GetSettingsTabIndex();
            base.ChangeActiveItem(_settingsViewModel, false);
        }
        /// <summary>
        /// Returns -1 when OptionItems is null. When no SettingsViewModel is in the list,
        /// FirstOrDefault gives null and IndexOf returns -1 as long as the list holds no null
        /// entry.
        /// </summary>
        private int GetSettingsTabIndex()
        {
            if (OptionItems == null)
            {
                return -1;
            }

            var settingsItem = OptionItems.FirstOrDefault(x => x is SettingsViewModel);
            return OptionItems.IndexOf(settingsItem);
        }
        /// <summary>
        /// Hides the panel and the banner together. Setting IsShowUTC to false does not start
        /// TroubleShoot. It also re-enables the tray items that the network_analysis action
        /// disabled.
        /// </summary>
        public void ClearUTC()
        {
            IsShowUTC = false;
            IsError = false;
            Common.UtcError = null;
            Common.EnableTrayItems();
            IsShowSupport = false;
        }
        /// <summary>
        /// Starts the application's own executable as a new process, then shuts down the current
        /// one.
        /// </summary>
        public void Restart()
        {
            SecureProcess.StartExecutable(Application.ResourceAssembly.Location, null, null);
            Application.Current.Shutdown();
        }
        public void MoreDetails()
        {
            BrowserHelper.OpenBrowser("", "https://account.vpnservice.example/", true);
            Exit();
        }

        /// <summary>
        /// Environment.Exit ends the process directly, without the Application.Shutdown path that
        /// Restart uses.
        /// </summary>
        public void Exit()
        {
            Environment.Exit(0);
        }

        /// <summary>
        /// Asks for confirmation with Proceed and Cancel labels, and continues only on an OK
        /// result.
        /// </summary>
        private async Task InstallApp()
        {
            if (TalveTro.App.UserControls.MessageBoxExtended.Show(Resources.ReInstallTalveTroAppMessage, Resources.MessageBoxAlertCaption, MessageBoxButton.YesNo, Resources.TalveTroAlert, false, Resources.Proceed, Resources.Cancel) == MessageBoxResult.OK)
            {
                ShowLoaderForAtomInstallation = true;
                ShowLoaderForAtomInstallation = false;
            }
        }
        /// <summary>
        /// Runs once after launch. It prepares protocols, recent entries and locations, checks the
        /// auto-connect settings and the connection state, waits for the dashboard, then connects
        /// with the chosen option. The finally block releases the quick-connect screen's dashboard
        /// hold according to the resulting state.
        /// </summary>
        private async Task AutoConnectAfterLaunch()
        {
            // This return comes before the try, so neither the guard nor the dashboard hold is
            // touched when the user is not logged in.
            if (!AtomModel.IsLoggedIn)
                return;

            // CompareExchange sets the flag to 1 only if it was 0 and returns the old value. If
            // two messages arrive, the first sees 0 and runs, and the second sees 1 and returns.
            if (Interlocked.CompareExchange(ref _autoConnectInProgress, 1, 0) != 0)
                return;

            try
            {
            if (AtomModel.Protocols == null)
            {
                AtomModel.Protocols = await _atomService.GetProtocols();
            }

            // The protocol selection defaults to the saved protocol's name when automatic protocol
            // is off and a protocol is stored; otherwise it is "automatic".
            if (AtomModel.protoselection == null)
            {
                if (Common.UserSettings.SelectedProtocol != null && !Common.UserSettings.IsAutomaticProtocol)
                {
                    AtomModel.protoselection = Common.UserSettings.SelectedProtocol.Name;
                }
                else
                {
                    AtomModel.protoselection = "automatic";
                }
            }

            if (AtomModel.LocationsRecent == null || AtomModel.LocationsRecent.Count == 0)
            {
                await Common.ReadRecentJson();
            }

            if (!TalveTro.App.Helper.LocationDataLoader.IsLocationsReady)
            {
                await TalveTro.App.Helper.LocationDataLoader
                    .EnsureLocationsLoadedAsync(_atomService, false)
                    .ConfigureAwait(true);
            }

            // Waits up to 5 seconds for any location data, then continues either way.
            await WaitUntilLocationsUsableForAutoConnectAsync().ConfigureAwait(true);

            Common.SetProtocolSupportedBitInRecentLocation();

            // The countries are serialised here, so the background task saves a fixed string
            // rather than reading AtomModel.Countries later. The save is not awaited, and its
            // failures are not observed here.
            if (AtomModel.Countries != null && AtomModel.Countries.Count > 0 && !Common.HasCountriesLoaded)
            {
                var countriesJson = Newtonsoft.Json.JsonConvert.SerializeObject(AtomModel.Countries);
                Task.Run(() =>
                {
                    TalveTro.App.Properties.Settings.Default.AllCountries = countriesJson;
                    TalveTro.App.Properties.Settings.Default.Save();
                });
            }

            // With auto-connect off, or after the user pressed logout, the run continues only when
            // deep links are queued. For example, AutoConnect false with two queued deep links
            // still proceeds.
            if (!Common.UserSettings.AutoConnect || Common.UserPressedLogout)
            {
                if (Common.DeepLinksQueue.Count == 0)
                    return;
            }

            // Connects only from a fully idle state, neither connected nor connecting.
            if (!AtomModel.IsDisconnected || AtomModel.IsConnecting)
                return;

            if (Common.UserSettings.SelectedAutoConnectOption == null ||
                string.IsNullOrEmpty(Common.UserSettings.SelectedAutoConnectOption.Name))
                return;

                // The connection context is set before the wait, so the connect call that follows
                // reads it as an automatic, locally started, custom connection.
                AtomModel.BeforeConnectionLocation = string.Empty;
                AtomModel.selectedInterfaceScreen = SelectedInterfaceScreen.Auto;
                AtomModel.connectionInitiatedBy = ConnectionInitiatedBy.Local;
                AtomModel.ConnectedTo = ConnectedTo.Custom;

                var autoConnectOption = Common.UserSettings.SelectedAutoConnectOption.Name;

                // Waits until the quick-connect screen reports it is ready. If it is already
                // ready, a fixed 2.9-second delay is used instead.
                if (!QuickConnectViewModel.IsDashboardUiReadyForAutoConnectOnLaunch())
                {
                    await QuickConnectViewModel
                        .DelayUntilDashboardUiReadyForAutoConnectOnLaunchAsync()
                        .ConfigureAwait(true);
                }
                else
                {
                    await Task.Delay(2900).ConfigureAwait(true);
                }

                // The connection state is checked again because it may have changed during the
                // wait.
                if (!AtomModel.IsDisconnected || AtomModel.IsConnecting)
                    return;

                // The stored option name must match one of these strings exactly; any other name
                // connects nothing.
                switch (autoConnectOption)
                {
                    case "Recently Connected Location":
                        await StartRecentAutoConnectAsync().ConfigureAwait(true);
                        break;
                    case "Recommended Location":
                        await StartRecommendedAutoConnectAsync().ConfigureAwait(true);
                        break;
                    case "Specific Location":
                        await StartSpecificAutoConnectAsync().ConfigureAwait(true);
                        break;
                }

                // Gives the connect that was just started 400 ms before the finally block reads
                // the connection state.
                await Task.Delay(400).ConfigureAwait(true);
            }
            finally
            {
                // The guard is always reset. The dashboard hold is released normally while
                // connecting or connected, with the disconnected view when disconnected, and not
                // at all in any other state.
                Interlocked.Exchange(ref _autoConnectInProgress, 0);
                if (AtomModel.IsConnecting || AtomModel.IsConnected)
                {
                    QuickConnectViewModel.ReleaseAutoConnectDashboardHold();
                }
                else if (AtomModel.IsDisconnected)
                {
                    QuickConnectViewModel.ReleaseAutoConnectDashboardHold(showDisconnected: true);
                }
            }
        }

        /// <summary>
        /// Polls up to 20 times at 250 ms intervals, about 5 seconds in total, and returns as soon
        /// as countries, cities or the loader's ready flag is available. After the last attempt it
        /// returns without any error.
        /// </summary>
        private static async Task WaitUntilLocationsUsableForAutoConnectAsync()
        {
            for (int attempt = 0; attempt < 20; attempt++)
            {
                if ((AtomModel.Countries != null && AtomModel.Countries.Count > 0) ||
                    (AtomModel.Cities != null && AtomModel.Cities.Count > 0) ||
                    TalveTro.App.Helper.LocationDataLoader.IsLocationsReady)
                {
                    return;
                }

                await Task.Delay(250).ConfigureAwait(true);
            }
        }

        /// <summary>
        /// Resolves the newest recent entry, trying up to 8 times with a 300 ms pause after each
        /// failure. Once locations are ready, countries exist and at least three attempts have run,
        /// it stops early, because more waiting would not change the result. Nothing connects
        /// unless the entry resolved with ProtocolSupported true.
        /// </summary>
        private async Task StartRecentAutoConnectAsync()
        {
            LocationModel recentLocation = null;

            for (int attempt = 0; attempt < 8; attempt++)
            {
                if (AtomModel.LocationsRecent == null || AtomModel.LocationsRecent.Count == 0)
                {
                    await Common.ReadRecentJson().ConfigureAwait(true);
                }

                recentLocation = ResolveLastConnectedRecentForAutoConnect();
                if (recentLocation != null && recentLocation.ProtocolSupported)
                    break;

                if (TalveTro.App.Helper.LocationDataLoader.IsLocationsReady &&
                    AtomModel.Countries != null && AtomModel.Countries.Count > 0 &&
                    (recentLocation == null || !recentLocation.ProtocolSupported) &&
                    attempt >= 2)
                {
                    break;
                }

                await Task.Delay(300).ConfigureAwait(true);
            }

            if (recentLocation == null || !recentLocation.ProtocolSupported)
                return;

            AtomModel.connectingFrom = recentLocation.IsCity ? ConnectingFrom.City : ConnectingFrom.Country;
            AtomModel.ConnectedTo = ConnectedTo.Recent;

            // The connect call is marshalled to the UI dispatcher and flagged as coming from
            // auto-connect on launch.
            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                _countriesConnectViewModel.ConnectLocationFromSidePanel(
                    recentLocation,
                    ConnectedTo.Recent,
                    IsFromAutoConnectOnLaunch: true);
            });
        }

        /// <summary>
        /// Tries up to 10 times, with a 400 ms pause after each miss, to get a fastest location
        /// from the countries screen or from AtomModel. That location only gates the connect; the
        /// quick-connect screen makes its own recommended connection.
        /// </summary>
        private async Task StartRecommendedAutoConnectAsync()
        {
            LocationModel fastest = null;
            const int maxAttempts = 10;

            for (int attempt = 0; attempt < maxAttempts; attempt++)
            {
                await EnsureRecommendedLocationReadyAsync().ConfigureAwait(true);
                fastest = _countriesConnectViewModel?.FastestLocation ?? AtomModel.FastestLocation;
                if (fastest != null)
                    break;

                await Task.Delay(400).ConfigureAwait(true);
            }

            if (fastest == null)
                return;

            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                QuickConnectViewModel.ConnectRecommendedForAutoConnect();
            });
        }

        /// <summary>
        /// Same retry pattern as the recent option, using the stored specific location. The early
        /// stop here does not depend on whether the resolve failed, only on readiness and the
        /// attempt count.
        /// </summary>
        private async Task StartSpecificAutoConnectAsync()
        {
            LocationModel specific = null;
            const int maxAttempts = 8;

            for (int attempt = 0; attempt < maxAttempts; attempt++)
            {
                if (!TalveTro.App.Helper.LocationDataLoader.IsLocationsReady)
                {
                    await TalveTro.App.Helper.LocationDataLoader
                        .EnsureLocationsLoadedAsync(_atomService, false)
                        .ConfigureAwait(true);
                }

                specific = ResolveSpecificLocationForAutoConnect();
                if (specific != null && specific.ProtocolSupported)
                    break;

                if (TalveTro.App.Helper.LocationDataLoader.IsLocationsReady &&
                    AtomModel.Countries != null && AtomModel.Countries.Count > 0 &&
                    attempt >= 2)
                {
                    break;
                }

                await Task.Delay(300).ConfigureAwait(true);
            }

            if (specific == null || !specific.ProtocolSupported)
                return;

            AtomModel.connectingFrom = specific.IsCity ? ConnectingFrom.City : ConnectingFrom.Country;
            AtomModel.ConnectedTo = ConnectedTo.Custom;

            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                _countriesConnectViewModel.ConnectLocationFromSidePanel(
                    specific,
                    ConnectedTo.Custom,
                    IsFromAutoConnectOnLaunch: true);
            });
        }

        /// <summary>
        /// When either holder already has a fastest location, AtomModel's value is copied to the
        /// countries screen if that screen lacks one, and nothing is fetched. Otherwise the fastest
        /// location is fetched and stored in both places on the dispatcher; a null result changes
        /// nothing.
        /// </summary>
        private async Task EnsureRecommendedLocationReadyAsync()
        {
            if (_countriesConnectViewModel?.FastestLocation != null ||
                AtomModel.FastestLocation != null)
            {
                if (_countriesConnectViewModel != null &&
                    _countriesConnectViewModel.FastestLocation == null &&
                    AtomModel.FastestLocation != null)
                {
                    _countriesConnectViewModel.FastestLocation = AtomModel.FastestLocation;
                }

                return;
            }

            // Passes null when automatic protocol is on, and the selected protocol's slug
            // otherwise.
            var protocolSlug = Common.UserSettings?.IsAutomaticProtocol == true
                ? null
                : Common.UserSettings?.SelectedProtocol?.ProtocolSlug;

            var fastest = await TalveTro.App.Helper.LocationDataLoader
                .GetFastestLocationAsync(_atomService, protocolSlug)
                .ConfigureAwait(true);

            if (fastest == null)
                return;

            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                if (_countriesConnectViewModel != null)
                {
                    _countriesConnectViewModel.FastestLocation = fastest;
                }

                AtomModel.FastestLocation = fastest;
            });
        }

        /// <summary>
        /// Turns the saved specific location into a connectable LocationModel from the current city
        /// or country lists, returning null when no match is found. The stored entry needs a name
        /// or a country slug to be used at all.
        /// </summary>
        private static LocationModel ResolveSpecificLocationForAutoConnect()
        {
            var stored = Common.UserSettings?.AutoConnectSelectedLocation;
            if (stored == null || (string.IsNullOrWhiteSpace(stored.Name) &&
                               string.IsNullOrWhiteSpace(stored.CountrySlug)))
                return null;

            var name = stored.Name?.Trim();
            var slug = stored.CountrySlug?.Trim();

            // A stored entry that is a city, or that carries a city object, is looked up among
            // cities first. Names are trimmed and compared without regard to case, and the country
            // slug must also match when one is stored.
            if (stored.IsCity || stored.City != null || !string.IsNullOrWhiteSpace(stored.City?.Name))
            {
                var cityName = !string.IsNullOrWhiteSpace(stored.City?.Name)
                    ? stored.City.Name.Trim()
                    : name;

                var city = AtomModel.Cities?.FirstOrDefault(c =>
                    !string.IsNullOrWhiteSpace(cityName) &&
                    string.Equals(c.Name?.Trim(), cityName, StringComparison.OrdinalIgnoreCase) &&
                    (string.IsNullOrWhiteSpace(slug) ||
                     string.Equals(c.CountrySlug?.Trim(), slug, StringComparison.OrdinalIgnoreCase)));

                if (city != null)
                {
                    // A new LocationModel is filled from the matched city, so the stored settings
                    // object is left unchanged. The city's country ISO code replaces the copied
                    // ISO code when present.
                    var loc = new LocationModel();
                    Extension.Extension.CopyProperties(city, loc);
                    loc.IsCity = true;
                    loc.City = city;
                    loc.ISOCode = !string.IsNullOrWhiteSpace(city.CountryIsoCode)
                        ? city.CountryIsoCode
                        : loc.ISOCode;
                    loc.ProtocolSupported = true;
                    return loc;
                }

                // An entry marked as a city, or with a city name, that matches no city returns
                // null instead of falling back to its country. For example, stored Paris with slug
                // fr and no Paris in Cities gives null.
                if (stored.IsCity || !string.IsNullOrWhiteSpace(stored.City?.Name))
                    return null;
            }

            // Countries match on trimmed name or on slug. For example, a stored name of Germany
            // with an empty slug matches the country named germany, ignoring case.
            var country = AtomModel.Countries?.FirstOrDefault(c =>
                (!string.IsNullOrWhiteSpace(name) && string.Equals(c.Name?.Trim(), name, StringComparison.OrdinalIgnoreCase)) ||
                (!string.IsNullOrWhiteSpace(slug) && string.Equals(c.CountrySlug?.Trim(), slug, StringComparison.OrdinalIgnoreCase)));

            if (country == null)
                return null;

            var locationModel = new LocationModel();
            Extension.Extension.CopyProperties(country, locationModel);
            locationModel.IsCity = false;
            locationModel.ProtocolSupported = true;
            return locationModel;
        }

        /// <summary>
        /// Picks the recent entry with the latest DateCreated and matches it against the current
        /// city and country lists. Changes are written onto that entry itself, which belongs to
        /// AtomModel.LocationsRecent. An entry that matches nothing comes back with
        /// ProtocolSupported false, which the caller treats as not connectable.
        /// </summary>
        private static LocationModel ResolveLastConnectedRecentForAutoConnect()
        {
            var locationRecent = AtomModel.LocationsRecent;
            if (locationRecent == null || locationRecent.Count == 0)
                return null;

            var loc = locationRecent
                .Where(r => r != null)
                .OrderByDescending(r => r.DateCreated)
                .FirstOrDefault() ?? locationRecent.FirstOrDefault(r => r != null);

            if (loc == null)
                return null;

            var recentName = loc.Name?.Trim();
            var recentSlug = loc.CountrySlug?.Trim();
            // A non-city entry whose name equals a known city's name is also resolved as a city.
            var shouldResolveSavedObject = !loc.IsCity && loc.City == null &&
                !string.IsNullOrWhiteSpace(recentName) && AtomModel.Cities != null &&
                AtomModel.Cities.Count > 0 && AtomModel.Cities.Any(c =>
                    string.Equals(c.Name?.Trim(), recentName, StringComparison.OrdinalIgnoreCase));
            if (loc.IsCity || loc.City != null || shouldResolveSavedObject)
            {
                var cityName = !string.IsNullOrWhiteSpace(loc.City?.Name)
                    ? loc.City.Name.Trim()
                    : recentName;
                // The city name comes from the entry's City object when it has one, and otherwise
                // from the entry's own name. The slug must match only when one is stored.
                var city = AtomModel.Cities?.FirstOrDefault(c =>
                    !string.IsNullOrWhiteSpace(cityName) &&
                    string.Equals(c.Name?.Trim(), cityName, StringComparison.OrdinalIgnoreCase) &&
                    (string.IsNullOrWhiteSpace(recentSlug) ||
                     string.Equals(c.CountrySlug?.Trim(), recentSlug, StringComparison.OrdinalIgnoreCase)));

                if (city != null)
                {
                    Extension.Extension.CopyProperties(city, loc);
                    loc.IsCity = true;
                    loc.ISOCode = !string.IsNullOrWhiteSpace(city.CountryIsoCode)
                        ? city.CountryIsoCode
                        : loc.ISOCode;
                    loc.City = city;
                    loc.ProtocolSupported = true;
                    return loc;
                }
            }

            // Unlike the specific-location path, a city entry without a city match falls through
            // to a country match by name or slug. For example, a recent Lyon with slug fr, with
            // Lyon absent from Cities, resolves to the country whose slug is fr.
            var country = AtomModel.Countries?.FirstOrDefault(c =>
                (!string.IsNullOrWhiteSpace(recentName) && string.Equals(c.Name?.Trim(), recentName, StringComparison.OrdinalIgnoreCase)) ||
                (!string.IsNullOrWhiteSpace(recentSlug) && string.Equals(c.CountrySlug?.Trim(), recentSlug, StringComparison.OrdinalIgnoreCase)));

            if (country != null)
            {
                Extension.Extension.CopyProperties(country, loc);
                loc.IsCity = false;
                loc.City = null;
                loc.ProtocolSupported = true;
                return loc;
            }

            loc.ProtocolSupported = false;
            return loc;
        }

        /// <summary>
        /// Entry point for the launch auto-connect. The in-progress guard makes repeated messages
        /// return early while a run is active.
        /// </summary>
        public async void Handle(OnAutoConnecAfterAppLaunch message)
        {
            await AutoConnectAfterLaunch();
        }
    }
}
