/*
 * Code-behind for the split-tunnelling settings view; it only loads its XAML.
 */
using TalveTro.Common.Logging;
using System.Windows.Controls;

namespace TalveTro.App.Views
{
    public partial class TalveTroSplitTunnelingSettings : UserControl
    {
        public TalveTroSplitTunnelingSettings()
        {
           
            InitializeComponent();

        }

    }
}
