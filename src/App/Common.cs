/*
 * Holds the desktop client's shared static state and the helpers that act on it: the system-tray
 * icon and its menu, toast and balloon notifications, the recent and favorite location lists, and
 * the per-account JSON files in App.SettingsDirectory (settings.json, recent.json, fav.json,
 * conn.json). Recent locations enter through the Add*ToList methods, pass through
 * DeduplicateRecentLocations, which normalizes, merges and caps them, and end in
 * AddRecentMenuItem, which rebuilds the tray menu from AtomModel.LocationsRecent. Settings are
 * kept as a single logged-in entry: readers load settings.json and collapse it to one entry, and
 * writers go through PersistCurrentUserSettingsToDiskAsync and WriteSettingsFilePayloadAsync.
 * WriteSettingsFilePayloadAsync protects the payload and writes under _settingsFileLock. Account
 * helpers copy profile and status data from the server reply into static fields that the rest of
 * the app reads directly.
 */
using TalveTro.Entity.Models;
using TalveTro.Entity.Models.DTO;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Management;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Win32;
using System.Drawing;
using System.Linq;
using Caliburn.Micro;
using TalveTro.App.UserControls;
using System.Windows.Forms;
using Application = System.Windows.Application;
using Microsoft.Toolkit.Uwp.Notifications;
using TalveTro.Core.Interfaces;
using TalveTro.Service.Contracts;
using TalveTro.App.Models;
using TalveTro.App.Troubleshoot;
using TalveTro.Core.Models;
using TalveTro.Entity.Enums;
using TalveTro.App.Extension;
using TalveTro.App.Properties;
using TalveTro.App.Helper;
using ErrorModel = TalveTro.Entity.Models.DTO.ErrorModel;
using TalveTro.Common.Security;
using TalveTro.Common.Logging;

namespace TalveTro.App
{
    /// <summary>
    /// Every member shown is static, so the class acts as one process-wide store: all threads and
    /// windows read and write the same values, and there is no per-instance state.
    /// </summary>
    public class Common
    {
        /// <summary>
        /// A Caliburn.Micro collection that raises change notifications, so views bound to it
        /// update when entries are added or removed.
        /// </summary>
        public static BindableCollection<ApplicationListModel> MainApplicationList { get; set; }

        /// <summary>
        /// Starts as an empty SettingsModel so readers find an object before settings.json is
        /// loaded. ReadSettings, ReadUserLoginDetail and ClearSettingsFileOnLogoutAsync replace the
        /// whole instance rather than editing it.
        /// </summary>
        public static SettingsModel UserSettings { get; set; } = new SettingsModel();
        /// <summary>
        /// Holds a default instance until ReadAllowedSettings fills it from the embedded
        /// AllowedSettings.json resource.
        /// </summary>
        public static AllowedSettingsModel AllowedSettings { get; set; } = new AllowedSettingsModel();
        /// <summary>
        /// A concurrent queue of deep-link strings, so producers and consumers on different threads
        /// can enqueue and dequeue without a separate lock.
        /// </summary>
        public static System.Collections.Concurrent.ConcurrentQueue<string> DeepLinksQueue = new System.Collections.Concurrent.ConcurrentQueue<string>();

        /// <summary>
        /// Serializes access to <c>settings.json</c> (read-modify-write and writes).
        /// </summary>
        private static readonly object _settingsFileLock = new object();

        public static bool IsRunDedicatedIpFlow { get; set; } = true;
        /// <summary>
        /// Upper bound on kept recent locations. DeduplicateRecentLocations returns at most this
        /// many, newest first.
        /// </summary>
        public const int MaxRecentLocations = 3;
        public static bool HasCountriesLoaded { get; set; } = false;
        public static int SettingsTabIndex { get; set; } = -1;
        public static bool LoadFastestServer { get; set; } = true;
        public static bool IsShowInitializingSdkLoader { get; set; } = true;
        /// <summary>
        /// Runs once, before Common is first used, and points AtomModel's refresh hook at
        /// SyncSplitTunnelStateToAtomModel. AtomModel can then pull the split-tunnel values from
        /// UserSettings whenever it invokes that delegate.
        /// </summary>
        static Common()
        {
            TalveTro.Entity.Models.AtomModel.RefreshSplitTunnelState = SyncSplitTunnelStateToAtomModel;
        }

        /// <summary>
        /// Copies the split-tunnel state from UserSettings into AtomModel. SaveSettings,
        /// ReadSettings and ReadUserLoginDetail call it after UserSettings changes so the two stay
        /// in step.
        /// </summary>
        public static void SyncSplitTunnelStateToAtomModel()
        {
            // With no settings object, split tunnelling is reported as off with an empty app list,
            // so values from an earlier session do not remain in AtomModel.
            if (UserSettings == null)
            {
                AtomModel.IsSplitEnable = false;
                AtomModel.SelectedAppsForSplit = new List<ApplicationListModel>();
                return;
            }

            AtomModel.IsSplitEnable = UserSettings.IsSplitEnable;
            // A null app list becomes a new empty list. Otherwise AtomModel holds the same list
            // instance as UserSettings, so an edit made through either one is seen by both.
            AtomModel.SelectedAppsForSplit = UserSettings.SelectedApps ?? new List<ApplicationListModel>();
        }

        /// <summary>
        /// Backing store for the NotifyIcon property; InitializeTrayIcon assigns it.
        /// </summary>
        private static NotifyIcon _notifyIcon;
        private static ISettingsProvider _Settings;
        /// <summary>
        /// Cached result of IsWindows8orAbove; it stays null until the first read.
        /// </summary>
        private static bool? _IsWindows8orAbove;

        internal static bool IsWebViewCorrupted { get; set; } = false;
        public static bool IsInitiatedByUser { get; set; } = true;
        public static bool AppIsExiting { get; set; } = false;
        /// <summary>
        /// The getter never returns null. When nothing is stored, each call hands back a new
        /// NotifyIcon that is not kept, so settings applied to that instance are lost.
        /// </summary>
        public static NotifyIcon NotifyIcon
        {
            get
            {
                if (_notifyIcon is not null)
                {
                    return _notifyIcon;
                }
                else
                {
                    return new NotifyIcon();
                }
            }
            set
            {
                _notifyIcon = value;
            }
        }
        public static string ExeName => "TALVETRO";
        /// <summary>
        /// Runs ExeDirectory through Uri and GetFullPath to get a normalized absolute local path.
        /// </summary>
        public static string ApplicationRootPath =>
            Path.GetFullPath(new Uri(ExeDirectory ?? string.Empty).LocalPath);
        /// <summary>
        /// Builds "&lt;ExeDirectory&gt;\TALVETRO.exe"; the file name comes from ExeName, not from
        /// the running assembly.
        /// </summary>
        public static string ExePath => Path.GetFullPath(new Uri(ExeDirectory + "\\" + ExeName + ".exe").LocalPath);
        /// <summary>
        /// Directory of the assembly running this code, or an empty string when the location has no
        /// directory part.
        /// </summary>
        public static string ExeDirectory => Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? string.Empty;
        public static List<LocationModel> PendingRemoveFavoriteList { get; set; }
        #region tray

        /// <summary>
        /// Rebuilds the tray icon from scratch. It disposes any existing icon, creates a new one
        /// with the app icon and name, wires the mouse handler, and gives it a context menu that
        /// holds only Exit. AddConnectMenuItem and AddRecentMenuItem later add their items to this
        /// same menu.
        /// </summary>
        public static void InitializeTrayIcon()
        {
            // Hides and disposes the old icon first, so the tray does not show two icons after a
            // reinitialize.
            if (NotifyIcon is not null)
            {
                NotifyIcon.Visible = false;
                NotifyIcon.Icon = null;
                NotifyIcon.Dispose();
                NotifyIcon = null;
            }

            NotifyIcon = new NotifyIcon();
            TrayNameIcon(@"/TalveTro.Common;component/assets/app_icon.ico", App.AppName);
            // Subscribing Invoke captures the handlers attached to NotifyIcon_MouseUp at this
            // moment: handlers added later are not called, and if none is attached this line
            // throws. Subscribers must be in place before this method runs.
            NotifyIcon.MouseUp += NotifyIcon_MouseUp.Invoke;
            NotifyIcon.Visible = true;
            if (NotifyIcon.ContextMenu is not null)
                NotifyIcon.ContextMenu = null;

            var cm = new System.Windows.Forms.ContextMenu();
            // The Exit item gets no Name. Other methods recognize it by its Text instead:
            // DisableTrayItems, AddRecentMenuItem and AddConnectMenuItem.
            var mnu = new MenuItem
            {
                Index = 1,
                Text = Resources.Exit,
                MergeOrder = 1
            };
            // Same capture rule as the mouse handler: exitEventHandler must already have a
            // subscriber when this runs.
            mnu.Click += exitEventHandler.Invoke;
            cm.MenuItems.Add(mnu);
            NotifyIcon.ContextMenu = cm;
        }

        /// <summary>
        /// Click handlers for recent-location tray items. In this class only recentEventHandler1 is
        /// attached, to the single recent item that AddRecentMenuItem adds.
        /// </summary>
        public static event EventHandler recentEventHandler1;
        public static event EventHandler recentEventHandler2;
        public static event EventHandler recentEventHandler3;
        public static event EventHandler exitEventHandler;
        /// <summary>
        /// Attached to the Connect/Disconnect item by AddConnectMenuItem, which captures the
        /// subscribers present at the time of that call.
        /// </summary>
        public static event EventHandler connectEventHandler;

        public static event MouseEventHandler NotifyIcon_MouseUp;


        /// <summary>
        /// Greys out every tray menu item except Exit. A failure on one item is logged and the loop
        /// goes on; a missing menu is caught and logged by the outer handler.
        /// </summary>
        public static void DisableTrayItems()
        {
            try
            {
                for (int i = NotifyIcon.ContextMenu.MenuItems.Count - 1; i >= 0; i--)
                {
                    try
                    {
                        var menu = NotifyIcon.ContextMenu.MenuItems[i];
                        // Compares against the localized Exit text the item was created with.
                        if (menu.Text != TalveTro.App.Properties.Resources.Exit)
                        {
                            menu.Enabled = false;
                        }
                    }
                    catch (Exception e)
                    {
                        DiagnosticLog.Warning(e, "Non-fatal exception suppressed", nameof(DisableTrayItems));
                    }
                }
            }
            catch (Exception e)
            {
                DiagnosticLog.Warning(e, "Non-fatal exception suppressed", nameof(DisableTrayItems));
            }
        }

        /// <summary>
        /// Re-enables every item, Exit included. AddRecentMenuItem may disable some items again
        /// afterwards, for unsupported recent locations.
        /// </summary>
        public static void EnableTrayItems()
        {
            try
            {
                for (int i = NotifyIcon.ContextMenu.MenuItems.Count - 1; i >= 0; i--)
                {
                    try
                    {
                        NotifyIcon.ContextMenu.MenuItems[i].Enabled = true;
                    }
                    catch (Exception e)
                    {
                        DiagnosticLog.Warning(e, "Non-fatal exception suppressed", nameof(EnableTrayItems));
                    }
                }
            }
            catch (Exception e)
            {
                DiagnosticLog.Warning(e, "Non-fatal exception suppressed", nameof(EnableTrayItems));
            }
        }

        /// <summary>
        /// Strips recent-location items and separators from the tray menu and leaves Connect,
        /// Disconnect and Exit. An item is removed when it has a non-empty Name other than those
        /// three, or when it has no Name and its Text is "-", which marks a separator.
        /// </summary>
        public static void RemoveRecentsFromTrayOnLogout()
        {
            try
            {
                // Walks backwards because removing an item shifts the indexes of the items after
                // it.
                for (int i = NotifyIcon.ContextMenu.MenuItems.Count - 1; i >= 0; i--)
                {
                    try
                    {
                        var menu = NotifyIcon.ContextMenu.MenuItems[i];
                        if (menu.Name != TalveTro.App.Properties.Resources.ContextMenuItemConnect
                            && menu.Name != TalveTro.App.Properties.Resources.ContextMenuItemDisconnect
                            && menu.Name != TalveTro.App.Properties.Resources.Exit && !string.IsNullOrEmpty(menu.Name)
                            || (string.IsNullOrEmpty(menu.Name) && menu.Text == "-"))
                        {
                            // Separators are created without a Name, and RemoveMenuItem finds
                            // items only by Name. The separator is therefore named "-" before the
                            // call so that it can be found.
                            if (string.IsNullOrEmpty(menu.Name) && menu.Text == "-")
                            {
                                menu.Name = "-";
                                RemoveMenuItem("-");
                            }
                            // For a separator this is a second lookup of "-". If the first call
                            // already removed it, Find returns nothing and no further item is
                            // removed.
                            RemoveMenuItem(menu.Name);
                        }
                    }
                    catch (Exception e)
                    {
                        DiagnosticLog.Warning(e, "Non-fatal exception suppressed", nameof(RemoveRecentsFromTrayOnLogout));
                    }
                }

            }
            catch (Exception e)
            {
                DiagnosticLog.Warning(e, "Non-fatal exception suppressed", nameof(RemoveRecentsFromTrayOnLogout));
            }
        }

