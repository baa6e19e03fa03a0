/*
 * Drives the home dashboard. It picks and shows the location the main button will use, fills a
 * three-entry popular list, and starts, cancels, pauses or ends tunnels through _atomService. Most
 * state lives in the static models AtomModel, ConnectionStatus and Common. Static flags declared
 * here are shared by every instance, so the first-load path, account banners and launch
 * auto-connect run once until ResetAutoConnectOnLaunch clears them. Activation branches on
 * connection state; the first disconnected load reads recents, fetches the fastest location, loads
 * locations and then lets ScheduleAutoConnectOnLaunch wait for the UI before requesting
 * auto-connect. Results from background tasks reach bound properties only through
 * Execute.OnUIThreadAsync.
 */
using Atom.SDK.Core.Enumerations;
using Caliburn.Micro;
using TalveTro.App.Extension;
using TalveTro.App.Helper;
using TalveTro.Common.Logging;
using TalveTro.App.Models;
using TalveTro.App.UserControls;
using TalveTro.Entity;
using TalveTro.Entity.Models;
using TalveTro.Service.Contracts;
using TalveTro.Service.Helper;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using TalveTro.App.Properties;
using TalveTro.Entity.Enums;
using Action = System.Action;


namespace TalveTro.App.ViewModels;

/// <summary>
/// Members used here without qualification, such as IsDisconnected, IsConnecting, IsSessionRate and
/// SetCountryCityFlag, come from the ConnectionStatus base. Handle(OnClearPreference) receives
/// messages once the constructor has subscribed this instance to the aggregator.
/// </summary>
public class QuickConnectViewModel : ConnectionStatus, IHandle<OnClearPreference>
{
    /// <summary>
    /// Service that dials, pauses, resumes, cancels and disconnects tunnels and reports the
    /// connected location. Most connect paths here end in a call on it; the recent, city and
    /// country buttons go through _countriesConnectViewModel instead.
    /// </summary>
    IAtomService _atomService;
    /// <summary>
    /// Used only to refresh account state from the profile before connect gating, in Connect and
    /// ConnectRecommendedForAutoConnect.
    /// </summary>
    IDialerToServerService _dialerToServerService;
    IEventAggregator _events;
    /// <summary>
    /// Holds FastestLocation, the source for dashboard defaults and quick connects, and carries out
    /// the city, country and recent connects started from dashboard buttons.
    /// </summary>
    CountriesConnectViewModel? _countriesConnectViewModel;
    /// <summary>
    /// Receives the StatusModel built by GetConnectedLocation, so the status area reflects a tunnel
    /// that was already up at launch.
    /// </summary>
    ConnectionStatusViewModel _connectionStatusViewModel;
    /// <summary>
    /// Asked by Disconnect to run a pending file update once the tunnel is being torn down.
    /// </summary>
    private UpdateViewModel _updateViewModel;
    /// <summary>
    /// Built by initializetimer; each Elapsed replaces it with a new instance that has the same
    /// interval and handler.
    /// </summary>
    System.Timers.Timer SurveyContentCheckingTimer;
    /// <summary>
    /// Its Elapsed handler stops it and clears ShowSessionRatingSubmittedTimerStarted.
    /// </summary>
    private System.Timers.Timer PostSessionFeedbackThankyouLabelTimer;
    /// <summary>
    /// Copied from AtomModel.BackgroundVpnStatus during the first load, before that flag is reset
    /// to false. OnViewLoaded reads it to decide whether the saved preference servers are kept.
    /// </summary>
    private bool _isLastConnectionWasConnected;

    // Keeps the disconnected dashboard chrome visible during the first full page load.
    private static bool _dashboardUiInitialized;

    // Account/profile calls run in the background so they do not compete with the first connect attempt.
    private static bool _accountBannersPublished;

    public QuickConnectViewModel(IDialerToServerService dialerToServerService, IAtomService atomService,
        IEventAggregator events, CountriesConnectViewModel countriesConnectViewModel,
        ConnectionStatusViewModel connectionStatusViewModel, UpdateViewModel updateViewModel,
        IDashboardNotificationsService dashboardNotifications)
    {
        try
        {
            AutomationId = "ic_home_menu";
            DisplayName = "ic_menu_home";
            // The menu icon is looked up under the same key as DisplayName; the as-cast yields
            // null instead of throwing when the resource is not a DrawingImage.
            DisplayImage = Application.Current.Resources[DisplayName] as DrawingImage;
            DisplayItemName = Resources.HomeMenuText;
            _atomService = atomService;
            _dialerToServerService = dialerToServerService;
            _events = events;
            _countriesConnectViewModel = countriesConnectViewModel;
            _connectionStatusViewModel = connectionStatusViewModel;
            _updateViewModel = updateViewModel;
            FlyoutViewModels = new BindableCollection<FlyoutBaseViewModel>();
            // If any earlier assignment throws, the catch below also skips this subscription and
            // the remaining fields.
            _events.Subscribe(this);
        }
        catch (Exception ex)
        {
            DiagnosticLog.Warning(ex, "Non-fatal exception suppressed");
        }

        // Assigned after the catch, so the notifications service is available even when the block
        // above stopped part-way.
        DashboardNotifications = dashboardNotifications;
    }

    private bool _isPauseButtonEnabled;

    public bool IsPauseButtonEnabled
    {
        get => _isPauseButtonEnabled;
        set
        {
            // Notification is raised only on an actual change, so repeated Pause or CancelButton
            // calls produce no redundant updates.
            if (_isPauseButtonEnabled != value)
            {
                _isPauseButtonEnabled = value;
                NotifyOfPropertyChange(() => IsPauseButtonEnabled);
            }
        }
    }
    /// <summary>
    /// Starts as an empty collection rather than null. RefreshPopularLocations replaces the whole
    /// collection instead of editing it.
    /// </summary>
    private BindableCollection<CountryModel> _popularLocations = new BindableCollection<CountryModel>();

    public BindableCollection<CountryModel> PopularLocations
    {
        get => _popularLocations;
        set
        {
            _popularLocations = value;
            NotifyOfPropertyChange(() => PopularLocations);
            // HasPopularLocations is computed from the collection, so it is announced again
            // whenever the collection is replaced. Items added to the existing collection do not
            // raise it.
            NotifyOfPropertyChange(() => HasPopularLocations);
        }
    }

    /// <summary>
    /// True only for a non-null, non-empty list. IsDashboardUiReadyForAutoConnectOnLaunch accepts
    /// this as one sign that the dashboard is ready.
    /// </summary>
    public bool HasPopularLocations => PopularLocations != null && PopularLocations.Count > 0;

    /// <summary>
    /// Backing field. ApplyDashboardLocation and ResetDashboardAfterClearPreferences write it
    /// directly, so the setter's null handling is bypassed on those paths.
    /// </summary>
    private CountryModel? _dashboardSelectedCountry;

    /// <summary>Selected dashboard country; setting it updates the stored dashboard label and flag.</summary>
    public CountryModel? DashboardSelectedCountry
    {
        get => _dashboardSelectedCountry;
        set
        {
            // Null clears the stored label and flag and records an empty slug and city with the
            // Locations UI synced. It then announces the country, label and flag properties.
            if (value == null)
            {
                _dashboardSelectedCountry = null;
                AtomModel.DashboardSelectedLocationLabel = string.Empty;
                AtomModel.DashboardSelectedFlag = string.Empty;
                DashboardLocationHelper.RecordSelection(string.Empty, string.Empty,
                    syncLocationsUi: true);
                NotifyDashboardLocationProperties();
                return;
            }

            // Non-null values take the full path with default arguments: slug re-resolution, label
            // and flag derivation, popular highlight and a new selection snapshot.
            ApplyDashboardLocation(value);
        }
    }

    /// <summary>Applies dashboard selection after protocol or selection persistence updates.</summary>
    public void ApplyDashboardLocation(CountryModel? country, string? label = null, string? flag = null,
        bool updatePopularHighlight = true, bool syncLocationsUi = true)
    {
        // A null country is ignored without clearing anything; assigning null to
        // DashboardSelectedCountry is what clears the selection.
        if (country == null)
        {
            return;
        }

        // The model registered under the same slug is preferred. A CountryModel built elsewhere,
        // such as by ResolveCountryFromFastestLocation, is therefore replaced by the loaded one
        // when it exists.
        var resolved = DashboardLocationHelper.GetCountryBySlug(country.CountrySlug) ?? country;
        _dashboardSelectedCountry = resolved;
        // Label precedence: a non-blank label argument wins. Otherwise a FastestCityName gives
        // ResolveDashboardLabel(country, city). Otherwise the country's DashboardLocationLabel is
        // used, or empty when that is null.
        var resolvedLabel = string.IsNullOrWhiteSpace(label)
            ? string.IsNullOrWhiteSpace(resolved.FastestCityName)
                ? resolved.DashboardLocationLabel ?? string.Empty
                : DashboardLocationHelper.ResolveDashboardLabel(
                    resolved,
                    resolved.FastestCityName)
            : label;
        AtomModel.DashboardSelectedLocationLabel = resolvedLabel;
        // The resolved country's own Flag wins over the flag argument; the argument is used only
        // when the country has no flag.
        AtomModel.DashboardSelectedFlag = resolved.Flag ?? flag ?? string.Empty;
        // The slug and fastest city are recorded through the helper, and syncLocationsUi is passed
        // through unchanged.
        DashboardLocationHelper.RecordSelection(resolved.CountrySlug,
            resolved.FastestCityName,
            syncLocationsUi);
        // With false, the popular-list checkmark keeps its previous state even though the
        // dashboard selection changed.
        if (updatePopularHighlight)
        {
            UpdatePopularHighlightForCountry(resolved);
        }

        // Label and flag are announced along with the country because their getters read the
        // AtomModel values written just above.
        NotifyDashboardLocationProperties();

        // Baseline for DashboardSelectionChanged: user picks from Locations page share this instance.
        CaptureDashboardSelectionSnapshot();
    }

    /// <summary>Updates dashboard chrome for the location being connected to.</summary>
    public void ApplyDashboardConnectionTarget(CountryModel? country, CityModel? city = null)
    {
        // A null country is ignored. Unlike ApplyDashboardLocation, this method overwrites
        // FastestCityName on the resolved model with the target city's name, so a country-level
        // target (city null) clears any fastest city stored on that model.
        if (country == null)
        {
            return;
        }

        var resolved = DashboardLocationHelper.GetCountryBySlug(country.CountrySlug) ?? country;
        resolved.FastestCityName = city?.Name;
        // The label is built here and passed explicitly, so ApplyDashboardLocation uses it as it
        // is. The popular highlight and Locations UI sync keep their default true values.
        var label = string.IsNullOrWhiteSpace(resolved.FastestCityName)
            ? resolved.DashboardLocationLabel ?? string.Empty
            : DashboardLocationHelper.ResolveDashboardLabel(resolved, resolved.FastestCityName);
        ApplyDashboardLocation(resolved, label, resolved.Flag);
    }

    public void SyncPopularLocationHighlightFromGlobals()
    {
        // Re-applies the popular-list highlight from the current dashboard country. It is used
        // after disconnect, and before connecting when the target country cannot be resolved.
        UpdatePopularHighlightForCountry(_dashboardSelectedCountry);
    }

    private void UpdatePopularHighlightForCountry(CountryModel? country)
    {
        // When the helper reports that checkmarks should not show, every popular item is cleared
        // whatever the selection is.
        if (!DashboardLocationHelper.ShouldShowDashboardPopularSelectionCheckmark)
        {
            ApplyPopularLocationSelection(null);
            return;
        }

        // With no country or no popular items, the highlight is cleared only if a slug is still
        // recorded, which avoids repeated notifications on later calls.
        if (country == null || PopularLocations == null || PopularLocations.Count == 0)
        {
            if (!string.IsNullOrWhiteSpace(_selectedPopularCountrySlug))
            {
                ApplyPopularLocationSelection(null);
            }
            return;
        }

        var slug = country.CountrySlug ?? string.Empty;
        // Returns early when the slug matches (case-insensitive) and at least one item is already
        // marked. Otherwise the matching item becomes the only selected one; it is null when the
        // country is not among the three popular ones, which clears them all.
        if (string.Equals(slug, _selectedPopularCountrySlug, StringComparison.OrdinalIgnoreCase)
            && PopularLocations.Any(c => c?.IsSelected == true))
        {
            return;
        }

        var match = PopularLocations.FirstOrDefault(c =>
            string.Equals(c.CountrySlug, slug, StringComparison.OrdinalIgnoreCase));
        ApplyPopularLocationSelection(match);
    }

