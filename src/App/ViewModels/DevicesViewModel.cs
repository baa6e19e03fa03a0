/*
 * Builds the list of device platforms this app can be set up on and opens a chosen platform's page
 * in the browser. On activation it marks the devices tab active, publishes an error message with
 * IsError false, and fills Devices from a fixed list of three entries if no list has been loaded
 * yet. GetListOfDevices builds the same collection from the server reply or, failing that, from a
 * cached file. Every build path ends by clearing IsShowLoadingDevices, replacing Devices and
 * setting IsSuccessfull, and that flag decides whether later activations rebuild the list.
 */
using System;
using Caliburn.Micro;
using TalveTro.App.Models;
using TalveTro.App.Properties;
using TalveTro.Common;
using TalveTro.Common.Logging;
using TalveTro.Common.Security;
using TalveTro.Entity.Enums;
using TalveTro.Entity.Models;
using TalveTro.Service.Contracts;
using Newtonsoft.Json;
using TalveTro.Entity.Models.DTO;
using System.Collections.Generic;
using static TalveTro.App.Properties.Resources;

namespace TalveTro.App.ViewModels
{
	public class DevicesViewModel : ConnectionStatus
	{
		private IEventAggregator _events;
		IDialerToServerService _dialerToServerService;
		private ICachingService _cachingService { get; }

		public DevicesViewModel(IEventAggregator events, IDialerToServerService dialerToServerService, ICachingService cachingService)
		{
			DisplayName = "ic_menu_device";
			DisplayImage = System.Windows.Application.Current.Resources[DisplayName] as System.Windows.Media.DrawingImage;
			DisplayItemName = SetupOnDevicesMenuText;
			_events = events;
			AutomationId = "ic_devices_menu";
			_cachingService = cachingService;
			_dialerToServerService = dialerToServerService;
		}

		/// <summary>
		/// The method is async void, so awaited failures cannot reach the caller; they are caught
		/// here and logged. Because of the IsSuccessfull check, the list is built on the first
		/// activation and again only after a failed build.
		/// </summary>
		protected override async void OnActivate()
		{
			try
			{
				AtomModel.ActiveTab = TabScreen.ScreenDevices;
				await _events.PublishOnUIThreadAsync(new OnErrorMessage() { IsError = false });
				if (!IsSuccessfull)
				{
					// The spinner is raised before the build starts. Both the success and the
					// catch path of GetListOfDevices_Hardcoded lower it again.
					IsShowLoadingDevices = true;
					GetListOfDevices_Hardcoded();
				}

			}
			catch (Exception ex) { DiagnosticLog.Warning(ex, "Non-fatal exception suppressed"); }
		}

		protected override void OnViewLoaded(object view)
		{
			base.OnViewLoaded(view);
		}

		bool _isShowLoadingDevices;
		public bool IsShowLoadingDevices
		{
			get { return _isShowLoadingDevices; }
			set
			{
				_isShowLoadingDevices = value;
				NotifyOfPropertyChange(() => IsShowLoadingDevices);
			}
		}

		BindableCollection<DevicesModel> _devices = new BindableCollection<DevicesModel>();
		public BindableCollection<DevicesModel> Devices
		{
			get { return _devices; }
			set
			{
				_devices = value;
				NotifyOfPropertyChange(() => Devices);
			}
		}


		/// <summary>
		/// This flag starts false and becomes true only after Devices has been replaced. An
		/// exception sets it back to false, so the next OnActivate tries again.
		/// </summary>
		bool IsSuccessfull;
		/// <summary>
		/// Callers cannot await this async void method. Any exception, whether from the service,
		/// the cache or the mapping, lands in the catch block, which resets both flags without
		/// logging.
		/// </summary>
		public async void GetListOfDevices()
		{

			try
			{
				var devicesReply = await _dialerToServerService.GetSetupOtherDevices();
				// Any response code other than 200 falls back to the cached file. If that cache
				// has no usable JSON, either deserialization or mapping throws, and the catch
				// block clears both flags.
				if (devicesReply.header.response_code == 200)
				{
					ObjectMapperSetupDevices(devicesReply.body);
				}
				else
				{
					var cachedDevicesBody = JsonConvert.DeserializeObject<SetupDevicesBody>(_cachingService.GetContent(Common.CachedFiles.FileDevices));
					ObjectMapperSetupDevices(cachedDevicesBody);
				}

			}
			catch (Exception Ex)
			{
				IsShowLoadingDevices = false;
				IsSuccessfull = false;
			}
		}

		/// <summary>
		/// For each entry, the title, the light_x1 image and the url are copied into a new
		/// DevicesModel. An empty setup_devices gives an empty list, which still counts as success.
		/// </summary>
		private void ObjectMapperSetupDevices(SetupDevicesBody setupDevicesBody)
		{
			List<DevicesModel> lst = new List<DevicesModel>();
			foreach (var element in setupDevicesBody.setup_devices)
			{
				DevicesModel model = new DevicesModel();
				model.Title = element.title;
				model.ImageUri = element.light_x1;
				model.URL = element.url;
				lst.Add(model);
			}
			IsShowLoadingDevices = false;
			// Devices is assigned a new collection instead of having items added to it. The setter
			// therefore raises a single change notification for the whole list.
			Devices = new BindableCollection<DevicesModel>(lst);
			IsSuccessfull = true;
		}

		/// <summary>
		/// Static list of three platforms, all pointing to the same download page; images come from
		/// the TalveTro.Common assembly resources.
		/// </summary>
		void GetListOfDevices_Hardcoded()
		{
			try
			{

				List<DevicesModel> lst = new List<DevicesModel>();
				DevicesModel model = new DevicesModel();
				model.Title = "IOS";
				model.ImageUri = "/TalveTro.Common;component/assets/Devices/Device_iOS.png";
				model.URL = "https://downloads.example/#downloads";
				lst.Add(model);

				model = new DevicesModel();
				model.Title = "Android";
				model.ImageUri = "/TalveTro.Common;component/assets/Devices/Device_Android.png";
				model.URL = "https://downloads.example/#downloads";
				lst.Add(model);


				model = new DevicesModel();
				model.Title = "Mac";
				model.ImageUri = "/TalveTro.Common;component/assets/Devices/Device_Mac.png";
				model.URL = "https://downloads.example/#downloads";
				lst.Add(model);


				IsShowLoadingDevices = false;
				Devices = new BindableCollection<DevicesModel>(lst);
				IsSuccessfull = true;

			}
			catch (Exception Ex)
			{
				IsShowLoadingDevices = false;
				IsSuccessfull = false;
			}

		}

		/// <summary>
		/// The view passes in the clicked item. A null device would throw here, before the try
		/// block in RedirectToBrowser.
		/// </summary>
		public void RedirectSetupDevices(DevicesModel device)
		{
			RedirectToBrowser(device.URL);
		}
		private void RedirectToBrowser(string url)
		{
			try
			{
				// If the browser fails to open, the failure is only logged as a warning. The user
				// sees no error.
				SecureProcess.OpenUrl(url);
			}
			catch (Exception ex) { DiagnosticLog.Warning(ex, "Non-fatal exception suppressed"); }
		}



	}
}
