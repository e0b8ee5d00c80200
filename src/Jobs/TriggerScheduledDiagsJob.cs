/*
 * Scheduler job that sets up periodic collection by calling configure on a new
 * SchedulePeriodicCollectionJobs, then constructs a HandleRunDiagnostics. Name and description are
 * fixed, and IsAborted always returns false.
 */
using System;
using Torritix.Services.PHome.Jobs.PeriodicCollection;
using Torritix.Services.PHome.Jobs.PhomePluginWindowsService;
using Torritix.Services.PHome.Jobs.JobBases;
using Torritix.Services.PHome.Setting;

namespace Torritix.Services.PHome.Jobs
{
    [Serializable()]
    public class TriggerScheduledDiagsJob : ProcessExceuctionJobBase
    {
        private String myName = "TriggerScheduledDiagsJob";
        private String myDescription = "Triggers the Scheduled Diags collection job";

        public TriggerScheduledDiagsJob()
        {
        }

        public override string GetName()
        {
            return myName;
        }

        public override string GetDescription()
        {
            return myDescription;          
        }

        public override bool IsAborted()
        {
            return false;
        }

        public override void Execute()
        {            
            SchedulePeriodicCollectionJobs periodicCollectionJobScheduler = new SchedulePeriodicCollectionJobs();
            // A fresh scheduler object is created and configured each time this job runs.
            periodicCollectionJobScheduler.configure();
            HandleRunDiagnostics diagnosticCollectionJob = new HandleRunDiagnostics();
        }
    }
}
