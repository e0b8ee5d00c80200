namespace Torritix.Services.Ph.Ome.ConnectorManager
{
    /// <summary>
    /// The serial number of one switch unit of an OME device.
    /// </summary>
    public class SwitchDeviceSerialNumber
    {
        public string DeviceId { get; set; }
        public string SwitchRole { get; set; }
        public int SwitchIndex { get; set; }
        public string SwitchSerialNumber { get; set; }
    }
}
