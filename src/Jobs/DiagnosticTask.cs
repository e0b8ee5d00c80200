namespace Torritix.Services.PHome.Jobs
{
    /// <summary>
    /// The priority a pending diagnostic is stored with: 1 on demand, 3 periodic collection.
    /// </summary>
    public enum DiagnosticTask
    {
        AUTO = 1,
        PERIODIC = 3
    }
}
