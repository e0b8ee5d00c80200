using System.Collections.Generic;
using System.Xml.Serialization;

namespace Torritix.Services.Ph.Ome.DeviceFiltering
{
    /// <summary>
    /// The root of DeviceFilter.xml: the supported device families and the supported iDRAC system ids.
    /// </summary>
    [XmlRoot("Devices")]
    public class Devices
    {
        [XmlElement("Device")]
        public List<DevicesDevice> Device { get; set; }

        [XmlElement("SysIdGenMapper")]
        public List<SysIdGenMapper> SysIdGenMapper { get; set; }
    }
}
