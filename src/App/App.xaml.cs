using Caliburn.Micro;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using Microsoft.Win32;
using System.Threading.Tasks;
using TalveTro.App.ViewModels;
using TalveTro.App.Helper;
using TalveTro.Entity.Models;
using TalveTro.Service.Contracts;
using TalveTro.Core.Interfaces;
using TalveTro.Core.Factory;
using TalveTro.Descifrar.Infrastructure;
using TalveTro.App.Interface;
using Constants = TalveTro.App.Helper.Constants;
using TalveTro.Infrastructure;
using TalveTro.Descifrar;
using SettingsProvider = TalveTro.Descifrar.SettingsProvider;
using TalveTro.App.UserControls;
using System.Configuration;
using TalveTro.Common.Logging;
using TalveTro.Common.Security;

namespace TalveTro.App
{
    public partial class App : Application, IDisposable, INotifyPropertyChanged
    {
        /// <summary>
        /// Starts when the App type is initialized, so the elapsed time covers startup from that
        /// point on.
        /// </summary>
        public static Stopwatch stopWatch { get; } = Stopwatch.StartNew();
        private Mutex m_Mutex;
        private SingleInstance singleInstance;
        private const string URISchemeString = "vpn://home/?code=";

        // Marks that a possibly corrupt user.config was already discarded this launch. If the
        // config is corrupt again right after the single-instance restart, surfacing the error is
        // safer than restarting forever in an endless loop.
        private const string SettingsResetMarker = "TALVETRO_SETTINGS_RESET";

        public static bool UpgradeSettings { get; set; } = false;
        public static bool IsAppClosing { get; private set; } = false;
        public bool isLightTheme;
        private string _urlRelease;

