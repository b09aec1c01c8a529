/*
 * Maps the paragraphs of a WPF FlowDocument to plain-text search segments and back to exact
 * document positions, so matches can be selected and replaced. Paragraphs come from a recursive
 * walk through sections, lists and tables. The zero-based place of a paragraph in that walk
 * becomes its segment key "prefix:n", so CreateSegments, TrySelect and Replace agree only while
 * the paragraph order stays the same. A paragraph's text joins its runs and writes each LineBreak
 * as one '\n', and CreateParagraphText, CreateParagraphProjection and ProjectRuns must all keep
 * that offset scheme. Selection and replacement re-read the text and reject a locator or hit whose
 * text no longer matches.
 */
using CalleVia.Editor;
using CalleVia.Models;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Threading;
namespace CalleVia.Services;

public static class FlowDocumentSearchMap
{
    // One immutable projection and its exact LogicalDirection.Forward TextPointer boundaries.
    private sealed record ParagraphProjection(string Text, IReadOnlyList<TextPointer> Boundaries);
    /// <summary>
    /// Default key prefix for CreateSegments. TrySelect reads only the ordinal after the last
    /// colon, so any prefix selects. Replace compares whole keys, so it needs the prefix the hit's
    /// segments were created with.
    /// </summary>
    public const string DefaultSegmentKeyPrefix = "flow-paragraph";

