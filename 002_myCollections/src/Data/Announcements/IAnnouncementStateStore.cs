/*
 * Persists announcement state: MergePageAsync folds a fetched page into what is stored along with
 * the time it arrived, the Record methods note by announcement id when one was shown, dismissed or
 * clicked, and GetSnapshotAsync reads it all back.
 */
using myCollections.Core.Announcements;

namespace myCollections.Data.Announcements;

/// <summary>The announcements kept between runs: cursor, pending list and what was done with each.</summary>
public interface IAnnouncementStateStore
{
    Task<AnnouncementStateSnapshot> GetSnapshotAsync(CancellationToken cancellationToken);

    Task MergePageAsync(AnnouncementPage page, DateTimeOffset receivedAtUtc, CancellationToken cancellationToken);

    Task RecordShownAsync(long announcementId, DateTimeOffset shownAtUtc, CancellationToken cancellationToken);

    Task RecordDismissedAsync(long announcementId, DateTimeOffset dismissedAtUtc, CancellationToken cancellationToken);

    Task RecordClickedAsync(long announcementId, DateTimeOffset clickedAtUtc, CancellationToken cancellationToken);
}
