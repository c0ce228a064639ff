namespace myCollections.Core.Synchronization;

/// <summary>
/// The position reached in the server's change feed; the token is opaque to the client.
/// </summary>
public sealed class SyncWatermark
{
    public required string Token { get; init; }

    public DateTimeOffset UpdatedAt { get; init; }

    public static SyncWatermark FromServer(string token, DateTimeOffset updatedAt)
        => new() { Token = token, UpdatedAt = updatedAt };
}

public sealed class SyncPushResult
{
    public int AcceptedChanges { get; init; }

    public IReadOnlyList<string> RejectedChangeIds { get; init; } = Array.Empty<string>();

    public string? RejectionReason { get; init; }
}