        /// <summary>
        /// Rebuilds the recent-location part of the tray menu from AtomModel.LocationsRecent. It
        /// sorts the list newest first, removes old recent items and separators, and, when OnLoad
        /// is true, adds the newest location plus a separator. It then moves Exit to the end and
        /// Connect/Disconnect to the top, and enables or disables items by protocol support. An
        /// empty list instead just clears the recent items. Any exception is logged and swallowed.
        /// </summary>
        public static void AddRecentMenuItem(bool OnLoad = true)
        {
            try
            {
                // Sorting by DateCreated descending puts the most recently used location first,
                // and that is the entry added to the menu below. Example: Paris at 10:05 and
                // Berlin at 09:00 give [Paris, Berlin], so Paris is shown.
                var orderedRecent = AtomModel.LocationsRecent?.OrderByDescending(x => x.DateCreated)
                    .ToList();
                if (orderedRecent != null)
                {
                    AtomModel.LocationsRecent = orderedRecent;
                }

                // A null LocationsRecent throws here; the catch logs it and the menu is left as it
                // was.
                if (AtomModel.LocationsRecent.Any())
                {
                    var cm = new System.Windows.Forms.ContextMenu();
                    // Reuses the icon's existing menu when there is one, so the Exit and Connect
                    // items keep their place.
                    if (NotifyIcon.ContextMenu != null)
                    {
                        cm = NotifyIcon.ContextMenu;
                    }

                    // Uses the same removal rule as RemoveRecentsFromTrayOnLogout, so the menu
                    // holds no recent items or separators before the new one is added.
                    for (int j = NotifyIcon.ContextMenu.MenuItems.Count - 1; j >= 0; j--)
                    {
                        try
                        {
                            var menu = NotifyIcon.ContextMenu.MenuItems[j];
                            if (menu.Name != TalveTro.App.Properties.Resources.ContextMenuItemConnect
                                && menu.Name != TalveTro.App.Properties.Resources.ContextMenuItemDisconnect
                                && menu.Name != TalveTro.App.Properties.Resources.Exit && !string.IsNullOrEmpty(menu.Name)
                                || (string.IsNullOrEmpty(menu.Name) && menu.Text == "-"))
                            {
                                if (string.IsNullOrEmpty(menu.Name) && menu.Text == "-")
                                {
                                    menu.Name = "-";
                                    RemoveMenuItem("-");
                                }
                                RemoveMenuItem(menu.Name);
                            }
                        }
                        catch (Exception e)
                        {
                            DiagnosticLog.Warning(e, "Non-fatal exception suppressed", nameof(AddRecentMenuItem));
                        }
                    }



                    // With OnLoad false the method only clears, reorders and re-enables items; it
                    // adds no recent item.
                    if (OnLoad)
                    {
                        int defaultIndex = 4;
                        // recentEventCount is always 1 when it is tested below, so only the first
                        // branch runs and the item gets recentEventHandler1.
                        int recentEventCount = 1;
                        // Only the newest location goes into the tray, even when more recents
                        // exist.
                        var recentLocation = AtomModel.LocationsRecent?.FirstOrDefault();
                        // Name and Text both hold the location name. Name lets the removal loop
                        // and RemoveMenuItem find the item later; Text is what the user sees and
                        // what the protocol check below compares.
                        MenuItem recentItem = new MenuItem
                        {
                            Index = defaultIndex,
                            Text = recentLocation.Name,
                            Name = recentLocation.Name
                        };
                        defaultIndex--;

                        if (recentEventCount == 1)
                        {
                            // Removing before adding keeps the same handler from being attached
                            // twice to one item.
                            recentItem.Click -= recentEventHandler1;
                            recentItem.Click += recentEventHandler1;
                        }
                        else if (recentEventCount == 2)
                        {
                            recentItem.Click -= recentEventHandler2;
                            recentItem.Click += recentEventHandler2;
                        }
                        else if (recentEventCount == 3)
                        {
                            recentItem.Click -= recentEventHandler3;
                            recentItem.Click += recentEventHandler3;
                        }

                        cm.MenuItems.Add(recentItem);
                        recentEventCount++;
                        // WinForms shows a MenuItem whose Text is "-" as a separator line. It has
                        // no Name, which is why the removal loops match it by Text.
                        var separator = new MenuItem("-");
                        cm.MenuItems.Add(separator);
                    }

                    // Exit is moved to the last index and Connect/Disconnect to index 0. Both are
                    // found by their lower-cased Text.
                    if (cm.MenuItems.Count > 1)
                    {
                        foreach (var item in cm.MenuItems)
                        {
                            var menuItem = item as MenuItem;
                            if (menuItem.Text.ToLower() == TalveTro.App.Properties.Resources.Exit.ToLower())
                            {
                                menuItem.Index = cm.MenuItems.Count - 1;
                            }
                            else if (menuItem.Text.ToLower() == TalveTro.App.Properties.Resources.ContextMenuItemConnect.ToLower() || menuItem.Text.ToLower() == TalveTro.App.Properties.Resources.ContextMenuItemDisconnect.ToLower())
                            {
                                menuItem.Index = 0;
                            }
                        }

                    }

                    if (AtomModel.LocationsRecent != null && AtomModel.LocationsRecent.Count > 0)
                    {
                        // A location whose ProtocolSupported is false, as set by
                        // SetProtocolSupportedBitInRecentLocation, disables the menu item with the
                        // same text (ignoring case). Every other item is enabled, Exit and Connect
                        // included, which undoes an earlier DisableTrayItems.
                        var unsupported = AtomModel.LocationsRecent.Where(x => !x.ProtocolSupported)?.ToList();
                        if (unsupported != null && unsupported.Count > 0 & cm.MenuItems.Count > 0)
                            foreach (MenuItem menuItem in cm.MenuItems)
                            {
                                if (unsupported.Where(x => x.Name.ToLower() == menuItem.Text.ToLower())?.FirstOrDefault() != null)
                                {
                                    menuItem.Enabled = false;
                                }
                                else
                                {
                                    menuItem.Enabled = true;
                                }
                            }
                    }

                }
                else
                {
                    // With no recents, any recent items still in the menu are removed.
                    if (NotifyIcon.ContextMenu != null && NotifyIcon.ContextMenu.MenuItems != null && NotifyIcon.ContextMenu.MenuItems.Count > 0)
                    {
                        RemoveRecentsFromTrayOnLogout();
                    }
                }
            }
            catch (Exception e)
            {
                DiagnosticLog.Warning(e, "Non-fatal exception suppressed", nameof(AddRecentMenuItem));
            }
        }

        /// <summary>
        /// Marks each recent location as supported when it still appears in the current
        /// AtomModel.Countries or AtomModel.Cities, then rebuilds the tray menu so that unsupported
        /// entries are disabled. Countries match by name ignoring case. Cities match after
        /// NormalizeCityName, so a recent "Paris, France" matches a city named "Paris".
        /// </summary>
        public static void SetProtocolSupportedBitInRecentLocation()
        {
            if (AtomModel.LocationsRecent != null && AtomModel.LocationsRecent.Count > 0)
            {
                for (int i = 0; i <= AtomModel.LocationsRecent.Count - 1; i++)
                {
                    if (!AtomModel.LocationsRecent[i].IsCity)
                    {
                        // Needs AtomModel.Countries to be loaded; the lookup here has no null
                        // guard.
                        if (AtomModel.Countries.Where(x => x.Name.ToLower() == AtomModel.LocationsRecent[i]?.Name?.ToLower())?.ToList()?.FirstOrDefault() == null)
                        {
                            AtomModel.LocationsRecent[i].ProtocolSupported = false;
                        }
                        else
                        {
                            AtomModel.LocationsRecent[i].ProtocolSupported = true;
                        }
                    }
                    else
                    {
                        if (AtomModel.Cities.Where(x => string.Equals(
                                NormalizeCityName(x.Name),
                                NormalizeCityName(AtomModel.LocationsRecent[i].Name),
                                StringComparison.OrdinalIgnoreCase))
                            ?.FirstOrDefault() == null)
                        {
                            AtomModel.LocationsRecent[i].ProtocolSupported = false;
                        }
                        else
                        {
                            AtomModel.LocationsRecent[i].ProtocolSupported = true;
                        }

                    }
                }

                // Runs only when there was at least one recent location; an empty list leaves the
                // tray untouched.
                AddRecentMenuItem();
            }
        }
        /// <summary>
        /// Puts one item with the given text, such as the Connect or Disconnect resource, into the
        /// tray menu. It replaces any item with the same Name and wires the new item to
        /// connectEventHandler, then reorders the menu and refreshes the recent items through
        /// AddRecentMenuItem.
        /// </summary>
        public static void AddConnectMenuItem(string text)
        {
            try
            {
                var cm = new System.Windows.Forms.ContextMenu();

                if (NotifyIcon.ContextMenu != null)
                {
                    cm = NotifyIcon.ContextMenu;
                }

                var miNew = new MenuItem
                {
                    Index = 0,
                    Text = text,
                    MergeOrder = 2,
                    Name = text,
                };
                // connectEventHandler.Invoke is captured at this point. A subscriber must already
                // exist or this line throws; the catch then logs the error and the item is not
                // added.
                miNew.Click += connectEventHandler.Invoke;

                //remove connnect command to the context menu
                RemoveMenuItem(text);
                //add connect comand to the context men u
                cm.MenuItems.Add(miNew);

                // Exit gets index 1 and every other item index 0. AddRecentMenuItem then sets the
                // final order, with Exit last.
                if (cm.MenuItems.Count > 1)
                {
                    foreach (var item in cm.MenuItems)
                    {
                        var menuItem = item as MenuItem;
                        if (menuItem.Text.ToLower() == TalveTro.App.Properties.Resources.Exit.ToLower())
                        {
                            menuItem.Index = 1;
                        }
                        else
                        {
                            menuItem.Index = 0;
                        }
                    }

                }
                AddRecentMenuItem();
            }
            catch (Exception e)
            {
                DiagnosticLog.Warning(e, "Non-fatal exception suppressed", nameof(AddConnectMenuItem));
            }
        }

        /// <summary>
        /// Finds items by Name, searching submenus too because the second argument is true, and
        /// removes the first match from the top-level collection. Items without a Name, such as
        /// separators, are never found unless a Name is assigned first.
        /// </summary>
        public static void RemoveMenuItem(string name)
        {
            if (NotifyIcon.ContextMenu != null && NotifyIcon.ContextMenu.MenuItems.Find(name, true).Any())
            {
                NotifyIcon.ContextMenu.MenuItems.Remove(
                    NotifyIcon.ContextMenu.MenuItems.Find(name, true).FirstOrDefault());
            }
        }

        /// <summary>
        /// Loads an icon from a WPF pack resource path and sets it and the hover text on
        /// NotifyIcon. The Icon is built while the resource stream is open, and the using block
        /// disposes the stream afterwards.
        /// </summary>
        public static void TrayNameIcon(string path, string text)
        {
            using (Stream iconStream = Application.GetResourceStream(new Uri(path, UriKind.Relative)).Stream)
            {
                NotifyIcon.Icon = new Icon(iconStream);
            }

            NotifyIcon.Text = text;
        }

        /// <summary>
        /// Shows a Windows balloon tip with an info icon on the tray icon. ShowToast and
        /// ShowToastWithButton use it as their fallback; 1000 is the requested display time in
        /// milliseconds.
        /// </summary>
        public static void Notification(string title, string text)
        {
            NotifyIcon.BalloonTipTitle = title; // Notification Title
            NotifyIcon.BalloonTipText = text; // Notification test, Can be null
            NotifyIcon.BalloonTipIcon = ToolTipIcon.Info;
            NotifyIcon.ShowBalloonTip(1000);
        }

