using System;

namespace TalveTro.Core.Exceptions
{
    /// <summary>
    /// A failure of the sign-in or web API layer, carrying the numeric code that the app shows and
    /// branches on (for example 8009 and 8010 around token renewal).
    /// </summary>
    public class TalveTroCoreException : Exception
    {
        /// <summary>The authentication manager holds no token to hand out or renew.</summary>
        public const int TokenNotAvailable = 8009;

        /// <summary>The sign-in server refused to renew the token from the refresh token.</summary>
        public const int RefreshTokenRejected = 8010;

        public int ErrorCode { get; }

        public TalveTroCoreException(int errorCode, string message, Exception innerException = null)
            : base(message, innerException)
        {
            ErrorCode = errorCode;
        }
    }

    /// <summary>
    /// Thrown when the server ends the session (the account was signed out elsewhere or revoked);
    /// the caller stops its work and lets the forced-logout flow run.
    /// </summary>
    public class ForceLogoutException : Exception
    {
        public ForceLogoutException(string message, Exception innerException = null)
            : base(message, innerException)
        {
        }
    }
}
