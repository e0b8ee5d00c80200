namespace PhoneHomeCapability.DataContracts
{
    /// <summary>
    /// DSET exit codes the diagnostic status update reacts to.
    /// </summary>
    public enum DeviceConnectionState
    {
        SUCCESS = 0,
        R720_CUSTOM_AUTH_ERROR = 2
    }
}
