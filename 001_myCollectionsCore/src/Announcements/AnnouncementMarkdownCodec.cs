/*
 * Turns announcement Markdown text into a typed document of blocks and inline runs, turns that
 * document back into Markdown, and flattens it to plain text. Parse first screens the whole source
 * for control characters, bidirectional format characters, HTML-like tags and link syntax. It then
 * reads the text line by line, sorting each line into blank, heading, list item or paragraph text,
 * and passes the text of each to a recursive emphasis parser. Serialize walks the blocks the other
 * way and escapes text so that Parse reads it back into the same structure. Normalize chains the
 * two, and ToPlainText reuses Parse and numbers ordered lists itself.
 */
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Text;

namespace myCollections.Core.Announcements;

/// <summary>
/// Converts the announcement Markdown subset to and from its safe strong typed document model.
/// </summary>
/// <remarks>
/// The subset intentionally excludes raw HTML, images, and links. Unsafe control characters
/// are rejected before serialization so client applications never receive executable HTML or
/// bidirectional formatting characters.
/// </remarks>
public static class AnnouncementMarkdownCodec
{
    /// <summary>The deepest supported unordered or ordered list indentation level.</summary>
    public const int MaxIndentationLevel = 3;

    /// <summary>
    /// Each list level is two spaces of indentation, so levels 0 to 3 span 0 to 6 leading spaces;
    /// Parse, Serialize and ToPlainText all use this width.
    /// </summary>
    private const int SpacesPerIndentationLevel = 2;

    /// <summary>Parses the supported paragraph, H1-H3, and list subset of Markdown.</summary>
    /// <param name="markdown">The Markdown source text to parse.</param>
    /// <exception cref="System.FormatException">
    /// Thrown when <paramref name="markdown" /> contains unsupported syntax.
    /// </exception>
    public static AnnouncementMarkdownDocument Parse(string markdown)
    {
        ArgumentNullException.ThrowIfNull(markdown);
        // Screening runs on the raw text before it is split, so a rejected character or construct
        // anywhere fails the whole document, not just one line.
        ValidateSource(markdown);

        // After normalization, CRLF, CR and LF input all split into the same lines.
        var lines = NormalizeLineEndings(markdown).Split('\n');
        var blocks = new List<AnnouncementMarkdownBlock>();
        var paragraph = new List<AnnouncementMarkdownInline>();

        foreach (var rawLine in lines)
        {
            // A blank line ends the current paragraph; several blank lines in a row add nothing
            // because FlushParagraph ignores an empty paragraph.
            if (string.IsNullOrWhiteSpace(rawLine))
            {
                FlushParagraph(blocks, paragraph);
                continue;
            }

            // This check runs before TryReadHeading so that a line such as '#### x' fails instead
            // of becoming paragraph text; '####x' without the space is still ordinary text.
            if (LooksLikeUnsupportedHeading(rawLine))
            {
                throw new FormatException("Only H1-H3 headings are supported.");
            }

            if (TryReadHeading(rawLine, out var level, out var headingContent))
            {
                FlushParagraph(blocks, paragraph);
                // Heading content goes through the same inline parser as paragraphs, so emphasis
                // works in headings, but a heading never holds a line break.
                blocks.Add(new AnnouncementMarkdownHeading(level, ParseInlines(headingContent)));
                continue;
            }

            // A list line ends any open paragraph, so a list written directly under text with no
            // blank line still becomes separate list items.
            if (TryReadListItem(rawLine, out var listKind, out var indentationLevel, out var itemContent))
            {
                FlushParagraph(blocks, paragraph);
                blocks.Add(
                    new AnnouncementMarkdownListItem(
                        listKind,
                        indentationLevel,
                        ParseInlines(itemContent)));
                continue;
            }

            // Consecutive non-blank text lines join into one paragraph, separated by line-break
            // inlines: 'a' then 'b' becomes Text a, LineBreak, Text b.
            if (paragraph.Count > 0)
            {
                paragraph.Add(new AnnouncementMarkdownLineBreak());
            }

            // The raw line is used with its leading spaces kept, because only list lines have
            // their indentation removed.
            paragraph.AddRange(ParseInlines(rawLine));
        }

        // Flushes text that is still open when the input ends without a trailing blank line.
        FlushParagraph(blocks, paragraph);
        return new AnnouncementMarkdownDocument(blocks.ToArray());
    }

