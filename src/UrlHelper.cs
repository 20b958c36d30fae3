/*
 * Builds the plugin-info query URL from a base URL, choosing the function by the bRevit flag and
 * appending the CAD version when one is given.
 */
namespace WindowsService
{
    public class UrlHelper
    {
        public static string CreateUrlCheck(bool bRevit, string sBaseUrl, string sCADVersion)
        {
            if (sBaseUrl == null)
            {
                return null;
            }

            string sFunction = bRevit ? "pluginInfo" : "pluginInfoArchicad";

            if (!string.IsNullOrEmpty(sCADVersion))
            {
                sFunction = sFunction + "&version=" + sCADVersion;
            }

            string sLink = CalcLinkString(sBaseUrl);

            return sBaseUrl + sLink + sFunction;
        }

        static string CalcLinkString(string sBaseUrl)
        {
            // A base URL without "?" gets "?pluginInfo" appended, while one that already has "?"
            // gets "&pluginInfo".
            if (sBaseUrl.Contains("?"))
            {
                return "&"; // the link contains somewhere the link marker "?" -> do not add another one
            }
            return "?";
        }
    }
}
