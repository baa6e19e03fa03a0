/*
 * Code-behind for the help view. The constructor only loads the XAML, and no further code-behind
 * logic is defined in this class.
 */
using System.Runtime;
using System.Windows;
using System.Windows.Controls;
using TalveTro.Common.Configuration;
using TalveTro.Common.Logging;
using TalveTro.Common.Security;

namespace TalveTro.App.Views
{
    /// <summary>
    /// Interaction logic for TalveTroHelpView.xaml
    /// </summary>
    public partial class TalveTroHelpView : UserControl
    {
        public TalveTroHelpView()
        {
            InitializeComponent();
        }
       
    }
}
