namespace Torritix.Services.Ph.Ome.WebCaseGenerationETorritix
{
    /// <summary>
    /// The group a device sent to the case server belongs to.
    /// </summary>
    public class DeviceGroupRequestType
    {
        public string GroupName { get; set; }
        public string GroupDescription { get; set; }
    }
}
