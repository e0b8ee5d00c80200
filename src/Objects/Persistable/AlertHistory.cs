using System;

namespace Torritix.Services.PHome.Objects.Persistable
{
    /// <summary>
    /// The time of one received alert, counted for the event-storm mode.
    /// </summary>
    public class AlertHistory
    {
        public int Id { get; set; }
        public DateTime FireTime { get; set; }
    }
}
