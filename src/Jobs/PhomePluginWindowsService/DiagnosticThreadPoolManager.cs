/*
 * Sends diagnostic collection requests to one of two bounded SmartThreadPool instances, one per
 * diagnostic tool, both owned by a lazily created singleton. ExecuteTask and
 * ExecutePendingDiagnostic first check whether the chosen tool is installed. If it is not, the
 * service tag is written to the pending-diagnostic table with priority 1 for the auto queue or 3
 * for the periodic collection queue. If it is, that pending row is deleted and a work item
 * carrying a ThreadPoolState with the same tag, tool and priority is queued instead.
 * SavePendingDiagnosticsList reverses this: it reads work items still held in each pool's internal
 * queue through reflection and writes their ThreadPoolState back to the pending table.
 */
using System;
using System.Collections;
using System.Reflection;
using Amib.Threading;
using Torritix.Services.Ph.Ome.Persistence;
using Torritix.Services.PHome.Jobs.JobBases;
using Torritix.Services.PHome.Objects.Persistable;
using PhoneHomeCapability.DataContracts;
using Torritix.Services.PHome.Log;

namespace Torritix.Services.PHome.Jobs.PhomePluginWindowsService
{
    /// <summary>
    /// This class is responsible for creating diagnostic threadpool and create task for them.
    /// </summary>
    public sealed class DiagnosticThreadPoolManager
    {
        #region Variables
        /// <summary>
        /// Volatile so that a thread reading it outside the lock in Instance sees a fully
        /// constructed manager once the reference is non-null.
        /// </summary>
        private static volatile DiagnosticThreadPoolManager instance;
        /// <summary>
        /// Lock object used only by the Instance getter when it creates the singleton.
        /// </summary>
        private static object syncRoot = new Object();      

        /// <summary>
        /// DSET thread pool manager object
        /// </summary>
        private SmartThreadPool m_DSETSmartThreadPool;

        /// <summary>
        /// Lasso thread pool manager object
        /// </summary>
        private SmartThreadPool m_LassoSmartThreadPool;

        /// <summary>
        /// Passed to both SmartThreadPool constructors as the idle timeout in milliseconds, so a
        /// worker thread that has been idle for 2000 ms (2 seconds) can be released.
        /// </summary>
        private Int32 ThreadIdleTimeout = 2000;

        //DSET
        private Int32 DSETMaxThread = 5;
        /// <summary>
        /// Assigned to the DSET pool's Name property in the constructor, which tells the two pools
        /// apart.
        /// </summary>
        private String DSETThreadPoolName = "DSETDiagnosticThreadPool";

        //LASSO
        private Int32 LassoMaxThread = 5;
        /// <summary>
        /// Assigned to the Lasso pool's Name property, in the same way as the DSET name.
        /// </summary>
        private String LassoThreadPoolName = "LassoDiagnosticThreadPool";
        #endregion Variables

        #region Constructor
        /// <summary>
        /// Private, so Instance is the only way to create the manager. Both pools are created
        /// together and each is capped at 5 worker threads. At most 5 DSET and 5 LASSO work items
        /// run at once, and further items wait in the pool's queue, which is what
        /// SavePendingDiagsFromSmartThreadPool reads later.
        /// </summary>
        private DiagnosticThreadPoolManager()
        {
            // Arguments are idle timeout then maximum worker threads: 2000 ms and 5.
            m_DSETSmartThreadPool = new SmartThreadPool(ThreadIdleTimeout, DSETMaxThread);
            m_DSETSmartThreadPool.Name = DSETThreadPoolName;

            // Built the same way as the DSET pool, so a backlog in one tool does not delay the
            // other.
            m_LassoSmartThreadPool = new SmartThreadPool(ThreadIdleTimeout, LassoMaxThread);
            m_LassoSmartThreadPool.Name = LassoThreadPoolName;
        }
        #endregion Constructor

        #region Properties
        /// <summary>
        /// Lazily creates the single manager with double-checked locking. Every caller shares the
        /// same two pools, and SavePendingDiagnosticsList sees items queued by any caller.
        /// </summary>
        public static DiagnosticThreadPoolManager Instance
        {
            get
            {
                // Fast path: once the manager exists, later calls return it without taking the
                // lock.
                if (instance == null) // first check
                {
                    lock (syncRoot) // Critical point
                    {
                        // Second check inside the lock. If two threads both passed the first
                        // check, only the first creates the manager, so only one pair of pools
                        // ever exists.
                        if (instance == null) // double check
                        {
                            instance = new DiagnosticThreadPoolManager();
                        }
                    }
                }
                return instance;
            }
        }
        #endregion Properties

