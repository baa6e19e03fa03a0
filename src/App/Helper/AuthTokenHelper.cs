/*
 * Keeps the session token in three places (an in-memory copy, the application settings and a
 * per-user registry value) and links them to the authentication manager. The static constructor
 * resolves the manager and helpers from IoC and subscribes to the manager's events. Each updated
 * token is then written to both stores, and a forced-logout request is republished on the UI
 * thread. Reads prefer the registry copy, then the settings copy, then memory, taking the first
 * one that has a refresh token. When GetAccessToken reports that no token is available, a cached
 * token can be pushed back into the manager.
 */
using Caliburn.Micro;
using Newtonsoft.Json;
using TalveTro.App.Extension;
using TalveTro.App.Interface;
using TalveTro.App.Models;
using TalveTro.App.UserControls;
using TalveTro.Core.Exceptions;
using TalveTro.Core.Factory;
using TalveTro.Core.Interfaces;
using TalveTro.Core.Models;
using TalveTro.App.ViewModels;
using Microsoft.Win32;
using TalveTro.Descifrar;
using TalveTro.Descifrar.Infrastructure;
using TalveTro.Service.Contracts;
using System;
using System.Threading.Tasks;
using System.Windows.Threading;
using TalveTro.Common.Security;
using TalveTro.Common.Configuration;

namespace TalveTro.App.Helper
{
    internal class AuthTokenHelper
    {
        /// <summary>
        /// Main registry key name under Software, read from LocalAppSettings after EnsureLoaded on
        /// every access; the sub key property below works the same way and names the value that
        /// holds the protected token.
        /// </summary>
        private static string DIRECTORY_MAIN_KEY
        {
            get
            {
                LocalAppSettings.EnsureLoaded();
                return LocalAppSettings.DirectoryMainKey;
            }
        }

        private static string DIRECTORY_SUB_KEY
        {
            get
            {
                LocalAppSettings.EnsureLoaded();
                return LocalAppSettings.DirectorySubKey;
            }
        }

        private static IFactory _authFactory;
        private static IAuthenticationManager _authManager;
        private static ISettingsProvider _settingProvider;
        private static ILogger _logger;
        private static ISymmetricManager _cryptoHelper;
        /// <summary>
        /// Set once a session-expired popup has been shown; while it is set,
        /// ShowLogoutReasonMessageCore shows nothing for any reason until
        /// ResetLogoutReasonPopupState clears it.
        /// </summary>
        private static bool _forcedLogoutPopupShown;
        /// <summary>
        /// Re-entry guard for DeleteTheTokenCache: a call that arrives while a delete is in
        /// progress returns without doing anything.
        /// </summary>
        private static bool _isDeletingTokenCache;

        /// <summary>
        /// Runs on first use of the class, so IoC must already hold every service resolved here; a
        /// missing registration makes the type initializer throw and leaves the class unusable.
        /// </summary>
        static AuthTokenHelper()
        {
            _authFactory = IoC.Get<AunthenticationManagerFactory>();


            _authManager = _authFactory.GetAuthenticationManager(IoC.Get<IOAuth2BaseURLProvider>(), IoC.Get<IBrowserLauncher>());

            _authManager.OnForcedLogoutRequest += _authManager_OnForcedLogoutRequest;
            _authManager.OnAuthenticationUpdated += _authManager_OnAuthenticationUpdated;

            _settingProvider = IoC.Get<SettingsProvider>();
            _logger = IoC.Get<ILogger>();
            _cryptoHelper = IoC.Get<ISymmetricManager>();

            // Clear legacy plaintext password left over from old builds
            try
            {
                TalveTro.App.Properties.Settings.Default.Password = string.Empty;
                TalveTro.App.Properties.Settings.Default.Save();
            }
            catch (Exception ex) { TalveTro.Common.Logging.DiagnosticLog.Warning(ex, "Non-fatal exception suppressed"); }
        }

        /// <summary>
        /// Persists tokens that the manager reports on its own; a null update is ignored so that
        /// the stored copies are not overwritten.
        /// </summary>
        private static void _authManager_OnAuthenticationUpdated(Authentication authentication)
        {
            if (authentication != null)
            {
                SaveTokenInCache(authentication);
            }
        }

        private static void _authManager_OnForcedLogoutRequest()
        {
            // The returned task is not awaited, so this handler returns before the subscribers
            // run.
            IoC.Get<IEventAggregator>().PublishOnUIThreadAsync(new OnForcedLogoutRequest());
        }



