/*
 * Tracks the retry state of one plugin's automatic update: how many attempts failed, when the last
 * one was, its result and the overall status. SetInstallFailed records each failure, and
 * CalcCanBeUpdatedNow uses the count and the time to decide when the next try is allowed, backing
 * off from one hour to three days. After eight failures the status becomes AutoUpdateFailed, and
 * this class then allows no further try.
 */
using System;

namespace WindowsService
{
    public class PluginAutoupdateStatus
    {
        private int m_iFailedAttempts;
        private DateTime m_dateTimeLastTry;
        private EInstallResult m_lastError;
        private EStatus m_status;

        public PluginAutoupdateStatus()
        {
            m_iFailedAttempts = 0;
            m_dateTimeLastTry = DateTime.MinValue;
            m_lastError = EInstallResult.ErrorUnknown;
            m_status = EStatus.Unknown;
        }

        public PluginAutoupdateStatus(int iFailedAttempts, DateTime dateTimeLastTry, EInstallResult lastError, EStatus status)
        {
            m_iFailedAttempts = iFailedAttempts;
            m_dateTimeLastTry = dateTimeLastTry;
            m_lastError = lastError;
            m_status = status;
        }

        /// <summary>
        /// A record counts as valid only if a try time has been set and the status is known, so the
        /// default constructor yields an invalid one.
        /// </summary>
        public bool IsValid()
        {
            if (m_dateTimeLastTry != DateTime.MinValue && m_status != EStatus.Unknown)
            {
                return true;
            }

            return false;
        }

        public int GetFailedAttempts()
        {
            return m_iFailedAttempts;
        }

        public DateTime GetLastTry()
        {
            return m_dateTimeLastTry;
        }

        public EInstallResult GetLastError()
        {
            return m_lastError;
        }

        public EStatus GetStatus()
        {
            return m_status;
        }

        public override string ToString()
        {
            string sValue = string.Empty;
            sValue += "m_iFailedAttempts: " + m_iFailedAttempts.ToString() + " ";
            sValue += "m_dateTimeLastTry: " + m_dateTimeLastTry.ToString() + " ";
            sValue += "m_lastError: " + m_lastError.ToString() + " ";
            sValue += "m_status: " + m_status.ToString();
            return sValue;
        }

        /// <summary>
        /// Each failure stamps the local time, raises the counter and marks the update pending. On
        /// the eighth failure the counter reaches 8, which is above 7, so the status switches to
        /// AutoUpdateFailed, and nothing in this class resets it.
        /// </summary>
        public void SetInstallFailed(EInstallResult eResult)
        {
            m_dateTimeLastTry = DateTime.Now;
            m_iFailedAttempts++;
            m_lastError = eResult;
            m_status = EStatus.UpdatePending;

            if (m_iFailedAttempts > 7)
            {
                m_status = EStatus.AutoUpdateFailed;
            }
        }

        public bool CalcCanBeUpdatedNow()
        {
            if (m_status == EStatus.AutoUpdateFailed)
            {
                return false;
            }

            // default(DateTime) equals DateTime.MinValue, so a record that was never tried may
            // update at once.
            if (m_dateTimeLastTry == default(DateTime))
            {
                return true;
            }

            // Hours to wait after the nth failure: one failure waits 1 hour and three wait 4.
            // Seven or more wait 72, because the index is clamped to the last entry.
            int[] arrayWaitHours = { 1, 2, 4, 8, 24, 48, 72 };
            int iIndex = m_iFailedAttempts - 1;
            if (iIndex < 0)
            {
                iIndex = 0;
            }
            if (iIndex >= arrayWaitHours.Length)
            {
                iIndex = arrayWaitHours.Length - 1;
            }

            int nHours = arrayWaitHours[iIndex];

            DateTime dateCanBeUpdated = m_dateTimeLastTry.AddHours(nHours);
            return (DateTime.Now >= dateCanBeUpdated);
        }
    }
}
