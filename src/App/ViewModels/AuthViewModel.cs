/*
 * Handles the sign-in screen's buttons: login goes to the inherited AuthLogin, while support and
 * account creation open fixed web pages through BrowserHelper.OpenBrowser. Every constructor
 * dependency is passed straight to the base class, which holds it.
 */
using Caliburn.Micro;
using System.Windows;
using TalveTro.App.Helper;
using TalveTro.Core.Interfaces;
using TalveTro.Entity;
using TalveTro.Service.Contracts;

namespace TalveTro.App.ViewModels
{
    public class AuthViewModel : AuthenticationViewModel
    {
        public AuthViewModel(IEventAggregator events, IDialerToServerService dialerToServerService, IAtomService atomService, UpdateViewModel updateViewModel, TalveTro.App.Helper.BackgroundWorker backgroundWorker, ISettingsProvider settingsProvider, IFactory authFactory) : base(events, dialerToServerService, atomService, updateViewModel, backgroundWorker, settingsProvider, authFactory)
        {
        }

        public void LoginButton()
        {
            // The login work lives in the base class; this method only forwards the button press
            // to it.
            AuthLogin();
        }

        public void SupportButton()
        {
            Helper.BrowserHelper.OpenBrowser("","https://support.example/Home/LiveChat?linkId=382", false);
        }

        public void CreateAccountButton()
        {
            Helper.BrowserHelper.OpenBrowser("", "https://accounts.example/#account", false);
        }
    }
}
