using System;
using TalveTro.Common.Logging;
using TalveTro.Common.Security;

namespace TalveTro.App.Helper
{
    /// <summary>
    /// Opens web pages for the app: in the app's own browser window (IBrowserLauncher) by default,
    /// or in the system browser when <c>isNativeWindow</c> is set.
    /// </summary>
    public static class BrowserHelper
    {
        public static void OpenBrowser(string browser = "", string url = "", bool isNativeWindow = false)
        {
            try
            {
                // Only http(s) addresses are opened, in either kind of window.
                if (!SecureProcess.TryGetSafeHttpUri(url, out _))
                {
                    DiagnosticLog.Information("Refused to open a non-web address");
                    return;
                }

                if (isNativeWindow)
                {
                    SecureProcess.OpenUrl(url);
                    return;
                }

                var launcher = Service.Helper.Common.BrowserLauncher;
                if (launcher != null)
                    launcher.OpenURL(url);
                else
                    SecureProcess.OpenUrl(url);
            }
            catch (Exception ex)
            {
                DiagnosticLog.Warning(ex, "Opening a browser failed");
            }
        }
    }
}
