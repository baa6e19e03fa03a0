using Caliburn.Micro;
using TalveTro.Service.Contracts;

namespace TalveTro.App.ViewModels
{
    /// <summary>
    /// The dashboard's connect screen as this brand shows it (TalveTroQuickConnectView); the
    /// behaviour is QuickConnectViewModel's. Registered as the single QuickConnectViewModel.
    /// </summary>
    public class TalveTroQuickConnectViewModel : QuickConnectViewModel
    {
        public TalveTroQuickConnectViewModel(IDialerToServerService dialerToServerService, IAtomService atomService,
            IEventAggregator events, CountriesConnectViewModel countriesConnectViewModel,
            ConnectionStatusViewModel connectionStatusViewModel, UpdateViewModel updateViewModel,
            IDashboardNotificationsService dashboardNotifications)
            : base(dialerToServerService, atomService, events, countriesConnectViewModel, connectionStatusViewModel, updateViewModel, dashboardNotifications)
        {
        }
    }
}
