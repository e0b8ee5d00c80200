using System;

namespace Torritix.Services.PHome.Objects.Persistable
{
    /// <summary>
    /// What the service knows of one device: its identity in OME, its case and warranty and
    /// the state of its diagnostics. The service tag is unique.
    /// </summary>
    public class AssetOverview
    {
        public int Id { get; set; }
        public string ServiceTag { get; set; }
        public string IPAddress { get; set; }
        public string Model { get; set; }
        public string EventSource { get; set; }
        public string OSName { get; set; }
        public string DeviceType { get; set; }
        public string DeviceTypeDescription { get; set; }
        public string DiagsToolType { get; set; }
        public string DeviceId { get; set; }
        public string DiagnosticStatus { get; set; }
        public DateTime? LastDiagnosticRunTime { get; set; }
        public string WarrantyStatus { get; set; }
        public string CaseStatus { get; set; }
        public string CaseId { get; set; }
        public string CaseTitle { get; set; }
        public DateTime? CaseCreationDate { get; set; }
        public string CaseOverviewCaseStatus { get; set; }
        public DateTime? LastTimeCaseOverviewUpdated { get; set; }
        public DateTime? LastUploadTime { get; set; }
    }
}
