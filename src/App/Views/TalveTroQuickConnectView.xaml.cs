/*
 * Code-behind for the quick-connect view; the constructor only loads its XAML.
 */
using System.Windows;
using System.Windows.Controls;
using TalveTro.App.Helper;
using TalveTro.Common.Logging;

namespace TalveTro.App.Views
{
    public partial class TalveTroQuickConnectView : UserControl
    {
        public TalveTroQuickConnectView()
        {
            InitializeComponent();
        }
    }
}
