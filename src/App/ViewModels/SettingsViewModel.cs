/*
 * Backs the settings pane. It copies stored preferences from Common.UserSettings, filtered by
 * AllowedSettings, into bindable properties. Their setters write each change back, save it and
 * mirror it into the shared AtomModel state. The first activation does a full load: startup
 * registry entry, languages, stored values, a protocol list from the service or a built-in
 * default, auto-connect options and split-tunnel apps. Later activations that still have protocols
 * bound reapply the cached values and refresh in the background. While the view is being filled,
 * SettingViewLoad and IsLoadingSettings stay raised so guarded setters skip their disconnect
 * checks and dialogs; CompleteSettingsViewLoad lowers both once the dispatcher is idle.
 */
using Caliburn.Micro;
using Microsoft.Win32;
using TalveTro.App.Extension;
using TalveTro.App.Helper;
using TalveTro.App.Interface;
using TalveTro.App.Models;
using TalveTro.App.Properties;
using TalveTro.Common.Logging;
using TalveTro.App.UserControls;
using TalveTro.Core.Interfaces;
using TalveTro.Entity;
using TalveTro.Entity.Enums;
using Action = System.Action;
using TalveTro.Entity.Models;
using TalveTro.Service.Contracts;
using TalveTro.Service.Helper;
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Controls;
using System.Threading.Tasks;

namespace TalveTro.App.ViewModels
{
    /// <summary>
    /// Inherits from ConnectionStatus, whose static fields are reset in ClearPreference. It
    /// implements three IHandle interfaces, so the Subscribe call in the constructor routes those
    /// messages to the Handle methods below.
    /// </summary>
    public class SettingsViewModel : ConnectionStatus,
        IHandle<OnSelectSpecificLocation>, IHandle<OnSelectSpecificApplication>, IHandle<OnChangeShowMinimizeToTrayNotificationSetting>
    {
        /// <summary>
        /// Used to subscribe this instance and to publish the error, overlay, clear-preference and
        /// exit-request messages.
        /// </summary>
        private IEventAggregator _events;
        /// <summary>
        /// Supplies the protocol list and the per-protocol country and city lists, and is handed to
        /// LocationDataLoader.
        /// </summary>
        private IAtomService _atomService;
        /// <summary>
        /// Only used by CheckForUpdates, which awaits its AutoUpdate call.
        /// </summary>
        private UpdateViewModel _updateViewModel;
        /// <summary>
        /// Read for IsHidePopupsForDeepLinkActions; when that is true, the protocol setters skip
        /// their confirmation dialogs.
        /// </summary>
        private ICommonProperties _commonProperties;
        /// <summary>
        /// Reconnects to the last city or country after a protocol switch confirmed while
        /// connected.
        /// </summary>
        private CountriesConnectViewModel _countriesConnectViewModel;

        /// <summary>True after <see cref="OnActivate"/> has completed the initial settings load.</summary>
        private static bool _settingsPaneInitialized;

        /// <summary>Forces the next activation of the settings pane to reload its state.</summary>
        public static void ResetSettingsPaneSession()
        {
            _settingsPaneInitialized = false;
        }

        /// <summary>
        /// Fallback connection route when neither the last city nor the last country can be found
        /// after a protocol switch.
        /// </summary>
        public QuickConnectViewModel QuickConnectViewModel { get; }

        /// <summary>
        /// Static pass-through to the shared AllowedSettings. Every tab-visibility property and
        /// every value that is forced off when not allowed reads through here.
        /// </summary>
        public static AllowedSettingsModel AllowedSettings => Common.AllowedSettings;

        /// <summary>
        /// Sets the menu-entry metadata first; DisplayImage is looked up in the application
        /// resources under the same key as DisplayName. Subscribe runs last, so any message that
        /// arrives already finds every injected field assigned.
        /// </summary>
        public SettingsViewModel(QuickConnectViewModel quickConnectViewModel, CountriesConnectViewModel countriesConnectViewModel, IEventAggregator events, IAtomService atomService,
            UpdateViewModel updateViewModel,
            ICommonProperties commonProperties)
        {
            UnreadNotificationCount = string.Empty;
            DisplayName = "ic_menu_settings";
            // The "as" cast yields null if the resource is missing or is not a DrawingImage.
            DisplayImage = Application.Current.Resources[DisplayName] as DrawingImage;
            DisplayItemName = TalveTro.App.Properties.Resources.PreferencesMenuText;
            _events = events;
            AutomationId = "ic_settings_menu";

            _atomService = atomService;
            _updateViewModel = updateViewModel;
            _countriesConnectViewModel = countriesConnectViewModel;
            QuickConnectViewModel = quickConnectViewModel;
            _commonProperties = commonProperties;
            _events.Subscribe(this);
        }

        /// <summary>
        /// Starts as an empty collection rather than null, so ShowApps and
        /// IsSplitEnabledWithoutApps have something to inspect before the first activation replaces
        /// it.
        /// </summary>
        private BindableCollection<ApplicationListModel> _applications = new BindableCollection<ApplicationListModel>();
        /// <summary>
        /// Reads false whenever the General tab is hidden, whatever value was last assigned. The
        /// setter stores the raw value, so it takes effect again if the tab becomes visible.
        /// </summary>
        public bool IsFirstItemSelected
        {
            get => IsGeneralTabVisible && _IsFirstItemSelected;
            set
            {
                _IsFirstItemSelected = value;
                NotifyOfPropertyChange(() => IsFirstItemSelected);
            }
        }

        /// <summary>
        /// If the General tab is hidden, Protocol is the first tab shown, so it counts as selected
        /// exactly when it is visible. Otherwise the tab index decides; for example, with General
        /// visible and CustomSelectedItemIndex equal to (int)SettingsTab.Protocol, this returns
        /// true.
        /// </summary>
        public bool IsProtocolSelected
        {
            get => !IsGeneralTabVisible ? IsProtocolTabVisible : CustomSelectedItemIndex == (int)SettingsTab.Protocol;
        }

        /// <summary>
        /// Same rule one step further: Advanced counts as selected by visibility alone only when
        /// both General and Protocol are hidden; otherwise the index must equal
        /// SettingsTab.Advanced.
        /// </summary>
        public bool IsSplitSelected 
        {
            get => !IsGeneralTabVisible && !IsProtocolTabVisible ? IsAdvancedTabVisible : CustomSelectedItemIndex == (int)SettingsTab.Advanced; 
        }

        /// <summary>
        /// Language is treated as the first tab only when the three tabs before it are all hidden;
        /// otherwise it compares the index with SettingsTab.Language.
        /// </summary>
        public bool IsLanguageSelected
        {
            get => !IsGeneralTabVisible && !IsProtocolTabVisible && !IsAdvancedTabVisible ? IsLanguageTabVisible : CustomSelectedItemIndex == (int)SettingsTab.Language;
        }

        /// <summary>
        /// Each visibility property is true when at least one of the settings shown on that tab is
        /// allowed.
        /// </summary>
        public bool IsGeneralTabVisible
        {
            get => AllowedSettings.AutoConnect || AllowedSettings.AutoLaunch || AllowedSettings.AutoUpdate || AllowedSettings.ShowNotifications || AllowedSettings.ClearAllPreferences;
        }

        public bool IsProtocolTabVisible
        {
            get => AllowedSettings.AutomaticProtocol || AllowedSettings.ManualProtocol;
        }

        public bool IsAdvancedTabVisible
        {
            get => AllowedSettings.IKS || AllowedSettings.SplitTunneling;
        }

        public bool IsLanguageTabVisible
        {
            get => AllowedSettings.Language;
        }

        /// <summary>
        /// Flag image for the auto-connect location. It is set together with SelectedLocation by
        /// the location message handler and by the IsEnableSpecificLocationSelection getter.
        /// </summary>
        private string _selectedlocationflag;
        public string SelectedLocationFlag
        {
            get
            {
                return _selectedlocationflag;
            }
            set
            {
                _selectedlocationflag = value;
                NotifyOfPropertyChange(() => SelectedLocationFlag);
            }
        }

        /// <summary>
        /// async void, as Caliburn calls it and ignores any task. There are two paths. A repeat
        /// visit with protocols already bound reapplies cached values and hands the slow work to a
        /// fire-and-forget refresh. Otherwise it runs a full load with the loading flags raised,
        /// awaiting only the protocol fetch.
        /// </summary>
        protected override async void OnActivate()
        {
            // Records the active tab in the shared model before any await, so the change is
            // visible while this method is suspended.
            AtomModel.ActiveTab = TabScreen.Settings;
            // Publishes a non-error message when the pane opens, before either load path runs.
            await _events.PublishOnUIThreadAsync(new OnErrorMessage() { IsError = false });

            // Both conditions are needed; the static flag alone would take this path on a fresh
            // instance whose Protocols list is still null.
            if (_settingsPaneInitialized && Protocols?.Count > 0) {
                ApplyCachedSettingsUi();
                // The task is discarded on purpose. The refresh keeps SettingViewLoad and
                // IsLoadingSettings raised (ApplyCachedSettingsUi set them) until its finally
                // block calls CompleteSettingsViewLoad.
                _ = RefreshSettingsInBackgroundAsync();
                // The IsEnableSpecificLocationSelection getter resolves and saves the auto-connect
                // location, so raising this notification makes the view re-run that logic against
                // the current country and city lists.
                NotifyOfPropertyChange(() => IsEnableSpecificLocationSelection);
                return;
            }

            // Both flags go up before any property is assigned, so the guarded setters below treat
            // these writes as loading and show no dialogs.
            SettingViewLoad = true;
            // Common.SettingsTabIndex 0 means the first (VPN) section; any other stored value
            // starts the pane on the second section.
            IsFirstItemSelected = IsGeneralTabVisible && Common.SettingsTabIndex < 1;
            IsLoading = true;

            // The presence of a value named after the executable under the per-user Run key means
            // launch at startup. Assigning true goes through the setter, which also calls
            // Common.RunAtStartup(true). The check only ever turns the option on.
            if (AllowedSettings.AutoLaunch)
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", true))
                {
                    if (key.GetValue(TalveTro.Service.Helper.Common.ExeName) != null)
                    {
                        IsRunAtStartup = true;
                    }
                }
            }

            BindAppLanguages();

            IsLoadingSettings = true;
            ApplyUserSettingsFromStorage();

            // Awaited so that BindProtocolsList has a list to order and select from before the
            // auto-connect options and split settings are bound.
            await EnsureProtocolsLoadedAsync();
            BindAutoConnectOptions();

            // A null stored app list is replaced with an empty one, so the Applications collection
            // and the empty-apps checks always have a list to read.
            if (Common.UserSettings.SelectedApps == null)
            {
                Common.UserSettings.SelectedApps = new System.Collections.Generic.List<ApplicationListModel>();
            }

            // The Applications setter also points AtomModel.SelectedAppsForSplit at
            // Common.UserSettings.SelectedApps.
            Applications = new BindableCollection<ApplicationListModel>(Common.UserSettings.SelectedApps);
            // The split toggle reads false when split tunneling is not allowed. This goes through
            // the guarded setter, which skips its connection check because SettingViewLoad is
            // raised.
            IsSplitEnable = AllowedSettings.SplitTunneling ? Common.UserSettings.IsSplitEnable : false;
            IsLoading = false;

            // Set before the flags are lowered, so the next activation can take the cached path.
            _settingsPaneInitialized = true;

            CompleteSettingsViewLoad();

            // Not awaited; the pane finishes loading before countries and cities are synced.
            _ = SyncCountriesAndCitiesInBackgroundAsync();
            NotifyOfPropertyChange(() => IsEnableSpecificLocationSelection);
        }

