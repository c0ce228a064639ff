/*
 * Holds one page of sync changes, with an optional watermark and a flag saying whether more
 * results exist.
 */
namespace myCollections.Core.Synchronization;

public sealed class SyncBatch
{
    public IReadOnlyList<SyncChange> Changes { get; init; } = [];
    public SyncWatermark? Watermark { get; init; }
    public bool HasMoreResults { get; init; }
}
