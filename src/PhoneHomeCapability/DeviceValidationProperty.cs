using Torritix.Services.PHome.Objects.Persistable;

namespace PhoneHomeCapability
{
    /// <summary>
    /// A device to validate: who it is, which tool checks it and the credentials to check.
    /// </summary>
    public class DeviceValidationProperty
    {
        public string ServiceTag { get; set; }
        public string DeviceHostName { get; set; }
        public string ToolType { get; set; }
        public RequestInitiator RequestInitiatedFrom { get; set; }
        public string DeviceIp { get; set; }
        public string DeviceType { get; set; }
        public string DeviceUserName { get; set; }
        public string DevicePassword { get; set; }
        public Credential Credential { get; set; }
        public string EnablePwdOrCommunityString { get; set; }
    }
}
