/*
 * Names the exit codes of the upload client. FileUploader treats only 0 as success and logs every
 * other code as a plain number.
 */
namespace Torritix.Services.PHome.SharedLibrary.Common
{
    /// <summary>
    /// Exit codes of the upload client (rundll32 FileUploadClient.dll).
    /// </summary>
    public enum UploadErrors
    {
        SUCCESS = 0,
        UNKNOWN_ERROR = 20,
        PARAM_MISSING = 21,
        INVALID_FILE_SIZE = 22,
        INVALID_CERTIFICATE = 23,
        TRANSFER_INCOMPETE = 24,
        SERVER_ERROR = 25,
        INVALID_FILE_PATH = 26,
        OUT_OF_MEMORY = 27,
        INIT_WINHTTP_FAILED = 28,
        PROXY_AUTH_NEEDED = 29,
        PROXY_AUTH_UNSUPPORTED = 30,
        PROXY_AUTH_FAILED = 31
    }
}
