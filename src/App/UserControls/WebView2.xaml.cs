/*
 * Hosts an embedded browser that shows the add-on page from Common.AddonUrl and relays what the
 * page reports back to the app. The constructor starts an asynchronous setup that clears cookies
 * and cache, navigates, locks down browser settings and only then attaches the navigation and
 * message handlers. If setup fails, it records the component as corrupted, closes the host window
 * and tells the user to reinstall. Page messages from accepted origins can flag a completed
 * purchase, be ignored as steps of the purchase flow, or close the window and be routed to
 * grant-code login or an external redirect. A "code" query parameter on a completed navigation
 * also triggers login.
 */
using Caliburn.Micro;
using Microsoft.Web.WebView2.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TalveTro.App.Extension;
using TalveTro.App.Helper;
using TalveTro.App.Models;
using TalveTro.App.Properties;
using TalveTro.App.ViewModels;
using TalveTro.Common.Logging;
using TalveTro.Entity.Enums;
using TalveTro.Entity.Models;
using System;
using System.Threading.Tasks;
using System.Web;
using System.Windows;
using System.Windows.Controls;


namespace TalveTro.App.UserControls
{
    /// <summary>
    /// WebView2.xaml documentation
    /// </summary>
    public partial class WebView2 : UserControl
    {
        private IEventAggregator _events;

        public WebView2()
        {
            try
            {
                InitializeComponent();
                // The view model can be assigned after construction, so the close button is
                // re-evaluated whenever the DataContext changes.
                DataContextChanged += (_, _) => UpdateCloseButtonVisibility();
                UpdateCloseButtonVisibility();

                InitializeWebView2ControlProperties();
                // Resets the shared purchase flag so that a result left from an earlier window is
                // not read as this one's.
                Common.IsAddonPurchasedSuccessfully = false;
                _events = IoC.Get<IEventAggregator>();
            }
            catch (Exception ex)
            { DiagnosticLog.Warning(ex, "Non-fatal exception suppressed"); }
        }

        /// <summary>
        /// This is async void and the constructor does not await it, so the constructor returns
        /// before setup ends. Every failure is caught here because no caller can observe it.
        /// </summary>
        private async void InitializeWebView2ControlProperties()
        {
            try
            {
                var initOk = await WebView2NavigationHelper.EnsureReadyAsync(WebView2Control);
                if (!initOk)
                    throw new InvalidOperationException("WebView2 failed to initialize");

                // The browser stays hidden behind the progress ring until NavigationCompleted
                // swaps them.
                WebView2Control.Visibility = Visibility.Collapsed;
                progressRing.Visibility = Visibility.Visible;


                WebView2Control.Source = new Uri("about:blank");

                WebView2Control.CoreWebView2.CookieManager.DeleteAllCookies();
                await WebView2NavigationHelper.DisableCacheAsync(WebView2Control.CoreWebView2);

                // A null or relative AddonUrl makes new Uri throw, which reaches the catch below
                // and is handled as a failed setup.
                if (Uri.TryCreate(Common.AddonUrl, UriKind.Absolute, out var addonUri))
                    WebView2NavigationHelper.NavigateFresh(WebView2Control.CoreWebView2, addonUri);
                else
                    WebView2Control.Source = new Uri(Common.AddonUrl);

                WebView2Control.CoreWebView2.Settings.IsPinchZoomEnabled = false;
                WebView2Control.CoreWebView2.Settings.IsZoomControlEnabled = false;
                WebView2Control.CoreWebView2.Settings.IsPasswordAutosaveEnabled = false;
                WebView2Control.CoreWebView2.Settings.IsSwipeNavigationEnabled = false;
                WebView2Control.CoreWebView2.Settings.AreDevToolsEnabled = false;
                WebView2Control.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
                WebView2Control.CoreWebView2.Settings.AreBrowserAcceleratorKeysEnabled = false;
                WebView2Control.CoreWebView2.Settings.IsGeneralAutofillEnabled = false;

                WebView2Control.CoreWebView2.NavigationStarting += WebView2Control_NavigationStarting;
                WebView2Control.NavigationCompleted += WebView2Control_NavigationCompleted;
                WebView2Control.WebMessageReceived += WebView2Control_WebMessageReceived;
                // Success clears the corrupted flag both in memory and in the registry, so a value
                // left by an earlier failure is reset.
                Common.IsWebViewCorrupted = false;
                AuthTokenHelper.SetWebview2CorruptedInRegistory(false);
            }
            catch (Exception ex)
            {
                DiagnosticLog.Warning(ex, "Non-fatal exception suppressed");
                Common.IsWebViewCorrupted = true;
                AuthTokenHelper.SetWebview2CorruptedInRegistory(true);
                // The host window closes before the message box is shown.
                Window.GetWindow(this)?.Close();
                MessageBoxExtended.Show("It seems that the Microsoft Edge WebView2 component is missing from your system. To fix this issue, please reinstall the app.",
                    message_title: TalveTro.App.Properties.Resources.Warning);
            }
        }

