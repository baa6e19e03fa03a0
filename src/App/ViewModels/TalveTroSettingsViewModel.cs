/*
 * Settings view model that forwards all its dependencies to SettingsViewModel and adds language
 * selection and a read-more link.
 */
using Caliburn.Micro;
using TalveTro.App.Interface;
using TalveTro.App.Models;
using System.Windows.Controls;
using TalveTro.Entity.Models;
using TalveTro.Service.Contracts;
using System;
using TalveTro.Entity.Enums;
using TalveTro.Common.Security;

namespace TalveTro.App.ViewModels;

public class TalveTroSettingsViewModel : SettingsViewModel
{
    /// <summary>
    /// The base constructor receives the quick-connect and countries view models first, in a
    /// different order from this signature.
    /// </summary>
    public TalveTroSettingsViewModel(IEventAggregator events, IAtomService atomService, UpdateViewModel updateViewModel, ICommonProperties commonProperties, CountriesConnectViewModel countriesConnectViewModel, QuickConnectViewModel QuickConnectViewModel) : base(QuickConnectViewModel, countriesConnectViewModel, events, atomService, updateViewModel, commonProperties)
    {

    }

    public void LanguageItemClicked(LanguageModel language)
    {
        // If the clicked item is in Languages exactly one entry ends selected; if it is not, every
        // entry ends unselected.
        Languages.ForEach(x => { x.IsSelected = language == x; });
    }

  
    public void GotoReadMore()
    {
        // Opens a fixed web page through SecureProcess.OpenUrl.
        SecureProcess.OpenUrl("https://www.provider.example/");
    }
}
