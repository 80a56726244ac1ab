/*
 * Explicit values 0 to 2 keep each stored number tied to its member even if the members are
 * reordered.
 */
namespace lorvenor.fenvavo.data.access
{
    public enum SyncLocalStatus
    {
        InProgress = 0,
        Rollbacked = 1,
        Done = 2
    }
}
