/*
 * Shows the view model's HtmlContent in a WebView2 control and renders it again when the data
 * context or that property changes. A data context change moves the PropertyChanged subscription
 * from the old view model to the new one. Every trigger ends in LoadHtmlAsync, which waits for
 * WebView2, restricts its settings and navigates to the HTML string.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

using Microsoft.Web.WebView2.Core;

using TalveTro.App.Helper;

namespace TalveTro.App.Views
{
    public partial class GetDedicatedAddOnView : UserControl
    {
        public GetDedicatedAddOnView()
        {
            InitializeComponent();
            // Subscribing in the constructor means the first DataContext assignment already causes
            // a render.
            DataContextChanged += GetDedicatedAddOnView_DataContextChanged;
        }

        private async void GetDedicatedAddOnView_Loaded(object sender, RoutedEventArgs e)
        {
            await LoadHtmlAsync();
        }

        private async void GetDedicatedAddOnView_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (e.OldValue is INotifyPropertyChanged oldVm)
            {
                // Unsubscribing stops a replaced view model from re-rendering this view.
                oldVm.PropertyChanged -= ViewModel_PropertyChanged;
            }

            if (e.NewValue is INotifyPropertyChanged newVm)
            {
                newVm.PropertyChanged += ViewModel_PropertyChanged;
            }

            await LoadHtmlAsync();
        }

        private async void ViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(TalveTro.App.ViewModels.GetDedicatedAddOnViewModel.HtmlContent))
            {
                await LoadHtmlAsync();
            }
        }

        private async System.Threading.Tasks.Task LoadHtmlAsync()
        {
            try
            {
                var html = (DataContext as TalveTro.App.ViewModels.GetDedicatedAddOnViewModel)?.HtmlContent;
                // Null, empty or whitespace HTML becomes a blank page, so the old page does not
                // stay on screen.
                if (string.IsNullOrWhiteSpace(html))
                {
                    html = "<html><body></body></html>";
                }

                // Returns without rendering if the helper reports that WebView2 is not ready.
                if (!await WebView2NavigationHelper.EnsureReadyAsync(HtmlView)) return;

                var settings = HtmlView.CoreWebView2.Settings;
                // These settings are applied before navigating, so scripts in the HTML do not run.
                settings.IsScriptEnabled = false;
                settings.AreDefaultContextMenusEnabled = false;
                settings.AreDevToolsEnabled = false;
                settings.IsZoomControlEnabled = false;
                settings.IsStatusBarEnabled = false;

                HtmlView.NavigateToString(html);
            }
            catch (Exception ex)
            {
                // Failures are logged and swallowed so they do not escape the async void handlers
                // that call this method.
                TalveTro.Common.Logging.DiagnosticLog.Warning(ex, "Dedicated IP WebView2 failed to render HTML");
            }
        }
    }
}
