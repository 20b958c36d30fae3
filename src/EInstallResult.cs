/*
 * Outcomes of a plugin download or install attempt; the status storage saves one as the last
 * error.
 */
namespace WindowsService
{
    public enum EInstallResult
    {
        ErrorUnknown,
        ErrorNoAccessToDLL,
        ErrorServerDownloadUrlEmpty,
        ErrorCouldNotCreateDownloadFolder,
        ErrorDownloadFailed,
        ErrorUnzipFile,
        ErrorInvalidFile,
        ErrorInstallFailed,
        DownloadSucceeded,
        InstallSucceeded
    }
}
