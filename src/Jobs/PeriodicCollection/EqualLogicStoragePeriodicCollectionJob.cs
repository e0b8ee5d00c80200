/*
 * Scheduler job that starts periodic collection for every asset whose device model name is exactly
 * "EQUALLOGIC". It passes the diagnostics-only case id and the OS name "UNKNOWN" to the shared
 * base method. GetName and GetDescription return fixed strings, and IsAborted always returns
 * false.
 */
using System;
using Torritix.Services.PHome.Log;
using log4net;

namespace Torritix.Services.PHome.Jobs.PeriodicCollection
{
    [Serializable()]
    public class EqualLogicStoragePeriodicCollectionJob : BasePeriodicCollectionJob
    {
        private static readonly Type declaringType = typeof(EqualLogicStoragePeriodicCollectionJob);
        private const string m_Name = "EqualLogicStoragePeriodicCollectionJob";
        private const string m_Description = "Collect EqualLogic Storage data periodically.";
        private static Logger log = Logger.GetInstance();
        private static ILog PJLog = LogManager.GetLogger("PeriodicCollectionLogFileAppender");
        /// <summary>
        /// Every job scheduled by this class receives ScheduledDiagnosticsJob.DiagnosticsOnlyText
        /// as its case id.
        /// </summary>
        private string caseId = ScheduledDiagnosticsJob.DiagnosticsOnlyText;
        /// <summary>
        /// Compared case-sensitively against each Asset's DeviceModel.Name, so only an exact
        /// "EQUALLOGIC" match is scheduled.
        /// </summary>
        private string EQUALLOGIC_DEVICEMODEL = "EQUALLOGIC";
        private static string EQUALLOGIC_OS = "UNKNOWN";

        public EqualLogicStoragePeriodicCollectionJob()
            : base()
        {
        }

        public override void Execute()
        {
            log.LogEvent(declaringType, LogLevel.INFO, "Started EqualLogicStoragePeriodicCollectionJob @" + @DateTime.Now);
            PJLog.Info(declaringType + ":Started EqualLogicStoragePeriodicCollectionJob @" + @DateTime.Now);
            // The base method does all the per-asset work synchronously before Execute returns.
            schedulePeriodicCollectionForAssets(m_Name, caseId, EQUALLOGIC_DEVICEMODEL, EQUALLOGIC_OS);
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
