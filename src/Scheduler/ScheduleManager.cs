using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Threading.Tasks;
using Quartz;
using Quartz.Impl;
using Quartz.Impl.Matchers;
using Torritix.Services.PHome.Log;

namespace Torritix.Services.PHome.Scheduler
{
    /// <summary>
    /// Runs the service's jobs on a Quartz scheduler with an in-memory store. A job's key is the
    /// name given, or else its GetName() with a unique suffix, so that the same job can be queued twice.
    /// </summary>
    public class ScheduleManager
    {
        private const string JobKey = "ISchedulerJob";
        private static readonly object myLock = new object();
        private static ScheduleManager myInstance;
        private readonly IScheduler myScheduler;

        /// <summary>The Quartz job that runs an <see cref="ISchedulerJob"/> and logs what it throws.</summary>
        [DisallowConcurrentExecution]
        private class SchedulerJobRunner : IJob
        {
            public Task Execute(IJobExecutionContext context)
            {
                ISchedulerJob job = (ISchedulerJob)context.MergedJobDataMap[JobKey];
                try
                {
                    job.Execute();
                }
                catch (Exception ex)
                {
                    Logger.GetInstance().LogEvent(typeof(ScheduleManager).Name, LogLevel.ERROR, "Job " + job.GetName() + " failed", ex);
                }
                return Task.CompletedTask;
            }
        }

        private ScheduleManager()
        {
            NameValueCollection properties = new NameValueCollection
            {
                ["quartz.scheduler.instanceName"] = "PHomeScheduler",
                ["quartz.jobStore.type"] = "Quartz.Simpl.RAMJobStore, Quartz",
                ["quartz.threadPool.maxConcurrency"] = "10"
            };
            myScheduler = new StdSchedulerFactory(properties).GetScheduler().GetAwaiter().GetResult();
        }

        public static ScheduleManager GetInstance()
        {
            lock (myLock)
            {
                if (myInstance == null)
                {
                    myInstance = new ScheduleManager();
                }
                return myInstance;
            }
        }

        /// <summary>Runs the job once, now.</summary>
        public void ScheduleTask(ISchedulerJob job)
        {
            Schedule(job, null, TriggerBuilder.Create().StartNow());
        }

        /// <summary>Runs the job from <paramref name="start"/> every <paramref name="intervalSeconds"/>; a repeat count of -1 repeats for ever.</summary>
        public void ScheduleTask(ISchedulerJob job, DateTime start, int repeatCount, int intervalSeconds)
        {
            Schedule(job, null, TriggerBuilder.Create().StartAt(new DateTimeOffset(start.Kind == DateTimeKind.Utc ? start : start.ToUniversalTime()))
                .WithSimpleSchedule(s => { s.WithIntervalInSeconds(intervalSeconds); if (repeatCount < 0) s.RepeatForever(); else s.WithRepeatCount(repeatCount); }));
        }

        /// <summary>Runs the job on a Quartz cron expression.</summary>
        public void ScheduleTask(ISchedulerJob job, string cronExpression)
        {
            Schedule(job, null, TriggerBuilder.Create().WithCronSchedule(cronExpression));
        }

        /// <summary>Runs the job on a Quartz cron expression under the given job and trigger names.</summary>
        public void ScheduleTask(ISchedulerJob job, string cronExpression, string jobName, string triggerName, bool replace)
        {
            Schedule(job, jobName, TriggerBuilder.Create().WithIdentity(triggerName).WithCronSchedule(cronExpression), replace);
        }

        private void Schedule(ISchedulerJob job, string jobName, TriggerBuilder trigger, bool replace = false)
        {
            JobDataMap data = new JobDataMap();
            data.Put(JobKey, job);
            IJobDetail detail = JobBuilder.Create<SchedulerJobRunner>()
                .WithIdentity(jobName ?? job.GetName() + "-" + Guid.NewGuid().ToString("N"))
                .WithDescription(job.GetDescription())
                .UsingJobData(data)
                .Build();
            myScheduler.ScheduleJob(detail, new[] { trigger.ForJob(detail).Build() }, replace).GetAwaiter().GetResult();
        }

        public List<string> GetJobNames()
        {
            return myScheduler.GetJobKeys(GroupMatcher<JobKey>.AnyGroup()).GetAwaiter().GetResult().Select(k => k.Name).ToList();
        }

        public bool DeleteJob(string jobName)
        {
            return myScheduler.DeleteJob(new JobKey(jobName)).GetAwaiter().GetResult();
        }

        public void Start()
        {
            myScheduler.Start().GetAwaiter().GetResult();
        }

        /// <summary>Stops the scheduler without waiting for running jobs.</summary>
        public void Shutdown()
        {
            myScheduler.Shutdown(false).GetAwaiter().GetResult();
        }
    }
}
