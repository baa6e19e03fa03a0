/*
 * Connects to a country, a city or a side-panel entry after checking the user's account state, and
 * handles the failure paths. ConnectCountry, ConnectCity and ConnectLocationFromSidePanel each
 * refresh the account profile when needed and check the subscription flags. If a check fails they
 * show an account dialog; otherwise they hand off to StartLocationConnection, and the side-panel
 * route first rebuilds a CountryModel or CityModel and calls one of the other two. The Dial
 * methods forward the chosen location and its filter flags to _atomService. Shared state lives in
 * AtomModel, Common and this view model's connection properties, and each catch block returns them
 * to a not-connected state with ConnectedTo set to Firewall.
 */
using Caliburn.Micro;
using TalveTro.App.Extension;
using TalveTro.App.Models;
using TalveTro.App.UserControls;
using TalveTro.Entity.Models;
using TalveTro.Service.Contracts;
using TalveTro.Service.Services;
using TalveTro.Entity.Enums;
using System;
using System.ComponentModel.Composition;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Toolkit.Uwp.Notifications;
using TalveTro.App.Helper;
using TalveTro.Common.Logging;
using System.Threading.Tasks;
using TalveTro.App.Properties;

namespace TalveTro.App.ViewModels
{
    public partial class CountriesConnectViewModel : ConnectionStatus, IHandle<OnUpdateDedicatedIP>, IHandle<OnClearPreference>, IHandle<ShowP2PLocations>
    {
        /// <summary>
        /// Sends a country connection request to _atomService.ConnectCountry with the user's
        /// fallback and local-LAN settings plus the country's slug, NAS identifier and rating
        /// flags. An exception from the call is logged and not rethrown, so a caller awaiting this
        /// task never sees the failure; the view is reset instead.
        /// </summary>
        private async Task DialCountryConnectionAsync(CountryModel country, string selectedProtocolName, bool isFromDeepLinks)
        {
            try
            {
                // Deep-link requests send null for all five filter arguments, so the country's
                // AddedWith filter flags are ignored; other requests pass those flags through
                // unchanged.
                if (isFromDeepLinks)
                {
                    bool? obfFilter = null;
                    bool? torFilter = null;
                    bool? qrFilter = null;
                    bool? p2pFilter = null;
                    bool? virtualFilter = null;
                    // ConfigureAwait(false) lets the continuation resume off the UI thread, which
                    // is why the catch block below marshals its state reset back to the UI.
                    await _atomService.ConnectCountry(country.CountrySlug, selectedProtocolName, Common.UserSettings.IsConnectToFallback, AtomModel.connectingFrom, Common.UserSettings.IsLocalLanEnabled, country.NasIdentifier, country.GotThumbsUp, country.GotThumbsDown, false, obfFilter, torFilter, qrFilter, p2pFilter, virtualFilter).ConfigureAwait(false);
                }
                else
                {
                    await _atomService.ConnectCountry(country.CountrySlug, selectedProtocolName, Common.UserSettings.IsConnectToFallback, AtomModel.connectingFrom, Common.UserSettings.IsLocalLanEnabled, country.NasIdentifier, country.GotThumbsUp, country.GotThumbsDown, false, country.AddedWithObfFilter, country.AddedWithTorFilter, country.AddedWithQRFilter, country.AddedWithP2pFilter, country.AddedWithVirtualFilter).ConfigureAwait(false);
                }
            }
            catch (Exception exc)
            {
                // Logged as a warning only; execution continues with the reset below.
                DiagnosticLog.Warning(exc);
                // The reset changes properties the view binds to, so it runs through
                // Execute.OnUIThreadAsync and is awaited. It ends the location transition, clears
                // the connecting and connected flags on both the view model and AtomModel, clears
                // the status and sets ConnectedTo to Firewall on both.
                await Execute.OnUIThreadAsync(() =>
                {
                    EndLocationConnectTransition();
                    IsConnecting = false;
                    IsConnected = false;
                    ClearStatus();
                    AtomModel.IsConnected = false;
                    AtomModel.IsConnecting = false;
                    AtomModel.ConnectedTo = ConnectedTo.Firewall;
                    ConnectedTo = ConnectedTo.Firewall;
                });
            }
        }
        /// <summary>
        /// City counterpart of DialCountryConnectionAsync: it names the city, always passes the
        /// city's own filter flags, and has no deep-link branch and no connectingFrom argument.
        /// </summary>
        private async Task DialCityConnectionAsync(CityModel city, string selectedProtocolName)
        {
            try
            {
                await _atomService.ConnectCity(city.Name, selectedProtocolName, Common.UserSettings.IsConnectToFallback, Common.UserSettings.IsLocalLanEnabled, city.NasIdentifier, city.GotThumbsUp, city.GotThumbsDown, false, city.AddedWithObfFilter, city.AddedWithTorFilter, city.AddedWithQRFilter, city.AddedWithP2pFilter, city.AddedWithVirtualFilter).ConfigureAwait(false);
            }
            catch (Exception exc)
            {
                DiagnosticLog.Warning(exc);

                // Same UI-thread reset as the country path, so a failed city dial leaves the
                // screen in the same state as a failed country dial.
                await Execute.OnUIThreadAsync(() =>
                {
                    EndLocationConnectTransition();
                    IsConnecting = false;
                    IsConnected = false;
                    ClearStatus();
                    AtomModel.IsConnected = false;
                    AtomModel.IsConnecting = false;
                    AtomModel.ConnectedTo = ConnectedTo.Firewall;
                    ConnectedTo = ConnectedTo.Firewall;
                });
            }
        }

