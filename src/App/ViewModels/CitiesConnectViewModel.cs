/*
 * Lets the user pick a city from a name-sorted list and start, cancel or end a connection to it
 * through the injected service, keeping the inherited status properties and the shared AtomModel
 * flags in step. When the view loads, location data is loaded if it is not ready, and the city
 * list is rebuilt from AtomModel.Cities. Connect may first refresh the account state. It then
 * either starts a city connection with the chosen protocol or shows a dialog for the first account
 * problem it finds. Cancel and Disconnect reset the status and pass the request on to the service.
 */
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using TalveTro.App.Helper;
using TalveTro.App.Models;
using TalveTro.App.Properties;
using TalveTro.Common;
using TalveTro.Common.Logging;
using TalveTro.Entity.Enums;
using TalveTro.Entity.Models;
using TalveTro.Service.Contracts;
using TalveTro.Service.Helper;
using Caliburn.Micro;

namespace TalveTro.App.ViewModels;
using System;

public class CitiesConnectViewModel : ConnectionStatus
{
    /// <summary>
    /// Service used here to load locations and to connect to, cancel and disconnect from a city.
    /// </summary>
    private IAtomService _atomService;

    /// <summary>
    /// Publishes the error-clearing and switch-account messages on the UI thread.
    /// </summary>
    private IEventAggregator _events;

    private BindableCollection<CityModel> _cities = new BindableCollection<CityModel>();

    private CityModel _selectedCity;

    public BindableCollection<CityModel> Cities
    {
        get
        {
            return _cities;
        }
        set
        {
            // The whole collection is replaced rather than edited, so the change notification
            // below is what makes a bound view pick up a rebuilt list.
            _cities = value;
            NotifyOfPropertyChange(() => Cities);
        }
    }

    public CityModel SelectedCity
    {
        get
        {
            return _selectedCity;
        }
        set
        {
            _selectedCity = value;
            NotifyOfPropertyChange(() => SelectedCity);
        }
    }

    public CitiesConnectViewModel(IAtomService atomService, IEventAggregator events)
    {
        // DisplayName is set to an image resource URI, not to a text title.
        DisplayName = "pack://application:,,,/assets/country.png";
        _atomService = atomService;
        _events = events;
    }

    protected override async void OnViewLoaded(object view)
    {
        try
        {
            // Passing force: false together with the ready check avoids reloading location data
            // that is already present.
            if (!LocationDataLoader.IsLocationsReady)
            {
                await LocationDataLoader.EnsureLocationsLoadedAsync(_atomService, force: false).ConfigureAwait(true);
            }

            if (AtomModel.Cities != null)
            {
                // The list is rebuilt only when it is empty or its size differs, so 40 shown
                // against 42 loaded triggers a rebuild, while the same count with different names
                // keeps the old list.
                if (Cities == null || Cities.Count == 0 || AtomModel.Cities.Count != Cities.Count)
                {
                    Cities = new BindableCollection<CityModel>(AtomModel.Cities.OrderBy(x => x.Name));
                }
            }
            else if (Cities == null || Cities.Count == 0)
            {
                Cities = new BindableCollection<CityModel>((AtomModel.Cities ?? Enumerable.Empty<CityModel>()).OrderBy(x => x.Name));
            }
            // The base handler runs only when loading succeeds, because an exception jumps
            // straight to the catch block.
            base.OnViewLoaded(view);
        }
        catch (Exception ex) {
            DiagnosticLog.Warning(ex, "Non-fatal exception suppressed", "OnViewLoaded",
                @"C:\Repository\git-zallanix\zallanix-windows\zallanix-windows\src\TalveTro.App\ViewModels\CitiesConnectViewModel.cs");
        }
    }

