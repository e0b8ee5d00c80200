/*
 * Tests the ScheduleManager singleton and JobScheduler with a CountingJob that only counts its
 * runs. ScheduleTasks is called twice, and each job name must appear once. A once-only job and an
 * interval job run on the started manager. Every cron expression, whether written in code or read
 * from AppSettings keys ending in JobKey, must be accepted. Each test deletes the jobs it added so
 * that later tests do not see them.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Threading;
using Torritix.Services.PHome.Jobs;
using Torritix.Services.PHome.Scheduler;
using Xunit;

namespace PhomeService.Tests
{
    [Collection("Service")]
    public class SchedulerTests
    {
        private class CountingJob : ISchedulerJob
        {
            /// <summary>
            /// A public field so Interlocked.Increment can take it by ref while the scheduler runs
            /// Execute on its own threads.
            /// </summary>
            public int Runs;
            public string GetName() { return "CountingJob"; }
            public string GetDescription() { return "counts its runs"; }
            public void Execute() { Interlocked.Increment(ref Runs); }
            public bool IsAborted() { return false; }
        }

        /// <summary>
        /// Jobs expected from ScheduleTasks; registered names take the form
        /// &lt;job&gt;-&lt;suffix&gt;.
        /// </summary>
        private static readonly string[] ScheduledJobs =
        {
            "OMEQueryJob", "CaseQueryJob", "CleanLogsJob", "UpdateAssetInventoryJob", "LogFileUploaderJob", "CleanBasicWarrantyCaseJob",
            "CollectAssetInventoryJob", "UploadAssetInventoryJob", "DeviceUploadJob", "CloudUIRegistrationJob", "NetworkValidationJob", "EmailNotificationForFailedDevices"
        };

        [Fact]
        public void ScheduleTasksRegistersEachJobOnceEvenWhenCalledTwice()
        {
            ScheduleManager manager = ScheduleManager.GetInstance();
            try
            {
                new JobScheduler().ScheduleTasks();
                new JobScheduler().ScheduleTasks();

                List<string> names = manager.GetJobNames();
                foreach (string job in ScheduledJobs)
                {
                    // Matching on job + "-" fails the Single if the second ScheduleTasks call
                    // added another copy.
                    Assert.Single(names, n => n.StartsWith(job + "-"));
                }
            }
            finally
            {
                // Deletes every job, not only the ones added here, so the next test starts with
                // none.
                manager.GetJobNames().ForEach(n => manager.DeleteJob(n));
            }
        }

        [Fact]
        public void OnceJobAndIntervalJobRun()
        {
            ScheduleManager manager = ScheduleManager.GetInstance();
            manager.Start();
            CountingJob once = new CountingJob();
            CountingJob repeated = new CountingJob();

            manager.ScheduleTask(once);
            // Arguments are the start time, -1 and 1; the test expects at least two runs within
            // ten seconds.
            manager.ScheduleTask(repeated, DateTime.UtcNow, -1, 1);

            Assert.True(ServiceFixture.WaitFor(() => repeated.Runs >= 2, 10));
            // The one-argument overload must have run its job exactly once by the time the
            // interval job ran twice.
            Assert.Equal(1, once.Runs);
            // All(manager.DeleteJob) needs DeleteJob to return true for each CountingJob- name.
            Assert.True(manager.GetJobNames().FindAll(n => n.StartsWith("CountingJob-")).All(manager.DeleteJob));
        }

        [Fact]
        public void EveryCronStringOfTheJobsIsAccepted()
        {
            ScheduleManager manager = ScheduleManager.GetInstance();
            List<string> crons = new List<string> { "0 0 0 * * ?", "0 5 0 * * ?", "0 0 3,15 1/1 * ? *", Torritix.Services.Ph.Ome.Persistence.PhomeSeedData.DefaultCollectionCron };
            crons.AddRange(ConfigurationManager.AppSettings.AllKeys.Where(k => k.EndsWith("JobKey")).Select(k => ConfigurationManager.AppSettings[k]));

            foreach (string cron in crons)
            {
                // Every cron is registered under the fixed name CronCheck and deleted again before
                // the next; a rejected expression throws here or makes DeleteJob return false,
                // with the cron as the failure message.
                manager.ScheduleTask(new CountingJob(), cron, "CronCheck", "CronCheck-TRIGGER", true);
                Assert.True(manager.DeleteJob("CronCheck"), cron);
            }
        }
    }
}
