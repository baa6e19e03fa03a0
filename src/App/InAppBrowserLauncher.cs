/*
 * Implements IBrowserLauncher by opening each requested URL in WebView2Popup and passing on
 * whether it can be closed.
 */
using TalveTro.App.Helper;
using TalveTro.App.UserControls;
using TalveTro.Core.Interfaces;

namespace TalveTro.App
{
    public class InAppBrowserLauncher : IBrowserLauncher
    {
        public void OpenURL(string url, bool isCloseable = true)
        {
            WebView2Popup.Show(url, isCloseable);
        }
    }
}
