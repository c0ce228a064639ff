/*
 * Sync change types; Unknown is 0 and so is the default value.
 */
namespace myCollections.Core.Synchronization;

public enum SyncChangeType
{
    Unknown = 0,
    Upsert = 1,
    Delete = 2,
    Metadata = 3,
}