    private void NotifyDashboardLocationProperties()
    {
        NotifyOfPropertyChange(() => DashboardSelectedCountry);
        NotifyOfPropertyChange(() => DashboardSelectedLocationLabel);
        NotifyOfPropertyChange(() => DashboardSelectedFlag);
    }

    /// <summary>Display label kept in sync with <see cref="AtomModel.DashboardSelectedLocationLabel"/>.</summary>
    public string DashboardSelectedLocationLabel =>
        string.IsNullOrWhiteSpace(AtomModel.DashboardSelectedLocationLabel)
            ? DashboardSelectedCountry?.DashboardLocationLabel ?? string.Empty
            : AtomModel.DashboardSelectedLocationLabel;

    /// <summary>Re-pushes dashboard display labels without replacing country/city selection.</summary>
    public void RefreshDashboardSelectedLocationLabel()
    {
        // Label and flag are announced again, but DashboardSelectedCountry is not, so bindings on
        // the country object stay untouched.
        NotifyOfPropertyChange(() => DashboardSelectedLocationLabel);
        NotifyOfPropertyChange(() => DashboardSelectedFlag);
    }

    /// <summary>Flag content kept in sync with selected dashboard country.</summary>
    public string DashboardSelectedFlag =>
        string.IsNullOrWhiteSpace(AtomModel.DashboardSelectedFlag)
            ? DashboardSelectedCountry?.Flag ?? string.Empty
            : AtomModel.DashboardSelectedFlag;

    private string? _selectedPopularCountrySlug;
    public string? SelectedPopularCountrySlug
    {
        get => _selectedPopularCountrySlug;
        set
        {
            // The setter always notifies, even for the same value; ApplyPopularLocationSelection
            // is what avoids redundant writes.
            _selectedPopularCountrySlug = value;
            NotifyOfPropertyChange(() => SelectedPopularCountrySlug);
        }
    }

    /// <summary>Dashboard chrome (protocol bar, locations, connect offset) only while disconnected or connecting.</summary>
    public bool ShowDashboardLocationPanels =>
        IsDisconnected || IsConnecting;

    public void Pause()
    {
        try
        {
            // Only raises the flag that shows the pause options; the tunnel is paused later by
            // For5MIN, For15Min or For30Min.
            IsPauseButtonEnabled = true;
        }
        catch (Exception ex)
        {
            DiagnosticLog.Warning(ex, "Non-fatal exception suppressed"); // ByPass exception
        }
    }

    public void CancelButton()
    {
        IsPauseButtonEnabled = false;
    }

    /// <summary>
    /// The timed pause handlers are async void command targets. Each passes its PauseVPNTimer value
    /// to the shared Pause(PauseVPNTimer) below.
    /// </summary>
    public async void For15Min()
    {
        await Pause(PauseVPNTimer.FIFTEEN);
    }
    public async void For30Min()
    {
        await Pause(PauseVPNTimer.THIRTY);
    }

    public async void For5MIN()
    {
        await Pause(PauseVPNTimer.FIVE);
    }

    async Task Pause(PauseVPNTimer pauseFor)
    {
        // The options are hidden before the service call is awaited, so they close even while the
        // pause request is still running.
        IsPauseButtonEnabled = false;
        await _atomService.Pause(pauseFor);
    }

    public void Resume()
    {
        _atomService.Resume();
    }

    /// <summary>
    /// Flyouts for this screen; OnInitialize adds the connection-details flyout.
    /// </summary>
    public IObservableCollection<FlyoutBaseViewModel> FlyoutViewModels { get; }

    DashboardNotificationModel notificationModel;
    /// <summary>
    /// Set on first load from DashboardNotifications; a null result from the service keeps the
    /// previous model.
    /// </summary>
    public DashboardNotificationModel NotificationModel
    {
        get { return notificationModel; }
        set
        {
            notificationModel = value;
            NotifyOfPropertyChange(() => NotificationModel);
        }
    }

    protected override void OnInitialize()
    {
        base.OnInitialize();

        // The connection-details flyout gets the aggregator through its constructor and again
        // through its EventAggregator property. Its window manager and add-on view model come from
        // the IoC container.
        var connectionDetailsViewModel = new FlyoutConnectionDetailsViewModel(_events,
            IoC.Get<IWindowManager>(),
            IoC.Get<GetDedicatedAddOnViewModel>()
            );

        connectionDetailsViewModel.EventAggregator = _events;
        FlyoutViewModels.Add(connectionDetailsViewModel);
    }

    protected override void OnActivate()
    {
        // Activation takes one of four paths: connecting, connected, disconnected after the first
        // load, or first load. The first three show the dashboard at once and call base.OnActivate
        // themselves. Only the first-load path reads recents, fetches the fastest location and may
        // schedule auto-connect. The finally block runs on every path, including after a caught
        // exception.
        try
        {
            TalveTro.Entity.Models.AtomModel.ActiveTab = Entity.Enums.TabScreen.Home;
            if (TalveTro.App.Models.ConnectionStatus.IsConnecting || TalveTro.Entity.Models.AtomModel.IsConnecting)
            {
                TalveTro.App.Models.ConnectionStatus.ConnectedTo = Entity.Enums.ConnectedTo.Server;
                // While connecting, a location-connect transition started from the Locations view
                // model is ended, so the dashboard shows the connecting state.
                DashboardViewModel.ActiveInstance?.CountriesConnectViewModel?.EndLocationConnectTransition();
                PrepareDashboardForImmediateDisplay();
                base.OnActivate();
                return;
            }

            if (TalveTro.App.Models.ConnectionStatus.IsConnected || TalveTro.Entity.Models.AtomModel.IsConnected)
            {
                TalveTro.App.Models.ConnectionStatus.ConnectedTo = Entity.Enums.ConnectedTo.Server;
                PrepareDashboardForImmediateDisplay();
                // Connected: the label is refreshed, or a full selection refresh is queued if the
                // stored selection differs from the last snapshot.
                ScheduleDashboardSelectionRefresh();
                base.OnActivate();
                return;
            }

            if (_dashboardUiInitialized)
            {
                TalveTro.App.Models.ConnectionStatus.ConnectedTo = Entity.Enums.ConnectedTo.Server;
                // Disconnected after the first load: the status text is reset and the dashboard
                // shown immediately. The internet check and banners run afterwards without holding
                // up activation.
                EnsureDisconnectedUiState();
                PrepareDashboardForImmediateDisplay();
                ScheduleDashboardSelectionRefresh();
                _ = RefreshDashboardUiInBackgroundAsync();
                base.OnActivate();
                return;
            }

            // OnActivateFirstLoad is async void. It runs synchronously up to its first await,
            // which comes after its own base.OnActivate call, so activation completes while
            // locations are still loading.
            OnActivateFirstLoad();
        }
        catch (Exception ex)
        {
            DiagnosticLog.Warning(ex, "Non-fatal exception suppressed");
        }
        finally
        {
            // IsUIReady is set even if activation threw, because the auto-connect readiness check
            // requires it.
            IsUIReady = true;

            // The loading content is dismissed here unless a launch auto-connect hold applies;
            // ReleaseAutoConnectDashboardHold dismisses it in that case.
            if (Common.IsDashboardContentLoading && !ShouldHoldDashboardLoaderForAutoConnect())
            {
                DashboardViewModel.ActiveInstance?.NotifyDashboardContentReady();
            }
        }
    }

    private async void OnActivateFirstLoad()
    {
        try
        {
            // A connection already in progress on first load leaves ConnectedTo as None instead of
            // Server.
            if (Models.ConnectionStatus.IsConnecting)
            {
                Models.ConnectionStatus.ConnectedTo = ConnectedTo.None;
            }
            else
            {
                Models.ConnectionStatus.ConnectedTo = Entity.Enums.ConnectedTo.Server;
            }

            // A logged-in user with AutoConnect enabled, and not arriving from logout, keeps the
            // loader up until ScheduleAutoConnectOnLaunch decides. The hold only takes effect
            // while disconnected and not connecting.
            if (AtomModel.IsLoggedIn && !Common.IsFromLogout)
            {
                if (Common.UserSettings?.AutoConnect ?? false)
                {
                    _holdDashboardLoaderForAutoConnect = true;
                }
            }

            // Runs after the hold flag is set, so with auto-connect pending the Disconnected
            // status text is not written yet.
            EnsureDisconnectedUiState();

            // Publishing IsError = false clears any banner left from before.
            _ = _events.PublishOnUIThreadAsync(new OnErrorMessage
            {
                IsError = false
            });

            // The adapter-level check gives an immediate value. The background task then replaces
            // it with the result of Utilities.IsInternetAvailable, written back on the UI thread.
            AtomModel.IsInternetDown = !NetworkInterface.GetIsNetworkAvailable();
            _ = Task.Run(async () =>
            {
                var isInternetAvailable = await Utilities.IsInternetAvailable().ConfigureAwait(false);
                var isInternetDown = !isInternetAvailable;
                await Execute.OnUIThreadAsync(() =>
                {
                    AtomModel.IsInternetDown = isInternetDown;
                });
            });

            #region nofication
            NotificationModel = DashboardNotifications.GetNotification() ?? NotificationModel;
            #endregion

            // Copies the split-tunnel settings into the shared model; a null app list becomes an
            // empty list.
            AtomModel.IsSplitEnable = Common.UserSettings.IsSplitEnable;
            AtomModel.SelectedAppsForSplit = Common.UserSettings.SelectedApps ?? new List<ApplicationListModel>();
            // Recents are read from disk only when none are already in memory.
            if (AtomModel.LocationsRecent == null || !AtomModel.LocationsRecent.Any())
            {
                Common.ReadRecentJson();
            }

            Models.ConnectionStatus.RecentlyConnected = GetMostRecentLocation();
            _isLastConnectionWasConnected = AtomModel.BackgroundVpnStatus;
            // A set BackgroundVpnStatus means a tunnel was already up at start. Favorites and the
            // connected location then load in the background, the duration timer is created if
            // missing, and the flag is reset to false so this runs once.
            if (AtomModel.BackgroundVpnStatus)
            {
                _ = Task.Run(() =>
                {
                    Common.ReadFavoriteJson();
                });
                _ = Task.Run(() =>
                {
                    GetConnectedLocation();
                });
                if (Models.ConnectionStatus.DurationTimer == null)
                {
                    initializeDurationtimer();
                }

                AtomModel.BackgroundVpnStatus = false;

            }

            // The fastest location is fetched only when requested and while disconnected.
            // StartFastestLocationFetchForDashboard clears LoadFastestServer, so the request is
            // consumed.
            if (Common.LoadFastestServer && AtomModel.IsDisconnected)
            {
                _ = Task.Run(() => { return Common.ReadFavoriteJson(); });
                StartFastestLocationFetchForDashboard();
            }

            // Banners start without being awaited, and the static flag is set immediately, so
            // RefreshDashboardUiInBackgroundAsync will not publish them again.
            _ = PublishAccountStatusBannersAsync();
            _accountBannersPublished = true;

            // A stored clock error is published in place of the survey.
            if (Common.UtcError != null)
            {
                _ = _events.PublishOnUIThreadAsync(Common.UtcError);
            }
            else {
                ShowAppSurvey();
            }

            // base.OnActivate runs before the first await, so the screen counts as active while
            // locations still load.
            base.OnActivate();
            await LoadDashboardLocationsAsync().ConfigureAwait(true);
            // Auto-connect is scheduled only after the location load has finished or failed and
            // been logged, so the fastest location and popular list have had their chance to fill.
            ScheduleAutoConnectOnLaunch();
        }
        catch (Exception)
        {
            // A failure here releases the loader hold and writes Disconnected, so the dashboard is
            // not left behind the loader.
            ReleaseAutoConnectDashboardHold(showDisconnected: true);
        }
    }

