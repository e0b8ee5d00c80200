/*
 * Turns a run-diagnostics request raised by the plugin service into a scheduled diagnostics job
 * for one device. The constructor subscribes to the service's event. Each event that carries a
 * service tag loads that asset's overview and passes it through a chain of checks: a run already
 * in progress is skipped with a warning, the tool is chosen from the device filter configuration,
 * and an asset with no usable tool is marked not supported. Otherwise the asset's OS details and
 * IP address are gathered and a highest-priority job is handed to the scheduler.
 */
using System;
using System.Collections.Generic;
using Torritix.Services.PHome.Scheduler;
using Torritix.Services.Ph.Ome.PhomePluginWCFService;
using Torritix.Services.PHome.ETorritixAPIManager;
using Torritix.Services.PHome.Log;
using Torritix.Services.Ph.Ome.Persistence;
using Torritix.Services.PHome.Setting;
using PhoneHomeCapability.DataContracts;
using AssetOverview = Torritix.Services.PHome.Objects.Persistable.AssetOverview;

namespace Torritix.Services.PHome.Jobs.PhomePluginWindowsService
{
    public class HandleRunDiagnostics
    {
        private PhomePluginWCFService service;
        private Logger logger = Logger.GetInstance();
        private ScheduleManager scheduler = ScheduleManager.GetInstance();
        /// <summary>
        /// Prefix for each scheduled job's name; the service tag is appended, so tag ABC1234 gives
        /// "RunDiagnosticsJob_SendSystemLogs_ABC1234".
        /// </summary>
        private string jobName = "RunDiagnosticsJob_SendSystemLogs_";
        private PersistenceManager pm = PersistenceManager.GetInstance();

        public HandleRunDiagnostics()
        {
            // The handler is attached to the shared service instance, so every
            // HandleRunDiagnostics that is constructed adds its own handler, and one event is
            // handled once per instance.
            service = PhomePluginWCFService.Instance;
            service.TriggerRunDiagnosticsJob += (object sender, EventArgs e) => { TriggerDiagnosticsJob(sender, e); };
        }

        private void TriggerDiagnosticsJob(object sender, EventArgs e)
        {
            // Only AssetOverviewEventArgs carry a tag; other event args, or a null tag, are
            // ignored and nothing is logged.
            AssetOverviewEventArgs ea = e as AssetOverviewEventArgs;
            if (ea != null && ea.deviceServiceTag != null)
            {
                var asset = pm.GetAssetOverviewForServiceTag(ea.deviceServiceTag);
                // If the lookup yields null, HandleDiagnostics does nothing.
                HandleDiagnostics(asset);
            }
        }

        private void HandleDiagnostics(AssetOverview asset)
        {
            // The catch logs any exception from tool selection, persistence or scheduling, so it
            // does not propagate back into the service event that started this call.
            try
            {
                if (asset != null)
                {
                    DiagnosticTool tool;
                    if (AssetDiagnosticsAllowed(asset))
                    {
                        tool = DetermineDiagnosticTool(asset);
                        // Only NOT_APPLICABLE stops here; LASSO and DSET both fall through to
                        // scheduling.
                        switch (tool)
                        {
                            case DiagnosticTool.NOT_APPLICABLE:
                                DiagnosticsNotSupported(asset);
                                return;
                        }

                        // An asset with no case ID still gets a run, recorded under the job's
                        // diagnostics-only text in place of a case ID.
                        var caseId = string.IsNullOrEmpty(asset.CaseId) ? RunDiagnosticsJob.DiagnosticsOnlyText : asset.CaseId;
                        ScheduleDiagnostics(asset, caseId, tool);
                    }
                    else
                    {
                        var msg = "Not running scheduled diagnostics for service tag "+asset.ServiceTag+" because it is currently running.";
                        logger.LogEvent(GetType().Name,LogLevel.WARN,msg);
                    }                                    
                }
            }
            catch (Exception ex)
            {
                logger.LogEvent(GetType().Name,LogLevel.ERROR,"Encountered exception while handling scheduled diagnostic determination. Error: "+ex.Message+"\n"+ex.StackTrace);
            }
        }

