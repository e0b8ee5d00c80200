/*
 * Holds one alert for the case server as settable properties with no logic, carrying the device's
 * identity, the event's details and the device groups together.
 */
namespace Torritix.Services.Ph.Ome.WebCaseGenerationETorritix
{
    /// <summary>
    /// An alert sent to the case server.
    /// </summary>
    public class AlertDataType
    {
        public string ServiceTag { get; set; }
        public string DeviceIP { get; set; }
        public string DeviceModel { get; set; }
        public string DeviceName { get; set; }
        public string DeviceType { get; set; }
        public string EventSource { get; set; }
        /// <summary>
        /// A plain bool that defaults to false; unlike the device upload type, it has no companion
        /// flag saying whether it was set.
        /// </summary>
        public bool DiagnosticsOptIn { get; set; }
        public string EventId { get; set; }
        public string TrapId { get; set; }
        public string Message { get; set; }
        public string OS { get; set; }
        public string Severity { get; set; }
        /// <summary>
        /// Kept as a string, so nothing here parses or checks its format.
        /// </summary>
        public string Timestamp { get; set; }
        /// <summary>
        /// Stays null until assigned; no empty array is created by default.
        /// </summary>
        public DeviceGroupRequestType[] DeviceGroupInfo { get; set; }
    }
}
