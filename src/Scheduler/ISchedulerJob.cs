namespace Torritix.Services.PHome.Scheduler
{
    /// <summary>
    /// A job the <see cref="ScheduleManager"/> runs.
    /// </summary>
    public interface ISchedulerJob
    {
        string GetName();

        string GetDescription();

        void Execute();

        bool IsAborted();
    }
}
