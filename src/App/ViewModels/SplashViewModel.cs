/*
 * Defines the splash screen, which only keeps the event aggregator it is given and adds nothing
 * beyond the Screen base.
 */
using Caliburn.Micro;

namespace TalveTro.App.ViewModels
{
	public class SplashViewModel : Screen
	{
		private readonly IEventAggregator _events;

		public SplashViewModel(IEventAggregator eventAggregator)
		{
			_events = eventAggregator;
		}
	}
}
