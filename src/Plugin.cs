/*
 * Describes one installed plugin for one host program version: its file path, installed version,
 * server URLs, download file name and persisted update status. The constructor derives everything
 * available locally from the registry path and the disk. InitLoadingFromServer must then be called
 * to fill the server response, server version, download file name and must-update flag, which stay
 * null or false until it succeeds. UpdateData later refreshes only the locally read version and
 * the flag.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace WindowsService {
  public class Plugin : IComparable<Plugin> {
    private readonly bool m_bRevit;
    private readonly int m_iVersionOfCADProgram;
    private readonly string m_sName;
    private readonly string m_sServerUrlRegistry;
    private readonly string m_sPath;

    private readonly string m_sFilePluginDll;
    private readonly int m_iPublicationYear;
    private readonly string m_sDownloadFolder;
    private readonly string m_sFileNameStatusFile;

    private string m_sDownloadFilePathAndName;
    private string m_sServerBaseUrl;
    private Version m_versionFromWebserver;
    private Version m_versionInstalledPlugin;
    private bool m_bMustBeUpdated;
    private string m_sServerDownloadUrl;
    private ServerResponse m_serverResponse;
    private List<InstallFailedData> m_listInstallFailed;
    private PluginAutoupdateStatus m_pluginUpdateStatus;

    private readonly object _lock = new object();


    public Plugin(bool bRevit, int iVersion, string sUrl, string sPath)
    {
      m_bRevit = bRevit;
      m_iVersionOfCADProgram = iVersion;
      m_sName = RegistryKeyHelper.CalcRegistryKeyName(m_bRevit, m_iVersionOfCADProgram);
      m_sServerUrlRegistry = sUrl;
      m_sPath = sPath;
      m_sFileNameStatusFile = FileHelper.CalcFileNameStatusFile(m_bRevit, m_iVersionOfCADProgram.ToString());

      m_sFilePluginDll = CalcFilePluginDll();
      m_sServerBaseUrl = CalcServerBaseUrl();
      
      m_iPublicationYear = CalcPublicationYear();
      m_versionInstalledPlugin = CalcVersionInstalledPlugin(); 
  
      m_sServerDownloadUrl = CalcServerDownloadUrl();
      m_sDownloadFolder = CalcDownloadFolder();

      m_serverResponse = null;
      m_versionFromWebserver = null;
      m_bMustBeUpdated = false;
      m_sDownloadFilePathAndName = null;

      m_listInstallFailed = new List<InstallFailedData>();

      // The status is read once here and written back by SetInstallFailed; CanBeUpdatedNow asks it
      // whether an update is currently allowed.
      m_pluginUpdateStatus = PluginAutoupdateStatusStorage.Read(m_sFileNameStatusFile);
    }


    public bool IsInstalled()
    {
      return m_versionInstalledPlugin != null;
    }


    /// <summary>
    /// Returns false and leaves earlier values untouched when the server gives no response. A
    /// plugin version string that Version cannot parse throws.
    /// </summary>
    public bool InitLoadingFromServer()
    {
      m_serverResponse = ConnectionHelper.CalcServerResponse(m_bRevit, m_sServerBaseUrl, m_iVersionOfCADProgram.ToString());

      if (m_serverResponse == null) {
        return false;
      }

      m_versionFromWebserver = new Version(m_serverResponse.GetPluginVersion());

      m_sDownloadFilePathAndName = CalcDownloadFilePathAndName();

      m_bMustBeUpdated = CalcMustBeUpdated();

      return true;
    }


    public ServerResponse GetServerResponse()
    {
      return m_serverResponse;
    }


    public void UpdateData()
    {
      lock (_lock) {
        m_versionInstalledPlugin = CalcVersionInstalledPlugin();
        m_bMustBeUpdated = CalcMustBeUpdated();
      }
    }


    public void SetInstallFailed(EInstallResult eResult)
    {
      lock (_lock) {
        LogHelper.Log("Plugin: SetInstallFailed: " + eResult);

        m_pluginUpdateStatus.SetInstallFailed(eResult);
        // This is persisted to the status file, unlike AddInstallFailed, which keeps its entry
        // only in memory for InstallQueue's retry count.
        PluginAutoupdateStatusStorage.WriteStatus(m_sFileNameStatusFile, m_pluginUpdateStatus);
      }
    }


    public void AddInstallFailed(EInstallResult eResult)
    {
      lock (_lock) {
        m_listInstallFailed.Add(new InstallFailedData(eResult));
      }
    }


    public List<InstallFailedData> GetInstallFailedData()
    {
      return m_listInstallFailed;
    }


    public string GetName()
    {
      return m_sName;
    }


    public string CalcAppNameForRegistry()
    {
      string sAppName = RegistryKeyHelper.CalcRegistryKeyName(m_bRevit, m_iVersionOfCADProgram);
      return sAppName;
    }


    public Version GetVersionFromWebserver()
    {
      return m_versionFromWebserver;
    }


    public Version GetVersionInstalledPlugin()
    {
      return m_versionInstalledPlugin;
    }


    public string CalcInstallerNameEstimated()
    {
      // Swaps the archive extension, so Setup.zip becomes Setup.exe; the result is null while the
      // download name is not yet known.
      return Path.ChangeExtension(m_sDownloadFilePathAndName, "exe");
    }


    public bool GetMustBeUpdated()
    {
      return m_bMustBeUpdated;
    }


    public bool CanBeUpdatedNow()
    {
      return m_pluginUpdateStatus.CalcCanBeUpdatedNow();
    }


    public string GetFilePluginDll()
    {
      return m_sFilePluginDll;
    }


    public string GetServerDownloadUrl()
    {
      return m_sServerDownloadUrl;
    }


    public string GetDownloadFolder()
    {
      return m_sDownloadFolder;
    }


    public string GetDownloadFilePathAndName()
    {
      return m_sDownloadFilePathAndName;
    }


    string CalcFilePluginDll()
    {
      string sFilePluginDll = Path.Combine(m_sPath, "WinDoPlan");
      if (m_bRevit) {
        sFilePluginDll += "RevitPlugin.dll";
      }
      else {
        sFilePluginDll += "ArchicadAddOn.apx";
      }

      return sFilePluginDll;
    }


    /// <summary>
    /// A base URL from the plugin's XML settings wins; the registry Url is used only when that read
    /// returns null.
    /// </summary>
    string CalcServerBaseUrl()
    {
      string sServerBaseUrlXML = PluginSettingsXmlHelper.ReadBaseUrl(m_sPath, m_bRevit);
      if (sServerBaseUrlXML != null) {
        // Entry in the .xml file had priority
        return sServerBaseUrlXML;
      }

      // Not found in the .xml file => Registry
      return m_sServerUrlRegistry;
    }


    /// <summary>
    /// Maps both kinds onto a calendar year so they can be sorted together: with bRevit, 2024 gives
    /// 2023; without it, 27 gives 27 + 1996 = 2023.
    /// </summary>
    int CalcPublicationYear()
    {
      if (m_bRevit) {
        return m_iVersionOfCADProgram - 1;
      }
      else {
        return m_iVersionOfCADProgram + 1996;
      }
    }



    /// <summary>
    /// Compares Version values component by component, so server version 1.10 is newer than
    /// installed 1.2, which a string comparison would get wrong. The result is false when the path
    /// or either version is missing.
    /// </summary>
    bool CalcMustBeUpdated()
    {
      bool bMustBeUpdated = false;
      if (!string.IsNullOrEmpty(m_sPath) && m_versionFromWebserver != null && m_versionInstalledPlugin != null) {
        bMustBeUpdated = m_versionFromWebserver > m_versionInstalledPlugin;
      }

      return bMustBeUpdated;
    }


    Version CalcVersionInstalledPlugin()
    {
      string sFileNameDLL;
      // These names equal the path built by CalcFilePluginDll, so the version is read from the
      // same file that is checked for writeability and replaced.
      if (m_bRevit) {
        sFileNameDLL = "WinDoPlanRevitPlugin.dll";
      }
      else {
        sFileNameDLL = "WinDoPlanArchicadAddOn.apx";
      }

      return InstallHelper.CalcVersionFromDLL(Path.Combine(m_sPath, sFileNameDLL));
    }


    /// <summary>
    /// Sorts in descending order of publication year. This plugin's 2024 against another's 2022
    /// returns -1, so it comes first; equal years return 0.
    /// </summary>
    public int CompareTo(Plugin that)
    {
      if (m_iPublicationYear > that.m_iPublicationYear) {
        return -1;
      }

      if (m_iPublicationYear == that.m_iPublicationYear) {
        return 0;
      }

      return 1;
    }


    public string ToStringShort()
    {
      string sReturn = GetFilePluginDll() + " update needed: " + GetMustBeUpdated() + " version installed: ";

      if (GetVersionInstalledPlugin() != null) {
        sReturn += GetVersionInstalledPlugin();
      }
      else {
        sReturn += "null";
      }

      sReturn += " versionServer: ";
      if (m_versionFromWebserver != null) {
        sReturn += m_versionFromWebserver;
      }
      else {
        sReturn += "null";
      }

      return sReturn;
    }


    /// <summary>
    /// The URL is the base URL followed by a getBimPlugin query naming the kind chosen by m_bRevit
    /// and the host version number.
    /// </summary>
    string CalcServerDownloadUrl()
    {
      string sServerDownloadUrl = m_sServerBaseUrl + "?getBimPlugin=";

      if (m_bRevit) {
        sServerDownloadUrl += "revit";
      }
      else {
        sServerDownloadUrl += "archicad";
      }

      sServerDownloadUrl += "&version=";
      sServerDownloadUrl += m_iVersionOfCADProgram;

      return sServerDownloadUrl;
    }


    string CalcDownloadFolder()
    {
      return FileHelper.CalcDownloadTempFolder();
    }


    string CalcDownloadFilePathAndName()
    {
      string sFolder = CalcDownloadFolder();
      string sFileName = CalcDownloadFileName();
      if (sFileName == null) {
        return null;
      }

      return Path.Combine(sFolder, sFileName);
    }


    /// <summary>
    /// The name contains the kind, host version and server version, so archives for different
    /// plugins or versions in the shared download folder never collide. It is null until the server
    /// version is known.
    /// </summary>
    string CalcDownloadFileName()
    {
      if (m_versionFromWebserver == null) {
        return null;
      }
      
      string sFileName = "Setup_WinDoPlan";
      if (m_bRevit) {
        sFileName = sFileName + "_Revit_" + m_iVersionOfCADProgram + "_Plugin_version" + m_versionFromWebserver + ".zip";
      }
      else {
        sFileName = sFileName + "_ArchiCAD_" + m_iVersionOfCADProgram + "_AddOn_version" + m_versionFromWebserver + ".zip";
      }

      return sFileName;
    }
  }
}