    public async Task Connect()
    {
        try
        {
            // The account state is refreshed when the user is marked unpaid or no username is
            // known, so the checks below use current flags.
            if (Common.IsUnpaidUser || string.IsNullOrWhiteSpace(AtomModel.Username))
            {
                await Common.RefreshAccountStateFromProfileAsync(IoC.Get<IDialerToServerService>(), _atomService);
            }

            // A connection is attempted only when all five account conditions hold; otherwise the
            // else branch picks a dialog.
            if (Common.HasSubscription && !Common.IsExpiredUser && !Common.IsDisabledUser && !Common.IsInActiveUser && !Common.IsUnpaidUser)
            {
                if (SelectedCity == null)
                {
                    // Without a selected city only a prompt is shown and no connection starts.
                    CurrentStatus = Resources.SelectCity;
                }
                else
                {
                    ClearStatus();
                    // IsError = false tells listeners to clear any error message currently shown.
                    await _events.PublishOnUIThreadAsync(new OnErrorMessage
                    {
                        IsError = false
                    });
                    if (AtomModel.IsConnected)
                    {
                        IsConnected = false;
                    }
                    // These flags are set before the connect call is awaited, so the view shows
                    // connecting and any earlier cancel flag is cleared before the service runs.
                    CurrentStatus = Resources.ConnectionStatusConnecting;
                    IsConnecting = true;
                    Heading = "";
                    AtomModel.IsConnecting = true;
                    AtomModel.IsCancelled = false;
                    string proto = string.Empty;
                    // Automatic mode sends the literal "Automatic"; otherwise the selected
                    // protocol's name is sent.
                    if (Common.UserSettings.IsAutomaticProtocol)
                    {
                        proto = "Automatic";
                    }
                    else
                    {
                        proto = Common.UserSettings.SelectedProtocol.Name;
                    }
                    // Only the city name, protocol, fallback and local LAN settings vary; every
                    // other argument is fixed.
                    await _atomService.ConnectCity(SelectedCity.Name, proto, Common.UserSettings.IsConnectToFallback, Common.UserSettings.IsLocalLanEnabled, "", false, false, false, null, null, null, null, null);
                }
            }
            else
            {
                // The conditions are tested in order (unpaid, no subscription, expired, disabled,
                // inactive), and the first one that matches chooses the dialog.
                if (Common.IsUnpaidUser)
                {
                    if (UserControls.MessageBoxExtended.Show(Resources.UnpaidAccountMessage, Resources.UnpaidAccountHeading, MessageBoxButton.OKCancel, Resources.TalveTroAlert, primaryButtonText: Resources.BuyNowButtonText, secondaryButtonText: Resources.Cancel, disabled: true) == MessageBoxResult.OK)
                    {
                        BrowserHelper.OpenBrowser("", "https://vpn-portal.example/#account", true);
                    }
                }
                else
                {
                    if (!Common.HasSubscription)
                    {
                        ShowAccountWithNoSubscriptionMessage(PurchasePopupVia.connect);
                    }
                    else if (Common.IsExpiredUser)
                    {
                        // A Secondary answer on the expired-account dialog publishes a request to
                        // switch accounts.
                        if (ShowAccountExpiredMessage(Common.AccountExpiredMessage) == MessageBoxResponse.Secondary)
                        {
                            await _events.PublishOnUIThreadAsync(new OnShowSwitchAccountRequest());
                        }
                    }
                    else if (Common.IsDisabledUser)
                    {
                        if (UserControls.MessageBoxExtended.Show(Resources.AccountDisabledMessage, Resources.AccountDisabled, MessageBoxButton.YesNo, Resources.TalveTroAlert, primaryButtonText: Resources.ChatNow, secondaryButtonText: Resources.NotNow, disabled: true) == MessageBoxResult.OK)
                        {
                            BrowserHelper.OpenBrowser("", "https://support.example/Home/LiveChat?linkId=382", false);
                        }
                    }
                    else if (Common.IsInActiveUser && UserControls.MessageBoxExtended.Show(Resources.AccountInActiveMessage, Resources.AccountInActive, MessageBoxButton.OK, Resources.TalveTroAlert, primaryButtonText: Resources.OK, secondaryButtonText: "", disabled: true) == MessageBoxResult.OK)
                    {
                        BrowserHelper.OpenBrowser("", "https://support.example/Home/LiveChat?linkId=382", false);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            DiagnosticLog.Warning(ex, "Non-fatal exception suppressed");
            // Any failure during the checks or the connect call resets the view and the model to
            // idle instead of leaving them stuck on connecting.
            IsConnecting = false;
            IsConnected = false;
            ClearStatus();
            AtomModel.IsConnecting = false;
        }
    }

    public void Disconnect()
    {
        try
        {
            // IsConnecting stays set while the disconnect request runs, and the status text is
            // emptied.
            IsConnecting = true;
            CurrentStatus = string.Empty;
            _atomService.Disconnect(invokedFormUser: true);
        }
        catch (Exception ex) {
            DiagnosticLog.Warning(ex, "Non-fatal exception suppressed", "Disconnect",
                @"C:\Repository\git-zallanix\zallanix-windows\zallanix-windows\src\TalveTro.App\ViewModels\CitiesConnectViewModel.cs");
        }
    }
    public event TalveTro.Service.Helper.EventHandlers.CustomStatusEvent StatusChanged;
    public async void Cancel()
    {
        try
        {
            // The current target is kept as LastConnectedTo before being reset to None on both
            // AtomModel and ConnectionStatus.
            AtomModel.LastConnectedTo = AtomModel.ConnectedTo;
            AtomModel.ConnectedTo = ConnectedTo.None;
            ConnectionStatus.ConnectedTo = ConnectedTo.None;
            IsConnecting = false;
            IsConnected = false;
            CurrentStatus = "";
            ConnectionStatus.ClearStatus();
            _atomService.Cancel();
            // IsCancelled is set after the service cancel so model readers see the cancel.
            AtomModel.IsCancelled = true;
            // After a one-second wait, a connection that came up anyway is disconnected and
            // StatusChanged reports Disconnected with an empty country and IP.
            await Task.Delay(1000);
            if (AtomModel.IsConnected)
            {
                _atomService.Disconnect(invokedFormUser: true);
                StatusChanged(new StatusModel
                {
                    StatusString = Resources.ConnectionStatusDisconnected,
                    CurrentStatus = TalveTro.Entity.Enums.CurrentStatus.Disconnected,
                    Country = string.Empty,
                    Ip = string.Empty
                });
            }
        }
        catch (Exception ex) {
            DiagnosticLog.Warning(ex, "Non-fatal exception suppressed", "Cancel",
                @"C:\Repository\git-zallanix\zallanix-windows\zallanix-windows\src\TalveTro.App\ViewModels\CitiesConnectViewModel.cs");
        }
        // These lines run after the try/catch whether or not cancelling threw, so the model always
        // ends neither connected nor connecting.
        AtomModel.IsConnected = false;
        AtomModel.IsConnecting = false;
    }
}