    public void PrepareDashboardForImmediateDisplay()
    {
        // Marks the view ready and dismisses the loader unless the launch auto-connect hold
        // applies.
        IsUIReady = true;
        if (!ShouldHoldDashboardLoaderForAutoConnect())
        {
            DashboardViewModel.ActiveInstance?.NotifyDashboardContentReady();
        }
    }

    private bool HasDashboardSelection()
    {
        // A stored slug or a stored label alone is enough to count as a selection.
        return !string.IsNullOrWhiteSpace(AtomModel.DashboardSelectedCountrySlug)
               || !string.IsNullOrWhiteSpace(AtomModel.DashboardSelectedLocationLabel);
    }

    private void RefreshDashboardSelectionUiOnly()
    {
        // With a selection present, the label is refreshed, the popular highlight synced and a new
        // snapshot taken. With none while disconnected, recent or fastest is chosen. The snapshot
        // is retaken in both cases, so the next ScheduleDashboardSelectionRefresh compares against
        // it.
        if (HasDashboardSelection())
        {
            RefreshDashboardSelectedLocationLabel();
            SyncPopularSelectionWithDashboardSelected();
            CaptureDashboardSelectionSnapshot();
            return;
        }

        if (IsDisconnected)
        {
            SetDashboardDefaultLocation();
        }

        CaptureDashboardSelectionSnapshot();
    }

    /// <summary>
    /// Static snapshot of the slug and city last applied or restored here.
    /// HasDashboardSelectionChanged compares the current AtomModel values against it.
    /// </summary>
    private static string _lastDashboardSelectionSlug = string.Empty;
    private static string _lastDashboardSelectionCity = string.Empty;

    private static void CaptureDashboardSelectionSnapshot()
    {
        _lastDashboardSelectionSlug = AtomModel.DashboardSelectedCountrySlug ?? string.Empty;
        _lastDashboardSelectionCity = AtomModel.DashboardSelectedCityName ?? string.Empty;
    }

    private static bool HasDashboardSelectionChanged()
    {
        // Both comparisons ignore case and treat null as empty. For example, a snapshot of "us"
        // with an empty city against current "US" and null is unchanged, while current "us" and
        // "Dallas" is a change.
        return !string.Equals(_lastDashboardSelectionSlug,
                   AtomModel.DashboardSelectedCountrySlug ?? string.Empty,
                   StringComparison.OrdinalIgnoreCase)
               || !string.Equals(_lastDashboardSelectionCity,
                   AtomModel.DashboardSelectedCityName ?? string.Empty,
                   StringComparison.OrdinalIgnoreCase);
    }

    private void ScheduleDashboardSelectionRefresh()
    {
        // Fast path: an unchanged, present selection needs only a label refresh. Otherwise the
        // full refresh is queued at Background priority, so it runs after work already waiting on
        // the dispatcher at higher priority.
        if (!HasDashboardSelectionChanged() && HasDashboardSelection())
        {
            RefreshDashboardSelectedLocationLabel();
            return;
        }

        // When Application.Current is null, the null-conditional skips the refresh.
        Application.Current?.Dispatcher.BeginInvoke(
            System.Windows.Threading.DispatcherPriority.Background,
            new Action(RefreshDashboardSelectionUiOnly));
    }

    private async Task RefreshDashboardUiInBackgroundAsync()
    {
        // Task.Yield lets the calling OnActivate finish before the rest of this method runs.
        await Task.Yield();
        _ = Task.Run(async () =>
        {
            var isInternetAvailable = await Utilities.IsInternetAvailable().ConfigureAwait(false);
            var isInternetDown = !isInternetAvailable;
            await Execute.OnUIThreadAsync(() =>
            {
                AtomModel.IsInternetDown = isInternetDown;
            });
        });

        // Account banners are published only if the first-load path has not already done so since
        // the last ResetAutoConnectOnLaunch.
        if (!_accountBannersPublished)
        {
            _accountBannersPublished = true;
            await PublishAccountStatusBannersAsync();
        }
    }

    public void Handle(OnClearPreference message)
    {
        try
        {
            // Exceptions are logged here, so the handler does not throw back into the aggregator.
            ResetDashboardAfterClearPreferences();
        }
        catch (Exception ex)
        {
            DiagnosticLog.Warning(ex, "Non-fatal exception suppressed");
        }
    }

    /// <summary>
    /// After Settings &gt; Preferences &gt; Clear, drop recent/selection state and load fastest for Dashboard.
    /// </summary>
    public void ResetDashboardAfterClearPreferences()
    {
        // All selection state is cleared, the snapshot included, so a later
        // HasDashboardSelectionChanged compares against an empty baseline.
        _dashboardSelectedCountry = null;
        Models.ConnectionStatus.RecentlyConnected = null;
        AtomModel.DashboardSelectedLocationLabel = string.Empty;
        AtomModel.DashboardSelectedFlag = string.Empty;
        AtomModel.DashboardSelectedCountrySlug = string.Empty;
        AtomModel.DashboardSelectedCityName = string.Empty;
        _lastDashboardSelectionSlug = string.Empty;
        _lastDashboardSelectionCity = string.Empty;
        ApplyPopularLocationSelection(null);
        NotifyDashboardLocationProperties();

        // While connected or connecting the dashboard selection stays empty; the fastest fetch
        // runs only when disconnected.
        if (!AtomModel.IsDisconnected)
        {
            return;
        }

        StartFastestLocationFetchForDashboard();
    }

    private void StartFastestLocationFetchForDashboard()
    {
        // The guard is repeated because the first-load path calls this method directly.
        if (!AtomModel.IsDisconnected)
        {
            return;
        }

        // Shows a fetching state on the dashboard while the fastest location loads.
        SetCountryCityFlag(new StatusModel
        {
            IsFetchingFastestServer = true,
            CurrentStatus = Entity.Enums.CurrentStatus.Disconnected
        });

        // Clearing LoadFastestServer and invalidating the cached fastest location forces a new
        // lookup for the current protocol; a null protocol slug is passed as it is.
        Common.LoadFastestServer = false;
        LocationDataLoader.InvalidateFastestLocation();
        var protocolSlug = Common.UserSettings?.SelectedProtocol?.ProtocolSlug;
        // Not awaited; failures are logged inside LoadFastestLocationInBackgroundAsync.
        _ = LoadFastestLocationInBackgroundAsync(protocolSlug);
    }

    private async Task LoadFastestLocationInBackgroundAsync(string? protocolSlug)
    {
        try
        {
            // ConfigureAwait(false) lets the lookup continue off the UI thread; every model update
            // afterwards is marshalled back through Execute.OnUIThreadAsync.
            var fastest = await LocationDataLoader
                .GetFastestLocationAsync(_atomService, protocolSlug)
                .ConfigureAwait(false);

            await Execute.OnUIThreadAsync(() =>
            {
                // FastestLocation is stored even when it is not displayed, so Connect and
                // auto-connect can still dial it.
                _countriesConnectViewModel.FastestLocation = fastest;
                // The fastest location is displayed only when it exists, the app is still
                // disconnected and there are no recents. With recents, the dashboard shows the
                // most recent location instead.
                if (fastest == null || !AtomModel.IsDisconnected || HasRecentLocation())
                {
                    if (HasRecentLocation())
                    {
                        SetDashboardDefaultLocation();
                    }
                    return;
                }

                // With a city, the status shows the country slug and city name; without one, it
                // shows the country's display name.
                if (fastest.City != null)
                {
                    SetCountryCityFlag(new StatusModel
                    {
                        Country = fastest.CountrySlug,
                        City = fastest.City.Name,
                        CurrentStatus = Entity.Enums.CurrentStatus.Disconnected,
                        IsFastestServerAvailable = true,
                        Flag = fastest.Flag
                    });
                }
                else
                {
                    SetCountryCityFlag(new StatusModel
                    {
                        Country = fastest.Name,
                        CurrentStatus = Entity.Enums.CurrentStatus.Disconnected,
                        IsFastestServerAvailable = true,
                        Flag = fastest.Flag
                    });
                }

                // The dashboard selection is then aligned with the fastest location just shown in
                // the status.
                SetDashboardSelectedFromFastest();
            });
        }
        catch (Exception ex)
        {
            DiagnosticLog.Warning(ex, "Non-fatal exception suppressed");
        }
    }

    private async Task PublishAccountStatusBannersAsync()
    {
        // Yield so StatusModel / StatusHandling finish before shared-state message banners.
        await Task.Yield();

        // At most one banner is published, chosen in this order: unpaid, no subscription, expired,
        // disabled, inactive, then no internet. The no-subscription banner carries an action name
        // instead of a link and has no close button.
        if (Common.IsUnpaidUser)
        {
            await _events.PublishOnUIThreadAsync(new OnErrorMessage
            {
                IsError = true,
                Message = Resources.AccountWithNoSubscriptionMessage,
                Heading = Resources.UnpaidAccountHeading,
                ActionButtonText = Resources.BuyNowButtonText,
                BackgroundColor = "#FFD5D5",
                ShowCloseButton = true,
                ActionButtonUrl = "https://portal.example/#account"
            });
        }
        else if (!Common.HasSubscription)
        {
            await _events.PublishOnUIThreadAsync(new OnErrorMessage
            {
                IsError = true,
                Message = Resources.AccountWithNoSubscriptionMessage,
                Heading = Resources.UnpaidAccountHeading,
                ActionButtonText = Resources.BuyNowButtonText,
                BackgroundColor = "#FFD5D5",
                ShowCloseButton = false,
                Action = NonTroubleshootAction.PromptPurchase.ToString()
            });
        }
        else if (Common.IsExpiredUser)
        {
            await _events.PublishOnUIThreadAsync(new OnErrorMessage
            {
                IsError = true,
                Message = Resources.ExpireStickBannerMessage,
                Heading = Resources.ExpireStickBannerTitle,
                ActionButtonText = Resources.ExpireStickBannerButtonText,
                BackgroundColor = "#FFD5D5",
                ShowCloseButton = true,
                ActionButtonUrl = "https://portal.example/"
            });
        }
        else if (Common.IsDisabledUser)
        {
            await _events.PublishOnUIThreadAsync(new OnErrorMessage
            {
                IsError = true,
                Message = Resources.DisableStickBannerMessage,
                Heading = Resources.DisableStickBannerTitle,
                ActionButtonText = Resources.DisableStickBannerButtonText,
                ActionButtonUrl = "https://support.example/Home/LiveChat?linkId=382",
                BackgroundColor = "#FFD5D5",
                ShowCloseButton = false
            });
        }
        else if (Common.IsInActiveUser)
        {
            await _events.PublishOnUIThreadAsync(new OnErrorMessage
            {
                IsError = true,
                Message = Resources.InactiveStickBannerMessage,
                Heading = Resources.InactiveStickBannerTitle,
                ActionButtonText = Resources.InactiveStickBannerButtonText,
                ActionButtonUrl = "https://support.example/Home/LiveChat?linkId=382",
                BackgroundColor = "#FFD5D5",
                ShowCloseButton = false
            });
        }
        else if (AtomModel.IsInternetDown)
        {
            await _events.PublishOnUIThreadAsync(new OnErrorMessage
            {
                IsError = true,
                Heading = Resources.Warning + " ",
                Message = Resources.NoInternetConnection,
                BackgroundColor = "#FFEDBF",
                ShowCloseButton = true
            });
        }
    }

    private void EnsureDisconnectedUiState()
    {
        // Status is left alone while connected or connecting, and while the auto-connect hold
        // applies, so Disconnected is not written before auto-connect has been decided.
        if (AtomModel.IsConnected || AtomModel.IsConnecting)
        {
            return;
        }

        if (ShouldHoldDashboardLoaderForAutoConnect())
        {
            return;
        }

        AtomModel.IsConnecting = false;
        Models.ConnectionStatus.CurrentStatus = Resources.ConnectionStatusDisconnected;
        Models.ConnectionStatus.Heading = string.Empty;
    }

