/*
 * Replaces a ScrollViewer's built-in mouse-wheel scrolling with its own offset arithmetic.
 * Scrolling down is clamped to the bottom of the content.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using MahApps.Metro.Controls;
using TalveTro.Common.Logging;

namespace TalveTro.App.Views
{
    /// <summary>
    /// Interaction logic for SettingsView.xaml
    /// </summary>
    public partial class SettingsView : UserControl
    {
        public SettingsView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Event while mouse scrolling.
        /// </summary>
        /// <param name="sender">The object where the event handler is attached.</param>
        /// <param name="e">The event data.</param>
        private void TS_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // The handler must be attached to a ScrollViewer; any other sender makes this cast
            // throw.
            var scrollPresenter = (ScrollViewer)sender;
            if (e.Delta < 0)
            {
                // When scrolling down, Delta is negative, so subtracting it moves down. For
                // example, offset 100 and Delta -120 target 220, unless that passes the extent
                // minus the viewport, in which case it scrolls to the bottom.
                if (scrollPresenter.VerticalOffset - e.Delta <= scrollPresenter.ExtentHeight - scrollPresenter.ViewportHeight)
                {
                    scrollPresenter.ScrollToVerticalOffset(scrollPresenter.VerticalOffset - e.Delta);
                }
                else
                {
                    scrollPresenter.ScrollToBottom();
                }
            }
            else
            {
                if (scrollPresenter.VerticalOffset + e.Delta > 0)
                {
                    // A positive Delta moves up by Delta. For example, offset 300 and Delta 120
                    // give 180.
                    scrollPresenter.ScrollToVerticalOffset(scrollPresenter.VerticalOffset - e.Delta);
                }
                else
                {
                    scrollPresenter.ScrollToTop();
                }
            }

            // Marking the event handled stops the default wheel scrolling, so only the offset set
            // above is applied.
            e.Handled = true;
        }
        private void ComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {

        }
    }
}
