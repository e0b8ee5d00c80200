namespace Torritix.Services.PHome.Objects.Persistable
{
    /// <summary>
    /// Puts an asset in a group.
    /// </summary>
    public class GroupAssetMapper
    {
        public int Id { get; set; }
        public GroupInformation Group { get; set; }
        public Asset Asset { get; set; }
    }
}
