/*
 * Loads, once per process, four lists of pending diagnostics from the persistence manager: the
 * periodic and the auto task for each of the DSET and LASSO tools. The private constructor runs
 * the four fetches in a fixed sequence and logs how many items each one found. GetInstance creates
 * the single instance on its first call and returns that same object afterwards. The lists
 * therefore hold what the database held at that first call, and nothing here reloads them. They
 * are public fields, so callers read and change them directly.
 */
using System.Collections.Generic;
using Torritix.Services.PHome.Log;
using Torritix.Services.PHome.Objects.Persistable;
using Torritix.Services.PHome.Setting;
using Torritix.Services.Ph.Ome.Persistence;

namespace Torritix.Services.PHome.Jobs
{
    public class PendingDiagnosticQueue
    {
        /// <summary>
        /// Lazily created shared instance; it stays null until GetInstance is first called.
        /// </summary>
        private static PendingDiagnosticQueue m_PendingDiagnosticQueue = null;
        private static Logger log = Logger.GetInstance();
        /// <summary>
        /// Each list is stored exactly as the persistence call returned it, which may be null. The
        /// constructor logs "Found 0" for both null and empty lists, so anyone reading these fields
        /// must check for null before using Count or iterating.
        /// </summary>
        public List<PendingDiagnostics> DSETPeriodicCollectionSet;
        public List<PendingDiagnostics> DSETAutoDiagnosticSet;
        public List<PendingDiagnostics> LassoPeriodicCollectionSet;
        public List<PendingDiagnostics> LassoAutoDiagnosticSet;
        private PersistenceManager pm = PersistenceManager.GetInstance();

        /// <summary>
        /// Private, so instances come only through GetInstance. The tool is passed as the enum's
        /// string form and the task as the enum's integer value.
        /// </summary>
        private PendingDiagnosticQueue()
        {

            log.LogEvent(typeof(PendingDiagnosticQueue).Name, LogLevel.INFO, "Fetching Dset Pending Periodic Collecction list");
            DSETPeriodicCollectionSet = pm.GetPendingDiagnosticQueue(DiagnosticTool.DSET.ToString(), (int)DiagnosticTask.PERIODIC);
            if (DSETPeriodicCollectionSet != null && DSETPeriodicCollectionSet.Count > 0)
            {
                log.LogEvent(typeof(PendingDiagnosticQueue).Name, LogLevel.INFO, "Found " + DSETPeriodicCollectionSet.Count + " pending Dset Periodic Collection list");
            }
            else
            {
                log.LogEvent(typeof(PendingDiagnosticQueue).Name, LogLevel.INFO, "Found 0 pending Dset Periodic Collection list");
            }

            log.LogEvent(typeof(PendingDiagnosticQueue).Name, LogLevel.INFO, "Fetching Dset Pending Auto Diagnostic list");
            DSETAutoDiagnosticSet = pm.GetPendingDiagnosticQueue(DiagnosticTool.DSET.ToString(), (int)DiagnosticTask.AUTO);
            if (DSETAutoDiagnosticSet != null && DSETAutoDiagnosticSet.Count > 0)
            {
                log.LogEvent(typeof(PendingDiagnosticQueue).Name, LogLevel.INFO, "Found " + DSETAutoDiagnosticSet.Count + " pending Dset Auto Diagnostic list");
            }
            else
            {
                log.LogEvent(typeof(PendingDiagnosticQueue).Name, LogLevel.INFO, "Found 0 pending Dset Auto Diagnostic list");
            }

            log.LogEvent(typeof(PendingDiagnosticQueue).Name, LogLevel.INFO, "Fetching Lasso Pending Periodic Collecction list");
            LassoPeriodicCollectionSet = pm.GetPendingDiagnosticQueue(DiagnosticTool.LASSO.ToString(), (int)DiagnosticTask.PERIODIC);
            if (LassoPeriodicCollectionSet != null && LassoPeriodicCollectionSet.Count > 0)
            {
                log.LogEvent(typeof(PendingDiagnosticQueue).Name, LogLevel.INFO, "Found " + LassoPeriodicCollectionSet.Count + " pending Lasso Periodic Collection list");
            }
            else
            {
                log.LogEvent(typeof(PendingDiagnosticQueue).Name, LogLevel.INFO, "Found 0 pending Lasso Periodic Collection list");
            }

            log.LogEvent(typeof(PendingDiagnosticQueue).Name, LogLevel.INFO, "Fetching Lasso Pending Auto Diagnostic list");
            LassoAutoDiagnosticSet = pm.GetPendingDiagnosticQueue(DiagnosticTool.LASSO.ToString(), (int)DiagnosticTask.AUTO);
            if (LassoAutoDiagnosticSet != null && LassoAutoDiagnosticSet.Count > 0)
            {
                log.LogEvent(typeof(PendingDiagnosticQueue).Name, LogLevel.INFO, "Found " + LassoAutoDiagnosticSet.Count + " pending Lasso Auto Diagnostic list");
            }
            else
            {
                log.LogEvent(typeof(PendingDiagnosticQueue).Name, LogLevel.INFO, "Found 0 pending Lasso Auto Diagnostic list");

            }
        }

        /// <summary>
        /// The first call pays for the four database reads. Every later call returns the same
        /// object without touching the database.
        /// </summary>
        public static PendingDiagnosticQueue GetInstance()
        {
            if (m_PendingDiagnosticQueue == null)
            {
                m_PendingDiagnosticQueue = new PendingDiagnosticQueue();
            }
            return m_PendingDiagnosticQueue;
        }
    }
}
