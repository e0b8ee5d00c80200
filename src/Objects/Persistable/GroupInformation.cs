namespace Torritix.Services.PHome.Objects.Persistable
{
    /// <summary>
    /// A group of devices with its contacts.
    /// </summary>
    public class GroupInformation
    {
        public int GroupId { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string PrimaryContactEmail { get; set; }
        public string SecondaryContactEmail { get; set; }
        public bool IsDefault { get; set; }
    }
}
