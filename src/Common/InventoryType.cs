namespace Torritix.Services.PHome.Common
{
    /// <summary>
    /// The OME inventories the service collects; the numbers are those of the
    /// AssetInventory key of App.config.
    /// </summary>
    public enum InventoryType
    {
        Devices = 1,
        Hardware = 2,
        Software = 3,
        Firmware = 4,
        Warranty = 5
    }
}