    /// <summary>Attempts to parse the supported Markdown subset.</summary>
    /// <param name="markdown">The Markdown source text to parse.</param>
    /// <param name="document">On success, receives the parsed Markdown document.</param>
    public static bool TryParse(string? markdown, [NotNullWhen(true)] out AnnouncementMarkdownDocument? document)
    {
        // Null is reported as failure here; passing it to Parse would raise ArgumentNullException
        // rather than FormatException.
        if (markdown is null)
        {
            document = null;
            return false;
        }

        try
        {
            document = Parse(markdown);
            return true;
        }
        catch (FormatException)
        {
            // Only FormatException, which Parse raises for each rejected input, is turned into
            // false; any other exception still propagates.
            document = null;
            return false;
        }
    }

    /// <summary>Serializes a document without allowing HTML, links, or automatic text expansion.</summary>
    /// <param name="document">The document to serialize to the canonical safe Markdown subset.</param>
    public static string Serialize(AnnouncementMarkdownDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);
        // A document built directly rather than by Parse may carry a null block list; that case is
        // rejected with an ArgumentException.
        if (document.Blocks is null)
        {
            throw new ArgumentException(
                "The Markdown document must contain a block collection.",
                nameof(document));
        }

        var output = new StringBuilder();
        for (var index = 0; index < document.Blocks.Count; index++)
        {
            var block = document.Blocks[index];
            if (block is null)
            {
                throw new ArgumentException("Markdown blocks cannot be null.", nameof(document));
            }

            // Blocks are separated by a newline plus a blank line, because Parse joins adjacent
            // text lines into one paragraph and only a blank line separates two paragraphs. Two
            // list items in a row need only one newline, since each list line is its own block: a
            // paragraph followed by two items gives 'text\n\n- a\n- b'.
            if (output.Length > 0)
            {
                output.Append('\n');
                if (document.Blocks[index - 1] is not AnnouncementMarkdownListItem
                    || block is not AnnouncementMarkdownListItem)
                {
                    output.Append('\n');
                }
            }

            switch (block)
            {
                case AnnouncementMarkdownParagraph paragraph:
                    // Paragraph text that begins a line with "#" or "- " gets a leading backslash,
                    // and "1. " one before its dot ("1\. "), so it parses back as a paragraph
                    // rather than a heading or list item.
                    output.Append(EscapeBlockPrefixes(SerializeInlines(paragraph.Inlines, allowLineBreaks: true)));
                    break;
                case AnnouncementMarkdownHeading heading:
                    // Levels outside 1 to 3 have no form that Parse accepts, so they fail here
                    // instead of producing text that would not parse back.
                    if (heading.Level is < 1 or > 3)
                    {
                        throw new ArgumentOutOfRangeException(
                            nameof(document),
                            "Only H1-H3 headings are supported.");
                    }

                    output
                        .Append('#', heading.Level)
                        .Append(' ')
                        .Append(SerializeInlines(heading.Inlines, allowLineBreaks: false));
                    break;
                case AnnouncementMarkdownListItem listItem:
                    if (listItem.IndentationLevel is < 0 or > MaxIndentationLevel)
                    {
                        throw new ArgumentOutOfRangeException(
                            nameof(document),
                            $"List indentation must be between 0 and {MaxIndentationLevel}.");
                    }

                    // Level 2 writes four spaces, matching the two-spaces-per-level rule that
                    // TryReadListItem enforces.
                    output.Append(' ', listItem.IndentationLevel * SpacesPerIndentationLevel);
                    // Ordered items are always written as '1. ' because Parse discards the written
                    // number; ToPlainText works out the numbering from position instead.
                    output.Append(listItem.Kind is AnnouncementMarkdownListKind.Ordered ? "1. " : "- ");
                    output.Append(SerializeInlines(listItem.Inlines, allowLineBreaks: false));
                    break;
                // Any block type other than the three above is refused, so no unknown node is
                // written out as raw text.
                default:
                    throw new ArgumentException(
                        "Unsupported Markdown block type: " + block.GetType().Name + ".",
                        nameof(document));
            }
        }

