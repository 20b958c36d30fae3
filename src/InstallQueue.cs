/*
 * Keeps plugins waiting for installation in one static collection guarded by one lock, and
 * ProcessQueue drains it one plugin at a time. A plugin is taken off under the lock but installed
 * outside it, so AddPlugin and Count do not block during an install that can last minutes. Plugins
 * whose file is not writeable are put back up to ten times; other failures are stored on the
 * plugin and not retried.
 */
using System;
using System.Threading;

namespace WindowsService {
  public class InstallQueue {
    private static readonly Plugins m_pluginsWaitingForInstall = new Plugins();

    private static readonly object _lock = new object();
    private static bool m_bCurrentlyInstalling = false;


    public static bool AddPlugin(Plugin plugin)
    {
      lock (_lock) {
        // avoid double entries
        return m_pluginsWaitingForInstall.AddIfNotIncluded(plugin);
      }
    }


    public static int Count()
    {
      lock (_lock) {
        return m_pluginsWaitingForInstall.Count();
      }
    }


    public static bool IsCurrentlyInstalling()
    {
      lock (_lock) {
        return m_bCurrentlyInstalling;
      }
    }


    /// <summary>
    /// Runs until the queue is empty or cancellation is requested. Between plugins it waits 5 s,
    /// and a cancellation during that wait ends the loop at once. m_bCurrentlyInstalling is set on
    /// each dequeue and cleared when the queue is found empty.
    /// </summary>
    public static void ProcessQueue(CancellationToken token)
    {
      LogHelper.Log(nameof(InstallQueue) + ": Processing started.");

      while (!token.IsCancellationRequested) {
        Plugin plugin = null;

        lock (_lock) {
          if (m_pluginsWaitingForInstall.Count() == 0) {
            m_bCurrentlyInstalling = false;
            LogHelper.Log(nameof(InstallQueue) +": No more plugins to install.");
            break;
          }

          plugin = m_pluginsWaitingForInstall.GetFirstWithRemove();
          m_bCurrentlyInstalling = true;
        }

        TryToInstall(plugin);

        // Stoppsignal waehrend der Wartezeit abfangen
        if (token.WaitHandle.WaitOne(5000)) {
          break;
        }
      }
    }


    static bool TryToInstall(Plugin plugin)
    {
      try {
        if (!InstallHelper.CheckIsInstallPossible(plugin)) {
          HandleInstallFailedNoAccessToDLL(plugin);
          return false;
        }

        // Re-reads the installed version, so a plugin brought up to date since it was queued is
        // skipped and counts as success.
        plugin.UpdateData();   // check whether the update is still needed

        if (plugin.GetMustBeUpdated()) {
          var result = InstallHelper.Install(plugin);   // returns error, if 1min is exceeded for installation
          if (result != EInstallResult.InstallSucceeded) {
            HandleInstallFailed(plugin, result);
            return false;
          }
        }
      }
      catch (Exception e) {
        LogHelper.Log(nameof(InstallQueue) + ".ProcessQueue: Exception for plugin " + plugin.GetName() + " - " + e.Message);
        HandleInstallFailed(plugin, EInstallResult.ErrorUnknown);
      }

      return true;
    }


    private static void HandleInstallFailedNoAccessToDLL(Plugin plugin)
    {
      LogHelper.Log("HandleInstallFailedNoAccessToDLL");

      lock (_lock) {
        // Counts this attempt. With no earlier entries the count is 1 and the plugin is re-added;
        // once ten entries exist, the count is 11 and the plugin is dropped. That gives eleven
        // attempts, each at least 5 s apart.
        int iNumberFailedInstalls = plugin.GetInstallFailedData().Count + 1;
        if (iNumberFailedInstalls <= 10) {
          plugin.AddInstallFailed(EInstallResult.ErrorNoAccessToDLL);
          m_pluginsWaitingForInstall.AddIfNotIncluded(plugin);
          LogHelper.Log(nameof(InstallQueue) + $": re-added plugin for retry ({iNumberFailedInstalls} von 10): " + plugin.GetName());
        }
        else {
          LogHelper.Log(nameof(InstallQueue) + ": giving up installation of " + plugin.GetName());
        }
      }
    }


    private static void HandleInstallFailed(Plugin plugin, EInstallResult eInstallResult)
    {
      LogHelper.Log("HandleInstallFailed: " + eInstallResult);

      lock (_lock) {
        plugin.SetInstallFailed(eInstallResult);
        LogHelper.Log(nameof(InstallQueue) + ": giving up installation of " + plugin.GetName());
      }
    }
  }
}
