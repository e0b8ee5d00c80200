// Replacement for the SmartThreadPool library (Amib.Threading), which no package registry
// here serves: this project's own code, written from the calls the service makes.
namespace Amib.Threading
{
    /// <summary>Priority of a queued work item; higher values run first.</summary>
    public enum WorkItemPriority
    {
        Lowest,
        BelowNormal,
        Normal,
        AboveNormal,
        Highest
    }
}
