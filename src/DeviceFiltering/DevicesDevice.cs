using System.Xml.Serialization;

namespace Torritix.Services.Ph.Ome.DeviceFiltering
{
    /// <summary>
    /// One supported device family of DeviceFilter.xml: the model text it matches (a regular
    /// expression, ignoring case), the event source of its alerts, whether it is reached through
    /// its iDRAC only, and the diagnostic tool it gets.
    /// </summary>
    public class DevicesDevice
    {
        [XmlAttribute]
        public string Type { get; set; }

        [XmlAttribute]
        public string Description { get; set; }

        [XmlAttribute]
        public string EventSource { get; set; }

        [XmlAttribute]
        public string SystemTypeDelta { get; set; }

        [XmlAttribute]
        public string Model { get; set; }

        [XmlAttribute]
        public bool IsIdrac { get; set; }

        [XmlElement]
        public DevicesDeviceDiagnostic Diagnostic { get; set; }
    }
}
