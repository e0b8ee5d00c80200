/*
 * Scheduler job that starts periodic collection for every asset whose device model name is exactly
 * "IDRAC7". It passes the diagnostics-only case id and the OS name "UNKNOWN" to the shared base
 * method. Name and description are fixed strings, and IsAborted always returns false.
 */
using System;
using Torritix.Services.PHome.Log;
using log4net;

namespace Torritix.Services.PHome.Jobs.PeriodicCollection
{
    [Serializable()]
    public class IDRAC7ServerPeriodicCollectionJob : BasePeriodicCollectionJob
    {
        private static readonly Type declaringType = typeof(IDRAC7ServerPeriodicCollectionJob);
        private const string m_Name = "IDRAC7ServerPeriodicCollectionJob";
        private const string m_Description = "Collect IDRAC7 Servers data periodically.";
        private static Logger log = Logger.GetInstance();
        private static ILog PJLog = LogManager.GetLogger("PeriodicCollectionLogFileAppender");
        /// <summary>
        /// Every job scheduled by this class receives ScheduledDiagnosticsJob.DiagnosticsOnlyText
        /// as its case id.
        /// </summary>
        private string caseId = ScheduledDiagnosticsJob.DiagnosticsOnlyText;
        /// <summary>
        /// Compared case-sensitively against each Asset's DeviceModel.Name, so only an exact
        /// "IDRAC7" match is scheduled.
        /// </summary>
        private string IDRAC7_DEVICEMODEL = "IDRAC7";
        private static string IDRAC7_OS = "UNKNOWN";

        public IDRAC7ServerPeriodicCollectionJob()
            : base()
        {
        }

        public override void Execute()
        {
            log.LogEvent(declaringType, LogLevel.INFO, "Started IDRAC7ServerPeriodicCollectionJob @" + @DateTime.Now);
            PJLog.Info(declaringType + ":Started IDRAC7ServerPeriodicCollectionJob @" + @DateTime.Now);
            // The base method does all the per-asset work synchronously before Execute returns.
            schedulePeriodicCollectionForAssets(m_Name, caseId, IDRAC7_DEVICEMODEL, IDRAC7_OS);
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
