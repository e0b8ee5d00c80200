using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using Torritix.Services.Ph.Ome.ConnectorManager;

namespace Torritix.Services.Ph.Ome.AlertFiltering
{
    /// <summary>
    /// Decides from AlertFilter.xml which alerts go on to the case server.
    /// </summary>
    public class AlertFilter
    {
        public const string FileName = "AlertFilter.xml";
        private static readonly Lazy<AlertFilter> myInstance = new Lazy<AlertFilter>(() => new AlertFilter(Path.Combine(AppContext.BaseDirectory, FileName)));
        private readonly List<PoliciesPolicy> myPolicies;

        public AlertFilter(string file)
        {
            using (FileStream stream = File.OpenRead(file))
            {
                myPolicies = ((Policies)new XmlSerializer(typeof(Policies)).Deserialize(stream)).Policy ?? new List<PoliciesPolicy>();
            }
        }

        public static AlertFilter Instance
        {
            get { return myInstance.Value; }
        }

        /// <summary>An alert's event id: its enterprise OID and its specific trap number, joined by a dot.</summary>
        public static string ExtractEventId(PhoneHomeAlertsResult alert)
        {
            return alert.EnterpriseOID + "." + (alert.SpecificOID.HasValue ? alert.SpecificOID.Value.ToString() : "");
        }

        public PoliciesPolicy GetAlertPolicy(PhoneHomeAlertsResult alert)
        {
            string eventId = ExtractEventId(alert);
            return myPolicies.Find(p => string.Equals(p.EventId, eventId, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>Removes, in place, the alerts no policy admits.</summary>
        public void FilterAlerts(List<PhoneHomeAlertsResult> alerts)
        {
            alerts.RemoveAll(alert => GetAlertPolicy(alert) == null);
        }
    }
}
