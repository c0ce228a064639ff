/*
 * Runs the start-up announcement path against a live TelemetryApiHost that is fed a temporary data
 * file. The path has four steps: read the stored cursor, fetch the page after it, merge the page
 * into a file-backed state store, then pick from the merged snapshot. xUnit builds a fresh
 * instance for each test and calls InitializeAsync before it and DisposeAsync after it. Each test
 * therefore gets its own folder, API, client and state file, and no receipts or cursor carry over
 * between the two tests.
 */
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using myCollections.BL.Providers;
using myCollections.Core.Announcements;
using myCollections.Data.Announcements;

namespace myCollections.Tests.Announcements;

/// <summary>What the main window does at start: fetch from the API (its stand-in), keep in the state store, pick, dismiss.</summary>
public class AnnouncementFlowTests : IAsyncLifetime
{
    /// <summary>
    /// Two announcements are seeded. Id 1 suits Context (channel stable, audience all). Id 2 has
    /// audience pro while Context's edition is free, so only id 1 can be picked, but both still
    /// reach the pending list.
    /// </summary>
    private const string Data = """
        { "announcements": [
          { "id": 1, "title": "Maintenance", "body": "Down on **Sunday**.", "bodyFormat": "markdown-v1", "status": "published",
            "displayMode": "banner", "startsAtUtc": "2025-01-01T00:00:00Z", "channels": ["stable"], "audience": "all",
            "ctaText": "More", "ctaUrl": "https://example.org/maintenance" },
          { "id": 2, "title": "Pro only", "body": "For pro users.", "status": "published", "displayMode": "banner",
            "startsAtUtc": "2025-01-01T00:00:00Z", "audience": "pro", "priority": 9 } ] }
        """;

    private readonly string _folder = Directory.CreateTempSubdirectory("announcements").FullName;
    private WebApplication _api = null!;
    private HttpClient _http = null!;
    private AnnouncementClient _client = null!;
    private LocalAnnouncementStateStore _store = null!;

    private static readonly AnnouncementContext Context = new()
    {
        NowUtc = DateTimeOffset.UtcNow, Platform = "windows", Channel = "stable", Locale = "fr-FR", Edition = "free",
        AppVersion = new Version(5, 0), PromotionalAnnouncementsEnabled = true,
    };

    public async Task InitializeAsync()
    {
        var dataFile = Path.Combine(_folder, "data.json");
        await File.WriteAllTextAsync(dataFile, Data);
        // Port 0 lets the system choose a free port. The real address is read from _api.Urls only
        // after StartAsync has bound it.
        _api = TelemetryApi.TelemetryApiHost.Build(["--urls", "http://127.0.0.1:0", "--DataFile", dataFile]);
        await _api.StartAsync();
        // The trailing slash matters: the relative path "received" then resolves to
        // …/api/received. Without the slash it would replace "api" and give …/received.
        _http = new HttpClient { BaseAddress = new Uri(_api.Urls.First() + "/api/") };
        _client = new AnnouncementClient(_http);
        _store = new LocalAnnouncementStateStore(Path.Combine(_folder, "announcements-state.json"));
    }

    public async Task DisposeAsync()
    {
        _http.Dispose();
        await _api.DisposeAsync();
        // The delete is recursive because the folder holds both data.json and the state file
        // written by the store.
        Directory.Delete(_folder, true);
    }

    /// <summary>
    /// The order is fixed. The cursor must be read before the fetch so that only announcements
    /// after it are asked for, and the snapshot must be read again after MergePageAsync because the
    /// selector works on the merged pending list and its receipts.
    /// </summary>
    private async Task<Announcement?> FetchAndPickAsync()
    {
        var snapshot = await _store.GetSnapshotAsync(default);
        var page = await _client.GetAnnouncementsAsync(Context, snapshot.Cursor, default);
        await _store.MergePageAsync(page, Context.NowUtc, default);
        snapshot = await _store.GetSnapshotAsync(default);
        return AnnouncementSelector.SelectNext(snapshot.PendingAnnouncements, Context, snapshot.Receipts);
    }

    [Fact]
    public async Task The_eligible_announcement_is_picked_until_it_is_dismissed_and_the_receipt_is_posted()
    {
        var picked = await FetchAndPickAsync();
        Assert.Equal(1, picked?.Id);
        Assert.Equal(("markdown-v1", "https://example.org/maintenance"), (picked!.BodyFormat, picked.CtaUrl));

        // Showing and dismissing are recorded only in the local store, while RecordReadAsync posts
        // a receipt to the API. The next pick must then find nothing, and the API must list the
        // receipt.
        await _store.RecordShownAsync(1, DateTimeOffset.UtcNow, default);
        await _store.RecordDismissedAsync(1, DateTimeOffset.UtcNow, default);
        await _client.RecordReadAsync(1, Context.Channel, default);

        Assert.Null(await FetchAndPickAsync());
        var received = JsonNode.Parse(await _http.GetStringAsync("received"))!;
        Assert.Equal(1, (long)received["receipts"]![0]!["announcementId"]!);
    }

    [Fact]
    public async Task A_page_with_nothing_new_leaves_the_pending_list_as_it_was()
    {
        await FetchAndPickAsync();
        var before = await _store.GetSnapshotAsync(default);

        var page = await _client.GetAnnouncementsAsync(Context, before.Cursor, default);
        // Fetching again with the stored cursor gives a page whose Mode is null, and merging that
        // page must not change the store.
        Assert.Null(page.Mode);
        await _store.MergePageAsync(page, DateTimeOffset.UtcNow, default);

        var after = await _store.GetSnapshotAsync(default);
        // After the empty page the cursor is still 2, and both announcements stay pending, id 2
        // ahead of id 1.
        Assert.Equal(2, after.Cursor);
        Assert.Equal([2L, 1L], after.PendingAnnouncements.Select(announcement => announcement.Id));
    }
}
