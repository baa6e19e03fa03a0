/*
 * Code-behind for the profile screen; InitializeComponent loads its XAML layout.
 */
using System.Windows.Controls;

namespace TalveTro.App.Views
{
    public partial class ProfileView : UserControl
    {
        public ProfileView()
        {
            InitializeComponent();
        }
    }
}