    /// <summary>
    /// The hold flag is set on first load when auto-connect is enabled and cleared by
    /// ReleaseAutoConnectDashboardHold. The handled flag makes the launch auto-connect decision
    /// once, until ResetAutoConnectOnLaunch.
    /// </summary>
    private static bool _holdDashboardLoaderForAutoConnect;
    private static bool _autoConnectOnLaunchHandled;

    /// <summary>
    /// The hold applies only while disconnected and not connecting, so once a connect starts it no
    /// longer blocks the loader, even with the flag still set.
    /// </summary>
    private static bool ShouldHoldDashboardLoaderForAutoConnect()
        => _holdDashboardLoaderForAutoConnect
           && AtomModel.IsDisconnected
           && !AtomModel.IsConnecting;

    public static void ReleaseAutoConnectDashboardHold(bool showDisconnected = false)
    {
        // The hold is always cleared and the loader dismissed. showDisconnected also writes the
        // Disconnected status, but only when no connection is starting or up.
        _holdDashboardLoaderForAutoConnect = false;
        DashboardViewModel.ActiveInstance?.NotifyDashboardContentReady();
        if (!showDisconnected)
        {
            return;
        }

        if (AtomModel.IsConnecting || AtomModel.IsConnected)
        {
            return;
        }

        Models.ConnectionStatus.CurrentStatus = Resources.ConnectionStatusDisconnected;
        Models.ConnectionStatus.Heading = string.Empty;
    }

    public static void ResetAutoConnectOnLaunch()
    {
        // Resets every static flag and the selection snapshot, so the next activation runs the
        // first-load path, banners and launch auto-connect again.
        _autoConnectOnLaunchHandled = false;

        _dashboardUiInitialized = false;
        _holdDashboardLoaderForAutoConnect = false;
        _accountBannersPublished = false;
        _lastDashboardSelectionSlug = string.Empty;
        _lastDashboardSelectionCity = string.Empty;
    }

    private async void ScheduleAutoConnectOnLaunch()
    {
        // Each early exit releases the loader hold, except the exits taken when the decision was
        // already made. The final step only publishes the auto-connect request.
        try
        {
            // Not logged in, or arriving from logout: no auto-connect, and the loader is released
            // with Disconnected shown.
            if (!AtomModel.IsLoggedIn || Common.IsFromLogout)
            {
                ReleaseAutoConnectDashboardHold(showDisconnected: true);
                return;
            }

            if (_autoConnectOnLaunchHandled)
            {
                return;
            }

            if (!Common.UserSettings.AutoConnect)
            {
                _autoConnectOnLaunchHandled = true;
                ReleaseAutoConnectDashboardHold(showDisconnected: true);
                return;
            }

            // A connection that is already up or starting makes auto-connect unnecessary; the
            // loader is released without writing Disconnected.
            if (!AtomModel.IsDisconnected || AtomModel.IsConnecting)
            {
                _autoConnectOnLaunchHandled = true;
                ReleaseAutoConnectDashboardHold(showDisconnected: false);
                return;
            }

            await DelayUntilDashboardUiReadyForAutoConnectOnLaunchAsync()
                .ConfigureAwait(true);

            // Checked again after the await because another call may have decided in the meantime.
            // The flag is set before the final state check, so a later caller stops here.
            if (_autoConnectOnLaunchHandled)
            {
                return;
            }

            _autoConnectOnLaunchHandled = true;

            if (!AtomModel.IsDisconnected || AtomModel.IsConnecting)
            {
                ReleaseAutoConnectDashboardHold(showDisconnected: false);
                return;
            }

            // The connect itself is left to whatever handles OnAutoConnecAfterAppLaunch; this
            // method only publishes the request.
            await _events.PublishOnUIThreadAsync(new OnAutoConnecAfterAppLaunch());
        }
        catch (Exception ex)
        {
            // On failure the launch decision is marked as made, and the loader is released with
            // Disconnected shown.
            DiagnosticLog.Warning(ex, "Non-fatal exception suppressed");
            _autoConnectOnLaunchHandled = true;
            ReleaseAutoConnectDashboardHold(showDisconnected: true);
        }
    }

    /// <summary>
    /// Waits until quick-connect chrome and popular locations are ready before auto-connect.
    /// </summary>
    public async Task DelayUntilDashboardUiReadyForAutoConnectOnLaunchAsync()
    {
        // Polls every 250 ms for at most 15000 ms, which is 60 checks. Example: if the UI becomes
        // ready after 1 s, the fifth check breaks the loop, then 2000 ms of stabilisation follows,
        // about 3 s in all. If a connection starts during polling, the method returns at once
        // without stabilisation.
        const int pollMs = 250;
        const int stabilizationMs = 2000;
        const int maxWaitMs = 15000;

        for (var waited = 0; waited < maxWaitMs; waited += pollMs)
        {
            if (!AtomModel.IsDisconnected || AtomModel.IsConnecting)
            {
                return;
            }

            if (IsDashboardUiReadyForAutoConnectOnLaunch())
            {
                break;
            }

            await Task.Delay(pollMs).ConfigureAwait(true);
        }

        // Stabilisation applies only if the app is still disconnected and not connecting after the
        // loop, whether the loop broke early or ran out.
        if (AtomModel.IsDisconnected && !AtomModel.IsConnecting)
        {
            await Task.Delay(stabilizationMs).ConfigureAwait(true);
        }
    }

    /// <summary>
    /// True once QuickConnect is on the dashboard and the fastest/popular location list is populated
    /// (or that build has finished, so waiting longer cannot help).
    /// </summary>
    public static bool IsDashboardUiReadyForAutoConnectOnLaunch()
    {
        // Being static, it reads the active dashboard's QuickConnect view model rather than the
        // state of any one instance.
        if (!_dashboardUiInitialized)
        {
            return false;
        }

        var quickConnect = DashboardViewModel.ActiveInstance?.QuickConnectViewModel;
        if (quickConnect == null)
        {
            return false;
        }

        if (!quickConnect.IsUIReady)
        {
            return false;
        }

        // After the initialised and IsUIReady checks, any one of these is enough: a filled popular
        // list, loaded countries, or the location loader reporting ready.
        if (quickConnect.HasPopularLocations)
        {
            return true;
        }

        if (AtomModel.Countries != null && AtomModel.Countries.Count > 0)
        {
            return true;
        }

        return LocationDataLoader.IsLocationsReady;
    }

    public async void OpenButton()
    {
        await _events.PublishOnUIThreadAsync(new OnLoginAttemptMessage { OpenMenu = true });
    }

    public void GetConnectedLocation()
    {
        // Builds a Connected status marked IsFromReconnectOnLaunch for a tunnel that was already
        // up; the first load calls this from a background task.
        var statusModel = new StatusModel();
        statusModel.StatusString = Resources.ConnectionStatusConnected;

        statusModel.CurrentStatus = Entity.Enums.CurrentStatus.Connected;
        statusModel.IsFromReconnectOnLaunch = true;

        LocationModel? connectedLocation = null;
        try
        {
            AtomModel.connectingFrom = ConnectingFrom.QuickConnectFavCountry;
            // A failure to read the location is logged; the status fields stay null and the block
            // below still runs if the model reports connected.
            connectedLocation = _atomService.GetConnectedLocation();
            statusModel.Country = connectedLocation?.Country?.Name ?? connectedLocation?.Name;
            statusModel.City = connectedLocation?.City?.Name;
            statusModel.Flag = connectedLocation?.Flag;
            statusModel.Ip = connectedLocation?.Ip;
            AtomModel.DialedProtocol = Common.UserSettings?.SelectedProtocol?.ProtocolSlug;
        }
        catch (Exception ex)
        {
            DiagnosticLog.Warning(ex, "Non-fatal exception suppressed");
        }
        // The UI is updated only while AtomModel reports connected: shared location sync, status
        // text and flag, favorite icon, then the status view model.
        if (AtomModel.IsConnected)
        {
            DashboardLocationHelper.SyncFromAtomLocation(connectedLocation!);
            SetCountryCityFlag(statusModel);
            SetFavoriteIcon(statusModel);
            _connectionStatusViewModel.StatusHandling(statusModel);
        }

    }




    private void initializeThankyouTexttimer()
    {
        try
        {
            // Marks the thank-you label timer as started and resets SessionRatedType to None.
            // Common.LocationRatedType keeps the rating the caller stored.
            TalveTro.App.Models.ConnectionStatus.ShowSessionRatingSubmittedTimerStarted = true;
            SessionRatedType = RatedType.None;
        }
        catch (Exception ex)
        {
            DiagnosticLog.Warning(ex, "Non-fatal exception suppressed");
        }
    }

    private void PostSessionFeedbackThankyouLabelTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
    {
        // Stops the timer and clears the started flag, which ends the thank-you label period.
        PostSessionFeedbackThankyouLabelTimer.Stop();
        TalveTro.App.Models.ConnectionStatus.ShowSessionRatingSubmittedTimerStarted = false;
    }

    private void initializetimer()
    {
        // The interval is in milliseconds, and AutoReset makes the timer fire repeatedly until it
        // is stopped.
        SurveyContentCheckingTimer = new System.Timers.Timer(2.88e+7);
        SurveyContentCheckingTimer.Elapsed += new System.Timers.ElapsedEventHandler(SurveyContentCheckingTimer_Elapsed);
        SurveyContentCheckingTimer.AutoReset = true;
        SurveyContentCheckingTimer.Start();
    }

    private void initializeDurationtimer()
    {
        try
        {
            // DurationTimer lives on a static model, so it is built only once and shared by every
            // instance; re-creating it would attach a second Tick handler and double-count
            // seconds.
            if (Models.ConnectionStatus.DurationTimer == null)
            {
                // One-second interval with AutoReset, so once started the timer calls
                // DurationTimer_Tick every second; creating it does not start it.
                Models.ConnectionStatus.DurationTimer = new System.Timers.Timer(1000);
                Models.ConnectionStatus.DurationTimer.Elapsed += new System.Timers.ElapsedEventHandler(DurationTimer_Tick);
                Models.ConnectionStatus.DurationTimer.AutoReset = true;
            }
        }
        catch (Exception ex)
        {
            DiagnosticLog.Warning(ex, "Non-fatal exception suppressed");
        }
    }

    private void DurationTimer_Tick(object sender, System.Timers.ElapsedEventArgs e)
    {
        try
        {
            // Handler for graph_timer.tick event - updates timer display
            UpdateConnectedTime();
        }
        catch (Exception ex)
        {
            DiagnosticLog.Warning(ex, "Non-fatal exception suppressed");
        }
    }
    /// <summary>
    /// Runs once per second from DurationTimer on a pool thread, so the counters carry like a clock:
    /// 60 seconds roll into a minute, 60 minutes into an hour, 24 hours into a day.
    /// </summary>
    private void UpdateConnectedTime()
    {
        try
        {
            // Example: at 00:59:59 the next tick makes seconds 60, which rolls to 0 and raises
            // minutes to 60. That rolls to 0 and raises hours to 1, giving 01:00:00. Each carry
            // also zeroes the units below it.
            TalveTro.App.Models.ConnectionStatus.ConnectedSeconds++;

            if (TalveTro.App.Models.ConnectionStatus.ConnectedSeconds >= 60)
            {
                TalveTro.App.Models.ConnectionStatus.ConnectedSeconds = 0;
                TalveTro.App.Models.ConnectionStatus.ConnectedMinutes++;
            }

            if (TalveTro.App.Models.ConnectionStatus.ConnectedMinutes >= 60)
            {
                TalveTro.App.Models.ConnectionStatus.ConnectedSeconds = 0;
                TalveTro.App.Models.ConnectionStatus.ConnectedMinutes = 0;
                TalveTro.App.Models.ConnectionStatus.ConnectedHours++;
            }

            if (TalveTro.App.Models.ConnectionStatus.ConnectedHours >= 24)
            {
                TalveTro.App.Models.ConnectionStatus.ConnectedSeconds = 0;
                TalveTro.App.Models.ConnectionStatus.ConnectedMinutes = 0;
                TalveTro.App.Models.ConnectionStatus.ConnectedHours = 0;
                TalveTro.App.Models.ConnectionStatus.ConnectedDays++;
            }

            // Under one day the text is two-digit hours, minutes and seconds, such as 01:02:03.
            // From one day on, it is the day count, the Days resource text, then the same clock,
            // such as 2, Days, 03:04:05.
            TalveTro.App.Models.ConnectionStatus.Duration = TalveTro.App.Models.ConnectionStatus.ConnectedDays >= 1 ? $"{TalveTro.App.Models.ConnectionStatus.ConnectedDays} {Resources.Days} {TalveTro.App.Models.ConnectionStatus.ConnectedHours.ToString("00")}:{TalveTro.App.Models.ConnectionStatus.ConnectedMinutes.ToString("00")}:{TalveTro.App.Models.ConnectionStatus.ConnectedSeconds.ToString("00")}" : TalveTro.App.Models.ConnectionStatus.ConnectedHours.ToString("00").Trim() + ":" + TalveTro.App.Models.ConnectionStatus.ConnectedMinutes.ToString("00").Trim() + ":" + TalveTro.App.Models.ConnectionStatus.ConnectedSeconds.ToString("00").Trim();
        }
        catch (Exception ex)
        {
            DiagnosticLog.Warning(ex, "Non-fatal exception suppressed");
        }

    }

