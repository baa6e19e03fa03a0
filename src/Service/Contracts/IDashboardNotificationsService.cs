using TalveTro.Entity.Models;

namespace TalveTro.Service.Contracts
{
    /// <summary>
    /// The notice shown on the dashboard; null when there is none.
    /// </summary>
    public interface IDashboardNotificationsService
    {
        DashboardNotificationModel GetNotification();
    }
}
