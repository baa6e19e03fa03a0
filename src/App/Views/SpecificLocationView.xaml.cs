/*
 * Code-behind for a user control that only loads its XAML-defined layout in the constructor and
 * adds no logic of its own.
 */
using Caliburn.Micro;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Effects;
using System.Collections.Concurrent;
using TalveTro.App.Helper;
using TalveTro.Common.Logging;

namespace TalveTro.App.Views
{
    public partial class SpecificLocationView : UserControl
    {
        public SpecificLocationView()
        {
            InitializeComponent();
        }
    }
}
