using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Torritix.Services.PHome.ETorritixAPIManager;
using Torritix.Services.PHome.Jobs;
using Torritix.Services.PHome.Objects.Persistable;
using Torritix.Services.PHome.Scheduler;
using Torritix.Services.PHome.Setting;
using Torritix.Services.Ph.Ome.ConnectorManager;
using Torritix.Services.Ph.Ome.Persistence;
using Torritix.Services.Ph.Ome.PhomePluginWindowsService.Jobs;
using Xunit;

namespace PhomeService.Tests
{
    /// <summary>
    /// Membership in the "Service" xUnit collection keeps these tests from running in parallel with
    /// the other classes in it and gives them one shared ServiceFixture, which matters because they
    /// all change the same singletons.
    /// </summary>
    [Collection("Service")]
    public class CaseServerJobsTests
    {
        private readonly ServiceFixture myFixture;
        private readonly PersistenceManager myPm = PersistenceManager.GetInstance();

        public CaseServerJobsTests(ServiceFixture fixture)
        {
            myFixture = fixture;
        }

        private static object Alert(int id, string tag, string model, string os, string oid, int trap, int type, string nodeId = null)
        {
            return new { alertId = id, dateTime = DateTime.Now.ToString("s"), deviceId = "d" + tag, device = "10.2.0." + id, serviceTag = tag, ipAddress = "10.2.0." + id, model, os, deviceTypeId = type, deviceType = type, isIDrac = false,
                enterpriseOID = oid, specificOID = trap, message = "Fan 1 failed", severity = "Critical", nodeId };
        }

        /// <summary>Opens a case on the case server stand-in the way an alert does.</summary>
        private void OpenCase(string serviceTag)
        {
            myFixture.Server.CaseServer.Handle("POST", "/alerts", new JsonArray(new JsonObject { ["ServiceTag"] = serviceTag, ["DeviceModel"] = "PowerEdge R720", ["EventId"] = "1", ["Message"] = "test" }).ToJsonString());
        }

        /// <summary>
        /// Five alerts straddle the stored LastAlertID of 100. 99 is at or below it, 101 and 102
        /// belong to known assets, 103 has no asset and 104 is a new device. The expected outcomes
        /// are that 99 and 103 get no overview, 104 is recorded under the LINUX model, and
        /// LastAlertID moves up to 104.
        /// </summary>
        [Fact]
        public void OmeQueryJobSendsNewAlertsAndStoresCasesAndWarranty()
        {
            // known devices: their validation does not run concurrently with the job
            ServiceFixture.AddAsset("OMQ0101", "PowerEdge R730", "Windows Server 2016", "WINDOWS", "Server", "DSET", "10.2.0.101");
            ServiceFixture.AddAsset("OMQ0102", "EqualLogic PS6210", "", "EQUALLOGIC", "Storage", "LASSO", "10.2.0.102");
            // LastAlertReadTime is set to now and LastAlertID to 100, so only ids above 100 count
            // as new for this run.
            Settings settings = Settings.GetInstance();
            settings.LastAlertReadTime = DateTime.Now.ToString();
            settings.LastAlertID = 100;
            // The scheduler is started here and in the multi-node test, the two tests that wait
            // for diagnostics after the job.
            ScheduleManager.GetInstance().Start();
            // The warranty strings map to the stored statuses asserted below:
            // WARRANTY_NOT_ENTITLED becomes NOTENTITLED and WARRANTY_ACTIVE becomes VALID.
            myFixture.WriteData(new
            {
                alerts = new[]
                {
                    Alert(99, "OMQ0099", "PowerEdge R730", "Windows Server 2016", "1.3.6.1.4.1.674.10892.1", 1104, 1),
                    Alert(101, "OMQ0101", "PowerEdge R730", "Windows Server 2016", "1.3.6.1.4.1.674.10892.1", 1104, 1),
                    Alert(102, "OMQ0102", "EqualLogic PS6210", "", "1.3.6.1.4.1.12740", 1, 5),
                    Alert(103, "OMQ0103", "PowerEdge R730", "Windows Server 2016", "1.3.6.1.4.1.674.10892.1", 7, 1),
                    Alert(104, "OMQ0104", "PowerEdge R640", "Red Hat Enterprise Linux 8", "1.3.6.1.4.1.674.10892.1", 1354, 1)
                },
                warranties = new { OMQ0101 = "WARRANTY_NOT_ENTITLED", OMQ0102 = "WARRANTY_ACTIVE", OMQ0104 = "WARRANTY_ACTIVE" }
            });

            new OMEQueryJob().Execute();

            // The run must end on the highest id it read, 104, even though alert 103 led to no
            // stored device.
            Assert.Equal(104, settings.LastAlertID);
            Assert.Null(myPm.GetAssetOverviewForServiceTag("OMQ0099"));
            Assert.Null(myPm.GetAssetOverviewForServiceTag("OMQ0103"));
            Assert.Equal("LINUX", myPm.GetAssetForServiceTag("OMQ0104").DeviceModel.Name);
            Assert.Equal("NOTENTITLED", myPm.GetAssetOverviewForServiceTag("OMQ0101").WarrantyStatus);
            AssetOverview array = myPm.GetAssetOverviewForServiceTag("OMQ0102");
            Assert.Equal("VALID", array.WarrantyStatus);
            Assert.Equal("FOUND_CASE", array.CaseStatus);
            Assert.Equal(array.CaseId, (string)myFixture.Server.CaseServer.Cases.Single(c => (string)c["ServiceTag"] == "OMQ0102")["CaseId"]);
            // Only a lower bound is checked, because the AlertHistory table is shared with the
            // collection's other tests.
            Assert.True(myPm.Get<AlertHistory>().Count >= 3);
            // not entitled: diagnostics only; without credentials the run ends as a failed collection
            Assert.True(ServiceFixture.WaitFor(() => myPm.GetAssetOverviewForServiceTag("OMQ0101").DiagnosticStatus == "failedCollection"));
        }

