/*
 * Registers every recurring background job with the ScheduleManager singleton and then starts it.
 * For each job type it first deletes any scheduled job whose name contains the type name, so
 * repeated startups replace entries rather than duplicate them. It then schedules a fresh
 * instance, either at a start time with an interval or with a cron expression. Intervals come from
 * Settings, and cron strings are either fixed in code or read from app settings keys. All steps
 * run in one try block in ScheduleTasks, and the three helper methods rely on scheduleManager
 * having been set there first.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Torritix.Services.PHome.Scheduler;
using Torritix.Services.PHome.Log;
using Torritix.Services.PHome.Setting;
using Torritix.Services.PHome.Jobs.Jobs;
using Torritix.Services.Ph.Ome.PhomePluginWindowsService.Jobs;

namespace Torritix.Services.PHome.Jobs
{
    public class JobScheduler
    {
        Logger logger;
        /// <summary>
        /// Assigned in ScheduleTasks. The helper methods use it and would fail with a null
        /// reference if called before that.
        /// </summary>
        ScheduleManager scheduleManager;
        public JobScheduler()
        {
            logger = Logger.GetInstance();
        }

        public void ScheduleTasks()
        {
            try
            {
                scheduleManager = ScheduleManager.GetInstance();

                int jobrateMinute = 0;

                // Add the pre-fetch Case job, we want the cache up to date as soon as possible in case it needs to be used by Support Assist
                CasePreFetchJob casePreFetchJob = new CasePreFetchJob();
                // Added first, without a start time or interval, ahead of all the rescheduling
                // below.
                scheduleManager.ScheduleTask(casePreFetchJob);

                // One snapshot of names serves every deletion check down to
                // CleanBasicWarrantyCaseJob, and it is taken after the pre-fetch job was added.
                // Matching is by substring, so any name containing a type name is deleted.
                List<string> jobNames = scheduleManager.GetJobNames();

                //schedule  job to query OME rest service.                 
                List<string> omeQueryjobs = jobNames.FindAll(test => { return test.Contains(typeof(OMEQueryJob).Name); });

                if (omeQueryjobs != null && omeQueryjobs.Count > 0)
                {
                    logger.LogEvent(GetType().Name, LogLevel.DEBUG, "OMEQueryJob already exists in Scheduler. Rescheduling...");

                    foreach (string jobName in omeQueryjobs)
                    {
                        // A failed delete is logged, but scheduling of the new instance still goes
                        // ahead.
                        if (!scheduleManager.DeleteJob(jobName))
                        {
                            logger.LogEvent(GetType().Name, LogLevel.ERROR, "Failed to delete OMEQueryJob!");
                        }
                    }
                }

                // Read at startup, so a changed rate takes effect only when ScheduleTasks runs
                // again.
                jobrateMinute = Settings.GetInstance().OMEQueryRateMinutes;

                logger.LogEvent(GetType().Name, LogLevel.INFO, "Adding Job to query OME REST service every " + jobrateMinute + " minute(s).");

                OMEQueryJob qj = new OMEQueryJob();
                // First run is 10 seconds from now in UTC. The last argument is the interval in
                // seconds, derived from minutes: a rate of 5 gives 300.
                scheduleManager.ScheduleTask(qj, DateTime.UtcNow.AddSeconds(10), -1, jobrateMinute * 60);

                // Pauses the startup thread for half a second between registering the two query
                // jobs.
                System.Threading.Thread.Sleep(500);

                // schedule case query job
                List<string> caseQueryJobs = jobNames.FindAll(test => { return test.Contains(typeof(CaseQueryJob).Name); });
                if (caseQueryJobs != null && caseQueryJobs.Count > 0)
                {
                    logger.LogEvent(GetType().Name, LogLevel.INFO, "CaseQueryJob already exists in Scheduler. Rescheduling...");
                    foreach (string jobName in caseQueryJobs)
                    {
                        if (!scheduleManager.DeleteJob(jobName))
                        {
                            logger.LogEvent(GetType().Name, LogLevel.ERROR, "Failed to delete CaseQueryJob!");
                        }
                    }
                }

                jobrateMinute = Settings.GetInstance().CaseQueryRateMinutes;

                logger.LogEvent(GetType().Name, LogLevel.INFO, string.Format("Adding Job to query the server every {0} minute(s). ", jobrateMinute));

                CaseQueryJob cqj = new CaseQueryJob();
                // Starts two minutes out. CaseQueryJob adds the same CaseQueryRateMinutes value as
                // look-ahead when choosing tags, so a case is queried if its timeout expires
                // before the next run.
                scheduleManager.ScheduleTask(cqj, DateTime.UtcNow.AddMinutes(2), -1, jobrateMinute * 60);

                // schedule CleanLogs job                    
                List<string> cleanLogsJobs = jobNames.FindAll((test) => { return test.Contains(typeof(CleanLogsJob).Name); });
                if (cleanLogsJobs != null && cleanLogsJobs.Count > 0)
                {
                    logger.LogEvent(GetType().Name, LogLevel.INFO, "CleanLogsJob already exists in Scheduler. Rescheduling...");
                    foreach (string jobName in cleanLogsJobs)
                    {
                        if (!scheduleManager.DeleteJob(jobName))
                        {
                            logger.LogEvent(GetType().Name, LogLevel.ERROR, "Failed to delete CleanLogsJob!");
                        }
                    }
                }

                logger.LogEvent(GetType().Name, LogLevel.INFO, string.Format("Creating Log Cleaning Job.  It will erase logs older than {0} days from {1}.", Settings.GetInstance().MaxLogDays, Settings.GetInstance().LogDir));

                CleanLogsJob cLogsJob = new CleanLogsJob(Settings.GetInstance().LogDir, Settings.GetInstance().MaxLogDays);
                // Cron with a leading seconds field that fires at 00:00:00 every day.
                scheduleManager.ScheduleTask(cLogsJob, "0 0 0 * * ?");

                // schedule UpdateAssetInventory job                    
                List<string> updateInventoryJobs = jobNames.FindAll((test) => { return test.Contains(typeof(UpdateAssetInventoryJob).Name); });
                if (updateInventoryJobs != null && updateInventoryJobs.Count > 0)
                {
                    logger.LogEvent(GetType().Name, LogLevel.INFO, "UpdateAssetInventoryJob already exists in Scheduler. Rescheduling...");
                    foreach (string jobName in updateInventoryJobs)
                    {
                        if (!scheduleManager.DeleteJob(jobName))
                        {
                            logger.LogEvent(GetType().Name, LogLevel.ERROR, "Failed to delete UpdateAssetInventoryJob!");
                        }
                    }
                }

                int updateInventoryDays = Settings.GetInstance().AssetInventoryRateDays;
                // Despite its name, this holds seconds here: 1 day gives 1 * 24 * 60 * 60 = 86400,
                // matching the seconds interval used for the other jobs.
                jobrateMinute = updateInventoryDays * 24 * 60 * 60;

                logger.LogEvent(GetType().Name, LogLevel.INFO, "Adding Job to update inventory every " + updateInventoryDays + " days.");

                UpdateAssetInventoryJob ij = new UpdateAssetInventoryJob();

                // Read as a string and parsed with DateTime.TryParse under the current culture.
                string lastInventoryDateTime = Settings.GetInstance().LastAssetInventory;
                logger.LogEvent(GetType().Name, LogLevel.INFO, "LastAssetInventory: " + (lastInventoryDateTime ?? ""));

                // The default first run is 30 minutes after startup. A parseable
                // LastAssetInventory moves it to the last run plus the rate plus 30 minutes when
                // that is later. Example: with a rate of 7 days and a last inventory 2 days ago,
                // the result is about 5 days 30 minutes ahead, which wins. A last inventory 10
                // days ago gives a time already past, so the 30-minute default stays. A blank or
                // unparseable value keeps the default.
                DateTime nextScheduleTime = DateTime.UtcNow.AddMinutes(30);
                bool inLocalTime = true;
                if (!String.IsNullOrWhiteSpace(lastInventoryDateTime))
                {
                    DateTime lastInventoryForNow = DateTime.UtcNow;
                    if (DateTime.TryParse(lastInventoryDateTime, out lastInventoryForNow))
                    {
                        DateTime lastInventoryForNextTry = lastInventoryForNow.Add(new TimeSpan(updateInventoryDays, 0, 30, 0));
                        if (nextScheduleTime < lastInventoryForNextTry)
                        {
                            nextScheduleTime = lastInventoryForNextTry;
                            inLocalTime = false;
                        }
                    }
                }

                // The UTC suffix is logged only when the default UtcNow-based time is kept. A time
                // taken from the parsed setting is logged without it.
                string msg = inLocalTime ? " in UTC" : "";
                logger.LogEvent(GetType().Name, LogLevel.INFO, "Next inventory on: " + nextScheduleTime.ToString() + msg);
                // Repeats every updateInventoryDays after the first run, using the seconds value
                // computed above.
                scheduleManager.ScheduleTask(ij, nextScheduleTime, -1, jobrateMinute);

                // schedule LogFileUploader job                    
                List<string> logFileUploaderJobs = jobNames.FindAll((test) => { return test.Contains(typeof(LogFileUploaderJob).Name); });
                if (logFileUploaderJobs != null && logFileUploaderJobs.Count > 0)
                {
                    logger.LogEvent(GetType().Name, LogLevel.INFO, "LogFileUploaderJob already exists in Scheduler. Deleting them...");
                    foreach (string jobName in logFileUploaderJobs)
                    {
                        if (!scheduleManager.DeleteJob(jobName))
                        {
                            logger.LogEvent(GetType().Name, LogLevel.ERROR, "Failed to delete LogFileUploaderJob!");
                        }
                    }
                }

                LogFileUploaderJob luJob = new LogFileUploaderJob();
                logger.LogEvent(GetType().Name, LogLevel.INFO, "Adding Job to UPLOAD LOG file every night at 12:05AM ");
                // Fires at 00:05:00 daily, five minutes after the log cleaning cron.
                scheduleManager.ScheduleTask(luJob, "0 5 0 * * ?");

                // schedule TriggerScheduledDiags
                List<string> triggerScheduledDiagsJobs = jobNames.FindAll((test) => { return test.Contains(typeof(TriggerScheduledDiagsJob).Name); });
                if (triggerScheduledDiagsJobs != null && triggerScheduledDiagsJobs.Count > 0)
                {
                    logger.LogEvent(GetType().Name, LogLevel.INFO, "TriggerScheduledDiags already exists in Scheduler. Deleting them...");
                    foreach (string jobName in triggerScheduledDiagsJobs)
                    {
                        if (!scheduleManager.DeleteJob(jobName))
                        {
                            logger.LogEvent(GetType().Name, LogLevel.ERROR, "Failed to delete TriggerScheduledDiags job!");
                        }
                    }
                }

                var triggerJob = new TriggerScheduledDiagsJob();
                logger.LogEvent(GetType().Name, LogLevel.INFO, "Adding TriggerScheduledDiags Job");
                // Scheduled without a time or cron, like the pre-fetch job.
                scheduleManager.ScheduleTask(triggerJob);

                List<string> BasicWarrantyCleanJobs = jobNames.FindAll((test) => { return test.Contains(typeof(CleanBasicWarrantyCaseJob).Name); });
                if (BasicWarrantyCleanJobs != null && BasicWarrantyCleanJobs.Count > 0)
                {
                    logger.LogEvent(GetType().Name, LogLevel.INFO, "CleanBasicWarrantyCaseJob already exists in Scheduler. Deleting them...");
                    foreach (string jobName in BasicWarrantyCleanJobs)
                    {
                        if (!scheduleManager.DeleteJob(jobName))
                        {
                            logger.LogEvent(GetType().Name, LogLevel.ERROR, "Failed to delete CleanBasicWarrantyCaseJob!");
                        }
                    }
                }
                var cleanBasicWarrantyCaseJob = new CleanBasicWarrantyCaseJob();
                // The cron expression is read from the CleanBasicWarrantyCaseJobKey app setting
                // rather than fixed in code.
                scheduleManager.ScheduleTask(cleanBasicWarrantyCaseJob, System.Configuration.ConfigurationManager.AppSettings["CleanBasicWarrantyCaseJobKey"]);
                logger.LogEvent(GetType().Name, LogLevel.INFO, string.Format("Added the Job to delete the older case from db having basic warranty at {0}", System.Configuration.ConfigurationManager.AppSettings["CleanBasicWarrantyCaseJobKey"]));

                //SCheduling the collect asset inventory job
                ScheduleCollectAssetInventoryJob();
                //Scheduling the upload asset inventory job
                ScheduleUploadAssetInventoryJob();
                // These four follow the same delete-then-schedule pattern through ScheduleCronJob,
                // each with a cron string from its own app settings key.
                ScheduleCronJob(new DeviceUploadJob(), "DeviceUploadJobKey");
                ScheduleCronJob(new CloudUIRegistrationJob(), "CloudUIRegistrationJobKey");
                ScheduleCronJob(new NetworkValidationJob(), "NetworkValidationJobKey");
                ScheduleCronJob(new EmailNotificationForFailedDevices(), "EmailNotificationForFailedDevicesJobKey");

                // Started only after every job is registered. An exception in any earlier step
                // jumps to the catch, so later jobs are not added and Start is not called.
                scheduleManager.Start();
            }
            catch (System.Exception ex)
            {
                // Logs the full exception text, including the stack trace; nothing is rethrown to
                // the caller.
                Logger.GetInstance().LogEvent(GetType().Name, LogLevel.ERROR, "Error: " + ex.ToString());

            }
        }

        /// <summary>
        /// Runs CollectAssetInventoryJob daily at midnight after clearing older entries whose names
        /// contain its type name.
        /// </summary>
        void ScheduleCollectAssetInventoryJob()
        {
            // Reads the job names afresh, so the list includes jobs added earlier in
            // ScheduleTasks.
            var jobNames = scheduleManager.GetJobNames();
            //SCheduling the collect asset inventory job
            var collectInventoryJobs = jobNames.FindAll((test) => { return test.Contains(typeof(CollectAssetInventoryJob).Name); });
            if (collectInventoryJobs != null && collectInventoryJobs.Count > 0)
            {
                logger.LogEvent(GetType().Name, LogLevel.INFO, "ScheduleCollectAssetInventoryJob already exists in Scheduler. Rescheduling...");
                foreach (string jobName in collectInventoryJobs)
                {
                    if (!scheduleManager.DeleteJob(jobName))
                    {
                        logger.LogEvent(GetType().Name, LogLevel.ERROR, "Failed to delete ScheduleCollectAssetInventoryJob!");
                    }
                }
            }
            // Same midnight cron as the log cleaning job.
            var collectTime = "0 0 0 * * ?";
            logger.LogEvent(GetType().Name, LogLevel.INFO, "Adding Job to collect inventory every days.");
            var inventoryJob = new CollectAssetInventoryJob();
            scheduleManager.ScheduleTask(inventoryJob, collectTime);
        }


        /// <summary>
        /// General form of the delete-then-schedule pattern. It removes every job whose name
        /// contains the concrete type name of job, then schedules it with the cron read from
        /// cronKey. A missing key gives a null cron, which is passed on unchanged.
        /// </summary>
        void ScheduleCronJob(ISchedulerJob job, string cronKey)
        {
            foreach (string jobName in scheduleManager.GetJobNames().FindAll(test => test.Contains(job.GetType().Name)))
            {
                if (!scheduleManager.DeleteJob(jobName))
                {
                    logger.LogEvent(GetType().Name, LogLevel.ERROR, "Failed to delete " + jobName + "!");
                }
            }
            string cron = System.Configuration.ConfigurationManager.AppSettings[cronKey];
            scheduleManager.ScheduleTask(job, cron);
            logger.LogEvent(GetType().Name, LogLevel.INFO, string.Format("Added {0} at {1}", job.GetType().Name, cron));
        }

        /// <summary>
        /// Same pattern for UploadAssetInventoryJob, with a fixed twice-daily cron.
        /// </summary>
        void ScheduleUploadAssetInventoryJob()
        {
            var jobNames = scheduleManager.GetJobNames();
            //SCheduling the upload asset inventory job
            var uploadInventoryJobs = jobNames.FindAll((test) => { return test.Contains(typeof(UploadAssetInventoryJob).Name); });
            if (uploadInventoryJobs != null && uploadInventoryJobs.Count > 0)
            {
                logger.LogEvent(GetType().Name, LogLevel.INFO, "UploadAssetInventoryJob already exists in Scheduler. Rescheduling...");
                foreach (string jobName in uploadInventoryJobs)
                {
                    if (!scheduleManager.DeleteJob(jobName))
                    {
                        logger.LogEvent(GetType().Name, LogLevel.ERROR, "Failed to delete UploadAssetInventoryJob!");
                    }
                }
            }
            // Seven-field cron with a trailing year field: second 0, minute 0, hours 3 and 15,
            // every day starting on the first. It therefore runs at 03:00 and 15:00 daily.
            var uploadTime = "0 0 3,15 1/1 * ? *";
            logger.LogEvent(GetType().Name, LogLevel.INFO, "Adding Job to upload inventory every days.");
            var inventoryJob = new UploadAssetInventoryJob();
            scheduleManager.ScheduleTask(inventoryJob, uploadTime);
        }
    }

}
