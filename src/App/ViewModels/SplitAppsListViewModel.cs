/*
 * Builds and maintains the list of Windows applications a user can pick for split tunneling, and
 * keeps the picks in step with saved settings and the connection service. On first view load,
 * FetchApps probes a fixed set of install paths plus executables the user added earlier through a
 * file dialog. AddApp turns each existing file into a list entry with a display name, icon,
 * process name and helper executables. Common.MainApplicationList holds the unfiltered list that
 * Filter and SearchApp rebuild the visible collection from, so AddApp has to update both. Checking
 * or unchecking an entry goes through MakeAppSelection, which updates
 * Common.UserSettings.SelectedApps, saves settings, informs the service when connected and
 * publishes the selection.
 */
using Caliburn.Micro;
using MahApps.Metro.Controls;
using TalveTro.App.Models;
using TalveTro.App.UserControls;
using System.Collections.Generic;
using TalveTro.Entity.Models;
using TalveTro.Service.Contracts;
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Forms;
using MessageBox = TalveTro.App.UserControls.MessageBoxExtended;
using TalveTro.Common.Logging;

namespace TalveTro.App.ViewModels
{
    public class SplitAppsListViewModel : ConnectionStatus
    {
        private IDialerToServerService _dialerToServerService;
        private IAtomService _atomService;
        private IEventAggregator _events;
        private CountriesConnectViewModel _countriesConnectViewModel;
        private TalveTro.Entity.Models.CountryModel _selectedCountry;
        private SettingsViewModel _settingsViewModel;
        /// <summary>
        /// Starts empty rather than null, so the first ViewLoaded sees a count of zero and triggers
        /// FetchApps.
        /// </summary>
        private BindableCollection<ApplicationListModel> _mainListApplications = new BindableCollection<ApplicationListModel>();
        public static BackgroundWorker fetchAppsWorker = null;
        private bool _isLoading = false;
        /// <summary>
        /// Starts as an empty string so that DockHeight and SearchApp can read Filter.Length before
        /// any text is typed.
        /// </summary>
        private string filter = "";
        private bool _OnLoad = false;


        /// <summary>
        /// Only stores the injected dependencies; the application list is built later, when the
        /// view loads.
        /// </summary>
        public SplitAppsListViewModel(IEventAggregator events, SettingsViewModel settingsViewModel,
                                      CountriesConnectViewModel countriesConnectViewModel,
                                      IAtomService atomService, IDialerToServerService dialerToServerService)
        {
            _dialerToServerService = dialerToServerService;
            _atomService = atomService;
            _countriesConnectViewModel = countriesConnectViewModel;
            _settingsViewModel = settingsViewModel;
            _events = events;
        }

        #region Property
        public bool IsLoading
        {
            get { return _isLoading; }
            set
            {
                _isLoading = value;
                NotifyOfPropertyChange(() => IsLoading);
            }
        }
        public bool OnLoad
        {
            get { return _OnLoad; }
            set
            {
                _OnLoad = value;
                NotifyOfPropertyChange(() => OnLoad);
            }
        }

        public BindableCollection<ApplicationListModel> MainListApplications
        {
            get { return _mainListApplications; }
            set
            {
                _mainListApplications = value;
                NotifyOfPropertyChange(() => MainListApplications);
            }
        }

        /// <summary>
        /// The setter does nothing when the text is unchanged. Otherwise it rebuilds the visible
        /// list through SearchApp and then raises change notices for the two properties derived
        /// from the text.
        /// </summary>
        public string Filter
        {
            get { return filter; }
            set
            {
                if (value != filter)
                {
                    filter = value;
                    SearchApp();
                    NotifyOfPropertyChange(() => DockHeight);
                    NotifyOfPropertyChange(() => IsFilter);
                }

            }
        }

