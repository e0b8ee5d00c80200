 /*
  * Scheduler job that asks AlertManager to register this instance for the cloud UI, but only when
  * an instance ID is configured; without one it logs and returns. Any exception from the
  * registration is logged and not rethrown, so the scheduler sees the run as finished.
  */
 using Torritix.Services.PHome.Log;
using Torritix.Services.PHome.ETorritixAPIManager;
using System;
using Torritix.Services.PHome.Setting;
using Torritix.Services.PHome.Scheduler;
namespace Torritix.Services.Ph.Ome.PhomePluginWindowsService.Jobs
{
    [Serializable]
    public class CloudUIRegistrationJob : ISchedulerJob
    {
        private static Logger myLogger = Logger.GetInstance();
        private string m_Name = "CloudUIRegistrationJob";
        private string m_Description = "Do Registration for cloud UI Periodically.";

        #region ISchedulerJob Members

        public CloudUIRegistrationJob()
        {

        }

        public string GetName()
        {
            return m_Name;
        }

        public string GetDescription()
        {
            return m_Description;
        }

        public void Execute()
        {
            RegisterForCloudUI();
        }

        /// <summary>
        /// The job never reports itself as aborted.
        /// </summary>
        public bool IsAborted()
        {
            return false;
        }

        #endregion

        /// <summary>
        /// To register cloud UI periodically
        /// </summary>
        private void RegisterForCloudUI()
        {
            myLogger.LogEvent(typeof(CloudUIRegistrationJob), LogLevel.Information, "Cloud UI Registration Job is Started.");
            try
            {
                // The AlertManager instance is fetched before the ID check, so an error in
                // obtaining it is also caught and logged below.
                AlertManager alertMgr = AlertManager.Instance;
                if (!string.IsNullOrEmpty(Settings.GetInstance().ID))
                {
                    alertMgr.RegisterForCloudUI();
                }
                else
                {
                    myLogger.LogEvent(typeof(CloudUIRegistrationJob), LogLevel.Information, "There is no Client ID.So stopping the Cloud UI Registration");
                }
                myLogger.LogEvent(typeof(CloudUIRegistrationJob), LogLevel.Information, "Cloud UI Registration Job is Ended.");
            }
            catch (Exception ex)
            {
                myLogger.LogEvent(GetType().Name, LogLevel.Error, "Error in Registration For Cloud UI", ex);
            }
        }
    }
}
