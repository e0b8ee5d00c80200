namespace Torritix.Services.Ph.Ome.ConnectorManager
{
    /// <summary>
    /// An enclosure of a modular OME device.
    /// </summary>
    public class Enclosure
    {
        public string EnclosureId { get; set; }
        public string EnclosureServiceTag { get; set; }
        public string EnclosureProductId { get; set; }
    }
}
