using System.Windows.Controls;

namespace TalveTro.App.Views
{
    /// <summary>
    /// Interaction logic for QuickConnectView.xaml
    /// </summary>
    public partial class QuickConnectView : UserControl
    {
        /// <summary>
        /// No InitializeComponent call here, so the XAML-named controls are never created by this
        /// constructor.
        /// </summary>
        public QuickConnectView()
        {
        }
    }
}
