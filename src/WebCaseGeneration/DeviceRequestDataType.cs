/*
 * Carries one device for the case server as plain settable properties with no logic.
 */
namespace Torritix.Services.Ph.Ome.WebCaseGenerationETorritix
{
    /// <summary>
    /// A device uploaded to the case server.
    /// </summary>
    public class DeviceRequestDataType
    {
        public string ServiceTag { get; set; }
        public string DeviceIP { get; set; }
        public string DeviceModel { get; set; }
        public string DeviceName { get; set; }
        public string DeviceType { get; set; }
        public bool DiagnosticsOptIn { get; set; }
        /// <summary>
        /// DiagnosticsOptIn is a bool that defaults to false, so only this flag tells an explicit
        /// false from a value never set.
        /// </summary>
        public bool DiagnosticsOptInSpecified { get; set; }
        public string OS { get; set; }
        public DeviceGroupRequestType[] DeviceGroupInfo { get; set; }
    }
}
