namespace PhoneHomeCapability.DataContracts
{
    /// <summary>
    /// Exit codes of a DSET credential validation run.
    /// </summary>
    public enum DeviceValidationExitCode
    {
        InValidCredential = 2
    }
}
