using System;

namespace TalveTro.Core.Models
{
    /// <summary>
    /// The session's OAuth2 tokens. The app stores it as JSON, so every value that the expiry
    /// checks need is a settable property.
    /// </summary>
    public class Authentication
    {
        public string Token { get; set; }

        public string TokenType { get; set; }

        /// <summary>Lifetime of <see cref="Token"/> in seconds from <see cref="TokenGenerationTime"/>.</summary>
        public int ExpiresIn { get; set; }

        public string RefreshToken { get; set; }

        /// <summary>Lifetime of <see cref="RefreshToken"/> in seconds; 0 when the server gives none.</summary>
        public int RefreshTokenExpiresIn { get; set; }

        public string UserId { get; set; }

        /// <summary>UTC time the tokens were issued.</summary>
        public DateTime TokenGenerationTime { get; set; }

        public bool IsTokenExpired => DateTime.UtcNow >= TokenGenerationTime.AddSeconds(ExpiresIn);

        public bool IsRefreshTokenExpired =>
            RefreshTokenExpiresIn > 0 && DateTime.UtcNow >= TokenGenerationTime.AddSeconds(RefreshTokenExpiresIn);
    }

    /// <summary>
    /// The sign-in server's answer to a login code: the grant code to exchange for tokens.
    /// </summary>
    public class AuthTokenDTO
    {
        public AuthCode AuthCode { get; set; }
    }

    public class AuthCode
    {
        public string Code { get; set; }
    }
}
