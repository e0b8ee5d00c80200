using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using Torritix.Services.PHome.Jobs;
using Torritix.Services.PHome.Jobs.PeriodicCollection;
using Torritix.Services.PHome.Jobs.PhomePluginWindowsService;
using Torritix.Services.PHome.Objects.Persistable;
using Torritix.Services.PHome.Setting;
using Torritix.Services.Ph.Ome.Persistence;
using Xunit;

namespace PhomeService.Tests
{
    [Collection("Service")]
    public class DiagnosticsTests
    {
        /// <summary>A diagnostic that holds its pool thread until released.</summary>
        private class HeldDiagnostic : Torritix.Services.PHome.Jobs.JobBases.ProcessExceuctionJobBase
        {
            /// <summary>
            /// Release and Started are static and shared by every HeldDiagnostic. Once Release is
            /// reset, each started run blocks until the test sets it, and Started records which
            /// tags reached a thread.
            /// </summary>
            public static readonly System.Threading.ManualResetEvent Release = new System.Threading.ManualResetEvent(false);
            public static readonly System.Collections.Concurrent.ConcurrentDictionary<string, bool> Started = new System.Collections.Concurrent.ConcurrentDictionary<string, bool>();

            public HeldDiagnostic(string serviceTag)
            {
                myServiceTag = serviceTag;
            }

            public override string GetName() { return "HeldDiagnostic"; }
            public override string GetDescription() { return "holds a pool thread"; }
            /// <summary>
            /// Execute does nothing; the holding happens only in QueuedExecution, on the pool
            /// thread.
            /// </summary>
            public override void Execute() { }
            public override bool IsAborted() { return false; }

            public override object QueuedExecution(object state)
            {
                // The tag is recorded before blocking, so a tag missing from Started is one still
                // waiting for a thread.
                Started[GetServiceTag()] = true;
                Release.WaitOne();
                return null;
            }
        }

        private readonly ServiceFixture myFixture;
        private readonly PersistenceManager myPm = PersistenceManager.GetInstance();

        public DiagnosticsTests(ServiceFixture fixture)
        {
            myFixture = fixture;
        }

        private static Credential Login(string user)
        {
            return new Credential { UserName = user, Password = ServiceFixture.Encrypt("secret") };
        }

        private string Status(string serviceTag)
        {
            return myPm.GetAssetOverviewForServiceTag(serviceTag).DiagnosticStatus;
        }

        private string UploadsFolder
        {
            get { return Path.Combine(myFixture.DataDir, "uploads"); }
        }

        [Fact]
        public void RunDiagnosticsJobRunsDsetAndNotesTheCase()
        {
            ServiceFixture.AddAsset("DIA0001", "PowerEdge R720", "Windows Server 2019", "WINDOWS", "Server", "DSET", "10.5.0.1", Login("dsetadmin"));
            myFixture.WriteData(new { warranties = new { DIA0001 = "WARRANTY_ACTIVE" } });
            JsonNode opened = myFixture.Server.CaseServer.Handle("POST", "/alerts", "[{\"ServiceTag\":\"DIA0001\"}]")[0];
            string caseId = (string)opened["CaseInfos"][0]["CaseId"];

            new RunDiagnosticsJob("DIA0001", caseId, "PowerEdge R720", "10.5.0.1", DiagnosticTool.DSET, "Windows Server 2019", "").Execute();

            // The job must add exactly two notes to that case, DIAG_STARTED and then
            // DIAG_UPLOADED, in that order.
            Func<JsonArray> notes = () => myFixture.Server.CaseServer.Cases.Single(c => (string)c["CaseId"] == caseId)["Notes"].AsArray();
            Assert.True(ServiceFixture.WaitFor(() => notes().Count == 2));
            Assert.Equal(new[] { "DIAG_STARTED", "DIAG_UPLOADED" }, notes().Select(n => (string)n["Action"]));
            Assert.Equal("successfulCollection", Status("DIA0001"));
            // Exactly one DSET zip named with the IP and the tag must be in the Dset reports
            // folder.
            Assert.Single(Directory.GetFiles(Settings.GetInstance().ReportsDir + "Dset", "DSET_Report_for[10.5.0.1_SvcTag_DIA0001_*.zip"));
        }

        [Fact]
        public void PeriodicCollectionRunsTheToolAndUploadsTheReport()
        {
            // a device of the model that the device filter does not list gets no tool; the others still get theirs
            Asset unlisted = ServiceFixture.AddAsset("DIA0005", "Precision 7920", "Red Hat Enterprise Linux 8", "LINUX", "", "", "10.5.0.5");
            ServiceFixture.AddAsset("DIA0002", "PowerEdge R720", "Red Hat Enterprise Linux 8", "LINUX", "Server", "DSET", "10.5.0.2", Login("root"));

            // Only DIA0002 has credentials and a listed model. It must reach COMPLETE and leave
            // exactly one Periodic_DSET zip in uploads.
            new LinuxServerPeriodicCollectionJob().Execute();

            Assert.True(ServiceFixture.WaitFor(() => Status("DIA0002") == "COMPLETE"));
            Assert.Single(Directory.GetFiles(UploadsFolder, "Periodic_DSET_Report_for[10.5.0.2_SvcTag_DIA0002_*.zip"));
            // as a newly added device, it is marked as not supported
            SchedulePeriodicCollectionJobs.UpdatePeriodicCollectionStausForNewDevice(unlisted.AssetOverview);
            Assert.Equal("Diag_Not_Supported", Status("DIA0005"));
            myPm.RemoveUnwantedDeviceFromDB(unlisted, null, null);
        }

