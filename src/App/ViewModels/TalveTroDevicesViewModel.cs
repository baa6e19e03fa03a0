using Caliburn.Micro;
using TalveTro.Service.Contracts;

namespace TalveTro.App.ViewModels
{
    /// <summary>
    /// The devices menu entry as this brand shows it (TalveTroDevicesView); the behaviour is
    /// DevicesViewModel's.
    /// </summary>
    public class TalveTroDevicesViewModel : DevicesViewModel
    {
        public TalveTroDevicesViewModel(IEventAggregator events, IDialerToServerService dialerToServerService, ICachingService cachingService)
            : base(events, dialerToServerService, cachingService)
        {
        }
    }
}