        [Fact]
        public void OmeQueryJobSendsAgainTheAlertsOfAPageThatFailed()
        {
            // Range(301, 11) gives ids 301 to 311, and so tags PAG0301 to PAG0311. Substring(4)
            // takes the number after "PAG0", so PAG0301 gets address suffix 301.
            string[] tags = Enumerable.Range(301, 11).Select(id => "PAG0" + id).ToArray();
            foreach (string tag in tags)
            {
                ServiceFixture.AddAsset(tag, "PowerEdge R730", "Windows Server 2016", "WINDOWS", "Server", "DSET", "10.2.0." + tag.Substring(4));
            }
            Settings settings = Settings.GetInstance();
            settings.LastAlertReadTime = DateTime.Now.ToString();
            settings.LastAlertID = 300;
            // Alert ids follow the tags by index: i = 0 gives id 301 for PAG0301, and i = 10 gives
            // 311 for PAG0311.
            object[] alerts = tags.Select((tag, i) => Alert(301 + i, tag, "PowerEdge R730", "Windows Server 2016", "1.3.6.1.4.1.674.10892.1", 1104, 1)).ToArray();
            Dictionary<string, object> warranties = tags.ToDictionary(tag => tag, tag => (object)"WARRANTY_ACTIVE");
            // a warranty the case server cannot read fails the second page, the eleventh alert
            warranties["PAG0311"] = 5;
            myFixture.WriteData(new { alerts, warranties });

            new OMEQueryJob().Execute();

            // LastAlertID stays at 300, so the next run reads from 300 again and sends the failed
            // page's alert once more.
            Assert.Equal(300, settings.LastAlertID);

            // With the warranty readable again, the second run is expected to reach 311 and open a
            // case for PAG0311.
            warranties["PAG0311"] = "WARRANTY_ACTIVE";
            myFixture.WriteData(new { alerts, warranties });

            new OMEQueryJob().Execute();

            Assert.Equal(311, settings.LastAlertID);
            Assert.Contains(myFixture.Server.CaseServer.Cases, c => (string)c["ServiceTag"] == "PAG0311");
        }

        [Fact]
        public void DiagnosticsOfAMultiNodeCaseRunOnlyOnItsNodes()
        {
            // The assets carry a node suffix (-1, -2), while the alerts carry the bare tag with
            // nodeId "1" or "2". The assertions look the devices up by the suffixed tags.
            ServiceFixture.AddAsset("FMA0401-1", "PowerEdge FM120x4", "Windows Server 2016", "WINDOWS", "Server", "DSET", "10.2.0.401");
            ServiceFixture.AddAsset("FMB0402-2", "PowerEdge FM120x4", "Windows Server 2016", "WINDOWS", "Server", "DSET", "10.2.0.402");
            Settings settings = Settings.GetInstance();
            settings.LastAlertReadTime = DateTime.Now.ToString();
            settings.LastAlertID = 400;
            ScheduleManager.GetInstance().Start();
            myFixture.WriteData(new
            {
                alerts = new[]
                {
                    Alert(401, "FMA0401", "PowerEdge FM120x4", "Windows Server 2016", "1.3.6.1.4.1.674.10892.1", 1104, 1, "1"),
                    Alert(402, "FMB0402", "PowerEdge FM120x4", "Windows Server 2016", "1.3.6.1.4.1.674.10892.1", 1104, 1, "2")
                },
                warranties = new { FMA0401 = "WARRANTY_NOT_ENTITLED", FMB0402 = "WARRANTY_ACTIVE" }
            });

            new OMEQueryJob().Execute();

            // not entitled: diagnostics only, for the node of FMA0401; FMB0402 has its case
            Assert.True(ServiceFixture.WaitFor(() => myPm.GetAssetOverviewForServiceTag("FMA0401-1").DiagnosticStatus == "failedCollection"));
            // This WaitFor is meant to time out after its short limit of 3 and return false:
            // FMB0402-2 must keep an empty DiagnosticStatus the whole time.
            Assert.False(ServiceFixture.WaitFor(() => myPm.GetAssetOverviewForServiceTag("FMB0402-2").DiagnosticStatus != "", 3));
            Assert.Equal("FOUND_CASE", myPm.GetAssetOverviewForServiceTag("FMB0402-2").CaseStatus);
        }