        /// <summary>
        /// Either persists the job's service tag as pending, when the tool is missing, or clears
        /// the pending row and queues job.QueuedExecution on the tool's pool. The returned object
        /// is null on every path that returns. Any exception is logged and rethrown.
        /// </summary>
        public object ExecuteTask(ProcessExceuctionJobBase job, DiagnosticTool tool, PendingQueue queueType)
        {
            Object returnObj = null;
            // Shared persistence singleton used for pending-diagnostic rows and the asset
            // overview.
            PersistenceManager persistenceObj = PersistenceManager.GetInstance();
            // Stays null unless the tool is installed and queueType is AUTO_QUEUE or
            // PERIODIC_COLLECTION_QUEUE. For any other queue type the work item is still queued,
            // but with null state, which SavePendingDiagsFromSmartThreadPool skips.
            ThreadPoolState ctxObj = null;

            try
            {
                //Preparing pending diagnostic object
                WorkItemCallback queuedExecutionDelegate = new WorkItemCallback(job.QueuedExecution);

                // The tool selects both the installation check and the pool. DSET and LASSO follow
                // the same steps.
                switch (tool)
                {
                    case DiagnosticTool.DSET:
                        // Installation is checked on every call, so the same job may be persisted
                        // on one call and queued on the next.
                        Boolean dsetInstalled = DiagnosticExecutionHelper.CheckDiagnosticToolInstallation(DiagnosticTool.DSET);
                        if (!dsetInstalled)
                        {
                            // Auto queue requests are stored with priority 1. This number is the
                            // same one the installed branch deletes and
                            // SavePendingDiagsFromSmartThreadPool writes back.
                            if (queueType == PendingQueue.AUTO_QUEUE)
                            {
                                Logger.GetInstance().LogEvent(GetType().Name,LogLevel.TRACE,
                                    "DSET NOT installed: Adding " + job.GetServiceTag() + " to the case creation/send system log queue");
                                //dset not installed -> store the servicetag in the table for pending system log upload task
                                persistenceObj.SavePendingDiagnostic(job.GetServiceTag(), tool.ToString(), 1);
                            }
                            else if (queueType == PendingQueue.PERIODIC_COLLECTION_QUEUE)
                            {
                                Logger.GetInstance().LogEvent(GetType().Name, LogLevel.TRACE, "DSET NOT installed: Adding " + 
                                    job.GetServiceTag() + " to the periodic collection queue");
                                // Periodic collection requests use priority 3. Any other queue
                                // type saves no row, but the asset overview is still updated
                                // below.
                                persistenceObj.SavePendingDiagnostic(job.GetServiceTag(), tool.ToString(), 3);
                            }

                            // update the asset overview table with the diagnostic status 
                            AssetOverview overview = persistenceObj.GetAssetOverviewForServiceTag(job.GetServiceTag());
                            //Check if update thread is already running
                            Boolean IsUpdateRunning = DiagnosticExecutionHelper.ChkUpdateRunning();
                            // A running update takes precedence: the status becomes
                            // update-in-process even though the tool is also missing.
                            if (IsUpdateRunning)
                            {
                                // set the status as update blocked
                                overview.DiagnosticStatus = ProgressDetail.DIAGNOSTIC_NOT_COLLECTED_UPDATEINPROCESS.ToString();
                            }
                            else
                            {
                                // set the status to Installation not found
                                overview.DiagnosticStatus = ProgressDetail.DIAGNOSTIC_NOT_COLLECTED_TOOL_NOT_INSTALLED.ToString();
                            }
                            // Runs for every queue type in the not-installed branch, so the
                            // overview reflects the missing tool even when no pending row was
                            // saved.
                            persistenceObj.Update(overview);
                            
                            returnObj = null;
                        }
                        else
                        {                      
                            if (queueType == PendingQueue.AUTO_QUEUE)
                            {
                                Logger.GetInstance().LogEvent(GetType().Name, LogLevel.TRACE, "DSET installed: Adding " + 
                                    job.GetServiceTag() + " for case creation/send system job in ThreadPool State");

                                // The state mirrors the pending row about to be deleted (same tag,
                                // tool name and priority 1), so
                                // SavePendingDiagsFromSmartThreadPool can recreate that row if the
                                // item is still queued.
                                ctxObj = new ThreadPoolState() { ServiceTag = job.GetServiceTag(), DiagnosticTool = tool.ToString(), Priority = 1 };
                                //dset installed -> remove the serviceTag from the table for pending diagnostic upload task and queue them in thread pool
                                Logger.GetInstance().LogEvent(GetType().Name, LogLevel.TRACE, "DSET installed: Removing " + 
                                    job.GetServiceTag() + " from the case creation/send system log queue");
                                // The row is deleted before queuing. From here until the work item
                                // leaves the pool's queue, the request is held only in the pool's
                                // memory.
                                persistenceObj.DeleteProcessedDiagnostic(job.GetServiceTag(), tool.ToString(), 1);
                            }
                            else if (queueType == PendingQueue.PERIODIC_COLLECTION_QUEUE)
                            {
                                Logger.GetInstance().LogEvent(GetType().Name, LogLevel.TRACE, "DSET installed: Adding " + 
                                    job.GetServiceTag() + " for periodic collection job in ThreadPool State");

                                // Same as the auto queue case, but with priority 3, matching the
                                // periodic row deleted next.
                                ctxObj = new ThreadPoolState() { ServiceTag = job.GetServiceTag(), DiagnosticTool = tool.ToString(), Priority = 3 };

                                Logger.GetInstance().LogEvent(GetType().Name, LogLevel.TRACE, "DSET installed: Removing " + 
                                    job.GetServiceTag() + " from the periodic collection queue");
                                persistenceObj.DeleteProcessedDiagnostic(job.GetServiceTag(), tool.ToString(), 3);
                            }

                            // job.JobPriority is the pool's own ordering priority, separate from
                            // the 1 or 3 stored in ctxObj and the pending table.
                            m_DSETSmartThreadPool.QueueWorkItem(queuedExecutionDelegate, ctxObj, job.JobPriority);
                            returnObj = returnObj;
                        }
                        break;
                    // Same flow as DSET, but using the LASSO installation check and the Lasso
                    // pool.
                    case DiagnosticTool.LASSO:
                        Boolean lassoInstalled = DiagnosticExecutionHelper.CheckDiagnosticToolInstallation(DiagnosticTool.LASSO);
                        if (!lassoInstalled)
                        {
                            if (queueType == PendingQueue.AUTO_QUEUE)
                            {
                                Logger.GetInstance().LogEvent(GetType().Name, LogLevel.TRACE, "LASSO NOT installed: Adding " + 
                                    job.GetServiceTag() + " to the case creation/send system log queue");
                                //lasso not installed -> store the servicetag in the table for pending system log upload task
                                persistenceObj.SavePendingDiagnostic(job.GetServiceTag(), tool.ToString(), 1);
                            }
                            else if (queueType == PendingQueue.PERIODIC_COLLECTION_QUEUE)
                            {
                                Logger.GetInstance().LogEvent(GetType().Name, LogLevel.TRACE, "LASSO NOT installed: Adding " + 
                                    job.GetServiceTag() + " to the periodic collection queue");
                                // Priority 3 for the periodic collection queue, matching the DSET
                                // branch.
                                persistenceObj.SavePendingDiagnostic(job.GetServiceTag(), tool.ToString(), 3);
                            }

                            // update the asset overview table with the diagnostic status 
                            AssetOverview overview = persistenceObj.GetAssetOverviewForServiceTag(job.GetServiceTag());
                            //Check if update thread is already running
                            Boolean IsUpdateRunning = DiagnosticExecutionHelper.ChkUpdateRunning();
                            if (IsUpdateRunning)
                            {
                                // set the status as update blocked
                                overview.DiagnosticStatus = ProgressDetail.DIAGNOSTIC_NOT_COLLECTED_UPDATEINPROCESS.ToString();
                            }
                            else
                            {
                                // set the status to Installation not found
                                overview.DiagnosticStatus = ProgressDetail.DIAGNOSTIC_NOT_COLLECTED_TOOL_NOT_INSTALLED.ToString();
                            }
                            // As in the DSET branch, the overview status is written for every
                            // queue type.
                            persistenceObj.Update(overview);
                            
                            returnObj = null;
                        }
                        else
                        {
                            if (queueType == PendingQueue.AUTO_QUEUE)
                            {
                                Logger.GetInstance().LogEvent(GetType().Name, LogLevel.TRACE, "LASSO installed: Adding " + 
                                    job.GetServiceTag() + " for case creation/send system job in ThreadPool State");
                                // State mirrors the auto queue pending row (priority 1) that is
                                // deleted just below.
                                ctxObj = new ThreadPoolState() { ServiceTag = job.GetServiceTag(), DiagnosticTool = tool.ToString(), Priority = 1 };
                                //lasso installed -> remove the serviceTag from the table for pending upload task and queue them in thread pool
                                Logger.GetInstance().LogEvent(GetType().Name, LogLevel.TRACE, "LASSO installed: Removing " + 
                                    job.GetServiceTag() + " from the case creation/send system log queue");
                                persistenceObj.DeleteProcessedDiagnostic(job.GetServiceTag(), tool.ToString(), 1);
                            }
                            else if (queueType == PendingQueue.PERIODIC_COLLECTION_QUEUE)
                            {
                                Logger.GetInstance().LogEvent(GetType().Name, LogLevel.TRACE, "LASSO installed: Adding " + 
                                    job.GetServiceTag() + " for periodic collection job in ThreadPool State");

                                // State mirrors the periodic pending row (priority 3) that is
                                // deleted just below.
                                ctxObj = new ThreadPoolState() { ServiceTag = job.GetServiceTag(), DiagnosticTool = tool.ToString(), Priority = 3 };
                                Logger.GetInstance().LogEvent(GetType().Name, LogLevel.TRACE, "LASSO installed: Removing " + 
                                    job.GetServiceTag() + " from the periodic collection queue");
                                persistenceObj.DeleteProcessedDiagnostic(job.GetServiceTag(), tool.ToString(), 3);
                            }

                            // Queued on the Lasso pool, so LASSO items compete only with other
                            // LASSO items for its 5 threads.
                            m_LassoSmartThreadPool.QueueWorkItem(queuedExecutionDelegate, ctxObj, job.JobPriority);
                            returnObj = returnObj;
                        }
                        break;
                    // Any other DiagnosticTool value is only logged. Nothing is persisted or
                    // queued, and null is returned.
                    default:
                        Logger.GetInstance().LogEvent(GetType().Name, LogLevel.TRACE, "Execution type NOT supported");
                        returnObj = null;
                        break;
                }
            }
            catch (Exception ex)
            {
                // The message is appended directly after "Execution failed" with no separator,
                // followed by the stack trace.
                Logger.GetInstance().LogEvent(GetType().Name, LogLevel.TRACE, "Execution failed" + ex.Message + "\n" + ex.StackTrace);
                // Rethrown after logging, so callers still see the failure.
                throw ex;
            }
            return returnObj;
        }

