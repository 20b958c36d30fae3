/*
 * Reads options from Settings.ini in the application folder by plain substring search, with no
 * handling of sections or comments. A missing or unreadable file gives empty values, false flags
 * and the current interval.
 */
using System;
using System.IO;

namespace WindowsService
{
    public class SettingsIniHelper
    {
        public static bool ReadLogIsActive()
        {
            return ReadKeyIsActive("debugLog=true");
        }

        public static bool ReadLogErrorsIsActive()
        {
            return ReadKeyIsActive("debugLogErrors=true");
        }

        public static int ReadUpdateIntervalSeconds()
        {
            // A line "UpdateIntervalSeconds=600" gives 600; a missing or unparsable value keeps
            // Consts.iUpdateIntervalSeconds as it was.
            string sValue = ReadKeyValue("UpdateIntervalSeconds=");

            if (int.TryParse(sValue, out int iUpdateIntervalSeconds))
            {
                return iUpdateIntervalSeconds;
            }
            else
            {
                return Consts.iUpdateIntervalSeconds;
            }
        }

        public static string ReadLogFolderInstallScript()
        {
            return ReadKeyValue("LogFolderInstallScript=");
        }

        #region private methods

        private static string ReadKeyValue(string sKey)
        {
            string sPath = FileHelper.GetApplicationPath();
            string sFileName = "Settings.ini";
            string sFullFileName = sPath + @"\" + sFileName;

            string[] sLines = null;
            try
            {
                sLines = File.ReadAllLines(sFullFileName);
            }
            catch (Exception ex) { ex.ToString(); }

            if (sLines == null)
            {
                return string.Empty;
            }

            if (sLines.Length == 0)
            {
                return string.Empty;
            }

            for (int i = 0; i < sLines.Length; i++)
            {
                string sLine = sLines[i];

                // The key may appear anywhere in the line, and the first matching line wins. The
                // value is everything after the key, including trailing spaces, which int.TryParse
                // still accepts.
                int iIndex = sLine.IndexOf(sKey);
                if (iIndex >= 0)
                {
                    string sValue = sLine.Substring(iIndex + sKey.Length);
                    return sValue;
                }
            }
            return string.Empty;
        }

        private static bool ReadKeyIsActive(string sKey)
        {
            string sText = null;
            try
            {
                string sPath = FileHelper.GetApplicationPath();
                string sFileName = "Settings.ini";
                string sFullFileName = sPath + @"\" + sFileName;

                sText = File.ReadAllText(sFullFileName);
            }
            catch (Exception ex) { ex.ToString(); }

            if (string.IsNullOrEmpty(sText))
            {
                return false;
            }

            // The flag is on if the exact text, such as debugLog=true, occurs anywhere in the
            // file. Because IndexOf is case-sensitive, "debugLog=True" leaves it off.
            return (sText.IndexOf(sKey) >= 0);
        }

        #endregion
    }
}
