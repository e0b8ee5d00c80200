namespace Torritix.Services.PHome.Objects.Persistable
{
    /// <summary>
    /// The credentials, and their device property, of one device model in one group.
    /// </summary>
    public class GroupCredentialMapper
    {
        public int Id { get; set; }
        public GroupInformation Group { get; set; }
        public DeviceModel DeviceModel { get; set; }
        public Credential Credential { get; set; }
        public DeviceProperties DeviceProperty { get; set; }
    }
}
