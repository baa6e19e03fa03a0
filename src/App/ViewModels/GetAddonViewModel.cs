/*
 * Provides an add-on dialog that closes itself as soon as it loads if the web view is flagged as
 * corrupted. Otherwise it starts SDK initialization in the background on the
 * AuthenticationViewModel taken from IoC. Any failure during that resolution or start is logged
 * and ignored. EnableCloseButton defaults to true.
 */
using System;
using Caliburn.Micro;
using TalveTro.App.Models;
using TalveTro.Common.Logging;
using TalveTro.Service;
using TalveTro.Service.Contracts;

namespace TalveTro.App.ViewModels
{
	public class GetAddonViewModel : Screen
	{
		public bool EnableCloseButton
		{
			get
			{
				return _enableCloseButton;
			}

			set
			{
				_enableCloseButton = value;
				NotifyOfPropertyChange(() => EnableCloseButton);
			}
		}

		private bool _enableCloseButton = true;

		public GetAddonViewModel()
		{
		}

		protected override void OnViewLoaded(object view)
		{
			if (Common.IsWebViewCorrupted)
			{
				TryClose();
				return;
			}

			try
			{
				var auth = IoC.Get<AuthenticationViewModel>();
				auth.StartSdkInitializationInBackground();
			}
			catch (Exception ex) { DiagnosticLog.Warning(ex, "Non-fatal exception suppressed"); }
		}

		public void Cancel()
		{
			TryClose();
		}
	}
}