    private void SurveyContentCheckingTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
    {
        // Each elapse stops the current timer, then creates and starts a new one with the same
        // interval and handler.
        SurveyContentCheckingTimer.Stop();
        SurveyContentCheckingTimer = new System.Timers.Timer(2.88e+7);

        SurveyContentCheckingTimer.Elapsed += new System.Timers.ElapsedEventHandler(SurveyContentCheckingTimer_Elapsed);
        SurveyContentCheckingTimer.AutoReset = true;
        SurveyContentCheckingTimer.Start();
    }
    protected override void OnViewLoaded(object view)
    {
        // The duration timer is created outside the try, so a failure in the settings logic below
        // does not stop it being created.
        initializeDurationtimer();
        try
        {
            // When the app did not start with a running tunnel, the saved preference servers are
            // emptied; settings are saved either way.
            if (_isLastConnectionWasConnected == false)
            {
                if (Common.UserSettings?.UserPreferenceServers?.Count > 0)
                {
                    Common.UserSettings.UserPreferenceServers = new List<ServerPreference>();
                }
            }

            Common.SaveSettings(true);
        }
        catch (Exception ex)
        {
            DiagnosticLog.Warning(ex, "Non-fatal exception suppressed");
        }

        base.OnViewLoaded(view);
    }


    private bool _IsUIReady;

    public bool IsUIReady
    {
        get => _IsUIReady;
        set
        {
            // Always notifies, even when the value is unchanged.
            _IsUIReady = value;
            this.NotifyOfPropertyChange("IsUIReady");
        }
    }

    public void ConnectRecent()
    {
        try
        {
            // The cached RecentlyConnected is used first, with the newest recent entry as
            // fallback; with neither, the button does nothing.
            var recentLocation = Models.ConnectionStatus.RecentlyConnected ?? GetMostRecentLocation();
            if (recentLocation == null)
            {
                return;
            }

            recentLocation.IsFromDashboardRecentBox = true;
            // For a city entry, the properties of the loaded city with the same name
            // (case-insensitive) are copied onto the recent entry, and that city is attached as
            // its City.
            if (recentLocation.IsCity)
            {
                var cityModel = Entity.Models.AtomModel.Cities?.FirstOrDefault(c => string.Equals(c.Name, recentLocation.Name, StringComparison.OrdinalIgnoreCase))!;
                if (cityModel != null)
                {
                    Extension.Extension.CopyProperties(cityModel, recentLocation);
                    recentLocation.City = cityModel;
                }
            }

            if (TalveTro.Entity.Models.AtomModel.IsEnableNetworkAnalysis)
            {
                TalveTro.App.Models.ConnectionStatus.ShowSpeedTestProgressRingBeforeConnection = false;
            }
            // The connect is delegated to the Locations view model and tagged ConnectedTo.Recent.
            _countriesConnectViewModel.ConnectLocationFromSidePanel(recentLocation, ConnectedTo.Recent, false);
        }
        catch (Exception ex)
        {
            DiagnosticLog.Warning(ex, "Non-fatal exception suppressed");
        }
    }


    public void ConnectRecommended()
    {
        // Acts only while disconnected; Connect then dials the fastest location.
        if (IsDisconnected)
        {
            Connect();
        }
    }

    /// <summary>
    /// Connects to the fastest location on launch; skips silently when offline or without an active account.
    /// </summary>
    public async void ConnectRecommendedForAutoConnect()
    {
        try
        {
            // Returns silently when a connection is up or starting, or when no network interface
            // is available. Unlike Connect, it shows no message box.
            if (!AtomModel.IsDisconnected || AtomModel.IsConnecting)
            {
                return;
            }

            if (!Utilities.IsNetworkInterfaceAvailable())
            {
                return;
            }

            // Refresh account state before gating so auto-connect does not rely on a stale reading.
            if (Common.IsUnpaidUser || string.IsNullOrWhiteSpace(AtomModel.Username))
            {
                await Common.RefreshAccountStateFromProfileAsync(_dialerToServerService, _atomService);
            }

            // Any account problem ends the attempt silently; Connect shows a dialog for the same
            // cases.
            if (!Common.HasSubscription
                || Common.IsExpiredUser
                || Common.IsDisabledUser
                || Common.IsInActiveUser
                || Common.IsUnpaidUser)
            {
                return;
            }

            // The Locations view model's fastest location is preferred over the shared model's
            // copy; with neither, nothing is dialed.
            var fastest = _countriesConnectViewModel?.FastestLocation ?? AtomModel.FastestLocation;
            if (fastest == null)
            {
                return;
            }

            // State switches to connecting before dialing. The connection is tagged as
            // Background-initiated, started from the main screen, and QuickConnect.
            AtomModel.StartConnecting = true;
            Models.ConnectionStatus.ClearStatus();
            _ = _events.PublishOnUIThreadAsync(new OnErrorMessage { IsError = false });
            _ = _events.PublishOnUIThreadAsync(new OnLoginAttemptMessage { ShowDashboard = true });

            Models.ConnectionStatus.CurrentStatus = Resources.ConnectionStatusConnecting;
            Models.ConnectionStatus.IsConnecting = true;
            Models.ConnectionStatus.Heading = string.Empty;
            AtomModel.IsConnecting = true;
            AtomModel.IsCancelled = false;
            AtomModel.connectionInitiatedBy = ConnectionInitiatedBy.Background;
            AtomModel.selectedInterfaceScreen = SelectedInterfaceScreen.MainScreen;
            AtomModel.ConnectedTo = ConnectedTo.QuickConnect;
            // Released without showDisconnected because a connect is now in progress.
            ReleaseAutoConnectDashboardHold();
            // The dashboard label and flag switch to the target country and city before dialing.
            var country = ResolveCountryFromFastestLocation();
            if (country != null)
            {
                ApplyDashboardConnectionTarget(country, fastest.City);
            }
            _countriesConnectViewModel?.RefreshGlobalLocationSelection();

            // The protocol is the literal "Automatic" when automatic selection is on; otherwise it
            // is the selected protocol's name.
            var protocol = Common.UserSettings.IsAutomaticProtocol ? "Automatic" : Common.UserSettings.SelectedProtocol.Name;
            // A named city is dialed by city, otherwise a non-blank country slug is dialed by
            // country. A fastest location with neither is not dialed.
            if (fastest.City != null && !string.IsNullOrWhiteSpace(fastest.City.Name))
            {
                AtomModel.connectingFrom = ConnectingFrom.City;
                SetCountryCityFlag(new StatusModel
                {
                    Country = fastest.CountrySlug,
                    City = fastest.City.Name,
                    CurrentStatus = Entity.Enums.CurrentStatus.Disconnected
                });
                await _atomService.ConnectCity(
                    fastest.City.Name,
                    protocol,
                    Common.UserSettings.IsConnectToFallback,
                    Common.UserSettings.IsLocalLanEnabled);
                return;
            }

            if (!string.IsNullOrWhiteSpace(fastest.CountrySlug))
            {
                AtomModel.connectingFrom = ConnectingFrom.Country;
                SetCountryCityFlag(new StatusModel
                {
                    Country = fastest.Name,
                    CurrentStatus = Entity.Enums.CurrentStatus.Disconnected
                });
                await _atomService.ConnectCountry(
                    fastest.CountrySlug,
                    protocol,
                    Common.UserSettings.IsConnectToFallback,
                    AtomModel.connectingFrom,
                    Common.UserSettings.IsLocalLanEnabled,
                    nasIdentifier: fastest.Country?.NasIdentifier,
                    gotThumbsUp: fastest.Country?.GotThumbsUp == true ? fastest.Country.GotThumbsUp : false,
                    gotThumbsDown: fastest.Country?.GotThumbsDown == true ? fastest.Country.GotThumbsDown : false);
            }
        }
        catch (Exception ex)
        {
            // On failure both connecting flags are cleared, so the dashboard leaves the connecting
            // state.
            DiagnosticLog.Warning(ex, "Non-fatal exception suppressed");
            Models.ConnectionStatus.IsConnecting = false;
            AtomModel.IsConnecting = false;
        }
    }

    public void InitializeDashboardLocations()
    {
        // Fire-and-forget wrapper; LoadDashboardLocationsAsync logs its own exceptions.
        _ = LoadDashboardLocationsAsync();
    }

    private async Task LoadDashboardLocationsAsync()
    {
        try
        {
            // While a connection is starting, locations are not rebuilt; only the loader is
            // dismissed, subject to the auto-connect hold.
            if (ConnectionStatus.IsConnecting || AtomModel.IsConnecting)
            {
                if (!ShouldHoldDashboardLoaderForAutoConnect())
                {
                    DashboardViewModel.ActiveInstance?.NotifyDashboardContentReady();
                }

                return;
            }

            // Populate recents from disk off the UI thread.
            if (AtomModel.LocationsRecent == null
                || !AtomModel.LocationsRecent.Any())
            {
                // With ConfigureAwait(false) the rest of the method may continue on a pool thread,
                // which is why the UI steps below go through Execute.OnUIThreadAsync.
                await Common.ReadRecentJson().ConfigureAwait(false);
            }

            // If locations are already loaded, the method prewarms, refreshes the popular list,
            // restores the selection, marks the dashboard initialised and returns. Otherwise the
            // loader is awaited, and the same UI steps run after the try.
            if (LocationDataLoader.IsLocationsReady)
            {
                CountriesConnectViewModel.ScheduleGlobalLocationsPrewarm();

                await Execute.OnUIThreadAsync(() =>
                {
                    RefreshPopularLocations();

                    // Restore persisted dashboard selection, or auto-set from recent location
                    ApplyDashboardLocationRestoreIfNeeded();
                    // Set only here and in the matching step below, after the popular list and
                    // selection exist. Later activations and the auto-connect readiness check
                    // depend on it.
                    _dashboardUiInitialized = true;

                    if (!ShouldHoldDashboardLoaderForAutoConnect())
                    {
                        DashboardViewModel.ActiveInstance?.NotifyDashboardContentReady();
                    }
                });
                return;
            }

            // If this throws, the error is logged and execution still continues to the refresh
            // below with whatever locations exist.
            await LocationDataLoader.EnsureLocationsLoadedAsync(_atomService).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            DiagnosticLog.Warning(ex, "Non-fatal exception suppressed");
        }

        // Connection state is checked again because a connect may have started while the locations
        // were loading.
        if (ConnectionStatus.IsConnecting || AtomModel.IsConnecting)
        {
            if (!ShouldHoldDashboardLoaderForAutoConnect())
            {
                DashboardViewModel.ActiveInstance?.NotifyDashboardContentReady();
            }

            return;
        }

        await Execute.OnUIThreadAsync(() =>
        {
            RefreshPopularLocations();
            ApplyDashboardLocationRestoreIfNeeded();
            _dashboardUiInitialized = true;

            if (!ShouldHoldDashboardLoaderForAutoConnect())
            {
                DashboardViewModel.ActiveInstance?.NotifyDashboardContentReady();
            }
        });

        // On this path the prewarm runs after the UI refresh; on the already-loaded path it runs
        // before.
        CountriesConnectViewModel.ScheduleGlobalLocationsPrewarm();
    }

