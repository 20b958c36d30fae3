using System;
using System.Collections.Generic;
using System.Net.Http;

namespace WindowsService {
  /// <summary>
  /// Asks the plugin server which version it has for one CAD version. The answer is text of
  /// Key=Value lines: AppserverRunning, DatabaseConnected, Company, PluginVersion and Checksum.
  /// </summary>
  public class ConnectionHelper {
    private static readonly HttpClient m_httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };


    /// <summary>
    /// Returns null, and logs why, for a null URL, a failed request, an error status or an answer
    /// without PluginVersion.
    /// </summary>
    public static ServerResponse CalcServerResponse(bool bRevit, string sServerBaseUrl, string sCADVersion)
    {
      string sUrl = UrlHelper.CreateUrlCheck(bRevit, sServerBaseUrl, sCADVersion);
      if (sUrl == null) {
        LogHelper.Log("ConnectionHelper.CalcServerResponse: no server url");
        return null;
      }

      string sText;
      try {
        using (HttpResponseMessage response = m_httpClient.GetAsync(sUrl).GetAwaiter().GetResult()) {
          if (!response.IsSuccessStatusCode) {
            LogHelper.Log("ConnectionHelper.CalcServerResponse: " + sUrl + " status: " + (int)response.StatusCode);
            return null;
          }
          sText = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
        }
      }
      catch (Exception exc) {
        LogHelper.Log("ConnectionHelper.CalcServerResponse: " + sUrl + " " + exc.Message);
        return null;
      }

      Dictionary<string, string> values = PluginAutoupdateStatusStorage.ParseKeyValueLines(sText.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None));
      if (!values.TryGetValue("PluginVersion", out string sPluginVersion)) {
        LogHelper.Log("ConnectionHelper.CalcServerResponse: no PluginVersion from " + sUrl);
        return null;
      }

      values.TryGetValue("AppserverRunning", out string sAppserverRunning);
      values.TryGetValue("DatabaseConnected", out string sDatabaseConnected);
      values.TryGetValue("Company", out string sCompany);
      values.TryGetValue("Checksum", out string sChecksum);

      LogHelper.Log("server response from " + sUrl + ": PluginVersion=" + sPluginVersion + " Checksum=" + sChecksum);
      return new ServerResponse(sAppserverRunning == "true", sDatabaseConnected == "true", sCompany ?? string.Empty, sPluginVersion,
        sChecksum ?? string.Empty);
    }
  }
}
