/*
 * Code-behind for the support-ticket view. Beyond loading the XAML, it lets callers empty the
 * comment box.
 */
using System.Windows.Controls;
using TalveTro.Common.Logging;

namespace TalveTro.App.Views
{
    public partial class TalveTroSupportTicket : UserControl
    {
        public TalveTroSupportTicket()
        {
            InitializeComponent();
        }
        public void ClearCommentText()
        {
            SupportCommentBox.Text = string.Empty;
        }
    }
}
