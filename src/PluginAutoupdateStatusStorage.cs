/*
 * Saves and loads a PluginAutoupdateStatus as a small UTF-8 text file of Key=Value lines.
 * WriteStatus writes FailedAttempts, LastTry in round-trip format, and LastError and Status by
 * enum name. Read parses them back through ParseKeyValueLines and falls back to a fresh status's
 * defaults for any key that is missing or doesn't parse. Neither method throws: write errors are
 * logged, and read errors yield the default status.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace WindowsService
{
    public class PluginAutoupdateStatusStorage
    {
        public static void WriteStatus(string sFileName, PluginAutoupdateStatus status)
        {
            LogHelper.Log("PluginAutoupdateStatusStorage: WriteStatus: " + sFileName + " " + status.ToString());

            string sException = string.Empty;

            try
            {
                string sText =
                    string.Format("FailedAttempts={0}{1}", status.GetFailedAttempts(), Environment.NewLine) +
                    string.Format("LastTry={0:O}{1}", status.GetLastTry(), Environment.NewLine) +
                    string.Format("LastError={0}{1}", status.GetLastError(), Environment.NewLine) +
                    string.Format("Status={0}{1}", status.GetStatus(), Environment.NewLine);

                // The text goes to a temporary file beside the target first and then replaces it
                // or is moved into place, so a failed write leaves any old file whole.
                // File.Replace needs an existing target, hence the Move when there is none.
                string sTempFile = sFileName + ".tmp";

                File.WriteAllText(sTempFile, sText, Encoding.UTF8);

                if (File.Exists(sFileName))
                {
                    File.Replace(sTempFile, sFileName, null);
                }
                else
                {
                    File.Move(sTempFile, sFileName);
                }
            }
            catch (Exception ex)
            {
                sException = ex.ToString();
                LogHelper.LogError("PluginAutoupdateStatusStorage.WriteStatus: " + sFileName + " " + sException);
            }
        }

        public static PluginAutoupdateStatus Read(string sFileName)
        {
            PluginAutoupdateStatus pluginAutoupdateStatus = new PluginAutoupdateStatus();

            string sException = string.Empty;

            try
            {
                // No file means no earlier attempt, so the default status is returned, which
                // IsValid reports as invalid.
                if (!File.Exists(sFileName))
                {
                    return pluginAutoupdateStatus;
                }

                Dictionary<string, string> values = ParseKeyValueLines(File.ReadAllLines(sFileName, Encoding.UTF8));

                string sFromDict;

                int iFailedAttempts = 0;
                if (values.TryGetValue("FailedAttempts", out sFromDict))
                {
                    iFailedAttempts = ParseInt(sFromDict);
                }

                DateTime lastTry = DateTime.MinValue;
                if (values.TryGetValue("LastTry", out sFromDict))
                {
                    lastTry = ParseDate(sFromDict);
                }

                EInstallResult lastError = EInstallResult.ErrorUnknown;
                if (values.TryGetValue("LastError", out sFromDict))
                {
                    EInstallResult parsedResult;
                    // Text that names no member and isn't a number falls back to ErrorUnknown
                    // instead of failing the whole read.
                    if (Enum.TryParse(sFromDict, out parsedResult))
                    {
                        lastError = parsedResult;
                    }
                    else
                    {
                        lastError = EInstallResult.ErrorUnknown;
                    }
                }

                EStatus status = EStatus.Unknown;
                if (values.TryGetValue("Status", out sFromDict))
                {
                    EStatus eStatus;
                    if (Enum.TryParse(sFromDict, out eStatus))
                    {
                        status = eStatus;
                    }
                    else
                    {
                        status = EStatus.Unknown;
                    }
                }

                pluginAutoupdateStatus = new PluginAutoupdateStatus(iFailedAttempts, lastTry, lastError, status);
            }
            catch (Exception ex) { sException = ex.ToString(); }

            return pluginAutoupdateStatus;
        }

        /// <summary>
        /// Key=Value lines, as in the status file and in the plugin server's answer.
        /// </summary>
        public static Dictionary<string, string> ParseKeyValueLines(IEnumerable<string> lines)
        {
            Dictionary<string, string> values = new Dictionary<string, string>();

            foreach (string sLine in lines)
            {
                int iIndex = sLine.IndexOf('=');
                // Lines with no '=', a leading '=' or nothing after '=' are skipped, so "A=" and
                // "=B" are dropped, while "A=B=C" gives key A and value "B=C". A repeated key
                // keeps its last value.
                if (iIndex <= 0 || iIndex == sLine.Length - 1)
                {
                    continue;
                }

                string sKey = sLine.Substring(0, iIndex);
                string sValue = sLine.Substring(iIndex + 1);

                values[sKey] = sValue;
            }

            return values;
        }

        /// <summary>
        /// Non-numeric or out-of-range counts read as zero.
        /// </summary>
        private static int ParseInt(string sText, int iFallback = 0)
        {
            int i;
            return int.TryParse(sText, out i) ? i : iFallback;
        }

        /// <summary>
        /// Only the round-trip format written by WriteStatus is accepted; anything else becomes
        /// DateTime.MinValue, which CalcCanBeUpdatedNow treats as never tried.
        /// </summary>
        private static DateTime ParseDate(string sText)
        {
            DateTime d;
            return DateTime.TryParseExact(sText, "O", CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out d)
                ? d
                : DateTime.MinValue;
        }
    }
}
