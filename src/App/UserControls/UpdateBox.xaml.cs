/*
 * Shows a modal update prompt and, when the user accepts, hands the update to a separate updater
 * executable and shuts the application down. The static Show method creates the window and stores
 * the optional release-notes URL, live version, setup URL and hash through SetProperties. It then
 * blocks in ShowDialog and returns whatever result a button handler recorded. On load the window
 * blurs and disables the main window, centres itself over it, fills the version placeholder and
 * loads release notes into a WebView2 limited to URIs that SecureProcess accepts. The positive
 * button checks the setup URL and hash, locates the updater, and launches it with quoted arguments
 * and a signature check; the negative button restores the main window and closes.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Effects;
using Microsoft.Web.WebView2.Core;
using TalveTro.App.Helper;
using TalveTro.App.Properties;
using TalveTro.Common.CSharpExtensions;
using TalveTro.Common.Logging;
using TalveTro.Common.Security;
using TalveTro.Entity.Models;
using TalveTro.Service.Helper;
using TalveTro.Service.Services;

namespace TalveTro.App.UserControls
{
    /// <summary>
    /// Interaction logic for UpdateBox.xaml
    /// </summary>
    public partial class UpdateBox : Window
    {
        /// <summary>
        /// Result handed back by Show; it stays OK if the window closes without either button
        /// handler running.
        /// </summary>
        private MessageBoxResult MessageBoxExtendedResult = MessageBoxResult.OK;
        /// <summary>
        /// These four fields stay empty strings unless SetProperties receives non-empty values,
        /// which is why later checks use IsNullOrWhiteSpace rather than null checks.
        /// </summary>
        private string ReleaseUrl = string.Empty;
        private string LiveVersion = string.Empty;
        private string SetupUrl = string.Empty;
        private string AppHash = string.Empty;

        public UpdateBox()
        {
            InitializeComponent();
        }

        /// <summary>
        /// SetProperties must run before ShowDialog because Window_Loaded reads LiveVersion and
        /// ReleaseUrl. With the default hideRemindMe of true, only the positive button is offered.
        /// </summary>
        public static MessageBoxResult Show(bool hideRemindMe = true, string releaseNotesUrl = null, string liveVersion = null, string setupUrl = null, string appHash = null)
        {
            UpdateBox updateBox = new UpdateBox();
            updateBox.SetProperties(hideRemindMe, releaseNotesUrl, liveVersion, setupUrl, appHash);
            updateBox.ShowDialog();
            return updateBox.MessageBoxExtendedResult;
        }

        private void PositiveButton_Click(object sender, RoutedEventArgs e)
        {
            // Decided by comparing the button's displayed text with the localized Yes string: a
            // match records Yes, and any other caption records OK.
            MessageBoxExtendedResult = this.PositiveButton.Content.ToString() == Properties.Resources.Yes.ToString() ? MessageBoxResult.Yes : MessageBoxResult.OK;

            // A setup URL that is not an allowed download location is cleared, so the emptiness
            // check below rejects it.
            if (!string.IsNullOrWhiteSpace(SetupUrl) && !SecureProcess.IsAllowedDownloadUrl(SetupUrl))
            {
                SetupUrl = string.Empty;
            }

            // An unacceptable release-notes URL is cleared and later sent to the updater as an
            // empty value; it does not stop the update.
            if (!string.IsNullOrWhiteSpace(ReleaseUrl) && !SecureProcess.TryGetSafeHttpUri(ReleaseUrl, out _))
            {
                ReleaseUrl = string.Empty;
            }

            // An empty normalized hash stops the update the same way a missing setup URL does.
            var normalizedHash = SecureProcess.NormalizeSha256Hex(AppHash);
            if (string.IsNullOrWhiteSpace(SetupUrl) || string.IsNullOrWhiteSpace(normalizedHash))
            {
                // Returning here leaves this dialog open, with MessageBoxExtendedResult already
                // set by the line above.
                ShowUpdateError("Windows could not verify this as an approved ZALLANIX installer, so installation was not started. Please try again or download TALVETRO from the official website.", "Update could not be verified");
                return;
            }

            // ResolveUpdaterPath can return a fallback path that does not exist, so existence is
            // checked again here.
            var updaterPath = ResolveUpdaterPath();
            if (string.IsNullOrWhiteSpace(updaterPath) || !File.Exists(updaterPath))
            {
                ShowUpdateError("Unable to find the TALVETRO updater. Please reinstall the application.", "Updater not found");
                return;
            }

            // Flag and value pairs in a fixed order. Null values become empty strings, a missing
            // username is sent as "-1", and an unset auto-update setting is sent as "disabled".
            var arguments = SecureProcess.BuildQuotedArguments(
                "-app_version_string", TalveTro.Service.Helper.Common.ProductFileVersion ?? string.Empty,
                "-app_build_number", TalveTro.Service.Helper.Common.ProductBuildVersion ?? string.Empty,
                "-app_release_code", TalveTro.Service.Helper.Common.ReleaseTypeCode ?? string.Empty,
                "-os_version", TalveTro.Service.Helper.Common.OSName ?? string.Empty,
                "-user_id", !AtomModel.Username.IsNullOrEmpty() ? AtomModel.Username : "-1",
                "-live_version", LiveVersion ?? string.Empty,
                "-release_notes_url", ReleaseUrl ?? string.Empty,
                "-setup_url", SetupUrl ?? string.Empty,
                "-app_hash", normalizedHash,
                "-app_forced", AtomModel.IsUpdateForced ? "true" : "false",
                "-app_auto_update", AtomModel.IsAutoUpdateEnabled ?? "disabled");

            // The launch requires an Authenticode signature from the named publisher and runs the
            // updater with its own folder as the working directory.
            if (!SecureProcess.StartExecutable(updaterPath, arguments, Path.GetDirectoryName(updaterPath), requireAuthenticode: true, expectedPublisher: "Northwind Communications Ltd"))
            {
                ShowUpdateError("Unable to start the TALVETRO updater. Please try again or reinstall the application.", "Update failed");
                return;
            }

            // A failure to dispose the tray icon is only logged, so the shutdown below still
            // happens.
            try
            {
                Common.NotifyIcon?.Dispose();
            }
            catch(Exception ex) 
            {
                DiagnosticLog.Warning(ex, "Non-fatal exception suppressed", nameof(PositiveButton_Click));
            }
            
            // Setting DialogResult to true closes the dialog before the whole application shuts
            // down.
            DialogResult = true;
            Application.Current.Shutdown();
        }

        /// <summary>
        /// Shows an OK-only message box owned by this window, so it appears over the update prompt.
        /// </summary>
        private void ShowUpdateError(string message, string caption)
        {
            MessageBoxExtended.Show(
                message,
                caption,
                MessageBoxButton.OK,
                App.AppName,
                false,
                Properties.Resources.OK,
                "",
                true, false, false, false, false, false, false, this);
        }

        /// <summary>
        /// Tries the configured updater path first and then two file names in the application base
        /// directory. If none of these files exist, it returns the first base-directory name, so
        /// the caller's existence check fails. An exception while reading the configured path is
        /// logged and the search continues.
        /// </summary>
        private static string ResolveUpdaterPath()
        {
            try
            {
                var updaterPath = TalveTro.Service.Helper.Common.AppUpdaterFullName;
                if (!string.IsNullOrWhiteSpace(updaterPath) && File.Exists(updaterPath))
                {
                    return updaterPath;
                }
            }
            catch (Exception ex)
            {
                DiagnosticLog.Warning(ex, "Non-fatal exception suppressed", nameof(ResolveUpdaterPath));
            }

            var baseDir = AppDomain.CurrentDomain.BaseDirectory;
            var branded = Path.Combine(baseDir, "TALVETRO.Updater.exe");
            if (File.Exists(branded))
            {
                return branded;
            }

            var technical = Path.Combine(baseDir, "TalveTro.Updater.exe");
            // For example, if only TalveTro.Updater.exe is present, that path is returned.
            return File.Exists(technical) ? technical : branded;
        }

        private void NegativeButton_Click(object sender, RoutedEventArgs e)
        {
            // Records No when the caption matches the localized No string and Cancel otherwise.
            // The next lines undo the blur and disabling done in Window_Loaded.
            MessageBoxExtendedResult = this.NegativeButton.Content.ToString() == Properties.Resources.No.ToString() ? MessageBoxResult.No : MessageBoxResult.Cancel;
            DialogResult = false;
            var main = Application.Current.MainWindow;
            BlurEffect blur = new BlurEffect();
            blur.Radius = 0;
            main.Effect = blur;
            main.IsEnabled = true;
            Close();
        }

        /// <summary>
        /// This is an async void event handler, so all of its work is inside a try block and
        /// failures are logged instead of reaching the dispatcher.
        /// </summary>
        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                var main = Application.Current.MainWindow;
                BlurEffect blur = new BlurEffect();
                blur.Radius = 5;
                main.Effect = blur;
                main.IsEnabled = false;

                // A hidden main window gets a fixed size so that the centring below has dimensions
                // to work with.
                if (!main.IsVisible)
                {
                    main.Width = 610.4;
                    main.Height = 515.2;
                }

                // Centres over the main window. For example, Left 100, Width 610.4 and ActualWidth
                // 400 give 100 + 210.4 / 2 = 205.2.
                Left = (main.Left + (main.Width - this.ActualWidth) / 2);
                Top = (main.Top + (main.Height - this.ActualHeight) / 2);

                // LiveVersion is empty when Show received no live version, so the placeholder is
                // then removed without a replacement.
                this.InstallText.Text = this.InstallText.Text.Replace("{app_version_live}", this.LiveVersion);
                await this.InitializeReleaseNotesWebViewAsync();
            }
            catch(Exception ex) { DiagnosticLog.Warning(ex, "Non-fatal exception suppressed", nameof(Window_Loaded)); }
        }

        /// <summary>
        /// Uses the URL passed to Show and falls back to the App's UrlRelease. If neither passes
        /// the HTTP check, the viewer is collapsed.
        /// </summary>
        private async Task InitializeReleaseNotesWebViewAsync()
        {
            try
            {
                var releaseNotesUrl = !string.IsNullOrWhiteSpace(ReleaseUrl)
                    ? ReleaseUrl
                    : (Application.Current as App)?.UrlRelease;
                if (string.IsNullOrWhiteSpace(releaseNotesUrl) || !SecureProcess.TryGetSafeHttpUri(releaseNotesUrl, out var releaseNotesUri))
                {
                    WebView2Control.Visibility = Visibility.Collapsed;
                    return;
                }

                WebView2Control.Visibility = Visibility.Visible;
                // If the control cannot be made ready, the failure is logged and the method
                // returns without navigating.
                if (!await WebView2NavigationHelper.EnsureReadyAsync(WebView2Control))
                {
                    DiagnosticLog.Information("UpdateBox WebView2 failed after profile repair");
                    return;
                }
                // Scripts stay enabled, while context menus, dev tools, zoom, the status bar, host
                // objects and web messages are turned off.
                var coreSettings = WebView2Control.CoreWebView2.Settings;
                coreSettings.IsScriptEnabled = true;
                coreSettings.AreDefaultContextMenusEnabled = false;
                coreSettings.AreDevToolsEnabled = false;
                coreSettings.IsZoomControlEnabled = false;
                coreSettings.IsStatusBarEnabled = false;
                coreSettings.AreHostObjectsAllowed = false;
                coreSettings.IsWebMessageEnabled = false;
                // Removing each handler before adding it keeps a single subscription if this
                // method runs more than once.
                WebView2Control.CoreWebView2.NavigationStarting -= ReleaseNotesNavigationStarting;
                WebView2Control.CoreWebView2.NavigationStarting += ReleaseNotesNavigationStarting;
                WebView2Control.NavigationCompleted -= ReleaseNotesNavigationCompleted;
                WebView2Control.NavigationCompleted += ReleaseNotesNavigationCompleted;
                WebView2Control.CoreWebView2.Navigate(releaseNotesUri.AbsoluteUri);
            }
            catch (Exception ex)
            {
                // The retry uses only ReleaseUrl, not the App fallback, and only when CoreWebView2
                // already exists.
                DiagnosticLog.Warning(ex, "UpdateBox release notes WebView2 failed", nameof(InitializeReleaseNotesWebViewAsync));
                try
                {
                    if (WebView2Control.CoreWebView2 != null && SecureProcess.TryGetSafeHttpUri(ReleaseUrl, out var releaseNotesUri))
                    {
                        WebView2Control.CoreWebView2.Navigate(releaseNotesUri.AbsoluteUri);
                    }
                }
                catch (Exception fallback) { DiagnosticLog.Warning(fallback, "UpdateBox WebView2 navigate fallback failed", nameof(InitializeReleaseNotesWebViewAsync)); }
            }
        }

        /// <summary>
        /// Cancels any navigation whose URI fails the HTTP check, including link clicks and
        /// redirects inside the page. It is static because it uses no instance state.
        /// </summary>
        private static void ReleaseNotesNavigationStarting(object sender, CoreWebView2NavigationStartingEventArgs args)
        {
            if (args == null)
            {
                return;
            }

            if (!SecureProcess.TryGetSafeHttpUri(args.Uri, out _))
            {
                args.Cancel = true;
            }
        }

        private void ReleaseNotesNavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            // The viewer is shown after every completed navigation, whether or not it succeeded.
            WebView2Control.Visibility = Visibility.Visible;
        }

        private void SetProperties(bool hideRemindMe = true, string releaseNotesUrl = null, string liveVersion = null, string setupUrl = null, string appHash = null)
        {
            // When hideRemindMe is true the negative button is hidden, so only the positive
            // choice is offered.
            if (hideRemindMe)
            {
                this.NegativeButton.Visibility = Visibility.Collapsed;
            }
            else
            {
                this.NegativeButton.Visibility = Visibility.Visible;
            }

            // Null or empty arguments leave the matching field at its empty default.
            if (!string.IsNullOrEmpty(releaseNotesUrl))
            {
                this.ReleaseUrl = releaseNotesUrl;
            }

            if (!string.IsNullOrEmpty(liveVersion))
            {
                this.LiveVersion = liveVersion;
            }

            if (!string.IsNullOrEmpty(setupUrl))
            {
                this.SetupUrl = setupUrl;
            }

            if (!string.IsNullOrEmpty(appHash))
            {
                this.AppHash = appHash;
            }
        }
    }
}
