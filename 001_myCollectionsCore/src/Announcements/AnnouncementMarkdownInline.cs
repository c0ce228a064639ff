namespace myCollections.Core.Announcements;

/// <summary>
/// A non-excluded Markdown phrase-level element.
/// Announcement Markdown inlines are intentionally limited to formatted text and line breaks.
/// </summary>
public abstract record AnnouncementMarkdownInline;

/// <summary>
/// Formatted plain text.
/// </summary>
public sealed record AnnouncementMarkdownText(
    string Value,
    bool Bold = false,
    bool Italic = false) : AnnouncementMarkdownInline;

/// <summary>
/// A hard line break inside one announcement content block.
/// </summary>
public sealed record AnnouncementMarkdownLineBreak : AnnouncementMarkdownInline;
