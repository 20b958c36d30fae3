/*
 * Auto-update states a status record can be in, stored by name.
 */
namespace WindowsService
{
    public enum EStatus
    {
        Unknown,
        UpdatePending,
        AutoUpdateFailed
    }
}
