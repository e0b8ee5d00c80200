/*
 * Member names are the texts stored in a device's diagnostic status and read back by name.
 * Renaming or recasing a member therefore changes which stored texts it matches.
 */
namespace PhoneHomeCapability.DataContracts
{
    /// <summary>
    /// The diagnostic and validation states written into AssetOverview.DiagnosticStatus.
    /// </summary>
    public enum ProgressDetail
    {
        /// <summary>
        /// Every member also appears in the seeded status table, either as Success or as Error.
        /// </summary>
        PENDING,
        RUNNING,
        IN_PROGRESS,
        DIAGNOSTIC_RUN_IN_PROGRESS,
        RETRY_IN_PROGRESS,
        COMPLETE,
        COMPLETED_WITH_ERRORS,
        FAILURE,
        FAILURE_PERIODIC_COLLECTION,
        CredentialNotConfigured,
        CredentialsConfigured,
        MissingCredential,
        Success,
        UnknownError,
        InternalProcessInvalidExitCode,
        D1000_3,
        D2000_3,
        D4000_3,
        Diag_Not_Supported,
        DIAGNOSTIC_NOT_COLLECTED_TOOL_NOT_INSTALLED,
        DIAGNOSTIC_NOT_COLLECTED_UPDATEINPROCESS,
        NoDiagForDevice,
        NOT_SUPPORTED,
        N_A,
        isApplicable,
        startedCollection,
        successfulCollection,
        failedCollection
    }
}
