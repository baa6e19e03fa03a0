/*
 * Maps each ISettingsProvider property onto the shared SettingsStore.Default and translates values
 * on the way. Nulls become empty strings, the password passes through the injected symmetric
 * manager, and the authentication JSON passes through DpapiProtector. Reads fall back to an empty
 * string for values that cannot be decoded instead of throwing. SaveSettings hands persistence to
 * the store's Save.
 */
using System;
using TalveTro.Common.Configuration;
using TalveTro.Common.Logging;
using TalveTro.Common.Security;
using TalveTro.Descifrar.Infrastructure;
using TalveTro.Service.Contracts;
using TalveTro.Service.Helper;

namespace TalveTro.Descifrar
{
    /// <summary>
    /// The signed-in user's settings in the app's user settings (see SettingsStore). The password
    /// is kept encrypted with the symmetric manager under LocalAppSettings.CryptoFactorKey; the
    /// authentication JSON is kept DPAPI-protected, as the app itself writes it.
    /// </summary>
    public class SettingsProvider : ISettingsProvider
    {
        private readonly ISymmetricManager _symmetricManager;
        /// <summary>
        /// Every instance uses the same default store, so two providers see each other's values.
        /// </summary>
        private readonly SettingsStore _store = SettingsStore.Default;

        public SettingsProvider(ISymmetricManager symmetricManager)
        {
            _symmetricManager = symmetricManager;
        }

        public string Username
        {
            get => _store.Username;
            set => _store.Username = value ?? string.Empty;
        }

        public string Password
        {
            get
            {
                string stored = _store.Password;
                // An empty stored value means no password, and decryption is skipped because the
                // cipher would reject empty text.
                if (string.IsNullOrEmpty(stored))
                {
                    return string.Empty;
                }
                try
                {
                    return _symmetricManager.Decrypt(stored, LocalAppSettings.CryptoFactorKey);
                }
                catch (Exception ex)
                {
                    // A stored value that does not decrypt under the configured key, or is
                    // corrupt, is logged and read as empty rather than thrown.
                    DiagnosticLog.Warning(ex, "Stored password could not be decrypted");
                    return string.Empty;
                }
            }
            // Null or empty clears the stored value instead of encrypting an empty password.
            set => _store.Password = string.IsNullOrEmpty(value) ? string.Empty : _symmetricManager.Encrypt(value, LocalAppSettings.CryptoFactorKey);
        }

        /// <summary>Plain JSON; older builds kept it unprotected, which is still read.</summary>
        public string AuthenticationJson
        {
            get
            {
                string stored = _store.AuthenticationJson;
                if (string.IsNullOrWhiteSpace(stored))
                {
                    return string.Empty;
                }
                // Base64 text never contains '{', so a value starting with '{' can only be
                // unprotected JSON and is returned as it is.
                if (stored.TrimStart().StartsWith("{", StringComparison.Ordinal))
                {
                    return stored;
                }
                // If unprotecting fails, the caller gets an empty string, as if no session had
                // been saved.
                return DpapiProtector.TryUnprotectFromBase64(stored, out string json) ? json : string.Empty;
            }
            // Writes are always protected, so a plain value read above is replaced by a protected
            // one the next time it is written.
            set => _store.AuthenticationJson = string.IsNullOrEmpty(value) ? string.Empty : DpapiProtector.ProtectToBase64(value);
        }

        public string LoginMethod
        {
            get => _store.LoginMethod;
            set => _store.LoginMethod = value ?? string.Empty;
        }

        public bool IsUserloginWithAuthAfterUpdate
        {
            get => _store.IsUserloginWithAuthAfterUpdate;
            set => _store.IsUserloginWithAuthAfterUpdate = value;
        }

        public void SaveSettings()
        {
            _store.Save();
        }
    }
}
