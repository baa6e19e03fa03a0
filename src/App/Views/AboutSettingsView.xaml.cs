/*
 * Code-behind for the about settings screen; InitializeComponent loads its XAML layout.
 */
using System.Windows.Controls;

namespace TalveTro.App.Views
{
    public partial class AboutSettingsView : UserControl
    {
        public AboutSettingsView()
        {
            InitializeComponent();
        }
    }
}