    // Create in document order. One paragraph is one segment.
    public static IReadOnlyList<DocumentSearchTextSegment> CreateSegments(
        FlowDocument document, EditorMode navigationMode = EditorMode.Visual,
        string segmentKeyPrefix = DefaultSegmentKeyPrefix)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentException.ThrowIfNullOrWhiteSpace(segmentKeyPrefix);
        // Enum.IsDefined rejects a number cast to EditorMode that has no named value.
        if (!Enum.IsDefined(navigationMode)) throw new ArgumentOutOfRangeException(nameof(navigationMode));
        // Blocks/paragraphs are dependency-objects.
        EnsureDispatcherAccess(document);
        // One walk supplies every segment's index, key and label. The label is one-based, so index
        // 0 becomes "Paragraph 1", while the key stays zero-based.
        var paragraphs = EnumerateParagraphs(document.Blocks).ToArray();
        var segments = new DocumentSearchTextSegment[paragraphs.Length];
        for (var index = 0; index < paragraphs.Length; index++)
            segments[index] = new DocumentSearchTextSegment(
                CreateSegmentKey(segmentKeyPrefix, index), CreateParagraphText(paragraphs[index]),
                $"Paragraph {index + 1}", navigationMode, index, 1, 1);
        return Array.AsReadOnly(segments);
    }

    // A locator selects only its embedded dispatcher-owned coordinates.
    // Bounds checking and pointer-document checking prevent stale/foreign use.
    public static bool TrySelect(RichTextBox editor, DocumentTextSearchLocator locator, bool focus = true)
    {
        ArgumentNullException.ThrowIfNull(editor);
        ArgumentNullException.ThrowIfNull(locator);
        EnsureDispatcherAccess(editor);
        // The key's prefix is not compared here, so "other:2" selects the third paragraph of this
        // editor.
        if (!TryReadParagraphOrdinal(locator.SegmentKey, out var paragraphOrdinal)) return false;
        // Walks the same order as CreateSegments. An ordinal past the last paragraph yields null,
        // and the call returns false.
        var paragraph = EnumerateParagraphs(editor.Document.Blocks).Skip(paragraphOrdinal).FirstOrDefault();
        if (paragraph is null) return false;
        // Recompute and compare expected text before selecting the exact pointers.
        var projection = CreateParagraphProjection(paragraph);
        // The second test subtracts rather than adds, so Offset + Length is never formed before it
        // is known to fit. With text length 5, offset 3 and length 3, it fails because 3 > 2.
        if (locator.Offset > projection.Text.Length
            || locator.Length > projection.Text.Length - locator.Offset
            || !projection.Text.AsSpan(locator.Offset, locator.Length).SequenceEqual(locator.ExpectedText.AsSpan()))
            return false;
        // Boundaries has Text.Length + 1 entries, so Offset + Length may equal the text length.
        // For "ab", LineBreak, "c" the text is "ab\nc" with five pointers, and offset 2 with
        // length 1 selects from just before the LineBreak to the start of "c".
        var start = projection.Boundaries[locator.Offset]; var end = projection.Boundaries[checked(locator.Offset + locator.Length)];
        if (start.CompareTo(end) > 0) return false;
        editor.Selection.Select(start, end);
        paragraph.BringIntoView();
        if (focus) editor.Focus();
        return true;
    }

    // Enumerates paragraphs in document order.
    internal static IReadOnlyList<Paragraph> EnumerateParagraphsForTest(FlowDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);
        EnsureDispatcherAccess(document);
        return EnumerateParagraphs(document.Blocks).ToArray();
    }

    // Snapshot of the paragraphs in document order.
    internal static Paragraph[] SnapshotParagraphs(FlowDocument document)
        => EnumerateParagraphs(document.Blocks).ToArray();

    // Immutable projection of dispatcher paragraph.
    internal static string ProjectParagraphText(Paragraph paragraph) => CreateParagraphText(paragraph);

    // Returns the exact pointers only while the paragraph still holds the expected text.
    internal static IReadOnlyList<TextPointer>? ProjectParagraphBoundaries(Paragraph paragraph, string expected)
    {
        var projection = CreateParagraphProjection(paragraph);
        return !string.Equals(projection.Text, expected, StringComparison.Ordinal) ? null : projection.Boundaries;
    }

    // Top-level replacement. It validates the hit/content, plans every
    // replacement-intersecting run, and only then mutates in one block.
    internal static DocumentReplaceResult Replace(
        RichTextBox editor, string keyPrefix, string query, string replacement, DocumentSearchHit? hit)
    {
        EnsureDispatcherAccess(editor);
        if (editor.IsReadOnly) return new DocumentReplaceResult(0, 0, "Read-only editor");
        // Edits are only collected during the scan and applied after it, so every early return
        // leaves the document unchanged.
        var edits = new List<(Run Run, string NewText)>();
        var replaced = 0; var skipped = 0; var paragraphOrdinal = 0; var found = false;
        foreach (var paragraph in EnumerateParagraphs(editor.Document.Blocks))
        {
            // The ordinal increments for every paragraph, including ones skipped below, so keys
            // keep CreateSegments' numbering.
            var segmentKey = CreateSegmentKey(keyPrefix, paragraphOrdinal++);
            // With a hit, only the paragraph whose key equals the hit locator's key is searched. A
            // locator that is not a DocumentTextSearchLocator matches no paragraph and ends in the
            // refresh message.
            if (hit is not null && (hit.Locator as DocumentTextSearchLocator)?.SegmentKey != segmentKey) continue;
            var source = CreateParagraphText(paragraph);
            var isThematicBreak = paragraph.Tag is MarkdownVisualElementMetadata { Kind: MarkdownVisualElementKind.ThematicBreak };
            List<(Run Run, int Start, int End)>? runs = null;
            Dictionary<Run, List<(int Start, int Length, string Text)>>? spansByRun = null;
            var cursor = 0;
            foreach (var offset in DocumentTextReplacer.Offsets(source, segmentKey, query, hit))
            {
                found = true;
                // A match that already reads as the replacement is left alone and counted neither
                // as replaced nor as skipped. It still marks the hit as found.
                if (source.AsSpan(offset, query.Length).SequenceEqual(replacement.AsSpan())) continue;
                runs ??= ProjectRuns(paragraph);
                var end = offset + query.Length;
                while (cursor < runs.Count && runs[cursor].End <= offset) cursor++;
                var next = cursor; var position = offset;
                var writable = !isThematicBreak;
                // A match is writable only if consecutive runs cover it without a gap and none is
                // a task marker. With runs "ab" [0,2) and "cd" [3,5) around a LineBreak, "b\nc" at
                // offset 1 stops at position 2 while the next run starts at 3, so it is skipped.
                while (writable && position < end && next < runs.Count)
                {
                    var run = runs[next++];
                    writable = run.Start <= position
                        && run.Run.Tag is not MarkdownVisualElementMetadata { Kind: MarkdownVisualElementKind.TaskMarker };
                    position = Math.Min(end, run.End);
                }
                if (!writable || position != end) { skipped++; continue; }
                // Counts across all paragraphs in long arithmetic. With a replacement 100
                // characters longer than the query, the 160,001st match gives 16,000,100 and
                // returns zero counts before any edit. Shrinking replacements never trip it.
                if ((long)(replaced + 1) * (replacement.Length - query.Length) > 16_000_000)
                    return new(0, 0, "Replacement would add over 16 million characters. Use a narrower search.");
                spansByRun ??= [];
                // The replacement goes into the first run touched, so it takes that run's
                // formatting, and the covered parts of later runs are deleted. For runs "He" [0,2)
                // and "llo" [2,5) with "ello" at 1, "He" gets (1, 1, replacement) and "llo" gets
                // (0, 3, "").
                for (var index = cursor; index < next; index++)
                {
                    var (run, runStart, runEnd) = runs[index];
                    var localStart = Math.Max(offset, runStart) - runStart;
                    var localLength = Math.Min(runEnd, end) - runStart - localStart;
                    if (!spansByRun.TryGetValue(run, out var spans)) spansByRun.Add(run, spans = []);
                    spans.Add((localStart, localLength, index == cursor ? replacement : string.Empty));
                }
                replaced++;
            }
            // Each run's spans are spliced in the order they were added. Because the offsets
            // ascend, that order runs left to right, as the `at` cursor needs.
            if (spansByRun is not null) foreach (var (run, spans) in spansByRun)
            {
                var oldText = run.Text; var changed = new StringBuilder(oldText.Length);
                var at = 0;
                foreach (var (start, length, replacementText) in spans)
                {
                    changed.Append(oldText, at, start - at).Append(replacementText);
                    at = start + length;
                }
                edits.Add((run, changed.Append(oldText, at, oldText.Length - at).ToString()));
            }
        }
        // A hit whose paragraph no longer contains any match is reported as stale with one skip.
        if (hit is not null && !found) return new(0, 1, "The text has changed. Refresh the results.");
        if (edits.Count > 0)
        {
            editor.ApplyTemplate();
            // Groups all planned run edits, from every paragraph, into a single change.
            using (editor.DeclareChangeBlock())
                foreach (var (run, changed) in edits)
                {
                    var oldLength = run.Text.Length;
                    // New text is inserted at the run's start. The old characters, now all after
                    // it, are then removed backward from ContentEnd by their original count, so
                    // the text is swapped inside the same Run.
                    if (changed.Length > 0) run.ContentStart.InsertTextInRun(changed);
                    if (oldLength > 0) run.ContentEnd.DeleteTextInRun(-oldLength);
                }
        }
        return new(replaced, skipped, skipped > 0 ? "Some matches include protected document elements." : null);
    }

    private static List<(Run Run, int Start, int End)> ProjectRuns(Paragraph paragraph)
    {
        var result = new List<(Run, int, int)>(); var offset = 0;
        // Run ranges use CreateParagraphText offsets: text adds its length, and a LineBreak's end
        // adds one. This leaves a one-character gap between the runs on either side of a break.
        for (var position = paragraph.ContentStart; position.CompareTo(paragraph.ContentEnd) < 0;)
        {
            var context = position.GetPointerContext(LogicalDirection.Forward);
            if (context == TextPointerContext.Text && position.Parent is Run run)
            {
                var length = position.GetTextRunLength(LogicalDirection.Forward);
                result.Add((run, offset, offset + length)); offset += length;
            }
            else if (context == TextPointerContext.ElementEnd && position.GetAdjacentElement(LogicalDirection.Forward) is LineBreak) offset++;
            // A null next position falls back to ContentEnd, which ends the loop.
            position = position.GetNextContextPosition(LogicalDirection.Forward) ?? paragraph.ContentEnd;
        }
        return result;
    }

    // LineBreak contributes exact `\n` without serializing.
    private static ParagraphProjection CreateParagraphProjection(Paragraph paragraph)
    {
        // Boundaries[i] is the pointer before character i. When text begins, the last pointer is
        // moved to the text's own start, so the boundary sits just before that text rather than at
        // an earlier element edge.
        var text = new StringBuilder(); var boundaries = new List<TextPointer> { paragraph.ContentStart };
        for (var position = paragraph.ContentStart; position.CompareTo(paragraph.ContentEnd) < 0;)
        {
            var context = position.GetPointerContext(LogicalDirection.Forward);
            if (context == TextPointerContext.Text)
            {
                var value = position.GetTextInRun(LogicalDirection.Forward);
                // Empty runs add no characters and no boundaries.
                if (value.Length == 0) { position = position.GetNextContextPosition(LogicalDirection.Forward) ?? paragraph.ContentEnd; continue; }
                boundaries[^1] = position;
                text.Append(value);
                for (var offset = 1; offset <= value.Length; offset++)
                    boundaries.Add(position.GetPositionAtOffset(offset, LogicalDirection.Forward) ?? paragraph.ContentEnd);
                position = boundaries[^1];
            }
            else if (context == TextPointerContext.ElementEnd && position.GetAdjacentElement(LogicalDirection.Forward) is LineBreak lineBreak)
            {
                boundaries[^1] = lineBreak.ElementStart;
                text.Append('\n'); boundaries.Add(lineBreak.ElementEnd);
                position = lineBreak.ElementEnd;
            }
            else position = position.GetNextContextPosition(LogicalDirection.Forward) ?? paragraph.ContentEnd;
        }
        // One pointer per character plus one at the end must hold, or offsets from the text could
        // not index the boundaries.
        if (boundaries.Count != text.Length + 1) throw new InvalidOperationException("The FlowDocument search projection could not preserve exact text boundaries.");
        return new(text.ToString(), boundaries.ToArray());
    }

    private static string CreateParagraphText(Paragraph paragraph)
    {
        var text = new StringBuilder();
        for (var position = paragraph.ContentStart; position.CompareTo(paragraph.ContentEnd) < 0;)
        {
            var context = position.GetPointerContext(LogicalDirection.Forward);
            if (context == TextPointerContext.Text)
            {
                // Must yield the same string as CreateParagraphProjection, because TrySelect
                // compares against it and Replace maps its offsets onto ProjectRuns.
                var value = position.GetTextInRun(LogicalDirection.Forward);
                text.Append(value);
                // An empty run advances by context position instead of by offset.
                position = value.Length > 0
                    ? position.GetPositionAtOffset(value.Length, LogicalDirection.Forward) ?? paragraph.ContentEnd
                    : position.GetNextContextPosition(LogicalDirection.Forward) ?? paragraph.ContentEnd;
            }
            else if (context == TextPointerContext.ElementEnd && position.GetAdjacentElement(LogicalDirection.Forward) is LineBreak lineBreak)
            {
                text.Append('\n');
                position = lineBreak.ElementEnd;
            }
            else position = position.GetNextContextPosition(LogicalDirection.Forward) ?? paragraph.ContentEnd;
        }
        return text.ToString();
    }

    // Paragraphs inside sections, list items and table cells are recursed in document order.
    private static IEnumerable<Paragraph> EnumerateParagraphs(BlockCollection blocks)
    {
        // Blocks other than Paragraph, Section, List and Table yield nothing and take no ordinal.
        foreach (var block in blocks)
        {
            switch (block)
            {
                case Paragraph paragraph: yield return paragraph; break;
                case Section section:
                    foreach (var item in EnumerateParagraphs(section.Blocks)) yield return item; break;
                case List list:
                    foreach (var item in list.ListItems)
                        foreach (var paragraph in EnumerateParagraphs(item.Blocks)) yield return paragraph;
                    break;
                case Table table:
                    foreach (var item in table.RowGroups)
                        foreach (var row in item.Rows)
                            foreach (var cell in row.Cells)
                                foreach (var paragraph in EnumerateParagraphs(cell.Blocks)) yield return paragraph;
                    break;
            }
        }
    }

    // Product labels are one-based. This low-level coordinate is zero-based because
    // it is copied into DocumentTextSearchLocator.SegmentKey without translation.
    private static string CreateSegmentKey(string prefix, int paragraphOrdinal)
        => $"{prefix}:{paragraphOrdinal}";

    // Ordinal validation inside selection: reject malformed inputs first, then
    // revalidate Paragraph existence and locator.ExpectedText equality.
    private static bool TryReadParagraphOrdinal(string segmentKey, out int paragraphOrdinal)
    {
        paragraphOrdinal = -1;
        var separator = segmentKey.LastIndexOf(':');
        // The prefix must be non-empty and a digit must follow the last colon. NumberStyles.None
        // allows digits only, so "p:12" gives 12 while ":3", "p:" and "p:-1" fail.
        return separator > 0 && separator < segmentKey.Length - 1
            && int.TryParse(segmentKey.AsSpan(separator + 1), NumberStyles.None, CultureInfo.InvariantCulture,
                            out paragraphOrdinal) && paragraphOrdinal >= 0;
    }

    private static void EnsureDispatcherAccess(DispatcherObject value)
    {
        // FlowDocument elements and pointers belong to their dispatcher's thread, so any other
        // caller is refused.
        if (!value.Dispatcher.CheckAccess())
            throw new InvalidOperationException("FlowDocument search capture and navigation must run on the owning UI thread.");
    }
}
