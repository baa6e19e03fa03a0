using System.Configuration;

namespace TalveTro.Service.Helper
{
    /// <summary>
    /// The app's user settings file (user.config), read and written under the app's own settings
    /// section, so the values here are the ones the app's Properties.Settings holds. Reads go to
    /// the file each time and writes are saved at once, so that a write through either side is
    /// seen by the other.
    /// </summary>
    public sealed class SettingsStore : ApplicationSettingsBase
    {
        /// <summary>The section of the app's settings class in user.config.</summary>
        public const string AppSettingsSection = "TalveTro.App.Properties.Settings";

        public static SettingsStore Default { get; } = new SettingsStore();

        private readonly object _sync = new object();

        public override SettingsContext Context
        {
            get
            {
                SettingsContext context = base.Context;
                context["GroupName"] = AppSettingsSection;
                return context;
            }
        }

        [UserScopedSetting, DefaultSettingValue("")]
        public string Username { get => Get<string>(); set => Set(value); }

        [UserScopedSetting, DefaultSettingValue("")]
        public string Password { get => Get<string>(); set => Set(value); }

        [UserScopedSetting, DefaultSettingValue("")]
        public string AuthenticationJson { get => Get<string>(); set => Set(value); }

        [UserScopedSetting, DefaultSettingValue("")]
        public string LoginMethod { get => Get<string>(); set => Set(value); }

        [UserScopedSetting, DefaultSettingValue("False")]
        public bool IsUserloginWithAuthAfterUpdate { get => Get<bool>(); set => Set(value); }

        /// <summary>The web API; the default is a server on this machine.</summary>
        [UserScopedSetting, DefaultSettingValue("http://127.0.0.1:5080/")]
        public string ApiBaseURL { get => Get<string>(); set => Set(value); }

        /// <summary>The OAuth2 sign-in server; the default is a server on this machine, over https because
        /// the in-app browser loads only https pages.</summary>
        [UserScopedSetting, DefaultSettingValue("https://127.0.0.1:5443/")]
        public string OAuth2BaseURL { get => Get<string>(); set => Set(value); }

        [UserScopedSetting, DefaultSettingValue("talvetro-windows")]
        public string OAuth2ClientId { get => Get<string>(); set => Set(value); }

        private T Get<T>([System.Runtime.CompilerServices.CallerMemberName] string name = null)
        {
            lock (_sync)
            {
                Reload();
                return (T)this[name];
            }
        }

        private void Set(object value, [System.Runtime.CompilerServices.CallerMemberName] string name = null)
        {
            lock (_sync)
            {
                this[name] = value;
                Save();
            }
        }
    }
}
