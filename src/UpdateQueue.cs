using System;
using System.Collections.Generic;
using System.Linq;

namespace WindowsService
{
    /// <summary>
    /// Queue with static members that will contain all Plugin objects that are waiting for installation on the users machine when "Auto update" is off.
    /// </summary>
    public class UpdateQueue
    {
        /// <summary>
        /// Shared by every caller in the process; the class adds no locking of its own around it.
        /// </summary>
        private static Plugins m_pluginsWaitingForInstall;

        /// <summary>
        /// Runs once before first use, so the other members never see a null collection.
        /// </summary>
        static UpdateQueue()
        {
            m_pluginsWaitingForInstall = new Plugins();
        }

        /// <summary>
        /// Add new Plugin object to the queue, if it's not already added
        /// </summary>
        /// <param name="plugin">Plugin</param>
        /// <returns>true if Plugin is added to the queue, false if Plugin is already added to the queue</returns>
        public static bool AddPlugin(Plugin plugin)
        {
            // Duplicate detection is left entirely to Plugins.AddIfNotIncluded.
            return m_pluginsWaitingForInstall.AddIfNotIncluded(plugin);
        }

        /// <summary>
        /// Get next Plugin from the queue. Operation will remove the Plugin from the queue (while getting it).
        /// </summary>
        /// <returns>First Plugin in the queue</returns>
        public static Plugin GetNextPluginToInstall()
        {
            // Checked first so an empty queue gives null instead of reaching GetFirstWithRemove.
            if (m_pluginsWaitingForInstall.Count() > 0)
            {
                return m_pluginsWaitingForInstall.GetFirstWithRemove();
            }

            // Null means nothing is waiting; callers must check for it before installing.
            return null;
        }

        /// <summary>
        /// Gets a number of Plugins in the queue
        /// </summary>
        /// <returns>int</returns>
        public static int Count()
        {
            return m_pluginsWaitingForInstall.Count();
        }
    }
}
