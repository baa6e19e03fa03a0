using Caliburn.Micro;
using TalveTro.Service.Contracts;

namespace TalveTro.App.ViewModels
{
    /// <summary>
    /// The help menu entry as this brand shows it (TalveTroHelpView: FAQ and support ticket); the
    /// behaviour is SupportViewModel's.
    /// </summary>
    public class TalveTroHelpViewModel : SupportViewModel
    {
        public TalveTroHelpViewModel(IEventAggregator events, IDialerToServerService dialerToServerService)
            : base(events, dialerToServerService)
        {
        }
    }
}
