/*
 * Base class for scheduler jobs that start periodic collection for one device model. A subclass's
 * Execute passes a job name, case id, model name and OS name to
 * schedulePeriodicCollectionForAssets. That method reads every persisted Asset and keeps those
 * whose device model name equals the given string. For each kept asset it builds a
 * ScheduledDiagnosticsJob and runs it at lowest priority. DetermineDiagnosticTool chooses which
 * tool that job uses, based on the device filter configuration.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Torritix.Services.PHome.Scheduler;
using log4net;
using Torritix.Services.PHome.Log;
using Torritix.Services.PHome.Setting;
using Torritix.Services.PHome.Objects;
using Torritix.Services.PHome.Jobs.JobBases;
using Torritix.Services.PHome.Jobs.PhomePluginWindowsService;
using Amib.Threading;
using Torritix.Services.PHome.Objects.Persistable;
using Torritix.Services.Ph.Ome.Persistence;
using Torritix.Services.Ph.Ome.DeviceFiltering;

namespace Torritix.Services.PHome.Jobs.PeriodicCollection
{
	[Serializable()]
    public abstract class BasePeriodicCollectionJob : ISchedulerJob
	{
        /// <summary>
        /// PeriodicCollectionLogFileAppender is definted in the periodiccollection-log4net.config file which
        /// captures the specific periodic collection logs and stores it into separate file PeriodicCollectionLog.txt
        /// </summary>
        private static ILog PJLog = LogManager.GetLogger("PeriodicCollectionLogFileAppender");
        /// <summary>
        /// General application logger. Messages from this class go both here and to the separate
        /// periodic-collection log, PJLog.
        /// </summary>
        private static readonly Logger log = Logger.GetInstance();
        private static readonly Type declaringType = typeof(BasePeriodicCollectionJob);

        public BasePeriodicCollectionJob()
        {

        }

        abstract public void Execute();

        abstract public string GetName();

        abstract public string GetDescription();

        abstract public bool IsAborted();

        /// <summary>
        /// Runs synchronously: each job's Execute is called inside the loop, so this method returns
        /// only after every matching asset has been handled. An exception from one asset propagates
        /// and skips the assets after it. The name argument becomes the name of every job created.
        /// </summary>
        public virtual void schedulePeriodicCollectionForAssets(string name, string caseId, string deviceModel, string osName)
        {
            PersistenceManager pm = PersistenceManager.GetInstance();

            List<Asset> assetList = pm.Get<Asset>();

            //Following set of line of code is added to filter down the type of periodic collection to be scheduled
            // based on the device model

            PJLog.Info(declaringType + ":Filtering down to " + deviceModel);
            log.LogEvent(declaringType, LogLevel.INFO, " Scheduling periodic collection for device types " + deviceModel);

            // string.Equals is ordinal and case-sensitive, so a model argument of "LINUX" matches
            // only assets whose model name is exactly "LINUX", not "Linux".
            var assets = assetList.Where(asset => asset.DeviceModel.Name.Equals(deviceModel));
            foreach (Asset supportedAsset in assets)
            {
                ScheduledDiagnosticsJob periodicCollectionJob = new ScheduledDiagnosticsJob(name,
                                                                                             supportedAsset.
                                                                                                 AssetOverview, caseId,
                                                                                             this.
                                                                                                 DetermineDiagnosticTool(
                                                                                                 supportedAsset.AssetOverview),
                                                                                             osName);
                periodicCollectionJob.JobPriority = WorkItemPriority.Lowest;
                periodicCollectionJob.Execute();
                PJLog.Info(declaringType + ":Done scheduling periodical collection for " + supportedAsset.AssetOverview.ServiceTag + " | " + supportedAsset.DeviceModel.Name);
                log.LogEvent(declaringType, LogLevel.INFO, "Done scheduling periodical collection for " + supportedAsset.AssetOverview.ServiceTag + " | " + supportedAsset.DeviceModel.Name);
            }
        }

        /// <summary>
        /// Does two lookups. The first is by event source and model. If that finds nothing, a
        /// general support check runs, but its result is kept only when its diagnostic type is
        /// DSET, so the fallback path can never yield LASSO. Type checks ignore case under the
        /// current culture. Example: the primary lookup returns type "Lasso", giving LASSO. If the
        /// fallback returns "lasso", it is discarded and the result is NOT_APPLICABLE. Any other
        /// type string also gives NOT_APPLICABLE.
        /// </summary>
        protected virtual DiagnosticTool DetermineDiagnosticTool(AssetOverview asset)
        {
            var toReturn = DiagnosticTool.NOT_APPLICABLE;

            DevicesDevice device = DeviceFilter.Instance.GetDiagnosticForEventSourceAndModel(asset.EventSource, asset.Model);
            if (device == null)
            {
                device = DeviceFilter.Instance.IsSupported(asset);
                if (device != null && !(device.Diagnostic.Type.Equals("DSET", StringComparison.CurrentCultureIgnoreCase)))
                {
                    device = null;
                }
            }

            // diag is a supported one.
            if (device != null)
            {
                if (device.Diagnostic.Type.Equals("LASSO", StringComparison.CurrentCultureIgnoreCase))
                    toReturn = DiagnosticTool.LASSO;
                else if (device.Diagnostic.Type.Equals("DSET", StringComparison.CurrentCultureIgnoreCase))
                {
                    toReturn = DiagnosticTool.DSET;
                }
            }

            // NOT_APPLICABLE is still returned after this log line, and
            // schedulePeriodicCollectionForAssets passes it into the job unchanged.
            if (toReturn == DiagnosticTool.NOT_APPLICABLE)
            {
                PJLog.Info(declaringType + ":Could not determine which diagnostic to run for service tag:" + asset.ServiceTag + ", event source:" + asset.EventSource + ", and model:" + asset.Model + ". Check device filter config file.");
            }

            PJLog.Info(declaringType + ": Selected tool type " + toReturn + " for svc tag " + asset.ServiceTag);

            return toReturn;
        }
	}
}
