using System.Windows.Controls;

namespace TalveTro.App.Views
{
    /// <summary>
    /// Interaction logic for QuickConnectView.xaml
    /// </summary>
    public partial class QuickConnectView : UserControl
    {
        /// <summary>
        /// InitializeComponent loads the XAML, so the XAML-named controls exist once this
        /// constructor returns.
        /// </summary>
        public QuickConnectView()
        {
            InitializeComponent();
        }
    }
}
