using System;
using System.Threading.Tasks;
using TalveTro.Core.Models;

namespace TalveTro.Core.Interfaces
{
    /// <summary>
    /// Runs the OAuth2 code flow against the sign-in server and keeps the session's tokens.
    /// </summary>
    public interface IAuthenticationManager
    {
        /// <summary>Raised with the new tokens whenever they are issued or renewed.</summary>
        event Action<Authentication> OnAuthenticationUpdated;

        /// <summary>Raised when the server ends the session and the user must sign in again.</summary>
        event Action OnForcedLogoutRequest;

        /// <summary>Opens the sign-in page; the grant code comes back through the redirect URI.</summary>
        void InitiateAccessTokenRequest();

        /// <summary>Exchanges the (decoded) grant code for tokens.</summary>
        Task GenerateAccessToken(string authGrantCode);

        /// <summary>Looks up the grant code that the sign-in server issued for a login code.</summary>
        Task<AuthTokenDTO> GetAuthTokenFromCode(string code);

        /// <summary>The current tokens, renewed first when the access token has expired.</summary>
        Task<Authentication> GetAccessToken();

        Task GenerateTokenFromRefreshToken(string refreshToken);

        /// <summary>Takes tokens restored from the app's cache as the session's tokens.</summary>
        void SetToken(Authentication authentication);

        void Logout();
    }
}
