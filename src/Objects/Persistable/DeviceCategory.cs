namespace Torritix.Services.PHome.Objects.Persistable
{
    /// <summary>
    /// The kind of device a device model is: Server, Storage, Switch or Chassis.
    /// </summary>
    public class DeviceCategory
    {
        /// <summary>
        /// Plain data holder; nothing here validates Id or Name.
        /// </summary>
        public int Id { get; set; }
        public string Name { get; set; }
    }
}
