/*
 * Scheduler job that starts periodic collection for every asset whose device model name is exactly
 * "LINUX". It passes the diagnostics-only case id and the OS name "Linux" to the shared base
 * method. Name and description are fixed strings, and IsAborted always returns false.
 */
using System;
using Torritix.Services.PHome.Log;
using log4net;

namespace Torritix.Services.PHome.Jobs.PeriodicCollection
{
    [Serializable()]
    public class LinuxServerPeriodicCollectionJob : BasePeriodicCollectionJob
    {
        private static readonly Type declaringType = typeof(LinuxServerPeriodicCollectionJob);
        private const string m_Name = "LinuxServerPeriodicCollectionJob";
        private const string m_Description = "Collect Linux Servers data periodically.";
        private static Logger log = Logger.GetInstance();
        private static ILog PJLog = LogManager.GetLogger("PeriodicCollectionLogFileAppender");
        /// <summary>
        /// Every job scheduled by this class receives ScheduledDiagnosticsJob.DiagnosticsOnlyText
        /// as its case id.
        /// </summary>
        private string caseId = ScheduledDiagnosticsJob.DiagnosticsOnlyText;
        /// <summary>
        /// Upper case, compared case-sensitively against DeviceModel.Name. It differs from the OS
        /// string below, which is passed on to each job as given.
        /// </summary>
        private string LINUX_DEVICEMODEL = "LINUX";
        private static string LINUX_OS = "Linux";

        public LinuxServerPeriodicCollectionJob()
            : base()
        {
        }

        public override void Execute()
        {
            log.LogEvent(declaringType, LogLevel.INFO, "Started LinuxServerPeriodicCollectionJob @" + @DateTime.Now);
            PJLog.Info(declaringType + ":Started LinuxServerPeriodicCollectionJob @" + @DateTime.Now);
            schedulePeriodicCollectionForAssets(m_Name, caseId, LINUX_DEVICEMODEL, LINUX_OS);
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
