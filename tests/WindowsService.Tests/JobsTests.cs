/*
 * Drives whole update runs end to end against the stub server and installer. Each test registers
 * plugins in HKLM with a payload at a known version and builds release zips with the stub scripts.
 * It then runs InstallHelper.CheckForUpdates followed by InstallQueue.ProcessQueue, or the service
 * itself, and reads the installed version back from the plugin file. Each test instance starts its
 * own stub server on a fresh temp releases folder. A second free port with nothing listening
 * stands in for an unreachable server. Registry keys, status files and the download folder are
 * machine-wide, and the assembly-wide DisableTestParallelization in RulesTests keeps these tests
 * from running at the same time.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Microsoft.Win32;
using WindowsService.Stubs;
using Xunit;

namespace WindowsService.Tests
{
    /// <summary>
    /// The update jobs through the service's own code, against the stand-in server, installer and
    /// WinVerifyTrust. Each test registers its plugins and cleans up its keys, folders and status
    /// files.
    /// </summary>
    public class JobsTests : IDisposable
    {
        /// <summary>
        /// Found by walking up from the test binaries' folder; see FindStubsFolder.
        /// </summary>
        private readonly string m_sStubs = FindStubsFolder();
        /// <summary>
        /// A new GUID per instance, and xUnit builds one instance per test, so every test gets its
        /// own plugin folders and releases.
        /// </summary>
        private readonly string m_sTempFolder = Path.Combine(Path.GetTempPath(), "ws-jobs-" + Guid.NewGuid().ToString("N"));
        private readonly string m_sReleases;
        /// <summary>
        /// Both ports are picked at construction, but only m_sServerUrl gets a listener, so
        /// requests to m_sDeadUrl fail to connect; that is how the tests model a server that is
        /// down.
        /// </summary>
        private readonly string m_sServerUrl = "http://127.0.0.1:" + GetFreePort() + "/";
        private readonly string m_sDeadUrl = "http://127.0.0.1:" + GetFreePort() + "/";
        private readonly HttpListener m_server;
        private readonly List<string> m_listKeys = new List<string>();
        private readonly List<string> m_listStatusFiles = new List<string>();

        public JobsTests()
        {
            m_sReleases = Path.Combine(m_sTempFolder, "releases");
            Directory.CreateDirectory(m_sReleases);
            // Empties the shared download folder so that the check on downloaded files in the
            // first test sees only this test's files.
            FileHelper.ClearTempFolder();
            // Releases added later by MakeRelease are still served, because the stub looks in the
            // folder on every request.
            m_server = PluginServer.Start(m_sReleases, m_sServerUrl);
        }

        public void Dispose()
        {
            // Stopping the listener makes the stub's GetContext throw, which ends its background
            // loop.
            m_server.Stop();
            foreach (string sKey in m_listKeys)
            {
                // The false argument means a key that was never created does not throw.
                Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Belmedor\" + sKey, false);
            }
            // File.Delete does not throw for a file that is not there, so status files a test
            // never caused are fine.
            m_listStatusFiles.ForEach(s => File.Delete(s));
            Directory.Delete(m_sTempFolder, true);
        }

        [Fact]
        public void ScheduledCheckInstallsNewerVersionsAndLeavesCurrentOnes()
        {
            // Revit 2024 at 1.2 gets releases 1.1 and 1.3, so the stub serves the highest, 1.3.
            // Archicad 27 goes from 1.0 to 1.1. Revit 2025, already at 1.3, has only 1.3 on the
            // server, so it must stay untouched.
            string sRevit = InstallPlugin(true, 2024, "1.2", m_sServerUrl);
            string sArchicad = InstallPlugin(false, 27, "1.0", m_sServerUrl);
            string sCurrent = InstallPlugin(true, 2025, "1.3", m_sServerUrl);
            MakeRelease(true, true, 2024, "1.1");
            MakeRelease(true, true, 2024, "1.3");
            MakeRelease(true, false, 27, "1.1");
            MakeRelease(true, true, 2025, "1.3");

            InstallHelper.CheckForUpdates();
            // ProcessQueue runs after the check on the test thread, so whatever the check queued
            // has been handled before the asserts.
            InstallQueue.ProcessQueue(CancellationToken.None);

            Assert.Equal("1.3", InstalledVersion(true, 2024, sRevit));
            Assert.Equal("1.1", InstalledVersion(false, 27, sArchicad));
            Assert.Equal("1.3", InstalledVersion(true, 2025, sCurrent));
            string[] arrayDownloaded = Directory.GetFiles(FileHelper.CalcDownloadTempFolder());
            // Nothing ending in .exe may be left in the download folder, and no file whose name
            // holds _2025_, the Revit plugin that was already current.
            Assert.DoesNotContain(arrayDownloaded, s => s.EndsWith(".exe") || s.Contains("_2025_"));
        }

        [Fact]
        public void BaseUrlInThePluginXmlWinsOverTheRegistry()
        {
            // The registry points at the dead port. Only the baseUrl in RevitPlugin.xml (Revit) or
            // Settings.xml (Archicad) in the plugin folder leads to the live server, so an update
            // proves the XML was used.
            string sRevit = InstallPlugin(true, 2026, "1.2", m_sDeadUrl);
            File.WriteAllText(Path.Combine(sRevit, "RevitPlugin.xml"), "<Settings baseUrl=\"" + m_sServerUrl + "\" />");
            string sArchicad = InstallPlugin(false, 29, "1.0", m_sDeadUrl);
            File.WriteAllText(Path.Combine(sArchicad, "Settings.xml"), "<Settings baseUrl=\"" + m_sServerUrl + "\" />");
            MakeRelease(true, true, 2026, "1.3");
            MakeRelease(true, false, 29, "1.1");

            InstallHelper.CheckForUpdates();
            InstallQueue.ProcessQueue(CancellationToken.None);

            Assert.Equal("1.3", InstalledVersion(true, 2026, sRevit));
            Assert.Equal("1.1", InstalledVersion(false, 29, sArchicad));
        }

        [Fact]
        public void ServiceStartsInstallsOnRequestAndStops()
        {
            string sLogFile = Path.Combine(FileHelper.CalcProgramDataFolderForApp(), "logUpdateService.txt");
            // Remembers the log's current length so that only the lines written during this test
            // are read at the end.
            long iLogLength = File.Exists(sLogFile) ? new FileInfo(sLogFile).Length : 0;
            string sRevit = InstallPlugin(true, 2027, "1.2", m_sServerUrl);
            MakeRelease(true, true, 2027, "1.3");

            Service service = new Service();
            service.StartupForDebugging(null);
            // A name that is not a registry key name; the log asserts below expect it to fail
            // plugin creation while the service goes on.
            Service.AddUpdateRequest("WinDoPlan Revit 2027");
            Service.AddUpdateRequest(RegistryKeyHelper.CalcRegistryKeyName(true, 2027));
            // Polls for up to 60 s because the service installs on its own thread; WaitForVersion
            // does not fail on timeout, so the assert after the stop reports it.
            WaitForVersion(true, 2027, sRevit, "1.3");
            service.ShutdownForDebugging();
            Assert.Equal("1.3", InstalledVersion(true, 2027, sRevit));

            // Started again after the stop, it takes requests again.
            MakeRelease(true, true, 2027, "1.4");
            // The same Service instance is started a second time, which checks that shutdown
            // leaves it able to start and take requests again.
            service.StartupForDebugging(null);
            Service.AddUpdateRequest(RegistryKeyHelper.CalcRegistryKeyName(true, 2027));
            WaitForVersion(true, 2027, sRevit, "1.4");
            service.ShutdownForDebugging();

            Assert.Equal("1.4", InstalledVersion(true, 2027, sRevit));
            string sLog;
            using (FileStream stream = File.OpenRead(sLogFile))
            using (StreamReader reader = new StreamReader(stream))
            {
                // Seeking before the first read works because the StreamReader has not buffered
                // anything yet.
                stream.Seek(iLogLength, SeekOrigin.Begin);
                sLog = reader.ReadToEnd();
            }
            Assert.Contains("service started", sLog);
            // Environment.NewLine ends the match, so the logged name must end exactly there.
            Assert.Contains("CreatePluginViaNameFromPipe: WinDoPlan Revit 2027" + Environment.NewLine, sLog);
            Assert.Contains("failed to create plugin object", sLog);
            // The added plugin is logged as WinDoPlan Revit Plugin 2027, not as the rejected
            // WinDoPlan Revit 2027, so it came from the registry key name request.
            Assert.Contains("added plugin for install from pipe thread: WinDoPlan Revit Plugin 2027", sLog);
            Assert.Contains("Service stopped." + Environment.NewLine, sLog);
        }

        [Fact]
        public void UnsignedInstallerIsNotRunAndTheFailureWaits()
        {
            string sRevit = InstallPlugin(true, 2028, "1.2", m_sServerUrl);
            // A false bSigned makes make-release.sh build with --unsigned; the test expects the
            // signature check to stop that installer from running.
            MakeRelease(false, true, 2028, "1.3");

            InstallHelper.CheckForUpdates();
            InstallQueue.ProcessQueue(CancellationToken.None);

            Assert.Equal("1.2", InstalledVersion(true, 2028, sRevit));
            // The status file for Revit 2028 holds one failed attempt.
            PluginAutoupdateStatus status = PluginAutoupdateStatusStorage.Read(FileHelper.CalcFileNameStatusFile(true, "2028"));
            Assert.Equal(1, status.GetFailedAttempts());
            Assert.Equal(EInstallResult.ErrorInstallFailed, status.GetLastError());
            // A Plugin object created afresh still refuses to update, so the wait after a failure
            // outlives the objects of this run.
            Assert.False(new Plugin(true, 2028, m_sServerUrl, sRevit).CanBeUpdatedNow());
        }

        [Fact]
        public void InstallerThatHangsIsStoppedBeforeTheNextTry()
        {
            string sRevit = InstallPlugin(true, 2030, "1.2", m_sServerUrl);
            // With bHang the stub installer's first run writes its process id to the file hung in
            // the plugin folder and sleeps two minutes, longer than the 60 s install timeout this
            // test expects.
            MakeRelease(true, true, 2030, "1.3", true);

            InstallHelper.CheckForUpdates();
            InstallQueue.ProcessQueue(CancellationToken.None);

            // The first try hung and timed out after 60 s; the second installed.
            Assert.Equal("1.3", InstalledVersion(true, 2030, sRevit));
            // GetProcessById throws ArgumentException for an id with no running process, so this
            // shows the hung installer was ended, not just left behind.
            int iHungProcessId = int.Parse(File.ReadAllText(Path.Combine(sRevit, "hung")));
            Assert.Throws<ArgumentException>(() => Process.GetProcessById(iHungProcessId));
        }

        [Fact]
        public void ServerDownOrWithoutReleaseLeavesThePluginAsItIs()
        {
            // Revit 2029 has a release, but its registry URL is the dead port. Archicad 28 reaches
            // the server, which answers 404 because it holds no release for it.
            string sServerDown = InstallPlugin(true, 2029, "1.2", m_sDeadUrl);
            string sNoRelease = InstallPlugin(false, 28, "1.0", m_sServerUrl);
            MakeRelease(true, true, 2029, "1.3");

            InstallHelper.CheckForUpdates();
            InstallQueue.ProcessQueue(CancellationToken.None);

            Assert.Equal("1.2", InstalledVersion(true, 2029, sServerDown));
            Assert.Equal("1.0", InstalledVersion(false, 28, sNoRelease));
            // Neither case writes a status file, so a server that cannot answer does not count as
            // a failed attempt.
            Assert.False(File.Exists(FileHelper.CalcFileNameStatusFile(true, "2029")));
            Assert.False(File.Exists(FileHelper.CalcFileNameStatusFile(false, "28")));
        }

        #region helpers

        /// <summary>
        /// Registers the plugin with AutoUpdate=1 and installs its payload at sVersion in a new
        /// folder, which it returns.
        /// </summary>
        private string InstallPlugin(bool bRevit, int iVersion, string sVersion, string sUrl)
        {
            string sKey = RegistryKeyHelper.CalcRegistryKeyName(bRevit, iVersion);
            string sFolder = Path.Combine(m_sTempFolder, sKey);
            Directory.CreateDirectory(sFolder);
            string sStatusFile = FileHelper.CalcFileNameStatusFile(bRevit, iVersion.ToString());
            // Removes a status file left by an earlier run so the failure count starts at zero;
            // Dispose deletes it again.
            File.Delete(sStatusFile);
            m_listStatusFiles.Add(sStatusFile);

            // make-payload.sh writes the plugin file with sVersion as its version, which
            // InstalledVersion later reads back.
            RunBash(Path.Combine(m_sStubs, "Installer", "make-payload.sh"), PluginFile(bRevit, iVersion, sFolder), sVersion);
            // Listed before the key is created; Dispose deletes with throwOnMissingSubKey false,
            // so a key that never got created does no harm.
            m_listKeys.Add(sKey);
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Belmedor\" + sKey))
            {
                // Path is also where the stub installer writes the payload, so installs land in
                // this test folder.
                key.SetValue("Url", sUrl);
                key.SetValue("Path", sFolder);
                key.SetValue("AutoUpdate", "1");
            }
            return sFolder;
        }

        private void MakeRelease(bool bSigned, bool bRevit, int iVersion, string sVersion, bool bHang = false)
        {
            // RunBash drops null arguments, so a signed, non-hanging release passes neither flag.
            // The plugin file name and the registry key name go into the installer, which writes
            // that file under the key's Path.
            RunBash(Path.Combine(m_sStubs, "Installer", "make-release.sh"), bSigned ? null : "--unsigned", bHang ? "--hang" : null, m_sReleases,
                bRevit ? "revit" : "archicad", iVersion.ToString(), sVersion, Path.GetFileName(PluginFile(bRevit, iVersion, m_sTempFolder)),
                RegistryKeyHelper.CalcRegistryKeyName(bRevit, iVersion));
        }

        private static string PluginFile(bool bRevit, int iVersion, string sFolder)
        {
            // A Plugin without a URL is built only to get the plugin file's path in sFolder;
            // MakeRelease uses just its file name.
            return new Plugin(bRevit, iVersion, null, sFolder).GetFilePluginDll();
        }

        private static string InstalledVersion(bool bRevit, int iVersion, string sFolder)
        {
            // Null when no version can be read; the null-conditional keeps ToString from throwing.
            return InstallHelper.CalcVersionFromDLL(PluginFile(bRevit, iVersion, sFolder))?.ToString();
        }

        private static void WaitForVersion(bool bRevit, int iVersion, string sFolder, string sVersion)
        {
            // Gives up silently after 60 s; the caller's next assert then reports the wrong
            // version.
            DateTime timeout = DateTime.Now.AddSeconds(60);
            while (InstalledVersion(bRevit, iVersion, sFolder) != sVersion && DateTime.Now < timeout)
            {
                Thread.Sleep(200);
            }
        }

        private static void RunBash(params string[] arrayArgs)
        {
            ProcessStartInfo startInfo = new ProcessStartInfo("bash")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            // Null arguments are dropped and each remaining one is put in double quotes, so paths
            // with spaces stay one argument.
            startInfo.Arguments = string.Join(" ", Array.ConvertAll(Array.FindAll(arrayArgs, s => s != null), s => "\"" + s + "\""));
            using (Process process = Process.Start(startInfo))
            {
                string sOutput = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
                process.WaitForExit();
                // A non-zero exit fails the test, and the message carries the command line and the
                // script's output.
                Assert.True(process.ExitCode == 0, startInfo.Arguments + ": " + sOutput);
            }
        }

        private static int GetFreePort()
        {
            // Port 0 lets the OS choose a free loopback port; it is read and released straight
            // away so the caller can use it.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int iPort = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return iPort;
        }

        private static string FindStubsFolder()
        {
            string sFolder = AppDomain.CurrentDomain.BaseDirectory;
            // Climbs parent folders until one holds stubs. TrimEnd('/') removes a trailing slash,
            // so that GetDirectoryName moves up a level instead of only dropping the slash.
            while (!Directory.Exists(Path.Combine(sFolder, "stubs")))
            {
                sFolder = Path.GetDirectoryName(sFolder.TrimEnd('/'));
            }
            return Path.Combine(sFolder, "stubs");
        }

        #endregion
    }
}
