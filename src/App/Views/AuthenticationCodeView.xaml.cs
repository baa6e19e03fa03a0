/*
 * Code-behind for a user control that only loads its XAML when constructed.
 */
using System.Windows.Controls;
namespace TalveTro.App.Views
{
    public partial class AuthenticationCodeView : UserControl
    {
        public AuthenticationCodeView()
        {
            InitializeComponent();
        }
    }
}
