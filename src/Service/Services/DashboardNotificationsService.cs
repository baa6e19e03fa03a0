using System;
using System.Net;
using System.Threading.Tasks;
using TalveTro.Common.Logging;
using TalveTro.Entity.Models;
using TalveTro.Service.Contracts;

namespace TalveTro.Service.Services
{
    /// <summary>
    /// The dashboard's notice for the signed-in account, asked of the web API. The dashboard asks
    /// on its UI thread, so the wait is short; when the server can't answer in time the last notice
    /// it gave is kept.
    /// </summary>
    public class DashboardNotificationsService : IDashboardNotificationsService
    {
        private static readonly TimeSpan ReplyTimeout = TimeSpan.FromSeconds(5);
        private readonly DialerToServerService _dialer;
        private DashboardNotificationModel _last;

        public DashboardNotificationsService(DialerToServerService dialer)
        {
            _dialer = dialer;
        }

        public DashboardNotificationModel GetNotification()
        {
            try
            {
                var request = Task.Run(() => _dialer.GetDashboardNotification());
                if (request.Wait(ReplyTimeout) && request.Result.header.response_code == (int)HttpStatusCode.OK)
                {
                    _last = request.Result.body;
                }
            }
            catch (Exception ex)
            {
                DiagnosticLog.Warning(ex, "Dashboard notification not fetched");
            }
            return _last;
        }
    }
}