        return output.ToString();
    }

    /// <summary>Normalizes Markdown to the canonical safe subset.</summary>
    public static string Normalize(string markdown) => Serialize(Parse(markdown));

    /// <summary>Converts the safe subset to plain text with deterministic list numbering.</summary>
    public static string ToPlainText(string markdown)
    {
        // Plain text is built from the parsed document, so the same screening and FormatException
        // rules as Parse apply.
        var document = Parse(markdown);
        var output = new StringBuilder();
        AnnouncementMarkdownBlock? previousBlock = null;
        // One counter per indentation level, at indices 0 to MaxIndentationLevel, each holding the
        // last number printed at that level.
        var listCounters = new int[MaxIndentationLevel + 1];

        foreach (var block in document.Blocks)
        {
            // Block spacing matches Serialize: a blank line between blocks, except between two
            // list items.
            if (output.Length > 0)
            {
                output.Append('\n');
                if (previousBlock is not AnnouncementMarkdownListItem
                    || block is not AnnouncementMarkdownListItem)
                {
                    output.Append('\n');
                }
            }

            if (block is AnnouncementMarkdownListItem listItem)
            {
                output.Append(' ', listItem.IndentationLevel * SpacesPerIndentationLevel);
                if (listItem.Kind is AnnouncementMarkdownListKind.Ordered)
                {
                    // A new ordered run starts whenever the previous block is not an ordered item,
                    // and all numbering is reset.
                    if (previousBlock is not AnnouncementMarkdownListItem previousList
                        || previousList.Kind is not AnnouncementMarkdownListKind.Ordered)
                    {
                        Array.Clear(listCounters);
                    }

                    // Items '1. a', '  1. b', '  1. c', '1. d' print as 1, 1, 2, 2. Items b and c
                    // count at level 1; d raises level 0 to 2 while ResetCountersAfter sets level
                    // 1 back to zero, so a later sublist starts again at 1.
                    listCounters[listItem.IndentationLevel]++;
                    ResetCountersAfter(listCounters, listItem.IndentationLevel);
                    output.Append(
                        listCounters[listItem.IndentationLevel]
                            .ToString(CultureInfo.InvariantCulture))
                        .Append(". ");
                }
                else
                {
                    // An unordered item clears every counter, so an ordered item after it starts
                    // again at 1.
                    Array.Clear(listCounters);
                    output.Append("• ");
                }
            }
            else
            {
                // Paragraphs and headings also end any numbering.
                Array.Clear(listCounters);
            }

            AppendPlainInlines(output, block.Inlines);
            previousBlock = block;
        }

        return output.ToString();
    }

    private static void AppendPlainInlines(
        StringBuilder builder,
        IReadOnlyList<AnnouncementMarkdownInline> inlines)
    {
        if (inlines is null)
        {
            throw new FormatException("Markdown inline collections cannot be null.");
        }

        foreach (var inline in inlines)
        {
            switch (inline)
            {
                // Bold and italic flags are ignored here, so '**Hi**' becomes 'Hi'.
                case AnnouncementMarkdownText text:
                    builder.Append(text.Value);
                    break;
                case AnnouncementMarkdownLineBreak:
                    builder.Append('\n');
                    break;
                default:
                    throw new FormatException("The Markdown document contains an unsupported inline node.");
            }
        }
    }

    private static string EscapeBlockPrefixes(string value)
    {
        // Each line of the serialized paragraph is checked on its own, because every line-break
        // inline became a '\n', and Parse reads each resulting line as a possible heading or list
        // marker.
        var lines = value.Split('\n');
        for (var index = 0; index < lines.Length; index++)
        {
            var line = lines[index];
            var start = 0;
            // Leading spaces are skipped because TryReadListItem also skips them; otherwise '  -
            // x' would parse back as a nested list item.
            while (start < line.Length && line[start] == ' ')
            {
                start++;
            }

            // Any run of '#' followed by a space matches, including four or more, which Parse
            // would reject outright; escaping keeps such text loadable.
            if (LooksLikeBlockPrefix(line, start))
            {
                // A backslash before a digit is no escape and would stay in the text, so an
                // ordered marker is escaped at its dot.
                var at = start;
                while (at < line.Length && char.IsAsciiDigit(line[at]))
                {
                    at++;
                }

                // '- x' becomes '\- x', '## x' becomes '\## x' and '12. x' becomes '12\. x'. Parse
                // then sees no marker, and the inline parser turns each escape back into the bare
                // character.
                lines[index] = line.Insert(at, @"\");
            }
        }

        return string.Join('\n', lines);
    }

    private static string EscapeText(string value)
    {
        // Control characters, CR, LF and bidirectional format characters are refused, so a text
        // value can never inject a line break that Parse would read as a new line.
        ValidateTextValue(value);
        var output = new StringBuilder(value.Length);
        foreach (var character in value)
        {
            // These characters would otherwise be read back as emphasis, link brackets, HTML or an
            // escape. Each one is in IsEscapable, so the inline parser removes the added backslash
            // again: 'a*b' is written as 'a\*b', and 'C:\x' as 'C:\\x'.
            var requiresEscape = character is '*' or '[' or ']' or '<' or '>'
                || character == '\\';
            if (requiresEscape)
            {
                output.Append('\\');
            }

            output.Append(character);
        }

        return output.ToString();
    }

    private static int FindClosingDelimiter(string value, int startIndex, string delimiter)
    {
        // Returns the index of the next unescaped copy of the delimiter, or -1 if there is none;
        // the loop stops once fewer characters remain than the delimiter's length.
        for (var index = startIndex; index <= value.Length - delimiter.Length; index++)
        {
            // An escape pair is stepped over as a whole, so an escaped asterisk never closes a
            // span: in '*a\*b*' the closer is the final '*'.
            if (value[index] == '\\'
                && index + 1 < value.Length
                && IsEscapable(value[index + 1]))
            {
                index++;
                continue;
            }

            if (value.AsSpan(index).StartsWith(delimiter, StringComparison.Ordinal))
            {
                return index;
            }
        }

        return -1;
    }

    private static void FlushParagraph(
        ICollection<AnnouncementMarkdownBlock> blocks,
        List<AnnouncementMarkdownInline> paragraph)
    {
        // An empty list means no paragraph is open, so repeated blank lines, or a blank line after
        // a heading, add no block.
        if (paragraph.Count is 0)
        {
            return;
        }

        // ToArray takes a snapshot before Clear empties the list, which is reused for the next
        // paragraph.
        blocks.Add(new AnnouncementMarkdownParagraph(paragraph.ToArray()));
        paragraph.Clear();
    }

    /// <summary>
    /// char.IsControl does not report these formatting characters, so they are listed separately;
    /// both ValidateSource and ValidateTextValue reject them.
    /// </summary>
    private static bool IsDangerousFormatCharacter(char character)
        => character is '\u061C'
            or '\u200E'
            or '\u200F'
            or >= '\u202A' and <= '\u202E'
            or >= '\u2066' and <= '\u2069';

    /// <summary>
    /// A backslash escapes only these characters; any other backslash, as in '\a', stays literal.
    /// ValidateSource, FindClosingDelimiter, LooksLikeInlineLink and ParseInlineRange all use this
    /// set, so they agree on what counts as escaped.
    /// </summary>
    private static bool IsEscapable(char character)
        => character is '\\' or '[' or ']' or '*' or '_' or '-' or '!' or '+'
            or '<' or '>' or '(' or ')' or '.' or '#';

    /// <summary>
    /// Matches the markers that Parse reacts to after optional leading spaces: a run of '#' then a
    /// space, '- ', or digits then '. '.
    /// </summary>
    private static bool LooksLikeBlockPrefix(string value, int startIndex)
    {
        if (startIndex >= value.Length)
        {
            return false;
        }

        if (value[startIndex] == '#')
        {
            var index = startIndex;
            while (index < value.Length && value[index] == '#')
            {
                index++;
            }

            return index > startIndex && index < value.Length && value[index] == ' ';
        }

        if (value[startIndex] == '-'
            && startIndex + 1 < value.Length
            && value[startIndex + 1] == ' ')
        {
            return true;
        }

        var digitIndex = startIndex;
        while (digitIndex < value.Length && char.IsAsciiDigit(value[digitIndex]))
        {
            digitIndex++;
        }

        // '10. x' matches, while '10.x' and '. x' do not.
        return digitIndex > startIndex
            && digitIndex + 1 < value.Length
            && value[digitIndex] == '.'
            && value[digitIndex + 1] == ' ';
    }

    private static bool LooksLikeHtml(string value, int startIndex)
    {
        // A '<' counts as markup only when a '>' appears anywhere later in the text and the next
        // character, after an optional '/', is an ASCII letter, '!' or '?'. So '<b>', '</p>' and
        // '<!-- -->' are rejected, while 'a < b' and '<3 >' pass.
        if (startIndex + 1 >= value.Length || value.IndexOf('>', startIndex + 1) < 0)
        {
            return false;
        }

        var next = startIndex + 1;
        if (value[next] == '/')
        {
            next++;
        }

        return next < value.Length
            && (char.IsAsciiLetter(value[next]) || value[next] is '!' or '?');
    }

    private static bool LooksLikeInlineLink(string value, int openBracketIndex)
    {
        // Finds the first unescaped ']' after the '[' and reports a link when it is followed by
        // '(', ':' or '['. '[x](y)', '[x]: y' and '[x][y]' are rejected, while '[x]' or a '[' with
        // no ']' pass.
        for (var index = openBracketIndex + 1; index < value.Length; index++)
        {
            if (value[index] == '\\'
                && index + 1 < value.Length
                && IsEscapable(value[index + 1]))
            {
                index++;
                continue;
            }

            if (value[index] != ']')
            {
                continue;
            }

            var next = index + 1;
            return next < value.Length && value[next] is '(' or ':' or '[';
        }

        return false;
    }

    private static bool LooksLikeUnsupportedHeading(string value)
    {
        var headingLevel = 0;
        // Counts '#' from the first column only, so an indented run is never reported.
        while (headingLevel < value.Length && value[headingLevel] == '#')
        {
            headingLevel++;
        }

        return headingLevel > 3 && headingLevel < value.Length && value[headingLevel] == ' ';
    }

    /// <summary>
    /// CRLF is replaced first; replacing lone CR first would turn each CRLF into two newlines,
    /// adding a blank line that splits paragraphs.
    /// </summary>
    private static string NormalizeLineEndings(string value)
        => value.Replace("\r\n", "\n", StringComparison.Ordinal).Replace('\r', '\n');

    private static IReadOnlyList<AnnouncementMarkdownInline> ParseInlines(string value)
    {
        var inlines = new List<AnnouncementMarkdownInline>();
        // Top-level text starts with no emphasis; nested delimiters add bold or italic in
        // recursive calls.
        ParseInlineRange(value, inlines, bold: false, italic: false);
        return inlines.ToArray();
    }

    /// <summary>
    /// Collects text into runs and recurses into each matched emphasis span, adding the span's
    /// flags to the inherited ones: '**a *b* c**' gives bold 'a ', bold italic 'b' and bold ' c'.
    /// </summary>
    private static void ParseInlineRange(
        string value,
        List<AnnouncementMarkdownInline> result,
        bool bold,
        bool italic)
    {
        var plainText = new StringBuilder();
        var index = 0;
        while (index < value.Length)
        {
            var current = value[index];
            // An escaped character is copied without its backslash and can never start a
            // delimiter.
            if (current == '\\' && index + 1 < value.Length && IsEscapable(value[index + 1]))
            {
                plainText.Append(value[index + 1]);
                index += 2;
                continue;
            }

            string? delimiter = null;
            var nextBold = false;
            var nextItalic = false;
            // Longer delimiters are tried first, so '***' opens bold italic rather than bold
            // followed by a stray '*'.
            if (value.AsSpan(index).StartsWith("***", StringComparison.Ordinal))
            {
                delimiter = "***";
                nextBold = true;
                nextItalic = true;
            }
            else if (value.AsSpan(index).StartsWith("**", StringComparison.Ordinal))
            {
                delimiter = "**";
                nextBold = true;
            }
            else if (current == '*')
            {
                delimiter = "*";
                nextItalic = true;
            }

            if (delimiter is not null)
            {
                // Only the same delimiter closes a span, and the span must hold at least one
                // character. Otherwise only the current '*' is kept as text and the next character
                // gets its own try, so '**a' and '****' stay literal.
                var closeIndex = FindClosingDelimiter(value, index + delimiter.Length, delimiter);
                if (closeIndex > index + delimiter.Length)
                {
                    // Text collected before the span is emitted with the outer style before the
                    // span's own runs are added.
                    FlushText(result, plainText, bold, italic);
                    ParseInlineRange(
                        value.Substring(index + delimiter.Length, closeIndex - index - delimiter.Length),
                        result,
                        bold || nextBold,
                        italic || nextItalic);
                    index = closeIndex + delimiter.Length;
                    continue;
                }
            }

            plainText.Append(current);
            index++;
        }

        // Any remaining text is emitted with this level's style.
        FlushText(result, plainText, bold, italic);
    }

    /// <summary>
    /// Groups consecutive text values of the same style into one run and wraps it in the matching
    /// delimiter. Bold 'a', bold 'b', italic 'c' becomes '**ab***c*', which Parse reads back as
    /// bold 'ab' and italic 'c'.
    /// </summary>
    private static string SerializeInlines(
        IReadOnlyList<AnnouncementMarkdownInline> inlines,
        bool allowLineBreaks)
    {
        if (inlines is null)
        {
            throw new ArgumentException("Markdown inline collections cannot be null.", nameof(inlines));
        }

        var builder = new StringBuilder();
        var pendingText = new StringBuilder();
        var pendingBold = false;
        var pendingItalic = false;

        void FlushPendingText()
        {
            if (pendingText.Length is 0)
            {
                return;
            }

            var escaped = EscapeText(pendingText.ToString());
            var delimiter = pendingBold
                ? pendingItalic ? "***" : "**"
                : pendingItalic ? "*" : string.Empty;
            builder.Append(delimiter).Append(escaped).Append(delimiter);
            pendingText.Clear();
        }

        foreach (var inline in inlines)
        {
            switch (inline)
            {
                case AnnouncementMarkdownText text:
                    var value = text.Value
                        ?? throw new ArgumentException("Markdown text values cannot be null.", nameof(inlines));
                    ValidateTextValue(value);
                    // Empty values are dropped, so they neither produce empty delimiter pairs such
                    // as '****' nor split a run.
                    if (value.Length is 0)
                    {
                        break;
                    }

                    // A change of style closes the pending run; the flags are then taken from this
                    // value.
                    if (pendingText.Length > 0
                        && (pendingBold != text.Bold || pendingItalic != text.Italic))
                    {
                        FlushPendingText();
                    }

                    pendingBold = text.Bold;
                    pendingItalic = text.Italic;
                    pendingText.Append(value);
                    break;
                case AnnouncementMarkdownLineBreak:
                    // Parse reads headings and list items as single lines, so a line break inside
                    // them has no Markdown form.
                    if (!allowLineBreaks)
                    {
                        throw new ArgumentException(
                            "Line breaks are supported only inside paragraph blocks.",
                            nameof(inlines));
                    }

                    // The pending run is closed before the newline so emphasis never spans lines,
                    // matching Parse's handling of each line separately.
                    FlushPendingText();
                    builder.Append('\n');
                    break;
                default:
                    throw new ArgumentException(
                        "The Markdown document contains an unsupported inline node.",
                        nameof(inlines));
            }
        }

        FlushPendingText();
        return builder.ToString();
    }

    /// <summary>
    /// Sets every level deeper than the given one to zero, so a sublist that follows a shallower
    /// item restarts at 1.
    /// </summary>
    private static void ResetCountersAfter(int[] counters, int indentationLevel)
    {
        for (var index = indentationLevel + 1; index < counters.Length; index++)
        {
            counters[index] = 0;
        }
    }

    /// <summary>
    /// Clears the builder for the caller and merges with the previous run when the style matches,
    /// so '**a****b**' becomes one bold 'ab' instead of two runs.
    /// </summary>
    private static void FlushText(
        List<AnnouncementMarkdownInline> result,
        StringBuilder text,
        bool bold,
        bool italic)
    {
        if (text.Length is 0)
        {
            return;
        }

        var value = text.ToString();
        text.Clear();
        if (result.LastOrDefault() is AnnouncementMarkdownText previous
            && previous.Bold == bold
            && previous.Italic == italic)
        {
            result[^1] = previous with { Value = previous.Value + value };
            return;
        }

        result.Add(new AnnouncementMarkdownText(value, bold, italic));
    }

    /// <summary>
    /// Counts '#' from the first column, so an indented '  # x' is not a heading. Exactly one space
    /// is consumed after the markers: '##  Hi' gives level 2 with content ' Hi'. The level is reset
    /// to 0 on failure.
    /// </summary>
    private static bool TryReadHeading(string line, out int headingLevel, [NotNullWhen(true)] out string? content)
    {
        headingLevel = 0;
        while (headingLevel < line.Length && line[headingLevel] == '#')
        {
            headingLevel++;
        }

        if (headingLevel is < 1 or > 3 || headingLevel >= line.Length || line[headingLevel] != ' ')
        {
            headingLevel = 0;
            content = null;
            return false;
        }

        content = line[(headingLevel + 1)..];
        return true;
    }

    /// <summary>
    /// Recognizes '- ', or one or more digits followed by '. ', after leading spaces; the number
    /// itself is dropped.
    /// </summary>
    private static bool TryReadListItem(
        string line,
        out AnnouncementMarkdownListKind kind,
        out int indentationLevel,
        [NotNullWhen(true)] out string? content)
    {
        var index = 0;
        while (index < line.Length && line[index] == ' ')
        {
            index++;
        }

        int contentStart;
        if (index + 1 < line.Length && line[index] == '-' && line[index + 1] == ' ')
        {
            kind = AnnouncementMarkdownListKind.Unordered;
            contentStart = index + 2;
        }
        else
        {
            var digitIndex = index;
            while (digitIndex < line.Length && char.IsAsciiDigit(line[digitIndex]))
            {
                digitIndex++;
            }

            if (digitIndex == index || digitIndex + 1 >= line.Length
                || line[digitIndex] != '.' || line[digitIndex + 1] != ' ')
            {
                kind = AnnouncementMarkdownListKind.Unordered;
                indentationLevel = 0;
                content = null;
                return false;
            }

            kind = AnnouncementMarkdownListKind.Ordered;
            contentStart = digitIndex + 2;
        }

        // Indentation is checked only once a marker is found, so indented paragraph text may use
        // any number of spaces, but '   - x' with three spaces throws.
        if (index % SpacesPerIndentationLevel is not 0)
        {
            throw new FormatException(
                "List indentation must use groups of two spaces.");
        }

        // Four spaces give level 2; eight spaces give level 4 and throw.
        indentationLevel = index / SpacesPerIndentationLevel;
        if (indentationLevel > MaxIndentationLevel)
        {
            throw new FormatException(
                $"List indentation cannot exceed {MaxIndentationLevel} levels.");
        }

        content = line[contentStart..];
        return true;
    }

    /// <summary>
    /// Tabs and other control characters fail through char.IsControl; only CR and LF are let
    /// through.
    /// </summary>
    private static void ValidateSource(string value)
    {
        for (var index = 0; index < value.Length; index++)
        {
            var character = value[index];
            if (character is '\n' or '\r')
            {
                continue;
            }

            if (char.IsControl(character) || IsDangerousFormatCharacter(character))
            {
                throw new FormatException(
                    "Announcement Markdown contains an unsafe control character.");
            }

            // Skipping the escaped character lets '\<b>' and '\[x](y)' through as literal text.
            if (character == '\\' && index + 1 < value.Length && IsEscapable(value[index + 1]))
            {
                index++;
                continue;
            }

            if (character == '<' && LooksLikeHtml(value, index))
            {
                throw new FormatException(
                    "Raw HTML and automatic links are not supported.");
            }

            if (character == '[' && LooksLikeInlineLink(value, index))
            {
                throw new FormatException(
                    "Markdown links and images are not supported.");
            }
        }
    }

    /// <summary>
    /// Unlike ValidateSource, this also refuses CR and LF, and it throws ArgumentException because
    /// it runs on caller-supplied documents during serialization.
    /// </summary>
    private static void ValidateTextValue(string value)
    {
        foreach (var character in value)
        {
            if (character is '\n' or '\r' || char.IsControl(character)
                || IsDangerousFormatCharacter(character))
            {
                throw new ArgumentException(
                    "Markdown text contains an unsafe control character.",
                    nameof(value));
            }
        }
    }
}
