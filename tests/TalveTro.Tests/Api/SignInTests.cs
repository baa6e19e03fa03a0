/*
 * Tests the token life cycle of the shared authentication manager. Sign-in yields tokens that
 * fetch the profile and are published through OnAuthenticationUpdated. An expired access token
 * with a good refresh token is renewed during GetAccessToken. A refresh the server refuses raises
 * the forced-logout event, and the manager then hands on tokens with no refresh token. Expired
 * builds the expired copies these tests install with SetToken.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using TalveTro.Core.Exceptions;
using TalveTro.Core.Models;
using Xunit;

namespace TalveTro.Tests.Api;

[Collection("api")]
public class SignInTests(ApiServerFixture api)
{
    /// <summary>
    /// Copies the tokens with a new refresh token and backdates the generation time by ExpiresIn
    /// plus one second. For example, with ExpiresIn 3600 the token counts as generated 3601 seconds
    /// ago, so it expired one second ago.
    /// </summary>
    private static Authentication Expired(Authentication a, string refreshToken) => new()
    {
        Token = a.Token, ExpiresIn = a.ExpiresIn, RefreshToken = refreshToken, RefreshTokenExpiresIn = a.RefreshTokenExpiresIn,
        UserId = a.UserId, TokenGenerationTime = DateTime.UtcNow.AddSeconds(-a.ExpiresIn - 1)
    };

    [Fact]
    public async Task GrantCode_GivesTokens_ThatFetchTheProfile()
    {
        Authentication published = null;
        // Records the last authentication the manager publishes while the sign-in below runs.
        api.Manager.OnAuthenticationUpdated += a => published = a;

        Assert.NotNull(await api.SignIn("ada@example.test", "Lamp-Orchid-42"));
        var profile = await api.Dialer.GetUserProfile();

        // The published token must match the one the manager now returns.
        Assert.Equal((await api.Manager.GetAccessToken()).Token, published.Token);
        Assert.Equal("ada@example.test", profile.body.Email);
        // The profile must list the account's VPN users in this order.
        Assert.Equal(new[] { "purpleotter", "greyheron" }, profile.body.VPNUsers.Select(u => u.username));
    }

    [Fact]
    public async Task ExpiredAccessToken_IsRenewed_WithTheRefreshToken()
    {
        await api.SignIn("ada@example.test", "Lamp-Orchid-42");
        var old = await api.Manager.GetAccessToken();
        // Installs an expired token that keeps the real refresh token, so the next GetAccessToken
        // has to renew it.
        api.Manager.SetToken(Expired(old, old.RefreshToken));

        var renewed = await api.Manager.GetAccessToken();

        Assert.NotEqual(old.Token, renewed.Token);
        Assert.False(renewed.IsTokenExpired);
        Assert.Equal(200, (await api.Dialer.GetUserProfile()).header.response_code);
    }

    [Fact]
    public async Task RefusedRefresh_RaisesForcedLogout_AndEndsTheSession()
    {
        await api.SignIn("ada@example.test", "Lamp-Orchid-42");
        var current = await api.Manager.GetAccessToken();
        int forcedLogouts = 0;
        Authentication handedOn = null;
        // The handlers are kept in locals so the finally block can remove these same delegate
        // instances from the shared manager.
        Action onForced = () => forcedLogouts++;
        Action<Authentication> onUpdated = a => handedOn = a;
        api.Manager.OnForcedLogoutRequest += onForced;
        api.Manager.OnAuthenticationUpdated += onUpdated;
        try
        {
            // An expired token whose refresh token the server never issued makes the refresh fail.
            api.Manager.SetToken(Expired(current, "refresh-token-the-server-never-issued"));
            // The first call after the refused refresh fails with code 8010. The repeat call, with
            // no new token set, fails with 8009.
            var refused = await Assert.ThrowsAsync<TalveTroCoreException>(() => api.Manager.GetAccessToken());
            var afterwards = await Assert.ThrowsAsync<TalveTroCoreException>(() => api.Manager.GetAccessToken());

            // The same failure reached through the dialer surfaces as ForceLogoutException
            // instead.
            api.Manager.SetToken(Expired(current, "another-unknown-refresh-token"));
            await Assert.ThrowsAsync<ForceLogoutException>(() => api.Dialer.GetUserProfile());

            Assert.Equal(8010, refused.ErrorCode);
            Assert.Equal(8009, afterwards.ErrorCode);
            // Across these three failing calls, the forced-logout event must fire exactly twice.
            Assert.Equal(2, forcedLogouts);
            // The app's token cache is handed tokens without a refresh token: its session has ended.
            Assert.True(handedOn != null && handedOn.RefreshToken == null);
        }
        finally
        {
            // Removing the handlers keeps later tests on the shared manager from updating these
            // locals.
            api.Manager.OnForcedLogoutRequest -= onForced;
            api.Manager.OnAuthenticationUpdated -= onUpdated;
        }
    }
}