        /// <summary>
        /// Shows a Windows toast with a title and message. A non-blank buttonText adds a button
        /// with Protocol activation, which hands link to the system's protocol handler instead of
        /// the app. If building or showing the toast throws, a balloon tip with the same text is
        /// shown instead.
        /// </summary>
        public static void ShowToast(string title, string message, string buttonText = null! , string link = null!)
        {
            try
            {
                var toastContent = new ToastContentBuilder()
                    .AddText(title)
                    .AddText(message);

                if (!string.IsNullOrWhiteSpace(buttonText))
                {
                    toastContent.AddButton(buttonText, ToastActivationType.Protocol, link);
                }
                toastContent.Show();

            }
            catch (Exception e)
            {
                Notification(title, message);
                // Fallback if toast fails
            }
        }

        /// <summary>
        /// Works like ShowToast, but the button uses Foreground activation: clicking it brings the
        /// app forward and passes it the arguments, instead of launching a protocol link.
        /// </summary>
        public static void ShowToastWithButton(string title, string message, string buttonText, string arguments)
        {
            try
            {
                var toastContent = new ToastContentBuilder()
                    .AddText(title)
                    .AddText(message);

                if (!string.IsNullOrWhiteSpace(buttonText))
                {
                    toastContent.AddButton(buttonText, ToastActivationType.Foreground, arguments);
                }
                toastContent.Show();

            }
            catch (Exception e)
            {
                Notification(title, message);
                // Fallback if toast fails
            }
        }
        /// <summary>
        /// Brings the main window back. It shows the window if it was never loaded or is collapsed,
        /// then restores, reveals and activates it. It does nothing when there is no main window or
        /// while the app or its dispatcher is shutting down.
        /// </summary>
        public static void ShowAppFromTaskBar()
        {
            var window = Application.Current?.MainWindow;
            if (window is null)
            {
                return;
            }
            if (App.IsAppClosing)
            {
                return;
            }
            if (window.Dispatcher.HasShutdownStarted || window.Dispatcher.HasShutdownFinished)
            {
                return;
            }

            // ShowInTaskbar is set before Show so the window gets its taskbar button back. A
            // failure here ends the method without trying to activate the window.
            if (!window.IsLoaded || window.Visibility == Visibility.Collapsed)
            {
                try
                {
                    window.ShowInTaskbar = true;
                    window.Show();
                }
                catch (Exception _)
                {
                    return;
                }
            }

            try
            {
                // Setting WindowState to Normal un-minimizes the window before Activate brings it
                // to the front.
                window.WindowState = WindowState.Normal;
                window.Visibility = Visibility.Visible;
                window.Activate();
            }
            catch (Exception e)
            {
                DiagnosticLog.Warning(e, "Non-fatal exception suppressed", nameof(ShowAppFromTaskBar));
                // Ignore activation failures when window is already closing/disposed.
            }
        }

        #endregion

        /// <summary>
        /// Favorites of the current AtomModel.Username; SaveFavorites merges this list into
        /// FavoriteJson under that name.
        /// </summary>
        public static List<LocationModel> lstFavoriteLocation { get; set; }
        public static List<string> FavContainedUser { get; set; }
        /// <summary>
        /// Account keys recorded while loading settings, recents and favorites.
        /// </summary>
        public static List<string> usernames { get; set; }

        /// <summary>
        /// Whole contents of fav.json: one favorite list per username key.
        /// </summary>
        public static Dictionary<string, List<LocationModel>> FavoriteJson { get; set; }
        /// <summary>
        /// Whole contents of recent.json, keyed by username in the same way.
        /// </summary>
        public static Dictionary<string, List<LocationModel>> RecentLocationJson { get; set; }
        /// <summary>
        /// Deserialized settings.json; after a load or a save it holds at most one entry.
        /// </summary>
        public static Dictionary<string, SettingsModel> SettingsJson { get; set; }
        public static bool IsExpiredUser { get; set; }
        public static bool IsUnpaidUser { get; set; }
        public static bool IsDisabledUser { get; set; }
        public static bool IsInActiveUser { get; set; }
        public static string UserEmail { get; set; }

        /// <summary>
        /// Writes favorites on a background task and returns at once, so callers cannot await the
        /// write or see its errors. The current list replaces or adds the entry for
        /// AtomModel.Username, and the whole map, including other users' entries, is written to
        /// fav.json.
        /// </summary>
        public static void SaveFavorites()
        {
            Task.Run(async () =>
            {
                var favorites = FavoriteJson ?? new Dictionary<string, List<LocationModel>>();

                var favFile = System.IO.Path.Combine(App.SettingsDirectory, "fav.json");

                // Save Current Fav List changes to the main Fav List
                if (lstFavoriteLocation != null)
                {
                    // FirstOrDefault over a dictionary yields a KeyValuePair. Through ?. it
                    // becomes nullable, and ?? default turns a miss into a pair with null Key and
                    // Value, which the pattern below treats as absent.
                    var item = favorites.Where(x => x.Key == AtomModel.Username)?.FirstOrDefault() ?? default;
                    if (item is { Key: not null, Value: not null })
                    {
                        // The key comparison above is exact (==), while ReadFavoriteJson matches
                        // ignoring case. SetDefaultUserValues lower-cases the username, so keys
                        // written through it are lower case.
                        favorites[AtomModel.Username] = lstFavoriteLocation;
                    }
                    else
                    {
                        favorites.Add(AtomModel.Username, lstFavoriteLocation);
                    }

                    FavoriteJson = favorites;
                    var stringJson = JsonConvert.SerializeObject(favorites);
                    using StreamWriter outputFile = new StreamWriter(favFile);
                    await outputFile.WriteAsync(stringJson);
                }
            });
        }
        /// <summary>
        /// Loads fav.json into FavoriteJson and sets lstFavoriteLocation to the current user's
        /// entry, matched ignoring case, or to an empty list. It returns true in every case; a read
        /// or parse failure is logged and leaves the earlier values in place.
        /// </summary>
        public static async Task<bool> ReadFavoriteJson()
        {
            try
            {
                if (lstFavoriteLocation == null)
                    lstFavoriteLocation = new List<LocationModel>();

                // Creates the settings folder so that later reads and writes in it do not fail on
                // a missing directory.
                if (!Directory.Exists(App.SettingsDirectory))
                {
                    Directory.CreateDirectory(App.SettingsDirectory);
                }

                var fileName = App.SettingsDirectory + "\\fav.json";
                if (File.Exists(fileName))
                {
                    using (var reader = File.OpenText(fileName))
                    {
                        var favfileContents = await reader.ReadToEndAsync();
                        FavoriteJson =
                            JsonConvert.DeserializeObject<Dictionary<string, List<LocationModel>>>(
                                favfileContents);

                        var item = FavoriteJson?
                                       .Where(x => x.Key.ToLower() == AtomModel.Username?.ToLower())?
                                       .FirstOrDefault() ??
                                   default;
                        // An entry counts only when it holds at least one location; an empty list
                        // is treated the same as no entry.
                        if (item is { Key: not null, Value.Count: > 0 })
                        {
                            if (usernames == null)
                            {
                                usernames = new List<string>();
                            }

                            // The matched key is appended on every successful read, without
                            // checking whether it is already present.
                            usernames.Add(item.Key);
                            lstFavoriteLocation = item.Value;
                        }
                        else
                        {
                            lstFavoriteLocation = new List<LocationModel>();
                        }
                    }
                }
            }
            catch (Exception e)
            {
                DiagnosticLog.Warning(e, "Non-fatal exception suppressed", nameof(ReadFavoriteJson));
            }

            return true;
        }

        #region Recent Locations

        /// <summary>
        /// Records a country as used now. An entry with the exact same Name gets its timestamp
        /// refreshed; otherwise a new non-city LocationModel is filled from the country. P2P flags
        /// are then refreshed for all recents, the list is deduplicated and capped, and the tray
        /// menu is rebuilt.
        /// </summary>
        public static void AddRecentCountryToList(CountryModel country)
        {
            if (AtomModel.LocationsRecent.Any(x => x.Name == country.Name))
            {
                // Only the timestamp changes; the other fields stored when the entry was first
                // added are kept.
                AtomModel.LocationsRecent.FirstOrDefault(x => x.Name == country.Name).DateCreated = DateTime.UtcNow;
            }
            else
            {
                var model = new LocationModel();
                // IsCity and DateCreated are set after the copy, so they hold these values
                // whatever CopyProperties copied.
                country.CopyProperties(model);
                model.DateCreated = DateTime.UtcNow;
                model.IsCity = false;
                AtomModel.LocationsRecent.Add(model);
            }

            // Every recent location, not only this one, gets IsP2P from the ranking whose code
            // matches its CountrySlug ignoring case; with no match it is false. This overload
            // needs p2P_CountryRankings to be set, while the string overload checks it for null.
            if (p2P_CountryRankings.p2pCountryRanking.Any())
            {
                foreach (var item in AtomModel.LocationsRecent)
                {
                    var p2pData = p2P_CountryRankings.p2pCountryRanking.FirstOrDefault(x => x.code.ToLower() == item.CountrySlug?.ToLower());
                    item.IsP2P = p2pData != null ? p2pData.is_p2p : false;
                }
            }

            // Deduplicating after every add keeps the list within MaxRecentLocations and drops
            // entries that duplicate one another.
            AtomModel.LocationsRecent = DeduplicateRecentLocations(AtomModel.LocationsRecent);
            AddRecentMenuItem();
        }

        /// <summary>
        /// Records a country by name, optionally with a server identifier and a rating. Existing
        /// non-city entries match by name ignoring case. A new entry is created only when
        /// AtomModel.Countries has a country with exactly this name; otherwise nothing is added.
        /// Errors are logged and swallowed.
        /// </summary>
        public static void AddRecentCountryToList(string countryName, string NasIdentifier = "", bool GotThumbsUp = false, bool GotThumbsDown = false)
        {
            try
            {
                var existingCountry = AtomModel.LocationsRecent?.FirstOrDefault(x =>
                    !x.IsCity && string.Equals(x.Name, countryName, StringComparison.OrdinalIgnoreCase));

                if (existingCountry != null)
                {
                    existingCountry.DateCreated = DateTime.UtcNow;
                    // A rating is stored only when exactly one of GotThumbsUp and GotThumbsDown is
                    // true. Example: (true, false) stores a thumbs-up together with NasIdentifier,
                    // while (false, false) or (true, true) leave the earlier rating and identifier
                    // untouched.
                    if ((GotThumbsUp && !GotThumbsDown) || (!GotThumbsUp && GotThumbsDown))
                    {
                        existingCountry.NasIdentifier = NasIdentifier;
                        existingCountry.GotThumbsUp = GotThumbsUp;
                        existingCountry.GotThumbsDown = GotThumbsDown;
                    }
                }
                else
                {
                    var model = new LocationModel();
                    var selectedCountry = AtomModel.Countries.FirstOrDefault(x => x.Name == countryName);
                    if (selectedCountry != null)
                    {
                        selectedCountry.CopyProperties(model);
                        model.DateCreated = DateTime.UtcNow;
                        model.IsCity = false;
                        model.GotThumbsDown = GotThumbsDown;
                        model.GotThumbsUp = GotThumbsUp;
                        // A newly chosen country is marked supported;
                        // SetProtocolSupportedBitInRecentLocation may clear this later.
                        model.ProtocolSupported = true;
                        // The AddedWith*Filter flags record which AtomModel filter flags were set
                        // at the moment the location was added.
                        model.AddedWithObfFilter = AtomModel.isObfSupported;
                        model.AddedWithP2pFilter = AtomModel.isP2pSupported;
                        model.AddedWithQRFilter = AtomModel.isQrSupported;
                        model.AddedWithTorFilter = AtomModel.isTorSupported;
                        model.AddedWithVirtualFilter = AtomModel.isVirtualSupported;
                        // An empty NasIdentifier leaves the field as it was after the copy.
                        if (!string.IsNullOrEmpty(NasIdentifier))
                        {
                            model.NasIdentifier = NasIdentifier;
                        }

                        AtomModel.LocationsRecent.Add(model);
                    }
                }

                // The P2P refresh here tolerates a missing ranking object or list and then skips
                // the loop.
                if (p2P_CountryRankings?.p2pCountryRanking?.Any() == true)
                {
                    foreach (var item in AtomModel.LocationsRecent)
                    {
                        var p2pData = p2P_CountryRankings.p2pCountryRanking
                            .FirstOrDefault(x => x.code.ToLower() == item?.CountrySlug?.ToLower());
                        item.IsP2P = p2pData != null && p2pData.is_p2p;
                    }
                }

                AtomModel.LocationsRecent = DeduplicateRecentLocations(AtomModel.LocationsRecent);
                AddRecentMenuItem();
            }
            catch (Exception e)
            {
                DiagnosticLog.Warning(e, "Non-fatal exception suppressed", nameof(AddRecentCountryToList));
            }
        }

