/*
 * Pulls the baseUrl attribute value out of a settings file in the given folder by plain text
 * search instead of XML parsing. It returns null when the folder is empty, the file can't be read
 * or the attribute isn't found.
 */
using System;
using System.IO;

namespace WindowsService
{
    public class PluginSettingsXmlHelper
    {
        public static string ReadBaseUrl(string sPath, bool bRevit)
        {
            if (string.IsNullOrEmpty(sPath))
            {
                return null;
            }

            // The bRevit flag picks which of the two file names is read.
            string sFileName = bRevit ? "RevitPlugin.xml" : "Settings.xml";
            string sFullFileName = sPath + @"\" + sFileName;

            string sText = null;
            try
            {
                sText = File.ReadAllText(sFullFileName);
            }
            catch (Exception ex) { ex.ToString(); }

            if (string.IsNullOrEmpty(sText))
            {
                return null;
            }

            string sPrefix = @"baseUrl=""";
            string sSuffix = @"""";

            int iIndexFirst = sText.IndexOf(sPrefix);
            if (iIndexFirst < 0)
            {
                return null;
            }

            int iIndexLast = sText.IndexOf(sSuffix, iIndexFirst + sPrefix.Length);
            if (iIndexLast < 0)
            {
                return null;
            }

            // For text containing baseUrl="x" the result is x; only the first occurrence counts.
            return sText.Substring(iIndexFirst + sPrefix.Length, iIndexLast - iIndexFirst - sPrefix.Length);
        }
    }
}
