/*
 * Code-behind for the member links screen; InitializeComponent loads its XAML layout.
 */
using System.Windows.Controls;

namespace TalveTro.App.Views
{
    public partial class MemberLinksView : UserControl
    {
        public MemberLinksView()
        {
            InitializeComponent();
        }
    }
}
