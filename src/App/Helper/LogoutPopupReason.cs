namespace TalveTro.App.Helper
{
    /// <summary>Why the user was signed out; picks the message AuthTokenHelper shows.</summary>
    public enum LogoutPopupReason
    {
        SessionExpired,
        InvalidCredentials,
        SessionCleared,
        LoginCancelled
    }
}
