/*
 * Maps an entry selected in a document outline to a caret position inside a rendered FlowDocument.
 * The document's blocks are walked recursively through sections and list items, collecting in
 * document order one target per heading paragraph, plus the headings found by re-parsing raw
 * Markdown paragraphs. The selected item's outline index is tried first and accepted only if that
 * target has the same level and title. Otherwise the nth target with that level and title is used,
 * where n counts equal entries in the outline up to the selection. If nothing matches, the
 * document start is returned together with false.
 */
using System.Windows.Documents;
using CalleVia.Models;

namespace CalleVia.Services;

internal static class VisualOutlineNavigation
{
    public static bool TryFindTarget(FlowDocument document, IReadOnlyList<DocumentOutlineItem> outline, DocumentOutlineItem selectedItem, out TextPointer target)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(outline);
        ArgumentNullException.ThrowIfNull(selectedItem);

        var targets = new List<VisualOutlineTarget>();
        AppendTargets(document.Blocks, targets);

        var outlineIndex = IndexOf(outline, selectedItem);
        // The index shortcut assumes targets line up one-to-one with outline entries; the title
        // and level check rejects it when the two lists have drifted apart.
        if (outlineIndex >= 0 && outlineIndex < targets.Count && IsSemanticMatch(targets[outlineIndex], selectedItem))
        {
            target = targets[outlineIndex].Position;
            return true;
        }

        // Example: an outline has level-2 "Intro" at indices 1 and 4 and index 4 is selected, so
        // the count is 2, one match is skipped, and the second matching target is chosen; an item
        // missing from the outline takes the first match.
        var selectedOccurrence = outlineIndex < 0
            ? 1
            : outline.Take(outlineIndex + 1).Count(item => IsSemanticMatch(item, selectedItem));
        var fallback = targets
            .Where(candidate => IsSemanticMatch(candidate, selectedItem))
            .Skip(Math.Max(0, selectedOccurrence - 1))
            .FirstOrDefault();
        // FirstOrDefault on this struct yields a default whose Position is null when no candidate
        // matches.
        if (fallback.Position is not null)
        {
            target = fallback.Position;
            return true;
        }

