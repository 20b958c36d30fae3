/*
 * Builds per-product registry key names and reads string values from the 64-bit view of
 * HKEY_LOCAL_MACHINE. The values sit under SOFTWARE, a fixed vendor subkey and the given
 * application key. Each level is opened in turn and disposed by its using block, and a failure is
 * reported through the return value instead of an exception.
 */
using Microsoft.Win32;
using System;

namespace WindowsService
{
    public class RegistryKeyHelper
    {
        private const string sKeySoftware = "SOFTWARE";

        public static string CalcRegistryKeyName(bool bRevit, int iVersion)
        {
            // With iVersion 2024, bRevit true gives the plugin key name ending in " 2024", while
            // false gives the add-on name with 2024 placed before " Add-On".
            return bRevit ? "WinDoPlan Revit Plugin " + iVersion : "WinDoPlan ArchiCAD " + iVersion + " Add-On";
        }

        public static bool ReadLocalMachineString(out string sString, string sAppName, string sKey)
        {
            return ReadStringFromRegistryKey(out sString, sAppName, sKey, RegistryHive.LocalMachine);
        }

        #region private methods

        private static bool ReadStringFromRegistryKey(out string sString, string sAppName, string sKey, RegistryHive registryHive)
        {
            sString = null;

            string sLog;
            try
            {
                // Registry64 forces the 64-bit view, so a 32-bit build of the service still reads
                // keys that a 64-bit installer wrote.
                using (RegistryKey baseKey = RegistryKey.OpenBaseKey(registryHive, RegistryView.Registry64))
                {
                    if (baseKey == null)
                    {
                        return false;
                    }
                    using (RegistryKey itemKey = baseKey.OpenSubKey(sKeySoftware))
                    {
                        if (itemKey == null)
                        {
                            return false;
                        }
                        using (RegistryKey belmedorKey = itemKey.OpenSubKey("Belmedor"))
                        {
                            if (belmedorKey == null)
                            {
                                return false;
                            }
                            using (RegistryKey appKey = belmedorKey.OpenSubKey(sAppName))
                            {
                                if (appKey == null)
                                {
                                    return false;
                                }

                                object oValue = appKey.GetValue(sKey);
                                if (oValue == null)
                                {
                                    return false;
                                }

                                // A value of another kind, such as a DWORD, becomes null through
                                // "as", so the read fails.
                                sString = oValue as string;

                                if (string.IsNullOrEmpty(sString))
                                {
                                    return false;
                                }

                                return true;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors such as denied access are written to both logs and end in false, with
                // sString left null.
                sLog = ex.ToString();
                string sText = "RegistryKeyHelper.ReadStringFromRegistryKey: " + sLog;
                LogHelper.Log(sText);
                LogHelper.LogError(sText);
            }

            return false;
        }

        #endregion
    }
}
