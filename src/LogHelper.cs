/*
 * Appends timestamped lines to text files in the application's program-data folder. Log writes to
 * the general log when Consts.bLog is set. LogError writes the text there with an "Error: " prefix
 * and, when Consts.bLogErrors is set, also writes it unprefixed to a separate error log. Each line
 * opens and closes the file, and write failures are swallowed so logging does not throw to
 * callers.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace WindowsService {
  public class LogHelper {
    public static void Log(string sText)
    {
      if (Consts.bLog) {
        string sFileName = CalcLogFileNameGeneral();
        Log(sText, sFileName);
      }
    }


    public static void LogError(string sText)
    {
      Log("Error: " + sText);

      if (Consts.bLogErrors) {
        string sFileName = CalcLogFileNameError();
        Log(sText, sFileName);
      }
    }


    private static void Log(string sText, string sFileName)
    {
      try {
        LogToFile(DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss.ffff") + " " + sText, sFileName);
      }
      catch (Exception exc) {
        exc.ToString();
      }
    }


    /// <summary>
    /// Numbers the entries from 1 and puts sSpace before each line.
    /// </summary>
    public static void LogPlugins(List<Plugin> listPlugins, string sSpace)
    {
      for (int i = 0; i < listPlugins.Count; i++) {
        Plugin plugin = listPlugins[i];
        string sNumber = (i + 1) + "";
        LogHelper.Log(sSpace + sNumber + ": " + plugin.ToStringShort());
      }
    }


    /// <summary>
    /// Creating the folder first means the first line of a new log also creates its directory.
    /// </summary>
    private static void LogToFile(string sText, string sFile)
    {
      try {
        FileHelper.CreateDirectory(Path.GetDirectoryName(sFile));

        if (!File.Exists(sFile)) {
          using (
            StreamWriter sw = File.CreateText(sFile)) {
            sw.WriteLine(sText);
          }
        }
        else {
          using (
            StreamWriter sw = File.AppendText(sFile)) {
            sw.WriteLine(sText);
          }
        }
      }
      catch (Exception exc) {
        exc.ToString();
      }
    }


    private static void LogNewLineToFile(string sFile)
    {
      LogToFile(Environment.NewLine, sFile);
    }


    static string CalcLogFileNameGeneral()
    {
      return (Path.Combine(FileHelper.CalcProgramDataFolderForApp(), "logUpdateService.txt"));
    }


    static string CalcLogFileNameError()
    {
      return (Path.Combine(FileHelper.CalcProgramDataFolderForApp(), "logUpdateServiceErrors.txt"));
    }
  }

}
