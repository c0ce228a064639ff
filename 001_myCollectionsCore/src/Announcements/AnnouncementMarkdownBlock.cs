namespace myCollections.Core.Announcements;

/// <summary>
/// A top-level Markdown content block of an announcement.
/// </summary>
public abstract record AnnouncementMarkdownBlock(
    IReadOnlyList<AnnouncementMarkdownInline> Inlines);

/// <summary>
/// A parsed announcement: its blocks in order.
/// </summary>
public sealed record AnnouncementMarkdownDocument(
    IReadOnlyList<AnnouncementMarkdownBlock> Blocks);

/// <summary>
/// A paragraph of inline content.
/// </summary>
public sealed record AnnouncementMarkdownParagraph(
    IReadOnlyList<AnnouncementMarkdownInline> Inlines)
    : AnnouncementMarkdownBlock(Inlines);

/// <summary>
/// An announcement Markdown heading.
/// </summary>
/// <param name="Level">The heading level, from 1 through 6.</param>
/// <param name="Inlines">The non-excluded inline content.</param>
public sealed record AnnouncementMarkdownHeading(
    int Level,
    IReadOnlyList<AnnouncementMarkdownInline> Inlines)
    : AnnouncementMarkdownBlock(Inlines);

/// <summary>
/// The kind of source list marker that started a list item.
/// </summary>
public enum AnnouncementMarkdownListKind
{
    /// <summary>
    /// An unordered list marker: hyphen, asterisk, or plus.
    /// </summary>
    Unordered,

    /// <summary>
    /// A decimal ordered list marker.
    /// </summary>
    Ordered,
}

/// <summary>
/// An announcement Markdown list item with non-excluded inline content.
/// </summary>
/// <param name="Kind">Whether the list marker was unordered or ordered.</param>
/// <param name="IndentationLevel">The source indentation depth.</param>
/// <param name="Inlines">The non-excluded inline content.</param>
public sealed record AnnouncementMarkdownListItem(
    AnnouncementMarkdownListKind Kind,
    int IndentationLevel,
    IReadOnlyList<AnnouncementMarkdownInline> Inlines)
    : AnnouncementMarkdownBlock(Inlines);
