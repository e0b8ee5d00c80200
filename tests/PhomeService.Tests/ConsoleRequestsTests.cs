/*
 * Sends the console's requests through Program.HandleRequest as the text lines a user types, then
 * checks the replies and their effects. The effects are diagnostic status, scheduled jobs and cron
 * strings, inventory, and the auto-update record. A lazily run setup creates the trigger handlers
 * and starts the scheduler once for the whole class, on the first constructor call, before any
 * request is made.
 */
using System;
using System.IO;
using System.Linq;
using Torritix.Services.PHome.Jobs;
using Torritix.Services.PHome.Jobs.Jobs;
using Torritix.Services.PHome.Objects.Persistable;
using Torritix.Services.PHome.Scheduler;
using Torritix.Services.PHome.Service;
using Torritix.Services.PHome.Setting;
using Torritix.Services.Ph.Ome.Persistence;
using Torritix.Services.Ph.Ome.PhomePluginWindowsService.Jobs;
using Xunit;

namespace PhomeService.Tests
{
    /// <summary>The console's requests, as the program reads them from standard input.</summary>
    [Collection("Service")]
    public class ConsoleRequestsTests
    {
        /// <summary>
        /// Lazy makes the setup run a single time, even though xUnit builds a new instance of the
        /// class for each test.
        /// </summary>
        private static readonly Lazy<bool> myHandlers = new Lazy<bool>(() =>
        {
            // what the start attaches to the console's triggers
            new TriggerScheduledDiagsJob().Execute();
            new DSAUpdateJob();
            new GetInventoryJob();
            ScheduleManager.GetInstance().Start();
            return true;
        });

        private readonly ServiceFixture myFixture;
        private readonly PersistenceManager myPm = PersistenceManager.GetInstance();

        public ConsoleRequestsTests(ServiceFixture fixture)
        {
            myFixture = fixture;
            // Reading Value runs the setup on the first test only; later tests get the cached
            // true.
            Assert.True(myHandlers.Value);
        }

        private static bool HasJob(string name)
        {
            return ScheduleManager.GetInstance().GetJobNames().Contains(name);
        }

        [Fact]
        public void RunDiagnosticsNowRunsTheDevicesTool()
        {
            ServiceFixture.AddAsset("REQ0001", "PowerEdge R720", "Windows Server 2019", "WINDOWS", "Server", "DSET", "10.8.0.1",
                new Credential { UserName = "reqadmin", Password = ServiceFixture.Encrypt("secret") });

            Program.HandleRequest("run-diagnostics REQ0001");

            Assert.True(ServiceFixture.WaitFor(() => myPm.GetAssetOverviewForServiceTag("REQ0001").DiagnosticStatus == "successfulCollection"));
        }

        [Fact]
        public void ScheduledCollectionOffAndOnAndAModelsSchedule()
        {
            // Turning collection off removes WINDOWSPeriodicCollectionJob and turning it on adds
            // it back. The job names are the model name followed by PeriodicCollectionJob.
            Assert.StartsWith("Scheduled collection off", Program.HandleRequest("scheduled-collection off"));
            Assert.False(HasJob("WINDOWSPeriodicCollectionJob"));

            Program.HandleRequest("scheduled-collection on");
            Assert.True(HasJob("WINDOWSPeriodicCollectionJob"));

            // A model with no cron text gets an empty CronString and no job. Giving the model a
            // cron text stores it and schedules VMPeriodicCollectionJob.
            Program.HandleRequest("collection-schedule VM");
            Assert.False(HasJob("VMPeriodicCollectionJob"));
            Assert.Equal("", myPm.FindDevicModelByName("VM").SchedulePolicy.CronString);

            Program.HandleRequest("collection-schedule VM 0 0 5 * * ?");
            Assert.True(HasJob("VMPeriodicCollectionJob"));
            Assert.Equal("0 0 5 * * ?", myPm.FindDevicModelByName("VM").SchedulePolicy.CronString);

            // A cron text the parser rejects is reported as "Request failed: " plus the parser's
            // message, with nothing scheduled. LINUX with no text is still accepted.
            Assert.Equal("Request failed: Illegal characters for this position: 'NOT'", Program.HandleRequest("collection-schedule LINUX not-a-cron"));
            Assert.StartsWith("Schedule of LINUX set", Program.HandleRequest("collection-schedule LINUX"));
        }

        [Fact]
        public void SyncInventoryAddsTheOmeDevices()
        {
            myFixture.WriteData(new { devices = new[] { OmeJobsTests.Device("31", "REQ0031", "PowerEdge R740", "Red Hat Enterprise Linux 8", 1, 1) } });

            Assert.StartsWith("Inventory synchronised", Program.HandleRequest("sync-inventory"));

            Assert.Equal("LINUX", myPm.GetAssetForServiceTag("REQ0031").DeviceModel.Name);
        }

        [Fact]
        public void AutoUpdateStartsTheUpdateProgramOnRequestAndOnceAfterAnUpgrade()
        {
            // Each start of the update program is counted as one line of auto-update.log in the
            // install folder. The file is deleted first, so the count starts at zero.
            string record = Path.Combine(Settings.GetInstance().InstallDir, "auto-update.log");
            File.Delete(record);

            Assert.Equal("Auto-update requested", Program.HandleRequest("auto-update"));
            Assert.True(ServiceFixture.WaitFor(() => File.Exists(record) && File.ReadAllLines(record).Length == 1));

            // With IsFreshInstall at "2", two CaseQueryJob runs must start the update only once
            // between them, making two lines in all, and leave the flag at "0".
            Settings.GetInstance().IsFreshInstall = "2";
            new CaseQueryJob().Execute();
            new CaseQueryJob().Execute();

            Assert.True(ServiceFixture.WaitFor(() => File.ReadAllLines(record).Length == 2));
            Assert.Equal("0", Settings.GetInstance().IsFreshInstall);
        }

        [Fact]
        public void UnknownOrIncompleteRequestIsAnsweredWithTheRequests()
        {
            // An unknown word and a known request that is missing its service tag both get the
            // Requests help text back.
            Assert.Equal(Program.Requests, Program.HandleRequest("reboot"));
            Assert.Equal(Program.Requests, Program.HandleRequest("run-diagnostics"));
        }
    }
}
