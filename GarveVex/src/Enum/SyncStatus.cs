namespace GarveVex.Enum
{
    public enum SyncStatus
    {
        Free,
        Syncronizing,
        SyncSuccess,
        Error,
        ReSyncSuccess,
        SyncFailAtResync
    }

    /// <summary>
    /// Markers of line 0 of the status-sync file that auto sync skips.
    /// </summary>
    public enum StatusServices
    {
        Syncing,
        Done
    }
}