        /// <summary>
        /// Records a city as used now. Matching ignores case and the text after a comma, and also
        /// requires the same CountrySlug when the given city has one, so two cities with the same
        /// name in different countries stay separate. A null city does nothing.
        /// </summary>
        public static void AddRecentCityToList(CityModel city, string NasIdentifier = "", bool GotThumbsUp = false, bool GotThumbsDown = false)
        {
            if (city is null)
            {
                return;
            }

            var normalizedCityName = NormalizeCityName(city.Name);
            var existingCity = AtomModel.LocationsRecent?
                .FirstOrDefault(x =>
                x.IsCity
                && string.Equals(NormalizeCityName(x.Name), normalizedCityName, StringComparison.OrdinalIgnoreCase)
                && (string.IsNullOrWhiteSpace(city.CountrySlug) ||
                    string.Equals(x.CountrySlug, city.CountrySlug, StringComparison.OrdinalIgnoreCase)));

            if (existingCity != null)
            {
                existingCity.DateCreated = DateTime.UtcNow;
                // Refreshes the stored city data from the current CityModel while keeping the
                // timestamp just set and the user's rating, favorite and filter fields.
                PreserveAndApplyCityMetadata(existingCity, city);
                if ((GotThumbsUp && !GotThumbsDown) || (!GotThumbsUp && GotThumbsDown))
                {
                    existingCity.NasIdentifier = NasIdentifier;
                    existingCity.GotThumbsDown = GotThumbsDown;
                    existingCity.GotThumbsUp = GotThumbsUp;
                }
            }
            else
            {
                // On a new model the preserved values are defaults; the lines that follow set the
                // real ones.
                var model = new LocationModel();
                PreserveAndApplyCityMetadata(model, city);
                model.DateCreated = DateTime.UtcNow;
                model.GotThumbsDown = GotThumbsDown;
                model.GotThumbsUp = GotThumbsUp;
                model.ProtocolSupported = true;
                model.AddedWithObfFilter = AtomModel.isObfSupported;
                model.AddedWithP2pFilter = AtomModel.isP2pSupported;
                model.AddedWithQRFilter = AtomModel.isQrSupported;
                model.AddedWithTorFilter = AtomModel.isTorSupported;
                model.AddedWithVirtualFilter = AtomModel.isVirtualSupported;
                if (!string.IsNullOrEmpty(NasIdentifier))
                {
                    model.NasIdentifier = NasIdentifier;
                }

                AtomModel.LocationsRecent.Add(model);
            }

            AtomModel.LocationsRecent = DeduplicateRecentLocations(AtomModel.LocationsRecent);
            AddRecentMenuItem();
        }

        /// <summary>
        /// Looks up the city by exact name, both in the recents and in AtomModel.Cities; a name
        /// missing from AtomModel.Cities adds nothing.
        /// </summary>
        public static void AddRecentCityToList(string cityName)
        {
            if (AtomModel.LocationsRecent.Any(x => x.IsCity && x.Name == cityName))
            {
                AtomModel.LocationsRecent.FirstOrDefault(x => x.IsCity && x.Name == cityName).DateCreated = DateTime.UtcNow;
            }
            else
            {
                var model = new LocationModel();
                var city = AtomModel.Cities.FirstOrDefault(x => x.Name == cityName);
                if (city != null)
                {
                    PreserveAndApplyCityMetadata(model, city);
                    model.DateCreated = DateTime.UtcNow;
                    model.IsCity = true;
                    AtomModel.LocationsRecent.Add(model);
                }
            }

            // This overload only re-sorts and does not call DeduplicateRecentLocations, so the
            // list is not trimmed to MaxRecentLocations here.
            AtomModel.LocationsRecent = AtomModel.LocationsRecent?.OrderByDescending(x => x.DateCreated).ToList();
            AddRecentMenuItem();
        }

        /// <summary>
        /// Reduces a display name to its city part: it trims the name and, when there is a comma,
        /// keeps only the trimmed text before the first comma. Examples: " Paris, France " gives
        /// "Paris", "Berlin" gives "Berlin", null or blank gives an empty string, and ", France"
        /// gives an empty string.
        /// </summary>
        public static string NormalizeCityName(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                return string.Empty;
            }

            var trimmed = name.Trim();
            if (!trimmed.Contains(","))
            {
                return trimmed;
            }

            return trimmed.Split(',')[0].Trim();
        }

        /// <summary>
        /// Builds the grouping key used by DeduplicateRecentLocations. The key is "C" for a city or
        /// "N" otherwise, then the country code (ISOCode, else CountrySlug, trimmed and
        /// lower-cased), then the normalized lower-cased name. Example: a city "Paris, France" with
        /// ISOCode "FR" gives "C|fr|paris"; a country "Germany" with no ISOCode and slug "de" gives
        /// "N|de|germany". A null location gives an empty key.
        /// </summary>
        public static string GetRecentLocationIdentityKey(LocationModel location)
        {
            if (location == null)
            {
                return string.Empty;
            }

            var countryCode = !string.IsNullOrWhiteSpace(location.ISOCode) ? location.ISOCode : location.CountrySlug;
            var countryIso = countryCode?.Trim().ToLowerInvariant() ?? string.Empty;
            var cityName = NormalizeCityName(location.Name)?.ToLowerInvariant() ?? string.Empty;

            return location.IsCity
                ? $"C|{countryIso}|{cityName}"
                : $"N|{countryIso}|{cityName}";
        }

        /// <summary>
        /// Refreshes a stored recent location in place from the current AtomModel.Cities and
        /// AtomModel.Countries, so its name, codes and nested models match today's lists. A city
        /// match is tried first, regardless of IsCity, and a hit turns the entry into a city.
        /// Otherwise a non-city entry is matched to a country. An entry with no match is left
        /// unchanged.
        /// </summary>
        public static void NormalizeRecentLocationMetadata(LocationModel location)
        {
            if (location == null)
            {
                return;
            }

            var cities = AtomModel.Cities;
            var countries = AtomModel.Countries;
            var normalizedName = NormalizeCityName(location.Name);

            // First attempt: the same normalized name, and the same CountrySlug when the location
            // has one.
            var cityMatch = cities?.FirstOrDefault(c =>
                string.Equals(NormalizeCityName(c.Name), normalizedName, StringComparison.OrdinalIgnoreCase) &&
                (string.IsNullOrWhiteSpace(location.CountrySlug) || string.Equals(c.CountrySlug, location.CountrySlug, StringComparison.OrdinalIgnoreCase)));

            // Second attempt: the name of the nested City model, with no country check.
            if (cityMatch == null && location.City != null)
            {
                cityMatch = cities?.FirstOrDefault(c => string.Equals(NormalizeCityName(c.Name), NormalizeCityName(location.City.Name), StringComparison.OrdinalIgnoreCase));
            }

            if (cityMatch != null)
            {
                PreserveAndApplyCityMetadata(location, cityMatch);
                return;
            }

            if (!location.IsCity)
            {
                var countryMatch = countries?.FirstOrDefault(c =>
                    string.Equals(c.Name, location.Name, StringComparison.OrdinalIgnoreCase) ||
                    (!string.IsNullOrWhiteSpace(location.CountrySlug) && string.Equals(c.CountrySlug, location.CountrySlug, StringComparison.OrdinalIgnoreCase)));

                if (countryMatch != null)
                {
                    location.ISOCode = countryMatch.ISOCode;
                    location.CountrySlug = countryMatch.CountrySlug;
                    location.Name = countryMatch.Name;
                    // A positive stored latency is kept; zero or a negative value takes the
                    // country's latency.
                    location.Latency = location.Latency > 0 ? location.Latency : countryMatch.Latency;
                    location.Country = countryMatch;
                }
            }
        }

        /// <summary>
        /// Copies a CityModel's data onto a LocationModel while keeping the fields that belong to
        /// the recent or favorite entry: timestamp, server identifier, ratings, filter flags and
        /// favorite state. These are read before CopyProperties and written back after it, so any
        /// change the copy makes to them is undone.
        /// </summary>
        private static void PreserveAndApplyCityMetadata(LocationModel location, CityModel city)
        {
            var dateCreated = location.DateCreated;
            var nasIdentifier = location.NasIdentifier;
            var gotThumbsUp = location.GotThumbsUp;
            var gotThumbsDown = location.GotThumbsDown;
            var addedWithObf = location.AddedWithObfFilter;
            var addedWithP2p = location.AddedWithP2pFilter;
            var addedWithQr = location.AddedWithQRFilter;
            var addedWithTor = location.AddedWithTorFilter;
            var addedWithVirtual = location.AddedWithVirtualFilter;
            var isFavorite = location.IsFavorite;
            var favImgSource = location.FavImgSource;

            city.CopyProperties(location);
            location.IsCity = true;
            // The stored name is the normalized city name, so "Paris, France" is stored as
            // "Paris".
            location.Name = NormalizeCityName(city.Name);
            // ISOCode and CountrySlug fall back to the location's current values when the city
            // does not supply them.
            location.ISOCode = !string.IsNullOrWhiteSpace(city.CountryIsoCode) ? city.CountryIsoCode : location.ISOCode;
            location.CountrySlug = city.CountrySlug ?? location.CountrySlug;
            location.City = city;
            location.CitiesCount = 0;
            location.DateCreated = dateCreated;
            location.NasIdentifier = nasIdentifier;
            location.GotThumbsUp = gotThumbsUp;
            location.GotThumbsDown = gotThumbsDown;
            location.AddedWithObfFilter = addedWithObf;
            location.AddedWithP2pFilter = addedWithP2p;
            location.AddedWithQRFilter = addedWithQr;
            location.AddedWithTorFilter = addedWithTor;
            location.AddedWithVirtualFilter = addedWithVirtual;
            location.IsFavorite = isFavorite;
            location.FavImgSource = favImgSource;
        }

