namespace Torritix.Services.Ph.Ome.WebCaseGenerationETorritix
{
    /// <summary>
    /// The case server's answer for one uploaded device; status code "0" means accepted.
    /// </summary>
    public class DeviceResponseDataType
    {
        public string ServiceTag { get; set; }
        public string StatusCode { get; set; }
    }
}
