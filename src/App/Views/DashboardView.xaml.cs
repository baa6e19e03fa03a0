/*
 * Code-behind for a view built around a MahApps HamburgerMenu named Menu. Buttons and mouse hover
 * open or close its pane, and an item click closes it. Once the menu loads, a shadow element is
 * positioned at the edge of the open pane.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MahApps.Metro.Controls;
using TalveTro.Common.Logging;

namespace TalveTro.App.Views
{
    public partial class DashboardView : UserControl
    {
        public DashboardView()
        {
            InitializeComponent();
        }

        // Apply the side menu shadow once the menu is loaded.
        private void Menu_Loaded(object sender, RoutedEventArgs e)
        {
            ApplySideMenuShadow();
        }

        // Offset the shadow so that it ends at the right edge of the open pane.
        private void ApplySideMenuShadow()
        {
            // Either element can be missing before the template is applied, so the method does
            // nothing then.
            if (Menu == null || SideMenuShadow == null)
            {
                return;
            }

            // The width of the shadow overlay; falls back to 18 when unset.
            double shadowWidth = SideMenuShadow.Width;
            if (double.IsNaN(shadowWidth) || shadowWidth <= 0)
            {
                shadowWidth = 18.0;
            }

            // For example, an OpenPaneLength of 240 with an unset width (NaN, so 18 is used) gives
            // a left margin of 222.
            SideMenuShadow.Margin = new Thickness(Menu.OpenPaneLength - shadowWidth, 0, 0, 0);
        }

        private void HamburgerCloseButtonClick(object sender, RoutedEventArgs e)
        {
            Menu.IsPaneOpen = false;
        }
        
        private void HamburgerOpenButtonClick(object sender, RoutedEventArgs e)
        {
            Menu.IsPaneOpen = true;
        }

        private void BackButton_Click(object sender, RoutedEventArgs e)
        {
            
        }

        private void Menu_ItemClick(object sender, ItemClickEventArgs args)
        {
            // Closes the pane after a choice, so the selected content is not covered.
            Menu.IsPaneOpen = false;
            
        }

        private void Menu_MouseEnter(object sender, MouseEventArgs e)
        {
            // Opens the pane only when the pointer is within 47 units of this view's left edge and
            // the selected index is not 3; in every other case it closes the pane.
            if (e.GetPosition(this).X <= 47 && Menu.SelectedIndex != 3)
            { Menu.IsPaneOpen = true; }
            else
            {
                Menu.IsPaneOpen = false;
            }
        }

        private void Menu_MouseLeave(object sender, MouseEventArgs e)
        {
            Menu.IsPaneOpen = false;
        }
    }
}
