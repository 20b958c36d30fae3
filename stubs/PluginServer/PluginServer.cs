// Stand-in for the vendor's plugin web server. It serves the release zips of a folder laid out as
// <folder>/<revit|archicad>/<CAD version>/<plugin version>.zip, which stubs/Installer/make-release.sh
// writes.
//   ?pluginInfo&version=N (Revit) or ?pluginInfoArchicad&version=N: Key=Value lines for the
//   highest plugin version held for that CAD version, with the SHA-256 of its zip; 404 without one.
//   ?getBimPlugin=revit|archicad&version=N: the bytes of that zip; 404 without one.
// Usage: PluginServer.exe <releases folder> <prefix, such as http://127.0.0.1:8085/>
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace WindowsService.Stubs
{
    public static class PluginServer
    {
        static void Main(string[] args)
        {
            HttpListener listener = Start(args[0], args[1]);
            Console.WriteLine("plugin server on " + args[1] + " serving " + Path.GetFullPath(args[0]));
            while (listener.IsListening)
            {
                System.Threading.Thread.Sleep(1000);
            }
        }

        /// <summary>
        /// Starts answering on sPrefix in the background; Stop the listener to end it.
        /// </summary>
        public static HttpListener Start(string sReleasesFolder, string sPrefix)
        {
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(sPrefix);
            listener.Start();
            Task.Run(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try
                    {
                        context = listener.GetContext();
                    }
                    catch (Exception)
                    {
                        return;
                    }
                    try
                    {
                        Answer(sReleasesFolder, context);
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("plugin server: " + ex.Message);
                    }
                    context.Response.Close();
                }
            });
            return listener;
        }

        static void Answer(string sReleasesFolder, HttpListenerContext context)
        {
            string[] arrayParts = context.Request.Url.Query.TrimStart('?').Split('&');
            string sVersion = arrayParts.FirstOrDefault(s => s.StartsWith("version="))?.Substring(8);
            string sDownload = arrayParts.FirstOrDefault(s => s.StartsWith("getBimPlugin="))?.Substring(13);
            bool bInfo = arrayParts.Contains("pluginInfo") || arrayParts.Contains("pluginInfoArchicad");
            string sCad = sDownload ?? (arrayParts.Contains("pluginInfo") ? "revit" : "archicad");

            string sZip = null;
            string sFolder = Path.Combine(sReleasesFolder, sCad, sVersion ?? string.Empty);
            if ((bInfo || sDownload != null) && sVersion != null && Directory.Exists(sFolder))
            {
                sZip = Directory.GetFiles(sFolder, "*.zip")
                    .OrderByDescending(s => System.Version.TryParse(Path.GetFileNameWithoutExtension(s), out System.Version v) ? v : new System.Version())
                    .FirstOrDefault();
            }
            Console.WriteLine("plugin server: " + context.Request.Url.Query + " -> " + (sZip ?? "404"));
            if (sZip == null)
            {
                context.Response.StatusCode = 404;
                return;
            }

            byte[] arrayBody;
            if (bInfo)
            {
                string sChecksum;
                using (SHA256 sha256 = SHA256.Create())
                {
                    sChecksum = BitConverter.ToString(sha256.ComputeHash(File.ReadAllBytes(sZip))).Replace("-", "").ToLowerInvariant();
                }
                arrayBody = Encoding.UTF8.GetBytes(
                    "AppserverRunning=true\r\nDatabaseConnected=false\r\nCompany=\r\n" +
                    "PluginVersion=" + Path.GetFileNameWithoutExtension(sZip) + "\r\nChecksum=" + sChecksum + "\r\n");
                context.Response.ContentType = "text/plain; charset=utf-8";
            }
            else
            {
                arrayBody = File.ReadAllBytes(sZip);
                context.Response.ContentType = "application/zip";
            }
            context.Response.OutputStream.Write(arrayBody, 0, arrayBody.Length);
        }
    }
}
