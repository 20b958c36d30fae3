using System;

namespace WindowsService {
  /// <summary>
  /// One failed install attempt of a queued plugin: its result and when it happened.
  /// </summary>
  public class InstallFailedData {
    private readonly EInstallResult m_eResult;
    private readonly DateTime m_dateTime;


    public InstallFailedData(EInstallResult eResult)
    {
      m_eResult = eResult;
      m_dateTime = DateTime.Now;
    }
  }
}
