/*
 * Code-behind for the in-app message box; InitializeComponent loads its XAML layout.
 */
using System.Windows.Controls;

namespace TalveTro.App.Views
{
    public partial class MessageBoxView : UserControl
    {
        public MessageBoxView()
        {
            InitializeComponent();
        }
    }
}