    /// <summary>
    /// Applies persisted country slug, or derives from recent/fastest on first launch.
    /// </summary>
    private void ApplyDashboardLocationRestoreIfNeeded()
    {
        // When not disconnected, the selection is restored from the stored slug or label. When
        // disconnected, an existing selection is kept, or else a default is chosen with the
        // Locations UI synced.
        if (!IsDisconnected)
        {
            RestoreDashboardSelectionOrDefault();
            return;
        }

        if (HasDashboardSelection())
        {
            SyncPopularSelectionWithDashboardSelected();
            RefreshDashboardSelectedLocationLabel();
            return;
        }

        SetDashboardDefaultLocation(syncLocationsUi: true);
    }

    public bool HasRecentLocation()
    {
        return AtomModel.LocationsRecent != null && AtomModel.LocationsRecent.Any();
    }

    public LocationModel? GetMostRecentLocation()
    {
        if (AtomModel.LocationsRecent == null || !AtomModel.LocationsRecent.Any())
        {
            return null;
        }

        // The newest entry by DateCreated wins. Among equal dates the earlier list entry wins,
        // because OrderByDescending is a stable sort.
        return AtomModel.LocationsRecent
            .OrderByDescending(x => x.DateCreated)
            .FirstOrDefault();
    }

    /// <summary>
    /// Uses LocationsRecent.Json when available (first launch / persisted recents).
    /// Otherwise falls back to fastest location.
    /// </summary>
    public void SetDashboardSelectedFromRecent(bool syncLocationsUi = false)
    {
        // The most recent entry is applied through the helper with popular highlighting.
        // syncLocationsUi reaches the helper only in that case; the fastest fallback uses its
        // default of false.
        var mostRecent = GetMostRecentLocation();
        if (mostRecent != null)
        {
            DashboardLocationHelper.SetFromRecentLocation(mostRecent, updatePopularHighlight: true,
                syncLocationsUi: syncLocationsUi);
            return;
        }

        SetDashboardSelectedFromFastest();
    }

    public void SetDashboardDefaultLocation(bool syncLocationsUi = false)
    {
        // Recent wins over fastest. In the recent case RecentlyConnected is refreshed too, so
        // ConnectRecent dials the same entry the dashboard shows.
        if (HasRecentLocation())
        {
            SetDashboardSelectedFromRecent(syncLocationsUi);
            Models.ConnectionStatus.RecentlyConnected = GetMostRecentLocation();
        }
        else
        {
            SetDashboardSelectedFromFastest(syncLocationsUi);
        }

        // The snapshot is taken in both cases, so a following ScheduleDashboardSelectionRefresh
        // sees no change.
        CaptureDashboardSelectionSnapshot();
    }

    /// <summary>
    /// After disconnect, restores the last connected country/city from session fields.
    /// Returns false when no session location was stored (caller uses recent/fastest fallback).
    /// </summary>
    public bool TrySetDashboardFromLastConnectedSession(bool syncLocationsUi = false)
    {
        // A launch-last-used connection does not count as a session location; returning false
        // sends the caller to recent or fastest.
        if (AtomModel.connectingFrom == ConnectingFrom.LaunchLastUsedLocation)
        {
            return false;
        }

        // A city restore needs IsConnectedToCity, a stored city name and a loaded city with that
        // name (case-insensitive). If any is missing, the country resolved from the stored country
        // name is tried next.
        if (AtomModel.IsConnectedToCity && !string.IsNullOrWhiteSpace(AtomModel.LastConnectedCityName))
        {
            var cityModel = AtomModel.Cities?.FirstOrDefault(c =>
                string.Equals(c.Name, AtomModel.LastConnectedCityName, StringComparison.OrdinalIgnoreCase));
            if (cityModel != null)
            {
                DashboardLocationHelper.SetFromCity(cityModel, updatePopularHighlight: true,
                    syncLocationsUi: syncLocationsUi);
                return true;
            }
        }

        if (!string.IsNullOrWhiteSpace(AtomModel.LastConnectedCountryName))
        {
            var countryModel = DashboardLocationHelper.ResolveCountry(AtomModel.LastConnectedCountryName);
            if (countryModel != null)
            {
                DashboardLocationHelper.SetFromCountry(countryModel, null, updatePopularHighlight: true,
                    syncLocationsUi: syncLocationsUi);
                return true;
            }
        }

        return false;
    }

    public void SetDashboardAfterDisconnect(bool syncLocationsUi = false)
    {
        // Checkmarks are cleared and the popular highlight re-synced before the new selection is
        // chosen: session location first, else recent or fastest.
        DashboardLocationHelper.ClearDashboardSelectionCheckmarks();
        SyncPopularLocationHighlightFromGlobals();

        if (TrySetDashboardFromLastConnectedSession(syncLocationsUi))
        {
            return;
        }

        SetDashboardDefaultLocation(syncLocationsUi);
    }

    private void RestoreDashboardSelectionOrDefault()
    {
        // Disconnected follows the same rule as ApplyDashboardLocationRestoreIfNeeded. Otherwise
        // the stored slug is tried first, then the stored label, then the default.
        if (IsDisconnected)
        {
            if (HasDashboardSelection())
            {
                SyncPopularSelectionWithDashboardSelected();
                RefreshDashboardSelectedLocationLabel();
                return;
            }

            SetDashboardDefaultLocation(syncLocationsUi: true);
            return;
        }

        // Connected state — try restoring from persisted slug first
        if (!string.IsNullOrWhiteSpace(AtomModel.DashboardSelectedCountrySlug))
        {
            var countryModel = DashboardLocationHelper.GetCountryBySlug(AtomModel.DashboardSelectedCountrySlug);
            if (countryModel != null)
            {
                // A stored city name is passed along so the selection includes the city; otherwise
                // it is country only.
                if (!string.IsNullOrWhiteSpace(AtomModel.DashboardSelectedCityName))
                {
                    DashboardLocationHelper.SetFromCountry(countryModel, AtomModel.DashboardSelectedCityName,
                        syncLocationsUi: true);
                }
                else
                {
                    DashboardLocationHelper.SetFromCountry(countryModel, null, syncLocationsUi: true);
                }

                return;
            }
        }

        // Connected but no valid saved slug — fall back to the stored label
        if (!string.IsNullOrWhiteSpace(AtomModel.DashboardSelectedLocationLabel))
        {
            RefreshDashboardSelectedLocationLabel();
            SyncPopularSelectionWithDashboardSelected();
            return;
        }

        // Connected but nothing persisted — final fallback
        SetDashboardDefaultLocation(syncLocationsUi: true);
    }

    public void RefreshPopularLocations()
    {
        // With no countries loaded, the popular list becomes a new empty collection.
        if (AtomModel.Countries == null || !AtomModel.Countries.Any())
        {
            PopularLocations = new BindableCollection<CountryModel>();
            return;
        }

        // Takes the top three by Rank, then by Name, skipping null entries and blank slugs.
        // Example: ranks A=2, B=1, C=1, D=3 give B, C, A, with B before C by name. Fewer eligible
        // countries give a shorter list.
        var top3 = AtomModel.Countries
            .Where(c => c != null && !string.IsNullOrWhiteSpace(c.CountrySlug))
            .OrderBy(c => c.Rank)
            .ThenBy(c => c.Name)
            .Take(3)
            .ToList();

        PopularLocations = new BindableCollection<CountryModel>(top3);
        // The highlight is reapplied to the new items from the current dashboard country.
        UpdatePopularHighlightForCountry(_dashboardSelectedCountry);
    }

    public void SetDashboardSelectedFromFastest(bool syncLocationsUi = false)
    {
        // The fastest location is tried first. If it cannot be resolved, the first popular country
        // is used, preferring the loaded model for its slug. With neither, the selection is left
        // untouched.
        var country = ResolveCountryFromFastestLocation();
        if (country == null && PopularLocations != null && PopularLocations.Any())
        {
            var first = PopularLocations.First();
            country = DashboardLocationHelper.GetCountryBySlug(first.CountrySlug) ?? first;
        }

        if (country == null)
        {
            return;
        }

        // A known fastest city selects the country with that city; otherwise the selection is the
        // country alone.
        if (!string.IsNullOrWhiteSpace(country.FastestCityName))
        {
            DashboardLocationHelper.SetFromCountry(country, country.FastestCityName, syncLocationsUi: syncLocationsUi);
            return;
        }

        DashboardLocationHelper.SetFromCountry(country, syncLocationsUi: syncLocationsUi);
    }

    private CountryModel? ResolveCountryFromFastestLocation()
    {
        // A loaded country with the same slug (case-insensitive) is returned, and its
        // FastestCityName is updated only when the fastest location has a city. Otherwise a new
        // CountryModel is built from the fastest location's fields.
        var fastest = _countriesConnectViewModel.FastestLocation;
        if (fastest == null)
        {
            return null;
        }

        var country = AtomModel.Countries?.FirstOrDefault(c =>
            string.Equals(c.CountrySlug, fastest.CountrySlug, StringComparison.OrdinalIgnoreCase));

        if (country != null)
        {
            country.FastestCityName = fastest.City?.Name ?? country.FastestCityName;
            return country;
        }

        return new CountryModel
        {
            Name = fastest.Name,
            CountrySlug = fastest.CountrySlug,
            ISOCode = fastest.ISOCode,
            FastestCityName = fastest.City?.Name
        };
    }

    public void SelectPopularLocation(CountryModel country)
    {
        // Ignored for null or while connected; while connecting the pick is still applied.
        if (country == null || ConnectionStatus.IsConnected)
        {
            return;
        }

        var resolved = DashboardLocationHelper.GetCountryBySlug(country.CountrySlug) ?? country;
        // FastestCityName is cleared, so ApplyDashboardLocation records the country without a city
        // and uses the country's label.
        resolved.FastestCityName = null;
        DashboardLocationHelper.ArmDashboardSelectionCheckmarks();
        ApplyDashboardLocation(resolved);
        _countriesConnectViewModel?.RefreshGlobalLocationSelection();
    }

    private void ApplyPopularLocationSelection(CountryModel? selectedInPopular)
    {
        // A null argument yields an empty slug, which clears every item.
        var selectedSlug = selectedInPopular?.CountrySlug ?? string.Empty;
        // Returns early when the slug is unchanged and every non-null item already has the
        // matching IsSelected value. Example: slug "us" with items de, us, fr, and only us marked,
        // needs no change.
        if (string.Equals(selectedSlug, _selectedPopularCountrySlug, StringComparison.OrdinalIgnoreCase)
            && PopularLocations != null && PopularLocations.All(c => c == null
                || c.IsSelected == (!string.IsNullOrWhiteSpace(selectedSlug)
                    && string.Equals(c.CountrySlug, selectedSlug, StringComparison.OrdinalIgnoreCase))))
        {
            return;
        }

        SelectedPopularCountrySlug = selectedSlug;

        if (PopularLocations == null || PopularLocations.Count == 0)
        {
            return;
        }

        // Items are updated in place, and PopularLocations is announced once, only if at least one
        // flag changed.
        var dirty = false;
        foreach (var item in PopularLocations)
        {
            var shouldSelect = !string.IsNullOrWhiteSpace(selectedSlug)
                && string.Equals(item.CountrySlug, selectedSlug, StringComparison.OrdinalIgnoreCase);
            if (item.IsSelected != shouldSelect)
            {
                item.IsSelected = shouldSelect;
                dirty = true;
            }
        }

        if (dirty)
        {
            NotifyOfPropertyChange(() => PopularLocations);
        }
    }

    private void SyncPopularSelectionWithDashboardSelected()
    {
        SyncPopularLocationHighlightFromGlobals();
    }

    /// <summary>
    /// Connects to the dashboard-selected location, cancels a pending connection, or disconnects.
    /// </summary>
    public void DashboardSelectedLocationButton()
    {
        // One button with three meanings: while disconnected it connects the selected location,
        // while connecting it cancels, and otherwise it disconnects.
        if (IsDisconnected)
        {
            ConnectDashboardSelected();
        }
        else if (IsConnecting)
        {
            Cancel();
        }
        else
        {
            Disconnect();
        }
    }

