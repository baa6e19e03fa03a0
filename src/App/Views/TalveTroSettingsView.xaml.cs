/*
 * Code-behind for the settings view. Its only work is loading the XAML markup in the constructor.
 */
using System.Runtime;
using System.Windows;
using System.Windows.Controls;
using TalveTro.Common.Logging;
using TalveTro.Common.Security;

namespace TalveTro.App.Views
{
    /// <summary>
    /// Interaction logic for TalveTroSettingsView.xaml
    /// </summary>
    public partial class TalveTroSettingsView : UserControl
    {
        public TalveTroSettingsView()
        {
            InitializeComponent();
        }
    }
}
