namespace Torritix.Services.PHome.Objects.Persistable
{
    /// <summary>
    /// A diagnostic run waiting to be done: the device, the tool and the priority (1 on demand, 3 periodic).
    /// </summary>
    public class PendingDiagnostics
    {
        public int Id { get; set; }
        public string ServiceTag { get; set; }
        public string DiagnosticTool { get; set; }
        public int Priority { get; set; }
    }
}
