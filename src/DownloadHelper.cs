/*
 * Fetches a plugin's release zip over HTTP and writes it to the download path the plugin names,
 * turning every outcome into an EInstallResult instead of an exception. The plugin supplies both
 * the server URL and the target file. One static client with a ten-minute timeout serves every
 * call.
 */
using System;
using System.IO;
using System.Net.Http;

namespace WindowsService {
  /// <summary>
  /// Downloads a plugin's installer zip from the server into the plugin's download file.
  /// </summary>
  public class DownloadHelper {
    /// <summary>
    /// Static, so every download shares one client and its connections rather than creating a new
    /// one per call.
    /// </summary>
    private static readonly HttpClient m_httpClient = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };


    /// <summary>
    /// A failed request or an error status leaves no partial file behind.
    /// </summary>
    public static EInstallResult Download(Plugin plugin)
    {
      string sUrl = plugin.GetServerDownloadUrl();
      string sFile = plugin.GetDownloadFilePathAndName();
      // An empty URL returns before any file is created, so there is nothing to delete.
      if (string.IsNullOrEmpty(sUrl)) {
        LogHelper.LogError("DownloadHelper.Download: " + EInstallResult.ErrorServerDownloadUrlEmpty);
        return EInstallResult.ErrorServerDownloadUrlEmpty;
      }

      LogHelper.Log("download: " + sUrl + " to " + sFile);
      try {
        // ResponseHeadersRead returns once the headers arrive, so the zip is copied from the
        // network stream to disk without first being held whole in memory.
        using (HttpResponseMessage response = m_httpClient.GetAsync(sUrl, HttpCompletionOption.ResponseHeadersRead).GetAwaiter().GetResult()) {
          // An error status returns before File.Create, so an older file already at sFile is left
          // as it was.
          if (!response.IsSuccessStatusCode) {
            LogHelper.LogError("DownloadHelper.Download: " + sUrl + " status: " + (int)response.StatusCode);
            return EInstallResult.ErrorDownloadFailed;
          }

          using (Stream stream = response.Content.ReadAsStreamAsync().GetAwaiter().GetResult())
          using (FileStream fileStream = File.Create(sFile)) {
            // File.Create has already truncated any earlier file; if the copy throws, the catch
            // below deletes what was written.
            stream.CopyTo(fileStream);
          }
        }
      }
      catch (Exception exc) {
        LogHelper.LogError("DownloadHelper.Download: " + sUrl + " " + exc.Message);
        // The using blocks have already disposed both streams by the time the catch runs, so the
        // open FileStream does not block this delete.
        FileHelper.Delete(sFile);
        return EInstallResult.ErrorDownloadFailed;
      }

      LogHelper.Log("download succeeded: " + sFile);
      return EInstallResult.DownloadSucceeded;
    }
  }
}
