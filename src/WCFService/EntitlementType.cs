namespace Torritix.Services.Ph.Ome.PhomePluginWCFService
{
    /// <summary>
    /// A device's warranty entitlement, stored in AssetOverview.WarrantyStatus.
    /// </summary>
    public enum EntitlementType
    {
        VALID,
        Basic,
        EXPIRED,
        GRACE,
        NOTENTITLED,
        OUTOFCOVERAGE,
        NONE
    }
}
