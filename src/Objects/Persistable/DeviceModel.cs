namespace Torritix.Services.PHome.Objects.Persistable
{
    /// <summary>
    /// A device model (WINDOWS, IDRAC7, EQUALLOGIC, ...) or credential profile, with its periodic
    /// collection schedule, its kind of device and its model level credentials.
    /// </summary>
    public class DeviceModel
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public SchedulePolicy SchedulePolicy { get; set; }
        public DeviceCategory DeviceType { get; set; }
        public Credential Credentials { get; set; }
    }
}
