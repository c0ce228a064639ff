/*
 * Groups the lowercase string values announcements use for kind, audience, display mode, status,
 * page mode and body format, as const strings in separate static classes.
 */
namespace myCollections.Core.Announcements;

public static class AnnouncementKinds
{
    public const string Information = "information";
    public const string Promotion = "promotion";
    public const string Maintenance = "maintenance";
    public const string Critical = "critical";
}

public static class AnnouncementAudiences
{
    public const string All = "all";
    public const string Free = "free";
    public const string Pro = "pro";
}

/// <summary>
/// Banner is the only display mode defined; Snapshot and MarkdownV1 are likewise the only page mode
/// and body format.
/// </summary>
public static class AnnouncementDisplayModes
{
    public const string Banner = "banner";
}

public static class AnnouncementStatuses
{
    public const string Draft = "draft";
    public const string Published = "published";
    public const string Paused = "paused";
    public const string Archived = "archived";
}

public static class AnnouncementPageModes
{
    public const string Snapshot = "snapshot";
}

public static class AnnouncementBodyFormats
{
    /// <summary>
    /// The version suffix is part of the stored value itself.
    /// </summary>
    public const string MarkdownV1 = "markdown-v1";
}
