/*
 * Scheduler job that starts periodic collection for every asset whose device model name is exactly
 * "COMPELLENT". It passes the diagnostics-only case id and the OS name "UNKNOWN" to the shared
 * base method. GetName and GetDescription return fixed strings, and IsAborted always returns
 * false.
 */
using System;
using Torritix.Services.PHome.Log;
using log4net;

namespace Torritix.Services.PHome.Jobs.PeriodicCollection
{
    [Serializable()]
    public class CompellentStoragePeriodicCollectionJob : BasePeriodicCollectionJob
    {
        private static readonly Type declaringType = typeof(CompellentStoragePeriodicCollectionJob);
        private const string m_Name = "CompellentStoragePeriodicCollectionJob";
        private const string m_Description = "Collect Compellent Storage data periodically.";
        private static Logger log = Logger.GetInstance();
        private static ILog PJLog = LogManager.GetLogger("PeriodicCollectionLogFileAppender");
        /// <summary>
        /// Every job scheduled by this class receives ScheduledDiagnosticsJob.DiagnosticsOnlyText
        /// as its case id.
        /// </summary>
        private string caseId = ScheduledDiagnosticsJob.DiagnosticsOnlyText;
        /// <summary>
        /// Compared case-sensitively against each Asset's DeviceModel.Name, so only an exact
        /// "COMPELLENT" match is scheduled.
        /// </summary>
        private string COMPELLENT_DEVICEMODEL = "COMPELLENT";
        private static string COMPELLENT_OS = "UNKNOWN";

        public CompellentStoragePeriodicCollectionJob()
            : base()
        {
        }

        public override void Execute()
        {
            log.LogEvent(declaringType, LogLevel.INFO, "Started CompellentStoragePeriodicCollectionJob @" + @DateTime.Now);
            PJLog.Info(declaringType + ":Started CompellentStoragePeriodicCollectionJob @" + @DateTime.Now);
            // The base method does all the per-asset work synchronously before Execute returns.
            schedulePeriodicCollectionForAssets(m_Name, caseId, COMPELLENT_DEVICEMODEL, COMPELLENT_OS);
        }

        public override string GetName()
        {
            return m_Name;
        }

        public override string GetDescription()
        {
            return m_Description;
        }

        public override bool IsAborted()
        {
            return false;
        }

    }
}
