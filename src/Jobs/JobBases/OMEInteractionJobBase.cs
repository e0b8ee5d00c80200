using System;
using Torritix.Services.PHome.Scheduler;

namespace Torritix.Services.PHome.Jobs.JobBases
{
    /// <summary>
    /// Base class for all jobs which interact with the OMEDM DB.
    /// </summary>
    [Serializable]
    public abstract class OMEInteractionJobBase : ISchedulerJob
    {
        /// <summary>
        /// Each concrete job supplies its own name and description.
        /// </summary>
        public abstract string GetName();

        public abstract string GetDescription();

        public abstract void Execute();

        /// <summary>
        /// Indicates whether this job had to abort/stop execution or not
        /// </summary>
        public abstract bool IsAborted();

        /// <summary>
        /// Although public, only derived job classes can call this, because the class is abstract.
        /// </summary>
        public OMEInteractionJobBase()
        {
        }
    }
}
