using TalveTro.Core.Interfaces;
using TalveTro.Service.Helper;

namespace TalveTro.Service.Services
{
    /// <summary>
    /// The sign-in server and web API addresses from the app's settings (ApiBaseURL,
    /// OAuth2BaseURL, OAuth2ClientId). The redirect URI is the app's own URI scheme.
    /// </summary>
    public class OAuth2BaseURLProvider : IOAuth2BaseURLProvider
    {
        public const string AppRedirectURL = "vpn://home/";

        private readonly SettingsStore _settings = SettingsStore.Default;

        public string OAuth2BaseURL => WithSlash(_settings.OAuth2BaseURL);

        public string ApiBaseURL => WithSlash(_settings.ApiBaseURL);

        public string ClientId => _settings.OAuth2ClientId;

        public string RedirectURL => AppRedirectURL;

        private static string WithSlash(string url) => string.IsNullOrEmpty(url) || url.EndsWith("/") ? url : url + "/";
    }
}
