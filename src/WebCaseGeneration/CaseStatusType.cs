namespace Torritix.Services.Ph.Ome.WebCaseGenerationETorritix
{
    /// <summary>
    /// What the case server did with an alert or found for a device.
    /// </summary>
    public enum CaseStatusType
    {
        CASE_OPEN,
        EXISTING_CASE,
        FOUND_CASE,
        FAILED_CASE,
        CASE_ERROR,
        NO_CASE,
        NO_OPEN_CASE_FOUND,
        NOT_SUPPORTED,
        RETRY,
        WARRANTY_STATUS_ERROR
    }
}
