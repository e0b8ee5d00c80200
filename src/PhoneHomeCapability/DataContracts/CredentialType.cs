namespace PhoneHomeCapability.DataContracts
{
    /// <summary>
    /// The credential profiles; every device model name parses to one, ignoring case.
    /// </summary>
    public enum CredentialType
    {
        Windows,
        Linux,
        ESX,
        VM,
        iDRAC7,
        CMC,
        Chassis,
        EQL,
        EQUALLOGIC,
        NAS,
        NASAPPLIANCE,
        Scv2000,
        COMPELLENT,
        MDSERIES,
        Switch,
        DELLNETWORKING,
        SNMP,
        VMWARE,
        SCVMM,
        FromDevice
    }
}