        /// <summary>
        /// Cancels any navigation whose target TrustedWebOrigin.IsAllowedNavigation rejects.
        /// </summary>
        private void WebView2Control_NavigationStarting(object? sender, CoreWebView2NavigationStartingEventArgs? e)
        {
            if (e == null) return;

            if (!TrustedWebOrigin.IsAllowedNavigation(e.Uri))
                e.Cancel = true;
        }

        private async void WebView2Control_WebMessageReceived(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            try
            {
                if (!TrustedWebOrigin.IsTrusted(e.Source))
                    return;

                // Matching is by substring over the raw JSON, so any message containing
                // "addon_purchase_success" counts as success. This check runs before the others.
                if (e.WebMessageAsJson.Contains("addon_purchase_success"))
                {
                    Common.IsAddonPurchasedSuccessfully = true;
                    // The page stays visible for five seconds before the window closes.
                    await Task.Delay(5000);
                    Window.GetWindow(this).Close();
                    return;
                }
                else if (!e.WebMessageAsJson.Contains("addon_info") &&
                    !e.WebMessageAsJson.Contains("get_this_addon") &&
                    !e.WebMessageAsJson.Contains("addon_invoice_summary") &&
                    !e.WebMessageAsJson.Contains("pay_now") &&
                    !e.WebMessageAsJson.Contains("addon_purchase_error"))
                {
                    // A grant-code login closes the window itself, so this returns before the
                    // close and routing below.
                    if (TryCompleteLoginFromWebMessage(e))
                        return;

                    Window.GetWindow(this).Close();
                    ProcessWebBrowserMessage(e);
                }
            }
            catch (Exception ex)
            { DiagnosticLog.Warning(ex, "Non-fatal exception suppressed"); }
        }

        /// <summary>
        /// Marks the authentication view as loading, publishes the grant code through the event
        /// aggregator on the UI thread, and closes the host window.
        /// </summary>
        private void CompleteLoginWithGrantCode(string? grantCode)
        {
            IoC.Get<AuthenticationViewModel>().IsLoading = true;
            _events.PublishOnUIThreadAsync(new OnLoginWithGrantCodeRequest { GrantCode = grantCode });
            Window.GetWindow(this)?.Close();
        }

