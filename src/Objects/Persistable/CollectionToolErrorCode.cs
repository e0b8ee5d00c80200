namespace Torritix.Services.PHome.Objects.Persistable
{
    /// <summary>
    /// A diagnostic status text and whether it is an error ("Error") or not.
    /// </summary>
    public class CollectionToolErrorCode
    {
        public int Id { get; set; }
        public string Status { get; set; }
        public string ErrorStatus { get; set; }
    }
}
