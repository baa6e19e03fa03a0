/*
 * Code-behind for the splash screen; InitializeComponent loads its XAML layout.
 */
using System.Windows.Controls;

namespace TalveTro.App.Views
{
    public partial class SplashView : UserControl
    {
        public SplashView()
        {
            InitializeComponent();
        }
    }
}
