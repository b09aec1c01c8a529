/*
 * Converts plain text into a WPF FlowDocument with one paragraph per line, recording each line's
 * terminator so it can be written back. Create tags each paragraph with its newline and tags the
 * document with the first newline found. Serialize and GetTextOffsets read those tags to rebuild
 * the text and to map FlowDocument symbol offsets to character offsets in that rebuilt text.
 * IsLiteral recognises documents built here by the type of their tag.
 */
using System.Text;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace CalleVia.Services;

internal static class PlainTextVisualDocument
{
    /// <summary>
    /// Font size and line height scale together, so a zoomScale of 2 gives 32 and 51.2.
    /// </summary>
    internal static FlowDocument Create(string source, double zoomScale = 1d)
    {
        var document = new FlowDocument
        {
            PagePadding = new Thickness(0),
            ColumnWidth = double.PositiveInfinity,
            Background = Brushes.Transparent,
            FontSize = 16d * zoomScale,
            LineHeight = 25.6 * zoomScale
        };
        document.SetResourceReference(TextElement.FontFamilyProperty, "FontFamily.Body");

        // Stays null when the text has no line breaks, and then Environment.NewLine is used.
        string? preferredNewline = null;
        var start = 0;
        while (true)
        {
            // Each pass takes one line. The last pass always adds a paragraph, so empty input, or
            // input ending in a newline, yields an empty final paragraph.
            var separator = source.AsSpan(start).IndexOfAny('\r', '\n');
            var paragraph = new Paragraph { Margin = new Thickness(0) };
            if (separator < 0)
            {
                if (start < source.Length)
                {
                    paragraph.Inlines.Add(new Run(source[start..]));
                }

                document.Blocks.Add(paragraph);
                break;
            }

            if (separator > 0)
            {
                paragraph.Inlines.Add(new Run(source.Substring(start, separator)));
            }

            // The index was relative to start; this converts it to an index into source.
            separator += start;
            // CR followed by LF is one terminator, so "a\r\nb" gives two paragraphs, not three. A
            // CR at the very end stays "\r".
            var newline = source[separator] == '\n'
                ? "\n"
                : separator + 1 < source.Length && source[separator + 1] == '\n'
                    ? "\r\n"
                    : "\r";
            paragraph.Tag = newline;
            preferredNewline ??= newline;
            document.Blocks.Add(paragraph);
            start = separator + newline.Length;
        }

        // The private record type marks the document as built here, which IsLiteral checks.
        document.Tag = new NewlinePreference(preferredNewline ?? Environment.NewLine);
        return document;
    }

    internal static bool IsLiteral(FlowDocument document) =>
        document.Tag is NewlinePreference;

    /// <summary>
    /// A paragraph's own tagged terminator goes between it and the next paragraph, and untagged
    /// paragraphs get the preferred newline. No terminator follows the last block, which matches
    /// the empty paragraph Create adds after a trailing newline.
    /// </summary>
    internal static string Serialize(FlowDocument document)
    {
        var newline = (document.Tag as NewlinePreference)?.Value ?? Environment.NewLine;
        var text = new StringBuilder();
        foreach (var block in document.Blocks)
        {
            var paragraph = new TextRange(block.ContentStart, block.ContentEnd).Text;
            text.Append(paragraph.ReplaceLineEndings(newline));
            if (block.NextBlock is not null)
            {
                text.Append(block.Tag is string preserved &&
                    preserved is "\r\n" or "\n" or "\r"
                    ? preserved
                    : newline);
            }
        }

        return text.ToString();
    }

    /// <summary>
    /// Walks the blocks in order and adds up the text length Serialize would emit before each
    /// requested position.
    /// </summary>
    internal static Dictionary<int, int> GetTextOffsets(
        FlowDocument document,
        IEnumerable<int> positions)
    {
        var newline = (document.Tag as NewlinePreference)?.Value ?? Environment.NewLine;
        // Sorting lets one forward pass answer every position. Duplicates are removed because
        // Dictionary.Add throws on a repeated key.
        var requested = positions.Distinct().Order().ToArray();
        var result = new Dictionary<int, int>(requested.Length);
        var requestedIndex = 0;
        var serializedOffset = 0;

        foreach (var block in document.Blocks)
        {
            var blockContentStartOffset = document.ContentStart.GetOffsetToPosition(block.ContentStart);
            var blockContentEndOffset = document.ContentStart.GetOffsetToPosition(block.ContentEnd);

            // Positions up to the block's content start map to the offset where that block's text
            // begins.
            while (requestedIndex < requested.Length && requested[requestedIndex] <= blockContentStartOffset)
            {
                result.Add(requested[requestedIndex++], serializedOffset);
            }

            var blockStart = block.ContentStart;
            while (requestedIndex < requested.Length && requested[requestedIndex] <= blockContentEndOffset)
            {
                var documentPosition = document.ContentStart.GetPositionAtOffset(requested[requestedIndex]);
                // Each range spans only from the previous position, so the lengths accumulate
                // without overlap.
                serializedOffset += new TextRange(blockStart, documentPosition).Text.ReplaceLineEndings(newline).Length;
                result.Add(requested[requestedIndex++], serializedOffset);
                blockStart = documentPosition;
            }

            // Returns early once every position is mapped, skipping the remaining blocks.
            if (requestedIndex == requested.Length)
            {
                return result;
            }

            serializedOffset += new TextRange(blockStart, block.ContentEnd)
                .Text.ReplaceLineEndings(newline).Length;
            if (block.NextBlock is not null)
            {
                // Adds the same terminator length Serialize writes, for example 2 for "\r\n".
                serializedOffset += block.Tag is string preserved &&
                    preserved is "\r\n" or "\n" or "\r"
                    ? preserved.Length
                    : newline.Length;
            }
        }

        // Remaining positions up to the document end map to the total length; positions beyond the
        // end are left out of the result.
        var documentEndOffset = document.ContentStart.GetOffsetToPosition(document.ContentEnd);
        while (requestedIndex < requested.Length && requested[requestedIndex] <= documentEndOffset)
        {
            result.Add(requested[requestedIndex++], serializedOffset);
        }

        return result;
    }

    private sealed record NewlinePreference(string Value);
}
