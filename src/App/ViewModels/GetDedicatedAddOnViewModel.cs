/*
 * Provides the dialog that describes the dedicated IP add-on. Each activation reads an HTML file
 * from the cache, with the file name localized for AppLanguageLocale, and exposes it through
 * HtmlContent for the view. Cancel simply closes the dialog. GetDedicatedAddOn opens the account
 * page in the browser and then closes.
 */
using Caliburn.Micro;
using Newtonsoft.Json;
using TalveTro.App.Models;
using TalveTro.App.Properties;
using TalveTro.App.UserControls;
using TalveTro.Common;
using TalveTro.Entity.Enums;
using TalveTro.Entity.Models;
using TalveTro.Entity.Models.DTO;
using TalveTro.Infrastructure.Services;
using TalveTro.Service.Contracts;
using static TalveTro.Service.Helper.Common;

namespace TalveTro.App.ViewModels
{
	public class GetDedicatedAddOnViewModel : Screen
	{
		private string _HtmlContent;
		private IEventAggregator _events;
		public string HtmlContent
		{
			get { return _HtmlContent; }
			set
			{
				_HtmlContent = value;
				NotifyOfPropertyChange(() => HtmlContent);
			}
		}
		public ICachingService CachingService { get; }
		public GetDedicatedAddOnViewModel(ICachingService cachingService,IEventAggregator events)
		{
			CachingService = cachingService;
			_events = events;
		}
		
		protected override void OnActivate()
		{
			base.OnActivate();
			// The content is read again on every activation, so a locale change takes effect the
			// next time the dialog opens.
			string filepath = Common.CachedFiles.GetLocalizedFilename(Common.CachedFiles.DedicatedIPAddonDetails, AppLanguageLocale);
			HtmlContent = CachingService.GetContent(filepath);
		}
		public void Cancel()
		{
			TryClose();
		}

		/// <summary>The add-on is bought on the account's payment page, as ProfileViewModel.RouteToPaymentInfo opens it.</summary>
		public void GetDedicatedAddOn()
		{
			// The dialog closes right after handing off to the browser, so it does not stay open
			// behind the payment page.
			Helper.BrowserHelper.OpenBrowser("", "https://account.example/#account");
			TryClose();
		}


	}
}