        // The caller still receives a usable pointer even when the method returns false.
        target = document.ContentStart;
        return false;
    }

    private static void AppendTargets(BlockCollection blocks, List<VisualOutlineTarget> targets)
    {
        foreach (var block in blocks)
        {
            switch (block)
            {
                // Paragraphs tagged with other kinds, untagged paragraphs, and other block types
                // add no targets.
                case Paragraph paragraph when paragraph.Tag is MarkdownVisualElementMetadata { Kind: MarkdownVisualElementKind.RawMarkdownBlock }:
                    AppendRawMarkdownTargets(paragraph, targets);
                    break;
                case Paragraph paragraph when paragraph.Tag is MarkdownVisualElementMetadata { Kind: MarkdownVisualElementKind.Heading } metadata:
                    // The heading text is collapsed to single spaces so that it compares ordinally
                    // with outline titles, and the position moves forward to the first insertion
                    // point so the caret lands inside the text.
                    targets.Add(new VisualOutlineTarget(
                        NormalizeWhitespace(new TextRange(paragraph.ContentStart, paragraph.ContentEnd).Text),
                        metadata.Level,
                        GetInsertionPosition(paragraph.ContentStart, LogicalDirection.Forward)));
                    break;
                case Section section:
                    AppendTargets(section.Blocks, targets);
                    break;
                case List list:
                    foreach (var listItem in list.ListItems)
                    {
                        AppendTargets(listItem.Blocks, targets);
                    }

                    break;
            }
        }
    }

    private static void AppendRawMarkdownTargets(Paragraph paragraph, List<VisualOutlineTarget> targets)
    {
        var source = new TextRange(paragraph.ContentStart, paragraph.ContentEnd).Text;
        if (string.IsNullOrWhiteSpace(source))
        {
            return;
        }

        var analysis = new MarkdownAnalysisService();
        foreach (var item in analysis.GetOutline(source))
        {
            // Outline line numbers count from 1 within this paragraph's own text, not within the
            // whole document.
            var characterOffset = GetLineStartOffset(source, item.LineNumber);
            targets.Add(new VisualOutlineTarget(
                item.Title,
                item.Level,
                GetTextPosition(paragraph, characterOffset)));
        }
    }

    /// <summary>
    /// Walks the text runs and subtracts each run's length, skipping over element boundaries.
    /// Example: with runs "ab" and "cde", offset 3 exceeds 2, leaving 1, so the result is one
    /// character into "cde". An offset past all the text yields the last insertion position.
    /// </summary>
    private static TextPointer GetTextPosition(Paragraph paragraph, int characterOffset)
    {
        var remainingOffset = Math.Max(0, characterOffset);
        var pointer = paragraph.ContentStart;
        while (pointer.CompareTo(paragraph.ContentEnd) < 0)
        {
            if (pointer.GetPointerContext(LogicalDirection.Forward) is TextPointerContext.Text)
            {
                var runText = pointer.GetTextInRun(LogicalDirection.Forward);
                // Using <= places an offset that equals a run's length at the end of that run, not
                // at the start of the next one.
                if (remainingOffset <= runText.Length)
                {
                    return GetInsertionPosition(pointer.GetPositionAtOffset(remainingOffset, LogicalDirection.Forward) ?? pointer, LogicalDirection.Forward);
                }

                remainingOffset -= runText.Length;
                pointer = pointer.GetPositionAtOffset(runText.Length, LogicalDirection.Forward) ?? pointer;
                continue;
            }

            pointer = pointer.GetNextContextPosition(LogicalDirection.Forward) ?? paragraph.ContentEnd;
        }

        return GetInsertionPosition(paragraph.ContentEnd, LogicalDirection.Backward);
    }

    private static TextPointer GetInsertionPosition(TextPointer position, LogicalDirection direction)
    {
        return position.GetInsertionPosition(direction) ?? position;
    }

    private static int GetLineStartOffset(string source, int lineNumber)
    {
        if (lineNumber <= 1)
        {
            return 0;
        }

        var currentLine = 1;
        for (var index = 0; index < source.Length; index++)
        {
            if (source[index] == '\r')
            {
                if (index + 1 < source.Length && source[index + 1] == '\n')
                {
                    index++;
                }

                currentLine++;
            }
            else if (source[index] == '\n')
            {
                currentLine++;
            }

            if (currentLine == lineNumber)
            {
                return index + 1;
            }
        }

        return source.Length;
    }

    /// <summary>
    /// Returns the first index that is the same reference or equal by ==, and -1 if there is none.
    /// </summary>
    private static int IndexOf(IReadOnlyList<DocumentOutlineItem> outline, DocumentOutlineItem selectedItem)
    {
        for (var index = 0; index < outline.Count; index++)
        {
            if (ReferenceEquals(outline[index], selectedItem) || outline[index] == selectedItem)
            {
                return index;
            }
        }

        return -1;
    }

    private static bool IsSemanticMatch(VisualOutlineTarget candidate, DocumentOutlineItem item)
    {
        return candidate.Level == item.Level &&
               string.Equals(candidate.Title, item.Title, StringComparison.Ordinal);
    }

    private static bool IsSemanticMatch(DocumentOutlineItem candidate, DocumentOutlineItem item)
    {
        return candidate.Level == item.Level &&
               string.Equals(candidate.Title, item.Title, StringComparison.Ordinal);
    }

    private static string NormalizeWhitespace(string value)
    {
        // A null separator array splits on any whitespace, so tabs, line breaks and repeated
        // spaces each become one space, and leading and trailing whitespace is dropped.
        return string.Join(' ', value.Split(default(char[]?), StringSplitOptions.RemoveEmptyEntries));
    }

    private readonly record struct VisualOutlineTarget(string Title, int Level, TextPointer Position);
}
