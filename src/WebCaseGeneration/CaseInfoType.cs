namespace Torritix.Services.Ph.Ome.WebCaseGenerationETorritix
{
    /// <summary>
    /// A case of the case server.
    /// </summary>
    public class CaseInfoType
    {
        public string CaseId { get; set; }
        public string Title { get; set; }
        public string CreatedOn { get; set; }
        public string Status { get; set; }
        public string ServiceTag { get; set; }
    }
}
