/*
 * Keeps one scheduler job per stored device model in step with the EnableScheduleCollection
 * setting and each model's cron string. The constructor hooks two events on the WCF service
 * singleton. The scheduled-diagnostics event and the thread started by configure both run
 * configurePeriodicCollector. When collection is disabled it deletes every model's jobs; when
 * enabled it schedules a job for each model that has a cron string and no job yet. The frequency
 * event rebuilds the job of one model. Lookup, creation and deletion all depend on one naming
 * rule: the job name is the upper-cased model name followed by JOBNAME.
 */
using Torritix.Services.Ph.Ome.PhomePluginWCFService;
using Torritix.Services.Ph.Ome.Persistence;
using Torritix.Services.PHome.Log;
using Torritix.Services.PHome.Objects.Persistable;
using Torritix.Services.PHome.Scheduler;
using Torritix.Services.PHome.SharedLibrary;
using PhoneHomeCapability.DataContracts;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Torritix.Services.PHome.Jobs.PeriodicCollection
{
    /// <summary>
    /// Class to manage periodic collection jobs
    /// </summary>
    public class SchedulePeriodicCollectionJobs
    {
        #region Member variables
        private static readonly Logger log = Logger.GetInstance();

        private static readonly System.Type declaringType = typeof(SchedulePeriodicCollectionJobs);

        /// <summary>
        /// Suffix shared by job names and lookup keys. For example, model "Linux" gives the job
        /// name and key "LINUXPeriodicCollectionJob".
        /// </summary>
        private const string JOBNAME = "PeriodicCollectionJob";

        #region Device Model constants
        /// <summary>
        /// Compared with the upper-cased DeviceModel.Name in the switch of
        /// CreatePeriodicalCollectionJob(DeviceModel). A model whose name equals none of these gets
        /// no job, only an error log.
        /// </summary>
        private const string WINSRV = "WINDOWS";
        private const string LNXSRV = "LINUX";
        private const string VMSRV = "VM";
        private const string IDRAC7SRV = "IDRAC7";
        private const string CMCSRV = "CMC";
        private const string EQLSTORE = "EQUALLOGIC";
        private const string MDSTORE = "MDSERIES";
        private const string SWITCH = "DELLNETWORKING";
        /// <summary>
        /// Each trigger is named with the upper-cased model name, a hyphen and this value, for
        /// example "VM-PERIODIC-COLLECTION-TRIGGER".
        /// </summary>
        private const string PERIODICCOLLECTIONTRIGGER = "PERIODIC-COLLECTION-TRIGGER";
        #region New Models from R2.0
        private const string NASSTORE = "NASAPPLIANCE";
        private const string COMPELLENTSTORE = "COMPELLENT";
        #endregion
        #endregion

        #endregion

        /// <summary>
        /// Initializes a new instance of the <see cref="SchedulePeriodicCollectionJobs" /> class.
        /// </summary>
        public SchedulePeriodicCollectionJobs()
        {
            // The handlers attach to a singleton, so every instance built adds its own pair of
            // handlers, and each one runs when the event fires.
            PhomePluginWCFService.Instance.TriggerScheduledDiags += ToggleScheduledDiags;

            
            // Its handler acts only when the event args are ModelTypeEventArgs carrying a model
            // name.
            PhomePluginWCFService.Instance.TriggerLogFrequency += ToggleDiagsFrequency;
        }

        #region Public methods

        /// <summary>
        /// Configures this instance.
        /// </summary>
        public void configure()
        {
            // Configuration runs on a new thread that is never joined. configure returns at once,
            // and callers cannot assume jobs exist when it does.
            Thread thr = new Thread(new ThreadStart(StartConfigThread));
            thr.Start();
        }

        /// <summary>
        /// Configures the periodic collector, based on the WCF trigger setting scheduled diagnostics.
        /// </summary>
        /// <param name="sender">object that fires the WCF event.</param>
        /// <param name="e">Unused EventArgs passed by the WCF client.</param>
        public void ToggleScheduledDiags(object sender, EventArgs e)
        {
            // Sender and args are ignored; the enable setting is read again on each event.
            configurePeriodicCollector();
        }

        
        /// <summary>
        /// Rebuilds the schedule of the one model named in ModelTypeEventArgs.modelType. Any other
        /// args type, or a null or empty model name, makes it do nothing.
        /// </summary>
        public void ToggleDiagsFrequency(object sender, EventArgs e)
        {
            ModelTypeEventArgs args = e as ModelTypeEventArgs;
            if(args == null)
            {
                return;
            }
            if (!String.IsNullOrEmpty(args.modelType))
            {
                log.LogEvent(declaringType, LogLevel.HIGH, "Reconfiguring periodical collection job for " + args.modelType);
                // The old job is deleted before the cron is checked. An empty cron therefore
                // leaves the model with no job, and a non-empty one replaces the old schedule.
                DeleteExistingJobs(args.modelType);
                PersistenceManager persistenceManager = PersistenceManager.GetInstance();
                // This lookup uses modelType as given. The later
                // CreatePeriodicalCollectionJob(string) call looks the model up again by its
                // upper-cased name.
                DeviceModel deviceModel = persistenceManager.FindDevicModelByName(args.modelType);
                // A null or empty cron string means collection is switched off for this model.
                if (String.IsNullOrEmpty(deviceModel.SchedulePolicy.CronString))
                {
                    log.LogEvent(declaringType, LogLevel.HIGH,"Periodical collection job for " + args.modelType + " stopped");
                    return;
                }
                CreatePeriodicalCollectionJob(args.modelType);
                log.LogEvent(declaringType, LogLevel.HIGH, "Reconfigured periodical collection job for " + args.modelType);
            }
        }

         /// <summary>
         /// Does work only when scheduled collection is enabled and the asset is non-null. If no
         /// diagnostic tool can be found, it sets DiagnosticStatus to Diag_Not_Supported and saves
         /// the overview. Assets with a supported tool are left unchanged. Any exception is logged
         /// and swallowed, so the caller never sees a failure.
         /// </summary>
         public static void UpdatePeriodicCollectionStausForNewDevice(AssetOverview asset)
        {
            if (ApplicationSettings.EnableScheduleCollection)
            {
                try
                {
                    if (asset != null)
                    {
                        PersistenceManager persistenceManager = PersistenceManager.GetInstance();
                        DiagnosticTool deviceDiagnosticToolType = DetermineDiagnosticTool(asset);

                        if (deviceDiagnosticToolType == DiagnosticTool.NOT_APPLICABLE)
                        {
                            asset.DiagnosticStatus = ProgressDetail.Diag_Not_Supported.ToString();
                            persistenceManager.Update<AssetOverview>(asset);
                            log.LogEvent(declaringType, LogLevel.WARN, "Diagnostics not supported for " + asset.ServiceTag);
                        }
                    }
                }
                catch (Exception ex)
                {
                    log.LogEvent(declaringType, LogLevel.ERR, "Encountered exception while handling scheduled diagnostic determination. Error: " + ex.Message + "\n" + ex.StackTrace);
                }
            }
        }

         /// <summary>
         /// First asks the device filter for an entry by event source and model. If none is found,
         /// it falls back to IsSupported(asset). The entry's diagnostic type is then mapped,
         /// ignoring case, to LASSO or DSET; any other type, or no entry, stays NOT_APPLICABLE.
         /// </summary>
         private static DiagnosticTool DetermineDiagnosticTool(AssetOverview asset)
         {
             DiagnosticTool deviceDiagnosticToolType = DiagnosticTool.NOT_APPLICABLE;
            // asset overview is used to lookup device filter information.
            Torritix.Services.Ph.Ome.DeviceFiltering.DevicesDevice deviceInformation = Torritix.Services.Ph.Ome.DeviceFiltering.DeviceFilter.Instance.GetDiagnosticForEventSourceAndModel(
                asset.EventSource, asset.Model);

            if (deviceInformation == null)
            {
                deviceInformation = Torritix.Services.Ph.Ome.DeviceFiltering.DeviceFilter.Instance.IsSupported(asset);

                // A fallback entry is kept only when its type is DSET, so the fallback can never
                // yield LASSO. For example, a fallback type of "lasso" is dropped and the result
                // is NOT_APPLICABLE.
                if (deviceInformation != null && !deviceInformation.Diagnostic.Type.Equals("DSET", StringComparison.CurrentCultureIgnoreCase))
                {
                    deviceInformation = null;
                }
            }
            
           
            if (deviceInformation != null)
            {
                // Both comparisons use the current culture and ignore case.
                if (deviceInformation.Diagnostic.Type.Equals("LASSO", StringComparison.CurrentCultureIgnoreCase))
                {
                    deviceDiagnosticToolType = DiagnosticTool.LASSO;
                }
                else if (deviceInformation.Diagnostic.Type.Equals("DSET", StringComparison.CurrentCultureIgnoreCase))
                {
                    deviceDiagnosticToolType = DiagnosticTool.DSET;
                }
                
            }

            // An undetermined tool is logged as an error, and the "Selected tool type" line below
            // is still written with NOT_APPLICABLE.
            if (deviceDiagnosticToolType == DiagnosticTool.NOT_APPLICABLE)
            {
                log.LogEvent(declaringType, LogLevel.ERR, "Could not determine which diagnostic to run for service tag:" + asset.ServiceTag + ", event source:" + asset.EventSource + ", and model:" + asset.Model + ". Check device filter config file.");
            }
            log.LogEvent(declaringType, LogLevel.HIGH, "Selected tool type " + deviceDiagnosticToolType + " for svc tag " + asset.ServiceTag);
            return deviceDiagnosticToolType;
        }
         #endregion
        #region Private methods

        /// <summary>
        /// Thread entry point used by configure.
        /// </summary>
        private void StartConfigThread()
        {
            configurePeriodicCollector();
        }


        /// <summary>
        /// Configures the periodic collector based on Enabled property in the settings.
        /// </summary>
        private void configurePeriodicCollector()
        {
            // The setting is read at call time. Enabling creates only the jobs that are missing
            // and does not reschedule existing ones, so a changed cron takes effect only through
            // ToggleDiagsFrequency.
            if(!ApplicationSettings.EnableScheduleCollection)
            {
                log.LogEvent(declaringType, LogLevel.HIGH, "Disabling periodic collection");
                DisablePeriodicCollectionJobs();
                log.LogEvent(declaringType, LogLevel.HIGH, "Disabled periodic collection");
            }
            else
            {
                log.LogEvent(declaringType, LogLevel.HIGH, "Enabling periodic collection");
                EnablePeriodicalCollectionJobs();
                log.LogEvent(declaringType, LogLevel.HIGH, "Enabled periodic collection");
            }
        }

        /// <summary>
        /// Creates the periodical collection job.
        /// </summary>
        /// <param name="deviceModel">The device model.</param>
        private void CreatePeriodicalCollectionJob(string deviceModel)
        {
            log.LogEvent(declaringType, LogLevel.HIGH, "");
            PersistenceManager persistenceManager = PersistenceManager.GetInstance();
            // The name is upper-cased before the lookup, whatever case the caller passed.
            DeviceModel deviceModelRow = persistenceManager.FindDevicModelByName(deviceModel.ToUpper());
            CreatePeriodicalCollectionJob(deviceModelRow);
            log.LogEvent(declaringType, LogLevel.HIGH, "Created periodical collection job for " + deviceModel);
        }

        /// <summary>
        /// Builds a new job object for the model and registers it with the model's cron string.
        /// Each case names the job with its model prefix plus JOBNAME, which is the same key
        /// DeleteExistingJobs and EnablePeriodicalCollectionJobs search for. For example,
        /// "Compellent" becomes "COMPELLENT", which gives the job "COMPELLENTPeriodicCollectionJob"
        /// and the trigger "COMPELLENT-PERIODIC-COLLECTION-TRIGGER".
        /// </summary>
        private void CreatePeriodicalCollectionJob(DeviceModel deviceModel)
        {
            // The cron string is not checked here; both callers reject an empty cron before
            // calling.
            String strCron = deviceModel.SchedulePolicy.CronString;
            String strDeviceType = deviceModel.Name.ToUpper();

            ScheduleManager scheduler = ScheduleManager.GetInstance();
            switch (strDeviceType)
            {
                case WINSRV:
                    WindowsServerPeriodicCollectionJob winJob = new WindowsServerPeriodicCollectionJob();
                    scheduler.ScheduleTask(winJob, strCron, "WINDOWS" + JOBNAME, "WINDOWS-" + PERIODICCOLLECTIONTRIGGER, true);
                    log.LogEvent(declaringType, LogLevel.HIGH, "Enabled periodic collection for " + winJob.GetName() + " cron :" + strCron);
                    break;
                case LNXSRV:
                    LinuxServerPeriodicCollectionJob lnxJob = new LinuxServerPeriodicCollectionJob();
                    scheduler.ScheduleTask(lnxJob, strCron, "LINUX"+JOBNAME, "LINUX-" + PERIODICCOLLECTIONTRIGGER, true);
                    log.LogEvent(declaringType, LogLevel.HIGH, "Enabled periodic collection for " + lnxJob.GetName() + " cron :" + strCron);
                    break;
                case VMSRV:
                    VMServerPeriodicCollectionJob vmJob = new VMServerPeriodicCollectionJob();
                    scheduler.ScheduleTask(vmJob, strCron, "VM" + JOBNAME, "VM-" + PERIODICCOLLECTIONTRIGGER, true);
                    log.LogEvent(declaringType, LogLevel.HIGH, "Enabled periodic collection for " + vmJob.GetName() + " cron :" + strCron);
                    break;
                case IDRAC7SRV:
                    IDRAC7ServerPeriodicCollectionJob i7Job = new IDRAC7ServerPeriodicCollectionJob();
                    scheduler.ScheduleTask(i7Job, strCron, "IDRAC7" + JOBNAME, "IDRAC7-" + PERIODICCOLLECTIONTRIGGER, true);
                    log.LogEvent(declaringType, LogLevel.HIGH, "Enabled periodic collection for " + i7Job.GetName() + " cron :" + strCron);
                    break;
                case CMCSRV:
                    CMCServerPeriodicCollectionJob cmcJob = new CMCServerPeriodicCollectionJob();
                    scheduler.ScheduleTask(cmcJob, strCron, "CMC" + JOBNAME, "CMC-" + PERIODICCOLLECTIONTRIGGER,true);
                    log.LogEvent(declaringType, LogLevel.HIGH, "Enabled periodic collection for " + cmcJob.GetName() + " cron :" + strCron);
                    break;
                case EQLSTORE:
                    EqualLogicStoragePeriodicCollectionJob eqlStore = new EqualLogicStoragePeriodicCollectionJob();
                    scheduler.ScheduleTask(eqlStore, strCron, "EQUALLOGIC"+JOBNAME, "EQUALLOGIC-" + PERIODICCOLLECTIONTRIGGER, true);
                    log.LogEvent(declaringType, LogLevel.HIGH, "Enabled periodic collection for " + eqlStore.GetName() + " cron :" + strCron);
                    break;
                case MDSTORE:
                    MDSeriesStoragePeriodicCollectionJob mdStore = new MDSeriesStoragePeriodicCollectionJob();
                    scheduler.ScheduleTask(mdStore, strCron, "MDSERIES" + JOBNAME, "MDSERIES-" + PERIODICCOLLECTIONTRIGGER, true);
                    log.LogEvent(declaringType, LogLevel.HIGH, "Enabled periodic collection for " + mdStore.GetName() + " cron :" + strCron);
                    break;
                case SWITCH:
                    SwitchPeriodicCollectionJob switchJob = new SwitchPeriodicCollectionJob();
                    scheduler.ScheduleTask(switchJob, strCron, "DELLNETWORKING" + JOBNAME, "DELLNETWORKING-" + PERIODICCOLLECTIONTRIGGER, true);
                    log.LogEvent(declaringType, LogLevel.HIGH, "Enabled periodic collection for " + switchJob.GetName() + " cron :" + strCron);
                    break;
                case NASSTORE:
                    NasAppliancePeriodicCollectionJob nasJob = new NasAppliancePeriodicCollectionJob();
                    scheduler.ScheduleTask(nasJob, strCron, "NASAPPLIANCE" + JOBNAME, "NASAPPLIANCE-" + PERIODICCOLLECTIONTRIGGER, true);
                    log.LogEvent(declaringType, LogLevel.HIGH, "Enabled periodic collection for " + nasJob.GetName() + " cron :" + strCron);
                    break;
                case COMPELLENTSTORE:
                    CompellentStoragePeriodicCollectionJob compellentJob = new CompellentStoragePeriodicCollectionJob();
                    scheduler.ScheduleTask(compellentJob, strCron, "COMPELLENT" + JOBNAME, "COMPELLENT-" + PERIODICCOLLECTIONTRIGGER, true);
                    log.LogEvent(declaringType, LogLevel.HIGH, "Enabled periodic collection for " + compellentJob.GetName() + " cron :" + strCron);
                    break;
                // An unknown model name schedules nothing, and the caller still logs "Created".
                default:
                    log.LogEvent(declaringType, LogLevel.ERR, "Unsupported device model.Please update the code");
                    break;
            }
        }

        /// <summary>
        /// Enables all periodical collection jobs.
        /// </summary>
        private void EnablePeriodicalCollectionJobs()
        {
            PersistenceManager persistenceManager = PersistenceManager.GetInstance();
            List<DeviceModel> deviceModels = persistenceManager.Get<DeviceModel>();

            // Each model has its own try/catch, so a failure on one model is logged and the loop
            // moves on to the next.
            foreach (DeviceModel deviceModel in deviceModels)
            {
                try
                {
                    ScheduleManager scheduleManager = ScheduleManager.GetInstance();
                    // Job names are fetched again for each model, so a job created earlier in this
                    // loop is visible to later lookups.
                    List<string> jobNames = scheduleManager.GetJobNames();
                    String strJobName = deviceModel.Name.ToUpper() + JOBNAME;

                    // Uses a substring match, not equality. Any existing job whose name contains
                    // the key counts as present.
                    List<string> iJobs = jobNames.FindAll(delegate(string test)
                    {
                        if (test.Contains(strJobName))
                        { return true; }
                        else { return false; }
                    });

                    // When a job already exists, creation is skipped, but the asset updates below
                    // still run for this model.
                    if (null != iJobs && iJobs.Count() > 0)
                    {
                        log.LogEvent(declaringType, LogLevel.VERBOSE, strJobName + " already exists so not creating it!");
                    }
                    else
                    {
                        if (String.IsNullOrEmpty(deviceModel.SchedulePolicy.CronString))
                        {
                            // This case causes each device to stop periodic collections when dashed to disabled.
                            log.LogEvent(declaringType, LogLevel.HIGH, "Periodic collection is disabled for " + deviceModel.Name + " device type as cron string is empty");
                            // Skips the asset updates below for a model whose collection is
                            // disabled.
                            continue;
                        }
                        else
                        {
                            CreatePeriodicalCollectionJob(deviceModel);
                        }
                    }

                    // All assets are loaded again for each model. The loop then picks the assets
                    // whose model name matches this model, ignoring case.
                    List<Asset> assets = persistenceManager.Get<Asset>();
                    foreach (Asset asset in assets)
                    {
                        // Assets with a null DeviceModel are skipped, as are assets where either
                        // name is empty.
                        if (asset.DeviceModel != null && !String.IsNullOrEmpty(deviceModel.Name) && !String.IsNullOrEmpty(asset.DeviceModel.Name) && (String.Compare(deviceModel.Name, asset.DeviceModel.Name,true) == 0))
                        {
                            // Saves the asset's AssetOverview back through the persistence manager
                            // without changing any of its fields here.
                            persistenceManager.Update<AssetOverview>(asset.AssetOverview);
                            log.LogEvent(declaringType, LogLevel.HIGH, "Scheduling periodical collection for " + asset.AssetOverview.ServiceTag + " | " + asset.DeviceModel.Name);
                        }
                    }
                }
                catch (Exception e)
                {
                    log.LogEvent(declaringType, LogLevel.ERR, "Encountered exception. Error: " + e.Message + "\n" + e.StackTrace);
                }
            }
        }

        /// <summary>
        /// Disables all periodical collection jobs.
        /// </summary>
        private void DisablePeriodicCollectionJobs()
        {
            PersistenceManager persistenceManager = PersistenceManager.GetInstance();

            List<DeviceModel> deviceModels = persistenceManager.Get<DeviceModel>();
            // These log lines repeat the messages written around this call by
            // configurePeriodicCollector.
            log.LogEvent(declaringType, LogLevel.HIGH, "Disabling periodic collection"); // Left on purpose. Helpful for log review
            foreach (DeviceModel deviceModel in deviceModels)
            {
                // One deletion pass per stored model, each keyed by that model's name.
                DeleteExistingJobs(deviceModel.Name);
            }
            log.LogEvent(declaringType, LogLevel.HIGH, "Disabled periodic collection"); // Left on purpose. Helpful for log review
        }


        /// <summary>
        /// Deletes the existing job if it is scheduled by any chance, since trigger will reschedule job, definately.
        /// </summary>
        /// <param name="modelType">The device model for which jobs need to be deleted.</param>
        private void DeleteExistingJobs(string modelType)
        {
            // Deletes every scheduled job whose name contains the upper-cased model name plus
            // JOBNAME. If nothing matches, it does nothing.
            ScheduleManager scheduleManager = ScheduleManager.GetInstance();
            List<string> jobNames = scheduleManager.GetJobNames();
            // The model name is upper-cased, so the caller's casing does not matter. This matches
            // the upper-case prefixes used when jobs are created.
            String strJobName = modelType.ToUpper() + JOBNAME;
            List<string> iJobs = jobNames.FindAll(delegate(string test)
            {
                if (test.Contains(strJobName))
                { return true; }
                else { return false; }
            });

            if (null != iJobs && iJobs.Count > 0)
            {
                log.LogEvent(declaringType, LogLevel.HIGH, strJobName + " already exists in Scheduler. Deleting them...");
                foreach (String job in iJobs)
                {
                    // A failed delete is logged with the lookup key rather than the job's own
                    // name, and the loop goes on to the remaining jobs.
                    if (!scheduleManager.DeleteJob(job))
                    {
                        log.LogEvent(declaringType, LogLevel.ERR, "Failed to delete " + strJobName);
                    }
                }
            }
        }

        #endregion
    }
}
