/*
 * Serves as the base for flyout panels. Header, Position and Theme notify the view only when the
 * value actually changes, and Theme starts as Dark. The three async redirect actions call
 * EventAggregator directly, so that property must be assigned before they are used.
 * RedirectToLocationsScreen uses a null-conditional call and does nothing when the property is
 * null.
 */
using Caliburn.Micro;
using MahApps.Metro.Controls;
using TalveTro.App.Models;
using TalveTro.Service.Contracts;

namespace TalveTro.App.ViewModels
{
	public abstract class FlyoutBaseViewModel:ConnectionStatus
	{
		public IEventAggregator EventAggregator { get; set; }
		public FlyoutBaseViewModel()
		{

		}

		private string header;
		private bool isOpen;

		public string Header
		{
			get { return header; }
			set
			{
				if (value == header)
				{
					return;
				}

				header = value;
				NotifyOfPropertyChange(() => Header);
			}
		}
		private Position position;
		public Position Position
		{
			get { return position; }
			set
			{
				if (value == position)
				{
					return;
				}

				position = value;
				NotifyOfPropertyChange(() => Position);
			}
		}

		private FlyoutTheme theme = FlyoutTheme.Dark;
		public FlyoutTheme Theme
		{
			get { return theme; }
			set
			{
				if (value == theme)
				{
					return;
				}

				theme = value;
				NotifyOfPropertyChange(() => Theme);
			}
		}
		/// <summary>
		/// Each redirect publishes an OnLoginAttemptMessage with a single flag set. Receivers
		/// decide where to go from that flag.
		/// </summary>
		public async void RedirectToProtocol()
		{
			await EventAggregator.PublishOnUIThreadAsync(new OnLoginAttemptMessage() { ShowProtocol = true });
		}
		public async void RedirectToSplit()
		{
			await EventAggregator.PublishOnUIThreadAsync(new OnLoginAttemptMessage() { ShowSplitTunneling = true });
		}
		public async void RedirectToSettings()
		{
			await EventAggregator.PublishOnUIThreadAsync(new OnLoginAttemptMessage() { ShowSettings = true });
		}
		public void RedirectToLocationsScreen()
		{
			EventAggregator?.PublishOnUIThread(new NavigateToRequest() { ViewModelType = typeof(CountriesConnectViewModel) });
		}
	}
}
