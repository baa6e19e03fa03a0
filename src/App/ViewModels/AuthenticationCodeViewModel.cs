/*
 * View model for entering an authorization code by hand. AuthLogin trims the typed code and
 * publishes it on the UI thread as an OnLoginWithGrantCodeRequest through the event aggregator.
 * Cancelling publishes a request to bring back the login screen. The model itself keeps no session
 * state.
 */
using System;
using System.Linq.Expressions;
using System.Runtime;
using Caliburn.Micro;
using TalveTro.App.Models;
using TalveTro.Common.Logging;
namespace TalveTro.App.ViewModels
{
    public class AuthenticationCodeViewModel : ConnectionStatus
    {
        #region Private Variables
        private IEventAggregator _events;
        private bool _isLoading = false;
        private bool _isError = false;
      
        private string _AutherizationCode;
        #endregion

        #region public Properties

        public bool IsLoading
        {
            get { return _isLoading; }
            set { _isLoading = value;
                NotifyOfPropertyChange(() => IsLoading);
            }
        }

        public bool IsError
        {
            get { return _isError; }
            set { _isError = value;
                NotifyOfPropertyChange(() => IsError);
            }
        }

        /// <summary>
        /// Setting the code also re-raises CanLogin, so anything bound to that guard re-evaluates
        /// on every keystroke.
        /// </summary>
        public string AutherizationCode
        {
            get { return _AutherizationCode; }
            set { _AutherizationCode = value;
                NotifyOfPropertyChange(() => AutherizationCode);
                NotifyOfPropertyChange(() => CanLogin);
            }
        }
      
        #endregion

        #region Constructor
        public AuthenticationCodeViewModel(IEventAggregator events)
        {
            _events = events;
        }
        #endregion
        /// <summary>
        /// Exceptions from the base view-loaded handling are logged as warnings and not rethrown,
        /// so the view still opens.
        /// </summary>
        protected override void OnViewLoaded(object view)
        {
            try
            {
                base.OnViewLoaded(view);
            }
            catch (Exception ex)
            {
                DiagnosticLog.Warning(ex);
            }

        }
        #region Public Methods
        public void AuthLogin()
        {
            // Blank or whitespace-only codes publish nothing. For example, "  ab12 " is sent as
            // "ab12".
            if (!string.IsNullOrWhiteSpace(AutherizationCode))
            {
                IsLoading = true;
                _events.PublishOnUIThread(new OnLoginWithGrantCodeRequest() { GrantCode = AutherizationCode.Trim() });
                IsLoading = false;
            }
        }

        public async void ActivateLoginScreenOnCancel()
        {
            await _events.PublishOnUIThreadAsync(new OnViewActivateLoginScreenOnCancelRequest());
        }

        #endregion

        #region Cm Actions Bindable Properties
        /// <summary>
        /// True only when the code has at least one non-whitespace character.
        /// </summary>
        public bool CanLogin
        {
            get
            {
                return !String.IsNullOrEmpty(AutherizationCode) && !String.IsNullOrWhiteSpace(AutherizationCode);
            }
        }
        #endregion
    }
}
