using System.Windows.Controls;

namespace TalveTro.App.Views
{
    /// <summary>
    /// Interaction logic for GetAddonView.xaml
    /// </summary>
    public partial class GetAddonView : UserControl
    {
        public GetAddonView()
        {
            // Builds the view; it holds no named controls, so nothing is bound by name.
            InitializeComponent();
        }
    }
}
