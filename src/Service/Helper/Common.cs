using System;
using System.IO;
using System.Reflection;
using Microsoft.Win32;
using TalveTro.Core.Interfaces;
using TalveTro.Service.Contracts;

namespace TalveTro.Service.Helper
{
    /// <summary>
    /// Process-wide values that the app sets at startup and the layers read.
    /// </summary>
    public static class Common
    {
        public static string ProductBuildVersion { get; set; }

        public static string ProductFileVersion { get; set; }

        /// <summary>The full version string, e.g. "1.0.0-beta(1.0.0)".</summary>
        public static string ProductVersion { get; set; }

        public static string Environment { get; set; }

        public static string ReleaseType { get; set; }

        public static string ReleaseTypeCode { get; set; }

        public static bool MuteTracker { get; set; }

        /// <summary>The UI culture name, e.g. "en-US".</summary>
        public static string AppLanguage { get; set; } = "en-US";

        /// <summary>The culture name used in localized file names; en-US when no language is set.</summary>
        public static string AppLanguageLocale => string.IsNullOrWhiteSpace(AppLanguage) ? "en-US" : AppLanguage.Trim();

        public static ISettingsProvider SettingsProvider { get; set; }

        public static IBrowserLauncher BrowserLauncher { get; set; }

        /// <summary>The app's writable data folder (%LocalAppData%\TALVETRO): cache and logs live here.</summary>
        public static string AppDataFolder { get; set; } = Path.Combine(
            System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "TALVETRO");

        private static Assembly EntryAssembly => Assembly.GetEntryAssembly() ?? typeof(Common).Assembly;

        /// <summary>The executable's name without extension (TALVETRO).</summary>
        public static string ExeName => Path.GetFileNameWithoutExtension(EntryAssembly.Location);

        public static string ExePath => EntryAssembly.Location;

        /// <summary>The Windows product name, e.g. "Windows 10 Pro", else the OS version string.</summary>
        public static string OSName
        {
            get
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
                {
                    return key?.GetValue("ProductName") as string ?? System.Environment.OSVersion.VersionString;
                }
            }
        }

        /// <summary>The updater installed beside the app.</summary>
        public static string AppUpdaterFullName => Path.Combine(Path.GetDirectoryName(ExePath) ?? string.Empty, "Updater", ExeName + ".Updater.exe");

        public static class Resources
        {
            /// <summary>Looks up a localized string of the app by resource name.</summary>
            public static Func<string, string> GetString { get; set; }
        }

        /// <summary>Names of the content files that CachingService keeps.</summary>
        public static class CachedFiles
        {
            public static string RemoteConfig { get; set; } = "remoteconfig";
            public const string DedicatedIPAddonDetails = "dedicated-ip-addon-details";
            public const string FileDevices = "setup-other-devices";

            /// <summary>("remoteconfig", "en-US") gives "remoteconfig-en-US".</summary>
            public static string GetLocalizedFilename(string fileSlug, string locale) => $"{fileSlug?.Trim()}-{locale?.Trim()}";
        }
    }
}