        /// <summary>
        /// Uses the same two-character threshold as SearchApp: "c" gives 380, "ch" gives 1000.
        /// </summary>
        public int DockHeight
        {
            get
            {
                if (Filter.Length < 2)
                {
                    return 380;
                }
                else
                {
                    return 1000;
                }
            }
        }

        /// <summary>
        /// True for any non-empty text, including a single character that SearchApp does not yet
        /// filter on. For "c", IsFilter is true while the visible list is still a full copy of the
        /// shared list.
        /// </summary>
        public bool IsFilter
        {
            get
            {
                return Filter?.Length > 0;
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// If a tunnel is already connected with split tunneling on, the warning is shown before
        /// base activation runs.
        /// </summary>
        protected override async void OnActivate()
        {
            try
            {
                if (AtomModel.IsConnected && AtomModel.IsSplitEnable)
                {
                    MessageBox.Show(TalveTro.App.Properties.Resources.SplitTunnelingWarningText, TalveTro.App.Properties.Resources.TalveTroAlert,
                        MessageBoxButton.OK, TalveTro.App.Properties.Resources.TalveTroAlert, primaryButtonText: TalveTro.App.Properties.Resources.OK);
                }
                base.OnActivate();
            }
            catch (Exception ex) { DiagnosticLog.Warning(ex, "Non-fatal exception suppressed"); }

        }

        /// <summary>
        /// Writes the backing field directly, so no change notification is raised. A later
        /// FetchApps or ViewLoaded sees the empty list and reloads it.
        /// </summary>
        private void ResetBindableCollection()
        {
            _mainListApplications = new BindableCollection<ApplicationListModel>();
        }

        protected override async void OnViewLoaded(object view)
        {
            try
            {
                ViewLoaded();
                base.OnViewLoaded(view);
            }
            catch (Exception ex) { DiagnosticLog.Warning(ex, "Non-fatal exception suppressed"); }
        }

        /// <summary>
        /// Fetches only when the list is empty, so returning to the view keeps earlier entries and
        /// their checked state.
        /// </summary>
        public async void ViewLoaded()
        {
            try
            {
                if (MainListApplications == null || MainListApplications.Count == 0)
                {
                    IsLoading = true;
                    // The chained assignment sets a new ring's IsActive to true and stores that
                    // same true in OnLoad.
                    OnLoad = new ProgressRing().IsActive = true;
                    FetchApps();
                }

                // FetchApps contains no await and runs its work through a synchronous
                // Dispatcher.Invoke, so by this point the list is already filled and the flags can
                // be cleared.
                IsLoading = false;
                OnLoad = new ProgressRing().IsActive = false;
            }
            catch (Exception ex) { DiagnosticLog.Warning(ex, "Non-fatal exception suppressed"); }
        }

        /// <summary>
        /// Maps an executable path to a display name by case-sensitive substring tests. The first
        /// match wins, so the order of the checks matters. For example, "...\Mozilla
        /// Firefox\firefox.exe" returns "Mozilla Firefox". Display names matter beyond showing
        /// them: AddApp uses them to choose helper executables, and selections are matched by name.
        /// </summary>
        public string GetAppName(string applicationPath)
        {

            if (applicationPath.Contains("Internet Explorer"))
                return "Internet Explorer";

            if (applicationPath.Contains("Internet Download") || applicationPath.Contains("Internet Download Manager"))
                return "Internet Download Manager";

            if (applicationPath.Contains("firefox"))
                return "Mozilla Firefox";

            if (applicationPath.Contains("Chrome"))
                return "Google Chrome";

            if (applicationPath.Contains("Maxthon"))
                return "Maxthon";

            if (applicationPath.Contains("SeaMonkey"))
                return "SeaMonkey";

            if (applicationPath.Contains("K-Meleon"))
                return "K-Meleon";

            if (applicationPath.Contains("xombrero"))
                return "Xombrero";

            if (applicationPath.Contains("Spark"))
                return "Baidu Spark";

            if (applicationPath.Contains("Torch"))
                return "Torch";

            if (applicationPath.Contains("uTorrent"))
                return "uTorrent";

            if (applicationPath.Contains("BitTorrent"))
                return "BitTorrent";

            if (applicationPath.Contains("qbittorrent"))
                return "qBittorrent";

            if (applicationPath.Contains("OSBuddy"))
                return "OSBuddy";

            if (applicationPath.Contains("PlayOn"))
                return "PLAYON";

            if (applicationPath.Contains("IceDragon"))
                return "Comodo IceDragon";

            if (applicationPath.Contains("Safari"))
                return "Safari";

            if (applicationPath.Contains("Skype"))
                return "Skype";

            if (applicationPath.Contains("Yahoo"))
                return "Yahoo Messenger";

            if (applicationPath.Contains("Opera"))
                return "Opera";

            if (applicationPath.Contains("slack"))
                return "Slack";

            if (applicationPath.Contains("Chromium"))
                return "Chromium";

            if (applicationPath.Contains("PopcornTimeDesktop"))
                return "Popcorn Time";

            if (applicationPath.Contains("Stremio"))
                return "Stremio";

            if (applicationPath.Contains("epic"))
                return "Epic Privacy Browser";

            if (applicationPath.Contains("Steam"))
                return "Steam";

            if (applicationPath.Contains("BitComet"))
                return "BitComet";

            if (applicationPath.Contains("deluge"))
                return "Deluge";

            if (applicationPath.Contains("Filestrom-bin"))
                return "Filestrom";

            if (applicationPath.Contains("devcon"))
                return "Devcon";

            if (applicationPath.Contains("Kodi"))
                return "Kodi";

            if (applicationPath.Contains("OUTLOOK"))
                return "Microsoft Outlook";

            if (applicationPath.Contains("thunderbird"))
                return "Thunderbird";

            if (applicationPath.Contains("tixati"))
                return "Tixati";

            if (applicationPath.Contains("tor"))
                return "Tor";

            if (applicationPath.Contains("ts3client"))
                return "TeamSpeak3";

            if (applicationPath.Contains("VirtualBox"))
                return "Virtual Box";

            if (applicationPath.Contains("vmware"))
                return "VMware Workstation";

            if (applicationPath.Contains("MicrosoftEdge") || applicationPath.Contains("msedge"))
                return "Microsoft Edge";

            if (applicationPath.Contains( "cmd.exe"))
                return "Command Prompt";
            try
            {
                // Fallback when no keyword matches: the file name with its extension, such as
                // "foo.exe" for "C:\Tools\foo.exe". If the path makes GetFileName throw, the
                // method returns "Unknown App".
                return Path.GetFileName(applicationPath);
            }
            catch (Exception ex) { DiagnosticLog.Warning(ex, "Non-fatal exception suppressed"); }
            return "Unknown App";
        }

        public void AddApp(string applicationPath, bool isAddAppThroughFileDialogue = false)
        {
            try
            {
                // While a search is active, the visible list is a filtered copy, so duplicates are
                // checked against the full shared list instead. Paths are compared as exact
                // strings.
                bool alreadyAdded = (IsFilter && Common.MainApplicationList != null ? Common.MainApplicationList : MainListApplications).Any(x => x.Path == applicationPath);
                // Missing files are skipped silently. This lets FetchApps probe install locations
                // that may not exist.
                if (File.Exists(applicationPath) && alreadyAdded == false)
                {
                    string name = GetAppName(applicationPath);
                    if (MainListApplications == null)
                        MainListApplications = new BindableCollection<ApplicationListModel>();


                    // Takes the last path segment and keeps the text before its first dot as the
                    // process name. For example, "...\Opera\launcher.exe" gives "launcher", which
                    // the next lines rename to "opera".
                    string[] pathParts = applicationPath.Split(new char[] { '\\' });
                    string[] processName = pathParts[pathParts.Length - 1].Split(new char[] { '.' });
                    if (processName[0] == "launcher")
                        processName[0] = "opera";
                    else if (processName[0] == "Update")
                        processName[0] = "slack";

                    // Case-sensitive match on the process name; any executable named exactly
                    // "TALVETRO" is left out of the list.
                    if (processName[0] != "TALVETRO")
                    {
                        ApplicationListModel app = new ApplicationListModel()
                        {
                            Name = name,
                            RawIcon = Icon.ExtractAssociatedIcon(applicationPath),
                            Path = applicationPath,
                            ExeName = processName[0],
                            IsItemChecked = false
                        };
                        // Restores the checked state from saved settings. The match uses the
                        // display name, not the path, so two paths with the same display name
                        // share one selection.
                        if (Common.UserSettings.SelectedApps != null && Common.UserSettings.SelectedApps.Count > 0)
                        {
                            var existedApp = Common.UserSettings.SelectedApps.Where(x => x.Name == app.Name)?.FirstOrDefault();
                            if (existedApp != null)
                            {
                                app.IsItemChecked = true;
                            }
                        }

                        // Some applications run their traffic through extra processes. Those
                        // executable names go into SupportingExe so they can be handled along with
                        // the main one.
                        if (name.ToLower() == "microsoft edge")
                        {
                            if (app.SupportingExe == null)
                                app.SupportingExe = new List<string>();
                            app.SupportingExe.Add("MicrosoftEdgeCP.exe");
                            app.SupportingExe.Add("MicrosoftEdgeSH.exe");
                        }
                        else if (name.ToLower() == "opera")
                        {
                            if (app.SupportingExe == null)
                                app.SupportingExe = new List<string>();
                            app.SupportingExe.Add("opera.exe");
                            app.SupportingExe.Add("browser_assistant.exe");
                        }
                        else if (name.ToLower() == "command prompt")
                        {
                            if (app.SupportingExe == null)
                                app.SupportingExe = new List<string>();
                            app.SupportingExe.Add("conhost.exe");
                        }
                        // Only apps picked through the file dialog are persisted here, and
                        // settings are saved at once. FetchApps re-adds them on a later load
                        // without this flag, so they are not stored twice.
                        if (isAddAppThroughFileDialogue)
                        {
                            if (Common.UserSettings.AppsAddedByFileDialogue == null)
                                Common.UserSettings.AppsAddedByFileDialogue = new List<ApplicationListModel>();
                            app.IsAddedByFileBrowser = true;
                            Common.UserSettings.AppsAddedByFileDialogue.Add(app);
                            Common.SaveSettings(true);
                        }
                        MainListApplications.Add(app);
                        // The shared list is the source that SearchApp filters from. While a search
                        // shows a filtered copy, the app joins the shared list; otherwise the shared
                        // list points at the current collection.
                        if (IsFilter && Common.MainApplicationList != null)
                            Common.MainApplicationList.Add(app);
                        else
                            Common.MainApplicationList = MainListApplications;
                    }
                }
            }
            catch (Exception ex) { DiagnosticLog.Warning(ex, "Non-fatal exception suppressed"); }
        }

        /// <summary>
        /// Runs only while the visible list is empty. It probes a fixed set of install paths and
        /// then the saved file-dialog apps; AddApp drops any file that does not exist.
        /// </summary>
        public async void FetchApps()
        {

            try
            {
                if (MainListApplications == null || MainListApplications.Count == 0)
                {
                    // Root of the drive that holds the system directory, such as "C:\".
                    var path = System.IO.Path.GetPathRoot(Environment.SystemDirectory);
                    // Uses "Program Files (x86)" when it exists and falls back to "Program Files".
                    // progDirSec always points at "Program Files" and is used only for the Firefox
                    // path.
                    string progDir = Path.Combine(path, "Program Files (x86)");
                    var progDirSec = Path.Combine(path, "Program Files");
                    if (!Directory.Exists(progDir))
                        progDir = Path.Combine(path, "Program Files");
                    DirectoryInfo progDirInfo = new DirectoryInfo(progDir);


                    // Dispatcher.Invoke blocks until the delegate finishes, so the list is built
                    // on the UI thread before FetchApps returns.
                    System.Windows.Application.Current.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new MethodInvoker(delegate
                    {

                        if (progDirInfo != null)
                        {

                            AddApp(Path.Combine(progDirSec, "Mozilla Firefox", "firefox.exe"));
                            AddApp(Path.Combine(progDir, "Google", "Chrome", "Application", "chrome.exe"));
                            AddApp(Path.Combine(progDir, "Opera", "launcher.exe"));
                            AddApp(Path.Combine(progDir, "Skype", "Phone", "Skype.exe"));
                            AddApp(Path.Combine(progDir, "Safari", "Safari.exe"));
                            AddApp(Path.Combine(progDir, "Yahoo!", "Messenger", "YahooMessenger.exe"));
                            AddApp(Path.Combine(progDir, "Maxthon", "Bin", "Maxthon.exe"));
                            AddApp(Path.Combine(progDir, "SeaMonkey", "seamonkey.exe"));
                            AddApp(Path.Combine(progDir, "K-Meleon", "k-meleon.exe"));
                            AddApp(Path.Combine(progDir, "xombrero-1.6.3", "bin", "xombrero.exe"));
                            AddApp(Path.Combine(progDir, "baidu", "Baidu Browser", "Spark.exe"));
                            // Per-user install locations are built from the system drive root and
                            // the current user name, not from a profile path lookup.
                            AddApp(Path.Combine(path, "Users", Environment.UserName, "AppData", "Local", "Torch", "Application", "torch.exe"));
                            AddApp(Path.Combine(path, "Users", Environment.UserName, "AppData", "Local", "Programs", "Opera", "launcher.exe"));
                            AddApp(Path.Combine(progDir, "Comodo", "IceDragon", "icedragon.exe"));
                            AddApp(Path.Combine(path, "Users", Environment.UserName, "AppData", "Roaming", "uTorrent", "uTorrent.exe"));
                            AddApp(Path.Combine(path, "Users", Environment.UserName, "AppData", "Roaming", "BitTorrent", "BitTorrent.exe"));
                            AddApp(Path.Combine(progDir, "Internet Explorer", "iexplore.exe"));
                            AddApp(Path.Combine(progDir, "Microsoft", "Edge", "Application", "msedge.exe"));

                            // Each saved app is added in its own try, so one failing entry does
                            // not stop the rest from loading.
                            var apps = Common.UserSettings.AppsAddedByFileDialogue;
                            if (apps != null)
                            {
                                foreach (var app in apps)
                                {
                                    try
                                    {
                                        AddApp(app.Path);
                                    }
                                    catch (Exception ex) { DiagnosticLog.Warning(ex, "Non-fatal exception suppressed"); }
                                }
                            }
                        }
                    }));
                }
            }
            catch (Exception ex) { DiagnosticLog.Warning(ex, "Non-fatal exception suppressed"); }
        }

        /// <summary>
        /// Expects model.IsItemChecked to hold the new state already. The method looks up the
        /// listed entry with the same name and reads its checked flag to decide between adding and
        /// removing.
        /// </summary>
        public async void MakeAppSelection(ApplicationListModel model)
        {
            if (Common.UserSettings.SelectedApps == null)
            {
                Common.UserSettings.SelectedApps = new List<ApplicationListModel>();
            }
            if (model != null)
            {
                var app = MainListApplications.Where(x => x.Name == model.Name)?.FirstOrDefault();
                if (app.IsItemChecked)
                {
                    // Adds the app only if no selection with the same name exists. When connected,
                    // it then sends the whole selection list to the service, not just the new app.
                    if (Common.UserSettings.SelectedApps.Where(x => x.Name == model.Name).FirstOrDefault() == null)
                    {
                        Common.UserSettings.SelectedApps.Add(model);
                        try
                        {
                            if (ConnectionStatus.IsConnected)
                            {
                                await _atomService.AddSplitApplication(Common.UserSettings.SelectedApps);
                            }
                        }
                        catch (Exception ex) { DiagnosticLog.Warning(ex, "Non-fatal exception suppressed"); }
                    }
                }
                else
                {
                    // Collects every saved selection with this name and removes all of them. The
                    // service is told first, and the local removal shares the same try block, so
                    // it is skipped if the service call throws.
                    var matchingApps = Common.UserSettings.SelectedApps.Where(x => x.Name == model.Name)?.ToList();
                    try
                    {
                        if (ConnectionStatus.IsConnected && matchingApps != null && matchingApps.Count > 0)
                        {
                            await _atomService.RemoveSplitApplication(matchingApps);
                        }
                        foreach (var matchingApp in matchingApps)
                        {
                            Common.UserSettings.SelectedApps.Remove(matchingApp);
                        }
                    }
                    catch (Exception ex) { DiagnosticLog.Warning(ex, "Non-fatal exception suppressed"); }
                }
                // Saving and publishing run after both branches, so the settings, AtomModel and
                // event listeners all receive the same updated list.
                Common.SaveSettings(true);

                //Mapping Selected List with Specific Application view
                AtomModel.SelectedAppsForSplit = Common.UserSettings.SelectedApps;

                // Publishes a new collection built from the saved selections, so listeners do not
                // hold the settings list itself.
                await _events.PublishOnUIThreadAsync(new OnSelectSpecificApplication { Applications = new BindableCollection<ApplicationListModel>(Common.UserSettings.SelectedApps) });
            }

        }

        public async void OpenFileBrowserWithText()
        {
            // Only forwards to OpenFileBrowser.
            OpenFileBrowser();
        }

        /// <summary>
        /// The dialog accepts only existing .exe files. The chosen path goes to AddApp with the
        /// file-dialog flag set, so the pick is saved in settings.
        /// </summary>
        public async void OpenFileBrowser()
        {
            OpenFileDialog fileDialog = new OpenFileDialog();
            fileDialog.InitialDirectory = @"C:\";
            fileDialog.Title = "Browse Applications";
            fileDialog.CheckFileExists = true;
            fileDialog.CheckPathExists = true;
            fileDialog.DefaultExt = "exe";
            fileDialog.Filter = "exe files (*.exe)|*.exe";
            fileDialog.ReadOnlyChecked = true;
            fileDialog.ShowReadOnly = true;
            if (fileDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                AddApp(fileDialog.FileName, true);
            }
        }

        public void CloseView()
        {
            // Asks Caliburn to close this screen with a dialog result of true.
            TryClose(true);
        }

        /// <summary>
        /// Always rebuilds from the shared unfiltered list, so both narrowing and widening the
        /// search work. Matching is a case-insensitive substring test on the display name: "ch"
        /// keeps "Google Chrome" and drops "Skype". With fewer than two characters, the visible
        /// list becomes a fresh copy of the whole shared list.
        /// </summary>
        private void SearchApp()
        {
            try
            {
                // If the shared list is null or empty, the visible list is left as it is.
                if (Common.MainApplicationList != null && Common.MainApplicationList.Any())
                {
                    if (Filter.Length >= 2)
                    {
                        MainListApplications = new BindableCollection<ApplicationListModel>(Common.MainApplicationList.Where(x => x.Name.ToLower().Contains(Filter.ToLower()))
                            );
                    }
                    else if (Filter.Length < 2)
                    {
                        MainListApplications = new BindableCollection<ApplicationListModel>(Common.MainApplicationList);
                    }
                }
            }
            catch (Exception ex) { DiagnosticLog.Warning(ex, "Non-fatal exception suppressed"); }
        }
        #endregion
    }
}
