/*
 * Error kinds that HostInterop puts in the type field of an error answer.
 */
namespace SetupTool.Helpers
{
    public enum SetupToolErrorType
    {
        ERROR_GENERAL,
        ERROR_DEVICE_NOT_FOUND,
        ERROR_FWU_NO_UPDATE_AVAILABLE,
        ERROR_FWU_DOWNLOAD_FAILED,
        ERROR_FWU_MISSING_SIGNATURE_FILE,
        ERROR_FWU_VERIFICATION_FAIL,
        ERROR_FWU_FAILED
    }
}
