/*
 * Turns connection events from _atomService into ConnectionStatus values, tray menu and icon
 * changes, notifications, and dashboard and recent-list refreshes. The constructor subscribes
 * StatusHandling, AddRecent and ShowPacketTransmission to the service events, but only while
 * AtomModel.IsEventsRegister is false, and then sets that flag. StatusHandling first handles a UTB
 * report or a pause and returns, then does either an IP-only location update or the full
 * disconnected, connected or connecting update, and ends with the dedicated-IP session check. The
 * tray handlers are swapped on Common.connectEventHandler so the attached handler matches the
 * state: connect while disconnected, disconnect while connected. Most state lives in AtomModel and
 * Common, which other code reads and writes as well.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using TalveTro.App.Helper;
using TalveTro.App.Models;
using TalveTro.App.Properties;
using TalveTro.App.UserControls;
using TalveTro.Common.Logging;
using Caliburn.Micro;
using TalveTro.Entity.Enums;
using TalveTro.Entity.Models;
using TalveTro.Entity.Models.DTO;
using TalveTro.Service.Contracts;
using TalveTro.Service.Helper;
using TalveTro.Service.Services;

namespace TalveTro.App.ViewModels
{
    /// <summary>
    /// Derives from ConnectionStatus and writes all displayed state through ConnectionStatus
    /// members. The only fields it keeps are the injected collaborators below.
    /// </summary>
    public class ConnectionStatusViewModel : ConnectionStatus
    {
        /// <summary>
        /// Collaborators are set once in the constructor. _atomService raises the status,
        /// disconnect and packet events handled here, and it also performs connect, disconnect, UTB
        /// reconnect and IKS actions.
        /// </summary>
        IAtomService _atomService;
        IEventAggregator _events;
        IDialerToServerService _dialerToServerService;
        UpdateViewModel _updateViewModel;
        CountriesConnectViewModel _countriesConnectViewModel;
        Core.Interfaces.ILogger _logger;

        /// <summary>
        /// Only the first instance built while the flag is false gets its handlers subscribed.
        /// Later instances store their dependencies but receive no service events, and the handlers
        /// that are subscribed keep running against the fields of that first instance.
        /// </summary>
        public ConnectionStatusViewModel(IDialerToServerService dialerToServerService, IAtomService atomService, IEventAggregator events, UpdateViewModel updateViewModel, CountriesConnectViewModel countriesConnectViewModel, Core.Interfaces.ILogger logger)
        {
            _atomService = atomService;
            _events = events;
            _updateViewModel = updateViewModel;
            _dialerToServerService = dialerToServerService;
            _countriesConnectViewModel = countriesConnectViewModel;
            _logger = logger;

            // A failure while subscribing is logged and swallowed, so construction itself never
            // fails. If an exception occurs before the flag is set, IsEventsRegister stays false
            // and a later instance attempts the subscription again.
            try
            {
                // Register the long-lived service callbacks exactly once so re-created ViewModels do not
                // attach duplicate handlers.
                if (!AtomModel.IsEventsRegister)
                {
                    _atomService.StatusChanged += StatusHandling;
                    _atomService.DisconnectedOccured += AddRecent;
                    _atomService.PacketTransmitOccured += ShowPacketTransmission;
                    // The handlers are attached before RegisterEvents is called, so an event
                    // raised once registration completes already has a listener.
                    _atomService.RegisterEvents();
                    // The tray menu starts with the connect handler. StatusHandling swaps it for
                    // the disconnect handler on Connected and back again on Disconnected.
                    Common.connectEventHandler += OnTrayContextMenuConnect_Click;
                    AtomModel.IsEventsRegister = true;
                }
            }
            catch (Exception ex) { DiagnosticLog.Warning(ex, "Non-fatal exception suppressed", ".ctor", @"C:\Repository\git-zallanix\zallanix-windows\zallanix-windows\src\TalveTro.App\ViewModels\ConnectionStatusViewModel.cs"); }


        }

        /// <summary>
        /// Copies traffic counters from a packet event into ConnectionStatus on the UI thread. A
        /// count of zero or less leaves the previous value and unit in place, so a report that
        /// carries only one direction does not blank the other. A null model is ignored.
        /// </summary>
        public void ShowPacketTransmission(StatusModel model)
        {
            try
            {
                if (model == null)
                {
                    return;
                }

                // Without a current application dispatcher, for example while the application is
                // shutting down, the update is dropped instead of failing.
                var dispatcher = Application.Current?.Dispatcher;
                if (dispatcher == null)
                {
                    return;
                }

                // A local function, so the same update can run either inline or marshalled to the
                // dispatcher. Null unit strings become empty strings so the display never receives
                // null.
                void Apply()
                {
                    if (model.BytesRecieved > 0)
                    {
                        ConnectionStatus.BytesReceived = model.BytesRecieved;
                        ConnectionStatus.MeasureUnitRcv = model.MeasureUnitRcv ?? string.Empty;
                    }

                    if (model.BytesSent > 0)
                    {
                        ConnectionStatus.BytesSent = model.BytesSent;
                        ConnectionStatus.MeasureUnitSent = model.MeasureUnitSent ?? string.Empty;
                    }
                }

                // On the UI thread the values are applied synchronously. From any other thread,
                // BeginInvoke queues them without blocking the caller, so they appear a little
                // later.
                if (dispatcher.CheckAccess())
                {
                    Apply();
                }
                else
                {
                    dispatcher.BeginInvoke((System.Action)Apply);
                }
            }
            catch (Exception ex) { DiagnosticLog.Warning(ex, "Non-fatal exception suppressed", "ShowPacketTransmission", @"C:\Repository\git-zallanix\zallanix-windows\zallanix-windows\src\TalveTro.App\ViewModels\ConnectionStatusViewModel.cs"); }
        }
        /// <summary>
        /// Handles the service's disconnect event. It records the location just left in the recent
        /// list with any rating given during the session, saves the list, refreshes the dashboard
        /// and the recent tab, and then clears the saved server preferences. The two try blocks are
        /// independent, so a failure in the recent-list work still lets the preference reset run.
        /// </summary>
        public  void AddRecent(AfterConnectionModel model)
        {
            try
            {
                // Skip Dedicated connections entirely – they must never appear in Recent locations
                if (model != null && AtomModel.LocationsRecent != null && model.ConnectionType != ConnectingFrom.Dedicated)
                {
                    // Common.LocationRatedType carries the rating the user gave during the session
                    // and overrides the flags the model arrived with. NotRated leaves the model's
                    // own flags untouched.
                    if (Common.LocationRatedType == RatedType.ThumbsUp)
                    {
                        model.GotThumbsUp = true;
                        model.GotThumbsDown = false;
                    }
                    else if (Common.LocationRatedType == RatedType.ThumbsDown)
                    {
                        model.GotThumbsUp = false;
                        model.GotThumbsDown = true;
                    }

                    // Country connections are added by country name. City connections use the City
                    // object when present and otherwise fall back to a StatusModel built from the
                    // reported city and country names.
                    if (model.ConnectionType == ConnectingFrom.Country)
                    {
                        Common.AddRecentCountryToList(model.CountryName,model.NasIdentifier,model.GotThumbsUp,model.GotThumbsDown);
                    }
                    else if (model.ConnectionType == ConnectingFrom.City && model.City != null)
                    {
                        Common.AddRecentCityToList(model.City,model.NasIdentifier, model.GotThumbsUp, model.GotThumbsDown);
                    }
                    else if (model.ConnectionType == ConnectingFrom.City)
                    {
                        // City is null – add a recent entry from the reported city and country names.
                        Common.AddRecentForConnectedLocation(new StatusModel { City = model.CityName, Country = model.CountryName });
                    }

                    // The rating is reset once it has been applied, so it is not carried over to
                    // the next disconnect.
                    Common.LocationRatedType = RatedType.NotRated;
                    Common.SaveRecentLocation();

                    // The entry with the newest DateCreated becomes the recently connected item.
                    // An empty list gives null.
                    ConnectionStatus.RecentlyConnected = AtomModel.LocationsRecent?
                        .OrderByDescending(x => x.DateCreated).FirstOrDefault();

                    DashboardLocationHelper.RefreshDashboardDefaultIfDisconnected();

                    // The recent tab is refreshed only after the list has been saved and
                    // RecentlyConnected updated, so it shows the new entry.
                    _countriesConnectViewModel.RefreshRecentTab();
                }

                // Mark pending removal of favorite locations after connecting
                _countriesConnectViewModel.MarkRemoveFavoritesFromPendingList();
            }
            catch (Exception ex) { DiagnosticLog.Warning(ex, "Non-fatal exception suppressed", "AddRecent", @"C:\Repository\git-zallanix\zallanix-windows\zallanix-windows\src\TalveTro.App\ViewModels\ConnectionStatusViewModel.cs"); }

            try
            {
                // Reset user prefered servers on disconnetion
                Common.UserSettings.UserPreferenceServers = new List<ServerPreference>();
                // A fresh empty list replaces the preferences and is saved, so no server
                // preference from this session remains. The Connected branch of StatusHandling
                // writes them back from AtomModel.UserPreferenceServers.
                Common.SaveSettings(true);
            }
            catch (Exception ex) { DiagnosticLog.Warning(ex, "Non-fatal exception suppressed", "AddRecent", @"C:\Repository\git-zallanix\zallanix-windows\zallanix-windows\src\TalveTro.App\ViewModels\ConnectionStatusViewModel.cs"); }
        }
        /// <summary>
        /// Handles every status report. It is async void, so its caller cannot await it, and the
        /// outer catch logs any exception instead of letting it escape. The order of branches
        /// matters: UTB and pause return early, an IP update only refreshes the location, and only
        /// the remaining path changes connect state. The dedicated-IP check at the end runs after
        /// both the IP-update path and the state path.
        /// </summary>
        public async void StatusHandling(StatusModel currentStatus)
        {
            try
            {
                // A UTB report shows a two-button dialog. Yes or OK calls ReconnectAfterUTB and
                // any other answer does nothing. Either way the method returns before any other
                // status value is touched.
                if (currentStatus.IsUTBOccured)
                {
                    var result = MessageBoxExtended.Show(
                        Resources.UTBDialogDescription,
                        Resources.UTBDialogTitle,
                        MessageBoxButton.YesNo,
                        Properties.Resources.TalveTroAlert,
                        false,
                        Resources.UTBDialogReconnectButton,
                        Resources.UTBDialogWaitButton);

                    if (result == MessageBoxResult.OK || result == MessageBoxResult.Yes)
                    {
                        _atomService.ReconnectAfterUTB();
                    }

                    return;
                }
                else if (currentStatus.IsPaused)
                {
                    // Pausing keeps the location and connection flags as they are but zeroes both
                    // traffic counters.
                    ConnectionStatus.IsPaused = currentStatus.IsPaused;
                    ConnectionStatus.BytesReceived = 0;
                    ConnectionStatus.BytesSent = 0;

                    return;
                }

                // IsDedicated is recomputed from AtomModel.connectingFrom on every report that
                // gets past the two early returns.
                ConnectionStatus.IsDedicated = (AtomModel.connectingFrom == ConnectingFrom.Dedicated);

                if (!String.IsNullOrEmpty(currentStatus.ServeIP))
                {
                    // Every reported server IP is stored. PromptKillDedicatedIpSessionAsync later
                    // sends this value to end a dedicated session.
                    Common.ServerIp = currentStatus.ServeIP;
                    if (AtomModel.ConnectedTo != ConnectedTo.Dedicated)
                    {
                        if (!string.IsNullOrEmpty(currentStatus.Ip))
                        {
                            ConnectionStatus.Ip = currentStatus.Ip;
                        }
                    }
                }

                // The client IP is shown for any non-dedicated target even when no server IP came
                // with the report. For a dedicated target the displayed IP is left unchanged.
                if (!String.IsNullOrEmpty(currentStatus.Ip) && AtomModel.ConnectedTo != ConnectedTo.Dedicated)
                    ConnectionStatus.Ip = currentStatus.Ip;


                // Slim "IP change" update (country/city/flag) – kept separate from the full connect/disconnect
                // path so it is cheap and avoids re-evaluating connection state when only geo changed.
                if (currentStatus.IsIpUpdate)
                {
                    // Sync dashboard/tab state from whatever location Atom just reported (country and/or city).
                    // We always have a country string; attach a city model when Atom provided one.
                    var atomLoc = new LocationModel { Name = currentStatus.Country };
                    // ResolveCountry can return null for a name it does not know, and then
                    // CountrySlug stays null.
                    atomLoc.CountrySlug = DashboardLocationHelper.ResolveCountry(currentStatus.Country)?.CountrySlug;
                    // A blank or whitespace-only city name becomes no city, so a country-only
                    // report syncs as a country.
                    atomLoc.City = string.IsNullOrWhiteSpace(currentStatus.City) ? null : new CityModel { Name = currentStatus.City };

                    // The dashboard is synced from the report before the flag and favorite icon
                    // are set from that same report.
                    DashboardLocationHelper.SyncFromAtomLocation(atomLoc);
                    SetCountryCityFlag(currentStatus);
                    SetFavoriteIcon(currentStatus);
                }
                else
                {
                    // The status text is set before the branch on state, so even an intermediate
                    // status shows the reported string.
                    ConnectionStatus.CurrentStatus = currentStatus.StatusString;
                    // Updated for Dedicated IP
                    if (AtomModel.connectingFrom == ConnectingFrom.Dedicated)
                        SetCountryCityFlag(new StatusModel { Country = AtomModel.Profile.body.DedicatedIpDetail.ip, City = AtomModel.Profile.body.DedicatedIpDetail.ip, Flag = Common.DedicatedFlag, CurrentStatus = TalveTro.Entity.Enums.CurrentStatus.Connected });

                    // Clears the connection flags, counters and duration, stops the ticker, and
                    // flips the tray to its connect state. Both handlers are removed before the
                    // connect handler is added back. Removing a delegate that is not attached does
                    // nothing, so exactly one connect handler stays attached whatever was attached
                    // before.
                    if (currentStatus.CurrentStatus == TalveTro.Entity.Enums.CurrentStatus.Disconnected)
                    {
                        ConnectionStatus.IsConnecting = false;
                        ConnectionStatus.IsConnected = false;
                        ConnectionStatus.IsSessionRate = false;
                        ConnectionStatus.Duration = String.Empty;
                        ConnectionStatus.BytesReceived = 0;

                        ConnectionStatus.BytesSent = 0;
                        // The last-seen byte totals in AtomModel are zeroed as well, so they match
                        // the zeroed display values.
                        AtomModel.LastByteRecieved = 0;
                        AtomModel.LastByteSent = 0;
                        if (ConnectionStatus.DurationTimer != null)
                            ConnectionStatus.DurationTimer.Stop();
                        Common.connectEventHandler -= OnTrayContextMenuDisconnect_Click;
                        Common.connectEventHandler -= OnTrayContextMenuConnect_Click;
                        Common.connectEventHandler += OnTrayContextMenuConnect_Click;
                        Common.RemoveMenuItem(Properties.Resources.ContextMenuItemDisconnect);
                        Common.AddConnectMenuItem(Properties.Resources.ContextMenuItemConnect);
                        Common.TrayNameIcon("/TalveTro.Common;component/assets/app_icon_disconnected.ico", App.AppName);


                        // No notification is shown when alerts are off, for a disconnect reached
                        // during reconnect-on-launch, or while AtomModel.IsDisconnecting is set.
                        if (Common.UserSettings.ShowAlerts && !currentStatus.IsFromReconnectOnLaunch && !AtomModel.IsDisconnecting)
                        {
                            Common.Notification(App.AppName, Resources.NotificationVPNDisconnected);
                        }

                        // When the user has logged out, the logout message is published on the UI
                        // thread with ClearTrayIcon set.
                        if (Common.IsUserLoggedOut)
                            await Caliburn.Micro.EventAggregatorExtensions.PublishOnUIThreadAsync(_events, new OnLogoutAttemptMessage { ClearTrayIcon = true });

                        // The error banner and the fastest-location refresh happen only with IKS
                        // off. With IKS on, the resume-or-reconnect prompt further down takes
                        // their place.
                        if (currentStatus.ErrorOccured && !currentStatus.IsIksEnable)
                        {
                            // Convert.ToInt32 turns a null ErrorCode into 0 before the general
                            // error is looked up.
                            var errorMessage = Common.GetGeneralError(Convert.ToInt32(currentStatus?.ErrorCode));

                            // A message that ends with a colon expects a suffix, so the raw code
                            // is appended. For example "Connection failed:" with code 5 becomes
                            // "Connection failed: 5".
                            if (errorMessage.Message.Trim().EndsWith(":"))
                            {
                                errorMessage.Message = errorMessage.Message.Trim() + " " + currentStatus?.ErrorCode;
                            }

                            // An open-browser action without a URL would have nowhere to go, so it
                            // becomes Close. The button text is that action's name with its first
                            // character upper-cased.
                            if (errorMessage.Action.ToString() == TalveTro.Entity.Enums.Action.OpenWebBrowser.ToString() && string.IsNullOrEmpty(errorMessage.Url))
                            {
                                errorMessage.Action = TalveTro.Entity.Enums.Action.Close.ToString();
                                errorMessage.Cta = TalveTro.Entity.Enums.Action.Close.ToString().First().ToString().ToUpper() + TalveTro.Entity.Enums.Action.Close.ToString().Substring(1);
                            }

                            // The error is kept in Common.UtcError as well as published, marked as
                            // not retryable and with a close button.
                            Common.UtcError = new OnErrorMessage { IsError = true, Heading = errorMessage.Title, Message = errorMessage.Message, ActionButtonText = errorMessage.Cta, ActionButtonUrl = errorMessage.Url, ShowCloseButton = true, BackgroundColor = "#FFD5D5", Action = errorMessage.Action, RetryAble = false, Code = errorMessage.Code };
                            await Caliburn.Micro.EventAggregatorExtensions.PublishOnUIThreadAsync(_events, Common.UtcError);

                            // The returned task is not awaited, so the disconnect handling goes on
                            // while the fastest location is fetched again in the background.
                            RefreshFastestLocationAfterDisconnectAsync();
                        }
                        else
                        {
                            ShowSurveyMessage();
                        }

                        // The current-location heading is cleared on every disconnect.
                        ConnectionStatus.Heading = string.Empty;

                        if (currentStatus.IsIksEnable)
                        {

                            // The prompt runs through the dispatcher so the modal dialog is
                            // created on the UI thread, and this handler waits on that dispatcher
                            // call before resetting the dashboard.
                            await Application.Current.Dispatcher.InvokeAsync(async () =>
                            {
                                await ShowResumeOrReconnectPromptAsync();
                            });
                        }
                        
                        // The dashboard and the connected checkmark are reset last, so they
                        // reflect the disconnected state after any prompt.
                        DashboardLocationHelper.ResetDashboardToRecentIfDisconnected();
                        _countriesConnectViewModel.NotifyConnectedLocationCheckmark();
                    }
                    else if (currentStatus.CurrentStatus == TalveTro.Entity.Enums.CurrentStatus.Connected)
                    {
                        // The location and favorite icon are refreshed from the connected report
                        // before any connection flags change.
                        SetCountryCityFlag(currentStatus);
                        SetFavoriteIcon(currentStatus);

                        // The session count grows by one for each Connected report,
                        // reconnect-on-launch reports included, and is saved along with the
                        // settings elsewhere.
                        Common.UserSettings.NumberOfSessions += 1;
                        ConnectionStatus.CurrentStatus = "";
                        ConnectionStatus.IsPaused = currentStatus.IsPaused;
                        ConnectionStatus.IsConnecting = false;
                        ConnectionStatus.IsConnected = true;
                        _countriesConnectViewModel.NotifyConnectedLocationCheckmark();
                        // The connected label prefers DisplayCity, then City, then Country. For
                        // example an empty DisplayCity with City "Oslo" shows Oslo.
                        ConnectionStatus.ConnectedCountry = !string.IsNullOrEmpty(ConnectionStatus.DisplayCity) ? ConnectionStatus.DisplayCity : (!string.IsNullOrEmpty(ConnectionStatus.City) ? ConnectionStatus.City : ConnectionStatus.Country);
                        // DoAchieved still holds the value from the previous connect at this
                        // point. It is refreshed from settings further down.
                        if (ConnectionStatus.DoAchieved == 1)
                            ConnectionStatus.RatingText = Resources.ConnectionFeedbackText;
                        else
                            ConnectionStatus.RatingText = Resources.RatingText;

                        // A fresh connection restarts the duration from zero and closes any open
                        // message box. A reconnect on launch instead reads the saved background
                        // VPN details and continues the ticker from the stored connect time.
                        if (!currentStatus.IsFromReconnectOnLaunch)
                        {
                            startDurationtimer();
                            // BeginInvoke queues the close on the UI thread without waiting for
                            // it, and the inner catch logs a failure to close.
                            System.Windows.Application.Current.Dispatcher.BeginInvoke(new System.Action(() =>
                            {
                                try
                                {
                                    MessageBoxExtended.closebox();
                                }
                                catch (Exception ex) { DiagnosticLog.Warning(ex, "Non-fatal exception suppressed", "StatusHandling", @"C:\Repository\git-zallanix\zallanix-windows\zallanix-windows\src\TalveTro.App\ViewModels\ConnectionStatusViewModel.cs"); }
                            }), Array.Empty<object>());
                            _logger.Info("Protocol Slug 3:" + AtomModel.DialedProtocolForConnectionDetails, null);
                            ConnectionStatus.SelectedProtocol = AtomModel.DialedProtocolForConnectionDetails;
                            ConnectionStatus.Obfuscation = AtomModel.IsObfuscatedServer ? "Enabled" : "Disabled";
                        }
                        else
                        {
                            // This must finish before ContinueConnectedTime, which reads
                            // Common.bgVpnModel.ConnectedTime.
                            await Common.ReadBgVpnDetails();

                            ContinueConnectedTime();

                            ConnectionStatus.SelectedProtocol = Common.bgVpnModel.ConnectedProtocol;
                            ConnectionStatus.Obfuscation = Common.bgVpnModel.Obfuscation;
                        }


                        // The mirror of the disconnect swap: removing both before adding leaves
                        // exactly one disconnect handler attached.
                        Common.connectEventHandler -= OnTrayContextMenuConnect_Click;
                        Common.connectEventHandler -= OnTrayContextMenuDisconnect_Click;
                        Common.connectEventHandler += OnTrayContextMenuDisconnect_Click;
                        Common.RemoveMenuItem(Properties.Resources.ContextMenuItemConnect);
                        Common.AddConnectMenuItem(Properties.Resources.ContextMenuItemDisconnect);
                        Common.TrayNameIcon("/TalveTro.Common;component/assets/app_icon_connected.ico", App.AppName);

                        if (Common.UserSettings.ShowAlerts && !currentStatus.IsFromReconnectOnLaunch)
                        {
                            Common.Notification(App.AppName, Resources.NotificationVPNConnected);
                        }


                        // Dedicated connections are kept out of the recent list, matching the
                        // guard in AddRecent.
                        if (AtomModel.ConnectedTo != ConnectedTo.Dedicated && AtomModel.connectingFrom != ConnectingFrom.Dedicated)
                        {
                            Common.AddRecentForConnectedLocation(currentStatus);

                            ConnectionStatus.RecentlyConnected = AtomModel.LocationsRecent?
                                .OrderByDescending(x => x.DateCreated).FirstOrDefault();

                            _countriesConnectViewModel.RefreshRecentTab();

                            // The list has already been updated in memory. The save runs on a
                            // thread-pool task so the disk write does not hold up this handler.
                            Task.Run(() => { Common.SaveRecentLocation(); });
                        }

                        ShowSurveyMessage();

                        // The current-location heading is shown only when a country is known.
                        if (!string.IsNullOrEmpty(ConnectionStatus.Country))
                            ConnectionStatus.Heading = Resources.HeadingCurrentLocation;
                        else
                            ConnectionStatus.Heading = string.Empty;

                        ConnectionStatus.DoAchieved = Common.UserSettings.IsDoAchieved;

                        // Feature states are shown as localized ON/OFF or Enabled/Disabled strings
                        // taken from the flags in AtomModel.
                        ConnectionStatus.IKSEnabled = AtomModel.IsIksEnable ? Resources.ON : Resources.OFF;

                        ConnectionStatus.IsQuantumResistantServer = AtomModel.IsQuantumResistantServer
                            ? Resources.Enabled
                            : Resources.Disabled;
                        ConnectionStatus.SplitEnabled = AtomModel.IsSplitEnable ? Resources.ON : Resources.OFF;
                        // The status text is set again here, after being emptied above, so the
                        // final text is the reported one.
                        ConnectionStatus.CurrentStatus = currentStatus.StatusString;

                        ShowLoader(false);

                        try
                        {
                            // ToList copies the preferences on this thread, so the background save
                            // works on a snapshot rather than the live collection.
                            if (AtomModel.UserPreferenceServers != null)
                            {
                                var servers = AtomModel.UserPreferenceServers.ToList();

                                // The task is not awaited, so its own catch logs save failures.
                                // The outer catch only sees errors raised while copying or
                                // starting the task.
                                Task.Run(() =>
                                {
                                    try
                                    {
                                        Common.UserSettings.UserPreferenceServers =
                                            new List<ServerPreference>(servers);
                                        Common.SaveSettings(true);
                                    }
                                    catch (Exception ex)
                                    {
                                        DiagnosticLog.Warning(ex, "Non-fatal exception suppressed",
                                            "StatusHandling", @"C:\Repository\git-zallanix\zallanix-windows\zallanix-windows\src\TalveTro.App\ViewModels\ConnectionStatusViewModel.cs");
                                    }
                                });
                            }
                        }
                        catch (Exception ex)
                        {
                            DiagnosticLog.Warning(ex, "Non-fatal exception suppressed",
                                "StatusHandling", @"C:\Repository\git-zallanix\zallanix-windows\zallanix-windows\src\TalveTro.App\ViewModels\ConnectionStatusViewModel.cs");
                        }
                    }
                    else
                    {
                        // Any status other than Disconnected or Connected counts as connecting.
                        // The counters and duration are reset and the connecting tray icon is
                        // shown.
                        ConnectionStatus.IsConnecting = true;
                        ConnectionStatus.IsConnected = false;
                        Common.TrayNameIcon("/TalveTro.Common;component/assets/app_icon_connecting.ico", App.AppName);
                        ConnectionStatus.IsCancelAllowed = AtomModel.ShowCancelButton;

                        if (AtomModel.IsEnableNetworkAnalysis)
                            ConnectionStatus.ShowSpeedTestProgressRingBeforeConnection = false;

                        ConnectionStatus.Duration = String.Empty;
                        ConnectionStatus.BytesReceived = 0;
                        ConnectionStatus.BytesSent = 0;

                        // The display city is kept only for city connections. Other connections
                        // clear it and mark the location as not a city.
                        if (AtomModel.connectingFrom != ConnectingFrom.City)
                        {
                            ConnectionStatus.DisplayCity = string.Empty;
                            ConnectionStatus.IsNotCity = true;
                        }

                        //Reset flag icon if country not available
                        if (string.IsNullOrEmpty(ConnectionStatus.Country))
                        {
                            ConnectionStatus.Flag = String.Empty;
                            ConnectionStatus.FlagBorder = 0;
                        }

                        // Alerts are cleared in the background when the survey is enabled and a
                        // survey is loaded.
                        if (AtomModel.ShowAppSurvey && Common.AppSurvey != null)
                        {
                            Task.Run(async () => { await ClearAlertsAsync(); });
                        }

                        // When KillMessageBoxIsBusy is set, the flag is cleared and any open
                        // extended message box is closed on the UI thread, so the dedicated-IP
                        // check can prompt again.
                        if (Common.KillMessageBoxIsBusy)
                        {
                            Application.Current.Dispatcher.BeginInvoke(new System.Action(() =>
                            {
                                try
                                {
                                    Common.KillMessageBoxIsBusy = false;
                                    MessageBoxExtended.closebox();
                                }
                                catch (Exception ex) { DiagnosticLog.Warning(ex, "Non-fatal exception suppressed", "StatusHandling", @"C:\Repository\git-zallanix\zallanix-windows\zallanix-windows\src\TalveTro.App\ViewModels\ConnectionStatusViewModel.cs"); }
                            }), Array.Empty<object>());
                        }

                        // An open flyout is closed while a connection starts.
                        if (ConnectionStatus.FlyoutIsOpen)
                        {
                            ConnectionStatus.FlyoutIsOpen = false;
                        }

                        ShowLoader(false);
                    }

                    // This runs after every report that is not an IP update. While connecting with
                    // no internet on the dashboard, a warning banner is queued. Otherwise, unless
                    // a survey is shown or an error occurred, banners are dismissed. Both are
                    // started without being awaited.
                    if (AtomModel.IsConnecting && AtomModel.IsInternetDown && AtomModel.ActiveTab == TabScreen.Dashboard)
                    {
                        Task.Run(async () =>
                        {
                            await DisplayNoInternetConnectionAlertAsync();
                        });
                    }
                    else if (!AtomModel.ShowAppSurvey && !currentStatus.ErrorOccured)
                    {
                        Task.Run(async () =>
                        {
                            await DismissAlertsAsync();
                        });

                    }
                }


                // Every status other than Connected re-arms the dedicated-IP check, so the check
                // runs at most once between non-Connected statuses.
                if (currentStatus.CurrentStatus != TalveTro.Entity.Enums.CurrentStatus.Connected)
                {
                    Common.IsRunDedicatedIpFlow = true;
                }

                // If the reported IP differs from the profile's dedicated IP and no kill prompt is
                // busy, the kill-session prompt opens. If the IPs match while a kill prompt is
                // busy, the loader is hidden and that prompt is closed, since the dedicated IP is
                // now the one in use.
                if (AtomModel.connectingFrom == ConnectingFrom.Dedicated && currentStatus.CurrentStatus == TalveTro.Entity.Enums.CurrentStatus.Connected && currentStatus.Ip != null && Common.IsRunDedicatedIpFlow)
                {
                    Common.IsRunDedicatedIpFlow = false;

                    if (currentStatus.Ip != AtomModel.Profile.body.DedicatedIpDetail.ip && !Common.KillMessageBoxIsBusy)
                    {
                        await Application.Current.Dispatcher.InvokeAsync(async () =>
                        {
                            await PromptKillDedicatedIpSessionAsync();
                        });
                    }
                    else if (currentStatus.Ip == AtomModel.Profile.body.DedicatedIpDetail.ip && Common.KillMessageBoxIsBusy)
                    {
                        ShowLoader(false);
                        await Application.Current.Dispatcher.InvokeAsync(async () =>
                        {
                            try
                            {
                                Common.KillMessageBoxIsBusy = false;
                                MessageBoxExtended.closebox();
                            }
                            catch (Exception ex) { DiagnosticLog.Warning(ex, "Non-fatal exception suppressed", "StatusHandling", @"C:\Repository\git-zallanix\zallanix-windows\zallanix-windows\src\TalveTro.App\ViewModels\ConnectionStatusViewModel.cs"); }
                        });
                    }
                }

            }
            catch (Exception ex) { DiagnosticLog.Warning(ex, "Non-fatal exception suppressed", "StatusHandling", @"C:\Repository\git-zallanix\zallanix-windows\zallanix-windows\src\TalveTro.App\ViewModels\ConnectionStatusViewModel.cs"); }
        }

        /// <summary>
        /// Refreshes the fastest location from the server after a disconnect and
        /// updates the connect view on the UI thread.
        /// </summary>
        private async Task RefreshFastestLocationAfterDisconnectAsync()
        {
            try
            {
                // 1. Drop the in-memory cache so GetFastestLocationAsync fetches a fresh response
                LocationDataLoader.InvalidateFastestLocation();

                // A null settings object or protocol gives a null slug, which is passed on as it
                // is.
                var currentSlug = Common.UserSettings?.SelectedProtocol?.ProtocolSlug;
                // ConfigureAwait(false) lets the code after the await run off the UI thread, which
                // is why the assignment below goes through Execute.OnUIThreadAsync.
                var fastest = await LocationDataLoader
                    .GetFastestLocationAsync(_atomService, currentSlug)
                    .ConfigureAwait(false);

                // 2. Notify the UI on the thread it's listening on
                await Execute.OnUIThreadAsync(() =>
                {
                    _countriesConnectViewModel.FastestLocation = fastest;
                });
            }
            catch (Exception ex)
            {
                DiagnosticLog.Warning(ex, "Non-fatal exception suppressed", "RefreshFastestLocationAfterDisconnectAsync", @"C:\Repository\git-zallanix\zallanix-windows\zallanix-windows\src\TalveTro.App\ViewModels\ConnectionStatusViewModel.cs");
            }
        }

        private void ShowLoader(bool show)
        {
            // The publish is not awaited, so callers carry on before the UI has handled the loader
            // change.
            _events.PublishOnUIThreadAsync(new OnShowLoader { ShowLoader = show });
        }

        private void ShowSurveyMessage()
        {
        }

        /// <summary>
        /// Tray connect: closes secondary windows, reloads account state when it may be out of
        /// date, and then either starts a connection or shows the dialog for the account problem.
        /// On any exception the connecting flags are cleared so the UI is not left showing
        /// connecting.
        /// </summary>
        private async void OnTrayContextMenuConnect_Click(object sender, EventArgs e)
        {
            try
            {
                // Close all other windows except the MainWindow
                var allWindows = Application.Current.Windows;
                if (allWindows != null && allWindows.Count > 1)
                {
                    // Windows are closed from the last index down to 1, so index 0 is kept.
                    // Counting down keeps the remaining indices valid as the collection shrinks.
                    for (int i = allWindows.Count - 1; i > 0; i--)
                    {
                        allWindows[i].Close();
                    }
                }

                // Only a disconnected state may start a connection. Otherwise the
                // already-connecting message is shown.
                if (AtomModel.IsDisconnected)
                {
                    // Account flags are reloaded from the profile when the user looks unpaid or no
                    // username is known, so the checks below use current values.
                    if (Common.IsUnpaidUser || string.IsNullOrWhiteSpace(AtomModel.Username))
                    {
                        await Common.RefreshAccountStateFromProfileAsync(_dialerToServerService, _atomService);
                    }

                    // Allow connection only if user has subscription and other user statuses are not triggered
                    if (Common.HasSubscription && !Common.IsExpiredUser && !Common.IsDisabledUser && !Common.IsInActiveUser && !Common.IsUnpaidUser)
                    {
                        // The dashboard is shown and any error banner cleared before the
                        // connecting state is set.
                        await _events.PublishOnUIThreadAsync(new OnLoginAttemptMessage { ShowDashboard = true });

                        ConnectionStatus.ClearStatus();
                        await _events.PublishOnUIThreadAsync(new OnErrorMessage { IsError = false });

                        ConnectionStatus.CurrentStatus = Resources.ConnectionStatusConnecting;
                        ConnectionStatus.IsConnecting = true;
                        ConnectionStatus.Heading = string.Empty;

                        // AtomModel.IsConnecting is set before the connect call, so a second click
                        // during the attempt gets the already-connecting message instead of
                        // starting another connection.
                        if (!AtomModel.IsConnecting)
                        {
                            AtomModel.IsConnecting = true;
                            AtomModel.IsCancelled = false;
                            // The displayed target starts as Closest. AtomModel.ConnectedTo is set
                            // below according to whether the fastest city is known.
                            ConnectionStatus.ConnectedTo = ConnectedTo.Closest;
                            AtomModel.connectingFrom = ConnectingFrom.City;
                            AtomModel.selectedInterfaceScreen = SelectedInterfaceScreen.MainInterface;
                            AtomModel.connectionInitiatedBy = ConnectionInitiatedBy.TrayIcon;

                            // Connect to the fastest location when its city is known
                            if (_countriesConnectViewModel.FastestLocation?.City != null)
                            {
                                AtomModel.ConnectedTo = ConnectedTo.City;
                                // The flag is prefilled from the fastest location, with its
                                // country slug as Country and the status Disconnected.
                                SetCountryCityFlag(new StatusModel { Country = _countriesConnectViewModel.FastestLocation.CountrySlug, City = _countriesConnectViewModel.FastestLocation.City.Name, CurrentStatus = TalveTro.Entity.Enums.CurrentStatus.Disconnected });

                                // The protocol is the literal "Automatic" when automatic selection
                                // is on, and otherwise the name of the selected protocol.
                                string protocol = string.Empty;
                                if (Common.UserSettings.IsAutomaticProtocol)
                                {
                                    protocol = "Automatic";
                                }
                                else
                                {
                                    protocol = Common.UserSettings.SelectedProtocol.Name;
                                }

                                // The fallback and local LAN settings are passed as they stand,
                                // with an empty final argument.
                                await _atomService.ConnectCity(_countriesConnectViewModel.FastestLocation.City.Name, protocol, Common.UserSettings.IsConnectToFallback, Common.UserSettings.IsLocalLanEnabled, "");
                            }
                            else
                            {
                                AtomModel.ConnectedTo = ConnectedTo.Closest;
                                string protocolname = string.Empty;
                                if (Common.UserSettings.IsAutomaticProtocol)
                                {
                                    protocolname = "Automatic";
                                }
                                else
                                {
                                    protocolname = Common.UserSettings.SelectedProtocol.Name;
                                }
                                // With no fastest city known, QuickConnect is called with the same
                                // protocol rule and settings, and it is not awaited.
                                _atomService.QuickConnect(protocolname, Common.UserSettings.IsConnectToFallback, Common.UserSettings.IsLocalLanEnabled);
                            }
                        }
                        else
                        {
                            MessageBoxExtended.Show(Resources.ValidationAlreadyConnectingMessage, Resources.MessageBoxConnectionCaption, MessageBoxButton.OK, Properties.Resources.TalveTroAlert, false, Resources.OK, "");
                        }
                    }
                    else if (Common.IsUnpaidUser)
                    {
                        // Account is unpaid - warn user with Buy Now option
                        var result = MessageBoxExtended.Show(Resources.UnpaidAccountMessage, Resources.UnpaidAccountHeading, MessageBoxButton.OKCancel, Properties.Resources.TalveTroAlert, false, Resources.BuyNowButtonText, Resources.Cancel, true, false, false, false, false, false, false, null);
                        // Only OK opens the account page in the browser. Cancel just closes the
                        // dialog.
                        if (result == MessageBoxResult.OK)
                        {
                            BrowserHelper.OpenBrowser("", "https://portal.example/#account");
                        }
                    }
                    else
                    {
                        // Each remaining case shows one dialog, checked in this order: no
                        // subscription, expired, disabled, inactive.
                        if (!Common.HasSubscription)
                        {
                            ShowAccountWithNoSubscriptionMessage(PurchasePopupVia.connect);
                        }
                        else if (Common.IsExpiredUser)
                        {
                            // Choosing the secondary button on the expired message publishes a
                            // request to switch accounts.
                            if (ShowAccountExpiredMessage(Common.AccountExpiredMessage) ==
                                MessageBoxResponse.Secondary)
                                await _events.PublishOnUIThreadAsync(new OnShowSwitchAccountRequest());
                        }
                        else if (Common.IsDisabledUser)
                        {
                            // The disabled and inactive dialogs both open the same live-chat page
                            // when the result is OK.
                            if (MessageBoxExtended.Show(Resources.AccountDisabledMessage, Resources.AccountDisabled, MessageBoxButton.YesNo, Properties.Resources.TalveTroAlert, false, Resources.ChatNow, Resources.NotNow) == MessageBoxResult.OK)
                            {
                                BrowserHelper.OpenBrowser("", "https://support.example/Home/LiveChat?linkId=382");
                            }
                        }
                        else if (Common.IsInActiveUser)
                        {
                            if (MessageBoxExtended.Show(Resources.AccountInActiveMessage, Resources.AccountInActive, MessageBoxButton.OK, Properties.Resources.TalveTroAlert, false, Resources.OK, "") == MessageBoxResult.OK)
                            {
                                BrowserHelper.OpenBrowser("", "https://support.example/Home/LiveChat?linkId=382");
                            }
                        }
                    }
                }
                else
                {
                    MessageBoxExtended.Show(Resources.ValidationAlreadyConnectingMessage, Resources.MessageBoxConnectionCaption, MessageBoxButton.OK, Properties.Resources.TalveTroAlert, false, Resources.OK, "");
                }
            }
            catch (Exception ex)
            {
                // The flags are reset in both ConnectionStatus and AtomModel, so a later click is
                // not refused as already connecting.
                DiagnosticLog.Warning(ex, "Non-fatal exception suppressed");
                ConnectionStatus.IsConnecting = false;
                ConnectionStatus.IsConnected = false;
                AtomModel.IsConnecting = false;
            }
        }

        /// <summary>
        /// Tray disconnect: closes an open extended message box, shows the disconnecting status and
        /// asks _atomService to disconnect. The tray handlers are swapped back when StatusHandling
        /// receives the Disconnected status.
        /// </summary>
        private async void OnTrayContextMenuDisconnect_Click(object sender, EventArgs e)
        {
            try
            {
                var messageBox = Application.Current.Windows.OfType<MessageBoxExtended>().FirstOrDefault();
                if (messageBox != null)
                {
                    messageBox.Close();
                }

                ConnectionStatus.IsConnecting = false;
                ConnectionStatus.IsConnected = false;
                ConnectionStatus.CurrentStatus = Resources.ConnectionStatusDisconnecting;
                ConnectionStatus.ClearStatus();

                _atomService.Disconnect(true);
                ShowSurveyMessage();
                // When a required update is pending, AutoUpdate(false) runs after the disconnect
                // request and the update type is then reset to NoUpdate, so the update starts only
                // once.
                if (AtomModel.UpdateType == UpdateType.Required)
                {
                    if (AtomModel.UpdateType == UpdateType.Required)
                    {
                        await _updateViewModel.AutoUpdate(false);
                    }
                    else
                    {
                        await _updateViewModel.AutoUpdate(true);
                    }

                    AtomModel.UpdateType = UpdateType.NoUpdate;
                }
            }
            catch (Exception ex) { DiagnosticLog.Warning(ex, "Non-fatal exception suppressed", "OnTrayContextMenuDisconnect_Click", @"C:\Repository\git-zallanix\zallanix-windows\zallanix-windows\src\TalveTro.App\ViewModels\ConnectionStatusViewModel.cs"); }
        }

        /// <summary>
        /// Zeroes all four components that the duration ticker counts up from.
        /// </summary>
        public void ResetConnectedTime()
        {
            ConnectionStatus.ConnectedSeconds = 0;
            ConnectionStatus.ConnectedMinutes = 0;
            ConnectionStatus.ConnectedHours = 0;
            ConnectionStatus.ConnectedDays = 0;
        }

        /// <summary>
        /// The elapsed time since the stored UTC connect time is written as its components, the
        /// way the ticker counts them. For example 90 minutes gives 0 seconds, 30 minutes, 1 hour
        /// and 0 days.
        /// </summary>
        public void ContinueConnectedTime()
        {
            // The stored connect time is compared with UtcNow, so it must be stored as UTC or the
            // elapsed time is off by the local offset.
            DateTime connectedTime = Common.bgVpnModel.ConnectedTime;
            DateTime currentTime = DateTime.UtcNow;

            // Each field takes one TimeSpan component, not a total. For example 1 day and 2 hours
            // gives Days 1 and Hours 2, not Hours 26.
            ConnectionStatus.ConnectedSeconds = currentTime.Subtract(connectedTime).Seconds;
            ConnectionStatus.ConnectedMinutes = currentTime.Subtract(connectedTime).Minutes;
            ConnectionStatus.ConnectedHours = currentTime.Subtract(connectedTime).Hours;
            ConnectionStatus.ConnectedDays = currentTime.Subtract(connectedTime).Days;

            // Stop followed by Start restarts the ticker whether or not it was running. A null
            // timer is skipped.
            ConnectionStatus.DurationTimer?.Stop();
            ConnectionStatus.DurationTimer?.Start();
        }


        private  void startDurationtimer()
        {
            try
            {

                // The counters are zeroed before the timer restarts, so a new session counts from
                // zero.
                ResetConnectedTime();
                ConnectionStatus.DurationTimer.Stop();
                ConnectionStatus.DurationTimer.Start();

            }
            catch (Exception ex) { DiagnosticLog.Warning(ex, "Non-fatal exception suppressed", "startDurationtimer", @"C:\Repository\git-zallanix\zallanix-windows\zallanix-windows\src\TalveTro.App\ViewModels\ConnectionStatusViewModel.cs"); }

        }

        #region UI Status Messages Helper
        /// <summary>
        /// Yes or OK resumes by disabling IKS, and any other answer redials. The dialog's countdown
        /// timer is stopped in both cases before the service call.
        /// </summary>
        private async Task ShowResumeOrReconnectPromptAsync()
        {
            var confirmation = MessageBoxExtended.Show(Resources.ResumeInternetMessage, Resources.UnabletoConnectHeading, MessageBoxButton.YesNo, Resources.UnabletoConnectHeading, false, Resources.Resume, Resources.Reconnect, true, false, false, false, true);

            if (confirmation == MessageBoxResult.OK || confirmation == MessageBoxResult.Yes)
            {
                MessageBoxExtended.StopTimer();
                _atomService.DisableIKS();
            }
            else
            {
                MessageBoxExtended.StopTimer();
                _atomService.RedialFromIKS();
            }
        }

        private async Task ClearAlertsAsync()
        {
            // Publishes a non-error message, which clears the banner. It is used while a survey is
            // pending.
            await _events.PublishOnUIThreadAsync(new OnErrorMessage { IsError = false });
        }

        private async Task DisplayNoInternetConnectionAlertAsync()
        {
            // A warning banner with a close button. The heading carries a trailing space before
            // the message text.
            await _events.PublishOnUIThreadAsync(new OnErrorMessage { IsError = true, Heading = Resources.Warning + " ", Message = Resources.NoInternetConnection, BackgroundColor = "#FFEDBF", ShowCloseButton = true });
        }

        private async Task DismissAlertsAsync()
        {
            // Publishes the same message as ClearAlertsAsync, on the path where no survey is shown
            // and no error occurred.
            await _events.PublishOnUIThreadAsync(new OnErrorMessage { IsError = false });
        }

        private async Task PromptKillDedicatedIpSessionAsync()
        {
            // The busy flag is set before the dialog opens, so StatusHandling does not open a
            // second prompt and can close this one if the dedicated IP arrives in the meantime.
            Common.KillMessageBoxIsBusy = true;

            // On Yes, the loader is shown and the busy flag released before the request is sent.
            // Any other answer returns without sending it.
            if (MessageBoxExtended.Show(Resources.KillSessionMessage, Resources.KillSessionMessageTitle, MessageBoxButton.YesNo, Resources.KillSessionMessageTitle, false, Resources.Yes, Resources.No) == MessageBoxResult.Yes)
            {                
                ShowLoader(true);
                Common.KillMessageBoxIsBusy = false;
                try
                {
                    // The kill request targets Common.ServerIp, the last server IP that
                    // StatusHandling stored.
                    var response = await _dialerToServerService.KillDedicatedIpSession(Common.ServerIp);

                    // Only response code 200 counts as success. A null response or header, or any
                    // other code, falls through to the failure message.
                    if (response != null && response.header != null && response.header.response_code == 200)
                    {
                        Common.KillMessageBoxIsBusy = false;
                        return;
                    }

                    try
                    {
                        ShowLoader(false);
                        MessageBoxExtended.Show(Resources.SomethingWentWrongKillDedicatedIp, Resources.MessageBoxAlertCaption, MessageBoxButton.OK, Resources.MessageBoxAlertCaption, false, Resources.OK, "");
                    }
                    catch (Exception ex) { DiagnosticLog.Warning(ex, "Non-fatal exception suppressed", "StatusHandling", @"C:\Repository\git-zallanix\zallanix-windows\zallanix-windows\src\TalveTro.App\ViewModels\ConnectionStatusViewModel.cs"); }
                    Common.KillMessageBoxIsBusy = false;
                }
                catch
                {
                    // An exception from the request releases the flag, hides the loader and shows
                    // a network error rather than the generic failure.
                    Common.KillMessageBoxIsBusy = false;
                    ShowLoader(false);
                    MessageBoxExtended.Show(Resources.NetworkError, Resources.MessageBoxAlertCaption, MessageBoxButton.OK, Resources.MessageBoxAlertCaption, false, Resources.OK, "");
                }
            }
        }

        #endregion UI Status Messages Helper
    }
}
