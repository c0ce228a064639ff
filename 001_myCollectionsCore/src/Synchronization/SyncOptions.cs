/*
 * Holds default sync settings: push and pull batch sizes, an initial and a maximum retry delay, a
 * retry attempt limit, and a license cache duration.
 */
namespace myCollections.Core.Synchronization;

public sealed class SyncOptions
{
    public int PushBatchSize { get; init; } = 50;
    public int PullBatchSize { get; init; } = 100;
    public TimeSpan InitialRetryDelay { get; init; } = TimeSpan.FromSeconds(5);
    public TimeSpan MaxRetryDelay { get; init; } = TimeSpan.FromMinutes(5);
    public int MaxRetryAttempts { get; init; } = 5;
    public TimeSpan LicenseCacheDuration { get; init; } = TimeSpan.FromMinutes(30);
}
