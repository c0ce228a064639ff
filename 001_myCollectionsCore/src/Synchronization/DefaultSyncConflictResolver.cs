/*
 * Chooses between two conflicting changes by their Timestamp. On an exact tie the local change
 * wins.
 */
namespace myCollections.Core.Synchronization;

public sealed class DefaultSyncConflictResolver : ISyncConflictResolver
{
    public SyncChange ResolveConflict(SyncChange localChange, SyncChange remoteChange)
    {
        // Last-write-wins: compare timestamps
        return localChange.Timestamp >= remoteChange.Timestamp ? localChange : remoteChange;
    }
}
