namespace Torritix.Services.Ph.Ome.PhomePluginWCFService
{
    /// <summary>
    /// A supported device as the console lists it.
    /// </summary>
    public class Device
    {
        public string ServiceTag { get; set; }
        public string DeviceName { get; set; }
        public string Model { get; set; }
        public string OSName { get; set; }
        public string OSRevision { get; set; }
    }
}