        [Fact]
        public void ToolNotInstalledLeavesAPendingRowThatIsResumedLater()
        {
            ServiceFixture.AddAsset("DIA0003", "EqualLogic PS6100", "", "EQUALLOGIC", "Storage", "LASSO", "10.5.0.3", Login("grpadmin"));
            // An empty LassoVersion stands for a tool that is not installed. finally puts back
            // 4.0, so the resumed run below and later Lasso tests find it installed.
            Settings.GetInstance().SetValue("LassoVersion", "");
            try
            {
                new RunDiagnosticsJob("DIA0003", RunDiagnosticsJob.DiagnosticsOnlyText, "EqualLogic PS6100", "10.5.0.3", DiagnosticTool.LASSO, "", "").Execute();
            }
            finally
            {
                Settings.GetInstance().SetValue("LassoVersion", "4.0");
            }
            // The run must leave exactly one AUTO row for DIA0003 in the LASSO pending queue,
            // along with the TOOL_NOT_INSTALLED status.
            Assert.Single(myPm.GetPendingDiagnosticQueue("LASSO", (int)DiagnosticTask.AUTO), p => p.ServiceTag == "DIA0003");
            Assert.Equal("DIAGNOSTIC_NOT_COLLECTED_TOOL_NOT_INSTALLED", Status("DIA0003"));

            // Resuming by tag, tool and AUTO_QUEUE is expected to run Lasso now that the version
            // is back, write one zip under Lasso/results, and remove the row.
            DiagnosticThreadPoolManager.Instance.ExecutePendingDiagnostic("DIA0003", "LASSO", "AUTO_QUEUE");

            Assert.True(ServiceFixture.WaitFor(() => Directory.GetFiles(Settings.GetInstance().ReportsDir + "Lasso/results", "Lasso_Report_for[10.5.0.3_SvcTag_DIA0003_*.zip").Length == 1));
            Assert.DoesNotContain(myPm.GetPendingDiagnosticQueue("LASSO", (int)DiagnosticTask.AUTO), p => p.ServiceTag == "DIA0003");
        }

        private static HashSet<string> Waiting()
        {
            // Gives the tags HELD000 to HELD006 that have not yet reached a pool thread.
            return new HashSet<string>(Enumerable.Range(0, 7).Select(i => "HELD00" + i).Where(t => !HeldDiagnostic.Started.ContainsKey(t)));
        }

        [Fact]
        public void DiagnosticsStillQueuedAreSavedAtStop()
        {
            HeldDiagnostic.Release.Reset();
            try
            {
                for (int i = 0; i < 7; i++)
                {
                    // Seven held runs are submitted; the sleep below gives the pool time to start
                    // as many as it will.
                    DiagnosticThreadPoolManager.Instance.ExecuteTask(new HeldDiagnostic("HELD00" + i), DiagnosticTool.DSET, PendingQueue.AUTO_QUEUE);
                }
                System.Threading.Thread.Sleep(500);

                // Waiting is read on both sides of the save, because a queued run could start in
                // between. The saved tags must include every tag still waiting after the save and
                // be among those waiting before it.
                HashSet<string> waitingBefore = Waiting();
                DiagnosticThreadPoolManager.Instance.SavePendingDiagnosticsList();
                HashSet<string> waitingAfter = Waiting();

                // at most five run at once; the ones still waiting for a thread are saved
                HashSet<string> saved = new HashSet<string>(myPm.GetPendingDiagnosticQueue("DSET", (int)DiagnosticTask.AUTO).Select(p => p.ServiceTag).Where(t => t.StartsWith("HELD")));
                Assert.Subset(waitingBefore, saved);
                Assert.Superset(waitingAfter, saved);
                // HELD006 is submitted last, so it is among those still waiting when at most five
                // run at once.
                Assert.Contains("HELD006", saved);
            }
            finally
            {
                // Set frees every held thread for later tests; the event then stays set until the
                // next Reset.
                HeldDiagnostic.Release.Set();
            }
        }

        [Fact]
        public void LassoWarningCodeCountsAsSuccess()
        {
            // no community string: Lasso's SNMP part of an EqualLogic run ends with a warning code
            ServiceFixture.AddAsset("DIA0004", "EqualLogic PS6100", "", "EQUALLOGIC", "Storage", "LASSO", "10.5.0.4", Login("grpadmin"));

            // DiagnosticsOnlyText takes the case id's place here, as in the not-installed test.
            new RunDiagnosticsJob("DIA0004", RunDiagnosticsJob.DiagnosticsOnlyText, "EqualLogic PS6100", "10.5.0.4", DiagnosticTool.LASSO, "", "").Execute();

            Assert.True(ServiceFixture.WaitFor(() => Status("DIA0004") == "successfulCollection"));
        }
    }
}
