using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;

namespace WindowsService {
  /// <summary>
  /// Paths of the service's files, and file operations for downloads and installs. No method lets
  /// an exception escape.
  /// </summary>
  public class FileHelper {
    /// <summary>
    /// The folder of the service's exe, where Settings.ini is. Taken from the assembly, because
    /// the service host's base directory may be another folder.
    /// </summary>
    public static string GetApplicationPath()
    {
      return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
    }


    public static string GetAssemblyName()
    {
      return Assembly.GetExecutingAssembly().GetName().Name;
    }


    /// <summary>
    /// The service's own folder under ProgramData, for the logs and the status files.
    /// </summary>
    public static string CalcProgramDataFolderForApp()
    {
      return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), GetAssemblyName());
    }


    public static string CalcDownloadTempFolder()
    {
      return Path.Combine(CalcProgramDataFolderForApp(), "Download");
    }


    /// <summary>
    /// For example StatusRevit2024.txt or StatusArchicad27.txt.
    /// </summary>
    public static string CalcFileNameStatusFile(bool bRevit, string sVersion)
    {
      string sFileName = "Status" + (bRevit ? "Revit" : "Archicad") + sVersion + ".txt";
      return Path.Combine(CalcProgramDataFolderForApp(), sFileName);
    }


    /// <summary>
    /// Deletes the download folder with everything in it and creates it again empty.
    /// </summary>
    public static void ClearTempFolder()
    {
      string sFolder = CalcDownloadTempFolder();
      try {
        if (Directory.Exists(sFolder)) {
          Directory.Delete(sFolder, true);
        }
      }
      catch (Exception exc) {
        LogHelper.Log("FileHelper.ClearTempFolder: " + exc.ToString());
      }

      CreateDirectory(sFolder);
    }


    /// <summary>
    /// True when the folder exists afterwards. It does not log, because LogHelper calls it.
    /// </summary>
    public static bool CreateDirectory(string sFolder)
    {
      try {
        Directory.CreateDirectory(sFolder);
        return Directory.Exists(sFolder);
      }
      catch (Exception exc) {
        exc.ToString();
      }

      return false;
    }


    /// <summary>
    /// True when the file is gone afterwards, also when it never existed.
    /// </summary>
    public static bool Delete(string sFile)
    {
      try {
        if (File.Exists(sFile)) {
          File.Delete(sFile);
        }
        return true;
      }
      catch (Exception exc) {
        LogHelper.Log("FileHelper.Delete: " + sFile + " " + exc.ToString());
      }

      return false;
    }


    public static bool CheckFileExistsAndSizeNotNull(string sFile)
    {
      try {
        return !string.IsNullOrEmpty(sFile) && File.Exists(sFile) && new FileInfo(sFile).Length > 0;
      }
      catch (Exception exc) {
        LogHelper.Log("FileHelper.CheckFileExistsAndSizeNotNull: " + sFile + " " + exc.ToString());
      }

      return false;
    }


    /// <summary>
    /// False when the file is missing, or while another handle holds it open, as the CAD program
    /// does with a loaded plugin.
    /// </summary>
    public static bool CheckFileIsWriteable(string sFile)
    {
      try {
        using (File.Open(sFile, FileMode.Open, FileAccess.Write, FileShare.None)) {
          return true;
        }
      }
      catch (Exception exc) {
        LogHelper.Log("FileHelper.CheckFileIsWriteable: " + sFile + " " + exc.Message);
      }

      return false;
    }


    /// <summary>
    /// The SHA-256 of the file as lower-case hex text, or null when it cannot be read.
    /// </summary>
    public static string CreateChecksumSHA256(string sFile)
    {
      try {
        using (SHA256 sha256 = SHA256.Create())
        using (FileStream stream = File.OpenRead(sFile)) {
          StringBuilder sb = new StringBuilder();
          foreach (byte b in sha256.ComputeHash(stream)) {
            sb.Append(b.ToString("x2"));
          }
          return sb.ToString();
        }
      }
      catch (Exception exc) {
        LogHelper.Log("FileHelper.CreateChecksumSHA256: " + sFile + " " + exc.ToString());
      }

      return null;
    }


    /// <summary>
    /// True when the zip in sFolder exists, is not empty and has the server's checksum.
    /// </summary>
    public static bool CheckDownloadedFileValid(string sFile, string sServerChecksum, string sFolder, string sFileZIPPath)
    {
      if (!CheckFileExistsAndSizeNotNull(sFileZIPPath)) {
        LogHelper.Log("CheckDownloadedFileValid: no file in " + sFolder + ": " + sFile);
        return false;
      }

      string sChecksumFile = CreateChecksumSHA256(sFileZIPPath);
      bool bValid = sChecksumFile != null && sChecksumFile == sServerChecksum;
      LogHelper.Log("CheckDownloadedFileValid: " + sFile + " checksum: " + sChecksumFile + " valid: " + bValid);
      return bValid;
    }


    /// <summary>
    /// Extracts the zip into sFolder, overwriting older files, and returns the full path of the
    /// installer (.exe) that it held, or null.
    /// </summary>
    public static string Unzip(string sFolder, string sFileZIP)
    {
      string sFileInstaller = null;
      try {
        using (ZipArchive archive = ZipFile.OpenRead(sFileZIP)) {
          foreach (ZipArchiveEntry entry in archive.Entries) {
            string sTarget = Path.Combine(sFolder, entry.FullName);
            if (string.IsNullOrEmpty(entry.Name)) {
              Directory.CreateDirectory(sTarget);
              continue;
            }

            Directory.CreateDirectory(Path.GetDirectoryName(sTarget));
            entry.ExtractToFile(sTarget, true);

            if (sFileInstaller == null && Path.GetExtension(sTarget).Equals(".exe", StringComparison.OrdinalIgnoreCase)) {
              sFileInstaller = Path.GetFullPath(sTarget);
            }
          }
        }
      }
      catch (Exception exc) {
        LogHelper.LogError("FileHelper.Unzip: " + sFileZIP + " " + exc.ToString());
        return null;
      }

      if (sFileInstaller == null) {
        LogHelper.LogError("FileHelper.Unzip: no installer in " + sFileZIP);
      }
      return sFileInstaller;
    }


    /// <summary>
    /// The file's FileVersion, or null when the file is missing or cannot be read.
    /// </summary>
    public static string CalcFileVersionInfo(string sFile)
    {
      try {
        if (File.Exists(sFile)) {
          return FileVersionInfo.GetVersionInfo(sFile).FileVersion;
        }
      }
      catch (Exception exc) {
        LogHelper.Log("FileHelper.CalcFileVersionInfo: " + sFile + " " + exc.ToString());
      }

      return null;
    }
  }
}
