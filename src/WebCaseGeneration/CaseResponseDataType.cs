namespace Torritix.Services.Ph.Ome.WebCaseGenerationETorritix
{
    /// <summary>
    /// The case server's answer to one alert: the case, its status and the device's warranty.
    /// </summary>
    public class CaseResponseDataType
    {
        public string ServiceTag { get; set; }
        public CaseStatusType CaseStatus { get; set; }
        public WarrantyStatusType WarrantyStatus { get; set; }
        public CaseInfoType[] CaseInfos { get; set; }
    }
}
