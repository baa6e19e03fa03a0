/*
 * Sets up a WebView2 control's browser environment in one fixed per-user folder under local
 * application data, and loads pages so that cached copies are bypassed. EnsureReadyAsync checks
 * for the runtime and creates the folder through GetUserDataFolder. It then tries to start the
 * control with an environment bound to that folder. If that fails, it empties and recreates the
 * folder and tries again, and last of all lets the control use its default setup.
 * TryDeleteDirectory only acts on the canonical folder or a path under it, and skips reparse
 * points. DisableCacheAsync and NavigateFresh take an initialized CoreWebView2, so they belong
 * after EnsureReadyAsync returns true.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using TalveTro.Common.Logging;
using System;
using System.IO;
using System.Threading.Tasks;

namespace TalveTro.App.Helper
{
    internal static class WebView2NavigationHelper
    {
        /// <summary>
        /// The headers are joined by CRLF, because CreateWebResourceRequest takes all extra headers
        /// as one string. They tell the server and any proxy not to answer from a stored copy.
        /// </summary>
        private const string NoCacheRequestHeaders =
            "Cache-Control: no-cache, no-store, must-revalidate\r\nPragma: no-cache\r\nExpires: 0";

        /// <summary>
        /// Returns the folder path even when creating it fails, so callers always get a path.
        /// Setting WEBVIEW2_USER_DATA_FOLDER makes WebView2 instances that pass no folder of their
        /// own use this same one.
        /// </summary>
        public static string GetUserDataFolder()
        {
            var folder = GetCanonicalUserDataFolder();
            try
            {
                Directory.CreateDirectory(folder);
                Environment.SetEnvironmentVariable("WEBVIEW2_USER_DATA_FOLDER", folder);
            }
            catch (Exception ex)
            {
                DiagnosticLog.Warning(ex, "WebView2 user data folder create failed");
            }

            return folder;
        }

        /// <summary>
        /// Spaces in the organization name become underscores. GetFullPath normalizes the result,
        /// so IsAllowedProfileFolder compares two paths in the same form.
        /// </summary>
        private static string GetCanonicalUserDataFolder()
        {
            return Path.GetFullPath(Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                App.OrganizationName.Replace(" ", "_"),
                "WebView2"));
        }

        /// <summary>
        /// Gives true only for the canonical folder itself or a path below it. Trailing separators
        /// are trimmed, and exactly one is appended before StartsWith, so a sibling such as
        /// "...\WebView2Old" does not match. The comparison ignores case. A blank path or one that
        /// cannot be resolved gives false.
        /// </summary>
        private static bool IsAllowedProfileFolder(string folder)
        {
            if (string.IsNullOrWhiteSpace(folder))
            {
                return false;
            }

            try
            {
                var full = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                var allowed = GetCanonicalUserDataFolder().TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                return string.Equals(full, allowed, StringComparison.OrdinalIgnoreCase)
                       || full.StartsWith(allowed + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception ex)
            {
                DiagnosticLog.Warning(ex, "WebView2 profile folder path validation failed");
                return false;
            }
        }

        /// <summary>
        /// A null or empty version string, or an exception, is treated as no installed runtime.
        /// </summary>
        public static bool IsRuntimeAvailable()
        {
            try
            {
                return !string.IsNullOrEmpty(CoreWebView2Environment.GetAvailableBrowserVersionString(null, null));
            }
            catch (Exception ex)
            {
                DiagnosticLog.Warning(ex, "WebView2 runtime version check failed");
                return false;
            }
        }

        public static async Task<bool> EnsureReadyAsync(WebView2 control)
        {
            if (control == null)
            {
                return false;
            }

            // An already initialized control is reported ready without creating a new environment.
            if (control.CoreWebView2 != null)
            {
                return true;
            }

            if (!IsRuntimeAvailable())
            {
                return false;
            }

            var folder = GetUserDataFolder();
            try
            {
                Directory.CreateDirectory(folder);
            }
            catch (Exception ex)
            {
                DiagnosticLog.Warning(ex, "WebView2 user data folder create failed");
            }

            if (await TryEnsureAsync(control, folder).ConfigureAwait(true))
            {
                return true;
            }

            // The second attempt runs against an emptied and recreated folder.
            DiagnosticLog.Information("WebView2 init failed; repairing user data folder");
            TryDeleteDirectory(folder);

            try
            {
                Directory.CreateDirectory(folder);
            }
            catch (Exception ex)
            {
                DiagnosticLog.Warning(ex, "WebView2 user data folder recreate failed");
            }

            if (await TryEnsureAsync(control, folder).ConfigureAwait(true))
            {
                return true;
            }

            // This is the last resort. The default environment still picks up the folder from the
            // environment variable, if GetUserDataFolder managed to set it.
            try
            {
                await control.EnsureCoreWebView2Async().ConfigureAwait(true);
                return control.CoreWebView2 != null;
            }
            catch (Exception ex)
            {
                DiagnosticLog.Warning(ex, "WebView2 default EnsureCoreWebView2Async failed");
                return false;
            }
        }

        /// <summary>
        /// ConfigureAwait(true) keeps each continuation on the calling UI thread, which the WPF
        /// control requires. Any failure is logged and reported as false, so the caller can move on
        /// to its next attempt.
        /// </summary>
        private static async Task<bool> TryEnsureAsync(WebView2 control, string folder)
        {
            try
            {
                var env = await CoreWebView2Environment.CreateAsync(null, folder).ConfigureAwait(true);
                await control.EnsureCoreWebView2Async(env).ConfigureAwait(true);
                return control.CoreWebView2 != null;
            }
            catch (Exception ex)
            {
                DiagnosticLog.Warning(ex, "WebView2 ensure failed");
                return false;
            }
        }

        private static void TryDeleteDirectory(string folder)
        {
            // Refusing any path outside the canonical folder keeps the recursive delete below from
            // reaching other data.
            if (!IsAllowedProfileFolder(folder) || !Directory.Exists(folder))
            {
                return;
            }

            try
            {
                // A folder that is a reparse point, such as a junction or symbolic link, is left
                // alone. If its attributes cannot be read, nothing is deleted.
                var attributes = File.GetAttributes(folder);
                if ((attributes & FileAttributes.ReparsePoint) != 0)
                {
                    return;
                }
            }
            catch (Exception ex)
            {
                DiagnosticLog.Warning(ex, "WebView2 user data folder attribute check failed");
                return;
            }

            try
            {
                // A recursive delete fails as a whole if any file is locked. The fallback removes
                // each subfolder and file on its own, so whatever is not locked is still removed.
                Directory.Delete(folder, true);
            }
            catch (Exception ex)
            {
                DiagnosticLog.Warning(ex, "WebView2 user data folder delete failed");
                try
                {
                    foreach (var dir in Directory.GetDirectories(folder))
                    {
                        try
                        {
                            Directory.Delete(dir, true);
                        }
                        catch (Exception dirEx)
                        {
                            DiagnosticLog.Warning(dirEx, "WebView2 user data subfolder delete failed");
                        }
                    }

                    foreach (var file in Directory.GetFiles(folder))
                    {
                        try
                        {
                            File.Delete(file);
                        }
                        catch (Exception fileEx)
                        {
                            DiagnosticLog.Warning(fileEx, "WebView2 user data file delete failed");
                        }
                    }
                }
                catch (Exception cleanupEx)
                {
                    DiagnosticLog.Warning(cleanupEx, "WebView2 user data folder cleanup failed");
                }
            }
        }

        public static async Task DisableCacheAsync(CoreWebView2 coreWebView2)
        {
            if (coreWebView2 == null)
            {
                return;
            }

            try
            {
                // The Network domain is enabled before setCacheDisabled is sent. Clearing the disk
                // cache is wrapped separately, so it runs even when the DevTools calls fail.
                await coreWebView2.CallDevToolsProtocolMethodAsync("Network.enable", "{}");
                await coreWebView2.CallDevToolsProtocolMethodAsync(
                    "Network.setCacheDisabled",
                    "{\"cacheDisabled\":true}");
            }
            catch (Exception ex)
            {
                DiagnosticLog.Warning(ex, "Non-fatal exception suppressed");
            }

            try
            {
                await coreWebView2.Profile.ClearBrowsingDataAsync(CoreWebView2BrowsingDataKinds.DiskCache);
            }
            catch (Exception ex)
            {
                DiagnosticLog.Warning(ex, "Non-fatal exception suppressed");
            }
        }

        public static void NavigateFresh(CoreWebView2 coreWebView2, Uri uri)
        {
            if (coreWebView2 == null || uri == null)
            {
                return;
            }

            try
            {
                var request = coreWebView2.Environment.CreateWebResourceRequest(
                    uri.AbsoluteUri,
                    "GET",
                    Stream.Null,
                    NoCacheRequestHeaders);
                coreWebView2.NavigateWithWebResourceRequest(request);
            }
            catch (Exception ex)
            {
                DiagnosticLog.Warning(ex, "Non-fatal exception suppressed");
                try
                {
                    var separator = string.IsNullOrEmpty(uri.Query) ? "?" : "&";
                    var bustUri = new Uri(
                        uri.AbsoluteUri + separator + "_nocache=" + DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
                    coreWebView2.Navigate(bustUri.AbsoluteUri);
                }
                catch (Exception fallbackEx)
                {
                    DiagnosticLog.Warning(fallbackEx, "WebView2 no-cache navigate fallback failed");
                    coreWebView2.Navigate(uri.AbsoluteUri);
                }
            }
        }
    }
}
