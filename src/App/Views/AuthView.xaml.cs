/*
 * Code-behind for a user control; the constructor only loads its XAML.
 */
using System.Windows.Controls;
using System.Windows;
namespace TalveTro.App.Views
{
    public partial class AuthView : UserControl
    {
        public AuthView()
        {
            InitializeComponent();
        }


    }
}
