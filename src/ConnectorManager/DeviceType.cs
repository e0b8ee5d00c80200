namespace Torritix.Services.Ph.Ome.ConnectorManager
{
    /// <summary>
    /// OME's device types; the numbers are OME's device type ids.
    /// </summary>
    public enum DeviceType
    {
        ModularSystem = 2,
        ClassicIdracDevice = 4,
        EquallogicStorageArray = 5,
        MDSTORAGEENCLOSURE = 6,
        Compellent = 7,
        Force10Router = 8,
        Force10Chassis = 9
    }
}
