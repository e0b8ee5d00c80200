/*
 * Scheduler job that starts periodic collection for every asset whose device model name is exactly
 * "CMC". It hands the shared base method the diagnostics-only case id and the OS name "UNKNOWN".
 * Name and description are fixed, and IsAborted always returns false.
 */
using System;
using Torritix.Services.PHome.Log;
using log4net;

namespace Torritix.Services.PHome.Jobs.PeriodicCollection
{
    [Serializable()]
    public class CMCServerPeriodicCollectionJob : BasePeriodicCollectionJob
    {
        private static readonly Type declaringType = typeof(CMCServerPeriodicCollectionJob);
        private const string m_Name = "CMCServerPeriodicCollectionJob";
        private const string m_Description = "Collect CMC Servers data periodically.";
        private static Logger log = Logger.GetInstance();
        private static ILog PJLog = LogManager.GetLogger("PeriodicCollectionLogFileAppender");
        /// <summary>
        /// Every job scheduled by this class receives ScheduledDiagnosticsJob.DiagnosticsOnlyText
        /// as its case id.
        /// </summary>
        private string caseId = ScheduledDiagnosticsJob.DiagnosticsOnlyText;
        /// <summary>
        /// Compared case-sensitively against each Asset's DeviceModel.Name, so assets named "Cmc"
        /// would not be picked up.
        /// </summary>
        private string CMC_DEVICEMODEL = "CMC";
        private static string CMC_OS = "UNKNOWN";

        public CMCServerPeriodicCollectionJob()
            : base()
        {
        }

        public override void Execute()
        {
            log.LogEvent(declaringType, LogLevel.INFO, "Started CMCServerPeriodicCollectionJob @" + @DateTime.Now);
            PJLog.Info(declaringType + ":Started CMCServerPeriodicCollectionJob @" + @DateTime.Now);
            // All the per-asset work happens in the base method, synchronously, before Execute
            // returns.
            schedulePeriodicCollectionForAssets(m_Name, caseId, CMC_DEVICEMODEL, CMC_OS);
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
