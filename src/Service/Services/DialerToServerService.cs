/*
 * Calls the web API under api/v1 and maps each reply to its DTO. Every endpoint goes through Send.
 * Send fetches the bearer token unless the call is anonymous, retries once after renewing a token
 * that got a 401, and accepts any HTTP status as long as the body parses to a reply with a header.
 * A rejected refresh token becomes ForceLogoutException, and a body without a header becomes
 * TalveTroCoreException carrying the HTTP status.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using TalveTro.Core.Exceptions;
using TalveTro.Core.Interfaces;
using TalveTro.Core.Models;
using TalveTro.Entity.Models;
using TalveTro.Entity.Models.DTO;
using TalveTro.Service.Contracts;

namespace TalveTro.Service.Services
{
    /// <summary>
    /// The vendor's web API under {ApiBaseURL}api/v1/, called with the session's bearer token from
    /// the authentication manager. Replies carry their own header, so a refusal with a reply body
    /// is handed back as the reply; an ended session throws ForceLogoutException.
    /// </summary>
    public class DialerToServerService : IDialerToServerService
    {
        /// <summary>
        /// One client for all calls; a request that runs past thirty seconds throws out of Send
        /// uncaught.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        private readonly IOAuth2BaseURLProvider _urls;
        private readonly IAuthenticationManager _authManager;

        public DialerToServerService(IOAuth2BaseURLProvider urls, IFactory factory, IBrowserLauncher browserLauncher)
        {
            _urls = urls;
            // The factory builds the authentication manager from the same URL provider and browser
            // launcher; Send asks it for every token.
            _authManager = factory.GetAuthenticationManager(urls, browserLauncher);
        }

        public Task<ProfileReply> GetUserProfile() => Send<ProfileReply>(HttpMethod.Get, "user/profile");

        public Task<LoginReply> GetAuthenticationKeyByUserName(string username, string uuid) =>
            Send<LoginReply>(HttpMethod.Post, "user/accountinfo", new Dictionary<string, string> { ["username"] = username, ["uuid"] = uuid });

        /// <summary>
        /// Sent without a token, with the file version escaped into the query; a null version is
        /// sent as an empty value.
        /// </summary>
        public Task<ForceUpdateReply> GetForceUpdate() =>
            Send<ForceUpdateReply>(HttpMethod.Get, "app/force-update?platform=windows&version=" + Uri.EscapeDataString(Helper.Common.ProductFileVersion ?? string.Empty), signedIn: false);

        public Task<TicketReply> CreateTicketInZendesk(string comment, string subject) =>
            Send<TicketReply>(HttpMethod.Post, "support/tickets", new Dictionary<string, string> { ["comment"] = comment, ["subject"] = subject });

        /// <summary>
        /// Also anonymous, so a 401 here is parsed like any other status instead of being retried.
        /// </summary>
        public Task<SetupDevicesReply> GetSetupOtherDevices() => Send<SetupDevicesReply>(HttpMethod.Get, "app/setup-devices", signedIn: false);

        /// <summary>
        /// A null IP is sent as an empty ip parameter.
        /// </summary>
        public Task<DedicatedIPConnectionReply> GetDedicatedIPConnectionDetail(string dedicatedIp) =>
            Send<DedicatedIPConnectionReply>(HttpMethod.Get, "dedicated-ip/connection?ip=" + Uri.EscapeDataString(dedicatedIp ?? string.Empty));

        public Task<BaseReply> KillDedicatedIpSession(string dedicatedIp) =>
            Send<BaseReply>(HttpMethod.Post, "dedicated-ip/kill", new Dictionary<string, string> { ["ip"] = dedicatedIp });

        /// <summary>
        /// Reply&lt;T&gt; carries the notification as its body, beside the shared header.
        /// </summary>
        internal Task<Reply<DashboardNotificationModel>> GetDashboardNotification() =>
            Send<Reply<DashboardNotificationModel>>(HttpMethod.Get, "dashboard/notifications");

        private async Task<T> Send<T>(HttpMethod method, string path, Dictionary<string, string> form = null, bool signedIn = true) where T : BaseReply
        {
            // The loop runs at most twice, because continue is reached only on the first attempt.
            for (int attempt = 0; ; attempt++)
            {
                Authentication token = null;
                if (signedIn)
                {
                    try
                    {
                        // Asked again on each pass, so the second pass sends whatever token the
                        // manager holds after the renewal.
                        token = await _authManager.GetAccessToken().ConfigureAwait(false);
                    }
                    catch (TalveTroCoreException ex) when (ex.ErrorCode == TalveTroCoreException.RefreshTokenRejected)
                    {
                        // A refresh token rejected while the access token is fetched ends the
                        // session the same way as a rejected renewal below.
                        throw new ForceLogoutException(ex.Message, ex);
                    }
                }
                // A new request message on each pass, because HttpClient refuses to send the same
                // message twice.
                using (var request = new HttpRequestMessage(method, _urls.ApiBaseURL + "api/v1/" + path))
                {
                    if (form != null)
                    {
                        // Form bodies go out URL-encoded, e.g. username=a&uuid=b.
                        request.Content = new FormUrlEncodedContent(form);
                    }
                    if (token != null)
                    {
                        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token.Token);
                    }
                    using (var response = await Http.SendAsync(request).ConfigureAwait(false))
                    {
                        // A token the server no longer knows is renewed once; a refused renewal ends the session.
                        if (response.StatusCode == HttpStatusCode.Unauthorized && token != null && attempt == 0)
                        {
                            try
                            {
                                // The renewal uses the refresh token of the token the server just
                                // refused.
                                await _authManager.GenerateTokenFromRefreshToken(token.RefreshToken).ConfigureAwait(false);
                            }
                            catch (TalveTroCoreException ex) when (ex.ErrorCode == TalveTroCoreException.RefreshTokenRejected)
                            {
                                throw new ForceLogoutException(ex.Message, ex);
                            }
                            continue;
                        }
                        // A second 401, or any other status, falls through to parsing.
                        string json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                        T reply = null;
                        try
                        {
                            // Malformed JSON is swallowed and leaves reply null, as an empty body
                            // does, so both end in the exception below.
                            reply = JsonConvert.DeserializeObject<T>(json);
                        }
                        catch (JsonException)
                        {
                        }
                        // The header decides, not the status: a 403 whose body has a header is
                        // returned to the caller, while a 200 without one throws with code 200.
                        return reply?.header != null
                            ? reply
                            : throw new TalveTroCoreException((int)response.StatusCode, $"The web API answered {path} with {(int)response.StatusCode} and no reply.");
                    }
                }
            }
        }
    }
}