    public void ConnectDashboardSelected()
    {
        // Runs only while disconnected or connecting.
        if (!IsDisconnected && !IsConnecting)
        {
            return;
        }

        // Resolve the city model from AtomModel.Cities using the slug
        if (!string.IsNullOrWhiteSpace(AtomModel.DashboardSelectedCityName)
            && !string.IsNullOrWhiteSpace(AtomModel.DashboardSelectedCountrySlug))
        {
            // A city connect needs both the stored city name and country slug, and a loaded city
            // matching both case-insensitively. Otherwise the selected country is dialed, and with
            // no country, the fastest location through Connect.
            var cityModel = AtomModel.Cities?.FirstOrDefault(c =>
                string.Equals(c.Name, AtomModel.DashboardSelectedCityName, StringComparison.OrdinalIgnoreCase)
                && string.Equals(c.CountrySlug, AtomModel.DashboardSelectedCountrySlug, StringComparison.OrdinalIgnoreCase));
            if (cityModel != null)
            {
                _countriesConnectViewModel.ConnectCity(cityModel);
                return;
            }
        }

        // Country-level connect
        if (DashboardSelectedCountry != null)
        {
            _countriesConnectViewModel.ConnectCountry(DashboardSelectedCountry);
            return;
        }

        // Nothing configured — fallback to auto-connect
        Connect();
    }

    public async void ShowAppSurvey()
    {
    }

    public void ConnectButton()
    {
        // Same three-way dispatch as DashboardSelectedLocationButton, except that the disconnected
        // case dials the fastest location through Connect.
        if (IsDisconnected)
        {
            Connect();
        }
        else if (IsConnecting)
        {
            Cancel();
        }
        else
        {
            Disconnect();
        }
    }


    public async void Connect(bool IsFromAutoConnectOnLaunch = false)
    {
        try
        {
            // With no network adapter, a modal warning appears, then the no-internet banner is
            // published from a background task; nothing is dialed.
            if (!Utilities.IsNetworkInterfaceAvailable())
            {
                MessageBoxExtended.Show(TalveTro.App.Properties.Resources.NoInternetConnection, TalveTro.App.Properties.Resources.Warning, MessageBoxButton.OK);
                _ = Task.Run(async () =>
                {
                    await _events.PublishOnUIThreadAsync(new OnErrorMessage
                    {
                        IsError = true,
                        Heading = Resources.Warning + " ",
                        Message = Resources.NoInternetConnection,
                        BackgroundColor = "#FFEDBF",
                        ShowCloseButton = true
                    });
                });
                return;
            }

            // Refresh account state before any connect pathway when it may be stale.
            if (Common.IsUnpaidUser || string.IsNullOrWhiteSpace(AtomModel.Username))
            {
                await Common.RefreshAccountStateFromProfileAsync(_dialerToServerService, _atomService);
            }

            // Dialing requires an active subscription and none of the expired, disabled, inactive
            // or unpaid states; otherwise the else branch shows the matching dialog.
            if (Common.HasSubscription
                && !Common.IsExpiredUser
                && !Common.IsDisabledUser
                && !Common.IsInActiveUser
                && !Common.IsUnpaidUser)
            {

                if (TalveTro.Entity.Models.AtomModel.IsEnableNetworkAnalysis)
                {
                    TalveTro.App.Models.ConnectionStatus.ShowSpeedTestProgressRingBeforeConnection = false;
                }
                // Overwritten by the out parameter of the interface-screen lookup in either
                // branch.
                ConnectedTo connectedTo = AtomModel.ConnectedTo;
                if (AtomModel.FastestLocation?.City != null)
                {
                    SelectedInterfaceScreen selectedInterfaceScreen = _countriesConnectViewModel.GetSelectedInterfaceScreenForCity(AtomModel.FastestLocation.City, AtomModel.ConnectedTo, out connectedTo);
                    // The ShouldStartCOC check matters only when not disconnected. If it returns
                    // false, the current connection is kept and nothing else happens.
                    if (!AtomModel.IsDisconnected
                        && !Common.ShouldStartCOC(AtomModel.FastestLocation.City.Name, ConnectingFrom.City, selectedInterfaceScreen, connectedTo))
                    {
                        return;
                    }
                    AtomModel.connectingFrom = ConnectingFrom.City;
                }
                else
                {
                    SelectedInterfaceScreen selectedInterfaceScreen = _countriesConnectViewModel.GetSelectedInterfaceScreenForCountry(AtomModel.FastestLocation?.Country!, AtomModel.ConnectedTo, out connectedTo);
                    if (!AtomModel.IsDisconnected
                        && !Common.ShouldStartCOC(AtomModel.FastestLocation.Name, ConnectingFrom.Country, selectedInterfaceScreen, connectedTo))
                    {
                        return;
                    }
                    AtomModel.connectingFrom = ConnectingFrom.Country;
                }

                // From here a connected tunnel is disconnected without awaiting, the status moves
                // to connecting and the dashboard shows the target.
                AtomModel.StartConnecting = true;
                Models.ConnectionStatus.ClearStatus();
                _ = _events.PublishOnUIThreadAsync(new OnErrorMessage { IsError = false });
                _ = _events.PublishOnUIThreadAsync(new OnLoginAttemptMessage { ShowDashboard = true });

                if (AtomModel.IsConnected)
                {
                    AtomModel.ConnectedTo = Entity.Enums.ConnectedTo.None;
                    _ = _atomService.Disconnect(false);
                }

                Models.ConnectionStatus.CurrentStatus = Resources.ConnectionStatusConnecting;
                Models.ConnectionStatus.IsConnecting = true;
                Models.ConnectionStatus.Heading = string.Empty;
                AtomModel.IsConnecting = true;
                AtomModel.IsCancelled = false;
                var autoCountry = ResolveCountryFromFastestLocation();
                if (autoCountry != null)
                {
                    ApplyDashboardConnectionTarget(autoCountry, _countriesConnectViewModel.FastestLocation?.City);
                }
                else
                {
                    SyncPopularLocationHighlightFromGlobals();
                }
                _countriesConnectViewModel?.RefreshGlobalLocationSelection();
                Models.ConnectionStatus.ConnectedTo = Entity.Enums.ConnectedTo.Server;
                // This replaces the City or Country value chosen above, so ConnectCountry below
                // receives QuickConnectFavCountry.
                AtomModel.connectingFrom = ConnectingFrom.QuickConnectFavCountry;
                AtomModel.selectedInterfaceScreen = SelectedInterfaceScreen.MainScreen;
                AtomModel.connectionInitiatedBy = ConnectionInitiatedBy.User;

                // A launch auto-connect is tagged Background instead of User.
                if (IsFromAutoConnectOnLaunch)
                {
                    AtomModel.connectionInitiatedBy = ConnectionInitiatedBy.Background;
                }

                // A fastest city gives a city dial, and a fastest location without a city gives a
                // country dial. With no fastest location, a plain QuickConnect call with protocol,
                // fallback and LAN settings is made, tagged ConnectedTo.Server and not awaited.
                if (_countriesConnectViewModel.FastestLocation?.City != null)
                {
                    AtomModel.ConnectedTo = Entity.Enums.ConnectedTo.QuickConnect;
                    SetCountryCityFlag(new StatusModel
                    {
                        Country = _countriesConnectViewModel.FastestLocation.CountrySlug,
                        City = _countriesConnectViewModel.FastestLocation.City.Name,
                        CurrentStatus = Entity.Enums.CurrentStatus.Disconnected
                    });
                    var protocol = string.Empty;
                    if (Common.UserSettings.IsAutomaticProtocol)
                    {
                        protocol = "Automatic";
                    }
                    else
                    {
                        protocol = Common.UserSettings.SelectedProtocol.Name;
                    }
                    await _atomService.ConnectCity(
                        _countriesConnectViewModel.FastestLocation.City.Name,
                        protocol,
                        Common.UserSettings.IsConnectToFallback,
                        Common.UserSettings.IsLocalLanEnabled);
                }
                else if (_countriesConnectViewModel.FastestLocation != null)
                {
                    AtomModel.ConnectedTo = Entity.Enums.ConnectedTo.QuickConnect;
                    SetCountryCityFlag(new StatusModel
                    {
                        Country = _countriesConnectViewModel.FastestLocation.Name,
                        CurrentStatus = Entity.Enums.CurrentStatus.Disconnected
                    });

                    var protocol = string.Empty;
                    if (Common.UserSettings.IsAutomaticProtocol)
                    {
                        protocol = "Automatic";
                    }
                    else
                    {
                        protocol = Common.UserSettings.SelectedProtocol.Name;
                    }
                    await _atomService.ConnectCountry(
                        _countriesConnectViewModel.FastestLocation.CountrySlug, protocol,
                        Common.UserSettings.IsConnectToFallback, AtomModel.connectingFrom,
                        Common.UserSettings.IsLocalLanEnabled,
                        gotThumbsUp: _countriesConnectViewModel.FastestLocation.Country?.GotThumbsUp == true,
                        gotThumbsDown: _countriesConnectViewModel.FastestLocation.Country?.GotThumbsDown == true,
                        nasIdentifier: _countriesConnectViewModel.FastestLocation.Country?.NasIdentifier);
                }
                else
                {
                    AtomModel.ConnectedTo = Entity.Enums.ConnectedTo.Server;
                    var protocol = string.Empty;
                    if (Common.UserSettings.IsAutomaticProtocol)
                    {
                        protocol = "Automatic";
                    }
                    else
                    {
                        protocol = Common.UserSettings.SelectedProtocol.Name;
                    }

                    _atomService.QuickConnect(protocol, Common.UserSettings.IsConnectToFallback, Common.UserSettings.IsLocalLanEnabled);
                }
            }
            else
            {
                // Ineligible accounts get a dialog, checked in this order: expired, unpaid, no
                // subscription, disabled, inactive. Only the expired path sets StartConnecting.
                if (Common.IsExpiredUser)
                {
                    AtomModel.StartConnecting = true;
                    await Application.Current.Dispatcher.InvokeAsync(async () =>
                    {
                        // The Secondary response of the expired-account dialog requests the
                        // switch-account flow.
                        if (ShowAccountExpiredMessage(Common.AccountExpiredMessage) == MessageBoxResponse.Secondary)
                        {
                            await _events.PublishOnUIThreadAsync(new OnShowSwitchAccountRequest());
                        }
                    });
                }
                else if (Common.IsUnpaidUser)
                {
                    if (MessageBoxExtended.Show(Resources.UnpaidAccountMessage, Resources.UnpaidAccountHeading,
                            MessageBoxButton.OKCancel, Resources.TalveTroAlert, false,
                            Resources.BuyNowButtonText, Resources.Cancel) == MessageBoxResult.OK)
                    {
                        BrowserHelper.OpenBrowser("", "https://portal.example/#account", isNativeWindow: true);
                    }
                }
                else if (!Common.HasSubscription)
                {
                    ShowAccountWithNoSubscriptionMessage(PurchasePopupVia.connect);
                }
                else if (Common.IsDisabledUser)
                {
                    await Application.Current.Dispatcher.InvokeAsync(async () =>
                    {
                        if (MessageBoxExtended.Show(Resources.AccountDisabledMessage,
                                Resources.AccountDisabled,
                                MessageBoxButton.YesNo, Resources.TalveTroAlert, false,
                                Resources.ChatNow, Resources.NotNow) == MessageBoxResult.OK)
                        {
                            BrowserHelper.OpenBrowser("", "https://support.example/Home/LiveChat?linkId=382", isNativeWindow: false);
                        }
                    });
                }
                else if (Common.IsInActiveUser)
                {
                    await Application.Current.Dispatcher.InvokeAsync(async () =>
                    {
                        if (MessageBoxExtended.Show(Resources.AccountInActiveMessage, Resources.AccountInActive,
                                MessageBoxButton.OK, Resources.TalveTroAlert, false, Resources.OK) ==
                            MessageBoxResult.OK)
                        {
                            BrowserHelper.OpenBrowser("", "https://support.example/Home/LiveChat?linkId=382", isNativeWindow: false);
                        }
                    });
                }
            }
        }
        catch (Exception ex)
        {
            // Any exception resets both status models to disconnected and clears ConnectedTo, so
            // the dashboard returns to its connect state.
            Models.ConnectionStatus.IsConnecting = false;
            Models.ConnectionStatus.IsConnected = false;
            AtomModel.IsConnected = false;
            AtomModel.IsConnecting = false;
            AtomModel.ShowCancelButton = false;
            Models.ConnectionStatus.CurrentStatus = Resources.ConnectionStatusDisconnected;
            AtomModel.ConnectedTo = Entity.Enums.ConnectedTo.None;
            Models.ConnectionStatus.ConnectedTo = Entity.Enums.ConnectedTo.None;
        }
    }


