/*
 * Finds plugins whose registry entries allow automatic update, compares each installed plugin
 * version with the version the server reports, downloads and checks the installer archive, and
 * hands the plugin to InstallQueue. Install later runs the queued installer. Two entry points feed
 * the queue: CheckForUpdates scans every known registry key, and InstallPluginFromPipe handles one
 * name received over the pipe. Both go through DownloadInstallerAndAddToInstallQueue, so the
 * archive is already in the download folder when InstallQueue calls Install. Install checks the
 * archive's SHA-256 checksum, unzips it, runs the installer with retries, and reports success only
 * when the plugin file's version then matches the server version.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace WindowsService {
  public class InstallHelper {
    /// <summary>
    /// Runs a full pass. Only plugins with a newer server version and a stored status that allows
    /// an update now are downloaded and queued, ordered newest publication year first; a failed
    /// download for one plugin is recorded on it and does not stop the loop.
    /// </summary>
    public static void CheckForUpdates()
    {
      LogHelper.Log("checking for updates and download the new installers");

      List<Plugin> listPluginsUpdateable = FindAllUpdateablePlugins();

      LogHelper.Log("updateable plugins:");
      LogHelper.LogPlugins(listPluginsUpdateable, "   ");

      var listPluginsToUpdate = FindAllPluginsToUpdate(listPluginsUpdateable);

      LogHelper.Log("plugins that have to be updated: " + listPluginsToUpdate.Count);
      LogHelper.LogPlugins(listPluginsToUpdate, "   ");

      for (int i = 0; i < listPluginsToUpdate.Count; i++) {
        DownloadInstallerAndAddToInstallQueue(listPluginsToUpdate[i], false);
      }
    }


    /// <summary>
    /// The pipe text must be a four-word registry key name. Nothing is queued when the name cannot
    /// be parsed, the registry entries are missing or disabled, the server does not answer, or no
    /// update is needed or allowed.
    /// </summary>
    public static void InstallPluginFromPipe(string sPluginName)
    {
      Plugin plugin = CreatePluginViaNameFromPipe(sPluginName);

      if (plugin != null && plugin.InitLoadingFromServer()) {
        bool bMustBeUpdated = plugin.GetMustBeUpdated();
        LogHelper.Log("   bMustBeUpdated: " + bMustBeUpdated);
        if (bMustBeUpdated) {
          // immediately start installation

          bool bCanBeUpdatedNow = plugin.CanBeUpdatedNow();
          LogHelper.Log("   bCanBeUpdatedNow: " + bCanBeUpdatedNow);
          if (bCanBeUpdatedNow) {
            // download installer and add it to InstallQueue
            DownloadInstallerAndAddToInstallQueue(plugin, true);
          }
        }
      }
    }


    /// <summary>
    /// Only the plugin file's writeability is checked; InstallQueue calls this before Install and
    /// puts the plugin back while it returns false.
    /// </summary>
    public static bool CheckIsInstallPossible(Plugin plugin)
    {
      bool bCanBeUpdated = FileHelper.CheckFileIsWriteable(plugin.GetFilePluginDll());
      LogHelper.Log("CheckIsInstallPossible: " + plugin.GetName() + " writeable: " + bCanBeUpdated);
      return bCanBeUpdated;
    }


    /// <summary>
    /// Each check below ends with ErrorInstallFailed and no retry at this level. The archive must
    /// exist with non-zero size, a server response must be present, and the computed SHA-256 must
    /// equal the server checksum as an exact, case-sensitive string comparison.
    /// </summary>
    public static EInstallResult Install(Plugin plugin)
    {
      LogHelper.Log("called Install: " + plugin.GetName());

      string sDownloadFolder = plugin.GetDownloadFolder();
      string sDownloadFile = plugin.GetDownloadFilePathAndName();

      if (!FileHelper.CheckFileExistsAndSizeNotNull(sDownloadFile)) {
        LogHelper.Log("Install: CheckFileExistsAndSizeNotNull failed: " + sDownloadFile);
        return EInstallResult.ErrorInstallFailed;
      }
      else {
        // This is the response stored by InitLoadingFromServer before the plugin was queued;
        // Install does not ask the server again.
        ServerResponse serverResponse = plugin.GetServerResponse();
        if (serverResponse == null) {
          LogHelper.Log("Install: no server response!");
          return EInstallResult.ErrorInstallFailed;
        }

        string sChecksumFile = FileHelper.CreateChecksumSHA256(sDownloadFile);
        if (sChecksumFile != serverResponse.GetChecksum()) {
          LogHelper.Log("Install: checksum does not match for file: " + sDownloadFile);
          LogHelper.Log("checksum of file:     " + sChecksumFile);
          LogHelper.Log("checksum from server: " + serverResponse.GetChecksum());
          return EInstallResult.ErrorInstallFailed;
        }
      }

      // Unzip extracts into the same download folder and returns the installer path; a missing or
      // empty result stops here.
      string sFileNameInstaller = FileHelper.Unzip(sDownloadFolder, sDownloadFile);
      if (!FileHelper.CheckFileExistsAndSizeNotNull(sFileNameInstaller)) {
        LogHelper.Log("Install: CheckFileExistsAndSizeNotNull failed: " + sFileNameInstaller);
        return EInstallResult.ErrorInstallFailed;
      }

      string filePluginDll = plugin.GetFilePluginDll();
      Version versionFromWebserver = plugin.GetVersionFromWebserver();
      
      if (InstallInstallerWithRetry(sFileNameInstaller, filePluginDll, versionFromWebserver) == EInstallResult.InstallSucceeded) {
        return EInstallResult.InstallSucceeded;
      }

      LogHelper.LogError("ErrorInstallFailed: " + sFileNameInstaller);
      return EInstallResult.ErrorInstallFailed;
    }


    /// <summary>
    /// bFromPipe only changes the log text. A failed download is persisted through SetInstallFailed
    /// with ErrorDownloadFailed, while a refused queue entry is only logged.
    /// </summary>
    static bool DownloadInstallerAndAddToInstallQueue(Plugin plugin, bool bFromPipe)
    {
      LogHelper.Log("called DownloadInstallerAndAddToInstallQueue: " + plugin.GetName());
      if (DownloadInstaller(plugin)) {
        return AddToInstallQueue(plugin, bFromPipe);
      }
      LogHelper.Log("DownloadInstaller failed: " + plugin.GetName());
      plugin.SetInstallFailed(EInstallResult.ErrorDownloadFailed);
      return false;
    }


    /// <summary>
    /// Returns true when an archive matching the server checksum is on disk, either left from an
    /// earlier run or freshly downloaded. A file with the same name but a wrong checksum is deleted
    /// and fetched again.
    /// </summary>
    static bool DownloadInstaller(Plugin plugin)
    {
      LogHelper.Log("DownloadInstaller: " + plugin.GetName());

      string sDownloadFile = plugin.GetDownloadFilePathAndName();
      string sDownloadFolder = plugin.GetDownloadFolder();

      if (!FileHelper.CreateDirectory(sDownloadFolder)) {
        LogHelper.LogError("ErrorCouldNotCreateDownloadFolder");
        return false;
      }

      ServerResponse serverResponse = plugin.GetServerResponse();
      if (serverResponse == null) {
        LogHelper.Log("serverResponse is null.");
        return false;
      }

      string serverChecksum = serverResponse.GetChecksum();

      // If the file already exists and valid => no download
      if (FileHelper.CheckDownloadedFileValid(sDownloadFile, serverChecksum, sDownloadFolder, sDownloadFile)) {
        return true;
      }

      // Invalid or non-existent => delete old file
      FileHelper.Delete(sDownloadFile);

      // The new file is checked again, so a download reported as successful but with a wrong
      // checksum still returns false.
      var result = DownloadHelper.Download(plugin);
      if (result == EInstallResult.DownloadSucceeded && FileHelper.CheckDownloadedFileValid(sDownloadFile, serverChecksum, sDownloadFolder, sDownloadFile)) {
        return true;
      }

      return false;
    }


    /// <summary>
    /// Returns false when InstallQueue.AddPlugin refuses the plugin, for example because it is
    /// already waiting.
    /// </summary>
    static bool AddToInstallQueue(Plugin plugin, bool bFromPipe)
    {
      LogHelper.Log("called AddToInstallQueue: " + plugin.GetName());

      if (InstallQueue.AddPlugin(plugin)) {
        string sFrom = "added plugin for install from ";
        if (bFromPipe) {
          sFrom += "pipe thread: ";
        }
        else {
          sFrom += "CheckForUpdates() method: ";
        }

        LogHelper.Log(sFrom + plugin.GetName());
        return true;
      }
      LogHelper.Log("adding plugin for install failed: " + plugin.GetName());
      return false;
    }



    /// <summary>
    /// Sort uses Plugin.CompareTo, which orders by descending publication year: a plugin with year
    /// 2024 is queued before one with 2022, and plugins with equal years keep no guaranteed order.
    /// </summary>
    static List<Plugin> FindAllPluginsToUpdate(List<Plugin> listPluginsUpdateable)
    {
      List<Plugin> listPluginsToUpdate = new List<Plugin>();

      for (int i = 0; i < listPluginsUpdateable.Count; i++) {
        Plugin plugin = listPluginsUpdateable[i];

        bool bMustBeUpdated = plugin.GetMustBeUpdated();
        LogHelper.Log("   bMustBeUpdated: " + bMustBeUpdated);

        if (bMustBeUpdated) {
          // immediately start installation
          bool bCanBeUpdatedNow = plugin.CanBeUpdatedNow();
          LogHelper.Log("   bCanBeUpdatedNow: " + bCanBeUpdatedNow);

          if (bCanBeUpdatedNow) {
            listPluginsToUpdate.Add(plugin);
          }
        }
      }


      listPluginsToUpdate.Sort();

      return listPluginsToUpdate;
    }


    /// <summary>
    /// Makes at most five attempts. The signature check runs before every attempt and, if it fails,
    /// ends at once without retrying. Failed attempts are followed by a 3 s pause, but the fifth is
    /// not. The worst case is 5 × 60 s of waiting on the installer plus 4 × 3 s, about 312 s.
    /// </summary>
    static EInstallResult InstallInstallerWithRetry(string sFileNameInstaller, string sFilePluginDll, Version versionFromWebserver)
    {
      LogHelper.Log("InstallInstallerWithRetry: " + sFileNameInstaller + " - " + sFilePluginDll + " - versionFromWebserver: " + versionFromWebserver);

      bool bResult = false;

      int iTry = 0;
      while (!bResult && iTry < 5) {
        iTry++;

        if (!SignatureChecker.IsFileSignedAndTrusted(sFileNameInstaller)) {
          LogHelper.Log("Install: Installer does not have signature!");
          return EInstallResult.ErrorInstallFailed;
        }

        bResult = InstallInstaller(sFileNameInstaller, sFilePluginDll, versionFromWebserver);

        if (!bResult && iTry < 5) {
          LogHelper.Log($"Installation failed (Try {iTry}). Retrying in 3 s...");
          Thread.Sleep(3000);
        }
      }

      if (bResult) {
        LogHelper.Log("Installation succeeded.");
        return EInstallResult.InstallSucceeded;
      }
      else {
        LogHelper.Log("Installation failed due to too much tries.");
        return EInstallResult.ErrorInstallFailed;
      }
    }


    /// <summary>
    /// Returns true only when the plugin file is writeable, the installer exits with code 0 within
    /// 60 000 ms, and the version then read from the plugin file equals versionFromWebserver; only
    /// then is the installer deleted. Every other outcome, including an exception, returns false so
    /// the caller can retry.
    /// </summary>
    static bool InstallInstaller(string sFileInstaller, string sFilePluginDll, Version versionFromWebserver)
    {
      LogHelper.Log("install started: " + sFileInstaller + " - " + sFilePluginDll + " - versionFromWebserver: " + versionFromWebserver);

      if (!FileHelper.CheckFileIsWriteable(sFilePluginDll)) {
        LogHelper.LogError("DLL not writable: " + sFilePluginDll);
        return false;
      }

      string dbgMessage = string.Empty;
      Process process = null;

      try {
        // "/VERYSILENT" => asks for Admin rights and does not show the selection page
        string sArguments = "/VERYSILENT";

        // When a log folder is configured, the installer gets a /LOG argument pointing at a file
        // named after this assembly plus a timestamp to the second.
        string sLogFolder = SettingsIniHelper.ReadLogFolderInstallScript();
        if (!string.IsNullOrEmpty(sLogFolder)) {
          Directory.CreateDirectory(sLogFolder);
          string fileName = FileHelper.GetAssemblyName() + string.Format("_{0:yyyy-MM-dd_HH-mm-ss}.log", DateTime.Now);
          string fullPath = Path.Combine(sLogFolder, fileName);

          // /LOG="full/path/to/file.log"
          sArguments += " /LOG=\"" + fullPath + "\"";
        }

        ProcessStartInfo startInfo = new ProcessStartInfo {
          FileName = sFileInstaller,
          Arguments = sArguments,   
          UseShellExecute = false,
          CreateNoWindow = true
        };
        process = new Process {
          StartInfo = startInfo
        };

        bool bStarted = process.Start();
        LogHelper.Log("process started: " + bStarted);

        int iWaitMilliSeconds = 1000 * 60;
        // On timeout the installer process is killed, so that the retry loop's next attempt does
        // not run beside it.
        bool bSucceeded = process.WaitForExit(iWaitMilliSeconds);
        if (!bSucceeded) {
          LogHelper.Log("install was not finished after: " + iWaitMilliSeconds + " ms");
          process.Kill();
          return false;
        }

        bool bExitCodeZero = process.ExitCode == 0;
        string sExitCodeResult;
        if (bExitCodeZero) {
          sExitCodeResult = "ok";
        }
        else {
          sExitCodeResult = "fail";
        }

        LogHelper.Log("install finished: " + sExitCodeResult + "   exitCode: " + process.ExitCode);

        if (!bExitCodeZero) {
          return false;
        }

        Version newVersionInstalled = CalcVersionFromDLL(sFilePluginDll);

        if (newVersionInstalled == versionFromWebserver) {
          FileHelper.Delete(sFileInstaller);
          return true;
        }

        return false;
      }
      catch (Exception exc) {
        // Exceptions from starting the process, waiting on it or parsing the file version end here
        // and fall through to the failed result; the finally block disposes the process on every
        // path.
        dbgMessage = exc.ToString();
        LogHelper.Log("InstallHelper.InstallInstaller: " + sFileInstaller + " " + sFilePluginDll + " " + dbgMessage);
      }
      finally {
        process?.Dispose();
      }

      LogHelper.Log("install failed: " + dbgMessage);
      return false;
    }


    /// <summary>
    /// The return value is ignored. A plugin whose server request failed keeps a null server
    /// version and so is never marked as needing an update.
    /// </summary>
    static void InitPluginsWithVersionFromWebserver(List<Plugin> plugins)
    {
      foreach (Plugin plugin in plugins) {
        plugin.InitLoadingFromServer();    // this sets the field m_versionFromWebserver
      }
    }


    /// <summary>
    /// Returns null when no version string can be read, which Plugin.IsInstalled treats as not
    /// installed. A non-empty string that Version cannot parse throws.
    /// </summary>
    public static Version CalcVersionFromDLL(string sFileNameWithPath)
    {
      string sFileVersion = FileHelper.CalcFileVersionInfo(sFileNameWithPath);
      if (string.IsNullOrEmpty(sFileVersion)) {
        // dll file does not exist

        return null;
      }

      return new Version(sFileVersion);
    }


    /// <summary>
    /// Expects exactly four space-separated words. When the second word equals the literal checked
    /// below, the version is the fourth word; otherwise it is the third. For "a b 27 c", 27 parses,
    /// and CreatePlugin receives the whole text as key name with version 27 and bRevit false.
    /// </summary>
    static Plugin CreatePluginViaNameFromPipe(string sPluginName)
    {
      LogHelper.Log("CreatePluginViaNameFromPipe: " + sPluginName);
      string[] listPartsOfName = sPluginName.Split(' ');
      LogHelper.Log("listPartsOfName.length: " + listPartsOfName.Length);

      if (listPartsOfName.Length == 4) {
        bool bRevit = listPartsOfName[1] == "Revit";

        string sRevitArchicadVersion = null;
        if (bRevit) {
          sRevitArchicadVersion = listPartsOfName[3];
        }
        else {
          sRevitArchicadVersion = listPartsOfName[2];
        }

        LogHelper.Log("sRevitArchicadVersion=" + sRevitArchicadVersion);

        if (int.TryParse(sRevitArchicadVersion, out int iRevitArchicadVersion)) {
          Plugin plugin = CreatePlugin(sPluginName, iRevitArchicadVersion, bRevit);
          if (plugin != null) {
            LogHelper.Log("successfully created plugin object");
            return plugin;
          }
        }
      }

      LogHelper.Log("failed to create plugin object");
      return null;
    }


    /// <summary>
    /// Builds a plugin only when Url, Path and AutoUpdate can all be read from the key named
    /// sAppName, AutoUpdate is exactly "1", and the plugin file yields a version. Otherwise it
    /// returns null, so a value such as "true" disables updating.
    /// </summary>
    static Plugin CreatePlugin(string sAppName, int iRevitArchicadVersion, bool bRevit)
    {
      // Registry
      const string sServerUrl = "Url";
      const string sRootPath = "Path";
      const string sAutoUpdate = "AutoUpdate";

      bool bResultUrl = RegistryKeyHelper.ReadLocalMachineString(out string sValueUrl, sAppName, sServerUrl);
      bool bResultPath = RegistryKeyHelper.ReadLocalMachineString(out string sValuePath, sAppName, sRootPath);
      bool bResultAutoUpdate = RegistryKeyHelper.ReadLocalMachineString(out string sValueAutoUpdate, sAppName, sAutoUpdate);

      bool bAutoUpdate = sValueAutoUpdate == "1";

      if (bResultUrl && bResultPath && bResultAutoUpdate && bAutoUpdate) {
        Plugin plugin = new Plugin(bRevit, iRevitArchicadVersion, sValueUrl, sValuePath);
        if (plugin.IsInstalled()) {
          LogPlugin(sAppName, iRevitArchicadVersion, bRevit, bResultUrl, sValueUrl, bResultPath, sValuePath, bResultAutoUpdate,
            sValueAutoUpdate, bAutoUpdate);

          return plugin;
        }
      }

      return null;
    }

    static void LogPlugin(string sAppName, int iRevitArchicadVersion, bool bRevit, bool bResultUrl, string sValueUrl,
      bool bResultPath, string sValuePath, bool bResultAutoUpdate, string sValueAutoUpdate, bool bAutoUpdate)
    {
      string sLog = "CreatePlugin: appName=" + sAppName + " iRevitArchicadVersion=" + iRevitArchicadVersion + " bRevit=" + bRevit;
      sLog += " bResultUrl = " + bResultUrl + " Url:" + sValueUrl;
      sLog += " bResultPath = " + bResultPath + " Path:" + sValuePath;
      sLog += " bResultAutoUpdate = " + bResultAutoUpdate + " sValueAutoUpdate = " + sValueAutoUpdate;
      sLog += " bAutoUpdate = " + bAutoUpdate;

      LogHelper.Log(sLog);
    }

    static void AddPluginIfInstalled(List<Plugin> listPlugins, string sAppName, int iRevitArchicadVersion, bool bRevit)
    {
      Plugin plugin = CreatePlugin(sAppName, iRevitArchicadVersion, bRevit);
      if (plugin != null) {
        listPlugins.Add(plugin);
      }
    }


    /// <summary>
    /// Probes ten versions of each kind, 25 to 34 and 2022 to 2031 inclusive, so 20 registry keys
    /// are read per pass. Server data is loaded only after both scans. The list holds bRevit false
    /// plugins before true ones until FindAllPluginsToUpdate reorders them.
    /// </summary>
    static List<Plugin> FindAllUpdateablePlugins()
    {
      int iMinArchicadVersion = 25;   // for AppName="Archicad 25"
      int iMaxArchicadVersion = 34;   // for AppName="Archicad 34"
      int iMinRevitVersion = 2022;     //  for AppName="Revit 2022"
      int iMaxRevitVersion = 2031;

      List<Plugin> listPluginsArchicad = new List<Plugin>();
      List<Plugin> listPluginsRevit = new List<Plugin>();

      for (int i = iMinArchicadVersion; i <= iMaxArchicadVersion; i++) {
        string sRegistryKeyName = RegistryKeyHelper.CalcRegistryKeyName(false, i);
        AddPluginIfInstalled(listPluginsArchicad, sRegistryKeyName, i, false);
      }

      for (int i = iMinRevitVersion; i <= iMaxRevitVersion; i++) {
        string sRegistryKeyName = RegistryKeyHelper.CalcRegistryKeyName(true, i);
        AddPluginIfInstalled(listPluginsRevit, sRegistryKeyName, i, true);
      }


      InitPluginsWithVersionFromWebserver(listPluginsArchicad);
      InitPluginsWithVersionFromWebserver(listPluginsRevit);

      List<Plugin> listPlugins = new List<Plugin>();
      listPlugins.AddRange(listPluginsArchicad);
      listPlugins.AddRange(listPluginsRevit);

      return listPlugins;
    }
  }
}
