/*
 * Runs one queued diagnostic for the asset with the executor's service tag, using the tool and
 * queue kind given to the constructor. QueuedExecution loads the asset and stops if it no longer
 * exists. On the periodic collection queue it deletes the last collected reports and skips the run
 * when the rate check refuses. Otherwise it records the start, looks up the device's OS name, IP
 * address and credentials, then executes the diagnostic and processes its results. Failures are
 * logged and recorded as failed runs, and every path returns null.
 */
using System;
using System.Collections.Generic;
using Amib.Threading;
using Torritix.Services.Ph.Ome.PhomePluginWCFService;
using Torritix.Services.Ph.Ome.Persistence;
using Torritix.Services.PHome.Common;
using Torritix.Services.PHome.Jobs.PhomePluginWindowsService;
using Torritix.Services.PHome.Log;
using Torritix.Services.PHome.Objects.Persistable;
using Torritix.Services.PHome.Setting;
using PhoneHomeCapability.DataContracts;

namespace Torritix.Services.PHome.Jobs
{
    /// <summary>
    /// This class will perform all the diagnostics and end leg tasks
    /// for a diagnostic.
    /// This will make sure that all the diagnostics for the same asset are run in sequential 
    /// manner as they all have the same TaskGroup
    /// </summary>
    public class DiagnosticTaskExecutor : DiagnosticExecutorBase
    {
        /// <summary>
        /// Passed by ref when credentials are resolved, so the helper may replace the tool for this
        /// run and for later runs on the same instance.
        /// </summary>
        DiagnosticTool m_DiagTool;
        /// <summary>
        /// Decides whether the rate check applies, and is passed on to execution and result
        /// processing.
        /// </summary>
        PendingQueue m_QueueType;
        private static Logger myLogger = Logger.GetInstance();

        public DiagnosticTaskExecutor(string serviceTag, DiagnosticTool tool, PendingQueue queueType)
        {
            m_ServiceTag = serviceTag;
            m_DiagTool = tool;
            m_QueueType = queueType;
        }

        public override object QueuedExecution(Object state)
        {
            DiagnosticExecutionHelper diagHelper = new DiagnosticExecutionHelper();

            PersistenceManager persistManager = PersistenceManager.GetInstance();
            AssetOverview asset = persistManager.GetAssetOverviewForServiceTag(m_ServiceTag);
            if (asset == null) // this asset is not present in our system any more
                return null;

            if (m_QueueType == PendingQueue.PERIODIC_COLLECTION_QUEUE)
            {
                // The reports are deleted before the rate check, so they are removed even when
                // this run is then skipped.
                diagHelper.DeleteLastCollectedReports(m_ServiceTag, m_DiagTool);
                if (!diagHelper.AssetDiagnosticsAllowed(asset))
                {
                    string log = "Not running scheduled diagnostics for service tag " + asset.ServiceTag + " because they were last run at " + asset.LastDiagnosticRunTime.Value.ToString()
                        + " (diagnostics are configured to run at most every " + Settings.GetInstance().MaxDiagnosticRateHours + " hours).";
                    myLogger.LogEvent(GetType().Name, LogLevel.NORMAL, log);

                    return null;
                }
            }

            myLogger.LogEvent(GetType().Name, LogLevel.VERBOSE, "Running pending diagnostics for service tag " + m_ServiceTag);
            // The start is recorded outside the try block, so only failures after this point are
            // recorded as failed runs.
            diagHelper.DiagnosticsStartedForAsset(asset, m_DiagTool);

            try
            {
                // These stay empty when no supported device matches the service tag; the first
                // match wins because of the break below.
                string myOSName = string.Empty;
                string myOSVersion = string.Empty;
                PhomePluginWCFService phomePluginWCFService = PhomePluginWCFService.Instance;
                List<Device> devices = phomePluginWCFService.GetAllSupportedDevices();
                if (null != devices && devices.Count > 0)
                {
                    foreach (Device device in devices)
                    {
                        if (m_ServiceTag.Equals(device.ServiceTag))
                        {
                            myOSName = device.OSName;
                            myOSVersion = device.OSRevision;
                            break;
                        }
                    }
                }
                string myModel = asset.Model;
                string myIP = DiagnosticHelper.diagnosticHelper.GetIpAddressForDevice(asset);
                // The ref arguments let the helper overwrite the OS name, model, tool and IP
                // before execution uses them.
                DeviceCredentials deviceCredentials = DiagnosticHelper.diagnosticHelper.GetDeviceCredentials(asset, ref myOSName, ref myModel, ref m_DiagTool, ref myIP);

                diagHelper.ExecuteDiagnostic(asset, m_DiagTool, deviceCredentials, m_QueueType);

                // Results are processed only when execution returns without throwing.
                diagHelper.ProcessDiagnosticResults(asset, m_DiagTool, m_QueueType);
            }
            catch (Exception e)
            {
                myLogger.LogEvent(GetType().Name, LogLevel.WARNING, "Diagnostics failed during execution", e);
                // The catch returns early, so the completion message below is logged only after a
                // successful run.
                diagHelper.DiagnosticsFailedDuringExecutionForAsset(asset, m_DiagTool, e.Message);
                return null;
            }


            myLogger.LogEvent(GetType().Name, LogLevel.VERBOSE, "Done running diagnostics for service tag " + m_ServiceTag);

            return null;
        }
    }
}