        public event PropertyChangedEventHandler PropertyChanged;
        public string UrlRelease
        {
            get { return _urlRelease; }
            set { _urlRelease = value; OnPropertyChanged("UrlRelease"); }
        }
        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        protected override void OnStartup(StartupEventArgs e)
        {
            try
            {
                // Heal a corrupt user.config BEFORE anything reads a setting. .NET will not delete
                // it at runtime, which wedges every launch until the file is removed by hand.
                // Discard it and restart once so the app comes back clean.
                RecoverCorruptUserSettings();

                // WebView2 components run under an "<exe name>.exe" process that cannot write to
                // the install directory (per-machine install under Program Files). Point their user
                // data folder at a writable app-owned location before anything instantiates WebView2.
                EnsureWebView2UserDataFolder();

                DispatcherUnhandledException += App_DispatcherUnhandledException;
                AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
                TaskScheduler.UnobservedTaskException += TaskScheduler_UnobservedTaskException;
                TlsConfig.EnforceModernTls();

                Guid guid = new(Constants.Guid);
                singleInstance = new SingleInstance(guid);

                if (!IsWindows8Or81())
                {

                    if (singleInstance.IsFirstInstance)
                    {
                        singleInstance.ArgumentsReceived += singleInstance_ArgumentsReceived;
                        singleInstance.ListenForArgumentsFromSuccessiveInstances();
                        // The closing flag of an earlier run's exit is cleared, so that a later
                        // copy (a vpn://home/?code= redirect) hands its arguments on to this one.
                        if (TalveTro.App.Properties.Settings.Default.IsAppClosing)
                        {
                            TalveTro.App.Properties.Settings.Default.IsAppClosing = false;
                            TalveTro.App.Properties.Settings.Default.Save();
                        }

                        if (e?.Args?.Length > 0)
                        {
                            // Any command-line argument at all sets this, not only a specific
                            // switch.
                            UpgradeSettings = true;
                        }

                        Service.Helper.Common.ProductBuildVersion = "1.0.0";

                        Service.Helper.Common.ProductFileVersion = "1.0.0";

                        Service.Helper.Common.Environment = TalveTro.App.Properties.Settings.Default.Environment;

                        Service.Helper.Common.ReleaseType = TalveTro.App.Properties.Settings.Default.ReleaseType;

                        Service.Helper.Common.ReleaseTypeCode = TalveTro.App.Properties.Settings.Default.ReleaseTypeCode;

                        // Worked example: with ReleaseTypeCode "beta" this gives
                        // "1.0.0-beta(1.0.0)".
                        Service.Helper.Common.ProductVersion = $"{Service.Helper.Common.ProductFileVersion}-{Service.Helper.Common.ReleaseTypeCode}({Service.Helper.Common.ProductBuildVersion})";

                        Service.Helper.Common.MuteTracker = TalveTro.App.Properties.Settings.Default.MuteTracker;

                        Service.Helper.Common.AppLanguage = TalveTro.App.Properties.Settings.Default.AppLanguage;

                        Entity.Models.AutoConnectOptionModel.RecommendedLocationLocalizedDisplayName = TalveTro.App.Properties.Resources.AutoConnectOptionRecommendedLocation;
                        Service.Helper.Common.Resources.GetString = GetResourceString();

                        // Resolves through the container filled in Bootstrapper.Configure. A
                        // failure here lands in the startup catch and ends the app.
                        Service.Helper.Common.SettingsProvider = IoC.Get<ISettingsProvider>();

                        Service.Helper.Common.BrowserLauncher = IoC.Get<IBrowserLauncher>();

                        Service.Helper.Common.CachedFiles.RemoteConfig = Common.CachedFiles.RemoteConfig;
                        // An AppLanguage that is not a valid culture name throws here, which lands
                        // in the startup catch and shuts the app down.
                        TalveTro.App.Properties.Resources.Culture = new CultureInfo(Service.Helper.Common.AppLanguage);
                        // Application.OnStartup raises the Startup event that the Bootstrapper
                        // hooks, which is what shows the shell. It comes after every Common value
                        // is set because view models read them. A second instance never reaches
                        // this line, so it never builds a window.
                        base.OnStartup(e);
                    }
                    else
                    {
                        // The persisted flag, not the static IsAppClosing. When it is set, this
                        // copy neither activates the window nor forwards its arguments; it only
                        // waits, clears the flag, saves it and exits.
                        if (TalveTro.App.Properties.Settings.Default.IsAppClosing)
                        {
                            // Blocks this second copy for 1.5 seconds on the UI thread before
                            // touching the shared settings file.
                            Task.Delay(1500).Wait();
                            TalveTro.App.Properties.Settings.Default.IsAppClosing = false;
                            TalveTro.App.Properties.Settings.Default.Save();
                        }
                        else
                        {
                            ActivateWindow();
                            // Sends the full command line, executable path included, so the
                            // receiver skips nothing by index and filters by the URI prefix
                            // instead.
                            singleInstance.PassArgumentsToFirstInstance(Environment.GetCommandLineArgs());
                        }

                        Current.Shutdown();
                    }


                }
                else
                {
                    // Windows 8 and 8.1 are not run on: the app ends instead of staying alive
                    // with no window.
                    Shutdown();
                }
            }
            catch (Exception ex)
            {
                DiagnosticLog.Warning(ex, "Application startup failed", "OnStartup");
                // Prefer the styled dialog; fall back to WPF MessageBox only if resources/theme are unavailable.
                try
                {
                    MessageBoxExtended.Show(
                        $"TALVETRO could not start. The install configuration store is missing. Please reinstall the application.\n\n{ex.Message}",
                        "Unable to start",
                        MessageBoxButton.OK,
                        "TALVETRO");
                }
                catch (Exception dialogEx)
                {
                    DiagnosticLog.Warning(dialogEx, "Startup error dialog failed", "OnStartup");
                    MessageBox.Show($"TALVETRO could not start. Please reinstall the application.\n\n{ex.Message}", "TALVETRO", MessageBoxButton.OK, MessageBoxImage.Error);
                }
                Shutdown();
            }
        }




        private static bool IsColorLight(Windows.UI.Color clr)
        {
            // The weights 5+2+1 sum to 8, so this tests whether the weighted mean channel is above
            // 128. White gives 8*255=2040 > 1024, which is light. Grey 128 gives exactly 1024,
            // which is not greater, so it counts as dark.
            return ((5 * clr.G) + (2 * clr.R) + clr.B) > (8 * 128);
        }

        public static event AuthCodeReceivedHandler OnNewAuthCodeRecieved;
        public delegate void AuthCodeReceivedHandler(string authCode);

