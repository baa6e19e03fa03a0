using System.Threading.Tasks;
using TalveTro.Entity.Models.DTO;

namespace TalveTro.Service.Contracts
{
    /// <summary>
    /// The vendor's web API, called with the session's bearer token.
    /// </summary>
    public interface IDialerToServerService
    {
        Task<ProfileReply> GetUserProfile();

        /// <summary>The VPN user's password (encoded; see Descifrar.Manager) for a VPN username.</summary>
        Task<LoginReply> GetAuthenticationKeyByUserName(string username, string uuid);

        Task<ForceUpdateReply> GetForceUpdate();

        Task<TicketReply> CreateTicketInZendesk(string comment, string subject);

        Task<SetupDevicesReply> GetSetupOtherDevices();

        Task<DedicatedIPConnectionReply> GetDedicatedIPConnectionDetail(string dedicatedIp);

        Task<BaseReply> KillDedicatedIpSession(string dedicatedIp);
    }
}
