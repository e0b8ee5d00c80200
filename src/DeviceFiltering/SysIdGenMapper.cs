using System.Xml.Serialization;

namespace Torritix.Services.Ph.Ome.DeviceFiltering
{
    /// <summary>
    /// An iDRAC system id the service supports, with its server generation.
    /// </summary>
    public class SysIdGenMapper
    {
        [XmlAttribute]
        public string SystemId { get; set; }

        [XmlAttribute]
        public string Generation { get; set; }
    }
}