        private static void singleInstance_ArgumentsReceived(object sender, ArgumentsReceivedEventArgs e)
        {
            //Process other instance args here
            try
            {
                // Element 0 is the executable path, because the sender passes
                // Environment.GetCommandLineArgs(). With one element there is nothing to scan.
                // That element is still checked below, but it never starts with the scheme prefix.
                if (e.Args.Length > 1)
                {
                    foreach (var arg in e.Args)
                    {
                        if (arg?.StartsWith(URISchemeString) == true)
                        {
                            string code = arg.Replace(URISchemeString, string.Empty).Split('&').First();
                            OnNewAuthCodeRecieved.Invoke(code);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                DiagnosticLog.Warning(ex, "Non-fatal exception suppressed", nameof(singleInstance_ArgumentsReceived));
            }
        }

        private static Func<string, string> GetResourceString()
        {
            return resourceName =>
            {
                string resourceString = string.Empty;
                try
                {
                    resourceString = TalveTro.App.Properties.Resources.ResourceManager.GetString(resourceName, TalveTro.App.Properties.Resources.Culture);
                }
                catch (Exception ex)
                {
                    DiagnosticLog.Warning(ex, "Non-fatal exception suppressed", nameof(GetResourceString));
                }
                return resourceString;
            };
        }

        private static bool ActivateWindow()
        {
            bool isRestored = false;
            // Matches any top-level window whose title is exactly AppName, whatever its class.
            IntPtr hWnd = FindWindow(null, AppName);

            if (hWnd != IntPtr.Zero)
            {
                // 9 is SW_RESTORE. ShowWindow returns whether the window was visible before the
                // call, not whether it was restored.
                isRestored = ShowWindow(hWnd, 9);
                SetForegroundWindow(hWnd);
            }
            return isRestored;
        }

        private static void BringAppToFront()
        {
            Process current = Process.GetCurrentProcess();
            // Only processes with the same executable name are touched. MainWindowHandle is zero
            // for a process without a main window.
            foreach (Process process in Process.GetProcessesByName(current.ProcessName))
            {
                if (process.Id != current.Id)
                {
                    SetForegroundWindow(process.MainWindowHandle);
                }
            }
        }

        [System.Runtime.InteropServices.DllImport("user32", CharSet = CharSet.Unicode)]
        static extern IntPtr FindWindow(string cls, string win);
        [System.Runtime.InteropServices.DllImport("user32")]
        static extern IntPtr SetForegroundWindow(IntPtr hWnd);
        [System.Runtime.InteropServices.DllImport("user32")]
        public static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        public static string AppName { get { return "TALVETRO"; } }
        public static string OrganizationName { get { return "TALVETRO"; } }

        /// <summary>
        /// Per-user, writable settings directory used by the app's persisted user.config.
        /// Located under %LocalAppData% so per-machine installs (Program Files) still work.
        /// </summary>
        public static string SettingsDirectory =>
            System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                OrganizationName);

        /// <summary>
        /// Points the WebView2 runtime at an app-owned, user-profile data folder.
        ///
        /// WebView2 spawns an "&lt;exe&gt;.exe" browser process (e.g. "TALVETRO.exe") and by default
        /// stores its profile in a folder beside that executable. Under a per-machine install the
        /// executable lives in read-only Program Files, so component creation fails with
        /// 0x80070005 (Access denied). Redirecting the data folder is the supported fix.
        /// Setting WEBVIEW2_USER_DATA_FOLDER takes precedence over
        /// CoreWebView2EnvironmentOptions.UserDataFolder and applies to any EnsureCoreWebView2Async.
        /// This must run before the first WebView2 instance is created.
        /// </summary>
        private static void EnsureWebView2UserDataFolder()
        {
            try
            {
                string appOwnedRoot = System.IO.Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    OrganizationName.Replace(" ", "_"),
                    "WebView2");

                // A no-op when the folder already exists. If it fails, the variable is not set and
                // WebView2 keeps its default location.
                System.IO.Directory.CreateDirectory(appOwnedRoot);
                // Affects only this process and processes it starts later. With OrganizationName
                // "TALVETRO" (no spaces, so Replace changes nothing) this is
                // %LocalAppData%\TALVETRO\WebView2, the same root as SettingsDirectory.
                Environment.SetEnvironmentVariable("WEBVIEW2_USER_DATA_FOLDER", appOwnedRoot);
            }
            catch (Exception ex)
            {
                DiagnosticLog.Warning(ex, "Non-fatal exception suppressed", nameof(EnsureWebView2UserDataFolder));
            }
        }

        /// <summary>
        /// Detects a corrupt user.config by reading a setting, deletes it and restarts once.
        ///
        /// When the runtime cannot parse the user.config it reports a ConfigurationErrorsException
        /// but does not delete the file, so every launch would re-read the broken file until
        /// someone removed it by hand.
        /// </summary>
        private static void RecoverCorruptUserSettings()
        {
            try
            {
                // Touch a real setting so the configuration system reads the file now, while there
                // is no window/theme/resource context that could itself die on the parse error.
                _ = TalveTro.App.Properties.Settings.Default.Environment;
            }
            catch (ConfigurationErrorsException ex)
            {
                string path = FindConfigFileName(ex);

                DiagnosticLog.Warning(ex, "User settings store unreadable: " + (path ?? "path unknown"),
                    nameof(RecoverCorruptUserSettings));

                // Only discard a plausible path. If the path cannot be determined we cannot fix it,
                // so leave the file alone and let the normal error path report the real problem.
                if (string.IsNullOrEmpty(path))
                {
                    return;
                }

                try
                {
                    File.Delete(path);
                    DiagnosticLog.Warning(null, "Discarded unreadable user settings: " + path,
                        nameof(RecoverCorruptUserSettings));
                }
                catch (Exception deleteEx)
                {
                    DiagnosticLog.Warning(deleteEx, "Could not discard user settings: " + path,
                        nameof(RecoverCorruptUserSettings));
                    return; // cannot delete -> cannot recover -> fall through to normal startup
                }

                // Never restart more than once per launch (see SettingsResetMarker).
                if (Environment.GetEnvironmentVariable(SettingsResetMarker) == "1")
                {
                    DiagnosticLog.Warning(null, "Settings already reset once this launch; not restarting again",
                        nameof(RecoverCorruptUserSettings));
                    return;
                }

                RestartAfterSettingsReset();
            }
        }

        /// <summary>
        /// Relaunches the app once the corrupt settings file is gone. The second launch rewrites a
        /// clean user.config with defaults. Exits once the relaunch has started; if the relaunch
        /// fails, startup continues in this process.
        /// </summary>
        private static void RestartAfterSettingsReset()
        {
            try
            {
                string exe = Process.GetCurrentProcess().MainModule.FileName;
                // EnvironmentVariables can only be set when UseShellExecute is false. The child
                // gets this process's environment plus the marker, which makes a second corrupt
                // read stop after deleting the file instead of restarting again.
                Process.Start(new ProcessStartInfo
                {
                    FileName = exe,
                    WorkingDirectory = Path.GetDirectoryName(exe) ?? string.Empty,
                    UseShellExecute = false,
                    EnvironmentVariables = { [SettingsResetMarker] = "1" }
                });
            }
            catch (Exception ex)
            {
                DiagnosticLog.Warning(ex, "Restart after settings reset failed", nameof(RestartAfterSettingsReset));
                return; // corrupt file is already gone; do not exit into a dead end
            }
            // The exit is safe here only because this runs before OnStartup creates the
            // SingleInstance. The relaunched copy, whose environment carries the marker, can therefore
            // become the first instance even if this process has not ended yet. Environment.Exit
            // also skips OnExit.
            Environment.Exit(0);
        }

        private static string FindConfigFileName(ConfigurationErrorsException exception)
        {
            for (Exception e = exception; e != null; e = e.InnerException)
            {
                // File.Exists keeps a stale or already-removed path from being returned. Null
                // means no exception in the inner chain named an existing file, and the caller
                // then leaves everything alone.
                if (e is ConfigurationErrorsException configEx
                    && !string.IsNullOrEmpty(configEx.Filename)
                    && File.Exists(configEx.Filename))
                {
                    return configEx.Filename;
                }
            }
            return null;
        }

        private void Dispose(bool disposing)
        {
            if (disposing && m_Mutex != null)
            {
                m_Mutex.ReleaseMutex();
                m_Mutex.Close();
                m_Mutex = null;
            }
        }

        public void Dispose()
        {
            singleInstance.Dispose();
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected override void OnExit(ExitEventArgs e)
        {
            try
            {
                Dispose();
                // The static flag, separate from the persisted Settings.Default.IsAppClosing that
                // startup checks.
                IsAppClosing = true;
                base.OnExit(e);
            }
            catch (Exception ex)
            {
                DiagnosticLog.Warning(ex, "Non-fatal exception suppressed", nameof(OnExit));
            }
        }

        public bool IsWindows8Or81()
        {
            // The lower-cased match on "windows 8" covers both "Windows 8" and "Windows 8.1"
            // product names. An empty OSName counts as not Windows 8.
            return !String.IsNullOrEmpty(OSName) && OSName.ToLower().Contains("windows 8");
        }

        public static string OSName
        {
            get
            {
                try
                {
                    // If the key is missing, OpenSubKey returns null and the dereference throws,
                    // which sends control to the fallbacks below.
                    return (string)Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion").GetValue("ProductName");
                }
                catch (Exception ex)
                {
                    DiagnosticLog.Warning(ex, "Non-fatal exception suppressed", nameof(OSName));
                    try
                    {
                        using (RegistryKey registryKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\WindowsNT\\CurrentVersion"))
                        {
                            if (registryKey != null)
                            {
                                return registryKey.GetValue("CurrentVersion").ToString();
                            }
                        }
                        // Uses the Win32_OperatingSystem Caption, or "" when the query returns no
                        // rows.
                        object caption = new ManagementObjectSearcher("SELECT * FROM Win32_OperatingSystem").Get().OfType<ManagementObject>().Select(x => x.GetPropertyValue("Caption")).FirstOrDefault();
                        return caption != null ? caption.ToString() : "";
                    }
                    catch (Exception wmiEx)
                    {
                        DiagnosticLog.Warning(wmiEx, "OS name WMI/registry fallback failed", nameof(OSName));
                    }
                }
                return "";
            }
        }

        private void App_DispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            try
            {
                // Logging runs for every UI-thread exception. Only ArgumentOutOfRangeException is
                // marked handled below, so every other exception still ends the app.
                var logger = IoC.Get<TalveTro.Core.Interfaces.ILogger>();
                logger?.Error(e.Exception, "DispatcherUnhandledException");
            }
            catch (Exception ex)
            {
                DiagnosticLog.Warning(ex, "Non-fatal exception suppressed", nameof(App_DispatcherUnhandledException));
            }

            // Keep out-of-range argument exceptions from crashing the app
            if (e.Exception is ArgumentOutOfRangeException)
            {
                e.Handled = true;
            }
        }

        private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            try
            {
                // ExceptionObject need not be an Exception, in which case null is logged. This
                // handler only logs and cannot keep the process alive.
                var ex = e.ExceptionObject as Exception;
                var logger = IoC.Get<TalveTro.Core.Interfaces.ILogger>();
                logger?.Error(ex, "AppDomain.UnhandledException");
            }
            catch (Exception ex)
            {
                DiagnosticLog.Warning(ex, "Non-fatal exception suppressed", nameof(CurrentDomain_UnhandledException));
            }
        }

        private static void TaskScheduler_UnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs e)
        {
            try
            {
                var logger = IoC.Get<TalveTro.Core.Interfaces.ILogger>();
                logger?.Error(e.Exception, "TaskScheduler.UnobservedTaskException");
                // Reached only when the logger lookup and the logging call do not throw.
                e.SetObserved();
            }
            catch (Exception ex)
            {
                DiagnosticLog.Warning(ex, "Non-fatal exception suppressed", nameof(TaskScheduler_UnobservedTaskException));
            }
        }
    }

