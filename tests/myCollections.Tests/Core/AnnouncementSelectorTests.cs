/*
 * Checks AnnouncementSelector.SelectNext against one fixed context at Now. Eligible builds an
 * announcement that meets every rule of that context, and With changes one field of it at a time,
 * so each skipped case breaks exactly one rule. Receipts are passed in to test the display limit.
 */
using myCollections.Core.Announcements;

namespace myCollections.Tests.Core;

public class AnnouncementSelectorTests
{
    private static readonly DateTimeOffset Now = new(2026, 6, 1, 12, 0, 0, TimeSpan.Zero);

    private static AnnouncementContext Context(bool promotions = true) => new()
    {
        NowUtc = Now, Platform = "windows", Channel = "stable", Locale = "fr-FR", Edition = "free",
        AppVersion = new Version(5, 2, 0), PromotionalAnnouncementsEnabled = promotions,
    };

    /// <summary>
    /// The fields fit Context: the start and end fall one day either side of Now, locale "fr"
    /// matches "fr-FR", audience is free, and version 5.2.0 lies between 5.0 and 6.0. MaxDisplays
    /// is 2.
    /// </summary>
    private static Announcement Eligible(long id, int priority = 0) => new()
    {
        Id = id, Title = "T" + id, Body = "B", Status = "published", DisplayMode = "banner",
        StartsAtUtc = Now.AddDays(-1), EndsAtUtc = Now.AddDays(1), Platforms = new[] { "windows" },
        Channels = new[] { "stable" }, Locales = new[] { "fr" }, Audience = "free",
        MinAppVersion = "5.0", MaxAppVersion = "6.0", Priority = priority, MaxDisplays = 2,
    };

    [Fact]
    public void SelectNext_PicksTheEligibleAnnouncementOfHighestPriority()
    {
        var picked = AnnouncementSelector.SelectNext(new[] { Eligible(1, 1), Eligible(2, 5), Eligible(3, 3) }, Context());

        Assert.Equal(2, picked?.Id);
    }

    [Fact]
    public void SelectNext_SkipsEveryAnnouncementThatBreaksARule()
    {
        // Id 11 ends exactly at Now and is still skipped, so an end equal to the current time
        // already counts as over. Id 15 needs 5.3 and id 16 allows up to 5.1, both around 5.2.0.
        var skipped = new List<Announcement>
        {
            With(Eligible(10), a => a.StartsAtUtc = Now.AddHours(1)),
            With(Eligible(11), a => a.EndsAtUtc = Now),
            With(Eligible(12), a => a.Platforms = new[] { "android" }),
            With(Eligible(13), a => a.Channels = new[] { "beta" }),
            With(Eligible(14), a => a.Locales = new[] { "de" }),
            With(Eligible(15), a => a.MinAppVersion = "5.3"),
            With(Eligible(16), a => a.MaxAppVersion = "5.1"),
            With(Eligible(17), a => a.Audience = "pro"),
            Eligible(18),
        };
        // Id 18 meets every rule, but its receipt shows 2 displays, which reaches its MaxDisplays
        // of 2.
        var receipts = new[] { new AnnouncementReceipt { AnnouncementId = 18, DisplayCount = 2 } };

        Assert.Null(AnnouncementSelector.SelectNext(skipped, Context(), receipts));
        Assert.Null(AnnouncementSelector.SelectNext(new[] { With(Eligible(19), a => a.Sponsored = true) }, Context(promotions: false)));
        // With only 1 display recorded, below the limit of 2, the same announcement is picked.
        Assert.Equal(18, AnnouncementSelector.SelectNext(new[] { Eligible(18) }, Context(),
            new[] { new AnnouncementReceipt { AnnouncementId = 18, DisplayCount = 1 } })?.Id);
    }

    /// <summary>
    /// With changes the announcement in place and returns the same instance, so that it fits inside
    /// a collection initializer.
    /// </summary>
    private static Announcement With(Announcement announcement, Action<Announcement> change)
    {
        change(announcement);
        return announcement;
    }
}
