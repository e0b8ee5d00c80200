// Replacement for the SmartThreadPool library (Amib.Threading), which no package registry
// here serves: this project's own code, written from the calls the service makes.
namespace Amib.Threading
{
    /// <summary>The work a queued item does with its state object.</summary>
    public delegate object WorkItemCallback(object state);
}
