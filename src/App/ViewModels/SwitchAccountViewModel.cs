/*
 * Runs the modal account picker. On activation it copies the shared username list, marks the
 * shared current selection and asks the shell to blur the background. Switch writes the selected
 * entry and a not-cancelled flag back to the shared Common state, while Cancel sets the cancelled
 * flag. Both then remove the blur and close with a dialog result of true or false.
 */
using Caliburn.Micro;
using TalveTro.App.Extension;
using TalveTro.App.Models;
using TalveTro.App.Views;
using TalveTro.Entity.Enums;
using TalveTro.Entity.Models;
using TalveTro.Entity.Models.DTO;
using TalveTro.Service.Contracts;
using System;
using System.Linq;
using System.Windows;

namespace TalveTro.App.ViewModels
{
    public class SwitchAccountViewModel : ConnectionStatus
    {
        #region Private Variables

        private IEventAggregator _events;
        private IDialerToServerService _dialerToServerService;
        private bool _canSwitch = false;
        BindableCollection<VpnUsername> _vpnUsernames = new BindableCollection<VpnUsername>();
        #endregion

        #region ctor
        public SwitchAccountViewModel(IEventAggregator events, IDialerToServerService dialerToServerService)
        {
            _events = events;
            _dialerToServerService = dialerToServerService;
        }
        #endregion

        #region Internal
        protected override async void OnActivate()
        {
            // A fresh copy of the shared list is bound each time the dialog opens.
            VpnUsernames = new BindableCollection<VpnUsername>(Common.VpnUsernames);
            if (Common.SelectedVpnUsername != null)
            {
                SelectAccount(Common.SelectedVpnUsername);
            }

            AddBlurBackground();
        }

        //Common Blur Code
        private async void AddBlurBackground()
        {
            try
            {
                await _events.PublishOnUIThreadAsync(new OnShowOverlay { ShowOverlayScreen = true });
            }
            catch (Exception ex)
            {
                TalveTro.Common.Logging.DiagnosticLog.Warning(ex, "Non-fatal exception suppressed");
            }
        }
        private async void RemoveBlurBackground()
        {
            try
            {
                await _events.PublishOnUIThreadAsync(new OnShowOverlay { ShowOverlayScreen = false });
            }
            catch (Exception ex)
            {
                TalveTro.Common.Logging.DiagnosticLog.Warning(ex, "Non-fatal exception suppressed");
            }
        }

        protected override void OnViewLoaded(object view)
        {
        }

        #endregion

        #region Methods
        public void Switch()
        {
            try
            {
                // Takes the first entry flagged as selected; if none is flagged, the shared
                // selection becomes null.
                Common.SelectedVpnUsername = VpnUsernames.Where(x => x.is_selected).FirstOrDefault();
                Common.SwitchAccountCancelled = false;
                RemoveBlurBackground();
                TryClose(true);
            }
            catch (Exception ex)
            {
                // On failure the blur is still removed and the dialog still closes with a true
                // result.
                RemoveBlurBackground();
                TryClose(true);
            }
        }

        public void Cancel()
        {
            Common.SwitchAccountCancelled = true;
            RemoveBlurBackground();
            TryClose(false);
        }
        #endregion

        #region Properties
        public bool CanSwitch
        {
            get { return _canSwitch; }
            set
            {
                _canSwitch = value;
                NotifyOfPropertyChange(() => CanSwitch);
            }
        }

        public BindableCollection<VpnUsername> VpnUsernames
        {
            get { return _vpnUsernames; }
            set
            {
                _vpnUsernames = value;
                NotifyOfPropertyChange(() => VpnUsernames);
            }
        }
        #endregion

        /// <summary>
        /// Matches by username, so every entry with that name is flagged and all others are
        /// cleared. CanSwitch becomes true on the first match and is never reset to false here.
        /// </summary>
        public void SelectAccount(VpnUsername vpnUserName)
        {
            foreach (var item in VpnUsernames)
            {
                if (item.username == vpnUserName.username)
                {
                    item.is_selected = true;
                    CanSwitch = true;
                    continue;
                }
                item.is_selected = false;
            }

            // Reassigning the property raises a VpnUsernames change, so the view re-reads the
            // flags from a list rebuilt from the shared source.
            VpnUsernames = new BindableCollection<VpnUsername>(Common.VpnUsernames);
        }
    }
}
