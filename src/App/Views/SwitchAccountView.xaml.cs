/*
 * Code-behind for the switch-account screen; InitializeComponent loads its XAML layout.
 */
using System.Windows.Controls;

namespace TalveTro.App.Views
{
    public partial class SwitchAccountView : UserControl
    {
        public SwitchAccountView()
        {
            InitializeComponent();
        }
    }
}
