/*
 * Sync stages; None is 0, the default, and Disabled is numbered after Completed.
 */
namespace myCollections.Core.Synchronization;

public enum SyncStage
{
    None = 0,
    ValidatingLicense = 1,
    PushingChanges = 2,
    PullingChanges = 3,
    Completed = 4,
    Disabled = 5,
}