        [Fact]
        public void ValidationOfANewDeviceKeepsTheCaseOmeQueryJobStored()
        {
            // The validation monitor is initialised so that the device the alert brings in gets
            // validated. With the LINUX credentials mapped below, it is expected to reach
            // CredentialsConfigured.
            DeviceValidationMonitor.Initialize();
            // The credential mapping for the LINUX model in the default group is deleted in
            // finally, so it does not stay in the store for other tests.
            GroupCredentialMapper credentials = new GroupCredentialMapper { Group = myPm.GetDefaultGroup(), DeviceModel = myPm.FindDevicModelByName("LINUX"),
                Credential = new Credential { UserName = "root", Password = ServiceFixture.Encrypt("secret") } };
            myPm.Update(credentials);
            Settings settings = Settings.GetInstance();
            settings.LastAlertReadTime = DateTime.Now.ToString();
            settings.LastAlertID = 200;
            myFixture.WriteData(new
            {
                alerts = new[] { Alert(201, "OMQ0201", "PowerEdge R640", "Red Hat Enterprise Linux 8", "1.3.6.1.4.1.674.10892.1", 1354, 1) },
                warranties = new { OMQ0201 = "WARRANTY_ACTIVE" }
            });
            try
            {
                new OMEQueryJob().Execute();

                Assert.True(ServiceFixture.WaitFor(() => myPm.GetAssetOverviewForServiceTag("OMQ0201").DiagnosticStatus == "CredentialsConfigured"));
                AssetOverview overview = myPm.GetAssetOverviewForServiceTag("OMQ0201");
                Assert.Equal((string)myFixture.Server.CaseServer.Cases.Single(c => (string)c["ServiceTag"] == "OMQ0201")["CaseId"], overview.CaseId);
                Assert.Equal("FOUND_CASE", overview.CaseStatus);
                Assert.Equal("VALID", overview.WarrantyStatus);
            }
            finally
            {
                myPm.Delete(credentials);
            }
        }

        /// <summary>
        /// A row gives the storm flag, the number of recent history rows, the number of new alerts,
        /// the action expected, and how many alerts come back to send, where -1 means send stays
        /// null. Recent history plus new alerts comes to 1, 4, 4 and 2 in the four rows, against
        /// the threshold of 4 set below.
        /// </summary>
        [Theory]
        [InlineData(false, 0, 1, MaintenanceModeAction.UPDATE_HISTORY, -1)]
        [InlineData(false, 1, 3, MaintenanceModeAction.RECEIVE_START, 1)]
        [InlineData(true, 2, 2, MaintenanceModeAction.RECEIVE_REINFORCE, 0)]
        [InlineData(true, 0, 2, MaintenanceModeAction.RECEIVE_END, 2)]
        public void EventStormTransitions(bool inStorm, int history, int newAlerts, MaintenanceModeAction expected, int expectedSent)
        {
            Settings settings = Settings.GetInstance();
            settings.SetValue("EventStormEventCount", "4");
            myPm.DeleteAllAlertHistories();
            // Every row also gets one history row stamped five hours back, besides the given
            // number stamped one minute back.
            myPm.UpdateAlertHistories(Enumerable.Range(0, history).Select(i => new AlertHistory { FireTime = DateTime.Now.AddMinutes(-1) }).ToList());
            myPm.UpdateAlertHistories(new List<AlertHistory> { new AlertHistory { FireTime = DateTime.Now.AddHours(-5) } });
            AlertManager.InEventStormMaintenanceMode = inStorm;
            List<PhoneHomeAlertsResult> alerts = Enumerable.Range(1, newAlerts).Select(i => new PhoneHomeAlertsResult { AlertId = i, ServiceTag = "STORM01" }).ToList();
            List<PhoneHomeAlertsResult> send = null;
            try
            {
                // send is passed by ref and comes back either as the list of alerts to send or
                // still null.
                Assert.Equal(expected, AlertManager.DetermineMaintenanceModeAction(alerts, ref send));
                Assert.Equal(expectedSent, send == null ? -1 : send.Count);
                Assert.Equal(inStorm, AlertManager.InMaintenanceMode);
            }
            finally
            {
                // The storm flag goes back off, the threshold back to 50 and the history is
                // emptied, so the shared singletons do not carry this row's state into the next
                // test.
                AlertManager.InEventStormMaintenanceMode = false;
                settings.SetValue("EventStormEventCount", "50");
                myPm.DeleteAllAlertHistories();
            }
        }

