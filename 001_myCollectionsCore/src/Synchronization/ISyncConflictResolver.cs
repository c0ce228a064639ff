/*
 * A single synchronous choice between a local and a remote SyncChange, returning one SyncChange.
 */
namespace myCollections.Core.Synchronization;

public interface ISyncConflictResolver
{
    SyncChange ResolveConflict(
        SyncChange localChange,
        SyncChange remoteChange);
}
