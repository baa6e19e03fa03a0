namespace TalveTro.Core.Interfaces
{
    /// <summary>
    /// Opens a web page for the user (the app shows it in its own WebView2 window).
    /// </summary>
    public interface IBrowserLauncher
    {
        void OpenURL(string url, bool isCloseable = true);
    }
}
