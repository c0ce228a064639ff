using myCollections.Core.Announcements;

namespace myCollections.BL.Providers;

/// <summary>Reads the published announcements and posts their read receipts.</summary>
public interface IAnnouncementClient
{
    /// <summary>The page of announcements after the cursor; "nothing new" gives a page that keeps the cursor and has no mode.</summary>
    Task<AnnouncementPage> GetAnnouncementsAsync(AnnouncementContext context, long after, CancellationToken cancellationToken);

    Task RecordReadAsync(long announcementId, string channel, CancellationToken cancellationToken);
}
