/*
 * Holds one alert as read from the OME REST alerts list. Its fields feed the alert filter
 * (EnterpriseOID and SpecificOID form the event id), the alert comparer (ServiceTag and AlertId)
 * and the device filter (Model, EnterpriseOID and isIDrac).
 */
using System;

namespace Torritix.Services.Ph.Ome.ConnectorManager
{
    /// <summary>
    /// An alert of the OME console with the device it came from.
    /// </summary>
    public class PhoneHomeAlertsResult
    {
        public int AlertId { get; set; }
        public DateTime? DateTime { get; set; }
        public string DeviceId { get; set; }
        public string Device { get; set; }
        public string ServiceTag { get; set; }
        public string IPAddress { get; set; }
        public string Model { get; set; }
        public string OS { get; set; }
        public int DeviceTypeId { get; set; }
        public DeviceType DeviceType { get; set; }
        public bool isIDrac { get; set; }
        public string NodeId { get; set; }
        public string EnterpriseOID { get; set; }
        /// <summary>
        /// Null leaves the extracted event id ending in a bare dot.
        /// </summary>
        public int? SpecificOID { get; set; }
        public string Message { get; set; }
        public string Severity { get; set; }
    }
}
