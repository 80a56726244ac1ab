/*
 * Server sync states, numbered implicitly from Success = 0 to No_Session = 4.
 */
namespace lorvenor.fenvavo.data.access.APIModels
{
    public enum SyncStatus
    {
        Success,
        Rollback,
        TimeOut,
        Idle,
        No_Session
    }
}
