/*
 * Checks AnnouncementMarkdownCodec in four ways: a Parse, Serialize, Parse round trip, escaping of
 * paragraphs that look like other blocks, plain-text rendering, and inputs that TryParse refuses.
 * Documents are compared through Describe, which flattens blocks and inlines into one string, so
 * two parses count as equal when their kinds, levels, indentation, text and bold or italic flags
 * match.
 */
using myCollections.Core.Announcements;

namespace myCollections.Tests.Core;

public class AnnouncementMarkdownCodecTests
{
    [Fact]
    public void ParseSerializeParse_GivesTheSameDocument()
    {
        // This gives five blocks: the heading, the two-line paragraph, "- one", the indented "1.
        // nested", which is Blocks[3] and is ordered, and "- two".
        const string source = "# New\n\nSome **bold** and *italic* text\nsecond line\n\n- one\n  1. nested\n- two";

        var first = AnnouncementMarkdownCodec.Parse(source);
        var again = AnnouncementMarkdownCodec.Parse(AnnouncementMarkdownCodec.Serialize(first));

        Assert.Equal(Describe(first), Describe(again));
        Assert.Equal(5, first.Blocks.Count);
        Assert.IsType<AnnouncementMarkdownHeading>(first.Blocks[0]);
        Assert.Equal(AnnouncementMarkdownListKind.Ordered, ((AnnouncementMarkdownListItem)first.Blocks[3]).Kind);
    }

    [Fact]
    public void ParagraphStartingLikeAListOrHeading_StaysAParagraphWithItsText()
    {
        // Serialize must escape these texts. Otherwise "1. x" would be read back as an ordered
        // item and "# y" as a heading, and the Describe strings would differ.
        var document = new AnnouncementMarkdownDocument(new AnnouncementMarkdownBlock[]
        {
            new AnnouncementMarkdownParagraph(new[] { new AnnouncementMarkdownText("1. x") }),
            new AnnouncementMarkdownParagraph(new[] { new AnnouncementMarkdownText("# y") }),
        });

        var reparsed = AnnouncementMarkdownCodec.Parse(AnnouncementMarkdownCodec.Serialize(document));

        Assert.Equal(Describe(document), Describe(reparsed));
    }

    [Fact]
    public void ToPlainText_NumbersOrderedItemsAndDropsMarkup()
    {
        // The source writes "1." twice, yet the output numbers the items 1 and 2. The escaped
        // \*\*b\*\* comes out as literal asterisks rather than bold.
        Assert.Equal("Title\n\n1. a\n2. **b**", AnnouncementMarkdownCodec.ToPlainText("# Title\n\n1. a\n1. \\*\\*b\\*\\*"));
        // The bullet item "b" ends the ordered run, so "c" is numbered 1 again, and "b" is shown
        // with •.
        Assert.Equal("1. a\n• b\n1. c", AnnouncementMarkdownCodec.ToPlainText("1. a\n- b\n1. c"));
    }

    [Theory]
    [InlineData("<b>html</b>")]
    [InlineData("[link](https://example.org)")]
    [InlineData("#### too deep")]
    [InlineData("tab\there")]
    [InlineData("   - odd indentation")]
    public void RefusedInput_FailsTryParse(string markdown)
    {
        Assert.False(AnnouncementMarkdownCodec.TryParse(markdown, out var document));
        Assert.Null(document);
    }

    /// <summary>
    /// Each block becomes H&lt;level&gt;, L&lt;kind&gt;&lt;indent&gt; or P, followed by its
    /// inlines. Text inlines are written as [value+b+i], and every other inline as &lt;br&gt;.
    /// </summary>
    private static string Describe(AnnouncementMarkdownDocument document)
        => string.Join("|", document.Blocks.Select(block => block switch
        {
            AnnouncementMarkdownHeading h => $"H{h.Level}:" + Inlines(h.Inlines),
            AnnouncementMarkdownListItem l => $"L{l.Kind}{l.IndentationLevel}:" + Inlines(l.Inlines),
            _ => "P:" + Inlines(block.Inlines),
        }));

    private static string Inlines(IReadOnlyList<AnnouncementMarkdownInline> inlines)
        => string.Concat(inlines.Select(inline => inline is AnnouncementMarkdownText t ? $"[{t.Value}{(t.Bold ? "+b" : "")}{(t.Italic ? "+i" : "")}]" : "<br>"));
}
