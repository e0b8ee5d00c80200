/*
 * Checks the device filter and the alert filter, both reached through static Instance objects.
 * Each device family must resolve to one entry, whether it is looked up from an alert, an asset
 * result or a stored AssetOverview. Unknown models or event sources must yield null. FilterAlerts
 * removes non-admitted alerts from the passed list in place. One test builds its own AlertFilter
 * from a policy file that has no policies.
 */
using System.Collections.Generic;
using System.IO;
using Torritix.Services.PHome.Objects.Persistable;
using Torritix.Services.Ph.Ome.AlertFiltering;
using Torritix.Services.Ph.Ome.ConnectorManager;
using Torritix.Services.Ph.Ome.DeviceFiltering;
using Xunit;

namespace PhomeService.Tests
{
    [Collection("Service")]
    public class FilterTests
    {
        /// <summary>
        /// The first two rows share a model and differ only in event source and iDRAC flag, and
        /// they expect different tools for that one server model.
        /// </summary>
        [Theory]
        [InlineData("PowerEdge R720", "1.3.6.1.4.1.674.10892.1", false, "DSET", "Server")]
        [InlineData("PowerEdge R720", "1.3.6.1.4.1.674.10892.5", true, "LASSO", "Server")]
        [InlineData("EqualLogic PS6100", "1.3.6.1.4.1.12740", false, "LASSO", "Storage")]
        [InlineData("PowerEdge M1000e", "1.3.6.1.4.1.674.10892.2", false, "LASSO", "Chassis")]
        [InlineData("Dell Networking S4810", "1.3.6.1.4.1.6027.3.1", false, "LASSO", "Switch")]
        public void EachFamilyResolvesToItsTool(string model, string eventSource, bool isIdrac, string tool, string type)
        {
            // The three overloads read different fields: the alert carries model, enterprise OID
            // and the iDRAC flag, the asset result has no OID, and the overview carries the OID as
            // EventSource with no iDRAC flag.
            DevicesDevice fromAlert = DeviceFilter.Instance.IsSupported(new PhoneHomeAlertsResult { Model = model, EnterpriseOID = eventSource, isIDrac = isIdrac });
            DevicesDevice fromAsset = DeviceFilter.Instance.IsSupported(new PhoneHomeAssetsResult { Model = model, isIDrac = isIdrac });
            DevicesDevice fromOverview = DeviceFilter.Instance.IsSupported(new AssetOverview { Model = model, EventSource = eventSource });

            Assert.Equal(tool, fromAlert.Diagnostic.Type);
            Assert.Equal(type, fromAlert.Type);
            // Assert.Same requires the very same entry object, so all three lookups must land on
            // one shared instance, not on equal copies.
            Assert.Same(fromAlert, fromAsset);
            Assert.Same(fromAlert, fromOverview);
        }

        [Fact]
        public void ModelNoEntryMatchesIsNotSupported()
        {
            Assert.Null(DeviceFilter.Instance.IsSupported(new PhoneHomeAssetsResult { Model = "Toaster 3000" }));
            // A known model with an unknown enterprise OID is still unsupported, so the OID takes
            // part in matching alerts.
            Assert.Null(DeviceFilter.Instance.IsSupported(new PhoneHomeAlertsResult { Model = "PowerEdge R720", EnterpriseOID = "1.3.6.1.4.1.9999" }));
        }

        [Fact]
        public void SwitchModelAndDsetTypeFindTheirEntries()
        {
            Assert.Equal("Switch", DeviceFilter.Instance.GetDiagnosticForModel("Switch").Type);
            Assert.Equal("DSET", DeviceFilter.Instance.GetDiagnosticForType("DSET").Diagnostic.Type);
            // sysIdGenMapper is read directly as a public collection; the test only needs some
            // entry with SystemId "1280".
            Assert.Contains(DeviceFilter.Instance.sysIdGenMapper, m => m.SystemId == "1280");
        }

        private static PhoneHomeAlertsResult Alert(int id, string oid, int trap)
        {
            // All alerts share one service tag; only the id, the enterprise OID and the specific
            // trap number vary.
            return new PhoneHomeAlertsResult { AlertId = id, ServiceTag = "FLT0001", EnterpriseOID = oid, SpecificOID = trap };
        }

        [Fact]
        public void FilterAlertsKeepsOnlyAdmittedAlerts()
        {
            List<PhoneHomeAlertsResult> alerts = new List<PhoneHomeAlertsResult> { Alert(1, "1.3.6.1.4.1.674.10892.1", 1104), Alert(2, "1.3.6.1.4.1.674.10892.1", 1), Alert(3, "1.3.6.1.4.1.12740", 1) };

            AlertFilter.Instance.FilterAlerts(alerts);

            // Reading the same list back shows FilterAlerts changed it in place: alert 2 (same OID
            // as alert 1, trap 1) is dropped, and alerts 1 and 3 keep their order.
            Assert.Equal(new[] { 1, 3 }, alerts.ConvertAll(a => a.AlertId));
            // After filtering, alerts[0] is alert 1, whose policy is expected to describe a fan
            // failure.
            Assert.Equal("Fan failure", AlertFilter.Instance.GetAlertPolicy(alerts[0]).Description);
        }

        [Fact]
        public void SwitchAlertIsAdmittedByBothFiles()
        {
            PhoneHomeAlertsResult alert = Alert(4, "1.3.6.1.4.1.6027.3.1", 1);
            alert.Model = "Dell Networking S4810";
            List<PhoneHomeAlertsResult> alerts = new List<PhoneHomeAlertsResult> { alert };

            AlertFilter.Instance.FilterAlerts(alerts);

            // The alert must survive FilterAlerts and also resolve through DeviceFilter to the
            // Switch entry.
            Assert.Single(alerts);
            Assert.Equal("Switch", DeviceFilter.Instance.IsSupported(alert).Type);
        }

        [Fact]
        public void PolicyFileWithoutPolicyKeepsNoAlert()
        {
            // A fresh temp file holding only an empty Policies root; with no policy to match,
            // FilterAlerts is expected to empty the list.
            string file = Path.GetTempFileName();
            File.WriteAllText(file, "<Policies />");
            List<PhoneHomeAlertsResult> alerts = new List<PhoneHomeAlertsResult> { Alert(1, "1.3.6.1.4.1.674.10892.1", 1104) };

            new AlertFilter(file).FilterAlerts(alerts);

            Assert.Empty(alerts);
        }
    }
}
