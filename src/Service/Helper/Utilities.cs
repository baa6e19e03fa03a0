/*
 * Helpers for reachability and App Paths registration. Reachability is checked in two steps: the
 * local interfaces first, then a request to the web API only when one of them is up. Registration
 * writes the executable's path, folder and version under the current user's App Paths key, and
 * GetLastAppVersion reads that version back.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using Microsoft.Win32;
using TalveTro.Common.Logging;

namespace TalveTro.Service.Helper
{
    public static class Utilities
    {
        private const string AppPathsKey = @"Software\Microsoft\Windows\CurrentVersion\App Paths\";
        /// <summary>
        /// Shared by every probe; the five-second timeout surfaces as an exception, which the catch
        /// below turns into false.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };

        /// <summary>True when some network interface other than loopback or a tunnel is up.</summary>
        public static bool IsNetworkInterfaceAvailable()
        {
            // Only interfaces that are Up and neither loopback nor tunnel count; when none does,
            // no request is sent.
            return NetworkInterface.GetIsNetworkAvailable()
                && NetworkInterface.GetAllNetworkInterfaces().Any(n => n.OperationalStatus == OperationalStatus.Up
                    && n.NetworkInterfaceType != NetworkInterfaceType.Loopback
                    && n.NetworkInterfaceType != NetworkInterfaceType.Tunnel);
        }

        /// <summary>True when the web API answers at all (any HTTP status counts).</summary>
        public static async Task<bool> IsInternetAvailable()
        {
            if (!IsNetworkInterfaceAvailable())
            {
                return false;
            }
            try
            {
                // ResponseHeadersRead completes once the headers arrive, so the body is never
                // downloaded.
                using (var response = await Http.GetAsync(SettingsStore.Default.ApiBaseURL, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false))
                {
                    return true;
                }
            }
            catch (Exception ex)
            {
                DiagnosticLog.Warning(ex, "Web API unreachable");
                return false;
            }
        }

        /// <summary>The version stored when the program was last registered, or null.</summary>
        public static string GetLastAppVersion(string exeName)
        {
            // Null when the key or the value is absent, or when the value is not a string.
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(AppPathsKey + exeName + ".exe"))
            {
                return key?.GetValue("Version") as string;
            }
        }

        /// <summary>Registers the executable under App Paths (so Run finds it) with its version.</summary>
        public static void RegisterProgram(string exeName, string version)
        {
            // CreateSubKey also opens an existing key, so registering again overwrites the three
            // values.
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(AppPathsKey + exeName + ".exe"))
            {
                // The unnamed default value holds the full executable path.
                key.SetValue(string.Empty, Common.ExePath);
                key.SetValue("Path", System.IO.Path.GetDirectoryName(Common.ExePath) ?? string.Empty);
                key.SetValue("Version", version ?? string.Empty);
            }
        }

        public static void RemoveProgram(string exeName)
        {
            // Removes the key and its subkeys; an unregistered program is not an error.
            Registry.CurrentUser.DeleteSubKeyTree(AppPathsKey + exeName + ".exe", throwOnMissingSubKey: false);
        }
    }
}
