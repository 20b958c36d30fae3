// Stand-in for the vendor's silent setup program, built by make-release.sh. It carries the plugin
// file (payload) and its registry key name as resources. Run with /VERYSILENT and optionally
// /LOG="file", it reads the install folder from HKLM\SOFTWARE\Belmedor\<key> value Path, writes
// the payload there, writes a line to the log file, and exits 0; a missing key or folder exits 1.
// Built with HANG (make-release.sh --hang), its first run writes its process id to the file "hung"
// in the install folder and then hangs for two minutes, as a setup waiting for an answer would.
using System;
using System.IO;
using System.Reflection;
using Microsoft.Win32;

static class Installer
{
    static int Main(string[] args)
    {
        Assembly assembly = Assembly.GetExecutingAssembly();
        string sKeyName;
        using (StreamReader reader = new StreamReader(assembly.GetManifestResourceStream("KeyName")))
        {
            sKeyName = reader.ReadToEnd().Trim();
        }
        string sPayloadName = Array.Find(assembly.GetManifestResourceNames(), s => s != "KeyName");

        string sLogFile = null;
        foreach (string sArg in args)
        {
            if (sArg.StartsWith("/LOG=", StringComparison.OrdinalIgnoreCase))
            {
                sLogFile = sArg.Substring(5).Trim('"');
            }
        }

        string sPath = null;
        using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Belmedor\" + sKeyName))
        {
            if (key != null)
            {
                sPath = key.GetValue("Path") as string;
            }
        }

        string sResult;
        int iExitCode;
        if (string.IsNullOrEmpty(sPath) || !Directory.Exists(sPath))
        {
            sResult = "install folder not found for " + sKeyName + ": " + sPath;
            iExitCode = 1;
        }
        else
        {
#if HANG
            string sHung = Path.Combine(sPath, "hung");
            if (!File.Exists(sHung))
            {
                File.WriteAllText(sHung, System.Diagnostics.Process.GetCurrentProcess().Id.ToString());
                System.Threading.Thread.Sleep(120000);
            }
#endif
            string sTarget = Path.Combine(sPath, sPayloadName);
            using (Stream payload = assembly.GetManifestResourceStream(sPayloadName))
            using (FileStream file = File.Create(sTarget))
            {
                payload.CopyTo(file);
            }
            sResult = "installed " + sTarget;
            iExitCode = 0;
        }

        Console.WriteLine(sResult);
        if (sLogFile != null)
        {
            File.AppendAllText(sLogFile, DateTime.Now.ToString("s") + " " + sResult + Environment.NewLine);
        }
        return iExitCode;
    }
}
