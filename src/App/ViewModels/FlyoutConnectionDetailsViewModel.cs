/*
 * Provides the connection-details flyout, which sits at the bottom with the light theme and
 * subscribes to the event aggregator when it is constructed. Its one action, OnIPTypeClicked, does
 * nothing when IsDedicated is true. When IsDedicatedSubscribed is true it shows an informational
 * message box. In every other case it opens the dedicated add-on screen as a fixed-size dialog.
 * The constructor stores the aggregator only in its private field and leaves the inherited
 * EventAggregator property unassigned.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using Caliburn.Micro;
using MahApps.Metro.Controls;
using Newtonsoft.Json;
using TalveTro.App.Models;
using TalveTro.App.Properties;
using TalveTro.App.UserControls;
using TalveTro.Common;
using TalveTro.Entity.Enums;
using TalveTro.Entity.Models;
using TalveTro.Entity.Models.DTO;
using TalveTro.Infrastructure.Services;
using TalveTro.Service;
using TalveTro.Service.Contracts;

namespace TalveTro.App.ViewModels
{
	public class FlyoutConnectionDetailsViewModel : FlyoutBaseViewModel
	{
		private IEventAggregator _eventAggregator;
		#region Constructor
		public FlyoutConnectionDetailsViewModel(IEventAggregator eventAggregator, IWindowManager windowManager, GetDedicatedAddOnViewModel dedicatedAddOnViewModel)
		{
			_eventAggregator = eventAggregator;
			_eventAggregator.Subscribe(this);
			Header = "";
			Position = Position.Bottom;
			Theme = FlyoutTheme.Light;
			WindowManager = windowManager;
			DedicatedAddOnViewModel = dedicatedAddOnViewModel;
			SetDefaultValueOfDownloadAndUploadSpeed();
		}
		#endregion

		#region Propertiess
		public IWindowManager WindowManager { get; }
		GetDedicatedAddOnViewModel DedicatedAddOnViewModel { get; set; }
		#endregion

		#region Methods

		protected override void OnViewLoaded(object view)
		{
			base.OnViewLoaded(view);

		}
		protected override void OnActivate()
		{
			base.OnActivate();
		}
		
		string downloadSpeed = string.Empty;
		string uploadSpeed = string.Empty;
		public void OnIPTypeClicked()
		{
			// IsDedicated is tested first, so a user who is already on a dedicated connection gets
			// neither the message nor the dialog.
			if (IsDedicated) return;
			if (IsDedicatedSubscribed)
			{

				MessageBoxExtended.Show(Resources.ConnectToDedicatedIPText, Resources.DedicatedIPHeading,
				System.Windows.MessageBoxButton.OK, "",false, Resources.OK, "",true);
				return;
			}

			// Minimum and maximum sizes are equal, which fixes the dialog at 550 by 565 with no
			// window chrome and no taskbar entry. Every click reuses the single
			// DedicatedAddOnViewModel instance received in the constructor.
			var settings = new Dictionary<string, object>();
			settings.Add("WindowStyle", WindowStyle.None);
			settings.Add("Title", App.AppName);
			settings.Add("MaxWidth", 550);
			settings.Add("MaxHeight", 565);
			settings.Add("MinWidth", 550);
			settings.Add("MinHeight", 565);
			settings.Add("ShowInTaskbar", false);
			WindowManager.ShowDialog(DedicatedAddOnViewModel, null, settings);
		}
		#endregion
	}
}
