/*
 * Code-behind for the connection details flyout; InitializeComponent loads the XAML layout behind
 * it.
 */
using System.Windows.Controls;

namespace TalveTro.App.Views
{
    public partial class FlyoutConnectionDetailsView : UserControl
    {
        public FlyoutConnectionDetailsView()
        {
            InitializeComponent();
        }
    }
}