        /// <summary>
        /// Returns true only when a cached token exists and its refresh token is blank or
        /// IsRefreshTokenExpired is set. An empty cache, an unreadable token or any exception all
        /// give false. For example, a cached token with an empty RefreshToken gives true without
        /// the expiry being checked.
        /// </summary>
        internal static bool IsCachedSessionExpired()
        {
            try
            {
                if (!IsAuthTokenAvailableInCache() && !IsAuthTokenAvailableInRegCache())
                {
                    return false;
                }

                Authentication authentication = RetrieveAuthTokenFromCache();
                if (authentication == null)
                {
                    return false;
                }

                return string.IsNullOrWhiteSpace(authentication.RefreshToken) || authentication.IsRefreshTokenExpired;
            }
            catch (Exception ex) { TalveTro.Common.Logging.DiagnosticLog.Warning(ex, "Non-fatal exception suppressed"); return false; }
        }

        internal static void ShowSessionExpiredMessage()
        {
            ShowLogoutReasonMessage(LogoutPopupReason.SessionExpired);
        }

        internal static void ShowLogoutReasonMessage(LogoutPopupReason reason)
        {
            // With no running Application there is no dispatcher, and the popup code runs on the
            // calling thread; off the UI thread, Invoke blocks the caller until the popup code
            // returns.
            var dispatcher = System.Windows.Application.Current?.Dispatcher;
            if (dispatcher != null && !dispatcher.CheckAccess())
            {
                dispatcher.Invoke(() => ShowLogoutReasonMessageCore(reason));
                return;
            }

            ShowLogoutReasonMessageCore(reason);
        }

        internal static void ResetLogoutReasonPopupState()
        {
            _forcedLogoutPopupShown = false;
        }

        private static void ShowLogoutReasonMessageCore(LogoutPopupReason reason)
        {
            if (_forcedLogoutPopupShown)
            {
                return;
            }

            // Closes the box that is flagged as open before showing the logout popup; if closing
            // fails, the error is logged and the flag is cleared anyway.
            if (Common.KillMessageBoxIsBusy)
            {
                try
                {
                    MessageBoxExtended.closebox();
                }
                catch (Exception ex)
                {
                    TalveTro.Common.Logging.DiagnosticLog.Warning(ex, "Non-fatal exception suppressed", nameof(ShowLogoutReasonMessage));
                }

                Common.KillMessageBoxIsBusy = false;
            }



            string message;
            // Unknown enum values fall through to the session-expired text, but only an explicit
            // SessionExpired sets the one-time flag below.
            switch (reason)
            {
                case LogoutPopupReason.InvalidCredentials:
                    message = TalveTro.App.Properties.Resources.LogoutReasonInvalidCredentials;
                    break;
                case LogoutPopupReason.SessionCleared:
                    message = TalveTro.App.Properties.Resources.LogoutReasonSessionCleared;
                    break;
                case LogoutPopupReason.LoginCancelled:
                    message = TalveTro.App.Properties.Resources.LogoutReasonLoginCancelled;
                    break;
                case LogoutPopupReason.SessionExpired:
                default:
                    message = TalveTro.App.Properties.Resources.ForcedLogoutMessage;
                    break;
            }

            if (reason == LogoutPopupReason.SessionExpired)
            {
                _forcedLogoutPopupShown = true;
            }

            Common.ShowAppFromTaskBar();

            MessageBoxExtended.Show(
                message,
                TalveTro.App.Properties.Resources.Logout,
                System.Windows.MessageBoxButton.OK,
                TalveTro.App.Properties.Resources.TalveTroAlert,
                false,
                TalveTro.App.Properties.Resources.OK);
        }


        internal static void IntiateTokenRequest()
        {
            _authManager.InitiateAccessTokenRequest();
        }

        /// <summary>
        /// An empty code is rejected with a plain Exception before anything reaches the manager;
        /// the code goes through DiseaseHelper.CureHardly, and the result is passed to
        /// GenerateAccessToken as the code verifier.
        /// </summary>
        internal static async Task GenerateAuthToken(string authGrantCode)
        {
            if (authGrantCode.IsStingNullorEmpty())
            {
                throw new Exception("Auth grant code is null");
            }

            string codeVerifier = DiseaseHelper.CureHardly(authGrantCode);

            await _authManager.GenerateAccessToken(codeVerifier);
        }

