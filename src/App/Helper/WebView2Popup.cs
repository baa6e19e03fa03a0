/*
 * Opens a modal, borderless dialog for the view model resolved from the Caliburn.Micro container.
 * Before that, it hands the URL to Common.SetAddonURL and sets whether the close button is
 * enabled. Any exception is logged and suppressed.
 */
using Caliburn.Micro;
using TalveTro.App.ViewModels;
using TalveTro.Common;
using TalveTro.Common.Logging;
using System;
using System.Dynamic;
using System.Windows;

namespace TalveTro.App.Helper
{
    internal class WebView2Popup
    {
        internal static void Show(string urlToOpen, bool isEnableCloseButton)
        {
            try
            {
                Common.SetAddonURL(urlToOpen);
                var viewModel = IoC.Get<GetAddonViewModel>();
                viewModel.EnableCloseButton = isEnableCloseButton;

                // Caliburn.Micro's WindowManager copies these properties onto the window. Equal
                // minimum and maximum sizes fix the dialog at 800 by 580, and ShowDialog blocks
                // until it closes.
                dynamic settings = new ExpandoObject();
                settings.ShowInTaskbar = false;
                settings.WindowStyle = WindowStyle.None;
                settings.Title = App.AppName;
                settings.MaxWidth = 800;
                settings.MaxHeight = 580;
                settings.MinWidth = 800;
                settings.MinHeight = 580;
                new WindowManager().ShowDialog(viewModel, settings: settings);
            }
            catch (Exception ex)
            {
                DiagnosticLog.Warning(ex, "Non-fatal exception suppressed");
            }
        }
    }
}
