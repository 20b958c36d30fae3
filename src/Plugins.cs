/*
 * Holds Plugin objects in arrival order, unique by name, in a queue several threads may share.
 * AddIfNotIncluded is the only way in and drops a plugin whose name is already queued. The
 * dequeue, peek and lookup methods read the underlying concurrent queue directly.
 */
using System.Collections.Concurrent;

namespace WindowsService
{
    public class Plugins
    {
        readonly ConcurrentQueue<Plugin> m_plugins;

        #region public methods

        public Plugins()
        {
            m_plugins = new ConcurrentQueue<Plugin>();
        }

        /// <summary>
        /// Returns null when the queue is empty.
        /// </summary>
        public Plugin GetFirstWithRemove()
        {
            if (m_plugins.TryDequeue(out Plugin plugin))
            {
                return plugin;
            }
            return null;
        }

        public Plugin GetFirstWithoutRemove()
        {
            if (m_plugins.TryPeek(out Plugin plugin))
            {
                return plugin;
            }
            return null;
        }

        public bool AddIfNotIncluded(Plugin plugin)
        {
            // The check and the enqueue are one step, so two threads can't both add a name.
            lock (m_plugins)
            {
                if (!CheckPluginIsIncluded(plugin))
                {
                    m_plugins.Enqueue(plugin);
                    return true;
                }
                return false;
            }
        }

        public int Count()
        {
            return m_plugins.Count;
        }

        /// <summary>
        /// Enumerating a ConcurrentQueue works on a snapshot, so changes by other threads meanwhile
        /// don't make it fail. The first plugin with a matching name is returned, or null if there
        /// is none.
        /// </summary>
        public Plugin FindPluginViaName(string sPluginName)
        {
            foreach (Plugin plugin in m_plugins)
            {
                if (plugin.GetName() == sPluginName)
                {
                    return plugin;
                }
            }
            return null;
        }

        public bool Dequeue(out Plugin plugin)
        {
            return m_plugins.TryDequeue(out plugin);
        }

        #endregion

        #region private methods

        private bool CheckPluginIsIncluded(Plugin plugin)
        {
            foreach (Plugin existing in m_plugins)
            {
                if (plugin.GetName() == existing.GetName())
                {
                    return true;
                }
            }
            return false;
        }

        #endregion
    }
}
