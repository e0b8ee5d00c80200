namespace Torritix.Services.PHome.Objects.Persistable
{
    /// <summary>
    /// The service tag the case server gave for a switch's serial number.
    /// </summary>
    public class SerialNumberServiceTagMapper
    {
        public int Id { get; set; }
        public string DeviceName { get; set; }
        public string ServiceTag { get; set; }
        /// <summary>
        /// Holds the full DeviceModel object, not just a key to it.
        /// </summary>
        public DeviceModel DeviceModel { get; set; }
        public string SerialNumber { get; set; }
    }
}
