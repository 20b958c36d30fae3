/*
 * Immutable holder for one plugin server answer: whether its application server runs, whether its
 * database is connected, the company, the plugin version and a checksum.
 */
namespace WindowsService
{
    public class ServerResponse
    {
        readonly bool m_bAppserverRunning;
        readonly bool m_bDatabaseConnected;
        readonly string m_sCompany;
        readonly string m_sPluginVersion;
        readonly string m_sChecksum;

        #region public methods

        /// <summary>
        /// The default instance stands for no answer: both flags are false and every string is
        /// empty rather than null.
        /// </summary>
        public ServerResponse()
        {
            m_bAppserverRunning = false;
            m_bDatabaseConnected = false;
            m_sCompany = string.Empty;
            m_sPluginVersion = string.Empty;
            m_sChecksum = string.Empty;
        }

        /// <summary>
        /// The strings are stored as given, so a null passed in comes back as null from the
        /// getters.
        /// </summary>
        public ServerResponse(bool bAppserverRunning, bool bDatabaseConnected, string sCompany, string sPluginVersion, string sChecksum)
        {
            m_bAppserverRunning = bAppserverRunning;
            m_bDatabaseConnected = bDatabaseConnected;
            m_sCompany = sCompany;
            m_sPluginVersion = sPluginVersion;
            m_sChecksum = sChecksum;
        }

        public bool GetAppserverRunning()
        {
            return m_bAppserverRunning;
        }

        public bool GetDatabaseConnected()
        {
            return m_bDatabaseConnected;
        }

        public string GetCompany()
        {
            return m_sCompany;
        }

        public string GetPluginVersion()
        {
            return m_sPluginVersion;
        }

        public string GetChecksum()
        {
            return m_sChecksum;
        }

        #endregion
    }
}
