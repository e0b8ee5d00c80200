namespace Torritix.Services.Ph.Ome.PhomePluginWCFService
{
    /// <summary>
    /// A case's status as the case server writes it, spaces removed.
    /// </summary>
    public enum CaseStatus
    {
        Open,
        Submitted,
        InProgress,
        Closed
    }
}
