namespace TalveTro.Core.Interfaces
{
    /// <summary>
    /// Where the OAuth2 sign-in server and the web API live, and how the sign-in comes back to the
    /// app. Each base URL ends with '/'.
    /// </summary>
    public interface IOAuth2BaseURLProvider
    {
        /// <summary>Base of the sign-in server (its authorize and token endpoints).</summary>
        string OAuth2BaseURL { get; }

        /// <summary>Base of the web API that DialerToServerService and CachingService call.</summary>
        string ApiBaseURL { get; }

        /// <summary>The client id the app signs in as.</summary>
        string ClientId { get; }

        /// <summary>The redirect URI that brings the grant code back to the app (its URI scheme).</summary>
        string RedirectURL { get; }
    }
}
