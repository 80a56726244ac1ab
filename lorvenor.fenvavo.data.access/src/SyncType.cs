/*
 * Explicit values fix FullSync at 0 and the other four kinds at 1 through 4.
 */
namespace lorvenor.fenvavo.data.access
{
    public enum SyncType
    {
        FullSync = 0,
        DeleteFiles = 1,
        PostPatients = 2,
        PostImages = 3,
        PostFiles = 4
    }
}
