/*
 * Code-behind for a user control whose constructor only loads the layout defined in XAML.
 */
using Caliburn.Micro;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Effects;
using TalveTro.Common.Logging;

namespace TalveTro.App.Views
{
    public partial class SplitAppsListView : UserControl
    {
        public SplitAppsListView()
        {
            InitializeComponent();
        }
    }
}
