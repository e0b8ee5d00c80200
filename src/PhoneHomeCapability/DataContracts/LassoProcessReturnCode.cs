namespace PhoneHomeCapability.DataContracts
{
    /// <summary>
    /// The Lasso exit codes that are warnings, counted as success.
    /// </summary>
    public enum LassoProcessReturnCode
    {
        UNABLE_TO_READ_GROUP_load_racadm_FILE = 903,
        UNABLE_TO_READ_GROUP_load_ipmi_FILE = 905,
        UNABLE_TO_READ_GROUP_load_storage_FILE = 397,
        WARNING_AuthenticationFailed = 703,
        WARNING_ICMPPingFailed = 708,
        WARNING_ConnectionTimedOut = 705,
        WARNING_DatatypeNotSupportedForMetadata = 297,
        WARNING_OnetimeSnmpError = 221
    }
}
