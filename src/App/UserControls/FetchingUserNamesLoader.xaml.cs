/*
 * Code-behind for a loader control; the constructor only builds its XAML-defined content through
 * InitializeComponent.
 */
using System.Windows.Controls;

namespace TalveTro.App.UserControls
{
    /// <summary>
    /// Interaction logic for FetchingUserNamesLoader.xaml
    /// </summary>
    public partial class FetchingUserNamesLoader : UserControl
    {
        public FetchingUserNamesLoader()
        {
            InitializeComponent();
        }
    }
}