        /// <summary>
        /// Same install-or-queue flow as ExecuteTask, but driven by strings, and it builds its own
        /// DiagnosticTaskExecutor instead of receiving a job. Unlike ExecuteTask, the not-installed
        /// branch does not update the asset overview. The tool string is stored exactly as passed
        /// rather than as the enum name.
        /// </summary>
        public object ExecutePendingDiagnostic(String serviceTag, String tool, String queueType)
        {
            Object returnObj = null;
            PersistenceManager persistenceObj = PersistenceManager.GetInstance();
            ThreadPoolState ctxObj = null;

            try
            {
                // Case-insensitive match. "dset" or "DSET" maps to DSET, and any other string,
                // including an empty one, maps to LASSO. A null tool throws inside the try and is
                // logged and rethrown.
                DiagnosticTool diagnosticTool = (tool.ToUpper().Equals("DSET")) ? DiagnosticTool.DSET : DiagnosticTool.LASSO;
                // Same rule: only "auto_queue" in any casing maps to AUTO_QUEUE. Everything else,
                // for example "PERIODIC" or "", becomes PERIODIC_COLLECTION_QUEUE.
                PendingQueue pendingQueueType = (queueType.ToUpper().Equals("AUTO_QUEUE")) ? PendingQueue.AUTO_QUEUE : PendingQueue.PERIODIC_COLLECTION_QUEUE;

                // The executor carries the service tag and job priority read below. Its
                // QueuedExecution becomes the work item callback.
                DiagnosticExecutorBase diagnosticJobExecutorObj = new DiagnosticTaskExecutor(serviceTag, diagnosticTool, pendingQueueType);

                //Preparing pending diagnostic object
                WorkItemCallback queuedExecutionDelegate = new WorkItemCallback(diagnosticJobExecutorObj.QueuedExecution);

                switch (diagnosticTool)
                {
                    case DiagnosticTool.DSET:
                        Boolean dsetInstalled = DiagnosticExecutionHelper.CheckDiagnosticToolInstallation(DiagnosticTool.DSET);
                        if (!dsetInstalled)
                        {
                            // Because parsing always yields one of the two queue types, exactly
                            // one of these branches runs. The raw tool string is saved, so "dset"
                            // is stored as given.
                            if (pendingQueueType == PendingQueue.AUTO_QUEUE)
                            {
                                Logger.GetInstance().LogEvent(GetType().Name, LogLevel.TRACE, 
                                    "DSET NOT installed: Adding " + diagnosticJobExecutorObj.GetServiceTag() + " to the case creation/send system log queue");
                                //dset not installed -> store the servicetag in the table for pending system log upload task
                                persistenceObj.SavePendingDiagnostic(diagnosticJobExecutorObj.GetServiceTag(), tool, 1);
                            }
                            else if (pendingQueueType == PendingQueue.PERIODIC_COLLECTION_QUEUE)
                            {
                                Logger.GetInstance().LogEvent(GetType().Name, LogLevel.TRACE, "DSET NOT installed: Adding " + 
                                    diagnosticJobExecutorObj.GetServiceTag() + " to the periodic collection queue");
                                persistenceObj.SavePendingDiagnostic(diagnosticJobExecutorObj.GetServiceTag(), tool, 3);
                            }

                            // No asset overview update happens here, unlike ExecuteTask's
                            // equivalent branch.
                            returnObj = null;
                        }
                        else
                        {
                            if (pendingQueueType == PendingQueue.AUTO_QUEUE)
                            {
                                Logger.GetInstance().LogEvent(GetType().Name, LogLevel.TRACE, "DSET installed: Adding " + 
                                    diagnosticJobExecutorObj.GetServiceTag() + " for case creation/send system job in ThreadPool State");
                                // State carries the raw tool string, so a row later restored by
                                // SavePendingDiagsFromSmartThreadPool keeps the caller's casing.
                                ctxObj = new ThreadPoolState() { ServiceTag = diagnosticJobExecutorObj.GetServiceTag(), DiagnosticTool = tool, Priority = 1 };
                                //dset installed -> remove the serviceTag from the table for pending system log upload task and queue them in thread pool
                                Logger.GetInstance().LogEvent(GetType().Name, LogLevel.TRACE, "DSET installed: Removing " + diagnosticJobExecutorObj.GetServiceTag() + " from the case creation/send system log queue");
                                // Deleted with the raw tool string and priority 1, which must
                                // match how the row was saved for the delete to find it.
                                persistenceObj.DeleteProcessedDiagnostic(diagnosticJobExecutorObj.GetServiceTag(), tool, 1);
                            }
                            else if (pendingQueueType == PendingQueue.PERIODIC_COLLECTION_QUEUE)
                            {
                                Logger.GetInstance().LogEvent(GetType().Name, LogLevel.TRACE, "DSET installed: Adding " + 
                                    diagnosticJobExecutorObj.GetServiceTag() + " for periodic collection job in ThreadPool State");
                                ctxObj = new ThreadPoolState() { ServiceTag = diagnosticJobExecutorObj.GetServiceTag(), DiagnosticTool = tool, Priority = 3 };
                                Logger.GetInstance().LogEvent(GetType().Name, LogLevel.TRACE, "DSET installed: Removing " + diagnosticJobExecutorObj.GetServiceTag() + " from the periodic collection queue");
                                persistenceObj.DeleteProcessedDiagnostic(diagnosticJobExecutorObj.GetServiceTag(), tool, 3);
                            }

                            // Queued on the DSET pool with the executor's own JobPriority.
                            m_DSETSmartThreadPool.QueueWorkItem(queuedExecutionDelegate, ctxObj, diagnosticJobExecutorObj.JobPriority);
                            returnObj = returnObj;
                        }
                        break;
                    // LASSO handles any tool string other than DSET, not only "LASSO".
                    case DiagnosticTool.LASSO:
                        Boolean lassoInstalled = DiagnosticExecutionHelper.CheckDiagnosticToolInstallation(DiagnosticTool.LASSO);
                        if (!lassoInstalled)
                        {
                            if (pendingQueueType == PendingQueue.AUTO_QUEUE)
                            {
                                Logger.GetInstance().LogEvent(GetType().Name, LogLevel.TRACE, "LASSO NOT installed: Adding " + diagnosticJobExecutorObj.GetServiceTag() + " to the case creation/send system log queue");
                                //lasso not installed -> store the servicetag in the table for pending system log upload task
                                persistenceObj.SavePendingDiagnostic(diagnosticJobExecutorObj.GetServiceTag(), tool, 1);
                            }
                            else if (pendingQueueType == PendingQueue.PERIODIC_COLLECTION_QUEUE)
                            {
                                Logger.GetInstance().LogEvent(GetType().Name, LogLevel.TRACE, "LASSO NOT installed: Adding " + diagnosticJobExecutorObj.GetServiceTag() + " to the periodic collection queue");
                                // Periodic rows use priority 3, as elsewhere in this file.
                                persistenceObj.SavePendingDiagnostic(diagnosticJobExecutorObj.GetServiceTag(), tool, 3);
                            }
                            returnObj = null;
                        }
                        else
                        {
                            if (pendingQueueType == PendingQueue.AUTO_QUEUE)
                            {
                                Logger.GetInstance().LogEvent(GetType().Name, LogLevel.TRACE, "LASSO installed: Adding " + diagnosticJobExecutorObj.GetServiceTag() + " for case creation/send system job in ThreadPool State");
                                // Priority 1 state for the auto queue, mirroring the row deleted
                                // next.
                                ctxObj = new ThreadPoolState() { ServiceTag = diagnosticJobExecutorObj.GetServiceTag(), DiagnosticTool = tool, Priority = 1 };
                                //lasso installed -> remove the serviceTag from the table for pending system log upload task and queue them in thread pool
                                Logger.GetInstance().LogEvent(GetType().Name, LogLevel.TRACE, "LASSO installed: Removing " + diagnosticJobExecutorObj.GetServiceTag() + " from the case creation/send system log queue");
                                persistenceObj.DeleteProcessedDiagnostic(diagnosticJobExecutorObj.GetServiceTag(), tool, 1);
                            }
                            else if (pendingQueueType == PendingQueue.PERIODIC_COLLECTION_QUEUE)
                            {
                                Logger.GetInstance().LogEvent(GetType().Name, LogLevel.TRACE, "LASSO installed: Adding " + diagnosticJobExecutorObj.GetServiceTag() + 
                                    " for periodic collection job in ThreadPool State");
                                // Priority 3 state for the periodic queue, mirroring the row
                                // deleted next.
                                ctxObj = new ThreadPoolState() { ServiceTag = diagnosticJobExecutorObj.GetServiceTag(), DiagnosticTool = tool, Priority = 3 };
                                Logger.GetInstance().LogEvent(GetType().Name, LogLevel.TRACE, "LASSO installed: Removing " + diagnosticJobExecutorObj.GetServiceTag() + " from the periodic collection queue");
                                persistenceObj.DeleteProcessedDiagnostic(diagnosticJobExecutorObj.GetServiceTag(), tool, 3);
                            }

                            // Queued on the Lasso pool, so DSET and LASSO requests never share
                            // threads.
                            m_LassoSmartThreadPool.QueueWorkItem(queuedExecutionDelegate, ctxObj, diagnosticJobExecutorObj.JobPriority);
                            returnObj = returnObj;
                        }
                        break;
                    // Parsing above produces only DSET or LASSO, so this branch runs only if that
                    // mapping is changed.
                    default:
                        Logger.GetInstance().LogEvent(GetType().Name, LogLevel.TRACE, "Execution type NOT supported");
                        returnObj = null;
                        break;
                }
            }
            catch (Exception ex)
            {
                Logger.GetInstance().LogEvent(GetType().Name, LogLevel.TRACE, "Execution failed" + ex.Message + "\n" + ex.StackTrace);
                // Rethrown after logging, as in ExecuteTask.
                throw ex;
            }
            return returnObj;
        }


