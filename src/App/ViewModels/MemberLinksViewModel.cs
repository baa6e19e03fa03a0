/*
 * View model for a member-links tab that marks itself as the active tab, clears any shown error,
 * and lets the user start a manual update check. On activation it writes the shared
 * AtomModel.ActiveTab and publishes an OnErrorMessage with IsError false on the UI thread through
 * the injected event aggregator. CheckForUpdates hands the work to the injected UpdateViewModel
 * and then inspects AtomModel.UpdateType.
 */
using Caliburn.Micro;
using TalveTro.App.Models;
using TalveTro.App.Properties;
using TalveTro.App.UserControls;
using TalveTro.Common.Logging;
using TalveTro.Entity.Enums;
using TalveTro.Entity.Models;
using TalveTro.Service.Contracts;
using System;
using System.Net.Http;
using System.Web;
using System.Windows;

namespace TalveTro.App.ViewModels
{
    public class MemberLinksViewModel : ConnectionStatus 
    {
        Caliburn.Micro.IEventAggregator _events;
        UpdateViewModel _updateViewModel;
        

        public MemberLinksViewModel(IAtomService atomService, Caliburn.Micro.IEventAggregator events, UpdateViewModel updateViewModel)
        {
            // DisplayName is set to an image resource path rather than a caption.
            DisplayName = "/TalveTro.Common;component/assets/hamburger/ic_menu_user.png";
            _events = events;
            _updateViewModel = updateViewModel;
        }

        /// <summary>
        /// The try/catch keeps failures inside, since an exception escaping an async void method
        /// cannot be caught by any caller; they are logged as warnings instead.
        /// </summary>
        protected override async void OnActivate()
        {
            try
            {
                AtomModel.ActiveTab = TabScreen.MemberLinks;
                await _events.PublishOnUIThreadAsync(new OnErrorMessage { IsError = false });
            }
            catch (Exception ex)
            {
                TalveTro.Common.Logging.DiagnosticLog.Warning(ex, "Non-fatal exception suppressed");
            }
        }

        private bool _isLoading;
        public bool IsLoading
        {
            get => _isLoading;
            // The setter raises a change notification on every assignment, even when the value is
            // unchanged.
            set
            {
                _isLoading = value;
                NotifyOfPropertyChange(() => IsLoading);
            }
        }

        public async void CheckForUpdates()
        {
            // While connected no check runs; a warning box is shown instead.
            if (AtomModel.IsConnected)
            {
                MessageBoxExtended.Show(Resources.CheckForUpdateDisconnectVPN, Resources.Warning, MessageBoxButton.OK, Resources.TalveTroAlert, false, Resources.OK);
            }
            else
            {
                

                // IsLoading is raised only for the duration of the awaited auto-update.
                IsLoading = true;
                await _updateViewModel.AutoUpdate(true);
                IsLoading = false;

                // Only UpdateType.None, read after the awaited check completes, produces a message
                // here.
                if (AtomModel.UpdateType == UpdateType.None)
                {
                MessageBoxExtended.Show(Resources.InstallNotAvailableMessage, Resources.InstallNotAvailableHeading, MessageBoxButton.OK, Resources.TalveTroAlert, false, Resources.OK);
                }

            }
        }
    }
}