        [Fact]
        public void CasePreFetchJobStoresOpenCasesAndCaseQueryJobClearsClosedOnes()
        {
            // a device recorded from an alert without a service tag, queried before the one with a case
            Asset untagged = ServiceFixture.AddAsset("", "PowerEdge R720", "Windows", "WINDOWS", "Server", "DSET", "10.3.0.9");
            ServiceFixture.AddAsset("CAS0001", "PowerEdge R720", "Windows", "WINDOWS", "Server", "DSET", "10.3.0.1");
            myFixture.WriteData(new { warranties = new { CAS0001 = "WARRANTY_ACTIVE" } });
            OpenCase("CAS0001");
            // CAS0002 is given an open case 999 whose overview was last updated three days ago.
            // CaseQueryJob later has to find no open case for it and clear the id.
            Asset stale = ServiceFixture.AddAsset("CAS0002", "PowerEdge R720", "Windows", "WINDOWS", "Server", "DSET", "10.3.0.2");
            stale.AssetOverview.CaseId = "999";
            stale.AssetOverview.CaseOverviewCaseStatus = "Open";
            stale.AssetOverview.LastTimeCaseOverviewUpdated = DateTime.Now.AddDays(-3);
            myPm.Update(stale.AssetOverview);

            new CasePreFetchJob().Execute();
            // The untagged asset is removed right after the job, so it does not stay in the store
            // shared with later tests.
            myPm.RemoveUnwantedDeviceFromDB(untagged, null, null);

            AssetOverview withCase = myPm.GetAssetOverviewForServiceTag("CAS0001");
            Assert.Equal("CASE_OPEN", withCase.CaseStatus);
            Assert.Equal("Open", withCase.CaseOverviewCaseStatus);
            Assert.False(string.IsNullOrEmpty(withCase.CaseId));
            // IsPreFetching must be back to false once the job has finished.
            Assert.False(Settings.GetInstance().IsPreFetching);

            // The stale case data is written again before CaseQueryJob, because the pre-fetch run
            // may have changed CAS0002's overview in the meantime.
            stale = myPm.GetAssetForServiceTag("CAS0002");
            stale.AssetOverview.CaseId = "999";
            stale.AssetOverview.CaseOverviewCaseStatus = "Open";
            stale.AssetOverview.LastTimeCaseOverviewUpdated = DateTime.Now.AddDays(-3);
            myPm.Update(stale.AssetOverview);

            new CaseQueryJob().Execute();

            Assert.Equal("NO_OPEN_CASE_FOUND", myPm.GetAssetOverviewForServiceTag("CAS0002").CaseStatus);
            // A cleared case id ends up as an empty string, not null.
            Assert.Equal("", myPm.GetAssetOverviewForServiceTag("CAS0002").CaseId);
        }

        [Fact]
        public void DeviceUploadJobUploadsTheDevicesAndCloudUiRegistrationIsRecorded()
        {
            // a device that the device filter does not list goes up without a device type
            Asset unlisted = ServiceFixture.AddAsset("UPL0002", "Precision 7920", "Windows 10", "WINDOWS", "", "", "10.4.0.2");
            ServiceFixture.AddAsset("UPL0001", "PowerEdge R720", "Windows", "WINDOWS", "Server", "DSET", "10.4.0.1");

            new DeviceUploadJob().Execute();
            new CloudUIRegistrationJob().Execute();
            myPm.RemoveUnwantedDeviceFromDB(unlisted, null, null);

            Assert.NotNull(myPm.GetAssetOverviewForServiceTag("UPL0001").LastUploadTime);
            Assert.Contains(myFixture.Server.CaseServer.Handle("GET", "/devices", "").AsArray(), d => (string)d["ServiceTag"] == "UPL0001");
            Assert.Contains(myFixture.Server.CaseServer.Handle("GET", "/cloud-ui/registrations", "").AsArray(), r => (string)r["ClientId"] == Settings.GetInstance().ID);
        }
    }
}