    public async void Disconnect()
    {
        try
        {
            // Flags are cleared before the service call so the UI switches at once; the disconnect
            // request itself is not awaited.
            AtomModel.StartConnecting = false;
            Models.ConnectionStatus.IsConnecting = false;
            Models.ConnectionStatus.IsConnected = false;

            // Clear any selection-highlight before the disconnect call fires so the
            // restore done after a successful disconnect is the final write.
            DashboardLocationHelper.ClearDashboardSelectionCheckmarks();
            SyncPopularLocationHighlightFromGlobals();
            _countriesConnectViewModel?.RefreshGlobalLocationSelection();

            Models.ConnectionStatus.CurrentStatus = Resources.ConnectionStatusDisconnecting;
            Models.ConnectionStatus.ClearStatus();
            // The previous ConnectedTo is kept in LastConnectedTo before being cleared.
            AtomModel.LastConnectedTo = AtomModel.ConnectedTo;
            AtomModel.ConnectedTo = Entity.Enums.ConnectedTo.None;
            Models.ConnectionStatus.ConnectedTo = Entity.Enums.ConnectedTo.None;
            _ = _atomService.Disconnect();
            // The feedback flyout is opened right after the disconnect request.
            Models.ConnectionStatus.FeedbackFlyoutIsOpen = true;
            ShowAppSurvey();
            // A pending file update runs after the disconnect request, and UpdateType is then
            // reset to None.
            if (AtomModel.UpdateType == UpdateType.IsFile)
            {
                if (AtomModel.UpdateType == UpdateType.IsFile)
                {
                    await _updateViewModel.AutoUpdate(false);
                }
                else
                {
                    await _updateViewModel.AutoUpdate(true);
                }
                AtomModel.UpdateType = UpdateType.None;
            }
        }
        catch (Exception ex)
        {
            // On failure only the status text is reset; the lines after the catch still run.
            Models.ConnectionStatus.CurrentStatus = Resources.ConnectionStatusDisconnected;
        }
        // These always run after the try: the connection flags are cleared, then the checkmarks
        // and popular highlight are re-synced for the final state.
        AtomModel.IsConnected = false;
        AtomModel.IsConnecting = false;

        DashboardLocationHelper.ClearDashboardSelectionCheckmarks();
        SyncPopularLocationHighlightFromGlobals();
        _countriesConnectViewModel?.RefreshGlobalLocationSelection();
    }

    public async void Cancel()
    {
        try
        {
            // The banner is cleared from a background task unless ShowAppSurvey is set.
            if (!AtomModel.ShowAppSurvey)
            {
                _ = Task.Run(async () =>
                {
                    await _events.PublishOnUIThreadAsync(new OnErrorMessage
                    {
                        IsError = false
                    });
                });
            }

            // The duration display is cleared and the timer stopped first; this assumes
            // DurationTimer already exists.
            Models.ConnectionStatus.Duration = string.Empty;
            Models.ConnectionStatus.DurationTimer.Stop();
            AtomModel.StartConnecting = false;
            // IsCancelled prevents a second cancel of the same attempt; Connect and the
            // auto-connect path set it back to false.
            if (AtomModel.IsCancelled == false)
            {
                // With IsIksEnable and IsIksEnableAtAtom both set, the user confirms first. The No
                // and OK results end the method; any other result disables IKS through the service
                // and continues.
                if (AtomModel.IsIksEnable && AtomModel.IsIksEnableAtAtom)
                {
                    var iksCancelResult = MessageBoxExtended.Show(Resources.IksCancelWarning, Resources.Warning, MessageBoxButton.YesNo, Resources.Warning, false, Resources.Yes, Resources.No);
                    if (iksCancelResult == MessageBoxResult.No || iksCancelResult == MessageBoxResult.OK)
                    {
                        return;
                    }

                    _atomService.DisableIKS();
                }

                Models.ConnectionStatus.IsConnecting = false;
                Models.ConnectionStatus.IsConnected = false;
                Models.ConnectionStatus.CurrentStatus = Resources.ConnectionStatusCancelling;
                Models.ConnectionStatus.ClearStatus();
                AtomModel.LastConnectedTo = AtomModel.ConnectedTo;
                AtomModel.ConnectedTo = Entity.Enums.ConnectedTo.None;
                Models.ConnectionStatus.ConnectedTo = Entity.Enums.ConnectedTo.None;
                AtomModel.IsCancelled = true;
                // The in-memory preference servers are emptied, so OnChangeServerClick reloads
                // them from settings.
                AtomModel.UserPreferenceServers = new List<ServerPreference>();
                _atomService.Cancel();

                // If the connection still came up after cancelling, disconnect it completely.
                await Task.Delay(2000);
                if (AtomModel.IsConnected || AtomModel.IsConnecting)
                {
                    _atomService.Disconnect();
                }
                ShowAppSurvey();

                // The fastest location is processed again after the cancel has settled.
                _countriesConnectViewModel.ProcessFastestLocation();

                if (AtomModel.IsEnableNetworkAnalysis)
                {
                    TalveTro.App.Models.ConnectionStatus.ShowSpeedTestProgressRingBeforeConnection = false;
                }
            }
        }
        catch (Exception ex)
        {
            DiagnosticLog.Warning(ex, "Non-fatal exception suppressed");
        }
        // Run after normal completion or a caught exception; the early return from the
        // confirmation dialog leaves the method before reaching them.
        AtomModel.IsConnected = false;
        AtomModel.IsConnecting = false;
    }

    /// <summary>
    /// True only for a Dislike rating while IsSessionRate is false.
    /// </summary>
    public bool IsSessionRatedBadSeleted { get => !IsSessionRate && SessionRatedType == RatedType.Dislike; }
    RatedType SessionRatedType { get; set; }

    public void SessionThumbUp()
    {
        // Stores the Like rating globally and marks the session as rated. IsSessionRatedBadSeleted
        // is announced again and now reads false.
        SessionRatedType = RatedType.Like;
        Common.LocationRatedType = SessionRatedType;

        TalveTro.App.Models.ConnectionStatus.IsSessionRate = true;
        NotifyOfPropertyChange(() => IsSessionRatedBadSeleted);
        initializeThankyouTexttimer();
    }

    /// <summary>
    /// Navigates to the locations page.
    /// </summary>
    public void OnRecommendedLocationClick()
    {
        _events?.PublishOnUIThread(new NavigateToRequest
        {
            ViewModelType = typeof(CountriesConnectViewModel)
        });
    }

    /// <summary>
    /// Reconnects to the last stored preference server. It does nothing unless saved preference
    /// servers exist, and the global list is used only when the in-memory list is null or empty.
    /// </summary>
    public void OnChangeServerClick()
    {
        if (Common.UserSettings.UserPreferenceServers?.Count > 0)
        {
            // The status moves to connecting before the dial, as on the other connect paths.
            TalveTro.App.Models.ConnectionStatus.IsConnected = false;
            TalveTro.App.Models.ConnectionStatus.IsConnecting = true;
            TalveTro.App.Models.ConnectionStatus.Heading = string.Empty;
            AtomModel.IsConnected = false;
            AtomModel.IsConnecting = true;
            AtomModel.IsCancelled = false;
            Models.ConnectionStatus.CurrentStatus = Resources.ConnectionStatusConnecting;
            Models.ConnectionStatus.ClearStatus();
            if (AtomModel.UserPreferenceServers == null || AtomModel.UserPreferenceServers.Count == 0)
            {
                AtomModel.UserPreferenceServers = Common.UserSettings.UserPreferenceServers;
                // When the list comes from settings, connectingFrom is taken from its first entry,
                // while the server dialed is the last entry.
                AtomModel.connectingFrom = Common.UserSettings.UserPreferenceServers.FirstOrDefault().ConnectingFrom;
            }

            var location = AtomModel.UserPreferenceServers.LastOrDefault()!;

            // Country and QuickConnectFavCountry dial by country and City dials by city; any other
            // connectingFrom value dials nothing.
            if (AtomModel.connectingFrom == ConnectingFrom.Country || AtomModel.connectingFrom == ConnectingFrom.QuickConnectFavCountry)
            {
                // The last connection's filter flags are reused for this dial, and the service
                // calls are not awaited.
                _atomService.ConnectCountry(location?.LocationSlug,
                        location?.SelectedProtocol, Common.UserSettings.IsConnectToFallback, AtomModel.connectingFrom, Common.UserSettings.IsLocalLanEnabled, "",
                        false, false, true, AtomModel.LastConnectionLocationFilters.IsObfFilter, null, AtomModel.LastConnectionLocationFilters.IsQRFilter, AtomModel.LastConnectionLocationFilters.IsP2PFilter, null);
            }
            else if (AtomModel.connectingFrom == ConnectingFrom.City)
            {
                _atomService.ConnectCity(location?.LocationSlug,
                      location?.SelectedProtocol, Common.UserSettings.IsConnectToFallback, Common.UserSettings.IsLocalLanEnabled, "", false, false, true, AtomModel.LastConnectionLocationFilters.IsObfFilter, null, AtomModel.LastConnectionLocationFilters.IsQRFilter, AtomModel.LastConnectionLocationFilters.IsP2PFilter, null);
            }
        }
    }

    public void AddPendingFavoriteCountry()
    {
        // Disconnected: toggles the favorite mark of the fastest location. Otherwise: flips
        // IsFavorite and applies it to the connected country or city.
        if (IsDisconnected)
        {
            _countriesConnectViewModel.MarkRemoveFastestFavorites(_countriesConnectViewModel.FastestLocation);
        }
        else
        {
            if (TalveTro.App.Models.ConnectionStatus.IsFavorite == true) TalveTro.App.Models.ConnectionStatus.IsFavorite = false;
            else TalveTro.App.Models.ConnectionStatus.IsFavorite = true;
            string LocationName = "";
            // The name comes from AfterConnectionLocation when set, else from
            // BeforeConnectionLocation; other connectingFrom values leave it empty.
            if (AtomModel.connectingFrom == ConnectingFrom.Country || AtomModel.connectingFrom == ConnectingFrom.QuickConnectFavCountry || AtomModel.connectingFrom == ConnectingFrom.City)
            {
                if (!string.IsNullOrEmpty(AtomModel.AfterConnectionLocation))
                {
                    LocationName = AtomModel.AfterConnectionLocation;
                }
                else
                {
                    LocationName = AtomModel.BeforeConnectionLocation;
                }
            }

            if (AtomModel.connectingFrom == ConnectingFrom.City)
            {
                // Looked up by exact, case-sensitive name.
                var city = AtomModel.Cities.Where(x => x.Name == LocationName).FirstOrDefault()!;
                _countriesConnectViewModel.MarkRemoveDashboardCityFavorites(city);
            }
            else
            {
                var country = AtomModel.Countries.Where(x => x.Name == LocationName).FirstOrDefault()!;
                _countriesConnectViewModel.MarkRemoveDashboardFavorites(country);
            }
        }
    }

    private bool isOpen;
    public bool IsOpen
    {
        get { return isOpen; }
        set
        {
            // An unchanged value raises no notification.
            if (value.Equals(isOpen)) return;
            isOpen = value;
            NotifyOfPropertyChange(() => IsOpen);
        }
    }

    public IDashboardNotificationsService DashboardNotifications { get; }

    public void ShowConnectionDetails()
    {
        // Toggles the connection-details flyout between open and closed.
        TalveTro.App.Models.ConnectionStatus.FlyoutIsOpen = !TalveTro.App.Models.ConnectionStatus.FlyoutIsOpen;
    }
}
