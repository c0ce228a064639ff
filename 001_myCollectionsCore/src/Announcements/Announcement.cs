namespace myCollections.Core.Announcements;

/// <summary>
/// One announcement as the service publishes it; AnnouncementSelector decides whether it is shown.
/// </summary>
public sealed class Announcement
{
    public long Id { get; set; }
    public string Title { get; set; } = string.Empty;
    public string Body { get; set; } = string.Empty;
    // What the popup shows besides title and body ("markdown-v1" bodies are rendered, others shown as text).
    public string? BodyFormat { get; set; }
    public string? CtaText { get; set; }
    public string? CtaUrl { get; set; }
    public string? ImageUrl { get; set; }
    public string? Status { get; set; }
    public string? DisplayMode { get; set; }
    public string Kind { get; set; } = string.Empty;
    public bool Dismissible { get; set; }
    public DateTimeOffset StartsAtUtc { get; set; }
    public DateTimeOffset? EndsAtUtc { get; set; }
    public IEnumerable<string>? Platforms { get; set; }
    public IEnumerable<string>? Channels { get; set; }
    public IEnumerable<string>? Locales { get; set; }
    public string Audience { get; set; } = string.Empty;
    public string? MinAppVersion { get; set; }
    public string? MaxAppVersion { get; set; }
    public bool Sponsored { get; set; }
    public int Priority { get; set; }
    public int MaxDisplays { get; set; }
    public int CooldownHours { get; set; }
}

/// <summary>
/// The client's side of a selection: where and what it runs, and when.
/// </summary>
public sealed class AnnouncementContext
{
    public DateTimeOffset NowUtc { get; init; }
    public required string Platform { get; init; }
    public required string Channel { get; init; }
    public required string Locale { get; init; }
    public required string Edition { get; init; }
    public required Version AppVersion { get; init; }
    public bool PromotionalAnnouncementsEnabled { get; init; }
}

/// <summary>
/// One page of announcements after a cursor; a snapshot page replaces what the client holds.
/// </summary>
public sealed class AnnouncementPage
{
    public long Cursor { get; set; }
    public string? Mode { get; set; }
    public IReadOnlyList<Announcement>? Items { get; set; }
}

public static class AnnouncementLinkPolicy
{
    /// <summary>Only absolute https addresses with a host are followed or loaded.</summary>
    public static bool IsSafeHttpsUrl(string? url)
        => Uri.TryCreate(url, UriKind.Absolute, out var uri)
            && uri.Scheme == Uri.UriSchemeHttps
            && !string.IsNullOrEmpty(uri.Host)
            && string.IsNullOrEmpty(uri.UserInfo);
}
