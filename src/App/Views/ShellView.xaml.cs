/*
 * Main application window, based on MahApps MetroWindow; its constructor only loads the window
 * defined in XAML.
 */
using System.Windows;
using MahApps.Metro.Controls;
using TalveTro.Common.Logging;

namespace TalveTro.App.Views
{
    /// <summary>
    /// Interaction logic for ShellView.xaml
    /// </summary>
    public partial class ShellView : MetroWindow
    {
        public ShellView()
        {
            InitializeComponent();
        }
    }
}
