namespace myCollections.Core.Announcements;

/// <summary>
/// Stores per-account announcement history used to enforce display controls.
/// </summary>
public sealed class AnnouncementReceipt
{
    /// <summary>Identifier of the announcement that produced the receipt.</summary>
    public long AnnouncementId { get; set; }

    /// <summary>UTC timestamp of the first observed banner display.</summary>
    public DateTimeOffset? FirstShownAtUtc { get; set; }

    /// <summary>UTC timestamp of the most recent observed banner display.</summary>
    public DateTimeOffset? LastShownAtUtc { get; set; }

    /// <summary>Total number of observed displays for the same account and announcement.</summary>
    public int DisplayCount { get; set; }

    /// <summary>UTC timestamp when the signed-in account dismissed the announcement.</summary>
    public DateTimeOffset? DismissedAtUtc { get; set; }

    /// <summary>UTC timestamp of the first recorded announcement action.</summary>
    public DateTimeOffset? ClickedAtUtc { get; set; }
}
