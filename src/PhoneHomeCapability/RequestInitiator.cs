namespace PhoneHomeCapability
{
    /// <summary>
    /// Who asked for a device validation.
    /// </summary>
    public enum RequestInitiator
    {
        NewDevice,
        ExistingDevice,
        SCOM
    }
}
