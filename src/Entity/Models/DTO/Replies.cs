using System.Collections.Generic;
using TalveTro.Entity.Models;

namespace TalveTro.Entity.Models.DTO
{
    /// <summary>The header every web API reply carries.</summary>
    public class Header
    {
        public int response_code { get; set; }
        public string message { get; set; }
    }

    /// <summary>A web API reply with only a header (e.g. killing a dedicated IP session).</summary>
    public class BaseReply
    {
        public Header header { get; set; }
    }

    public class Reply<TBody> : BaseReply
    {
        public TBody body { get; set; }
    }

    public class ProfileReply : Reply<ProfileBody> { }

    /// <summary>The signed-in account (user/profile).</summary>
    public class ProfileBody
    {
        public string Name { get; set; }
        public string Username { get; set; }
        public string Email { get; set; }
        public string ClientId { get; set; }
        public string ClientName { get; set; }
        public string ClientType { get; set; }
        /// <summary>The sign-in method, compared with LoginMethod's names.</summary>
        public string Method { get; set; }
        /// <summary>The account status, compared with UserStatusCode's names.</summary>
        public string Status { get; set; }
        public string BillingCycle { get; set; }
        public string ExpiryDate { get; set; }
        public int DaysRemaining { get; set; }
        public bool GracePeriod { get; set; }
        public int? DesiredOutcome { get; set; }
        public string VPNUsername { get; set; }
        public List<VpnUsername> VPNUsers { get; set; }
        public DedicatedIpDetail DedicatedIpDetail { get; set; }
        public List<ActiveAddon> ActiveAddons { get; set; }
    }

    /// <summary>The VPN key of one VPN user (user/accountinfo).</summary>
    public class LoginReply : Reply<LoginBody> { }

    public class LoginBody
    {
        /// <summary>The VPN user's password, encrypted for transport.</summary>
        public string password { get; set; }
    }

    public class VpnUsername
    {
        public string username { get; set; }
        public string status { get; set; }
        public string expiry_reason { get; set; }
        public bool is_selected { get; set; }
    }

    public class DedicatedIpDetail
    {
        public string ip { get; set; }
        public string iso { get; set; }
        public List<DedicatedIpHost> hosts { get; set; }
    }

    public class DedicatedIpHost
    {
        public string protocol { get; set; }
        public string dns { get; set; }
        public string server_type { get; set; }
    }

    /// <summary>An add-on of the account (e.g. a dedicated IP).</summary>
    public class ActiveAddon : NotifyModel
    {
        private string _addonText;

        public string Slug { get; set; }
        public string Title { get; set; }
        public string Expiry { get; set; }
        /// <summary>The line the profile screen shows, built from Title and Expiry.</summary>
        public string AddonText { get => _addonText; set => Set(ref _addonText, value); }
        public string AddonText_AutomationId { get; set; }
    }

    public class ForceUpdateReply : Reply<ForceUpdateBody> { }

    public class ForceUpdateBody
    {
        public string version { get; set; }
        /// <summary>1 when the update is forced.</summary>
        public int forcedVersion { get; set; }
        public string release_note_url { get; set; }
        public string app_binary_url { get; set; }
        /// <summary>The installer's hash, checked before it is started.</summary>
        public string application_hash { get; set; }
    }

    public class TicketReply : Reply<TicketBody> { }

    public class TicketBody
    {
        public string status { get; set; }
        public string ticket_id { get; set; }
    }

    public class SetupDevicesReply : Reply<SetupDevicesBody> { }

    public class SetupDevicesBody
    {
        public List<SetupDevice> setup_devices { get; set; }
    }

    public class SetupDevice
    {
        public string title { get; set; }
        public string light_x1 { get; set; }
        public string url { get; set; }
    }

    public class DedicatedIPConnectionReply : Reply<DedicatedIPConnectionBody> { }

    public class DedicatedIPConnectionBody
    {
        public bool connected { get; set; }
    }

    /// <summary>An error's texts and action, as in ErrorMessages/&lt;code&gt;.json.</summary>
    public class GeneralErrors
    {
        public int Code { get; set; }
        public string Domain { get; set; }
        public string Title { get; set; }
        public string Message { get; set; }
        public string Action { get; set; }
        public string Cta { get; set; }
        public string SecondaryCta { get; set; }
        public string Url { get; set; }
    }

    /// <summary>Declared by the app for Common.generalErrors, which no code reads or sets.</summary>
    public class ErrorModel
    {
    }
}
