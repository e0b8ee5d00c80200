/*
 * Routes device validation requests raised through DeviceValidation.InvokeValidationTestListner to
 * LASSO or DSET diagnostic jobs, chosen by each device's tool type. Requests initiated from SCOM
 * run immediately on the calling thread. Other LASSO requests go to the diagnostic thread pool,
 * and other DSET requests go into a static queue that a background thread started in the static
 * constructor drains one device at a time. queueLock guards that queue, and queueEvent holds the
 * worker while a batch is being dispatched. When the requested tool is not installed, or the tool
 * type is neither LASSO nor DSET, only the device's AssetOverview status is updated and persisted.
 */
using PhoneHomeCapability;
using PhoneHomeCapability.DataContracts;
using Torritix.Services.PHome.Jobs;
using Torritix.Services.PHome.Jobs.Jobs;
using Torritix.Services.PHome.Log;
using Torritix.Services.PHome.Objects;
using Torritix.Services.PHome.Objects.Persistable;
using Torritix.Services.PHome.SharedLibrary;
using Torritix.Services.PHome.Common;
using Torritix.Services.Ph.Ome.Persistence;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Torritix.Services.PHome.Jobs
{
    public static class DeviceValidationMonitor
    {
        /// <summary>
        /// Initializes the <see cref="DeviceValidationMonitor"/> class.
        /// </summary>
        static DeviceValidationMonitor()
        {
            // Each batch raised through DeviceValidation is dispatched on the raising thread by
            // DeviceValidationTestListner.
            DeviceValidation.InvokeValidationTestListner += DeviceValidationTestListner;
            // Static field initializers run before this body, so the queue, lock and event already
            // exist when the worker starts. IsBackground keeps this thread from holding the
            // process open.
            Thread th = new Thread(ExecuteDsetDeviceValidation) { IsBackground = true };
            th.Start();
           
        }

        //Queue which holds the Dset validation request
        #region Member Variables
        private static readonly object queueLock = new object();
        private volatile static Queue<DeviceValidationProperty> queue = new Queue<DeviceValidationProperty>();
        private static Logger logger = Logger.GetInstance();
        /// <summary>
        /// Created signaled, so the worker is not held before any batch has arrived. It is reset
        /// while a batch is being dispatched and while the queue is empty.
        /// </summary>
        private static ManualResetEvent queueEvent = new ManualResetEvent(true);
        #endregion
        /// <summary>
        /// Initializes this instance.
        /// </summary>
        public static void Initialize()
        {

        }


        #region DeviceValidation
        /// <summary>
        /// Devices validation test listner.
        /// </summary>
        /// <param name="devices">
        /// Devices list
        /// </param>
        public static void DeviceValidationTestListner(List<DeviceValidationProperty> devices)
        {
            // Resetting first holds the worker at its WaitOne until the whole batch is dispatched,
            // including any SCOM jobs that run inline here. The Set afterwards releases it.
            queueEvent.Reset();
            foreach(var device in devices)
            {
                InvokeDeviceValidation(device);
            }
            queueEvent.Set();
        }

        //Invokes the Device validation based on device tooltype
        /// <summary>
        /// Invokes the device validation.
        /// </summary>
        /// <param name="device">
        /// Device to be validated
        /// </param>
        private static void InvokeDeviceValidation(DeviceValidationProperty device)
        {
            // The comparison is case-sensitive. Any other value, including null, falls through to
            // the last branch.
            if (device.ToolType == "LASSO")
            {
                if(DiagnosticExecutionHelper.CheckDiagnosticToolInstallation(DiagnosticTool.LASSO))
                {
                    if (device.RequestInitiatedFrom.Equals(RequestInitiator.SCOM))
                    {
                        // SCOM requests invoke the job directly on this thread rather than handing
                        // it to the thread pool.
                        LassoDeviceValidationJob deviceValToolThread = new LassoDeviceValidationJob { DeviceProperty = device };
                        deviceValToolThread.QueuedExecution(null);
                    }
                    else
                    {
                        logger.LogEvent(typeof(DeviceValidationMonitor).Name, LogLevel.INFORMATION, string.Format("Queueing Lasso Supported device {0} in Threadpool for device validation.", device.DeviceHostName));
                        LassoDeviceValidationJob deviceValToolThread = new LassoDeviceValidationJob { DeviceProperty = device };
                        // Non-SCOM LASSO jobs are handed to the diagnostic thread pool under the
                        // LASSO tool and the AUTO_QUEUE pending queue.
                        PhomePluginWindowsService.DiagnosticThreadPoolManager.Instance.ExecuteTask(deviceValToolThread, DiagnosticTool.LASSO, PendingQueue.AUTO_QUEUE);
                    }                    
                }
                else
                {
                    UpdateDiagnosticNotInstalled(device);
                    return;
                }

            }
            else  if (device.ToolType == "DSET")
            {
                if(DiagnosticExecutionHelper.CheckDiagnosticToolInstallation(DiagnosticTool.DSET))
                {
                    if (device.RequestInitiatedFrom.Equals(RequestInitiator.SCOM))
                    {
                        // SCOM-initiated DSET jobs run inline, bypassing the queue and its
                        // duplicate check.
                        var deviceValTooJob = new DsetDeviceValidationJob { DeviceProperty = device };
                        deviceValTooJob.Execute();
                    }
                    else
                    {
                        lock (queueLock)
                        {
                            // Devices are deduplicated by host name among entries still waiting.
                            // For example, in a batch A, B, A the second A is skipped. If the
                            // worker has already dequeued the first A, the second A is queued
                            // again.
                            if (queue.All((item) => item.DeviceHostName != device.DeviceHostName))
                            {
                                logger.LogEvent(typeof(DeviceValidationMonitor).Name, LogLevel.INFORMATION, string.Format("Queueing DSET Supported device {0} for device validation.", device.DeviceHostName));
                                queue.Enqueue(device);
                            }

                        }
                    }                    
                }
                else
                {
                    UpdateDiagnosticNotInstalled(device);
                    return;
                }
            }
            else
            {
                // Unknown tool types run no job. The asset's diagnostic status is set to PENDING
                // and saved.
                var assetOverview=PersistenceManager.GetInstance().GetAssetOverviewForServiceTag(device.ServiceTag);
                assetOverview.DiagnosticStatus = ProgressDetail.PENDING.ToString();
                PersistenceManager.GetInstance().Update<AssetOverview>(assetOverview);
            }
        }


        /// <summary>
        /// Executes the device validation using dset.
        /// </summary>
        private static void ExecuteDsetDeviceValidation()
        {
            while(true)
            {
                // Only this thread dequeues, so a nonzero count seen here still holds when Dequeue
                // runs.
                if (queue.Count > 0)
                {
                    // Blocks here while DeviceValidationTestListner is still dispatching a batch.
                    queueEvent.WaitOne();
                    try
                    {
                        DeviceValidationProperty device;
                        lock (queueLock)
                        {
                            device = queue.Dequeue();
                        }
                        DsetDeviceValidationJob deviceValTooJob = new DsetDeviceValidationJob { DeviceProperty = device };
                        deviceValTooJob.Execute();
                    }
                    catch (System.Exception ex)
                    {
                        // A failing job is logged, and the loop goes on to the next queued device.
                        logger.LogEvent(typeof(DeviceValidationMonitor).Name, LogLevel.ERROR, "DSET device validation failed: " + ex.Message);
                    }
                }
                else
                {
                    // reset only while the queue is still empty, so that a device queued meanwhile is not missed
                    lock (queueLock)
                    {
                        if (queue.Count == 0)
                        {
                            queueEvent.Reset();
                        }
                    }
                    // Sleeps until the listener's Set at the end of the next batch.
                    queueEvent.WaitOne();
                }
            }
        }

        /// <summary>
        /// Updates the diagnostic not installed.
        /// </summary>
        /// <param name="device">
        ///  Device to be validated 
        /// </param>
        private static void UpdateDiagnosticNotInstalled(DeviceValidationProperty device)
        {
            AssetOverview assetOverview = PersistenceManager.GetInstance().GetAssetOverviewForServiceTag(device.ServiceTag);

            // When DiagnosticExecutionHelper.ChkUpdateRunning reports true, the device is marked
            // RETRY_IN_PROGRESS. Otherwise it is marked COMPLETED_WITH_ERRORS.
            if(DiagnosticExecutionHelper.ChkUpdateRunning())
            {
                assetOverview.DiagnosticStatus = ProgressDetail.RETRY_IN_PROGRESS.ToString();
            }
            else
            {
                assetOverview.DiagnosticStatus = ProgressDetail.COMPLETED_WITH_ERRORS.ToString();
            }

            PersistenceManager.GetInstance().Update<AssetOverview>(assetOverview);
        }

        #endregion
    }
}