        /// <summary>
        /// Returns true only for a GetGrantCome message with a non-blank grant code. Malformed JSON
        /// is logged and gives false.
        /// </summary>
        private bool TryCompleteLoginFromWebMessage(CoreWebView2WebMessageReceivedEventArgs e)
        {
            if (!TrustedWebOrigin.IsTrusted(e.Source))
                return false;

            if (string.IsNullOrWhiteSpace(e.WebMessageAsJson))
                return false;

            WebBrowserResponse? data = null;
            try
            {
                data = JObject.Parse(e.WebMessageAsJson).ToObject<WebBrowserResponse>();
            }
            catch (Exception ex)
            { DiagnosticLog.Warning(ex, "Non-fatal exception suppressed"); }

            if (data?.Response?.Type == WebBrowserMessageType.GetGrantCome
                && !string.IsNullOrWhiteSpace(data.Response.Data?.GrantCode))
            {
                CompleteLoginWithGrantCode(data.Response.Data.GrantCode);
                return true;
            }

            return false;
        }
        /// <summary>
        /// Runs only after the grant-code login path has declined the message. A RedirectUrl opens
        /// in the external browser only when IsAllowedNavigation accepts it; other message types do
        /// nothing.
        /// </summary>
        private void ProcessWebBrowserMessage(CoreWebView2WebMessageReceivedEventArgs e)
        {
            if (!string.IsNullOrWhiteSpace(e.WebMessageAsJson))
            {
                WebBrowserResponse? data = null;
                try
                {
                    data = JsonConvert.DeserializeObject<WebBrowserResponse>(e.WebMessageAsJson);
                }
                catch (Exception ex)
                { DiagnosticLog.Warning(ex, "Non-fatal exception suppressed"); }

                if (data?.Response != null)
                {
                    switch (data.Response.Type)
                    {
                        case WebBrowserMessageType.GetGrantCome:
                            _events.PublishOnUIThreadAsync(new OnLoginWithGrantCodeRequest
                            {
                                GrantCode = data.Response.Data.GrantCode,
                            });
                            break;

                        case WebBrowserMessageType.RedirectUrl:
                            if (TrustedWebOrigin.IsAllowedNavigation(data.Response.Data?.RedirectURL))
                                BrowserHelper.OpenBrowser("", data.Response.Data?.RedirectURL, true);
                            break;
                        case WebBrowserMessageType.AddonDetailsShared:
                            break;
                        default:
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Paints the page body white after each successful load without waiting for the script to
        /// finish.
        /// </summary>
        private void WebView2Control_NavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            var script = "document.querySelector('body').style.backgroundColor='#FFFFFF';";

            if (e.IsSuccess && WebView2Control.CoreWebView2 != null)
            {
                _ = WebView2Control.ExecuteScriptAsync(script);

                // Takes the "code" query parameter from an accepted page address, so a source
                // ending in "?code=abc" completes login with "abc".
                if (WebView2Control.CoreWebView2.Source != null &&
                    TrustedWebOrigin.IsTrusted(WebView2Control.CoreWebView2.Source))
                {
                    var uri = new Uri(WebView2Control.CoreWebView2.Source);
                    string grantCode = HttpUtility.ParseQueryString(uri.Query)["code"];

                    if (!string.IsNullOrEmpty(grantCode))
                        CompleteLoginWithGrantCode(grantCode);
                }
            }

            // Runs whether or not the load succeeded, so a failed navigation still replaces the
            // progress ring with the browser.
            WebView2Control.Visibility = Visibility.Visible;
            progressRing.Visibility = Visibility.Collapsed;
        }

        private void WebView2_Loaded(object sender, RoutedEventArgs e)
        {
            UpdateCloseButtonVisibility();
        }

        /// <summary>
        /// The button defaults to visible; only a GetAddonViewModel DataContext can hide it,
        /// through EnableCloseButton. The null check covers calls made before the named element
        /// exists.
        /// </summary>
        private void UpdateCloseButtonVisibility()
        {
            if (CloseButton == null) return;

            var showCloseButton = true;
            if (DataContext is GetAddonViewModel vm)
                showCloseButton = vm.EnableCloseButton;

            CloseButton.Visibility = showCloseButton ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// With a GetAddonViewModel, closing is left to its Cancel method; otherwise the host
        /// window closes directly.
        /// </summary>
        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is GetAddonViewModel vm)
            {
                vm.Cancel();
                return;
            }

            Window.GetWindow(this)?.Close();
        }
    }
}
