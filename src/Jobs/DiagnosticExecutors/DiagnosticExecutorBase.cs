using PhoneHomeCapability.DataContracts;
using Amib.Threading;
using Torritix.Services.Ph.Ome.Persistence;

namespace Torritix.Services.PHome.Jobs
{
    /// <summary>
    /// This is an abstract class which will support the creation of executors
    /// depending on the status of a job.
    /// </summary>
    public abstract class DiagnosticExecutorBase
    {
        /// <summary>
        /// Jobs start at Normal priority until a caller sets JobPriority.
        /// </summary>
        private WorkItemPriority jobPriority = WorkItemPriority.Normal;
        /// <summary>
        /// The service tag for which the diagnostic is supposed to be executed
        /// </summary>
        protected string m_ServiceTag;

        public WorkItemPriority JobPriority 
        {
            get
            {
                return jobPriority;
            }
            set
            {
                jobPriority = value;
            }
        }
       

        /// <summary>
        /// The base does nothing and returns null, so an executor that needs queued work must
        /// override this.
        /// </summary>
        public virtual object QueuedExecution(object state)
        {
            return null;
        }

        public string GetServiceTag() { return m_ServiceTag; }

        
    }
}