        /// <summary>
        /// Uses the same empty-code check, but the code reaches the manager unchanged and the
        /// returned DTO is not cached here.
        /// </summary>
        internal static async Task<AuthTokenDTO> GetAuthTokenFromCode(string code)
        {
            if (code.IsStingNullorEmpty())
            {
                throw new Exception("Code is null");
            }

            return await _authManager.GetAuthTokenFromCode(code);
        }

        /// <summary>
        /// Each successful fetch is written to every cache. On TokenNotAvailable, a cached token
        /// with a live refresh token is loaded into the manager and the whole method runs again. If
        /// no usable token is cached, throw rethrows the original exception with its stack intact.
        /// </summary>
        internal static async Task<Authentication> GetAuthToken()
        {
            try
            {
                Authentication authentication = await _authManager.GetAccessToken();
                SaveTokenInCache(authentication);
                return authentication;
            }
            catch (TalveTroCoreException ex) when (ex.ErrorCode == TalveTroCoreException.TokenNotAvailable)
            {
                if (TryRestoreTokenFromCacheToManager())
                {
                    return await GetAuthToken();
                }

                throw;
            }
        }

        /// <summary>
        /// Saves the JSON again through SaveTokenInCache, so it ends up in memory, settings and
        /// registry in the current protected form; empty input is ignored, and parse or save errors
        /// are only logged.
        /// </summary>
        internal static void TokenGetFromOldCacheThenSaveToNewCache(string authJson)
        {
            try
            {
                if (!string.IsNullOrEmpty(authJson))
                {
                    SaveTokenInCache(JsonConvert.DeserializeObject<Authentication>(authJson));
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "TokenGetFromOldCacheThenSaveToNewCache failed.");
            }
        }

        /// <summary>
        /// Every failure, an empty cache included, surfaces as a new plain Exception whose message
        /// carries the inner reason; the inner exception object is not attached.
        /// </summary>
        internal static Authentication RetrieveAuthTokenFromCache()
        {
            try
            {
                Authentication authentication = DeserializeBestAvailableToken();

                if (authentication == null)
                {
                    throw new Exception("No token found");
                }

                NormalizeAuthenticationToken(authentication);
                return authentication;
            }
            catch (Exception ex)
            {
                throw new Exception($"Auth token cann't be retrieved. Reason: {ex.Message}");
            }
        }

        /// <summary>
        /// Order of preference: a registry token with a refresh token; then a settings token with
        /// one, which is also re-saved to all stores; then the in-memory session; then whichever
        /// copy parsed at all, registry first. For example, if the registry token has a blank
        /// RefreshToken and the settings token has one, the settings copy wins and is copied into
        /// the registry. Parse errors are logged and that copy is treated as absent.
        /// </summary>
        private static Authentication DeserializeBestAvailableToken()
        {
            string registryToken = GetTokenFromCache();
            Authentication registryAuth = null;
            if (!string.IsNullOrEmpty(registryToken))
            {
                try
                {
                    registryAuth = JsonConvert.DeserializeObject<Authentication>(registryToken);
                }
                catch (Exception ex) { TalveTro.Common.Logging.DiagnosticLog.Warning(ex, "Non-fatal exception suppressed"); }
            }

            string settingsToken = _settingProvider.AuthenticationJson;
            Authentication settingsAuth = null;
            if (!string.IsNullOrEmpty(settingsToken))
            {
                try
                {
                    settingsAuth = JsonConvert.DeserializeObject<Authentication>(settingsToken);
                }
                catch (Exception ex) { TalveTro.Common.Logging.DiagnosticLog.Warning(ex, "Non-fatal exception suppressed"); }
            }

            if (!string.IsNullOrWhiteSpace(registryAuth?.RefreshToken))
            {
                return registryAuth;
            }

            if (!string.IsNullOrWhiteSpace(settingsAuth?.RefreshToken))
            {
                TokenGetFromOldCacheThenSaveToNewCache(settingsToken);
                return settingsAuth;
            }

            if (_sessionAuthentication != null)
            {
                return _sessionAuthentication;
            }

            return registryAuth ?? settingsAuth;
        }

        /// <summary>
        /// A token whose TokenGenerationTime is the DateTime default is stamped in place with the
        /// current UTC time; a token that already has a time keeps it.
        /// </summary>
        private static void NormalizeAuthenticationToken(Authentication auth)
        {
            if (auth == null)
            {
                return;
            }

            if (auth.TokenGenerationTime == default(DateTime))
            {
                auth.TokenGenerationTime = DateTime.UtcNow;
            }
        }