        /// <summary>
        /// Entry point for connecting to a country. As an async void method it cannot be awaited,
        /// so callers get no completion or error signal, and every exception ends in the catch at
        /// the bottom. ConnectLocationFromSidePanel calls it with ShouldIgnoreQRFilter set to true;
        /// the other flags mark auto-connect on launch, deep links and protocol changes.
        /// </summary>
        public async void ConnectCountry(CountryModel country, bool IsFromAutoConnectOnLaunch = false, bool ShouldIgnoreQRFilter = false, bool IsFromDeepLinks = false, bool IsProtcolChange = false)
        {
            try
            {
                // The profile is refreshed only when the user looks unpaid or no username is
                // known, so a stale unpaid flag can be cleared before the check below reads it.
                if (Common.IsUnpaidUser || string.IsNullOrWhiteSpace(AtomModel.Username))
                {
                    await Common.RefreshAccountStateFromProfileAsync(_dialerToServerService, _atomService);
                }

                // A connection goes ahead only when all five account checks pass: a subscription
                // exists and the user is not expired, disabled, inactive or unpaid. Any single
                // failing check drops to the dialog chain in the else branch.
                if (Common.HasSubscription && !Common.IsExpiredUser && !Common.IsDisabledUser && !Common.IsInActiveUser && !Common.IsUnpaidUser)
                {
                    // ApplyFilter runs before the null check, so it receives the country even when
                    // the caller passed null.
                    if (!ShouldIgnoreQRFilter)
                    {
                        ApplyFilter(country);
                    }

                    // A null country stops here with the select prompt in the shared status. A
                    // side-panel reconnect lands here too when the last country name matched no
                    // entry.
                    if (country == null)
                    {
                        ConnectionStatus.CurrentStatus = Properties.Resources.SelectCountry;
                        return;
                    }
                    // connectedTo comes from GetSelectedInterfaceScreenForCountry's out parameter,
                    // and that is the value that reaches ShouldStartCOC and StartLocationConnection.
                    var selectedInterfaceScreen = GetSelectedInterfaceScreenForCountry(country, AtomModel.ConnectedTo, out var connectedTo);
                    // When AtomModel is not disconnected, Common.ShouldStartCOC decides from the
                    // country name, screen, connectedTo value and protocol-change flag whether to
                    // continue; if it returns false nothing happens. When disconnected, this check
                    // is skipped and the code goes straight to the connecting test.
                    if (!AtomModel.IsDisconnected && !Common.ShouldStartCOC(country.Name, ConnectingFrom.country, selectedInterfaceScreen, connectedTo, IsProtcolChange))
                    {
                        // Intentionally blank
                    }
                    else
                    {
                        // A connect already in progress is never started a second time. For
                        // example, a second click while AtomModel.IsConnecting is true shows the
                        // already-connecting dialog and returns.
                        if (!AtomModel.IsConnecting)
                        {
                            // StartLocationConnection receives null for the city, the connectedTo
                            // value produced by GetSelectedInterfaceScreenForCountry and the
                            // source marker ConnectingFrom.country.
                            StartLocationConnection(country, null, selectedInterfaceScreen, connectedTo, IsFromAutoConnectOnLaunch, IsFromDeepLinks, ConnectingFrom.country);
                        }
                        else
                        {
                            MessageBoxExtended.Show(Properties.Resources.ValidationAlreadyConnectingMessage, Properties.Resources.MessageBoxConnectionCaption, MessageBoxButton.OK, Properties.Resources.TalveTroAlert, disabled: false, Properties.Resources.OK, "", isFromRenewConnection: true);
                        }
                    }
                }
                else
                {
                    // The dialogs are tested in a fixed order, so a user who is both unpaid and
                    // expired sees only the unpaid prompt. Choosing its buy button opens the
                    // account portal in the browser.
                    if (Common.IsUnpaidUser)
                    {
                        if (MessageBoxExtended.Show(Properties.Resources.UnpaidAccountMessage, Properties.Resources.UnpaidAccountHeading, MessageBoxButton.OKCancel, Properties.Resources.TalveTroAlert, disabled: false, Properties.Resources.BuyNowButtonText, Properties.Resources.Cancel, isFromRenewConnection: true) == MessageBoxResult.OK)
                        {
                            BrowserHelper.OpenBrowser("", "https://portal.example/#account");
                        }
                    }
                    else if (!Common.HasSubscription)
                    {
                        ShowAccountWithNoSubscriptionMessage(PurchasePopupVia.connect);
                    }
                    else if (Common.IsExpiredUser)
                    {
                        ShowAccountDialog(Common.AccountExpiredMessage);
                    }
                    else if (Common.IsDisabledUser)
                    {
                        if (MessageBoxExtended.Show(Properties.Resources.AccountDisabledMessage, Properties.Resources.AccountDisabled, MessageBoxButton.YesNo, Properties.Resources.TalveTroAlert, disabled: false, Properties.Resources.ChatNow, Properties.Resources.NotNow, isFromRenewConnection: true) == MessageBoxResult.OK)
                        {
                            BrowserHelper.OpenBrowser("", "https://support.example/Home/LiveChat?linkId=382");
                        }
                    }
                    else if (Common.IsInActiveUser)
                    {
                        if (MessageBoxExtended.Show(Properties.Resources.AccountInActiveMessage, Properties.Resources.AccountInActive, MessageBoxButton.OK, Properties.Resources.TalveTroAlert, disabled: false, Properties.Resources.OK, "", isFromRenewConnection: true) == MessageBoxResult.OK)
                        {
                            BrowserHelper.OpenBrowser("", "https://support.example/Home/LiveChat?linkId=382");
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Any exception, including one from the profile refresh or a dialog, resets the
                // view model and AtomModel to not connecting, not connected and ConnectedTo
                // Firewall. Unlike the Dial methods, this reset is not routed through Execute and
                // nothing is logged.
                EndLocationConnectTransition();
                IsConnecting = false;
                IsConnected = false;
                ClearStatus();
                AtomModel.IsConnected = false;
                AtomModel.IsConnecting = false;
                AtomModel.ConnectedTo = ConnectedTo.Firewall;
                ConnectedTo = ConnectedTo.Firewall;
            }
        }

        /// <summary>
        /// City version of ConnectCountry with the same refresh, account check, filter and dialog
        /// flow. It has no deep-link flag and always passes false for it to
        /// StartLocationConnection.
        /// </summary>
        public async void ConnectCity(CityModel city, bool IsFromAutoCaonnectOnLaunch = false, bool ShouldIgnoreQRFilter = false, bool IsProtcolChange = false)
        {
            try
            {
                if (Common.IsUnpaidUser || string.IsNullOrWhiteSpace(AtomModel.Username))
                {
                    await Common.RefreshAccountStateFromProfileAsync(_dialerToServerService, _atomService);
                }

                if (Common.HasSubscription && !Common.IsExpiredUser && !Common.IsDisabledUser && !Common.IsInActiveUser && !Common.IsUnpaidUser)
                {
                    if (!ShouldIgnoreQRFilter)
                    {
                        ApplyFilter(city);
                    }

                    // A null city shows the same SelectCountry status text as the country path and
                    // returns.
                    if (city == null)
                    {
                        ConnectionStatus.CurrentStatus = Properties.Resources.SelectCountry;
                        return;
                    }
                    // connectedTo comes only from GetSelectedInterfaceScreenForCity's out parameter.
                    var selectedInterfaceScreen = GetSelectedInterfaceScreenForCity(city, AtomModel.ConnectedTo, out var connectedTo);
                    // Same rule as the country path, with the city name and ConnectingFrom.city
                    // passed to ShouldStartCOC.
                    if (!AtomModel.IsDisconnected && !Common.ShouldStartCOC(city.Name, ConnectingFrom.city, selectedInterfaceScreen, connectedTo, IsProtcolChange))
                    {
                        // Intentionally blank
                    }
                    else
                    {
                        if (!AtomModel.IsConnecting)
                        {
                            // The country argument is null here, and the source marker is
                            // ConnectingFrom.city.
                            StartLocationConnection(null, city, selectedInterfaceScreen, connectedTo, IsFromAutoCaonnectOnLaunch, false, ConnectingFrom.city);
                        }
                        else
                        {
                            MessageBoxExtended.Show(Properties.Resources.ValidationAlreadyConnectingMessage, Properties.Resources.MessageBoxConnectionCaption, MessageBoxButton.OK, Properties.Resources.TalveTroAlert, disabled: false, Properties.Resources.OK, "", isFromRenewConnection: true);
                        }
                    }
                }
                else
                {
                    if (Common.IsUnpaidUser)
                    {
                        if (MessageBoxExtended.Show(Properties.Resources.UnpaidAccountMessage, Properties.Resources.UnpaidAccountHeading, MessageBoxButton.OKCancel, Properties.Resources.TalveTroAlert, disabled: false, Properties.Resources.BuyNowButtonText, Properties.Resources.Cancel, isFromRenewConnection: true) == MessageBoxResult.OK)
                        {
                            BrowserHelper.OpenBrowser("", "https://portal.example/#account");
                        }
                    }
                    else if (!Common.HasSubscription)
                    {
                        ShowAccountWithNoSubscriptionMessage(PurchasePopupVia.connect);
                    }
                    else if (Common.IsExpiredUser)
                    {
                        ShowAccountDialog(Common.AccountExpiredMessage);
                    }
                    else if (Common.IsDisabledUser)
                    {
                        if (MessageBoxExtended.Show(Properties.Resources.AccountDisabledMessage, Properties.Resources.AccountDisabled, MessageBoxButton.YesNo, Properties.Resources.TalveTroAlert, disabled: false, Properties.Resources.ChatNow, Properties.Resources.NotNow, isFromRenewConnection: true) == MessageBoxResult.OK)
                        {
                            BrowserHelper.OpenBrowser("", "https://support.example/Home/LiveChat?linkId=382");
                        }
                    }
                    else if (Common.IsInActiveUser)
                    {
                        if (MessageBoxExtended.Show(Properties.Resources.AccountInActiveMessage, Properties.Resources.AccountInActive, MessageBoxButton.OK, Properties.Resources.TalveTroAlert, disabled: false, Properties.Resources.OK, "", isFromRenewConnection: true) == MessageBoxResult.OK)
                        {
                            BrowserHelper.OpenBrowser("", "https://support.example/Home/LiveChat?linkId=382");
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Same reset as the catch block in ConnectCountry.
                EndLocationConnectTransition();
                IsConnecting = false;
                IsConnected = false;
                ClearStatus();
                AtomModel.IsConnected = false;
                AtomModel.IsConnecting = false;
                AtomModel.ConnectedTo = ConnectedTo.Firewall;
                ConnectedTo = ConnectedTo.Firewall;
            }
        }
        /// <summary>
        /// Side-panel recents handler; tags the connection as Recents before the shared routine
        /// runs.
        /// </summary>
        public void ConnectRecentFromSidePanel(LocationModel location)
        {
            ConnectLocationFromSidePanel(location, ConnectedTo.Recents);
        }

        /// <summary>
        /// Same as the recents handler, but tags the connection as Favorites.
        /// </summary>
        public void ConnectFavoriteFromSidePanel(LocationModel location)
        {
            ConnectLocationFromSidePanel(location, ConnectedTo.Favorites);
        }

        /// <summary>
        /// Sends a side-panel pick, or the last connected place when location is null, on to
        /// ConnectCity or ConnectCountry. It checks the account itself, and the method it calls
        /// repeats the check and, if needed, the refresh. Every such call passes
        /// ShouldIgnoreQRFilter as true, so side-panel connects skip ApplyFilter. Those calls are
        /// async void too, so they are not awaited here.
        /// </summary>
        public async void ConnectLocationFromSidePanel(LocationModel location, ConnectedTo connectedTo, bool IsFromAutoConnectOnLaunch = false, bool IsProtcolChange = false)
        {
            try
            {
                if (Common.IsUnpaidUser || string.IsNullOrWhiteSpace(AtomModel.Username))
                {
                    await Common.RefreshAccountStateFromProfileAsync(_dialerToServerService, _atomService);
                }

                if (Common.HasSubscription && !Common.IsExpiredUser && !Common.IsDisabledUser && !Common.IsInActiveUser && !Common.IsUnpaidUser)
                {
                    // The connecting test comes before any state change, so a pick made during a
                    // connect never changes AtomModel.ConnectedTo.
                    if (!AtomModel.IsConnecting)
                    {
                        // With network analysis enabled, the speed-test progress ring is turned
                        // off before connecting.
                        if (AtomModel.IsEnableNetworkAnalysis)
                        {
                            ConnectionStatus.ShowSpeedTestProgressRingBeforeConnection = false;
                        }
                        // Set before calling on because ConnectCountry and ConnectCity pass
                        // AtomModel.ConnectedTo into their GetSelectedInterfaceScreen call. This
                        // is how the Recents or Favorites tag reaches them.
                        AtomModel.ConnectedTo = connectedTo;
                        // With no location, the last connected city is preferred over the last
                        // connected country. If both names are empty, nothing connects and no
                        // message is shown.
                        if (location == null)
                        {
                            var locationModel = new LocationModel();
                            if (!string.IsNullOrEmpty(AtomModel.LastConnectedCityName))
                            {
                                AtomModel.connectingFrom = ConnectingFrom.city;

                                // FirstOrDefault yields null when no city has that name.
                                // ConnectCity then skips ApplyFilter, because the filter flag is
                                // true, and stops at its null check with the select prompt.
                                var city = AtomModel.Cities.Where(x => x.Name == AtomModel.LastConnectedCityName)?.FirstOrDefault();
                                Extension.Extension.CopyProperties(city, locationModel);
                                locationModel.IsCity = true;

                                ConnectCity(city, IsFromAutoConnectOnLaunch, true, IsProtcolChange);
                            }
                            else if (!string.IsNullOrEmpty(AtomModel.LastConnectedCountryName))
                            {
                                // Set before ConnectCountry runs, so that AtomModel.connectingFrom
                                // holds the country marker when DialCountryConnectionAsync passes
                                // it to the service.
                                AtomModel.connectingFrom = ConnectingFrom.country;

                                // Same lookup for countries. A missing name gives null, and
                                // ConnectCountry stops at its null check.
                                var country = AtomModel.Countries.Where(x => x.Name == AtomModel.LastConnectedCountryName)?.FirstOrDefault();
                                Extension.Extension.CopyProperties(country, locationModel);
                                ConnectCountry(country, IsFromAutoConnectOnLaunch, true, IsProtcolChange: IsProtcolChange);
                            }
                        }
                        else
                        {
                            // For a city entry the properties are copied into a new CityModel.
                            // When location.City already holds a CityModel, that instance is used
                            // instead.
                            if (location.IsCity)
                            {
                                var city = new CityModel();

                                Extension.Extension.CopyProperties(location, city);
                                if (location.City == null)
                                {
                                    Extension.Extension.CopyProperties(location, city);
                                }
                                else
                                {
                                    city = location.City;
                                }
                                ConnectCity(city, IsFromAutoConnectOnLaunch, true, IsProtcolChange: IsProtcolChange);
                            }
                            else
                            {
                                // A country entry is always rebuilt from the location's properties
                                // into a new CountryModel.
                                var country = new CountryModel();
                                Extension.Extension.CopyProperties(location, country);
                                ConnectCountry(country, IsFromAutoConnectOnLaunch, true, IsProtcolChange: IsProtcolChange);
                            }
                        }
                    }
                    else
                    {
                        // Same already-connecting message as the other entry points.
                        MessageBoxExtended.Show(Properties.Resources.ValidationAlreadyConnectingMessage, Properties.Resources.MessageBoxConnectionCaption, MessageBoxButton.OK, Properties.Resources.TalveTroAlert, disabled: false, Properties.Resources.OK, "", isFromRenewConnection: true);
                    }
                }
                else
                {
                    // Same dialog order as ConnectCountry, with unpaid first, then no
                    // subscription, expired, disabled and inactive.
                    if (Common.IsUnpaidUser)
                    {
                        if (MessageBoxExtended.Show(Properties.Resources.UnpaidAccountMessage, Properties.Resources.UnpaidAccountHeading, MessageBoxButton.OKCancel, Properties.Resources.TalveTroAlert, disabled: false, Properties.Resources.BuyNowButtonText, Properties.Resources.Cancel, isFromRenewConnection: true) == MessageBoxResult.OK)
                        {
                            BrowserHelper.OpenBrowser("", "https://portal.example/#account");
                        }
                    }
                    else if (!Common.HasSubscription)
                    {
                        ShowAccountWithNoSubscriptionMessage(PurchasePopupVia.connect);
                    }
                    else if (Common.IsExpiredUser)
                    {
                        // The expired, disabled and inactive dialogs here are queued on the WPF
                        // dispatcher and not awaited, so this method returns before they appear.
                        // The lambdas are marked async but contain no await.
                        Application.Current.Dispatcher.InvokeAsync(async () =>
                        {
                            ShowAccountDialog(Common.AccountExpiredMessage);
                        });
                    }
                    else if (Common.IsDisabledUser)
                    {
                        Application.Current.Dispatcher.InvokeAsync(async () =>
                        {
                            if (MessageBoxExtended.Show(Properties.Resources.AccountDisabledMessage, Properties.Resources.AccountDisabled, MessageBoxButton.YesNo, Properties.Resources.TalveTroAlert, disabled: false, Properties.Resources.ChatNow, Properties.Resources.NotNow, isFromRenewConnection: true) == MessageBoxResult.OK)
                            {
                                BrowserHelper.OpenBrowser("", "https://support.example/Home/LiveChat?linkId=382");
                            }
                        });
                    }
                    else if (Common.IsInActiveUser)
                    {
                        Application.Current.Dispatcher.InvokeAsync(async () =>
                        {
                            if (MessageBoxExtended.Show(Properties.Resources.AccountInActiveMessage, Properties.Resources.AccountInActive, MessageBoxButton.OK, Properties.Resources.TalveTroAlert, disabled: false, Properties.Resources.OK, "", isFromRenewConnection: true) == MessageBoxResult.OK)
                            {
                                BrowserHelper.OpenBrowser("", "https://support.example/Home/LiveChat?linkId=382");
                            }
                        });
                    }
                }
            }
            catch (Exception)
            {
                // Exceptions inside ConnectCity or ConnectCountry are handled by their own catch
                // blocks. This one covers the refresh, the lookups, CopyProperties and the
                // dialogs, and clears the connecting, connected and status state and sets
                // ConnectedTo to Firewall.
                IsConnecting = false;
                IsConnected = false;
                ClearStatus();
                AtomModel.IsConnected = false;
                AtomModel.IsConnecting = false;
                AtomModel.ConnectedTo = ConnectedTo.Firewall;
                ConnectedTo = ConnectedTo.Firewall;
            }
        }
    }
}
