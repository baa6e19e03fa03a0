/*
 * Settings-menu entry for the about page. It hands every injected service straight to
 * SettingsViewModel and only sets the name, image, text and automation id the entry shows.
 */
using Caliburn.Micro;
using System.Windows;
using System.Windows.Media;
using TalveTro.App.Interface;
using TalveTro.App.Properties;
using TalveTro.Service.Contracts;

namespace TalveTro.App.ViewModels
{
    public class AboutSettingsViewModel : SettingsViewModel
    {
        public AboutSettingsViewModel(
            IEventAggregator events,
            IAtomService atomService,
            UpdateViewModel updateViewModel,
            ICommonProperties commonProperties,
            CountriesConnectViewModel countriesConnectViewModel,
            QuickConnectViewModel QuickConnectViewModel)
            : base(QuickConnectViewModel,countriesConnectViewModel, events, atomService, updateViewModel, commonProperties)
        {
            DisplayName = "ic_menu_about";
            // The image is looked up in application resources by the same key as DisplayName. The
            // as-cast leaves DisplayImage null if that key is missing or holds something other
            // than a DrawingImage.
            DisplayImage = Application.Current.Resources[DisplayName] as DrawingImage;
            DisplayItemName = Resources.AboutUsMenuText;
            AutomationId = "ic_about_menu";
        }
        
    }
}
