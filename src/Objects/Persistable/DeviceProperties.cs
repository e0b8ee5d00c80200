namespace Torritix.Services.PHome.Objects.Persistable
{
    /// <summary>
    /// A named value (EnablePassword, CommunityString, ...) of an asset or of a device model.
    /// </summary>
    public class DeviceProperties
    {
        public int DevicePropertyID { get; set; }
        public string Name { get; set; }
        public string Value { get; set; }
        public int? AssetId { get; set; }
        public int? DeviceModelId { get; set; }
    }
}
