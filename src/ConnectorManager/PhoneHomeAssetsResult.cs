/*
 * Holds one device as read from the OME REST devices list; the device filter matches it on Model
 * and isIDrac only, with no event source.
 */
namespace Torritix.Services.Ph.Ome.ConnectorManager
{
    /// <summary>
    /// A device of the OME console.
    /// </summary>
    public class PhoneHomeAssetsResult
    {
        public string DeviceId { get; set; }
        public string Name { get; set; }
        public string ServiceTag { get; set; }
        public string Model { get; set; }
        public string OS { get; set; }
        public int? DeviceTypeId { get; set; }
        public DeviceType DeviceType { get; set; }
        public bool isIDrac { get; set; }
        public string SystemId { get; set; }
        public string NodeId { get; set; }
    }
}
