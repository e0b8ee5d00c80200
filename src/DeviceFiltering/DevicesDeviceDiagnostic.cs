using System.Xml.Serialization;

namespace Torritix.Services.Ph.Ome.DeviceFiltering
{
    /// <summary>
    /// The diagnostic tool of a device family (DSET or LASSO) and the format strings of its arguments.
    /// </summary>
    public class DevicesDeviceDiagnostic
    {
        [XmlAttribute]
        public string Type { get; set; }

        [XmlAttribute]
        public string DeviceType { get; set; }

        [XmlAttribute]
        public string Arguments { get; set; }

        [XmlAttribute]
        public string OptionalArgs { get; set; }

        [XmlAttribute]
        public string OptionalProxyAddressArgs { get; set; }

        [XmlAttribute]
        public string OptionalProxyCredentailsArgs { get; set; }
    }
}
