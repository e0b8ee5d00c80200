using Torritix.Services.Ph.Ome.PhomePluginWCFService;
using Torritix.Services.Ph.Ome.Persistence;
using Torritix.Services.PHome.Log;
using Torritix.Services.PHome.Objects.Persistable;
using Torritix.Services.PHome.Scheduler;
using Torritix.Services.PHome.SharedLibrary;
using System;
using System.Linq;

namespace Torritix.Services.PHome.Jobs.PeriodicCollection
{
    /// <summary>
    /// Instance fields are serialized with the job, but static ones such as MDSERIES_OS are not and
    /// keep their initializer values in each process.
    /// </summary>
    [Serializable]
    class MDSeriesStoragePeriodicCollectionJob : BasePeriodicCollectionJob
    {
        /// <summary>
        /// Every run uses this same fixed case id rather than one per run.
        /// </summary>
        private string caseId = ScheduledDiagnosticsJob.DiagnosticsOnlyText;
        private const string m_Name = "MDSeriesStoragePeriodicCollectionJob";
        private const string m_Description = "Collect MDSeries data periodically.";
        /// <summary>
        /// Passed with MDSERIES_OS to schedulePeriodicCollectionForAssets; these two strings are
        /// the only type-specific arguments of the call.
        /// </summary>
        private string MDSERIES_DEVICEMODEL = "MDSERIES";
        private static string MDSERIES_OS = "UNKNOWN";
        private static readonly System.Type declaringType = typeof(MDSeriesStoragePeriodicCollectionJob);
        private static Torritix.Services.PHome.Log.Logger log = Torritix.Services.PHome.Log.Logger.GetInstance();

        /// <summary>
        /// Every periodic collection job uses this logger name, so the declaringType prefix is what
        /// tells their lines apart.
        /// </summary>
        private static log4net.ILog PJLog = log4net.LogManager.GetLogger("PeriodicCollectionLogFileAppender");

        /// <summary>
        /// Initializes a new instance of the <see cref="MDSeriesStoragePeriodicCollectionJob"/> class.
        /// </summary>
        public MDSeriesStoragePeriodicCollectionJob()
            : base()
        {
        }

        /// <summary>
        /// Execute method should contain logic required to gather data from remote device.
        /// </summary>
        public override void Execute()
        {
            // Logged before scheduling so the start is recorded even if scheduling throws.
            log.LogEvent(declaringType, LogLevel.HIGH, String.Concat("Started MDSeriesStoragePeriodicCollectionJob @", DateTime.Now));
            PJLog.Info(declaringType.ToString() + ":" + "Started MDSeriesStoragePeriodicCollectionJob @" + DateTime.Now);
            schedulePeriodicCollectionForAssets(m_Name, caseId, MDSERIES_DEVICEMODEL, MDSERIES_OS);
        }

        /// <summary>
        /// Gets the name of the job.
        /// </summary>
        /// <returns>name of the job</returns>
        public override string GetName()
        {
            return m_Name;
        }

        /// <summary>
        /// Gets the description of the job.
        /// </summary>
        /// <returns>description of the job</returns>
        public override string GetDescription()
        {
            return m_Description;
        }

        /// <summary>
        /// Determines whether [is aborted].
        /// </summary>
        /// <returns>
        ///   <c>true</c> if [is aborted]; otherwise, <c>false</c>.
        /// </returns>
        public override bool IsAborted()
        {
            // Always false, so this job never reports itself aborted.
            return false;
        }
    }
}