        /// <summary>
        /// Does the same binding as the full load without touching the registry, the languages or
        /// the network, using whatever protocols AtomModel already holds. It lowers IsLoading but
        /// leaves SettingViewLoad and IsLoadingSettings raised for the background refresh to clear.
        /// </summary>
        private void ApplyCachedSettingsUi()
        {
            SettingViewLoad = true;
            IsLoadingSettings = true;
            IsFirstItemSelected = IsGeneralTabVisible && Common.SettingsTabIndex < 1;
            ApplyUserSettingsFromStorage();
            BindProtocolsList();
            BindAutoConnectOptions();

            if (Common.UserSettings.SelectedApps == null)
            {
                Common.UserSettings.SelectedApps = new System.Collections.Generic.List<ApplicationListModel>();
            }

            Applications = new BindableCollection<ApplicationListModel>(Common.UserSettings.SelectedApps);
            IsSplitEnable = AllowedSettings.SplitTunneling ? Common.UserSettings.IsSplitEnable : false;
            IsLoading = false;
        }

        /// <summary>
        /// The flags are lowered through BeginInvoke at ApplicationIdle priority. Binding updates
        /// queued by the assignments just made (for example a combo box writing SelectedProtocol
        /// back) then still run while the flags are raised, so they trigger no guards or dialogs.
        /// If Application.Current is null, nothing is queued and the flags stay raised.
        /// </summary>
        private void CompleteSettingsViewLoad()
        {
            Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
            {
                IsLoadingSettings = false;
                SettingViewLoad = false;
            }), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
        }

        /// <summary>
        /// Values that are not allowed are forced to false. Most values go through their public
        /// setters, which also write back and save. The protocol and fallback choices are written
        /// to their backing fields directly, which skips the setters' equality checks and dialogs,
        /// so their notifications are raised by hand at the end.
        /// </summary>
        private void ApplyUserSettingsFromStorage()
        {
            IsAutoConnect = AllowedSettings.AutoConnect ? Common.UserSettings.AutoConnect : false;
            IsShowMinimizeToTrayNotification = Common.UserSettings.IsShowMinimizeToTrayNotification;
            IsShowAlerts = AllowedSettings.ShowNotifications ? Common.UserSettings.ShowAlerts : false;
            IsLocalLanEnabled = Common.UserSettings.IsLocalLanEnabled;
            IsIksEnable = AllowedSettings.IKS ? Common.UserSettings.IsIksEnable : false;
            // If both automatic and manual protocol are allowed, the stored choice applies. If
            // only automatic is allowed, the result is true. If automatic is not allowed, the
            // result is false.
            _IsAutomaticProtocol = AllowedSettings.AutomaticProtocol
                ? AllowedSettings.ManualProtocol ? Common.UserSettings.IsAutomaticProtocol : true
                : false;
            _IsConnectToFallback = AllowedSettings.ConnectToFallback ? Common.UserSettings.IsConnectToFallback : false;
            IsShowPingValues = Common.UserSettings.IsShowPingValues;
            IsEnableNetworkAnalysis = Common.UserSettings.IsEnableNetworkAnalysis;
            NotifyOfPropertyChange(() => IsAutomaticProtocol);
            NotifyOfPropertyChange(() => IsEnableProtocolSelection);
            NotifyOfPropertyChange(() => ShowConnectToFallback);
            NotifyOfPropertyChange(() => IsConnectToFallback);
        }

        /// <summary>
        /// Writes straight to Common.UserSettings.SelectedProtocol and only notifies. This skips
        /// the SelectedProtocol setter, with its country reload, dialogs and save. A null protocol
        /// leaves the stored choice as it is.
        /// </summary>
        private void ApplyProtocolSelectionSilently(ProtocolModel protocol)
        {
            if (protocol == null)
            {
                return;
            }

            Common.UserSettings.SelectedProtocol = protocol;
            NotifyOfPropertyChange(() => SelectedProtocol);
        }

        /// <summary>
        /// Builds the combo-box list from the cached protocols. Entries that are null or have a
        /// blank name are dropped, and the rest are put in the fixed order ikev2, wireguard, udp,
        /// tcp; names outside that set are left out. Example: a cache of [tcp, automatic, ikev2]
        /// gives [ikev2, tcp].
        /// </summary>
        private void BindProtocolsList()
        {
            var fromCache = AtomModel.Protocols?.Where(p => p != null && !string.IsNullOrWhiteSpace(p.Name)).ToList();
            if (fromCache == null || fromCache.Count == 0) {
                Protocols = new List<ProtocolModel>();
                return;
            }

            var protocols = new List<ProtocolModel>();
            foreach (var protocolName in new[] { "ikev2", "wireguard", "udp", "tcp" })
            {
                var protocol = fromCache.FirstOrDefault(x => x.Name.Equals(protocolName, StringComparison.OrdinalIgnoreCase));
                if (protocol != null)
                {
                    protocols.Add(protocol);
                }
            }

            // Only when none of the four known names is present is the filtered cache used as it
            // is. Example: a cache of [openvpn] gives [openvpn].
            if (protocols.Count == 0)
            {
                protocols.AddRange(fromCache);
            }

            Protocols = protocols;

            // In automatic mode the stored protocol becomes the ikev2 entry. If there is no ikev2
            // entry, the lookup returns null and the stored protocol stays unchanged.
            if (IsAutomaticProtocol)
            {
                ApplyProtocolSelectionSilently(
                    Protocols.FirstOrDefault(x => x.Name.Equals("ikev2", StringComparison.OrdinalIgnoreCase)));
            }
            else if (Common.UserSettings.SelectedProtocol != null)
            {
                // In manual mode the stored protocol is swapped for the list entry with the same
                // name, compared without regard to case, so it carries that entry's slug. The
                // SelectedProtocol getter matches on slug. An unmatched name leaves the stored
                // protocol as it is.
                ApplyProtocolSelectionSilently(
                    Protocols.FirstOrDefault(x => x.Name.Equals(Common.UserSettings.SelectedProtocol.Name, StringComparison.OrdinalIgnoreCase)));
            }
        }

        private void BindAutoConnectOptions()
        {
            // The list is rebuilt on every call. The selection below goes through the
            // SelectedAutoConnectOption setter, so the stored option is replaced by this list's
            // instance (or by null when nothing matches) and saved.
            AutoConnectOptions = new List<AutoConnectOptionModel>
            {
                new AutoConnectOptionModel
                {
                    Id = 1,
                    DisplayName = TalveTro.App.Properties.Resources.AutoConnectOptionRecommendedLocation,
                    Name = AutoConnectOption.RecommendedLocation.GetEnumDescription(),
                    OptionSlug = AutoConnectOption.RecommendedLocation.GetEnumDescription(),
                    IsActive = true,
                },
                new AutoConnectOptionModel
                {
                    Id = 2,
                    DisplayName = TalveTro.App.Properties.Resources.AutoConnectOptionRecentlyConnected,
                    Name = AutoConnectOption.RecentlyConnected.GetEnumDescription(),
                    OptionSlug = AutoConnectOption.RecentlyConnected.GetEnumDescription(),
                    IsActive = true,
                },
                new AutoConnectOptionModel
                {
                    Id = 3,
                    DisplayName = TalveTro.App.Properties.Resources.AutoConnectOptionSpecificLocation,
                    Name = AutoConnectOption.SpecificLocation.GetEnumDescription(),
                    OptionSlug = AutoConnectOption.SpecificLocation.GetEnumDescription(),
                    IsActive = true,
                },
            };
            // The stored option is matched by name case-insensitively. A stored option or name that
            // is null, or a stored name that matches none of the three, leaves the selection null.
            SelectedAutoConnectOption = AutoConnectOptions.FirstOrDefault(x => x.Name.ToLower() == Common.UserSettings.SelectedAutoConnectOption?.Name?.ToLower());
        }

        /// <summary>
        /// Fetches only when the shared cache is null or empty. A failed fetch is logged and the
        /// cache is left non-null. A cache with no usable entry, such as a service reply of just
        /// [automatic], is replaced by the four built-in protocols. Binding then runs on the UI
        /// thread, because the background refresh also calls this.
        /// </summary>
        private async Task EnsureProtocolsLoadedAsync()
        {
            if (AtomModel.Protocols == null || AtomModel.Protocols.Count == 0) {
                try {
                    // A null reply becomes an empty list, which the selectable-protocol check
                    // below then replaces with the defaults.
                    AtomModel.Protocols = await _atomService.GetProtocols() ?? new List<ProtocolModel>();
                } catch (Exception ex) {
                    DiagnosticLog.Warning(ex, "Non-fatal exception suppressed", "EnsureProtocolsLoadedAsync", "C:\\Repository\\git-zallanix\\zallanix-windows\\zallanix-windows\\src\\TalveTro.App\\ViewModels\\SettingsViewModel.cs");
                    AtomModel.Protocols = AtomModel.Protocols ?? new List<ProtocolModel>();
                }
            }

            // Also covers a cache that was already filled but holds only null, blank or
            // "automatic" entries.
            if (!HasSelectableProtocols(AtomModel.Protocols))
            {
                AtomModel.Protocols = CreateDefaultOfflineProtocols();
            }

            await Execute.OnUIThreadAsync(() => BindProtocolsList());
        }

        /// <summary>
        /// True when at least one entry has a non-blank name other than "automatic", compared
        /// without regard to case. A null list gives false through the "== true" comparison.
        /// </summary>
        private static bool HasSelectableProtocols(List<ProtocolModel> protocols)
        {
            return protocols?.Any(p => p != null && !string.IsNullOrWhiteSpace(p.Name)
                                       && !p.Name.Equals("automatic", StringComparison.OrdinalIgnoreCase)) == true;
        }

        /// <summary>
        /// The lower-case names match the order list and the name lookups in BindProtocolsList; the
        /// slugs are what SelectedProtocol compares. A new list is returned on each call.
        /// </summary>
        private static List<ProtocolModel> CreateDefaultOfflineProtocols()
        {
            return new List<ProtocolModel>
            {
                new ProtocolModel { Name = "ikev2", ProtocolSlug = "IKEv2", IsActive = true },
                new ProtocolModel { Name = "wireguard", ProtocolSlug = "WireGuard", IsActive = true },
                new ProtocolModel { Name = "udp", ProtocolSlug = "UDP", IsActive = true },
                new ProtocolModel { Name = "tcp", ProtocolSlug = "TCP", IsActive = true },
            };
        }

        /// <summary>
        /// Refresh run on repeat activations. The registry read runs on the thread pool and
        /// marshals any change back, and it can only switch the startup option on. The finally
        /// block lowers the loading flags even if the protocol load throws. Only after that does
        /// the location sync run.
        /// </summary>
        private async Task RefreshSettingsInBackgroundAsync()
        {
            if (AllowedSettings.AutoLaunch) {
                await Task.Run(() =>
                {
                    using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", true))
                    {
                        if (key?.GetValue(TalveTro.Service.Helper.Common.ExeName) != null)
                        {
                            // Marshalled to the UI thread because the setter raises a property
                            // change and calls Common.RunAtStartup.
                            Execute.OnUIThread(() => IsRunAtStartup = true);
                        }
                    }
                });
            }

            // Re-raises both flags, which ApplyCachedSettingsUi already set, together with the
            // language rebind on the UI thread.
            await Execute.OnUIThreadAsync(() =>
            {
                BindAppLanguages();
                SettingViewLoad = true;
                IsLoadingSettings = true;
            });

            try
            {
                await EnsureProtocolsLoadedAsync();
            }
            finally
            {
                await Execute.OnUIThreadAsync(CompleteSettingsViewLoad);
            }

            await SyncCountriesAndCitiesInBackgroundAsync();
        }

        /// <summary>
        /// A successful offline-cache load marks countries as loaded and skips the network.
        /// Otherwise LocationDataLoader fetches through the service. ConfigureAwait(false) lets the
        /// continuation leave the UI thread, since nothing runs after it.
        /// </summary>
        private async Task SyncCountriesAndCitiesInBackgroundAsync()
        {
            if (LocationOfflineCache.TryLoad()) {
                Common.HasCountriesLoaded = true;
                return;
            }

            await LocationDataLoader.EnsureLocationsLoadedAsync(_atomService).ConfigureAwait(false);
        }

        protected override async void OnViewLoaded(object view)
        {
            base.OnViewLoaded(view);
        }

        private bool _isLoading = false;
        /// <summary>
        /// Also notifies EnableControls, which is its negation, so controls are disabled while
        /// CheckForUpdates runs.
        /// </summary>
        public bool IsLoading
        {
            get
            {
                return _isLoading;
            }
            set
            {
                _isLoading = value;
                NotifyOfPropertyChange(() => IsLoading);
                NotifyOfPropertyChange(() => EnableControls);
            }
        }

        private bool _isFromWireGuard = false;
        /// <summary>
        /// While true, the IsSplitEnable setter skips its connected-or-connecting guard.
        /// </summary>
        public bool IsFromWireGuard
        {
            get
            {
                return _isFromWireGuard;
            }
            set
            {
                _isFromWireGuard = value;
                NotifyOfPropertyChange(() => IsFromWireGuard);
            }
        }

        /// <summary>
        /// Closes both sub-views; IsParentGridVisible keeps whatever value it had.
        /// </summary>
        public void BackButton()
        {
            IsProtocolViewSelected = false;
            IsLanguageViewSelected = false;
            NotifyOfPropertyChange(() => IsLanguageViewSelected);
        }

        private bool _isParentGridVisible = true;
        /// <summary>
        /// Set to false by OnProtocolChangedClick, both when the protocol sub-view opens and when
        /// it closes.
        /// </summary>
        public bool IsParentGridVisible
        {
            get
            {
                return _isParentGridVisible;
            }
            set
            {
                _isParentGridVisible = value;
                NotifyOfPropertyChange(() => IsParentGridVisible);
            }
        }

        private bool _isProtocolViewSelected = false;
        public bool IsProtocolViewSelected
        {
            get
            {
                return _isProtocolViewSelected;
            }
            set
            {
                _isProtocolViewSelected = value;
                NotifyOfPropertyChange(() => IsProtocolViewSelected);
            }
        }

        /// <summary>
        /// Toggles the protocol sub-view. When opening, the loading flags are raised before the
        /// list is rebound, so the combo box's write-back of SelectedProtocol triggers no guard or
        /// dialog; they are lowered at idle priority. Closing only toggles the view.
        /// </summary>
        public void OnProtocolChangedClick()
        {
            var opening = !IsProtocolViewSelected;
            if (opening) {
                SettingViewLoad = true;
                IsLoadingSettings = true;
            }

            IsProtocolViewSelected = !IsProtocolViewSelected;
            IsParentGridVisible = false;
            NotifyOfPropertyChange(() => IsProtocolViewSelected);

            if (opening) {
                BindProtocolsList();
                CompleteSettingsViewLoad();
            }
        }

        private bool _IsLanguageViewSelected = false;
        public bool IsLanguageViewSelected
        {
            get => _IsLanguageViewSelected;
            set
            {
                _IsLanguageViewSelected = value;
                NotifyOfPropertyChange(() => IsLanguageViewSelected);
            }
        }

        public void OnLanguageViewClick()
        {
            IsLanguageViewSelected = !IsLanguageViewSelected;
            NotifyOfPropertyChange(() => IsLanguageViewSelected);
        }

        /// <summary>
        /// The setter does not copy the assigned collection into AtomModel. It points
        /// AtomModel.SelectedAppsForSplit at Common.UserSettings.SelectedApps, so the shared value
        /// follows the stored list.
        /// </summary>
        public BindableCollection<ApplicationListModel> Applications
        {
            get
            {
                return _applications;
            }
            set
            {
                _applications = value;
                NotifyOfPropertyChange(() => Applications);
                AtomModel.SelectedAppsForSplit = Common.UserSettings.SelectedApps;
            }
        }

        /// <summary>
        /// CurrentVersion is tried first. A value such as "6.3" is not an integer, so it fails to
        /// parse and the build number decides; a CurrentBuild of 19045, for example, clears the
        /// 10240 threshold. A missing key or unparsable values give false.
        /// </summary>
        private bool IsWindows10OrHigher()
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
            {
                if (key != null)
                {
                    string currentVersion = key.GetValue("CurrentVersion")?.ToString();
                    string buildNumber = key.GetValue("CurrentBuild")?.ToString();

                    if (!string.IsNullOrEmpty(currentVersion) && int.TryParse(currentVersion, out int version))
                    {
                        if (version >= 10)
                        {
                            return true; 
                        }
                    }

                    if (!string.IsNullOrEmpty(buildNumber) && int.TryParse(buildNumber, out int build))
                    {
                        if (build >= 10240 || build >= 22000)
                        {
                            return true;
                        }
                    }
                }
            }

            return false; 
        }



        private bool _isSplitTunnelingVisible = false;
        /// <summary>
        /// The getter ignores the backing field and reads the registry on every access; the setter
        /// only stores the value and raises the notification.
        /// </summary>
        public bool IsSplitTunnelingVisible
        {
            get => IsWindows10OrHigher(); // Check if Windows 10 or higher
            set
            {
                _isSplitTunnelingVisible = value;
                NotifyOfPropertyChange(() => IsSplitTunnelingVisible);
            }
        }



        private bool _isRunAtStartUp = false;
        /// <summary>
        /// Every assignment also calls Common.RunAtStartup with the new value, including the true
        /// assigned during loading and by ClearPreference.
        /// </summary>
        public bool IsRunAtStartup
        {
            get
            {
                return _isRunAtStartUp;
            }
            set
            {
                _isRunAtStartUp = value;
                NotifyOfPropertyChange(() => IsRunAtStartup);
                Common.RunAtStartup(_isRunAtStartUp);
            }
        }

        private bool _isLoadingSettings = false;
        /// <summary>
        /// Raised during loading. While it is raised, the IKS, same-experience and fallback setters
        /// skip their connection guards, and the split and protocol setters skip their guards and
        /// dialogs.
        /// </summary>
        public bool IsLoadingSettings
        {
            get
            {
                return _isLoadingSettings;
            }
            set
            {
                _isLoadingSettings = value;
                NotifyOfPropertyChange(() => IsLoadingSettings);
            }
        }

        private string _selectedlocation;
        /// <summary>
        /// Display text for the auto-connect location, set from the location message or from the
        /// stored or fastest location.
        /// </summary>
        public string SelectedLocation
        {
            get
            {
                return _selectedlocation;
            }
            set
            {
                _selectedlocation = value;
                NotifyOfPropertyChange(() => SelectedLocation);
            }
        }

        /// <summary>
        /// The field initializer reads the stored setting once, at construction. Reading the
        /// property also copies the value into AtomModel, so any binding read keeps the shared
        /// state in step.
        /// </summary>
        private bool _isIksEnable = AllowedSettings.IKS ? Common.UserSettings.IsIksEnable : false;
        public bool IsIksEnable
        {
            get
            {
                AtomModel.IsIksEnable = _isIksEnable;
                return _isIksEnable;
            }
            set
            {
                // Only IsLoadingSettings exempts this guard; SettingViewLoad does not. A refused
                // change leaves the value unsaved and raises no notification, so OnIKSClick
                // re-notifies to reset the control.
                if (!IsLoadingSettings && (AtomModel.IsConnected || AtomModel.IsConnecting))
                {
                    ShowDisconnectVPNMetroWindow(TalveTro.App.Properties.Resources.IKSDisconnectVPN, TalveTro.App.Properties.Resources.Caution);
                    return;
                }

                _isIksEnable = value;
                NotifyOfPropertyChange(() => IsIksEnable);
                Common.UserSettings.IsIksEnable = _isIksEnable;
                AtomModel.IsIksEnable = Common.UserSettings.IsIksEnable;
                Common.SaveSettings();
            }
        }

        /// <summary>
        /// Has no connection guard; each change goes to AtomModel and to the stored settings, and
        /// is saved.
        /// </summary>
        private bool _isEnableNetworkAnalysis = Common.UserSettings.IsEnableNetworkAnalysis;
        public bool IsEnableNetworkAnalysis
        {
            get
            {
                AtomModel.IsEnableNetworkAnalysis = _isEnableNetworkAnalysis;
                return _isEnableNetworkAnalysis;
            }
            set
            {
                _isEnableNetworkAnalysis = value;
                NotifyOfPropertyChange(() => IsEnableNetworkAnalysis);
                AtomModel.IsEnableNetworkAnalysis = _isEnableNetworkAnalysis;
                Common.UserSettings.IsEnableNetworkAnalysis = _isEnableNetworkAnalysis;
                Common.SaveSettings();
            }
        }

        public bool Is64BitOS => Environment.Is64BitOperatingSystem;

        private bool _IsSameExperienceCheckEnable = Common.UserSettings.IsSameExperienceCheckEnable;
        /// <summary>
        /// The getter reads the stored setting instead of the backing field and mirrors it into
        /// AtomModel. The backing field only holds the last value assigned.
        /// </summary>
        public bool IsSameExperienceCheckEnable
        {
            get
            {
                AtomModel.IsSameExperienceCheckEnable = Common.UserSettings.IsSameExperienceCheckEnable;
                return Common.UserSettings.IsSameExperienceCheckEnable;
            }
            set
            {
                if (!IsLoadingSettings && (AtomModel.IsConnected || AtomModel.IsConnecting))
                {
                    ShowDisconnectVPNMetroWindow(TalveTro.App.Properties.Resources.SettingsDisconnectVPN, TalveTro.App.Properties.Resources.Warning);
                    return;
                }

                _IsSameExperienceCheckEnable = value;
                // RandomBit follows the toggle on both the shared model and the stored settings:
                // true gives 1, false gives 0.
                if (_IsSameExperienceCheckEnable)
                {
                    AtomModel.RandomBit = 1;
                    Common.UserSettings.RandomBit = 1;
                }
                else
                {
                    AtomModel.RandomBit = 0;
                    Common.UserSettings.RandomBit = 0;
                }

                NotifyOfPropertyChange(() => IsSameExperienceCheckEnable);
                Common.UserSettings.IsSameExperienceCheckEnable = _IsSameExperienceCheckEnable;
                AtomModel.IsSameExperienceCheckEnable = Common.UserSettings.IsSameExperienceCheckEnable;
                Common.SaveSettings();
            }
        }

        /// <summary>
        /// Shows an OK-only message. Every guarded setter uses it when it refuses a change during a
        /// connection.
        /// </summary>
        public void ShowDisconnectVPNMetroWindow(string message, string caption)
        {
            MessageBoxExtended.Show(message, caption, MessageBoxButton.OK, TalveTro.App.Properties.Resources.TalveTroAlert, false, TalveTro.App.Properties.Resources.OK);
        }

        public void ShowSplitProtocolWarningWindow()
        {
            MessageBoxExtended.Show(TalveTro.App.Properties.Resources.splitenableprotocolwarning, "Alert", MessageBoxButton.OK, TalveTro.App.Properties.Resources.TalveTroAlert, true, TalveTro.App.Properties.Resources.OK);
        }

        private bool _isAutoConnect = Common.UserSettings.AutoConnect;
        /// <summary>
        /// Also notifies the two properties derived from it. The notification for
        /// IsEnableSpecificLocationSelection makes the view re-run that getter, which may rewrite
        /// and save the auto-connect location.
        /// </summary>
        public bool IsAutoConnect
        {
            get
            {
                return _isAutoConnect;
            }
            set
            {
                _isAutoConnect = value;
                NotifyOfPropertyChange(() => IsAutoConnect);
                NotifyOfPropertyChange(() => IsEnableAutoConnectOption);
                NotifyOfPropertyChange(() => IsEnableSpecificLocationSelection);
                Common.UserSettings.AutoConnect = _isAutoConnect;
                Common.SaveSettings();
            }
        }

        private bool _isShowMinimizeToTrayNotification = Common.UserSettings.IsShowMinimizeToTrayNotification;
        public bool IsShowMinimizeToTrayNotification
        {
            get
            {
                return _isShowMinimizeToTrayNotification;
            }
            set
            {
                _isShowMinimizeToTrayNotification = value;
                NotifyOfPropertyChange(() => IsShowMinimizeToTrayNotification);
                Common.UserSettings.IsShowMinimizeToTrayNotification = _isShowMinimizeToTrayNotification;
                Common.SaveSettings();
            }
        }

        private int _numberOfSessions = Common.UserSettings.NumberOfSessions;
        /// <summary>
        /// Writes back and saves without raising a property change, so bound views do not see the
        /// new value.
        /// </summary>
        public int NumberOfSessions
        {
            get
            {
                return _numberOfSessions;
            }
            set
            {
                _numberOfSessions = value;
                Common.UserSettings.NumberOfSessions = _numberOfSessions;
                Common.SaveSettings();
            }
        }

        private bool _isShowAlerts = Common.UserSettings.ShowAlerts;
        public bool IsShowAlerts
        {
            get
            {
                return _isShowAlerts;
            }
            set
            {
                _isShowAlerts = value;
                NotifyOfPropertyChange(() => IsShowAlerts);
                Common.UserSettings.ShowAlerts = _isShowAlerts;
                Common.SaveSettings();
            }
        }

        private bool _isLocalLanEnabled = Common.UserSettings.IsLocalLanEnabled;
        public bool IsLocalLanEnabled
        {
            get
            {
                return _isLocalLanEnabled;
            }
            set
            {
                _isLocalLanEnabled = value;
                NotifyOfPropertyChange(() => IsLocalLanEnabled);
                Common.UserSettings.IsLocalLanEnabled = _isLocalLanEnabled;
                Common.SaveSettings();
            }
        }

        /// <summary>
        /// IsEnableAutoConnectOption returns IsAutoConnect, so this negates auto-connect. Example:
        /// with auto-connect off, the expression is true and the setter turns it on.
        /// </summary>
        public void OnAutoConnectClick()
        {
            IsAutoConnect = !IsEnableAutoConnectOption;
            NotifyOfPropertyChange(() => IsEnableAutoConnectOption);
        }

        /// <summary>
        /// Each click handler toggles through the property's setter, so guards, saving and
        /// mirroring apply. The extra notification re-syncs the control when a guarded setter
        /// refused the change and left the value as it was.
        /// </summary>
        public void OnIKSClick()
        {
            IsIksEnable = !IsIksEnable;
            NotifyOfPropertyChange(() => IsIksEnable);
        }

        public void OnConnectToFallbackClick()
        {
            IsConnectToFallback = !IsConnectToFallback;
            NotifyOfPropertyChange(() => IsConnectToFallback);
        }

        public void OnRunAtStartupClick()
        {
            IsRunAtStartup = !IsRunAtStartup;
            NotifyOfPropertyChange(() => IsRunAtStartup);
        }

        public void OnSplitEnableClick()
        {
            IsSplitEnable = !IsSplitEnable;
            NotifyOfPropertyChange(() => IsSplitEnable);
        }

        public void OnShowAlertClick()
        {
            IsShowAlerts = !IsShowAlerts;
            NotifyOfPropertyChange(() => IsShowAlerts);
        }

        public void OnAutoUpdateClick()
        {
            IsAutoUpdate = !IsAutoUpdate;
            NotifyOfPropertyChange(() => IsAutoUpdate);
        }

        /// <summary>
        /// Kept in the application's own Properties.Settings, not in Common.UserSettings. The
        /// setter saves it through AutoUpdate() right away.
        /// </summary>
        private bool _isAutoUpdate = AllowedSettings.AutoUpdate ? Properties.Settings.Default.AutoUpdate : false;
        public bool IsAutoUpdate
        {
            get
            {
                return _isAutoUpdate;
            }
            set
            {
                _isAutoUpdate = value;
                NotifyOfPropertyChange(() => IsAutoUpdate);
                AutoUpdate();
            }
        }

        private bool _isShowPingValues = Common.UserSettings.IsShowPingValues;
        public bool IsShowPingValues
        {
            get
            {
                return _isShowPingValues;
            }
            set
            {
                _isShowPingValues = value;
                // Stored and saved before the notification, so anything reacting to the change
                // reads the saved value.
                Common.UserSettings.IsShowPingValues = value;
                Common.SaveSettings();
                NotifyOfPropertyChange(() => IsShowPingValues);
            }
        }

        /// <summary>
        /// No initializer, so the value reads false until an activation assigns it from the stored
        /// settings.
        /// </summary>
        private bool _isSplitEnable;
        public bool IsSplitEnable
        {
            get
            {
                // Reading the value also copies it into AtomModel.IsSplitEnable.
                AtomModel.IsSplitEnable = _isSplitEnable;
                return _isSplitEnable;
            }
            set
            {
                // The guard is skipped while either loading flag is raised or IsFromWireGuard is
                // true. TryResolveEmptySplitTunnelPrompt raises SettingViewLoad for this reason. A
                // refused change raises no notification.
                if (!SettingViewLoad && !IsLoadingSettings && (AtomModel.IsConnected || AtomModel.IsConnecting) && !IsFromWireGuard)
                {
                    ShowDisconnectVPNMetroWindow(TalveTro.App.Properties.Resources.SettingsDisconnectVPN, TalveTro.App.Properties.Resources.Caution);
                    return;
                }
                _isSplitEnable = value;
                NotifyOfPropertyChange(() => IsSplitEnable);
                Common.UserSettings.IsSplitEnable = _isSplitEnable;
                Common.SaveSettings();
                AtomModel.IsSplitEnable = Common.UserSettings.IsSplitEnable;
            }
        }

        /// <summary>
        /// Plain auto-property with no notification. Besides marking a load in progress, the split,
        /// automatic-protocol and SelectedProtocol setters read it to skip their guards and
        /// dialogs, and the SelectedProtocol setter also skips its country reload.
        /// </summary>
        public bool SettingViewLoad { get; set; }

        /// <summary>
        /// Persists the current toggle to the application settings file; called by the IsAutoUpdate
        /// setter.
        /// </summary>
        public void AutoUpdate()
        {
            Properties.Settings.Default.AutoUpdate = IsAutoUpdate;
            Properties.Settings.Default.Save();
        }

        private IBrowserLauncher _BrowserLauncher;
        /// <summary>
        /// Resolved from the IoC container on first access and reused afterwards.
        /// </summary>
        public IBrowserLauncher BrowserLauncher
        {
            get
            {
                _BrowserLauncher = _BrowserLauncher ?? IoC.Get<IBrowserLauncher>();
                return _BrowserLauncher;
            }
        }

        public void ViewAcknowledgements()
        {
            // Opens a fixed acknowledgements page; the null-conditional skips the call when no
            // launcher could be resolved.
            BrowserLauncher?.OpenURL("https://cdn.vpnclient.example/apps/windows/acknowledgements.html", true);
        }

        /// <summary>
        /// async void UI action. It refuses while a connection is up or starting. After
        /// confirmation it sets the defaults through the setters, each of which saves, then awaits
        /// Common.ClearPreference, re-selects the protocol and auto-connect option by name from the
        /// resulting settings, removes tray recents and publishes OnClearPreference.
        /// </summary>
        public async void ClearPreference()
        {
            if (AtomModel.IsConnected || AtomModel.IsConnecting)
            {
                MessageBoxExtended.Show(TalveTro.App.Properties.Resources.SettingsDisconnectVPN, TalveTro.App.Properties.Resources.Warning, MessageBoxButton.OK, TalveTro.App.Properties.Resources.TalveTroAlert, false, TalveTro.App.Properties.Resources.OK);
            }
            else
            {
                var response = MessageBoxExtended.Show(TalveTro.App.Properties.Resources.ClearPreferenceMessage, TalveTro.App.Properties.Resources.ClearPreference, MessageBoxButton.YesNo, TalveTro.App.Properties.Resources.TalveTroAlert, true, TalveTro.App.Properties.Resources.Clear, TalveTro.App.Properties.Resources.Cancel);
                if (response == MessageBoxResult.OK)
                {
                    IsRunAtStartup = true;
                    IsAutoConnect = false;
                    IsShowMinimizeToTrayNotification = true;
                    IsShowAlerts = true;
                    IsLocalLanEnabled = false;
                    IsAutoUpdate = AllowedSettings.AutoUpdate;
                    IsIksEnable = AllowedSettings.IKS;
                    // Runs with the loading flags lowered, but no connection is up at this point,
                    // so the setter's connection guard and reconnect dialog do not fire. Switching
                    // to automatic does not show the manual-protocol warning.
                    IsAutomaticProtocol = true;
                    IsConnectToFallback = true;
                    IsSplitEnable = false;
                    IsShowPingValues = true;
                    // Static ConnectionStatus fields, reset for every instance at once.
                    ConnectionStatus.IsFriendReffered = false;
                    ConnectionStatus.DoAchieved = 0;
                    ConnectionStatus.IsFeedbackGiven = false;
                    ConnectionStatus.LastConnected = "";
                    ConnectionStatus.ConnectedCountry = "";
                    // An empty collection is assigned; the Applications setter re-points
                    // AtomModel.SelectedAppsForSplit at the stored list.
                    Applications = new BindableCollection<ApplicationListModel>();
                    await Common.ClearPreference();
                    // These lookups run after Common.ClearPreference, so they match against
                    // whatever protocol and option names it leaves in the stored settings,
                    // comparing lower-cased names.
                    SelectedProtocol = Protocols.FirstOrDefault(x => x.Name.ToLower() == Common.UserSettings.SelectedProtocol.Name.ToLower());
                    SelectedAutoConnectOption = AutoConnectOptions.FirstOrDefault(x => x.Name.ToLower() == Common.UserSettings.SelectedAutoConnectOption.Name.ToLower());
                    Common.RemoveRecentsFromTrayOnLogout();
                    await _events.PublishOnUIThreadAsync(new OnClearPreference() { ClearCountryViewModelProps = true });
                }
            }
        }

        private List<ProtocolModel> _protocols;
        /// <summary>
        /// Replaced as a whole list, never changed in place, so the property notification is what
        /// refreshes the combo box.
        /// </summary>
        public List<ProtocolModel> Protocols
        {
            get
            {
                return _protocols;
            }
            set
            {
                _protocols = value;
                NotifyOfPropertyChange(() => Protocols);
            }
        }

        private List<AutoConnectOptionModel> _autoconnectoptions;
        public List<AutoConnectOptionModel> AutoConnectOptions
        {
            get
            {
                return _autoconnectoptions;
            }
            set
            {
                _autoconnectoptions = value;
                NotifyOfPropertyChange(() => AutoConnectOptions);
            }
        }

        private List<LanguageModel> _Languages;
        public List<LanguageModel> Languages
        {
            get
            {
                return _Languages;
            }
            set
            {
                _Languages = value;
                NotifyOfPropertyChange(() => Languages);
            }
        }

        /// <summary>
        /// The getter matches the culture code against Service.Helper.Common.AppLanguage. The
        /// setter may restart the app. Its notification always fires, so a declined change makes
        /// the combo box re-read and show the current language again.
        /// </summary>
        public LanguageModel SelectedLanguage
        {
            get
            {
                return Languages?.FirstOrDefault(x => x.CultureCode.Equals(Service.Helper.Common.AppLanguage));
            }
            set
            {
                SetAppLanguage(value);
                NotifyOfPropertyChange(() => SelectedLanguage);
            }
        }

        private bool _IsAutomaticProtocol = Common.UserSettings.IsAutomaticProtocol;
        public bool IsAutomaticProtocol
        {
            get
            {
                return _IsAutomaticProtocol;
            }
            set
            {
                // Assigning the current value is a no-op, so the dialogs below only appear on a
                // real change.
                if (value == _IsAutomaticProtocol)
                {
                    return;
                }

                // Only user-driven changes, with both flags lowered, are checked against the
                // connection. The extra notification makes the toggle re-read the unchanged value.
                if (!IsLoadingSettings && !SettingViewLoad)
                {
                    if (AtomModel.IsConnecting || AtomModel.IsConnected)
                    {
                        ShowDisconnectVPNMetroWindow(AtomModel.IsConnected ? TalveTro.App.Properties.Resources.SettingsDisconnectVPN : TalveTro.App.Properties.Resources.SettingsDisconnectVPNOnConnecting, TalveTro.App.Properties.Resources.Warning);
                        NotifyOfPropertyChange(() => IsAutomaticProtocol);
                        return;
                    }
                }

                // Turning automatic off asks for confirmation unless deep-link actions hide
                // popups. Cancel or a closed dialog (None) abandons the change and leaves the
                // stored value as it was.
                if (!IsLoadingSettings && !SettingViewLoad && !value && !_commonProperties.IsHidePopupsForDeepLinkActions)
                {
                    var warningResult = MessageBoxExtended.Show(TalveTro.App.Properties.Resources.ManualProtocolWarning, TalveTro.App.Properties.Resources.Caution, MessageBoxButton.YesNo, TalveTro.App.Properties.Resources.TalveTroAlert, true, TalveTro.App.Properties.Resources.Proceed, TalveTro.App.Properties.Resources.Cancel);
                    if (warningResult == MessageBoxResult.Cancel || warningResult == MessageBoxResult.None)
                    {
                        return;
                    }
                }
                else if (!IsLoadingSettings && !SettingViewLoad && value && AtomModel.IsConnected && !_commonProperties.IsHidePopupsForDeepLinkActions)
                {
                    var reconnectResult = MessageBoxExtended.Show(TalveTro.App.Properties.Resources.ManualProtocolSwitchWarning, TalveTro.App.Properties.Resources.Warning, MessageBoxButton.YesNo, TalveTro.App.Properties.Resources.TalveTroAlert, true, TalveTro.App.Properties.Resources.Reconnect, TalveTro.App.Properties.Resources.Cancel);
                    if (reconnectResult == MessageBoxResult.Cancel)
                    {
                        return;
                    }
                    if (AtomModel.IsConnected && AtomModel.IsSplitEnable == true)
                    {
                        MessageBoxExtended.Show(TalveTro.App.Properties.Resources.ConnectionOverConnectionErrorMessageWithSplitTunneling, TalveTro.App.Properties.Resources.Connection, MessageBoxButton.OK, TalveTro.App.Properties.Resources.TalveTroAlert, false, TalveTro.App.Properties.Resources.OK);
                        return;
                    }
                    LocationModel selectedLocation = new LocationModel();
                    if (!string.IsNullOrEmpty(AtomModel.LastConnectedCityName) && AtomModel.Cities?.Any(x => x.Name == AtomModel.LastConnectedCityName) == true)
                    {
                        AtomModel.connectingFrom = ConnectingFrom.FromCity;
                        var selectedCity = AtomModel.Cities?.Where(x => x.Name == AtomModel.LastConnectedCityName)?.FirstOrDefault();
                        selectedCity.CopyProperties(selectedLocation);
                        selectedLocation.IsCity = true;
                        _countriesConnectViewModel.ConnectLocationFromSidePanel(selectedLocation, ConnectedTo.SelectedFromCitiesOrCountries, true, true);
                    }
                    else if (!string.IsNullOrEmpty(AtomModel.LastConnectedCountryName) && AtomModel.Countries?.Any(x => x.Name == AtomModel.LastConnectedCountryName) == true)
                    {
                        AtomModel.connectingFrom = ConnectingFrom.FromCountry;
                        var selectedCountry = AtomModel.Countries?.Where(x => x.Name == AtomModel.LastConnectedCountryName)?.FirstOrDefault();
                        selectedCountry.CopyProperties(selectedLocation);
                        _countriesConnectViewModel.ConnectLocationFromSidePanel(selectedLocation, ConnectedTo.SelectedFromCitiesOrCountries, true, true);
                    }
                    else
                    {
                        // If there is no selected country or City lets connect with the fastest
                        QuickConnectViewModel.Connect(true);
                    }
                }
                // Switching to automatic resets a specific protoselection to "automatic", tells
                // the loader, and stores a blank ProtocolModel. Example: protoselection
                // "wireguard" becomes "automatic". An empty protoselection skips all three steps.
                _IsAutomaticProtocol = value;
                if (_IsAutomaticProtocol && !string.IsNullOrEmpty(AtomModel.protoselection) && AtomModel.protoselection.ToLower() != "automatic")
                {
                    AtomModel.protoselection = "automatic";
                    LocationDataLoader.NotifyProtocolChanged();
                    Common.UserSettings.SelectedProtocol = new ProtocolModel();
                }
                else if (!_IsAutomaticProtocol)
                {
                    // Passes the stored protocol to the SelectedProtocol setter, which returns
                    // early when its slug matches the stored slug.
                    SelectedProtocol = Common.UserSettings.SelectedProtocol;
                }

                NotifyOfPropertyChange(() => IsAutomaticProtocol);
                NotifyOfPropertyChange(() => IsEnableProtocolSelection);
                NotifyOfPropertyChange(() => ShowConnectToFallback);
                // Persisted after the dependent notifications. SelectedProtocol is notified last,
                // so the combo box re-reads the final stored protocol.
                Common.UserSettings.IsAutomaticProtocol = _IsAutomaticProtocol;
                Common.SaveSettings();
                NotifyOfPropertyChange(() => SelectedProtocol);
            }
        }

        private bool _IsConnectToFallback = Common.UserSettings.IsConnectToFallback;
        /// <summary>
        /// Unlike the protocol setter, this guard blocks changes only while a connection is
        /// starting, not while connected, and only IsLoadingSettings exempts it. A refusal raises
        /// no notification; OnConnectToFallbackClick re-notifies afterwards.
        /// </summary>
        public bool IsConnectToFallback
        {
            get
            {
                return _IsConnectToFallback;
            }
            set
            {
                if (value == _IsConnectToFallback)
                {
                    return;
                }

                if (!IsLoadingSettings && AtomModel.IsConnecting)
                {
                    ShowDisconnectVPNMetroWindow(TalveTro.App.Properties.Resources.SettingsDisconnectVPNOnConnecting, TalveTro.App.Properties.Resources.Warning);
                    return;
                }

                // Turning fallback off asks for confirmation when user-driven, with no deep-link
                // exception here. Only Cancel aborts; any other result proceeds.
                if (!IsLoadingSettings && !SettingViewLoad && !value)
                {
                    var warningResult = MessageBoxExtended.Show(TalveTro.App.Properties.Resources.FallbackWarning, TalveTro.App.Properties.Resources.Warning, MessageBoxButton.YesNo, TalveTro.App.Properties.Resources.TalveTroAlert, true, TalveTro.App.Properties.Resources.Proceed, TalveTro.App.Properties.Resources.Cancel);
                    if (warningResult == MessageBoxResult.Cancel)
                    {
                        return;
                    }
                }
                _IsConnectToFallback = value;
                NotifyOfPropertyChange(() => IsConnectToFallback);
                Common.UserSettings.IsConnectToFallback = _IsConnectToFallback;
                Common.SaveSettings();
            }
        }

        /// <summary>
        /// Manual protocol selection is enabled exactly when automatic is off, and the fallback
        /// option is shown under the same condition.
        /// </summary>
        public bool IsEnableProtocolSelection
        {
            get
            {
                return !IsAutomaticProtocol;
            }
        }

        public bool ShowConnectToFallback
        {
            get
            {
                return IsEnableProtocolSelection;
            }
        }

        public bool IsEnableAutoConnectOption
        {
            get
            {
                return IsAutoConnect;
            }
        }

        /// <summary>
        /// Getter with side effects. When an auto-connect option is stored, it checks the stored
        /// location against the current country or city list, shows it if found, and otherwise
        /// replaces it with the fastest location. It saves settings on every such read and returns
        /// true only for SpecificLocation with auto-connect on.
        /// </summary>
        public bool IsEnableSpecificLocationSelection
        {
            get
            {
                if (Common.UserSettings.SelectedAutoConnectOption is not null && !string.IsNullOrEmpty(Common.UserSettings.SelectedAutoConnectOption.Name))
                {
                    var IsAvailable = false;
                    LocationModel locationModel = new LocationModel();
                    if (Common.UserSettings.AutoConnectSelectedLocation is not null && !string.IsNullOrEmpty(Common.UserSettings.AutoConnectSelectedLocation.Name))
                    {
                        if (!Common.UserSettings.AutoConnectSelectedLocation.IsCity)
                        {
                            // Countries and cities are checked by exact name; a null list counts
                            // as unavailable.
                            IsAvailable = AtomModel.Countries?.Any(x => x.Name == Common.UserSettings.AutoConnectSelectedLocation.Name) ?? false;
                        }
                        else
                        {
                            IsAvailable = AtomModel.Cities?.Any(x => x.Name == Common.UserSettings.AutoConnectSelectedLocation.Name) ?? false;
                        }

                        if (IsAvailable)
                        {
                            SelectedLocation = Common.UserSettings.AutoConnectSelectedLocation.DisplayNameWithSlug;
                            SelectedLocationFlag = Common.UserSettings.AutoConnectSelectedLocation.Flag;
                        }
                        else
                        {
                            // CopyProperties is called from AtomModel.FastestLocation onto a new
                            // LocationModel, which becomes the stored location. The display text
                            // is updated only when that model has a City with a name; otherwise
                            // the old text stays.
                            AtomModel.FastestLocation.CopyProperties(locationModel);
                            Common.UserSettings.AutoConnectSelectedLocation = locationModel;
                            if (Common.UserSettings.AutoConnectSelectedLocation?.City is not null && !string.IsNullOrEmpty(Common.UserSettings.AutoConnectSelectedLocation.City.Name))
                            {
                                SelectedLocation = Common.UserSettings.AutoConnectSelectedLocation.City.Name;
                                SelectedLocationFlag = Common.UserSettings.AutoConnectSelectedLocation.City.Flag;
                            }
                        }
                    }
                    else
                    {
                        AtomModel.FastestLocation.CopyProperties(locationModel);
                        Common.UserSettings.AutoConnectSelectedLocation = locationModel;
                        if (Common.UserSettings.AutoConnectSelectedLocation?.City is not null && !string.IsNullOrEmpty(Common.UserSettings.AutoConnectSelectedLocation.City.Name))
                        {
                            SelectedLocation = Common.UserSettings.AutoConnectSelectedLocation.City.Name;
                            SelectedLocationFlag = Common.UserSettings.AutoConnectSelectedLocation.City.Flag;
                        }
                    }
                    // Runs on every read with a stored option, even when nothing changed. Each
                    // notification for this property therefore causes a save.
                    Common.SaveSettings();
                    // Example: the stored option is SpecificLocation but auto-connect is off, so
                    // the result is false even though the location was resolved.
                    if (Common.UserSettings.SelectedAutoConnectOption.Name == AutoConnectOption.SpecificLocation.GetEnumDescription() && IsAutoConnect)
                    {
                        return true;
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// The getter matches the stored protocol to a list entry by slug. It returns null when
        /// there is no list or no match, such as the blank model stored in automatic mode.
        /// </summary>
        public ProtocolModel SelectedProtocol
        {
            get
            {
                return Protocols?.FirstOrDefault(x => x.ProtocolSlug == Common.UserSettings.SelectedProtocol?.ProtocolSlug);
            }
            set
            {
                // A null value, such as a combo box clearing its selection while Protocols is
                // replaced, is ignored.
                if (value == null)
                {
                    return;
                }

                // A slug equal to the stored one, compared without regard to case, makes the
                // assignment a no-op. Empty slugs on either side skip this check.
                var current = Common.UserSettings?.SelectedProtocol?.ProtocolSlug;
                if (!string.IsNullOrEmpty(current)
                    && !string.IsNullOrEmpty(value.ProtocolSlug)
                    && current.Equals(value.ProtocolSlug, StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }

                // Checked only for user-driven changes. The refusal re-notifies so the combo box
                // returns to the stored protocol.
                if (!IsLoadingSettings && !SettingViewLoad)
                {
                    if (AtomModel.IsConnecting || AtomModel.IsConnected)
                    {
                        ShowDisconnectVPNMetroWindow(
                            AtomModel.IsConnected ? TalveTro.App.Properties.Resources.SettingsDisconnectVPN : TalveTro.App.Properties.Resources.SettingsDisconnectVPNOnConnecting,
                            TalveTro.App.Properties.Resources.Warning);
                        NotifyOfPropertyChange(() => SelectedProtocol);
                        return;
                    }
                }

                // Kept so the stored protocol can be restored if a later dialog is cancelled.
                var previous = Common.UserSettings.SelectedProtocol;
                if (value != null)
                {
                    // Outside loading, the country list, and the city list when any recent
                    // location is a city, are reloaded synchronously for the new protocol name.
                    // The previous lists are kept so a cancel can restore them.
                    if (!SettingViewLoad)
                    {
                        var previousCountries = AtomModel.Countries;
                        var previousCities = AtomModel.Cities;
                        Common.UserSettings.SelectedProtocol = value;
                        AtomModel.Countries = _atomService.GetAtomCountriesByProtocolSync(Common.UserSettings.SelectedProtocol.Name);
                        if (AtomModel.LocationsRecent != null && AtomModel.LocationsRecent.Count > 0)
                        {
                            if (AtomModel.LocationsRecent.Any(x => x != null && x.IsCity))
                            {
                                AtomModel.Cities = _atomService.GetCitiesByProtocolSync(Common.UserSettings.SelectedProtocol.Name);
                            }
                        }
                        var cityOrCountryAvailable = false;
                        if (Common.UserSettings.AutoConnectSelectedLocation is not null && !string.IsNullOrEmpty(Common.UserSettings.AutoConnectSelectedLocation.Name))
                        {
                            if (!Common.UserSettings.AutoConnectSelectedLocation.IsCity)
                            {
                                cityOrCountryAvailable = AtomModel.Countries?.Any(x => x.Name == Common.UserSettings.AutoConnectSelectedLocation.Name) ?? false;
                            }
                            else
                            {
                                cityOrCountryAvailable = AtomModel.Cities?.Any(x => x.Name == Common.UserSettings.AutoConnectSelectedLocation.Name) ?? false;
                            }
                            // Only when the auto-connect location is missing under the new
                            // protocol and the option is SpecificLocation does the user get a
                            // warning. In that message "$$" is replaced by the new protocol's
                            // slug.
                            if (!cityOrCountryAvailable)
                            {
                                if (Common.UserSettings.SelectedAutoConnectOption?.Name == AutoConnectOption.SpecificLocation.GetEnumDescription())
                                {

                                    var optionSelected = MessageBoxExtended.Show(TalveTro.App.Properties.Resources.AutoConnectOnLaunchWarningMessage.Replace("$$", Common.UserSettings.SelectedProtocol.ProtocolSlug), TalveTro.App.Properties.Resources.Warning, MessageBoxButton.YesNo, TalveTro.App.Properties.Resources.Warning, false, TalveTro.App.Properties.Resources.Proceed, TalveTro.App.Properties.Resources.Cancel);
                                    // Cancel restores the previous protocol and both lists and
                                    // returns before anything is saved. Any other answer switches
                                    // auto-connect to the first option in the list.
                                    if (optionSelected == MessageBoxResult.Cancel)
                                    {
                                        Common.UserSettings.SelectedProtocol = previous;
                                        AtomModel.Countries = previousCountries;
                                        AtomModel.Cities = previousCities;
                                        return;
                                    }
                                    else
                                    {
                                        SelectedAutoConnectOption = AutoConnectOptions.FirstOrDefault();
                                    }
                                }
                            }
                        }
                        Common.SetProtocolSupportedBitInRecentLocation();
                    }
                    Common.UserSettings.SelectedProtocol = value;
                    // In manual mode, a protocol different from the one in protoselection
                    // (compared lower-cased) notifies the loader and sets LoadFastestServer.
                    // Example: protoselection "udp" with "tcp" chosen triggers both.
                    if (!IsAutomaticProtocol
                        && !string.IsNullOrEmpty(AtomModel.protoselection)
                        && !string.IsNullOrEmpty(Common.UserSettings.SelectedProtocol.Name.ToLower())
                        && AtomModel.protoselection.ToLower() != Common.UserSettings.SelectedProtocol.Name.ToLower())
                    {
                        LocationDataLoader.NotifyProtocolChanged();
                        Common.LoadFastestServer = true;
                    }
                    else if (!Common.ReloadLocations)
                    {
                        Common.ReloadLocations = false;
                    }
                    // protoselection records the chosen name, then is overwritten with "automatic"
                    // in automatic mode. There, a known dialed protocol replaces the stored one
                    // with the list entry carrying that slug, which is null when no entry matches.
                    AtomModel.protoselection = Common.UserSettings.SelectedProtocol.Name;
                    if (IsAutomaticProtocol)
                    {
                        AtomModel.protoselection = "automatic";
                        if (!string.IsNullOrEmpty(AtomModel.DialedProtocolForConnectionDetails))
                        {
                            Common.UserSettings.SelectedProtocol = Protocols?.FirstOrDefault(x => x.ProtocolSlug == AtomModel.DialedProtocolForConnectionDetails);
                        }
                    }
                    // Settings and recent locations are saved before the notification, so the
                    // combo box reads the persisted choice.
                    Common.SaveSettings();
                    Common.SaveRecentLocation();
                    NotifyOfPropertyChange(() => SelectedProtocol);
                    if (!IsLoadingSettings
                        && !SettingViewLoad
                        && value.Name != "Automatic"
                        && value != previous
                        && AtomModel.IsConnected
                        && !_commonProperties.IsHidePopupsForDeepLinkActions)
                    {
                        var reconnectResult = MessageBoxExtended.Show(TalveTro.App.Properties.Resources.ManualProtocolSwitchWarning, TalveTro.App.Properties.Resources.Warning, MessageBoxButton.YesNo, TalveTro.App.Properties.Resources.TalveTroAlert, true, TalveTro.App.Properties.Resources.Reconnect, TalveTro.App.Properties.Resources.Cancel);
                        if (reconnectResult == MessageBoxResult.Cancel)
                        {
                            Common.UserSettings.SelectedProtocol = previous;
                            return;
                        }
                        if (AtomModel.IsConnected && AtomModel.IsSplitEnable == true)
                        {
                            MessageBoxExtended.Show(TalveTro.App.Properties.Resources.ConnectionOverConnectionErrorMessageWithSplitTunneling, TalveTro.App.Properties.Resources.Connection, MessageBoxButton.OK, TalveTro.App.Properties.Resources.TalveTroAlert, false, TalveTro.App.Properties.Resources.OK);
                            return;
                        }
                        LocationModel selectedLocation = new LocationModel();
                        if (!string.IsNullOrEmpty(AtomModel.LastConnectedCityName) && AtomModel.Cities?.Any(x => x.Name == AtomModel.LastConnectedCityName) == true)
                        {
                            AtomModel.connectingFrom = ConnectingFrom.FromCity;
                            var selectedCity = AtomModel.Cities?.Where(x => x.Name == AtomModel.LastConnectedCityName)?.FirstOrDefault();
                            selectedCity.CopyProperties(selectedLocation);
                            selectedLocation.IsCity = true;
                            _countriesConnectViewModel.ConnectLocationFromSidePanel(selectedLocation, ConnectedTo.SelectedFromCitiesOrCountries, true, true);
                        }
                        else if (!string.IsNullOrEmpty(AtomModel.LastConnectedCountryName) && AtomModel.Countries?.Any(x => x.Name == AtomModel.LastConnectedCountryName) == true)
                        {
                            AtomModel.connectingFrom = ConnectingFrom.FromCountry;
                            var selectedCountry = AtomModel.Countries?.Where(x => x.Name == AtomModel.LastConnectedCountryName)?.FirstOrDefault();
                            selectedCountry.CopyProperties(selectedLocation);
                            _countriesConnectViewModel.ConnectLocationFromSidePanel(selectedLocation, ConnectedTo.SelectedFromCitiesOrCountries, true, true);
                        }
                        else
                        {
                            // If there is no selected country or City lets connect with the fastest
                            QuickConnectViewModel.Connect(true);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Backed directly by the stored settings, with no local field. Each assignment saves, and
        /// the view re-runs the IsEnableSpecificLocationSelection getter, with its location
        /// resolving and save, before this property's own notification.
        /// </summary>
        public AutoConnectOptionModel SelectedAutoConnectOption
        {
            get
            {
                return Common.UserSettings.SelectedAutoConnectOption;
            }
            set
            {
                Common.UserSettings.SelectedAutoConnectOption = value;
                NotifyOfPropertyChange(() => IsEnableSpecificLocationSelection);
                NotifyOfPropertyChange(() => SelectedAutoConnectOption);
                Common.SaveSettings();
            }
        }

        /// <summary>
        /// Opens the location picker as a borderless, transparent modal dialog centered on its
        /// owner. The overlay message is published before ShowDialog and cleared after it returns.
        /// ShowDialog blocks, so the overlay stays for as long as the picker is open; its result is
        /// ignored.
        /// </summary>
        public async void ChangeLocation()
        {
            dynamic settings = new ExpandoObject();
            // Caliburn's WindowManager applies each member of this settings object to the created
            // window as a property value.
            settings.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            settings.ResizeMode = ResizeMode.NoResize;
            settings.ShowInTaskbar = false;
            settings.WindowStyle = WindowStyle.None;
            settings.setCanceledOnTouchOutside = true;
            settings.Background = Brushes.Transparent;
            settings.AllowsTransparency = true;

            WindowManager windowManager = new WindowManager();
            SpecificLocationViewModel locationSelection = IoC.Get<SpecificLocationViewModel>();
            await _events.PublishOnUIThreadAsync(new OnShowOverlay() { ShowOverlayScreen = true });
            windowManager.ShowDialog(locationSelection, null, settings);
            await _events.PublishOnUIThreadAsync(new OnShowOverlay() { ShowOverlayScreen = false });
        }

        public async void ModifyAppWithTextLabel()
        {
            ModifyApp(); // Call your method to modify applications
        }


        /// <summary>
        /// Shows the split-tunnel app picker as a modal dialog laid exactly over the main window:
        /// same left and top, and the owner's actual size. When there is no main window, it is
        /// centered on the screen instead.
        /// </summary>
        public void ModifyApp()
        {
            WindowManager windowManager = new WindowManager();
            SplitAppsListViewModel addApps = IoC.Get<SplitAppsListViewModel>();
            var mainWindow = Application.Current?.MainWindow;
            dynamic settings = new ExpandoObject();
            settings.ResizeMode = ResizeMode.NoResize;
            settings.ShowInTaskbar = false;
            settings.WindowStyle = WindowStyle.None;
            settings.Background = Brushes.Transparent;
            settings.AllowsTransparency = true;
            settings.SizeToContent = SizeToContent.Manual;
            if (mainWindow != null)
            {
                // ActualWidth is 0 before layout, so Width is used instead. If that is NaN or not
                // positive, the "> 0" check below fails and 885 is used; for example, an unset
                // Width (NaN) with no layout yet gives 885 by 636.
                var ownerWidth = mainWindow.ActualWidth > 0 ? mainWindow.ActualWidth : mainWindow.Width;
                var ownerHeight = mainWindow.ActualHeight > 0 ? mainWindow.ActualHeight : mainWindow.Height;
                settings.Owner = mainWindow;
                settings.WindowStartupLocation = WindowStartupLocation.Manual;
                settings.Left = mainWindow.Left;
                settings.Top = mainWindow.Top;
                settings.Width = ownerWidth > 0 ? ownerWidth : 885;
                settings.Height = ownerHeight > 0 ? ownerHeight : 636;
            }
            else
            {
                settings.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            }
            windowManager.ShowDialog(addApps, null, settings);
        }

        /// <summary>
        /// Refused while a connection is up or starting. Otherwise controls are disabled through
        /// IsLoading while the update check runs. If AtomModel.UpdateType is None afterwards, the
        /// user is told that no update is available.
        /// </summary>
        public async void CheckForUpdates()
        {
            if (AtomModel.IsConnected || AtomModel.IsConnecting)
            {
                MessageBoxExtended.Show(TalveTro.App.Properties.Resources.CheckForUpdateDisconnectVPN, TalveTro.App.Properties.Resources.Warning, MessageBoxButton.OK, TalveTro.App.Properties.Resources.TalveTroAlert, false, TalveTro.App.Properties.Resources.OK);
            }
            else
            {
                IsLoading = true;
                await _updateViewModel.AutoUpdate(true);
                IsLoading = false;
                if (AtomModel.UpdateType == UpdateType.None)
                {
                    MessageBoxExtended.Show(TalveTro.App.Properties.Resources.InstallNotAvailableMessage, TalveTro.App.Properties.Resources.InstallNotAvailableHeading, MessageBoxButton.OK, TalveTro.App.Properties.Resources.TalveTroAlert, true, TalveTro.App.Properties.Resources.OK);
                }
            }
        }

        public bool EnableControls => !IsLoading;

        private int _customSelectedItemIndex;
        /// <summary>
        /// Besides its own notification, it notifies the split and protocol selection flags, which
        /// compare against this index.
        /// </summary>
        public int CustomSelectedItemIndex
        {
            get
            {
                return _customSelectedItemIndex;
            }
            set
            {
                _customSelectedItemIndex = value;
                NotifyOfPropertyChange(() => CustomSelectedItemIndex);
                NotifyOfPropertyChange(() => IsSplitSelected);
                NotifyOfPropertyChange(() => IsProtocolSelected);
            }
        }

        /// <summary>
        /// Enum view of the same index; the casts do no range check, so any integer round-trips.
        /// </summary>
        public SettingsTab SelectedSettingsTab
        {
            get
            {
                return (SettingsTab)CustomSelectedItemIndex;
            }
            set
            {
                CustomSelectedItemIndex = (int)value;
            }
        }

        public string Version => Service.Helper.Common.ProductFileVersion;

        /// <summary>
        /// Updates the auto-connect location text and flag from the message; any exception is
        /// logged and swallowed so the event aggregator keeps running.
        /// </summary>
        public void Handle(OnSelectSpecificLocation message)
        {
            try
            {
                SelectedLocation = message.SelectedLocation;
                SelectedLocationFlag = message.SelectedLocationFlag;
            }
            catch (Exception ex) {
                DiagnosticLog.Warning(ex, "Non-fatal exception suppressed", "Handle", "C:\\Repository\\git-zallanix\\zallanix-windows\\zallanix-windows\\src\\TalveTro.App\\ViewModels\\SettingsViewModel.cs");
            }
        }

        /// <summary>
        /// Requires split tunneling to be allowed and at least one app. The Applications setter
        /// does not notify this property; the app message handler does so explicitly.
        /// </summary>
        public bool ShowApps => AllowedSettings.SplitTunneling && Applications?.Any() == true;

        /// <summary>
        /// Backing field for IsFirstItemSelected. It starts true, and OnRadioButtonClick reads it
        /// directly, bypassing the getter's General-tab check.
        /// </summary>
        private bool _IsFirstItemSelected = true;

        public void Handle(OnSelectSpecificApplication message)
        {
            try
            {
                // The collection from the message is used as is; the setter then re-points
                // AtomModel.SelectedAppsForSplit at the stored list.
                Applications = message.Applications;
                this.NotifyOfPropertyChange("ShowApps");
            }
            catch (Exception ex) {
                DiagnosticLog.Warning(ex, "Non-fatal exception suppressed", "Handle", "C:\\Repository\\git-zallanix\\zallanix-windows\\zallanix-windows\\src\\TalveTro.App\\ViewModels\\SettingsViewModel.cs");
            }
        }

        public void Handle(OnChangeShowMinimizeToTrayNotificationSetting message)
        {
            // Goes through the setter, so the value is saved as well as shown.
            IsShowMinimizeToTrayNotification = message.Value;
        }

        public void CmbBoxSelectProtocol_MouseWheel(MouseWheelEventArgs e)
        {
            // Marking the wheel event handled stops it from routing further from the protocol
            // combo box.
            e.Handled = true;
        }

        /// <summary>
        /// Builds a new one-entry list, US English, on each call; BindAppLanguages marks which
        /// entry is selected.
        /// </summary>
        private List<LanguageModel> GetAppLanguages()
        {
            var supportedLanguages = new List<LanguageModel>
            {
                new LanguageModel()
                {
                    Name = TalveTro.App.Properties.Resources.LanguageEnglish,
                    CultureCode = Common.CultureInfoCodes.EnglishUS,
                    Image = "/TalveTro.Common;component/assets/flags/ic_rounded_us.png",
                },
            };
            return supportedLanguages;
        }

        /// <summary>
        /// Selection is read from Properties.Settings.Default.AppLanguage, whereas SelectedLanguage
        /// reads Service.Helper.Common.AppLanguage. SetAppLanguage writes both together.
        /// </summary>
        private void BindAppLanguages()
        {
            var lstLanguages = GetAppLanguages();
            lstLanguages.ForEach(x =>
            {
                x.IsSelected = x.CultureCode == Properties.Settings.Default.AppLanguage;
            });
            Languages = lstLanguages;
        }

        /// <summary>
        /// Null or the current culture does nothing. Otherwise the user is asked to relaunch: Yes
        /// saves the culture to both stores and requests a restart, any other answer leaves the
        /// language as it was.
        /// </summary>
        private void SetAppLanguage(LanguageModel value)
        {
            if (value != null && Properties.Settings.Default.AppLanguage != value.CultureCode)
            {
                var relaunchResult = MessageBoxExtended.Show(TalveTro.App.Properties.Resources.ChangeLanguageDialog, TalveTro.App.Properties.Resources.ChangeLanguage, MessageBoxButton.YesNo, TalveTro.App.Properties.Resources.TalveTroAlert, false, TalveTro.App.Properties.Resources.Yes);
                if (relaunchResult == MessageBoxResult.Yes)
                {
                    Properties.Settings.Default.AppLanguage = value.CultureCode;
                    Properties.Settings.Default.Save();
                    Service.Helper.Common.AppLanguage = value.CultureCode;
                    RestartApplication();
                }

            }
        }

        private async void RestartApplication()
        {
            // Asks for an application exit with relaunch, without disconnecting the VPN.
            await _events.PublishOnUIThreadAsync(new OnAppExitRequest() { ShouldRelaunch = true, ShouldDisconnect = false });
        }

        // User can press on the specific option to select (selects multiple options sometime)
        // So we added the OnRadioButtonClick() event on the UI which calls this function
        public void OnRadioButtonClick(object sender, MouseButtonEventArgs eventArgs)
        {
            // The section is identified by the radio button's text, compared against fixed English
            // labels; "General" counts as the VPN section. Non-string content returns early.
            var name = (sender as RadioButton)?.Content as string;
            if (string.IsNullOrEmpty(name))
            {
                return;
            }
            var appSelected = name.Equals("App Settings", StringComparison.OrdinalIgnoreCase);
            var vpnSelected = name.Equals("VPN Settings", StringComparison.OrdinalIgnoreCase)
                || name.Equals("General", StringComparison.OrdinalIgnoreCase);
            // Only when moving from the first section to App Settings with split on and no apps is
            // the click marked handled and the user prompted. Example: "App Settings" clicked,
            // split enabled, all app lists empty.
            if (appSelected && _IsFirstItemSelected && IsSplitEnabledWithoutApps())
            {
                if (eventArgs != null)
                {
                    eventArgs.Handled = true;
                }

                if (!TryResolveEmptySplitTunnelPrompt())
                {
                    // Stay on the already-selected VPN Settings section.
                    IsFirstItemSelected = true;
                    // Keeps the remembered section at 0, so the next activation also opens on the
                    // VPN section.
                    Common.SettingsTabIndex = 0;
                    return;
                }
                // Split tunneling was disabled; continue with the selection below.
            }
            if (appSelected)
            {
                IsFirstItemSelected = false;
                Common.SettingsTabIndex = 1;
            }
            else if (vpnSelected)
            {
                IsFirstItemSelected = true;
                Common.SettingsTabIndex = 0;
            }
        }

        /// <summary>
        /// Split counts as enabled if any of the three stored or shared flags is set. Apps count as
        /// missing only if all three lists are null or empty. Example: IsSplitEnable false but the
        /// stored setting true, with every list empty, returns true.
        /// </summary>
        public bool IsSplitEnabledWithoutApps()
        {
            var splitEnabled = IsSplitEnable || AtomModel.IsSplitEnable || Common.UserSettings.IsSplitEnable;
            var noApps = !(Applications?.Any() == true)
                         && !(AtomModel.SelectedAppsForSplit?.Any() == true)
                         && !(Common.UserSettings.SelectedApps?.Any() == true);
            return splitEnabled && noApps;
        }

        /// <summary>
        /// Static guard shared by all instances, so a second click while the dialog is open returns
        /// false instead of opening another prompt.
        /// </summary>
        private static bool _splitEmptyAppsPromptOpen;

        /// <summary>
        /// Prompts the user when split tunneling is on but no apps are selected.
        /// <c>true</c> = allow navigation; <c>false</c> = keep the current section.
        /// </summary>
        public bool TryResolveEmptySplitTunnelPrompt()
        {
            if (!IsSplitEnabledWithoutApps())
            {
                return true;
            }

            if (_splitEmptyAppsPromptOpen)
            {
                return false;
            }

            const string message = "You\u2019ve enabled Split Tunneling, but haven\u2019t added any "
                + "application(s) to route through the VPN tunnel. To enhance your experience, "
                + "would you like to add applications now?";

            // Set before the modal dialog opens, because the dialog keeps the UI thread
            // dispatching events and a repeated click could otherwise re-enter. The outer finally
            // resets it even if the dialog throws.
            _splitEmptyAppsPromptOpen = true;
            try
            {
                // The OK button carries the "Disable" label and Cancel carries "Add
                // application(s)", so the checks below read OK as disable and Cancel as add.
                var response = MessageBoxExtended.Show(
                    message,
                    Resources.Caution,
                    MessageBoxButton.OKCancel,
                    "",
                    false,
                    "Disable",
                    "Add application(s)",
                    true);

                // Choosing to add apps opens the picker and still returns false, so the current
                // section stays selected even if apps were added.
                if (response == MessageBoxResult.Cancel)
                {
                    // "Add application(s)" opens the application picker.
                    ModifyApp();
                    return false;
                }

                // User chose "Disable".
                var prevLoading = SettingViewLoad;
                SettingViewLoad = true;
                try
                {
                    IsSplitEnable = false;
                }
                finally
                {
                    SettingViewLoad = prevLoading;
                }
                return true;
            }
            finally
            {
                _splitEmptyAppsPromptOpen = false;
            }
        }

    }
}
