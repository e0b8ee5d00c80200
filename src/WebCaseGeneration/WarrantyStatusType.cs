namespace Torritix.Services.Ph.Ome.WebCaseGenerationETorritix
{
    /// <summary>
    /// A device's warranty as the case server sees it.
    /// </summary>
    public enum WarrantyStatusType
    {
        WARRANTY_ACTIVE,
        WARRANTY_ERROR,
        WARRANTY_EXPIRED,
        WARRANTY_IN_GRACE,
        WARRANTY_NOT_ENTITLED,
        WARRANTY_OUT_OF_COVERAGE
    }
}