        /// <summary>
        /// Never throws: an empty cache, a blank or expired refresh token, or any exception returns
        /// false and leaves the manager untouched.
        /// </summary>
        private static bool TryRestoreTokenFromCacheToManager()
        {
            try
            {
                if (!IsAuthTokenAvailableInCache() && !IsAuthTokenAvailableInRegCache())
                {
                    return false;
                }

                Authentication cachedAuthentication = RetrieveAuthTokenFromCache();
                if (string.IsNullOrWhiteSpace(cachedAuthentication?.RefreshToken) || cachedAuthentication.IsRefreshTokenExpired)
                {
                    return false;
                }

                SetRetrievedTokenToAuthenticationManager(cachedAuthentication);
                return true;
            }
            catch (Exception ex) { TalveTro.Common.Logging.DiagnosticLog.Warning(ex, "Non-fatal exception suppressed"); return false; }
        }

        internal static bool TryRecoverSessionFromCache()
        {
            return TryRestoreTokenFromCacheToManager();
        }

        internal static void SetRetrievedTokenToAuthenticationManager(Authentication authentication)
        {
            NormalizeAuthenticationToken(authentication);
            _authManager.SetToken(authentication);
        }

        /// <summary>
        /// Checks memory and the settings provider only, not the registry. An in-memory session
        /// counts only when its Token is non-blank; otherwise any non-empty settings JSON counts,
        /// even if it cannot be parsed.
        /// </summary>
        internal static bool IsAuthTokenAvailableInCache()
        {
            if (_sessionAuthentication != null && !string.IsNullOrWhiteSpace(_sessionAuthentication.Token))
            {
                return true;
            }
            return !_settingProvider.AuthenticationJson.IsStingNullorEmpty();
        }

        internal static async Task GenerateTokenFromRefreshToken(string refreshToken)
        {
            await _authManager.GenerateTokenFromRefreshToken(refreshToken);
        }

        internal static void Logout()
        {
            _authManager.Logout();
        }

        /// <summary>
        /// The last token saved in this process. It is set by SaveTokenInCache, cleared by
        /// DeleteTheTokenCache, and used as a fallback by DeserializeBestAvailableToken.
        /// </summary>
        private static Authentication _sessionAuthentication;

