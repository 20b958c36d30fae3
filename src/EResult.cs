using System;
using System.Windows.Forms;
using System.Net.Http;
using System.IO.Compression;

namespace WindowsService
{
    /// <summary>
    /// Values are numbered from zero in declaration order, so new codes belong at the end to keep
    /// existing numbers.
    /// </summary>
    public enum EResult
    {
        /// <summary>
        /// Undefind error
        /// </summary>
        ErrorUnknown = 0,
        /// <summary>
        /// There was an error with a Server, couldn't get the download Uri address
        /// </summary>
        ErrorServerDownloadUrlEmpty,
        /// <summary>
        /// Was unable to create the folder for temp download
        /// </summary>
        ErrorCouldNotCreateDownloadFolder,
        /// <summary>
        /// Failed to download the Plugin zip
        /// </summary>
        ErrorDownloadFailed,
        /// <summary>
        /// Failed to unzip the downloaded file
        /// </summary>
        ErrorUnzipFile,
        /// <summary>
        /// Failed to run the installation (not related to msi installation itself)
        /// </summary>
        ErrorInstallFailed,
        /// <summary>
        /// Installation succeeded
        /// </summary>
        InstallSucceeded
    }
}