        /// <summary>
        /// Writes every still-queued item of both pools back to the pending table. DSET is
        /// processed first. An exception is logged at ERROR and not rethrown, so an exception while
        /// reading the DSET pool also skips the Lasso pool.
        /// </summary>
        public void SavePendingDiagnosticsList()
        {
            try
            {
                // The pools are created in the constructor. These checks only guard against them
                // being cleared.
                if (m_DSETSmartThreadPool != null)
                {
                    Logger.GetInstance().LogEvent(GetType().Name, LogLevel.TRACE, "Saving Pending Diagnostic from Dset Smart Thread Pool");
                    SavePendingDiagsFromSmartThreadPool(m_DSETSmartThreadPool);
                }

                if (m_LassoSmartThreadPool != null)
                {
                    Logger.GetInstance().LogEvent(GetType().Name, LogLevel.TRACE, "Saving Pending Diagnostic from Lasso Smart Thread Pool");
                    SavePendingDiagsFromSmartThreadPool(m_LassoSmartThreadPool);
                }   
      

            }
            catch (Exception ex)
            {
                Logger.GetInstance().LogEvent(GetType().Name, LogLevel.ERROR, "Error in SavePendingDiagnosticsList() : " + ex.Message);
            }
            

        }

        /// <summary>
        /// This function saves the pending diagnsotics retrieved from threadpools to DB. It used the PersistanceManager object to save data.
        /// As the smart thread pools are not accessible directly, we use Reflection to retrieve the pending diagnostics.
        /// Using reflection to get the command object from the queue depending on work item priority.
        /// Getting state object using the reflection from the command
        /// Save pending diagnostic from the state object to DB
        /// </summary>
        /// <param name="smartThreadPool"></param>
        private void SavePendingDiagsFromSmartThreadPool(SmartThreadPool smartThreadPool)
        {
            // One persistence instance is used for every item written back from this pool.
            PersistenceManager persistenceManager = PersistenceManager.GetInstance();

            //Retrieving _workItemsQueue from the diagnosticsSmartThreadpool using reflection
            Type type = smartThreadPool.GetType();            

            // Reads the pool's private field by name. IgnoreCase lets a differently cased field
            // name match. If the field is not found, the method only logs and saves nothing.
            FieldInfo queueFieldInfo = type.GetField("_workItemsQueue", BindingFlags.NonPublic
                               | BindingFlags.Instance
                               | BindingFlags.IgnoreCase);
            if (queueFieldInfo != null)
            {
                Logger.GetInstance().LogEvent(GetType().Name, LogLevel.TRACE, string.Format("SavePendingDiagsFromSmartThreadPool() - Retrieved _workItemsQueue"));

                // Value of that field for this pool instance: the queue object whose contents are
                // walked below.
                Object smartThreadQueueObj = queueFieldInfo.GetValue(smartThreadPool);
                if (smartThreadQueueObj != null)
                {
                    Type smartThreadQueueObjType = smartThreadQueueObj.GetType();                    
                    // Second level of the private structure: the collection of work items inside
                    // the queue object.
                    FieldInfo queueFieldInfoItems = smartThreadQueueObjType.GetField("_workItems", BindingFlags.NonPublic
                               | BindingFlags.Instance
                               | BindingFlags.IgnoreCase);
                    if (queueFieldInfoItems != null)
                    {
                        Logger.GetInstance().LogEvent(GetType().Name, LogLevel.TRACE, string.Format("SavePendingDiagsFromSmartThreadPool() - Retrieved _workItems"));

                        Object workItemsObj = queueFieldInfoItems.GetValue(smartThreadQueueObj);
                        if (workItemsObj != null)
                        {
                            Logger.GetInstance().LogEvent(GetType().Name, LogLevel.TRACE, string.Format("SavePendingDiagsFromSmartThreadPool() - Retrieved workitem value"));

                            Type workItemsObjType = workItemsObj.GetType();
                            // Looks up the non-generic IEnumerable interface by name before the
                            // cast below, so a non-enumerable value is logged instead of throwing.
                            if (workItemsObjType.GetInterface("IEnumerable") != null)
                            {
                                Logger.GetInstance().LogEvent(GetType().Name, LogLevel.TRACE, string.Format("SavePendingDiagsFromSmartThreadPool() - workitem value is IEnumerable"));

                                IEnumerable workItemsList = (IEnumerable)workItemsObj;

                                Logger.GetInstance().LogEvent(GetType().Name, LogLevel.TRACE, string.Format("SavePendingDiagsFromSmartThreadPool() - Start Looping through workItems"));

                                // Each entry is one work item still in the queue. Items a worker
                                // thread has already taken out are not visited.
                                foreach (Object item in workItemsList)
                                {
                                    Logger.GetInstance().LogEvent(GetType().Name, LogLevel.TRACE, string.Format("SavePendingDiagsFromSmartThreadPool() - Start Foreach Loop"));

                                    Type itemType = item.GetType();
                                    // Each item's private _state field is expected to hold the
                                    // state object passed to QueueWorkItem, which ExecuteTask and
                                    // ExecutePendingDiagnostic set to a ThreadPoolState.
                                    FieldInfo stateFieldInfo = itemType.GetField("_state", BindingFlags.NonPublic
                                               | BindingFlags.Instance
                                               | BindingFlags.IgnoreCase);
                                    if (stateFieldInfo != null)
                                    {
                                        Object stateObjVal = stateFieldInfo.GetValue(item);
                                        // A null state, for example from an item queued with an
                                        // unrecognized queue type, is skipped silently.
                                        if (stateObjVal != null)
                                        {
                                            Type typeOfStateObj = stateObjVal.GetType();

                                            Logger.GetInstance().LogEvent(GetType().Name, LogLevel.TRACE, string.Format("SavePendingDiagsFromSmartThreadPool() - Type of state obj is " + typeOfStateObj.Name));
                                            // Compares simple type names only, not full types. A
                                            // different type with the same Name would pass this
                                            // check, and the cast below would then throw into
                                            // SavePendingDiagnosticsList's catch.
                                            if (typeOfStateObj.Name == typeof(ThreadPoolState).Name)
                                            {
                                                Logger.GetInstance().LogEvent(GetType().Name, LogLevel.TRACE, string.Format("SavePendingDiagsFromSmartThreadPool() - state obj Is ThreadPoolState object"));

                                                ThreadPoolState state = (ThreadPoolState)stateObjVal;

                                                Logger.GetInstance().LogEvent(GetType().Name, LogLevel.TRACE, string.Format("Retrieved PendingDiagnostic from ThreadPool : Service Tag {0},DiagnosticTool{1} and Priority {2}", state.ServiceTag, state.DiagnosticTool, state.Priority));

                                                Logger.GetInstance().LogEvent(GetType().Name, LogLevel.TRACE, string.Format("Saving PendingDiagnostic data retrieved above from ThreadPool to DB"));
                                                // Recreates the pending row deleted before queuing,
                                                // with the same tag, tool string and priority (1 or
                                                // 3).
                                                persistenceManager.SavePendingDiagnostic(state.ServiceTag, state.DiagnosticTool, state.Priority);
                                            }
                                            else
                                            {
                                                Logger.GetInstance().LogEvent(GetType().Name, LogLevel.TRACE, string.Format("SavePendingDiagsFromSmartThreadPool() - state obj Is NOT ThreadPoolState object"));
                                            }
                                        } //state obj null
                                    } //item field null
                                } //for loop
                                // Reached after every item has been visited, including when the
                                // queue is empty and nothing was saved.
                                Logger.GetInstance().LogEvent(GetType().Name, LogLevel.TRACE, string.Format("SavePendingDiagsFromSmartThreadPool() - Outside Foreach Loop"));
                            } //not enumerable
                            else
                            {
                                Logger.GetInstance().LogEvent(GetType().Name, LogLevel.TRACE, string.Format("SavePendingDiagsFromSmartThreadPool() - workitem value is NOT IEnumerable"));
                            }
                        } //wkc obj null
                        else
                        {
                            Logger.GetInstance().LogEvent(GetType().Name, LogLevel.TRACE, "Could NOT find value of workItems In the WorkItemQueue from SmartThreadPool");
                        }
                    } //_workItems field null
                    else
                    {
                        Logger.GetInstance().LogEvent(GetType().Name, LogLevel.TRACE, "Could NOT find WorkItems In the WorkItemQueue from SmartThreadPool");
                    }
                } //_smartthreadqueue obj null
                else
                {
                    Logger.GetInstance().LogEvent(GetType().Name, LogLevel.TRACE, "Could NOT find value of workItem Queue from SmartThreadPool");
                }
            } //_workItemsQueue field null
            else
            {
                // Each failure branch from here up only logs at TRACE level. Nothing is saved and
                // no exception is raised to the caller.
                Logger.GetInstance().LogEvent(GetType().Name, LogLevel.TRACE, "Could NOT find WorkItem Queue from SmartThreadPool");
            }
        } //function  SavePendingDiagsFromSmartThreadPool
    }
}
