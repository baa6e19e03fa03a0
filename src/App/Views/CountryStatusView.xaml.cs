/*
 * Code-behind for a user control that only loads its XAML.
 */
using System.Windows.Controls;
namespace TalveTro.App.Views
{
    public partial class CountryStatusView : UserControl
    {
        public CountryStatusView()
        {
            InitializeComponent();
        }
    }
}
