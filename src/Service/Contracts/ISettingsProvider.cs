namespace TalveTro.Service.Contracts
{
    /// <summary>
    /// The signed-in user's persisted settings. They are the same values as the app's own
    /// user settings, so a write through either is seen by the other.
    /// </summary>
    public interface ISettingsProvider
    {
        string Username { get; set; }

        /// <summary>Kept encrypted at rest.</summary>
        string Password { get; set; }

        /// <summary>The session's tokens as JSON (protected at rest).</summary>
        string AuthenticationJson { get; set; }

        string LoginMethod { get; set; }

        bool IsUserloginWithAuthAfterUpdate { get; set; }

        void SaveSettings();
    }
}
