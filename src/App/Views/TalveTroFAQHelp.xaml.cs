/*
 * Hosts the FAQ page in a WebView2 control. The constructor starts the asynchronous setup without
 * awaiting it. The setup locks down browser features, hides scrollbars through an injected script,
 * blocks navigations the URL check rejects, disables the cache and navigates. The web view stays
 * hidden behind the loading indicator until a navigation completes.
 */
using Microsoft.Web.WebView2.Core;
using System;
using System.Runtime;
using System.Windows.Controls;
using TalveTro.App.Helper;
using TalveTro.Common.Logging;
using TalveTro.Common.Security;

namespace TalveTro.App.Views
{
    /// <summary>
    /// Interaction logic for TalveTroFAQHelp.xaml
    /// </summary>
    public partial class TalveTroFAQHelp : UserControl
    {
        /// <summary>
        /// Runs on every new document: once the DOM is loaded it forces the body to scroll and adds
        /// a style that hides WebKit scrollbars, so the page still scrolls but shows no bars.
        /// </summary>
        private const string ScrollbarHideScript = "document.addEventListener('DOMContentLoaded',function(){document.querySelector('body').style.overflow='scroll';var style=document.createElement('style');" +
            "style.type='text/css';" +
            "style.appendChild(document.createTextNode('::-webkit-scrollbar{display:none}'));" +
            "document.getElementsByTagName('body')[0].appendChild(style);});";

        public TalveTroFAQHelp()
        {
            InitializeComponent();
            InitializeWebView2ControlProperties();
        }
       private async void InitializeWebView2ControlProperties()
        {

            try
            {
                // If the control never becomes ready, setup stops here and the visibility flags
                // are left as the XAML sets them.
                if (!await WebView2NavigationHelper.EnsureReadyAsync(WebView2Control)) return;
                WebView2Control.Visibility = System.Windows.Visibility.Hidden;
                IsLoading.Visibility = System.Windows.Visibility.Visible;
                WebView2Control.CoreWebView2.Settings.IsScriptEnabled = true;
                WebView2Control.CoreWebView2.Settings.IsGeneralAutofillEnabled = false;
                WebView2Control.CoreWebView2.Settings.IsPinchZoomEnabled = false;
                WebView2Control.CoreWebView2.Settings.IsZoomControlEnabled = false;
                WebView2Control.CoreWebView2.Settings.IsPasswordAutosaveEnabled = false;
                WebView2Control.CoreWebView2.Settings.IsSwipeNavigationEnabled = false;
                WebView2Control.CoreWebView2.Settings.AreDevToolsEnabled = false;
                WebView2Control.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
                WebView2Control.CoreWebView2.Settings.AreBrowserAcceleratorKeysEnabled = false;
                WebView2Control.CoreWebView2.Settings.AreHostObjectsAllowed = false;
                WebView2Control.CoreWebView2.Settings.IsWebMessageEnabled = false;
                await WebView2Control.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(ScrollbarHideScript);
                // Every navigation, including link clicks inside the page, is cancelled unless
                // SecureProcess accepts its URI for the given host.
                WebView2Control.CoreWebView2.NavigationStarting += (s, args) =>
                {
                    if (!SecureProcess.IsAllowedDownloadUrl(args.Uri, "portal.example"))
                    {
                        args.Cancel = true;
                    }
                };
                // Subscribed before the first navigation so its completion is not missed.
                WebView2Control.NavigationCompleted += WebView2Control_NavigationCompleted;
                await WebView2NavigationHelper.DisableCacheAsync(WebView2Control.CoreWebView2);
                // If the address fails the check, nothing is navigated and the loading indicator
                // stays visible.
                if (SecureProcess.TryGetSafeHttpUri("https://portal.example/#faqs", out var getFaqUri))
                    WebView2NavigationHelper.NavigateFresh(WebView2Control.CoreWebView2, getFaqUri);
            }
            catch(Exception ex)
            {
                DiagnosticLog.Warning(ex);
            }

        }

        /// <summary>
        /// Runs on every completed navigation, successful or not, and swaps the loading indicator
        /// for the page.
        /// </summary>
        private void WebView2Control_NavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            WebView2Control.Visibility = System.Windows.Visibility.Visible;
            IsLoading.Visibility = System.Windows.Visibility.Hidden;
        }
    }
}
