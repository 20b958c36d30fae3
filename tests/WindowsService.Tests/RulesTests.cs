/*
 * Unit tests of the rules the update run depends on: version comparison, the back-off after failed
 * installs, the status file round trip and its tolerance of bad input, and Settings.ini reading.
 * They also cover the base URL lookup in the plugin XML, the building of the check URL and the
 * plugin list's refusal of duplicates. Each instance gets its own temp folder, deleted in Dispose,
 * but the Settings.ini test edits the real file beside the service assembly and restores it. The
 * assembly attribute below turns off parallel runs for the whole test assembly, JobsTests
 * included.
 */
using System;
using System.IO;
using WindowsService;
using Xunit;
using Version = WindowsService.Version;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WindowsService.Tests
{
    /// <summary>
    /// The rules that the update jobs rest on.
    /// </summary>
    public class RulesTests : IDisposable
    {
        private readonly string m_sTempFolder = Path.Combine(Path.GetTempPath(), "ws-rules-" + Guid.NewGuid().ToString("N"));

        public RulesTests()
        {
            Directory.CreateDirectory(m_sTempFolder);
        }

        public void Dispose()
        {
            Directory.Delete(m_sTempFolder, true);
        }

        [Fact]
        public void VersionComparesMajorAndMinorOnly()
        {
            Version version4Parts = new Version("10.6.0.0");
            Version version2Parts = new Version("10.6");
            Assert.True(version4Parts == version2Parts);
            Assert.False(version4Parts < version2Parts || version4Parts > version2Parts);
            Assert.True(new Version("1.10") > new Version("1.9.9.9"));
            Assert.True(new Version("2.0") > new Version("1.99"));

            // A null version is below any version and equal only to null, and Compare(null, null)
            // gives 0.
            Version versionNull = null;
            Assert.True(versionNull < version2Parts);
            Assert.True(version2Parts > versionNull);
            Assert.False(version2Parts == versionNull);
            Assert.True(versionNull == null);
            Assert.Equal(0, Version.Compare(null, null));
        }

        [Fact]
        public void FailedUpdatesWaitLongerAndStopAfterTheEighth()
        {
            // A status with no failures may update at once.
            Assert.True(new PluginAutoupdateStatus().CalcCanBeUpdatedNow());

            // Pairs of failures and the wait in hours: 1 failure waits 1 h, 3 wait 4 h, 7 wait 72
            // h. Each is checked one minute on either side, so, for example, 3 failures with the
            // last try 3 h 59 min ago must still wait.
            int[,] arrayFailuresHours = { { 1, 1 }, { 3, 4 }, { 7, 72 } };
            for (int i = 0; i < arrayFailuresHours.GetLength(0); i++)
            {
                int iFailures = arrayFailuresHours[i, 0];
                int iHours = arrayFailuresHours[i, 1];
                DateTime justBefore = DateTime.Now.AddHours(-iHours).AddMinutes(1);
                DateTime justAfter = DateTime.Now.AddHours(-iHours).AddMinutes(-1);
                Assert.False(new PluginAutoupdateStatus(iFailures, justBefore, EInstallResult.ErrorInstallFailed, EStatus.UpdatePending).CalcCanBeUpdatedNow());
                Assert.True(new PluginAutoupdateStatus(iFailures, justAfter, EInstallResult.ErrorInstallFailed, EStatus.UpdatePending).CalcCanBeUpdatedNow());
            }

            PluginAutoupdateStatus status = new PluginAutoupdateStatus();
            for (int i = 0; i < 7; i++)
            {
                // Seven failures keep UpdatePending; the eighth sets AutoUpdateFailed, whatever
                // its result.
                status.SetInstallFailed(EInstallResult.ErrorInstallFailed);
            }
            Assert.Equal(EStatus.UpdatePending, status.GetStatus());
            status.SetInstallFailed(EInstallResult.ErrorDownloadFailed);
            Assert.Equal(EStatus.AutoUpdateFailed, status.GetStatus());
            Assert.Equal(8, status.GetFailedAttempts());

            // With AutoUpdateFailed after 8 failures, even a last try a year ago does not allow an
            // update, so automatic updating stays stopped.
            PluginAutoupdateStatus statusLongAgo = new PluginAutoupdateStatus(8, DateTime.Now.AddYears(-1), EInstallResult.ErrorInstallFailed, EStatus.AutoUpdateFailed);
            Assert.False(statusLongAgo.CalcCanBeUpdatedNow());
        }

        [Fact]
        public void StatusFileIsWrittenAndReadBack()
        {
            string sFile = Path.Combine(m_sTempFolder, "StatusRevit2024.txt");
            PluginAutoupdateStatus status = new PluginAutoupdateStatus();
            status.SetInstallFailed(EInstallResult.ErrorDownloadFailed);
            // Written twice, so the second write must replace the first; the read back shows 2
            // failures and the later error.
            PluginAutoupdateStatusStorage.WriteStatus(sFile, status);
            status.SetInstallFailed(EInstallResult.ErrorInstallFailed);
            PluginAutoupdateStatusStorage.WriteStatus(sFile, status);

            PluginAutoupdateStatus statusRead = PluginAutoupdateStatusStorage.Read(sFile);
            Assert.True(statusRead.IsValid());
            Assert.Equal(2, statusRead.GetFailedAttempts());
            // Assert.Equal on DateTime compares ticks, so the file must keep the last try at full
            // precision.
            Assert.Equal(status.GetLastTry(), statusRead.GetLastTry());
            Assert.Equal(EInstallResult.ErrorInstallFailed, statusRead.GetLastError());
            Assert.Equal(EStatus.UpdatePending, statusRead.GetStatus());
            // One failure a moment ago still waits, as in the one-hour case above.
            Assert.False(statusRead.CalcCanBeUpdatedNow());
            // A file named sFile plus .tmp must not be left beside the status file after writing.
            Assert.False(File.Exists(sFile + ".tmp"));
        }

        [Fact]
        public void PartialOrDamagedStatusFileIsInvalid()
        {
            // A missing file gives a status object marked invalid, not null.
            Assert.False(PluginAutoupdateStatusStorage.Read(Path.Combine(m_sTempFolder, "missing.txt")).IsValid());

            string sPartial = Path.Combine(m_sTempFolder, "partial.txt");
            // Without LastTry and LastError the file is invalid, yet the count it holds is kept.
            // With no last try, an update may go ahead.
            File.WriteAllText(sPartial, "FailedAttempts=3\nStatus=UpdatePending\n");
            PluginAutoupdateStatus statusPartial = PluginAutoupdateStatusStorage.Read(sPartial);
            Assert.False(statusPartial.IsValid());
            Assert.Equal(3, statusPartial.GetFailedAttempts());
            Assert.True(statusPartial.CalcCanBeUpdatedNow());

            string sDamaged = Path.Combine(m_sTempFolder, "damaged.txt");
            // Each bad value falls back: the count to 0, the date to DateTime.MinValue, and
            // unknown enum names to ErrorUnknown and Unknown. The lines garbage and = do not make
            // the read throw.
            File.WriteAllText(sDamaged, "FailedAttempts=x\nLastTry=yesterday\nLastError=Renamed\nStatus=Nonsense\ngarbage\n=\n");
            PluginAutoupdateStatus statusDamaged = PluginAutoupdateStatusStorage.Read(sDamaged);
            Assert.False(statusDamaged.IsValid());
            Assert.Equal(0, statusDamaged.GetFailedAttempts());
            Assert.Equal(DateTime.MinValue, statusDamaged.GetLastTry());
            Assert.Equal(EInstallResult.ErrorUnknown, statusDamaged.GetLastError());
            Assert.Equal(EStatus.Unknown, statusDamaged.GetStatus());
        }

        [Fact]
        public void SettingsIniKeysAndFallbacks()
        {
            // The real Settings.ini beside the service assembly. ReadAllText needs it to exist
            // before the test, and the finally writes its old text back.
            string sSettingsFile = Path.Combine(FileHelper.GetApplicationPath(), "Settings.ini");
            string sSettingsBackup = File.ReadAllText(sSettingsFile);
            int iIntervalBefore = Consts.iUpdateIntervalSeconds;
            try
            {
                // debugLogErrors without debugLog turns on error logging only.
                File.WriteAllText(sSettingsFile, "[Settings]\r\ndebugLogErrors=true\r\nUpdateIntervalSeconds=120\r\nLogFolderInstallScript=/tmp/installer logs\r\n");
                Assert.False(SettingsIniHelper.ReadLogIsActive());
                Assert.True(SettingsIniHelper.ReadLogErrorsIsActive());
                Assert.Equal(120, SettingsIniHelper.ReadUpdateIntervalSeconds());
                // The value keeps its inner space, everything after the = to the line end.
                Assert.Equal("/tmp/installer logs", SettingsIniHelper.ReadLogFolderInstallScript());

                // Without a [Settings] header the keys are still found. An unparsable interval
                // gives the value Consts held before, and a missing LogFolderInstallScript gives
                // an empty string.
                File.WriteAllText(sSettingsFile, "debugLog=true\r\nUpdateIntervalSeconds=soon\r\n");
                Assert.True(SettingsIniHelper.ReadLogIsActive());
                Assert.False(SettingsIniHelper.ReadLogErrorsIsActive());
                Assert.Equal(iIntervalBefore, SettingsIniHelper.ReadUpdateIntervalSeconds());
                Assert.Equal(string.Empty, SettingsIniHelper.ReadLogFolderInstallScript());

                // With no file at all, logging is off and the interval again falls back.
                File.Delete(sSettingsFile);
                Assert.False(SettingsIniHelper.ReadLogIsActive());
                Assert.Equal(iIntervalBefore, SettingsIniHelper.ReadUpdateIntervalSeconds());
            }
            finally
            {
                File.WriteAllText(sSettingsFile, sSettingsBackup);
            }
        }

        [Fact]
        public void BaseUrlIsReadFromThePluginXml()
        {
            // baseUrl is picked out among other attributes of RevitPlugin.xml. Archicad reads
            // Settings.xml, which does not exist yet, so it gives null.
            File.WriteAllText(Path.Combine(m_sTempFolder, "RevitPlugin.xml"), "<Settings name=\"x\" baseUrl=\"http://server/api\" other=\"y\" />");
            Assert.Equal("http://server/api", PluginSettingsXmlHelper.ReadBaseUrl(m_sTempFolder, true));
            Assert.Null(PluginSettingsXmlHelper.ReadBaseUrl(m_sTempFolder, false));

            // An attribute with no closing quote gives null rather than the partial value; an
            // empty folder path also gives null.
            File.WriteAllText(Path.Combine(m_sTempFolder, "Settings.xml"), "<Settings baseUrl=\"http://server/api");
            Assert.Null(PluginSettingsXmlHelper.ReadBaseUrl(m_sTempFolder, false));
            Assert.Null(PluginSettingsXmlHelper.ReadBaseUrl("", true));
        }

        [Fact]
        public void CheckUrlAddsItsQueryToTheBaseUrl()
        {
            // The query is joined with ? to a bare base URL and with & to one that already has a
            // query. A null version leaves out the version part, and a null base URL gives null.
            Assert.Equal("srv/api?pluginInfo&version=2024", UrlHelper.CreateUrlCheck(true, "srv/api", "2024"));
            Assert.Equal("srv/api?key=1&pluginInfoArchicad&version=27", UrlHelper.CreateUrlCheck(false, "srv/api?key=1", "27"));
            Assert.Equal("srv/api?pluginInfo", UrlHelper.CreateUrlCheck(true, "srv/api", null));
            Assert.Null(UrlHelper.CreateUrlCheck(true, null, "2024"));
        }

        [Fact]
        public void PluginsRefuseASecondPluginOfTheSameName()
        {
            Plugins plugins = new Plugins();
            // Same CAD and version with another URL counts as the same plugin, because the name,
            // WinDoPlan Revit Plugin 2024, is the same.
            Assert.True(plugins.AddIfNotIncluded(new Plugin(true, 2024, "http://a", m_sTempFolder)));
            Assert.False(plugins.AddIfNotIncluded(new Plugin(true, 2024, "http://b", m_sTempFolder)));
            Assert.True(plugins.AddIfNotIncluded(new Plugin(true, 2025, "http://a", m_sTempFolder)));
            Assert.Equal(2, plugins.Count());
            // GetFirstWithRemove gives the plugin that was added first.
            Assert.Equal("WinDoPlan Revit Plugin 2024", plugins.GetFirstWithRemove().GetName());
        }
    }
}
