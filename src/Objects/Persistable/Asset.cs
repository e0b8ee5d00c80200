namespace Torritix.Services.PHome.Objects.Persistable
{
    /// <summary>
    /// A device the service manages: its overview, its device model and its own credentials.
    /// </summary>
    public class Asset
    {
        public int Id { get; set; }
        public DeviceModel DeviceModel { get; set; }
        public AssetOverview AssetOverview { get; set; }
        public Credential Credentials { get; set; }

        /// <summary>True once the group's contacts were told that the device failed validation.</summary>
        public bool NotificationStatus { get; set; }
    }
}
