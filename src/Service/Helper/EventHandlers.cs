using TalveTro.Entity.Models;

namespace TalveTro.Service.Helper
{
    public static class EventHandlers
    {
        /// <summary>A change of the tunnel's state or counters.</summary>
        public delegate void CustomStatusEvent(StatusModel status);
    }
}