        private void ScheduleDiagnostics(AssetOverview asset, string caseId, DiagnosticTool tool)
        {
            // A null scheduler instance is logged as an error, and no job is created.
            var scheduler = ScheduleManager.GetInstance();
            if (scheduler != null)
            {
                logger.LogEvent(GetType().Name,LogLevel.VERBOSE,"Scheduling "+tool + " for service tag "+ asset.ServiceTag + " and model "+ asset.Model);
                var pm = PersistenceManager.GetInstance();

                pm.Update<AssetOverview>(asset);
                var myOS = String.Empty;
                var myOSRevision = String.Empty;

                // OS name and revision come from the first supported device whose tag equals the
                // asset's tag exactly (ordinal, case-sensitive). With no match or no device list,
                // both stay empty strings and are passed to the job that way.
                var phomeService = PhomePluginWCFService.Instance;
                List<Device> assets = phomeService.GetAllSupportedDevices();
                if (assets != null && assets.Count > 0)
                {
                    foreach (Device d in assets)
                    {
                        if (asset.ServiceTag.Equals(d.ServiceTag))
                        {
                            myOS = d.OSName;
                            myOSRevision = d.OSRevision;
                            break;
                        }
                    }
                }
                var myInternalIP = DiagnosticHelper.diagnosticHelper.GetIpAddressForDevice(asset);

                var job = new RunDiagnosticsJob(asset.ServiceTag, caseId, asset.Model, myInternalIP, tool, myOS, myOSRevision, jobName+asset.ServiceTag);
                // Highest priority puts this request ahead of jobs left at Normal, the default set
                // in ProcessExceuctionJobBase.
                job.JobPriority = Amib.Threading.WorkItemPriority.Highest;
                scheduler.ScheduleTask(job);
            }
            else
            {
                logger.LogEvent(GetType().Name,LogLevel.ERROR,"Couldn't schedule diagnostics run, no scheduler!");
            }
        }

        /// <summary>
        /// Determines whether we should execute our diagnostic determination task for
        /// the provided asset. If the asset is currently performing a diagnostic run, we
        /// don't want to disrupt that process
        /// </summary>
        /// <returns>Boolean value indicating whether the specified asset is applicable for
        /// diagnostics determination or not</returns>
        private bool AssetDiagnosticsAllowed(AssetOverview asset)
        {
            // The status is stored as the enum member's name, so it is compared as a string; any
            // other value, including null, allows a run.
            return asset.DiagnosticStatus != ProgressDetail.DIAGNOSTIC_RUN_IN_PROGRESS.ToString();
        }

        private void DiagnosticsNotSupported(AssetOverview asset)
        {
            // NOT_SUPPORTED is recorded on the asset and persisted, so the outcome is stored even
            // though no job is scheduled.
            asset.DiagnosticStatus = ProgressDetail.NOT_SUPPORTED.ToString();
            var pm = PersistenceManager.GetInstance();
            pm.Update<AssetOverview>(asset);
            logger.LogEvent(GetType().Name, LogLevel.WARN, "Diagnostics not supported for "+ asset.ServiceTag);
        }

        /// <summary>
        /// Contains all of the logic used to determine what type of diagnostic tool to run
        /// based on system model name and event source.
        /// </summary>
        /// <param name="asset">AssetOverview asset to match information to algorithm.</param>
        /// <returns>An enum value of type DiagnosticTool to indicate what type of
        /// diagnostic tool to run.</returns>
        private DiagnosticTool DetermineDiagnosticTool(AssetOverview asset)
        {
            DiagnosticTool tool = DiagnosticTool.NOT_APPLICABLE;

            // The first lookup matches on both the asset's event source and its model.
            var device=Torritix.Services.Ph.Ome.DeviceFiltering.DeviceFilter.Instance.GetDiagnosticForEventSourceAndModel(asset.EventSource,asset.Model);
            
            if (device == null)
            {
                // The fallback support check is accepted only when it names DSET, so LASSO can be
                // chosen only through the event-source-and-model match above.
                device = Torritix.Services.Ph.Ome.DeviceFiltering.DeviceFilter.Instance.IsSupported(asset);
                //make sure we are actually supported for diagnostics
                if(!device.Diagnostic.Type.Equals("DSET",StringComparison.CurrentCultureIgnoreCase))
                {
                    device = null;
                }
            }
            if (device != null)
            {
                // Type names are compared ignoring case, so "lasso" or "Dset" in the configuration
                // also match; any other type leaves the tool at NOT_APPLICABLE.
                if (device.Diagnostic.Type.Equals("LASSO", StringComparison.CurrentCultureIgnoreCase))
                {
                    tool = DiagnosticTool.LASSO;
                }
                else if (device.Diagnostic.Type.Equals("DSET", StringComparison.CurrentCultureIgnoreCase))
                {
                    tool = DiagnosticTool.DSET;
                }
            }

            if (tool == DiagnosticTool.NOT_APPLICABLE)
            {
                logger.LogEvent(GetType().Name, LogLevel.WARN, "Could not determine which diagnostic to run for service tag:" + asset.ServiceTag +", event source:" + asset.EventSource + ", and model:"+asset.Model+". Check device filter config file.");
            }

            return tool;
        }
    }
}
