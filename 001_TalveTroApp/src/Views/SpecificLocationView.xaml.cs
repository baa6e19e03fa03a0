using TalveTro.App.Events;
using TalveTro.Service;
using Caliburn.Micro;
using System.Windows;
using System.Windows.Controls;
using TalveTro.App.Animiation;
using System.Windows.Media.Effects;
using TalveTro.Infrastructure.Interfaces;
using TalveTro.Infrastructure;
using System.Collections.Concurrent;
using TalveTro.Service.Helper;
using TalveTro.Entity.Models;
using TalveTro.App.Helper;
using TalveTro.Service.Services;
using TalveTro.Common.Logging;

namespace TalveTro.App.Views
{
    public partial class SpecificLocationView : UserControl
    {
        /// <summary>
        /// Code-behind only loads the XAML; the location list's behaviour comes from bindings, with
        /// nothing set up here.
        /// </summary>
        public SpecificLocationView()
        {
            InitializeComponent();
        }
    }
}
