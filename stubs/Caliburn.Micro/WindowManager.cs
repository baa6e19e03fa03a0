// Stand-in for Caliburn.Micro 3.x's window manager (IWindowManager, WindowManager): written from
// the app's ShowDialog/ShowWindow calls.
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;

namespace Caliburn.Micro
{
    public interface IWindowManager
    {
        bool? ShowDialog(object rootModel, object context = null, IDictionary<string, object> settings = null);

        void ShowWindow(object rootModel, object context = null, IDictionary<string, object> settings = null);
    }

    /// <summary>
    /// Shows a view model in a window: its view (wrapped in a window unless it is one), bound to
    /// it, with the settings applied as window properties by name. The screen is activated when
    /// shown, asked through CanClose before its window closes, and closed with the window.
    /// </summary>
    public class WindowManager : IWindowManager
    {
        private static readonly ConditionalWeakTable<Window, object> Dialogs = new ConditionalWeakTable<Window, object>();

        public virtual bool? ShowDialog(object rootModel, object context = null, IDictionary<string, object> settings = null)
        {
            var window = CreateWindow(rootModel, true, context, settings);
            Dialogs.Add(window, rootModel);
            return window.ShowDialog();
        }

        public virtual void ShowWindow(object rootModel, object context = null, IDictionary<string, object> settings = null)
        {
            CreateWindow(rootModel, false, context, settings).Show();
        }

        protected virtual Window CreateWindow(object rootModel, bool isDialog, object context, IDictionary<string, object> settings)
        {
            var view = ViewLocator.LocateForModel(rootModel, null, context);
            var window = view as Window;
            if (window == null)
            {
                window = new Window
                {
                    Content = view,
                    SizeToContent = SizeToContent.WidthAndHeight,
                    WindowStartupLocation = WindowStartupLocation.CenterScreen,
                    DataContext = rootModel,
                };
            }

            ViewModelBinder.Bind(rootModel, view, context);

            // A dialog belongs to the window the user is looking at.
            var owner = Application.Current?.Windows.OfType<Window>().FirstOrDefault(x => x.IsActive) ?? Application.Current?.MainWindow;
            if (isDialog && owner != null && owner != window && owner.IsVisible && owner.WindowState != WindowState.Minimized)
            {
                window.Owner = owner;
                window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            }

            foreach (var setting in settings ?? new Dictionary<string, object>())
            {
                var property = window.GetType().GetProperty(setting.Key);
                if (property != null && property.CanWrite)
                {
                    var value = setting.Value == null || property.PropertyType.IsInstanceOfType(setting.Value)
                        ? setting.Value
                        : System.Convert.ChangeType(setting.Value, property.PropertyType, CultureInfo.InvariantCulture);
                    property.SetValue(window, value);
                }
            }

            if (rootModel is Screen screen)
            {
                screen.Activate();
                Guard(window, screen);
            }

            return window;
        }

        // Closing asks the screen first: an answer given at once decides; a later yes closes the
        // window then; no answer keeps it open.
        private static void Guard(Window window, Screen screen)
        {
            var approved = false;
            window.Closing += (s, e) =>
            {
                if (e.Cancel || approved)
                {
                    return;
                }

                var answered = false;
                var waiting = false;
                screen.CanClose(canClose => Execute.OnUIThread(() =>
                {
                    answered = true;
                    if (!waiting)
                    {
                        e.Cancel = !canClose;
                    }
                    else if (canClose)
                    {
                        approved = true;
                        window.Close();
                    }
                }));
                waiting = true;
                if (!answered)
                {
                    e.Cancel = true;
                }
            };
            window.Closed += (s, e) => screen.Deactivate(true);
        }

        /// <summary>Closes a screen's window, with the dialog result when it is a dialog.</summary>
        internal static void Close(Window window, bool? dialogResult)
        {
            if (dialogResult != null && Dialogs.TryGetValue(window, out _))
            {
                window.DialogResult = dialogResult;
            }
            else
            {
                window.Close();
            }
        }
    }
}
