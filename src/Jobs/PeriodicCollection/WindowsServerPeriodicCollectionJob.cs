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
    /// Class to implement Periodical collection for Windows Servers.
    /// </summary>
    [Serializable]
    public class WindowsServerPeriodicCollectionJob : BasePeriodicCollectionJob
    {
        /// <summary>
        /// Every type-specific value here is static, so the serialized job carries none of them and
        /// each process uses these initializers.
        /// </summary>
        private static string caseId = ScheduledDiagnosticsJob.DiagnosticsOnlyText;
        private const string m_Name = "WindowsServerPeriodicCollectionJob";
        private const string m_Description = "Collect Windows Servers data periodically.";
        /// <summary>
        /// The model and the OS differ in case ("WINDOWS" against "Windows"), and both are passed
        /// unchanged to schedulePeriodicCollectionForAssets.
        /// </summary>
        private static string WINDOWS_DEVICEMODEL = "WINDOWS";
        private static string WINDOWS_OS = "Windows";
        private static readonly System.Type declaringType = typeof(WindowsServerPeriodicCollectionJob);
        private static Torritix.Services.PHome.Log.Logger log = Torritix.Services.PHome.Log.Logger.GetInstance();

        /// <summary>
        /// This logger name is shared with the other periodic jobs, and the declaringType prefix
        /// identifies this one.
        /// </summary>
        private static log4net.ILog PJLog = log4net.LogManager.GetLogger("PeriodicCollectionLogFileAppender");

        /// <summary>
        /// Initializes a new instance of the <see cref="WindowsServerPeriodicCollectionJob"/> class.
        /// </summary>
        public WindowsServerPeriodicCollectionJob()
            : base()
        {
        }

        /// <summary>
        /// Execute method should contain logic required to gather data from remote device.
        /// </summary>
        public override void Execute()
        {
            // Logged before scheduling so the start is recorded even if scheduling throws, and
            // each line reads DateTime.Now separately.
            log.LogEvent(declaringType, LogLevel.HIGH, String.Concat("Started WindowsServerPeriodicCollectionJob @", DateTime.Now));
            PJLog.Info(declaringType.ToString() + ":" + "Started WindowsServerPeriodicCollectionJob @" + DateTime.Now);
            // m_Name is passed here and also returned by GetName, so renaming it changes both.
            schedulePeriodicCollectionForAssets(m_Name, caseId, WINDOWS_DEVICEMODEL, WINDOWS_OS);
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
