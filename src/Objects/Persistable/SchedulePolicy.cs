namespace Torritix.Services.PHome.Objects.Persistable
{
    /// <summary>
    /// The periodic collection schedule of a device model: a Quartz cron string; empty means off.
    /// </summary>
    public class SchedulePolicy
    {
        public int Id { get; set; }
        public string CronString { get; set; }
    }
}