    public class Bootstrapper : BootstrapperBase
    {
        private const string Unique = "TALVETRO";

        /// <summary>
        /// Passing true ties the bootstrapper to the WPF Application's Startup and Exit events.
        /// Initialize runs Configure immediately, so the container is filled before App.OnStartup
        /// resolves services.
        /// </summary>
        public Bootstrapper() : base(true)
        {
            Initialize();
        }
        protected override void Configure()
        {
            ComponentRegister.RegisterContainer();
            ComponentRegister.RegisterInstance<IWindowManager>(new WindowManager());
            ComponentRegister.RegisterInstance<IEventAggregator>(new EventAggregator());

            ComponentRegister.RegisterInstance<IMessageBoxViewer>(new MessageBoxViewer());

            /* Factory to be used to get Generic SDK Auth/User/Config/Connection manager configured already */
            ComponentRegister.RegisterInstance<IFactory>(new AunthenticationManagerFactory());

            /* Sync split tunnel state to the Atom model before any SDK use */
            Common.SyncSplitTunnelStateToAtomModel();

            /* Service/BrowserLauncher use their own registries until App overrides via ComponentRegister.
             * Must run before ViewModels resolve ISettingsProvider or ICommonProperties.
             */
            ComponentRegister.RegisterInstance<ISymmetricManager>(new SymmetricManager());
            // Depends on the ISymmetricManager registration just above, so the two must stay in
            // this order.
            ComponentRegister.RegisterInstance<ISettingsProvider>(new SettingsProvider(ComponentRegister.Resolve<ISymmetricManager>()));
            ComponentRegister.RegisterInstance<IBrowserLauncher>(new InAppBrowserLauncher());

            // Singleton registrations share one instance per app; plain RegisterType entries are
            // not marked singleton.
            ComponentRegister.RegisterTypeSingleton<SplashViewModel, SplashViewModel>();
            ComponentRegister.RegisterTypeSingleton<AuthenticationViewModel, AuthViewModel>();
            ComponentRegister.RegisterType<DashboardViewModel, DashboardViewModel>();

            ComponentRegister.RegisterTypeSingleton<QuickConnectViewModel, TalveTroQuickConnectViewModel>();
            ComponentRegister.RegisterType<CountriesConnectViewModel, CountriesConnectViewModel>();
            ComponentRegister.RegisterType<DevicesViewModel, TalveTroDevicesViewModel>();

            ComponentRegister.RegisterType<SettingsViewModel, AboutSettingsViewModel>();
            ComponentRegister.RegisterType<SettingsViewModel, TalveTroSettingsViewModel>();

            ComponentRegister.RegisterType<ConnectionStatusViewModel, ConnectionStatusViewModel>();
            ComponentRegister.RegisterType<MemberLinksViewModel, MemberLinksViewModel>();
            ComponentRegister.RegisterType<CountryStatusViewModel, CountryStatusViewModel>();
            ComponentRegister.RegisterType<UpdateViewModel, UpdateViewModel>();
            ComponentRegister.RegisterType<Helper.BackgroundWorker, Helper.BackgroundWorker>();

            ComponentRegister.RegisterType<ProfileViewModel, ProfileViewModel>();
            ComponentRegister.RegisterType<SupportViewModel, TalveTroHelpViewModel>();
            ComponentRegister.RegisterType<SwitchAccountViewModel, SwitchAccountViewModel>();
            ComponentRegister.RegisterType<FlyoutConnectionDetailsViewModel, FlyoutConnectionDetailsViewModel>();
            ComponentRegister.RegisterType<GetDedicatedAddOnViewModel, GetDedicatedAddOnViewModel>();
            ComponentRegister.RegisterType<MessageBoxViewModel, MessageBoxViewModel>();
            ComponentRegister.RegisterType<AuthenticationCodeViewModel, AuthenticationCodeViewModel>();
            ComponentRegister.RegisterType<GetAddonViewModel, GetAddonViewModel>();
            ComponentRegister.RegisterType<DevicesViewModel, DevicesViewModel>();

            ComponentRegister.RegisterTypeSingleton<ICommonProperties, CommonProperties>();

            base.Configure();
        }

        protected override void OnStartup(object sender, System.Windows.StartupEventArgs e)
        {
            // Runs only when App.OnStartup calls base.OnStartup, so only the first instance shows
            // a shell.
            DisplayRootViewFor<ShellViewModel>();
            base.OnStartup(sender, e);
        }

        protected override object GetInstance(System.Type service, string key)
        {
            return ComponentRegister.Resolve(service, key);
        }
        protected override IEnumerable<object> GetAllInstances(System.Type service)
        {
            return ComponentRegister.ResolveAll(service);
        }

        protected override void BuildUp(object instance)
        {
            ComponentRegister.BuildUp(instance);
        }

        protected override IEnumerable<System.Reflection.Assembly> SelectAssemblies()
        {
            return base.SelectAssemblies().ToList();
        }
    }

    public class ArgumentsReceivedEventArgs : EventArgs
    {
        public string[] Args { get; set; }
    }
}
