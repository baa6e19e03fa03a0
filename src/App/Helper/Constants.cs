using TalveTro.Common.Configuration;

namespace TalveTro.App.Helper
{
    /// <summary>
    /// Per-install values the app needs at start: the single-instance identifier and the VPN SDK
    /// key (Base64, decoded by its caller). Both come from LocalAppSettings (the DPAPI store, else
    /// the embedded appsettings.json seed).
    /// </summary>
    public static class Constants
    {
        public static string Guid
        {
            get
            {
                LocalAppSettings.EnsureLoaded();
                return LocalAppSettings.Guid;
            }
        }

        public static string AtomKey
        {
            get
            {
                LocalAppSettings.EnsureLoaded();
                return LocalAppSettings.AtomKey;
            }
        }
    }
}
