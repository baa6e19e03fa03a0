/*
 * Code-behind for the general settings view; it only loads its XAML.
 */
using System.Windows.Controls;
using TalveTro.Common.Logging;

namespace TalveTro.App.Views
{
    public partial class TalveTroGeneralSettings : UserControl
    {
        public TalveTroGeneralSettings()
        {
            InitializeComponent();
        }
    }
}
