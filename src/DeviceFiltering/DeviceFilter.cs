/*
 * Loads the device entries and the system id list once from the XML beside the executable and
 * answers lookups by a linear scan in file order. The IsSupported overloads and the model-based
 * diagnostic lookups all go through one matcher with different criteria; only the type lookup
 * compares the tool type instead.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Xml.Serialization;
using Torritix.Services.PHome.Objects.Persistable;
using Torritix.Services.Ph.Ome.ConnectorManager;

namespace Torritix.Services.Ph.Ome.DeviceFiltering
{
    /// <summary>
    /// Decides from DeviceFilter.xml which devices and alerts the service supports and which
    /// diagnostic tool, with which arguments, each device gets. The first matching entry wins.
    /// </summary>
    public class DeviceFilter
    {
        public const string FileName = "DeviceFilter.xml";
        /// <summary>
        /// The file is read on first use of Instance; if loading throws, Lazy keeps the exception
        /// and every later access rethrows it.
        /// </summary>
        private static readonly Lazy<DeviceFilter> myInstance = new Lazy<DeviceFilter>(() => new DeviceFilter(Path.Combine(AppContext.BaseDirectory, FileName)));
        private readonly List<DevicesDevice> myDevices;

        public DeviceFilter(string file)
        {
            using (FileStream stream = File.OpenRead(file))
            {
                Devices devices = (Devices)new XmlSerializer(typeof(Devices)).Deserialize(stream);
                // A file without Device or SysIdGenMapper elements gives empty lists, so lookups
                // return null instead of throwing.
                myDevices = devices.Device ?? new List<DevicesDevice>();
                sysIdGenMapper = devices.SysIdGenMapper ?? new List<SysIdGenMapper>();
            }
        }

        public static DeviceFilter Instance
        {
            get { return myInstance.Value; }
        }

        /// <summary>The iDRAC system ids the service supports.</summary>
        public List<SysIdGenMapper> sysIdGenMapper { get; private set; }

        private DevicesDevice Find(string model, string eventSource, bool? isIdrac)
        {
            // The pattern is unanchored: X1 matches model AX10, and an empty pattern matches every
            // model. An empty event source on either side and a null iDRAC flag act as wildcards.
            return myDevices.Find(d => Regex.IsMatch(model ?? "", d.Model ?? "", RegexOptions.IgnoreCase)
                && (string.IsNullOrEmpty(eventSource) || string.IsNullOrEmpty(d.EventSource) || d.EventSource == eventSource)
                && (isIdrac == null || d.IsIdrac == isIdrac.Value));
        }

        public DevicesDevice IsSupported(PhoneHomeAlertsResult alert)
        {
            return Find(alert.Model, alert.EnterpriseOID, alert.isIDrac);
        }

        public DevicesDevice IsSupported(PhoneHomeAssetsResult asset)
        {
            return Find(asset.Model, null, asset.isIDrac);
        }

        public DevicesDevice IsSupported(AssetOverview asset)
        {
            // Matches on the stored event source and ignores the iDRAC flag.
            return Find(asset.Model, asset.EventSource, null);
        }

        public DevicesDevice GetDiagnosticForEventSourceAndModel(string eventSource, string model)
        {
            return Find(model, eventSource, null);
        }

        public DevicesDevice GetDiagnosticForModel(string model)
        {
            return Find(model, null, null);
        }

        public DevicesDevice GetDiagnosticForType(string diagnosticType)
        {
            return myDevices.Find(d => d.Diagnostic != null && string.Equals(d.Diagnostic.Type, diagnosticType, StringComparison.OrdinalIgnoreCase));
        }
    }
}