        /// <summary>
        /// Memory is updated first, and each store is written in its own try block. A settings
        /// failure therefore does not stop the registry write, and neither failure reaches the
        /// caller beyond the log. Newtonsoft writes a null token as the JSON text null, which is
        /// stored like any other value.
        /// </summary>
        public static void SaveTokenInCache(Authentication authentication)
        {
            _sessionAuthentication = authentication;
            try
            {
                string serialized = JsonConvert.SerializeObject(authentication);
                TalveTro.App.Properties.Settings.Default.AuthenticationJson = DpapiProtector.ProtectToBase64(serialized);
                TalveTro.App.Properties.Settings.Default.Password = string.Empty;
                TalveTro.App.Properties.Settings.Default.Save();
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Failed to save authentication token to settings store (DPAPI).");
            }

            try
            {
                string serialized = JsonConvert.SerializeObject(authentication);
                string registoryPath = $"Software\\{DIRECTORY_MAIN_KEY}";

                using (RegistryKey masterKey = Registry.CurrentUser.CreateSubKey(registoryPath))
                {
                    if (masterKey != null)
                    {
                        masterKey.SetValue(DIRECTORY_SUB_KEY, DpapiProtector.ProtectToBase64(serialized));
                        _logger.Info("Auth token saved to DPAPI-protected registry cache.");
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "An error occurred on saving auth token in registry cache.");
            }
        }

        /// <summary>
        /// Writes the flag as the IsWebviewCorrupted value under the same main key; bool is not a
        /// native registry type, so RegistryKey.SetValue stores its text form. Errors are logged,
        /// not thrown.
        /// </summary>
        public static void SetWebview2CorruptedInRegistory(bool isCorrupted)
        {
            try
            {
                string keyPath = $"Software\\{DIRECTORY_MAIN_KEY}";
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(keyPath, true)) // Create or open key
                {
                    if (key != null)
                    {
                        key.SetValue("IsWebviewCorrupted", isCorrupted); // Write value
                        _logger.Info("Registry value set successfully!");
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error setting registry value");
            }
        }

        /// <summary>
        /// Returns the token JSON, or empty text when the key or value is missing or decryption
        /// fails. The DPAPI form is tried first; otherwise the value is decrypted twice in a row
        /// with FactorKey. The result of that two-pass decrypt is returned as is, and the registry
        /// entry only takes the DPAPI form when SaveTokenInCache next runs.
        /// </summary>
        private static string GetTokenFromCache()
        {
            try
            {
                string registoryPath = $"Software\\{DIRECTORY_MAIN_KEY}";

                using (RegistryKey masterKey = Registry.CurrentUser.OpenSubKey(registoryPath))
                {
                    if (masterKey == null) return string.Empty;

                    string protectedRegItem = masterKey.GetValue(DIRECTORY_SUB_KEY) as string;
                    if (string.IsNullOrEmpty(protectedRegItem)) return string.Empty;

                    if (TalveTro.Common.Security.DpapiProtector.TryUnprotectFromBase64(protectedRegItem, out string dpapiJson) && !string.IsNullOrEmpty(dpapiJson))
                    {
                        _logger.Info("Retrieved auth token from DPAPI registry cache.");
                        return dpapiJson;
                    }

                    try
                    {
                        string decryptedRegItem = _cryptoHelper.Decrypt(protectedRegItem, FactorKey);
                        string legacyPlain = _cryptoHelper.Decrypt(decryptedRegItem, FactorKey);
                        if (!string.IsNullOrEmpty(legacyPlain))
                        {
                            _logger.Info("Migrating legacy registry token cache to DPAPI.");
                            return legacyPlain;
                        }
                    }
                    catch (Exception legacyEx)
                    {
                        _logger.Error(legacyEx, "Legacy registry token decrypt failed.");
                    }
                }

                return string.Empty;
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "An error occurred on getting auth token from registry cache.");
                return string.Empty; // fallback in case of error
            }
        }

        private static string FactorKey
        {
            get
            {
                LocalAppSettings.EnsureLoaded();
                return LocalAppSettings.CryptoFactorKey;
            }
        }


        /// <summary>
        /// Only checks that the value exists and is a string, not that it decrypts. Registry errors
        /// are not caught here; IsCachedSessionExpired and TryRestoreTokenFromCacheToManager call
        /// it inside try blocks.
        /// </summary>
        internal static bool IsAuthTokenAvailableInRegCache()
        {
            string registoryPath = $"Software\\{DIRECTORY_MAIN_KEY}"; // Registry key path

            using (RegistryKey masterKey = Registry.CurrentUser.OpenSubKey(registoryPath))
            {
                if (masterKey != null)
                {
                    object subKeyValue = masterKey.GetValue(DIRECTORY_SUB_KEY);
                    return subKeyValue is string;
                }

                return false; // Main Key Not Exists
            }
        }

        /// <summary>
        /// Clears memory, then settings, then the registry value, each step on its own. A
        /// successful registry step logs success and returns, so the final error message is logged
        /// only when that step threw. The finally block resets the guard, so a later call can
        /// delete again.
        /// </summary>
        internal static void DeleteTheTokenCache()
        {
            if (_isDeletingTokenCache)
            {
                return;
            }

            _isDeletingTokenCache = true;
            try
            {
                _sessionAuthentication = null;
                try
                {
                    TalveTro.App.Properties.Settings.Default.AuthenticationJson = string.Empty;
                    TalveTro.App.Properties.Settings.Default.Password = string.Empty;
                    TalveTro.App.Properties.Settings.Default.Save();
                }
                catch (Exception ex) { TalveTro.Common.Logging.DiagnosticLog.Warning(ex, "Non-fatal exception suppressed"); }

                try
                {
                    string registoryPath = $"Software\\{DIRECTORY_MAIN_KEY}";

                    using (RegistryKey masterKey = Registry.CurrentUser.OpenSubKey(registoryPath, true)) // true = writable
                    {
                        if (masterKey != null && masterKey.GetValue(DIRECTORY_SUB_KEY) != null)
                        {
                            masterKey.DeleteValue(DIRECTORY_SUB_KEY, throwOnMissingValue: false);
                        }
                    }

                    _logger.Info("Token cache deleted successfully.");
                    return;
                }
                catch (Exception ex) { TalveTro.Common.Logging.DiagnosticLog.Warning(ex, "Non-fatal exception suppressed"); }

                _logger.Info("An error occur on deleting cache");
            }
            finally
            {
                _isDeletingTokenCache = false;
            }
        }


    }
}
