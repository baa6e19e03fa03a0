using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using TalveTro.Core.Exceptions;
using TalveTro.Core.Interfaces;
using TalveTro.Core.Models;

namespace TalveTro.Core.Factory
{
    /// <summary>
    /// Hands out one authentication manager per sign-in server and client, so the app's token
    /// helper and the web API services share the session whichever factory instance they use.
    /// </summary>
    public class AunthenticationManagerFactory : IFactory
    {
        private static readonly object Sync = new object();
        private static readonly Dictionary<string, AuthenticationManager> Managers = new Dictionary<string, AuthenticationManager>();

        public IAuthenticationManager GetAuthenticationManager(IOAuth2BaseURLProvider baseURLProvider, IBrowserLauncher browserLauncher)
        {
            string key = baseURLProvider.OAuth2BaseURL + " " + baseURLProvider.ClientId;
            lock (Sync)
            {
                if (!Managers.TryGetValue(key, out var manager))
                {
                    Managers[key] = manager = new AuthenticationManager(baseURLProvider, browserLauncher);
                }
                return manager;
            }
        }
    }

    /// <summary>
    /// The OAuth2 code flow with PKCE: the sign-in page opens through the browser launcher, the
    /// redirect brings a login code back to the app, the server trades it for the grant code, and
    /// the grant code with the verifier buys the access and refresh tokens.
    /// </summary>
    internal class AuthenticationManager : IAuthenticationManager
    {
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        private readonly IOAuth2BaseURLProvider _urls;
        private readonly IBrowserLauncher _browserLauncher;
        private readonly SemaphoreSlim _refreshLock = new SemaphoreSlim(1, 1);
        private string _codeVerifier;
        private Authentication _authentication;

        public event Action<Authentication> OnAuthenticationUpdated;
        public event Action OnForcedLogoutRequest;

        internal AuthenticationManager(IOAuth2BaseURLProvider urls, IBrowserLauncher browserLauncher)
        {
            _urls = urls;
            _browserLauncher = browserLauncher;
        }

        public void InitiateAccessTokenRequest()
        {
            _codeVerifier = Base64Url(RandomBytes(32));
            string challenge;
            using (var sha = SHA256.Create())
            {
                challenge = Base64Url(sha.ComputeHash(Encoding.ASCII.GetBytes(_codeVerifier)));
            }
            _browserLauncher.OpenURL(_urls.OAuth2BaseURL + "oauth/authorize?response_type=code" +
                $"&client_id={Uri.EscapeDataString(_urls.ClientId)}&redirect_uri={Uri.EscapeDataString(_urls.RedirectURL)}" +
                $"&code_challenge={challenge}&code_challenge_method=S256&state={Base64Url(RandomBytes(12))}");
        }

        public async Task<AuthTokenDTO> GetAuthTokenFromCode(string code)
        {
            string json = await PostForm("oauth/code", new Dictionary<string, string> { ["code"] = code, ["client_id"] = _urls.ClientId });
            return JsonConvert.DeserializeObject<AuthTokenDTO>(json);
        }

        public async Task GenerateAccessToken(string authGrantCode)
        {
            string json = await PostForm("oauth/token", new Dictionary<string, string>
            {
                ["grant_type"] = "authorization_code",
                ["code"] = authGrantCode,
                ["redirect_uri"] = _urls.RedirectURL,
                ["client_id"] = _urls.ClientId,
                ["code_verifier"] = _codeVerifier ?? string.Empty
            });
            Publish(ReadToken(json));
        }

        /// <summary>The held tokens while the access token is fresh; an expired one is renewed first.</summary>
        public async Task<Authentication> GetAccessToken()
        {
            Authentication current = _authentication;
            if (string.IsNullOrWhiteSpace(current?.Token))
            {
                throw new TalveTroCoreException(TalveTroCoreException.TokenNotAvailable, "No access token is held.");
            }
            if (!current.IsTokenExpired)
            {
                return current;
            }
            await GenerateTokenFromRefreshToken(current.RefreshToken);
            return _authentication;
        }

        /// <summary>
        /// Renews the tokens. A refusal by the server ends the session: the tokens are dropped
        /// (handed on empty), OnForcedLogoutRequest is raised and error 8010 thrown.
        /// </summary>
        public async Task GenerateTokenFromRefreshToken(string refreshToken)
        {
            if (string.IsNullOrWhiteSpace(refreshToken))
            {
                throw new TalveTroCoreException(TalveTroCoreException.TokenNotAvailable, "No refresh token is held.");
            }
            await _refreshLock.WaitAsync().ConfigureAwait(false);
            try
            {
                // A caller that waited here finds the tokens already renewed by the one before it.
                Authentication current = _authentication;
                if (current != null && current.RefreshToken != refreshToken && !current.IsTokenExpired)
                {
                    return;
                }
                string json;
                try
                {
                    json = await PostForm("oauth/token", new Dictionary<string, string>
                    {
                        ["grant_type"] = "refresh_token",
                        ["refresh_token"] = refreshToken,
                        ["client_id"] = _urls.ClientId
                    });
                }
                catch (TalveTroCoreException ex) when (ex.ErrorCode == (int)HttpStatusCode.BadRequest || ex.ErrorCode == (int)HttpStatusCode.Unauthorized)
                {
                    // The tokens handed on without a refresh token tell the app's cache that the
                    // session has ended, so it is not restored from there.
                    Publish(new Authentication { UserId = current?.UserId, TokenGenerationTime = DateTime.UtcNow });
                    OnForcedLogoutRequest?.Invoke();
                    throw new TalveTroCoreException(TalveTroCoreException.RefreshTokenRejected, "The session has ended; sign in again.", ex);
                }
                Publish(ReadToken(json));
            }
            finally
            {
                _refreshLock.Release();
            }
        }

        public void SetToken(Authentication authentication)
        {
            _authentication = authentication;
        }

        public void Logout()
        {
            _authentication = null;
            _codeVerifier = null;
        }

        private void Publish(Authentication authentication)
        {
            _authentication = authentication;
            OnAuthenticationUpdated?.Invoke(authentication);
        }

        private static Authentication ReadToken(string json)
        {
            var reply = JsonConvert.DeserializeObject<TokenReply>(json);
            return new Authentication
            {
                Token = reply.access_token,
                TokenType = reply.token_type,
                ExpiresIn = reply.expires_in,
                RefreshToken = reply.refresh_token,
                RefreshTokenExpiresIn = reply.refresh_token_expires_in,
                UserId = reply.user_id,
                TokenGenerationTime = DateTime.UtcNow
            };
        }

        /// <summary>Posts a form to the sign-in server; a refusal throws with the HTTP status as its code.</summary>
        private async Task<string> PostForm(string path, Dictionary<string, string> form)
        {
            using (var response = await Http.PostAsync(_urls.OAuth2BaseURL + path, new FormUrlEncodedContent(form)).ConfigureAwait(false))
            {
                string body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                {
                    throw new TalveTroCoreException((int)response.StatusCode, $"The sign-in server refused {path}: {body}");
                }
                return body;
            }
        }

        private static byte[] RandomBytes(int count)
        {
            var bytes = new byte[count];
            using (var rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(bytes);
            }
            return bytes;
        }

        private static string Base64Url(byte[] bytes) =>
            Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');

        private class TokenReply
        {
            public string access_token { get; set; }
            public string token_type { get; set; }
            public int expires_in { get; set; }
            public string refresh_token { get; set; }
            public int refresh_token_expires_in { get; set; }
            public string user_id { get; set; }
        }
    }
}
