/*
 * Runs an auto-update executable from the install directory as a job, either when the scheduler
 * calls Execute or when the plugin service raises its TriggerAutoUpdateExe event. The constructor
 * wires that event to Execute, so every constructed instance adds its own handler. Failures are
 * only logged, never thrown, so neither caller learns whether the launch worked.
 */
using Torritix.Services.PHome.Log;
using Torritix.Services.PHome.Scheduler;
using System;
using Torritix.Services.PHome.Jobs.JobBases;
using Torritix.Services.PHome.SharedLibrary;
using PhoneHomeCapability;
using Torritix.Services.PHome.Setting;
using Torritix.Services.PHome.Common;
using PhoneHomeCapability.DataContracts;

namespace Torritix.Services.PHome.Jobs.Jobs
{
    [Serializable]
    public class DSAUpdateJob : ProcessExceuctionJobBase
    {
        static new Logger log = Logger.GetInstance();
        public DSAUpdateJob()
        {
           
            // The handler is added on every construction and not removed here, so the service
            // instance keeps this job reachable and each raise of the event launches the
            // executable once per subscribed job.
            Ph.Ome.PhomePluginWCFService.PhomePluginWCFService.Instance.TriggerAutoUpdateExe += (sender, e) => { TriggerAutoUpdate(sender, e); };
        }
        private string m_Name = "DSAUpdateJob";
        private string m_Description = "Update SupportAssist Software";
        public override string GetName()
        {
            return m_Name;
        }

        public override string GetDescription()
        {
            return m_Description;
        }

        /// <summary>
        /// Trigger AutoUpdate Method triggers the AutoUpdate application
        /// by running this job.
        /// </summary>
        /// <param name="sender">Source of the TriggerAutoUpdateExe event</param>
        /// <param name="e">Event arguments</param>
        private void TriggerAutoUpdate(object sender, EventArgs e)
        {
            Execute();
        }

      
        /// <summary>
        /// Starts the AutoUpdate Application with admin rights
        /// </summary>
        public override void Execute()
        {

            string processName = "SupportAssistTriggerAutoUpdate.exe";
            bool updateTriggered = true;
            try
            {

                Logger.GetInstance().LogEvent(GetType().Name, LogLevel.Info, "Triggering AutoUpdate Exe");


                ProcessUtil pUtil = new ProcessUtil();
                // The install directory is both where the executable is looked up and the working
                // directory handed to the process launcher.
                string strAppPath = Settings.GetInstance().InstallDir;

                log.LogEvent(GetType().Name, LogLevel.Info, "Application Path :" + strAppPath + "\\" + processName);
                // A false result means the process could not be created; that outcome is only
                // logged, so Execute returns normally either way.
                updateTriggered = pUtil.CreateProcessAsAdminUser(System.IO.Path.Combine(strAppPath, processName), strAppPath);
                if (updateTriggered)
                {

                    Logger.GetInstance().LogEvent(GetType().Name, LogLevel.Info, "AutoUpdate Exe successfully triggered");
                }
                else
                {
                    Logger.GetInstance().LogEvent(GetType().Name, LogLevel.Info, "Could not create process for AutoUpdate Exe... It cannot be triggered");

                }
            }
            catch (Exception ex)
            {
                // Any exception, from Settings or from the launcher, is caught and logged at Info
                // level, so neither the scheduler nor the event source sees it.
                Logger.GetInstance().LogEvent(GetType().Name, LogLevel.Info, "Error in TriggerAutoUpdate Method :" + ex.Message);
            }

        }
        /// <summary>
        /// IsAborted Method
        /// </summary>
        /// <returns>Always false</returns>
        public override bool IsAborted()
        {
            return false;

        }
    }
}