        /// <summary>
        /// Finds a city in AtomModel.Cities by normalized name or by exact name, both ignoring
        /// case. Blank input or a null city list gives null.
        /// </summary>
        private static CityModel? ResolveCityByName(string cityName)
        {
            if (string.IsNullOrWhiteSpace(cityName))
            {
                return null;
            }

            var normalized = NormalizeCityName(cityName);
            return AtomModel.Cities?.FirstOrDefault(c =>
                string.Equals(NormalizeCityName(c.Name), normalized, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(c.Name, cityName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Adds the location of the current connection to the recents, trying three sources in
        /// order: the last connected city (when connected to a city), then the city named in
        /// status, then the country named in status. Example: not connected to a city, with status
        /// City "Lyon" not found and Country "France", gives a France country entry. When none of
        /// these is available, nothing is added.
        /// </summary>
        public static void AddRecentForConnectedLocation(StatusModel? status)
        {
            if (AtomModel.IsConnectedToCity && !string.IsNullOrWhiteSpace(AtomModel.LastConnectedCityName))
            {
                var cityModel = ResolveCityByName(AtomModel.LastConnectedCityName);
                if (cityModel != null)
                {
                    AddRecentCityToList(cityModel);
                    return;
                }
            }

            if (!string.IsNullOrWhiteSpace(status?.City))
            {
                var cityModel = ResolveCityByName(status!.City!);
                if (cityModel != null)
                {
                    AddRecentCityToList(cityModel);
                    return;
                }
            }

            if (!string.IsNullOrWhiteSpace(status?.Country))
            {
                AddRecentCountryToList(status!.Country!);
            }
        }

        /// <summary>
        /// Cleans a recent list and returns a new list. It drops null or blank-named entries,
        /// refreshes each remaining entry in place with NormalizeRecentLocationMetadata, keeps the
        /// newest entry per identity key, sorts newest first and keeps at most MaxRecentLocations.
        /// Example: Paris 10:00, "Paris, France" 09:00 (same code), Berlin 08:00, Rome 07:00 and
        /// Madrid 06:00 give Paris 10:00, Berlin, Rome, because both Paris entries share
        /// "C|fr|paris".
        /// </summary>
        public static List<LocationModel> DeduplicateRecentLocations(IEnumerable<LocationModel>? source)
        {
            if (source is null)
            {
                return new List<LocationModel>();
            }

            var normalized = source
                .Where(x => x != null && !string.IsNullOrWhiteSpace(x.Name))
                .ToList();

            foreach (var item in normalized)
            {
                // This changes the caller's objects, so items in the source list are altered even
                // though a new list is returned.
                NormalizeRecentLocationMetadata(item);
            }

            // Normalization runs before grouping so that entries saved under older name forms fall
            // into the same key.
            return normalized
                .GroupBy(GetRecentLocationIdentityKey)
                .Select(g => g.OrderByDescending(x => x.DateCreated).First())
                .OrderByDescending(x => x.DateCreated)
                .Take(MaxRecentLocations)
                .ToList();
        }

        /// <summary>
        /// Returns a cleaned copy for the locations tab. The list object in AtomModel is not
        /// replaced, but its items are normalized in place.
        /// </summary>
        public static List<LocationModel> GetRecentLocationsForLocationsTab()
        {
            if (AtomModel.LocationsRecent is null || AtomModel.LocationsRecent.Count == 0)
            {
                return new List<LocationModel>();
            }

            return DeduplicateRecentLocations(AtomModel.LocationsRecent);
        }

        /// <summary>
        /// Writes the current user's recents to recent.json synchronously. The list is sorted
        /// first; when the connection came from a dedicated IP, the method returns there without
        /// writing. Otherwise the list is deduplicated and stored under AtomModel.Username,
        /// replacing any earlier entry, and the whole map is written, other users' entries
        /// included.
        /// </summary>
        public static void SaveRecentLocation()
        {
            try
            {
                AtomModel.LocationsRecent = AtomModel.LocationsRecent?.OrderByDescending(x => x.DateCreated).ToList();
                if (AtomModel.connectingFrom == ConnectingFrom.Dedicated_IP)
                {
                    return;
                }

                var recentJson = RecentLocationJson ?? new Dictionary<string, List<LocationModel>>();

                var recentFile = System.IO.Path.Combine(App.SettingsDirectory, "recent.json");

                if (AtomModel.LocationsRecent != null)
                {
                    AtomModel.LocationsRecent = DeduplicateRecentLocations(AtomModel.LocationsRecent);
                    // Indexer assignment adds or replaces, so a second save for the same user does
                    // not throw the way Add would.
                    recentJson[AtomModel.Username] = AtomModel.LocationsRecent;
                    RecentLocationJson = recentJson;
                    var stringJson = JsonConvert.SerializeObject(recentJson);
                    File.WriteAllText(recentFile, stringJson);
                }
            }
            catch (Exception e)
            {
                DiagnosticLog.Warning(e, "Non-fatal exception suppressed", nameof(SaveRecentLocation));
            }
        }

        #endregion

        #region Common Settings

        /// <summary>
        /// Account key for <c>settings.json</c>. One entry only (<c>active</c>): follows the logged-in account; no per-VPN-username map.
        /// </summary>
        private static string NormalizeSettingsKey(string username) =>
            string.IsNullOrWhiteSpace(username) ? username : username.ToLowerInvariant();

        /// <summary>
        /// settings.json keeps its single entry under the fixed key "active", whoever is logged in.
        /// </summary>
        public static string GetSettingsStorageKey() => "active";

        /// <summary>
        /// Looks up a settings entry ignoring case and returns the key as stored. It uses a linear
        /// scan because dictionaries produced by JsonConvert use the default case-sensitive
        /// comparer. Both out values are null when SettingsJson is null, the name is blank or
        /// nothing matches.
        /// </summary>
        private static bool TryGetSettingsEntry(string username, out string existingKey, out SettingsModel settings)
        {
            existingKey = null;
            settings = null;
            if (SettingsJson == null || string.IsNullOrWhiteSpace(username))
            {
                return false;
            }

            foreach (var kv in SettingsJson)
            {
                if (string.Equals(kv.Key, username, StringComparison.OrdinalIgnoreCase))
                {
                    existingKey = kv.Key;
                    settings = kv.Value;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Saves UserSettings. When logged in, the current loginReply is attached if there is one;
        /// when logged out, it is cleared. Split-tunnel state is then pushed to AtomModel and
        /// settings.json is rewritten. A null UserSettings is replaced by a new one. Errors are
        /// logged, not rethrown, so callers cannot tell whether the write succeeded.
        /// </summary>
        public static async Task SaveSettings(bool IsNotFromProfileSwitch = true)
        {
            try
            {
                if (UserSettings == null)
                {
                    UserSettings = new SettingsModel();
                }

                // Logged in with no loginReply at hand keeps whatever reply UserSettings already
                // holds.
                if (UserSettings.IsLoggedIn && loginReply != null)
                {
                    UserSettings.loginReply = loginReply;
                }
                else if (!UserSettings.IsLoggedIn)
                {
                    UserSettings.loginReply = null!;
                }

                SyncSplitTunnelStateToAtomModel();
                // ConfigureAwait(false) lets the rest of the method continue off the UI thread;
                // nothing after it touches UI objects.
                await PersistCurrentUserSettingsToDiskAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                try
                {
                    // IoC.Get can throw when the container is not ready, so logging is wrapped in
                    // its own try.
                    var log = IoC.Get<ILogger>();
                    log?.Error(ex, "SaveSettings failed.");
                }
                catch (Exception e)
                {
                    DiagnosticLog.Warning(e, "Non-fatal exception suppressed", nameof(SaveSettings));
                }
            }
        }

        /// <summary>
        /// Marks the session as logged in, both in UserSettings and in the app's Properties
        /// settings, resets the logout-reason popup state and persists settings.json. The
        /// Properties save comes before the file write, so a failed file write still leaves
        /// IsLoggedInWithAuth true.
        /// </summary>
        public static async Task MarkLoggedInAndSaveAsync()
        {
            try
            {
                if (UserSettings == null)
                {
                    UserSettings = new SettingsModel();
                }

                UserSettings.IsLoggedIn = true;
                UserSettings.loginReply = loginReply;
                Properties.Settings.Default.IsLoggedInWithAuth = true;
                Properties.Settings.Default.Save();
                TalveTro.App.Helper.AuthTokenHelper.ResetLogoutReasonPopupState();
                await PersistCurrentUserSettingsToDiskAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                try
                {
                    var log = IoC.Get<ILogger>();
                    log?.Error(ex, "MarkLoggedInAndSaveAsync failed.");
                }
                catch (Exception)
                {
                    DiagnosticLog.Warning(ex, "Non-fatal exception suppressed", nameof(MarkLoggedInAndSaveAsync));
                }
            }
        }

        /// <summary>
        /// Logs the user out locally: it empties SettingsJson, replaces UserSettings with a
        /// logged-out instance, clears IsLoggedInWithAuth and writes an empty JSON object to
        /// settings.json.
        /// </summary>
        public static async Task ClearSettingsFileOnLogoutAsync()
        {
            try
            {
                // Uses a case-insensitive comparer so later lookups by key ignore case.
                SettingsJson = new Dictionary<string, SettingsModel>(StringComparer.OrdinalIgnoreCase);
                UserSettings = new SettingsModel
                {
                    IsLoggedIn = false,
                    loginReply = null!,
                };
                Properties.Settings.Default.IsLoggedInWithAuth = false;
                Properties.Settings.Default.Save();
                await WriteSettingsFilePayloadAsync("{}").ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                try
                {
                    var log = IoC.Get<ILogger>();
                    log?.Error(ex, "ClearSettingsFileOnLogoutAsync failed.");
                }
                catch (Exception)
                {
                    DiagnosticLog.Warning(ex, "Non-fatal exception suppressed", nameof(ClearSettingsFileOnLogoutAsync));
                }
            }
        }

        /// <summary>
        /// Rebuilds SettingsJson from UserSettings and writes it. A logged-out user gives an empty
        /// map and "{}"; a logged-in user gives one entry under "active" that holds a slimmed copy.
        /// SettingsJson then holds that copy, not UserSettings itself, so later edits to
        /// UserSettings do not appear in SettingsJson until the next persist.
        /// </summary>
        private static async Task PersistCurrentUserSettingsToDiskAsync()
        {
            if (UserSettings == null)
            {
                UserSettings = new SettingsModel();
            }

            Dictionary<string, SettingsModel> next;
            if (!UserSettings.IsLoggedIn)
            {
                next = new Dictionary<string, SettingsModel>(StringComparer.OrdinalIgnoreCase);
            }
            else
            {
                var key = GetSettingsStorageKey();
                next = string.IsNullOrWhiteSpace(key)
                    ? new Dictionary<string, SettingsModel>(StringComparer.OrdinalIgnoreCase)
                    : new Dictionary<string, SettingsModel>(StringComparer.OrdinalIgnoreCase)
                    {
                        [key] = CreateSlimSettingsForDisk(UserSettings)
                    };
            }

            SettingsJson = next;
            // The map is written indented; an empty map is written as the literal "{}".
            var json = next.Count == 0
                ? "{}"
                : JsonConvert.SerializeObject(next, Newtonsoft.Json.Formatting.Indented);
            await WriteSettingsFilePayloadAsync(json).ConfigureAwait(false);
        }

        /// <summary>
        /// Writes from UserSettings, not from what SettingsJson currently holds; SettingsJson is
        /// rebuilt along the way.
        /// </summary>
        private static async Task PersistSettingsJsonToDiskAsync()
        {
            await PersistCurrentUserSettingsToDiskAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// Writes one settings.json payload on a thread-pool task. _settingsFileLock makes
        /// concurrent writes in this process run one after another. The text is protected with
        /// DpapiProtector before it is written, and ReadSettings and ReadUserLoginDetail reverse
        /// this with UnprotectSettingsPayload.
        /// </summary>
        private static Task WriteSettingsFilePayloadAsync(string payload)
        {
            return Task.Run(() =>
            {
                lock (_settingsFileLock)
                {
                    if (!Directory.Exists(App.SettingsDirectory))
                    {
                        Directory.CreateDirectory(App.SettingsDirectory);
                    }

                    var path = System.IO.Path.Combine(App.SettingsDirectory, "settings.json");
                    // A null payload is written as an empty object.
                    var toWrite = DpapiProtector.ProtectSettingsPayload(payload ?? "{}");
                    try
                    {
                        File.WriteAllText(path, toWrite);
                    }
                    catch (Exception ex)
                    {
                        try
                        {
                            IoC.Get<ILogger>()?.Error(ex, "Failed writing DPAPI settings.json; trying temp swap.");
                        }
                        catch (Exception e)
                        {
                            DiagnosticLog.Warning(e, "Non-fatal exception suppressed", nameof(WriteSettingsFilePayloadAsync));
                        }

                        // If the direct write throws, the content is written to settings.json.tmp
                        // and copied over the target. A failure in either of those steps escapes
                        // the task to the awaiting caller. A failure to delete the temporary file
                        // is only logged, and the file stays on disk.
                        var tmp = path + ".tmp";
                        File.WriteAllText(tmp, toWrite);
                        File.Copy(tmp, path, true);
                        try
                        {
                            File.Delete(tmp);
                        }
                        catch (Exception ex2)
                        {
                            try
                            {
                                IoC.Get<ILogger>()?.Error(ex2, "Failed deleting settings.json.tmp");
                            }
                            catch (Exception)
                            {
                                DiagnosticLog.Warning(ex, "Non-fatal exception suppressed", nameof(WriteSettingsFilePayloadAsync));
                            }
                        }
                    }
                }
            });
        }

        /// <summary>
        /// Removes bulky membership payload until the next successful login refresh.
        /// </summary>
        private static SettingsModel CreateSlimSettingsForDisk(SettingsModel source)
        {
            if (source is null)
            {
                return new SettingsModel();
            }

            // The serialize-then-deserialize round trip gives a separate deep copy, so nulling
            // fields below does not touch the live UserSettings. Only members that Json.NET
            // serializes survive the copy.
            var slim = JsonConvert.DeserializeObject<SettingsModel>(
                JsonConvert.SerializeObject(source)) ?? new SettingsModel();

            // The in-memory UserSettings keeps its loginReply; only the copy written to disk drops
            // it.
            slim.loginReply = null!;
            SlimAutoConnectLocation(slim.AutoConnectSelectedLocation);
            // Null lists are written as empty lists.
            slim.UserPreferenceServers = slim.UserPreferenceServers ?? new List<ServerPreference>();
            slim.SelectedApps = slim.SelectedApps ?? new List<ApplicationListModel>();
            return slim;
        }

        /// <summary>
        /// Removes the protocol lists and the nested Country model from the auto-connect location
        /// on the disk copy; the City stays, but without its protocols.
        /// </summary>
        private static void SlimAutoConnectLocation(LocationModel? location)
        {
            if (location == null)
            {
                return;
            }

            location.Protocols = null;
            location.Country = null!;
            if (location.City != null)
            {
                location.City.Protocols = null;
            }
        }

        /// <summary>
        /// Collapses the freshly loaded SettingsJson to at most one entry. A logged-in UserSettings
        /// in memory wins: SettingsJson becomes "active" mapped to that live object, and the file's
        /// contents are dropped. Otherwise the first logged-in entry from the file is kept under
        /// its own key and adopted as UserSettings; if there is none, the map is emptied.
        /// </summary>
        private static void EnforceSingleSettingsEntryOnDiskModel()
        {
            if (UserSettings is { IsLoggedIn: true })
            {
                var key = GetSettingsStorageKey();
                if (!string.IsNullOrWhiteSpace(key))
                {
                    // Maps to the live UserSettings object, not a slim copy; the next persist
                    // replaces it with a copy.
                    SettingsJson = new Dictionary<string, SettingsModel>(StringComparer.OrdinalIgnoreCase)
                    {
                        [key] = UserSettings
                    };
                    return;
                }
            }

            // FirstOrDefault over the dictionary gives a pair with a null Key when nothing
            // matches, and the blank-key check below rejects that pair.
            var withLogin = SettingsJson?.FirstOrDefault(x => x.Value != null && x.Value.IsLoggedIn) ?? default;
            if (!string.IsNullOrWhiteSpace(withLogin.Key) && withLogin.Value != null)
            {
                SettingsJson = new Dictionary<string, SettingsModel>(StringComparer.OrdinalIgnoreCase)
                {
                    [withLogin.Key] = withLogin.Value
                };
                if (UserSettings == null || !UserSettings.IsLoggedIn)
                {
                    UserSettings = withLogin.Value;
                }

                return;
            }

            SettingsJson = new Dictionary<string, SettingsModel>(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Read through AtomModel.Profile on every access; null when the profile or its body is
        /// missing.
        /// </summary>
        public static DedicatedIpDetail DedicatedIpDetail => AtomModel.Profile?.body?.DedicatedIpDetail;

        /// <summary>
        /// Flag of the country whose CountrySlug equals the dedicated IP's iso, ignoring case; null
        /// when no country matches or the lists are not loaded.
        /// </summary>
        public static string DedicatedFlag => AtomModel.Countries?
            .FirstOrDefault(x => x.CountrySlug.ToLower() == AtomModel.Profile?.body?.DedicatedIpDetail?.iso?.ToLower())
            ?.Flag;

        /// <summary>
        /// Clears persisted account data ("account is out"), including the active entry in <c>settings.json</c>.
        /// </summary>
        public static async Task RemoveLoginResponse(string username)
        {
            try
            {
                // Clears the whole file whatever username is passed, since settings.json holds
                // only the active entry.
                await ClearSettingsFileOnLogoutAsync().ConfigureAwait(false);
            }
            catch (Exception e)
            {
                DiagnosticLog.Warning(e, "Non-fatal exception suppressed", nameof(RemoveLoginResponse));
            }
        }

        /// <summary>
        /// Loads AllowedSettings from the AllowedSettings.json resource in TalveTro.Common. It
        /// returns true only when the resource was read and parsed; on any error the earlier
        /// AllowedSettings stays and false is returned.
        /// </summary>
        public static async Task<bool> ReadAllowedSettings()
        {
            var settingsRead = false;
            try
            {
                var resourceInfo =
                Application.GetResourceStream(new Uri(
                "pack://application:,,,/TalveTro.Common;component/AllowedSettings.json"));
                if (resourceInfo != null)
                {
                    using (var reader = new StreamReader(resourceInfo.Stream))
                    {
                        var readAllowedSettingsContents = await reader.ReadToEndAsync();
                        AllowedSettings =
                       JsonConvert.DeserializeObject<AllowedSettingsModel>(
                           readAllowedSettingsContents);
                        settingsRead = true;
                    }
                }
            }
            catch (Exception e)
            {
                DiagnosticLog.Warning(e, "Non-fatal exception suppressed", nameof(ReadAllowedSettings));
            }

            return settingsRead;
        }

        /// <summary>
        /// Loads settings.json, unprotects and parses it, and reduces it to one entry with
        /// EnforceSingleSettingsEntryOnDiskModel. When an entry under "active" is found, it becomes
        /// UserSettings, its key is recorded and its feature flags are copied into AtomModel, and
        /// the method returns true. A missing file is created from the current UserSettings. Any
        /// error is logged and false is returned.
        /// </summary>
        public static async Task<bool> ReadSettings()
        {
            var read = false;
            try
            {
                if (!Directory.Exists(App.SettingsDirectory))
                {
                    Directory.CreateDirectory(App.SettingsDirectory);
                }

                var fileName = App.SettingsDirectory + "\\settings.json";
                if (File.Exists(fileName))
                {
                    using var reader = File.OpenText(fileName);
                    var raw = await reader.ReadToEndAsync();
                    // An empty file or a JSON null gives a null map, which is replaced by an empty
                    // one.
                    SettingsJson = JsonConvert.DeserializeObject<Dictionary<string, SettingsModel>>(
                                       DpapiProtector.UnprotectSettingsPayload(raw))
                                   ?? new Dictionary<string, SettingsModel>();

                    // This must run before the lookup. When a logged-in UserSettings is already in
                    // memory, it replaces SettingsJson with that object, and the lookup then
                    // returns it.
                    EnforceSingleSettingsEntryOnDiskModel();

                    var key = GetSettingsStorageKey();
                    if (TryGetSettingsEntry(key, out var matchedKey, out var userSettings) && userSettings != null)
                    {
                        // Set username if not already set
                        if (usernames == null)
                        {
                            usernames = new List<string>();
                        }

                        // Keys are stored lower-cased, so the Contains check treats "Active" and
                        // "active" as the same key.
                        var normalizedKey = NormalizeSettingsKey(matchedKey ?? key);
                        if (!usernames.Contains(normalizedKey))
                        {
                            usernames.Add(normalizedKey);
                        }

                        UserSettings = userSettings;

                        // Load feature flags from saved settings
                        AtomModel.IsIksEnable = UserSettings.IsIksEnable;
                        AtomModel.IsEnableNetworkAnalysis = UserSettings.IsEnableNetworkAnalysis;
                        AtomModel.RandomBit = UserSettings.RandomBit;
                        AtomModel.IsSameExperienceCheckEnable = UserSettings.IsSameExperienceCheckEnable;
                        SyncSplitTunnelStateToAtomModel();
                        // Only a matched "active" entry sets read to true. A logged-in entry
                        // stored under another key is still adopted by
                        // EnforceSingleSettingsEntryOnDiskModel, but the method returns false.
                        read = true;
                    }
                }
                else
                {
                    SettingsJson = new Dictionary<string, SettingsModel>();
                    if (UserSettings == null)
                        UserSettings = new SettingsModel();
                    // When there is no file, this writes "{}" for a logged-out user or the current
                    // settings for a logged-in one.
                    await PersistSettingsJsonToDiskAsync().ConfigureAwait(false);
                }
            }
            catch (Exception ex)
            {
                try
                {
                    var log = IoC.Get<ILogger>();
                    log?.Error(ex, "ReadSettings failed.");
                }
                catch (Exception e)
                {
                    DiagnosticLog.Warning(e, "Non-fatal exception suppressed", nameof(ReadSettings));
                }
            }

            return read;
        }

        /// <summary>
        /// Reads settings.json to find a logged-in account, without collapsing the map. The
        /// "active" entry is used when it is logged in; otherwise the first logged-in entry under
        /// any key is used. A found entry becomes UserSettings, its ClientId, if any, becomes
        /// AtomModel.UUID, and true is returned. A missing file resets the app's Properties
        /// settings.
        /// </summary>
        public static async Task<bool> ReadUserLoginDetail()
        {
            var userDetailRead = false;
            try
            {
                if (!Directory.Exists(App.SettingsDirectory))
                {
                    Directory.CreateDirectory(App.SettingsDirectory);
                }

                var fileName = App.SettingsDirectory + "\\settings.json";
                if (File.Exists(fileName))
                {
                    using var reader = File.OpenText(fileName);
                    SettingsJson = JsonConvert.DeserializeObject<Dictionary<string, SettingsModel>>(
                        DpapiProtector.UnprotectSettingsPayload(await reader.ReadToEndAsync()));

                    var username = (string)null;
                    var userSettings = (SettingsModel)null;

                    var key = GetSettingsStorageKey();
                    // TryGetSettingsEntry sets both out values even when it fails, so the fallback
                    // below starts from nulls.
                    if (string.IsNullOrWhiteSpace(key) || !TryGetSettingsEntry(key, out username, out userSettings) || userSettings?.IsLoggedIn != true)
                    {
                        // FirstOrDefault here gives a nullable pair, and ?? default turns "none
                        // logged in" into a pair with a null Key.
                        var logged = (SettingsJson?.FirstOrDefault(x => x.Value != null && x.Value.IsLoggedIn))
                                     ?? default;
                        if (!string.IsNullOrWhiteSpace(logged.Key))
                        {
                            username = logged.Key;
                            userSettings = logged.Value;
                        }
                    }

                    if (!string.IsNullOrWhiteSpace(username) && userSettings != null)
                    {
                        if (usernames == null)
                        {
                            usernames = new List<string>();
                        }

                        var normalizedKey = NormalizeSettingsKey(username);
                        if (!usernames.Contains(normalizedKey))
                        {
                            usernames.Add(normalizedKey);
                        }

                        UserSettings = userSettings;
                        SyncSplitTunnelStateToAtomModel();
                        // A blank ClientId leaves AtomModel.UUID as it was.
                        var clientId = userSettings.loginReply?.body?.ClientId;
                        if (!string.IsNullOrWhiteSpace(clientId))
                        {
                            AtomModel.UUID = clientId;
                        }

                        userDetailRead = true;
                    }
                }
                else
                {
                    // Without a settings file, the app's Properties settings are reset to their
                    // defaults.
                    Properties.Settings.Default.Reset();
                }
            }
            catch (Exception ex)
            {
                try
                {
                    var log = IoC.Get<ILogger>();
                    log?.Error(ex, "ReadUserLoginDetail failed reading settings store.");
                }
                catch (Exception)
                {
                    DiagnosticLog.Warning(ex, "Non-fatal exception suppressed", nameof(ReadUserLoginDetail));
                }
            }

            return userDetailRead;
        }

        #endregion

        public static AppSurvey AppSurvey { get; set; }

        /// <summary>
        /// Replaces UserSettings with a new SettingsModel and saves it, then clears the current
        /// user's recents and favorites and marks location data for reload. The save runs first, so
        /// settings.json reflects the fresh model before the location files are touched.
        /// </summary>
        public static async Task ClearPreference()
        {
            Common.UserSettings = new SettingsModel();
            await Common.SaveSettings();
            await Common.ClearRecentLocations();
            await Common.ClearFavorites();
            ReloadLocations = true;
            TalveTro.App.Helper.LocationDataLoader.Invalidate();
            HasCountriesLoaded = false;
            LoadFastestServer = true;
        }
        /// <summary>
        /// Removes the current user's entry from recent.json, matched by exact key, and empties
        /// AtomModel.LocationsRecent; other users' entries are written back unchanged. Nothing
        /// happens unless both the in-memory list and RecentLocationJson are loaded.
        /// </summary>
        public static async Task ClearRecentLocations()
        {
            var path = System.IO.Path.Combine(App.SettingsDirectory, "recent.json");
            if (AtomModel.LocationsRecent != null && RecentLocationJson != null)
            {
                var item = RecentLocationJson?.Where(x => x.Key == AtomModel.Username)?.FirstOrDefault() ?? default;
                if (item is { Key: not null, Value: not null })
                {
                    RecentLocationJson?.Remove(AtomModel.Username);
                }

                AtomModel.LocationsRecent.Clear();

                var stringJson = JsonConvert.SerializeObject(RecentLocationJson);
                using StreamWriter outputFile = new StreamWriter(path);
                await outputFile.WriteAsync(stringJson);
            }
        }

        /// <summary>
        /// Removes the current user's entry from fav.json, matched by exact key, and empties
        /// lstFavoriteLocation; other users' entries are written back unchanged. Nothing happens
        /// unless both are loaded.
        /// </summary>
        public static async Task ClearFavorites()
        {
            string path = System.IO.Path.Combine(App.SettingsDirectory, "fav.json");
            if (lstFavoriteLocation != null && FavoriteJson != null)
            {
                var item = FavoriteJson?.Where(x => x.Key == AtomModel.Username)?.FirstOrDefault() ?? default;
                if (item is { Key: not null, Value: not null })
                {
                    FavoriteJson?.Remove(AtomModel.Username);
                }

                lstFavoriteLocation.Clear();

                var stringJson = JsonConvert.SerializeObject(FavoriteJson);
                using StreamWriter outputFile = new StreamWriter(path);
                await outputFile.WriteAsync(stringJson);
            }
        }

        public static bool ReloadLocations { get; set; }

        public static bool SwitchAccountCancelled { get; set; }
        public static bool RecentEventHandlersAdded { get; set; } = false;

        public static string LastSelectionOfAccount { get; set; }

        /// <summary>
        /// Adds or removes a per-user autostart entry under the current user's Run key. The value
        /// name and path come from TalveTro.Service.Helper.Common, not from this class, and quoting
        /// keeps a path with spaces intact. Removing a value that does not exist does not throw,
        /// because DeleteValue gets throwOnMissingValue false.
        /// </summary>
        public static void RunAtStartup(bool IsRunAtStartup)
        {
            if (IsRunAtStartup)
            {
                using var rk =
                    Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                        "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run", true);
                rk.SetValue(TalveTro.Service.Helper.Common.ExeName, "\"" + TalveTro.Service.Helper.Common.ExePath + "\"");
            }
            else
            {
                using var rk =
                    Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                        "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run", true);
                rk.DeleteValue(TalveTro.Service.Helper.Common.ExeName, false);
            }
        }

        /// <summary>
        /// Per-country P2P rankings, used to set IsP2P on recent locations.
        /// </summary>
        public static P2pCountryRanking p2P_CountryRankings { get; set; }
        public static string ServerIp { get; set; }
        public static RatedType LocationRatedType { get; set; }
        public static OnErrorMessage UtcError { get; set; }

        public static ErrorModel generalErrors { get; set; }
        public static bool IsFromLogout { get; set; }
        public static bool UserPressedLogout { get; set; }
        public static string AccountExpiredMessage { get; set; }
        public static bool KillMessageBoxIsBusy { get; set; } = false;

        /// <summary>
        /// Makes sure settings.json exists and holds a valid single entry, then loads
        /// AllowedSettings. An existing file is read through ReadSettings. If afterwards the map is
        /// not exactly one logged-in entry, the file is rewritten from UserSettings, as "{}" when
        /// logged out. A missing file is created as "{}", with UserSettings marked logged out.
        /// Errors are logged.
        /// </summary>
        public static async Task EnsureSettingsFileAsync()
        {
            try
            {
                // Cleared first so that, if ReadSettings fails before loading, a stale map from an
                // earlier load cannot pass the check below.
                SettingsJson = new Dictionary<string, SettingsModel>(StringComparer.OrdinalIgnoreCase);

                if (!Directory.Exists(App.SettingsDirectory))
                {
                    Directory.CreateDirectory(App.SettingsDirectory);
                }

                var fileName = System.IO.Path.Combine(App.SettingsDirectory, "settings.json");
                if (File.Exists(fileName))
                {
                    await ReadSettings().ConfigureAwait(false);
                    // Example: a file whose only entry is logged out leaves SettingsJson empty
                    // after ReadSettings, so with a logged-out UserSettings the file is rewritten
                    // as "{}".
                    if (SettingsJson is null ||
                        SettingsJson.Count != 1 ||
                        SettingsJson.Values.All(v => v is null || !v.IsLoggedIn))
                    {
                        if (UserSettings is null || !UserSettings.IsLoggedIn)
                        {
                            await WriteSettingsFilePayloadAsync("{}").ConfigureAwait(false);
                        }
                        else
                        {
                            await PersistCurrentUserSettingsToDiskAsync().ConfigureAwait(false);
                        }
                    }
                }
                else
                {
                    // First launch: no file yet — create {}
                    if (UserSettings == null) UserSettings = new SettingsModel();
                    UserSettings.IsLoggedIn = false;
                    await WriteSettingsFilePayloadAsync("{}").ConfigureAwait(false);
                }

                // Runs on every path that does not throw, first launch included.
                await ReadAllowedSettings().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                try
                {
                    var log = IoC.Get<ILogger>();
                    log?.Error(ex, "EnsureSettingsFileAsync failed.");
                }
                catch (Exception)
                {
                    DiagnosticLog.Warning(ex, "Non-fatal exception suppressed", nameof(EnsureSettingsFileAsync));
                }
            }
        }

        /// <summary>
        /// A fire-and-forget wrapper: being async void, it returns to its caller at the first
        /// await, and its completion cannot be awaited. EnsureSettingsFileAsync catches its own
        /// exceptions.
        /// </summary>
        public static async void LoadUserSettings()
        {
            await EnsureSettingsFileAsync();
        }

        /// <summary>
        /// Loads recent.json into RecentLocationJson and sets AtomModel.LocationsRecent to the
        /// current user's entry, matched ignoring case and deduplicated, or to an empty list. It
        /// returns true in every case; errors are logged and leave earlier values in place.
        /// </summary>
        public static async Task<bool> ReadRecentJson()
        {
            try
            {
                if (AtomModel.LocationsRecent is null)
                    AtomModel.LocationsRecent = new List<LocationModel>();

                if (!Directory.Exists(App.SettingsDirectory))
                {
                    Directory.CreateDirectory(App.SettingsDirectory);
                }

                var fileName = App.SettingsDirectory + "\\recent.json";
                if (File.Exists(fileName))
                {
                    using (var reader = File.OpenText(fileName))
                    {
                        var recentfileContents = await reader.ReadToEndAsync();
                        RecentLocationJson =
                            JsonConvert.DeserializeObject<Dictionary<string, List<LocationModel>>>(
                                recentfileContents);

                        var item = RecentLocationJson?
                                       .Where(x => x.Key.ToLower() == AtomModel.Username?.ToLower())?
                                       .FirstOrDefault() ??
                                   default;
                        // An entry is used only when it has at least one item and its first item
                        // is not null.
                        if (item is { Key: not null, Value.Count: > 0 } && item.Value.FirstOrDefault() != null)
                        {
                            if (usernames == null)
                            {
                                usernames = new List<string>();
                            }

                            usernames.Add(item.Key);
                            AtomModel.LocationsRecent = DeduplicateRecentLocations(item.Value);
                        }
                        else
                        {
                            AtomModel.LocationsRecent = new List<LocationModel>();
                        }
                    }
                }
            }
            catch (Exception e)
            {
                DiagnosticLog.Warning(e, "Non-fatal exception suppressed", nameof(ReadRecentJson));
            }

            return true;
        }

        /// <summary>
        /// Lower-cases the VPN username into AtomModel.Username, which keys recent.json and
        /// fav.json. A null argument or a null name gives null.
        /// </summary>
        public static void SetDefaultUserValues(VpnUsername vpnUserName)
        {
            AtomModel.Username = vpnUserName?.username?.ToLower();
        }

        /// <summary>
        /// Copies account state from a profile reply into the static fields. The reply becomes
        /// loginReply. A non-blank VPNUsername marks the user as paid and refreshes the VPN user
        /// list and selection. The status string sets the expired, disabled and inactive flags. A
        /// reply without a body changes nothing.
        /// </summary>
        public static void SyncAccountStateFromProfile(ProfileReply profile)
        {
            if (profile?.body == null)
            {
                return;
            }

            loginReply = profile;

            if (!string.IsNullOrWhiteSpace(profile.body.VPNUsername))
            {
                IsUnpaidUser = false;
                VpnUsernames = profile.body.VPNUsers;
                // Keeps the previously selected VPN user when a user with the same name (ignoring
                // case) is still in the list, otherwise takes the first. The result is null when
                // the list is null or empty.
                SelectedVpnUsername = VpnUsernames?.FirstOrDefault(x =>
                    string.Equals(x?.username, SelectedVpnUsername?.username, StringComparison.OrdinalIgnoreCase))
                    ?? VpnUsernames?.FirstOrDefault();
                if (SelectedVpnUsername != null)
                {
                    SetDefaultUserValues(SelectedVpnUsername);
                }
            }
            else
            {
                IsUnpaidUser = true;
            }

            var status = profile.body.Status;
            // Expired and disabled are compared with enum names, while inactive is compared with a
            // localized resource string, so it matches only when the status equals that text,
            // ignoring case.
            IsExpiredUser = string.Equals(status, UserStatusCode.Expired.ToString(), StringComparison.OrdinalIgnoreCase);
            IsDisabledUser = string.Equals(status, UserStatusCode.Disabled.ToString(), StringComparison.OrdinalIgnoreCase);
            IsInActiveUser = string.Equals(status, TalveTro.App.Properties.Resources.InActive, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Fetches the user's profile and applies it. Then, when a username is known, no password
        /// is held and a VPN user is selected, it fetches that user's key, decrypts it into
        /// AtomModel.Password, pushes the credentials to the atom service and saves settings. A
        /// null dialer, a missing profile body or an empty key stops it early; errors are logged.
        /// </summary>
        public static async Task RefreshAccountStateFromProfileAsync(IDialerToServerService? dialer, IAtomService? atomService)
        {
            if (dialer is null)
            {
                return;
            }

            try
            {
                var profile = await dialer.GetUserProfile();
                if (profile?.body is null)
                {
                    return;
                }

                AtomModel.Profile = profile;
                SyncAccountStateFromProfile(profile);

                // Any of these conditions ends the refresh: no account, a password already
                // present, or no selected VPN user to request a key for.
                if (string.IsNullOrWhiteSpace(AtomModel.Username) ||
                    !string.IsNullOrWhiteSpace(AtomModel.Password) ||
                    string.IsNullOrWhiteSpace(SelectedVpnUsername?.username))
                {
                    return;
                }

                var authResponse = await dialer.GetAuthenticationKeyByUserName(
                    SelectedVpnUsername.username.ToLower(),
                    AtomModel.UUID);
                if (authResponse?.body is null || string.IsNullOrEmpty(authResponse.body.password))
                {
                    return;
                }

                // The returned key is decrypted with Descifrar.Manager before it is stored.
                AtomModel.Password = Descifrar.Manager.Decrypt(authResponse.body.password, true);
                atomService?.SetCredentials();
                await SaveSettings(false);
            }
            catch (Exception e)
            {
                DiagnosticLog.Warning(e, "Non-fatal exception suppressed", nameof(RefreshAccountStateFromProfileAsync));
            }
        }

        public static List<VpnUsername> VpnUsernames { get; set; }
        public static VpnUsername SelectedVpnUsername { get; set; }
        public static ProfileReply loginReply { get; set; }


        public static UserInfo UserInfo { get; set; }

        internal static bool IsUserLoggedOut { get; set; }

        public static DedicatedIPModel DedicatedIp { get; set; }

        public static bool IsSdkInitializationFailed { get; set; }

        public static bool IsDashboardContentLoading { get; set; }

        public static class CachedFiles
        {
            public const string DedicatedIPAddonDetails = "dedicated-ip-addon-details";
            public const string RemoteConfig = "remoteconfig";
            public const string FileDevices = "setup-other-devices";

            /// <summary>
            /// Joins a file slug and a locale with a hyphen after trimming both. Example:
            /// ("remoteconfig", "fr-FR") gives "remoteconfig-fr-FR"; null parts become empty, so
            /// (null, null) gives "-".
            /// </summary>
            public static string GetLocalizedFilename(string fileSlug, string locale) =>
                $"{fileSlug?.Trim()}-{locale?.Trim()}";
        }

        public static class ErrorMessages
        {
            public const string AccountInfoFailed = "user/accountinfo failed";
        }

        /// <summary>
        /// Culture names compared with the app language, for example by GenerateFaqUrlAndAddParams.
        /// </summary>
        public static class CultureInfoCodes
        {
            public const string EnglishUS = "en-US";
            public const string FrenchFR = "fr-FR";
            public const string GermanDE = "de-DE";
            public const string SpanishES = "es-ES";
            public const string ItalianIT = "it-IT";
            public const string JapaneseJP = "ja-JP";
            public const string KoreanKR = "ko-KR";
            public const string DutchBE = "nl-BE";
            public const string PortuguesePT = "pt-PT";
            public const string RussianRU = "ru-RU";
            public const string TurkishTR = "tr-TR";
            public const string ChineseCN = "zh-CN";
        }

        public static class ServerType
        {
            public const string Linux = "linux";
            public const string Windows = "windows";
        }

        public static class ProtocolSlugs
        {
            public const string WireGuard = "wireguard";
        }

        public static BackgroundVpnModel bgVpnModel { get; set; }

        internal static bool IsAddonPurchasedSuccessfully { get; set; } = false;
        internal static string AddonUrl { get; private set; }

        internal static void SetAddonURL(string url)
        {
            AddonUrl = url;
        }

        /// <summary>
        /// Loads conn.json into bgVpnModel when the file exists, and otherwise leaves it unchanged.
        /// It returns true whenever it completes. Unlike the other readers it has no catch, so read
        /// or parse errors reach the caller.
        /// </summary>
        public static async Task<bool> ReadBgVpnDetails()
        {
            if (!Directory.Exists(App.SettingsDirectory))
            {
                Directory.CreateDirectory(App.SettingsDirectory);
            }

            var fileName = App.SettingsDirectory + "\\conn.json";
            if (File.Exists(fileName))
            {
                using (var reader = File.OpenText(fileName))
                {
                    var backgroundVpnDetailsContents = await reader.ReadToEndAsync();
                    bgVpnModel =
                        JsonConvert.DeserializeObject<BackgroundVpnModel>(
                            backgroundVpnDetailsContents);
                }
            }

            return true;
        }

        /// <summary>
        /// Decides whether to start a new connection while one is active, asking the user when
        /// needed. It refuses with a message when the target equals the current location (unless
        /// only the protocol changes), or when both the old and the new connection come from a
        /// dedicated IP. A protocol change otherwise proceeds without asking. Every other case
        /// shows a Yes/No prompt and saves the answer in UserSettings.ShouldStartCOC. Any exception
        /// returns false.
        /// </summary>
        internal static bool ShouldStartCOC(
            string newLocationToConnect,
                    ConnectingFrom connectingFrom,
                    SelectedInterfaceScreen selectedInterfaceType,
                    ConnectedTo connectedTo, bool IsProtcolChange = false)
        {
            // Validate if user is already connected to the ssame location.
            try
            {
                // "locationX" is the placeholder in the resource message that is replaced with the
                // location name or the dedicated IP.
                var locationX = "locationX";
                var locationToDisplay = AtomModel.IsConnectedToCity ? AtomModel.LastConnectedCityName : AtomModel.LastConnectedCountryName;
                // && binds tighter than ||, so the test reads: same location and not a protocol
                // change, or dedicated IP to dedicated IP. Example: connected to "Germany" and
                // asked for "Germany" with IsProtcolChange false gives the message and false.
                if (locationToDisplay != null && locationToDisplay == newLocationToConnect && !IsProtcolChange ||
                    (AtomModel.LastConnectionType == ConnectingFrom.Dedicated_IP &&
                     connectingFrom == ConnectingFrom.Dedicated_IP))
                {
                    var messageToDisplay = Resources.ValidateConnectionOverConnection;
                    if (connectingFrom == ConnectingFrom.Dedicated_IP)
                    {
                        // For a dedicated IP the message shows the IP address instead of a
                        // location name.
                        locationToDisplay = DedicatedIp?.IP;
                    }

                    MessageBoxExtended.Show(messageToDisplay.Replace($"{locationX}", locationToDisplay),
                        Resources.MessageBoxConnectionCaption, MessageBoxButton.OK, Resources.TalveTroAlert, false,
                        Resources.OK, "");
                    return false;
                }

                var AskConsentMessage = Resources.ConnectionOverConnectionConsentMessage;
                if (AtomModel.LastConnectionType == ConnectingFrom.Dedicated_IP && connectingFrom != ConnectingFrom.Dedicated_IP)
                {
                    locationToDisplay = DedicatedIp?.IP;
                }

                if (!IsProtcolChange)
                {
                    // Confirm or Cancel with user.
                    var userConsentResult = MessageBoxExtended.Show(AskConsentMessage, Resources.ConfirmationMessage, MessageBoxButton.YesNo, Resources.TalveTroAlert, false, Resources.Yes, Resources.No);
                    // Both OK and Yes count as consent.
                    if (userConsentResult == MessageBoxResult.OK || userConsentResult == MessageBoxResult.Yes)
                    {
                        Common.UserSettings.ShouldStartCOC = true;
                        // The save runs on a background task and is not awaited, so the method
                        // returns before the file is written.
                        Task.Run(() => Common.SaveSettings());

                        return true;
                    }
                    else
                    {
                        Common.UserSettings.ShouldStartCOC = false;
                        Task.Run(() => Common.SaveSettings());
                    }
                }
                else
                {
                    return true;
                }

                return false;
            }
            catch (Exception e)
            {
                return false;
            }
        }

        /// <summary>
        /// Builds a new error-banner model from resource strings on every call, so each caller gets
        /// its own instance.
        /// </summary>
        public static OnErrorMessage ErrorMessageForAPIFailure()
        {
            return new OnErrorMessage()
            {
                Heading = TalveTro.App.Properties.Resources.APIFailureErrorMessage,
                IsError = true,
                ShowCloseButton = true,
                BackgroundColor = TalveTro.App.Properties.Resources.APIFailureErrorBackground
            };
        }

        /// <summary>
        /// Resolved from Caliburn's IoC on first read and cached; a null result is resolved again
        /// on the next read.
        /// </summary>
        public static ISettingsProvider Settings
        {
            get
            {
                _Settings = _Settings ?? IoC.Get<ISettingsProvider>();

                return _Settings;
            }
        }

        /// <summary>
        /// User logged in with email and password.
        /// </summary>
        public static bool IsLoggedInWithEmail
        {
            get
            {
                var method = Settings.LoginMethod;
                if (!string.IsNullOrWhiteSpace(method))
                {
                    // The stored method must equal the Email enum name exactly, case included.
                    return method == Entity.Enums.LoginMethod.Email.ToString();
                }

                // Older session may omit LoginMethod; email addresses use "@" with a dot.
                var savedUsername = Properties.Settings.Default.Username;
                return !string.IsNullOrWhiteSpace(savedUsername) && RegexHelper.IsValidEmail(savedUsername.Trim());
            }
        }
        /// <summary>
        /// Appends the device type and a fresh GUID as refreshToken to a FAQ address; for any
        /// language other than en-US it also swaps "FAQs.html" for a locale-specific page. Example:
        /// "help/FAQs.html" with locale L gives
        /// "help/FAQs-L.html?&amp;device_type=windows&amp;refreshToken=&lt;guid&gt;". The GUID
        /// differs on every call. On error the URL built so far is returned.
        /// </summary>
        public static string GenerateFaqUrlAndAddParams(string url)
        {
            try
            {
                url += "?&device_type=windows";

                url = $"{url}&refreshToken={Guid.NewGuid()}";

                if (TalveTro.Service.Helper.Common.AppLanguage != Common.CultureInfoCodes.EnglishUS)
                {
                    url = url.Replace("FAQs.html",
                        "FAQs-" + TalveTro.Service.Helper.Common.AppLanguageLocale + ".html");
                }

                return url;
            }
            catch (Exception e)
            {
                DiagnosticLog.Warning(e, "Non-fatal exception suppressed", nameof(GenerateFaqUrlAndAddParams));
                return url;
            }
        }

        /// <summary>
        /// Maps an Action value to its string form. Multi-word values use hyphens
        /// (show_locations_screen gives "show-locations-screen"), single-word values give their own
        /// name, and anything not listed gives "none".
        /// </summary>
        internal static string GetStringForActionEnum(Entity.Enums.Action action)
        {
            switch (action)
            {
                case Entity.Enums.Action.share_url:
                    return "share-url";
                case Entity.Enums.Action.exit:
                    return Entity.Enums.Action.exit.ToString();
                case Entity.Enums.Action.show_locations_screen:
                    return "show-locations-screen";
                case Entity.Enums.Action.show_protocols_screen:
                    return "show-protocols-screen";
                case Entity.Enums.Action.logout:
                    return Entity.Enums.Action.logout.ToString();
                case Entity.Enums.Action.none:
                    return Entity.Enums.Action.none.ToString();
                case Entity.Enums.Action.network_analysis:
                    return "network-analysis";
                default:
                    return Entity.Enums.Action.none.ToString();
            }
        }

        /// <summary>
        /// Looks up the error text for a code through ErrorParser and falls back to the entry for
        /// code -1 when the lookup gives null or throws. An Action that does not equal, ignoring
        /// case, an Action enum name with underscores turned into hyphens is replaced by "none".
        /// Example: "Show-Locations-Screen" is kept, and "open-store" becomes "none".
        /// </summary>
        internal static Entity.Models.DTO.GeneralErrors GetGeneralError(int errorCode)
        {
            try
            {
                var generalError = new ErrorParser().GetErrorMessageFromFile(errorCode);
                if (generalError == null)
                {
                    return new ErrorParser().GetErrorMessageFromFile(-1);
                }

                var action = Enum.GetNames(typeof(Entity.Enums.Action))?
                    .Select(x => x.Replace("_", "-"))?.ToList();
                if (!action?.Any(x => string.Equals(x, generalError.Action, StringComparison.OrdinalIgnoreCase)) ?? false)
                {
                    // Ensure default message.
                    generalError.Action = Entity.Enums.Action.none.ToString();
                }

                return generalError;
            }
            catch (Exception e)
            {
                DiagnosticLog.Warning(e, "Non-fatal exception suppressed", nameof(GetGeneralError));
                return new ErrorParser().GetErrorMessageFromFile(-1);
            }
        }

        /// <summary>
        /// Computed once and then cached: true when the OS product name contains "windows 8",
        /// "windows 10" or "windows 11", ignoring case, so "Windows 8.1" also counts. On that first
        /// read OSName is evaluated up to three times, and each evaluation reads the registry.
        /// </summary>
        public static bool IsWindows8orAbove
        {
            get
            {
                _IsWindows8orAbove = _IsWindows8orAbove ??
                            (OSName.ToLower().Contains("windows 8") || OSName.ToLower().Contains("windows 10") || OSName.ToLower().Contains("windows 11"));

                return (bool)_IsWindows8orAbove;
            }
        }

        static string OSName => GetOSName();

        /// <summary>
        /// Reads the product name from the Windows NT CurrentVersion key under HKLM. If that
        /// throws, it tries a second registry path for its CurrentVersion value, then the WMI
        /// Win32_OperatingSystem caption, and returns an empty string when all of them fail.
        /// </summary>
        static string GetOSName()
        {
            try
            {
                return (string)Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion").GetValue("ProductName");
            }
            catch (Exception e)
            {
                DiagnosticLog.Warning(e, "Non-fatal exception suppressed", nameof(GetOSName));
                try
                {
                    using RegistryKey rk = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\WindowsNT\CurrentVersion");
                    if (rk != null)
                    {
                        return rk.GetValue("CurrentVersion").ToString();
                    }

                    var name = (from x in new ManagementObjectSearcher("SELECT * FROM Win32_OperatingSystem").Get().OfType<ManagementObject>()
                                select x.GetPropertyValue("Caption")).FirstOrDefault();
                    return name != null ? name.ToString() : "";
                }
                catch (Exception ex)
                {
                    DiagnosticLog.Warning(ex, "OS name WMI/registry fallback failed", nameof(GetOSName));
                }

                return "";
            }
        }

        /// <summary>
        /// True when the signed-in account has at least one usable VPN username.
        /// </summary>
        public static bool HasSubscription
        {
            get
            {
                var profile = loginReply;
                // Reads loginReply, so the answer follows the latest profile applied by
                // SyncAccountStateFromProfile or MarkLoggedInAndSaveAsync's caller.
                var vpnUsers = profile?.body?.VPNUsers;
                if (vpnUsers == null)
                {
                    return false;
                }

                return vpnUsers.Any(u => !string.IsNullOrWhiteSpace(u?.username));
            }
        }
    }
}
