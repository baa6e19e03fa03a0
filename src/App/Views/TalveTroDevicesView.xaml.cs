/*
 * Code-behind for this brand's devices screen; InitializeComponent loads its XAML.
 */
using System.Windows.Controls;

namespace TalveTro.App.Views
{
    public partial class TalveTroDevicesView : UserControl
    {
        public TalveTroDevicesView()
        {
            InitializeComponent();
        }
    }
}
