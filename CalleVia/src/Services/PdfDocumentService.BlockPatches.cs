/*
 * Expands a whole-block text replacement into lower-level edit operations, and checks block
 * targets against a fresh layout before saving. The native path pairs each changed grapheme with
 * the glyphs under it and the source-span substring those glyphs came from, then rewrites each
 * affected span in place. The reconstruction path deletes every source span and adds reflowed runs
 * instead. Child operations get ids derived from the parent id, a kind string and an index, so the
 * same inputs always give the same ids. Edit graphs can be copied with read-only or with
 * plain-array font-name lists.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using CalleVia.Models;
using PDFiumCore;

namespace CalleVia.Services;

public sealed partial class PdfDocumentService : IAsyncDisposable
{
    /// <summary>
    /// Compares every descriptor field, then each line and each word in order, returning false at
    /// the first difference. Text is compared ordinally, but the fingerprint ignores case.
    /// </summary>
    private static bool BlocksStructurallyEqual(PdfTextBlockDescriptor canonical, PdfTextBlockDescriptor supplied)
    {
        if (canonical.Id != supplied.Id || canonical.PageId != supplied.PageId
            || canonical.ReadingOrder != supplied.ReadingOrder || canonical.ColumnIndex != supplied.ColumnIndex
            || canonical.Kind != supplied.Kind || canonical.WritingMode != supplied.WritingMode
            || !string.Equals(canonical.Text, supplied.Text, StringComparison.Ordinal)
            || canonical.Bounds != supplied.Bounds || canonical.DominantStyle != supplied.DominantStyle
            || canonical.HasUniformStyle != supplied.HasUniformStyle
            || canonical.IsSafelyEditable != supplied.IsSafelyEditable || canonical.CanReconstruct != supplied.CanReconstruct
            || !string.Equals(canonical.EditRefusalReason, supplied.EditRefusalReason, StringComparison.Ordinal)
            || !string.Equals(canonical.ReconstructionRefusalReason, supplied.ReconstructionRefusalReason, StringComparison.Ordinal)
            || !string.Equals(canonical.Fingerprint, supplied.Fingerprint, StringComparison.OrdinalIgnoreCase)
            || !canonical.SourceSpans.SequenceEqual(supplied.SourceSpans)
            || canonical.Lines.Count != supplied.Lines.Count)
        {
            return false;
        }

        // Line counts were checked equal above, so indexing supplied.Lines cannot go out of range.
        for (var index = 0; index < canonical.Lines.Count; index++)
        {
            var expectedLine = canonical.Lines[index];
            var actualLine = supplied.Lines[index];
            if (expectedLine.Id != actualLine.Id || expectedLine.Start != actualLine.Start || expectedLine.Length != actualLine.Length
                || !string.Equals(expectedLine.Text, actualLine.Text, StringComparison.Ordinal)
                || expectedLine.Bounds != actualLine.Bounds || expectedLine.Baseline != actualLine.Baseline
                || !expectedLine.Glyphs.SequenceEqual(actualLine.Glyphs) || expectedLine.Words.Count != actualLine.Words.Count)
            {
                return false;
            }

            // Word counts for this line were checked equal above, so both word lists share these
            // indices.
            for (var wordIndex = 0; wordIndex < expectedLine.Words.Count; wordIndex++)
            {
                var expectedWord = expectedLine.Words[wordIndex];
                var actualWord = actualLine.Words[wordIndex];
                if (expectedWord.Start != actualWord.Start || expectedWord.Length != actualWord.Length
                    || !string.Equals(expectedWord.Text, actualWord.Text, StringComparison.Ordinal)
                    || expectedWord.Bounds != actualWord.Bounds || !expectedWord.Glyphs.SequenceEqual(actualWord.Glyphs))
                {
                    return false;
                }
            }
        }

        return true;
    }
    /// <summary>
    /// Copies each replace or move operation's SelectedFontNames into a new array wrapped as
    /// read-only, so later changes to the caller's list do not reach the graph. Other operations
    /// keep the same instance, and null font lists stay null. Throws if Operations is null.
    /// </summary>
    private static PdfEditGraph FreezeEditGraph(PdfEditGraph graph)
    {
        ArgumentNullException.ThrowIfNull(graph.Operations);
        return new PdfEditGraph(Array.AsReadOnly(graph.Operations.Select(operation => operation switch
        {
            PdfReplaceTextOperation replace => replace with { SelectedFontNames = replace.SelectedFontNames is null ? null : Array.AsReadOnly(replace.SelectedFontNames.ToArray()) },
            PdfMoveTextOperation move => move with { SelectedFontNames = move.SelectedFontNames is null ? null : Array.AsReadOnly(move.SelectedFontNames.ToArray()) },
            _ => operation
        }).ToArray()));
    }

    /// <summary>
    /// Like FreezeEditGraph, but the copied font-name lists stay plain arrays rather than read-only
    /// wrappers.
    /// </summary>
    private static PdfEditGraph CaptureEditGraph(PdfEditGraph graph)
    {
        ArgumentNullException.ThrowIfNull(graph.Operations);
        return new PdfEditGraph(Array.AsReadOnly(graph.Operations.Select(operation => operation switch
        {
            PdfReplaceTextOperation replace => replace with { SelectedFontNames = replace.SelectedFontNames?.ToArray() },
            PdfMoveTextOperation move => move with { SelectedFontNames = move.SelectedFontNames?.ToArray() }, _ => operation
        }).ToArray()));
    }

    /// <summary>
    /// Succeeds only when the replacement can be written as same-position substitutions inside the
    /// original source spans. For example, "cat" to "cut" changes element 1 only; if its glyph maps
    /// to offset 5, length 1 of span 0, the edit is (5, 1, "u").
    /// </summary>
    private static bool TryCreateNativeBlockPatch(PdfReplaceTextBlockOperation operation, out IReadOnlyList<PdfEditOperation> expanded)
    {
        expanded = [];
        var block = operation.SourceBlock;
        var oldElements = GetTextElementSpans(block.Text);
        var newElements = GetTextElementSpans(operation.ReplacementText);
        // A different grapheme count means the edit changes length, which this path cannot
        // express.
        if (oldElements.Count != newElements.Count)
            return false;

        // Sorting by Start lets glyphIndex move forward only, because elements are visited in
        // ascending position.
        var glyphs = block.Lines.SelectMany(line => line.Glyphs)
            .OrderBy(glyph => glyph.Start)
            .ToArray();
        var editsBySource = new Dictionary<int, List<SourceTextEdit>>();
        var glyphIndex = 0;

        for (var elementIndex = 0; elementIndex < oldElements.Count; elementIndex++)
        {
            var oldElement = oldElements[elementIndex];
            var newElement = newElements[elementIndex];
            if (string.Equals(oldElement.Text, newElement.Text, StringComparison.Ordinal))
                continue;

            // Skips glyphs that end at or before this element starts.
            while (glyphIndex < glyphs.Length
                && glyphs[glyphIndex].Start + glyphs[glyphIndex].Length <= oldElement.Start)
            {
                glyphIndex++;
            }

            var elementGlyphs = new List<PdfTextGlyphDescriptor>();
            // Gathers every glyph overlapping the element's range; an element at 3 with length 2
            // takes a glyph at 2 with length 2, since it ends at 4.
            for (var index = glyphIndex;
                index < glyphs.Length && glyphs[index].Start < oldElement.Start + oldElement.Length;
                index++)
            {
                if (glyphs[index].Start + glyphs[index].Length > oldElement.Start)
                    elementGlyphs.Add(glyphs[index]);
            }

            // A changed element with no glyph under it cannot be traced to source text.
            if (elementGlyphs.Count == 0)
                return false;

            // Equal elements were skipped above, so an element covered only by generated
            // separators always ends the native attempt here.
            if (elementGlyphs.All(glyph => glyph.IsGeneratedSeparator))
            {
                if (!string.Equals(oldElement.Text, newElement.Text, StringComparison.Ordinal))
                    return false;
                continue;
            }

            // One substring edit needs all glyphs to come from real text in a single source span.
            if (elementGlyphs.Any(glyph => glyph.IsGeneratedSeparator) || elementGlyphs.Select(glyph => glyph.SourceSpanIndex).Distinct().Count() != 1)
                return false;

            var spanIndex = elementGlyphs[0].SourceSpanIndex;
            // The unsigned cast rejects negative and too-large indices in a single comparison.
            if ((uint)spanIndex >= (uint)block.SourceSpans.Count)
                return false;

            // The source range is the union of the glyphs' source ranges. It must cover exactly
            // the old grapheme's text, or the edit would replace the wrong characters.
            var sourceStart = elementGlyphs.Min(glyph => glyph.SourceTextStart);
            var sourceEnd = elementGlyphs.Max(glyph => glyph.SourceTextStart + glyph.SourceTextLength);
            var source = block.SourceSpans[spanIndex];
            if (sourceStart < 0 || sourceEnd <= sourceStart || sourceEnd > source.OriginalText.Length
                || !string.Equals(source.OriginalText.Substring(sourceStart, sourceEnd - sourceStart), oldElement.Text, StringComparison.Ordinal))
            {
                return false;
            }

            if (!editsBySource.TryGetValue(spanIndex, out var edits))
            {
                edits = [];
                editsBySource.Add(spanIndex, edits);
            }
            edits.Add(new SourceTextEdit(sourceStart, sourceEnd - sourceStart, newElement.Text));
        }

        var operations = new List<PdfEditOperation>();
        foreach (var (spanIndex, edits) in editsBySource.OrderBy(item => item.Key))
        {
            var source = block.SourceSpans[spanIndex];
            var text = new StringBuilder(source.OriginalText);
            var lastEditStart = source.OriginalText.Length;
            // Edits are applied from the highest start down so earlier offsets stay valid.
            // lastEditStart rejects overlaps: after an edit at 5, an edit at 4 with length 2 ends
            // at 6 > 5 and fails.
            foreach (var edit in edits.OrderByDescending(item => item.Start))
            {
                if (edit.Start + edit.Length > lastEditStart)
                    return false;
                text.Remove(edit.Start, edit.Length);
                text.Insert(edit.Start, edit.Replacement);
                lastEditStart = edit.Start;
            }

            var targetText = text.ToString();
            // Spans whose rewritten text equals the original produce no operation.
            if (!string.Equals(targetText, source.OriginalText, StringComparison.Ordinal))
            {
                operations.Add(new PdfReplaceTextOperation(CreateBlockChildOperationId(
                        operation.OperationId, "native", spanIndex), operation.PageId,
                    source.SourceObjectIndex, source.ExpectedObjectFingerprint, targetText));
            }
        }

        // Returning true with no operations is allowed only when the block text is truly
        // unchanged.
        if (operations.Count == 0 && !string.Equals(block.Text, operation.ReplacementText, StringComparison.Ordinal))
            return false;

        expanded = operations.AsReadOnly();
        return true;
    }

    /// <summary>
    /// Removes every source span of the block, then adds one text run for each reflowed run. Every
    /// run uses the plan's font size, color and font name. Throws when the block is marked as not
    /// reconstructable.
    /// </summary>
    private IReadOnlyList<PdfEditOperation> CreateReconstructedBlockPatch(
        PdfReplaceTextBlockOperation operation,
        CancellationToken cancellationToken = default)
    {
        var block = operation.SourceBlock;
        if (!block.CanReconstruct)
        {
            throw new PdfDocumentCompatibilityException(block.ReconstructionRefusalReason
                ?? "This native PDF text block cannot be safely reconstructed after a length-changing edit.");
        }

        var patch = new List<PdfEditOperation>(block.SourceSpans.Count + block.Lines.Count + 4);
        for (var index = 0; index < block.SourceSpans.Count; index++)
        {
            var source = block.SourceSpans[index];
            patch.Add(new PdfDeleteTextOperation(CreateBlockChildOperationId(operation.OperationId, "delete", index),
                operation.PageId, source.SourceObjectIndex, source.ExpectedObjectFingerprint));
        }
        // An empty replacement needs only the deletions.
        if (operation.ReplacementText.Length == 0)
            return patch.AsReadOnly();

        var reflow = _blockReflow.CreatePlan(block, operation.ReplacementText, cancellationToken);
        var runOrdinal = 0;
        foreach (var line in reflow.Lines)
        {
            cancellationToken.ThrowIfCancellationRequested();
            foreach (var run in line.Runs)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // runOrdinal counts across all lines, so each run id is unique within this
                // operation. Width is capped at the block's right edge: with Right 500, origin X
                // 420 and MaximumWidth 100, the width is 80.
                patch.Add(new PdfAddTextOperation(
                    CreateBlockChildOperationId(operation.OperationId, "run", runOrdinal++), operation.PageId,
                    run.Text, run.Origin, reflow.FontSize, reflow.Color, reflow.FontName,
                    run.HorizontalScale, Math.Min(run.MaximumWidth, block.Bounds.Right - run.Origin.X),
                    OpaqueRectangleMode: true));
            }
        }

        return patch.AsReadOnly();
    }

    /// <summary>
    /// For each page that has block replacements, inspects the clone's text layout once. Each
    /// operation must still find its block with the same id, fingerprint, text and span count. Then
    /// it is checked against other blocks that overlap its bounds. Any failed check throws
    /// PdfDocumentCompatibilityException.
    /// </summary>
    private void ValidateBlockTargets(NativeDocument clone, PdfDocumentOpenResult source, PdfEditGraph graph,
        CancellationToken cancellationToken)
    {
        var blockOperationsByPage = graph.Operations
            .OfType<PdfReplaceTextBlockOperation>()
            .GroupBy(item => item.PageId);

        foreach (var pageGroup in blockOperationsByPage)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Single throws if the page id is missing from source.Pages or appears more than once.
            var pageDescriptor = source.Pages.Single(item => item.Id == pageGroup.Key);
            var pageIndex = source.Pages.Select((item, index) => (item, index)).Single(item => item.item.Id == pageDescriptor.Id).index;
            var layout = InspectTextLayout(clone, pageDescriptor, pageIndex, cancellationToken);
            foreach (var operation in pageGroup)
            {
                // SingleOrDefault throws if the fresh layout holds two blocks with this id.
                var actual = layout.Blocks.SingleOrDefault(item => item.Id == operation.SourceBlock.Id);
                if (actual is null || !string.Equals(actual.Fingerprint, operation.SourceBlock.Fingerprint, StringComparison.OrdinalIgnoreCase)
                    || !string.Equals(actual.Text, operation.SourceBlock.Text, StringComparison.Ordinal)
                    || actual.SourceSpans.Count != operation.SourceBlock.SourceSpans.Count)
                {
                    throw new PdfDocumentCompatibilityException(
                        "The logical PDF text block changed identity before save, so the edit was refused.");
                }

                var sourceObjectIndices = operation.SourceBlock.SourceSpans
                    .Select(item => item.SourceObjectIndex)
                    .ToHashSet();
                // Overlap is tested with the bounds recorded on the operation's SourceBlock, not
                // the freshly inspected block.
                foreach (var other in layout.Blocks.Where(item => item.Id != actual.Id))
                {
                    if (!RectanglesOverlap(operation.SourceBlock.Bounds, other.Bounds))
                        continue;

                    // Sharing a source object with another block would let a span edit change text
                    // outside this block.
                    if (other.SourceSpans.Any(item => sourceObjectIndices.Contains(item.SourceObjectIndex)))
                    {
                        throw new PdfDocumentCompatibilityException(
                            "A native PDF source object crosses logical block boundaries.");
                    }
                    // For reconstructable blocks, an intersection area above 0.25, in the squared
                    // units of the bounds, is refused.
                    if (operation.SourceBlock.CanReconstruct
                        && IntersectionArea(operation.SourceBlock.Bounds, other.Bounds) > 0.25)
                    {
                        throw new PdfDocumentCompatibilityException(
                            "The PDF text block overlaps another text region and cannot be safely reconstructed.");
                    }
                }
            }
        }
    }

    /// <summary>
    /// Splits the string into text elements (grapheme clusters), recording each one's UTF-16 start
    /// and length. For example, "e" plus a combining accent, then "x", gives (0, 2) and (2, 1).
    /// </summary>
    private static IReadOnlyList<TextElementSpan> GetTextElementSpans(string value)
    {
        var spans = new List<TextElementSpan>();
        var enumerator = StringInfo.GetTextElementEnumerator(value);
        while (enumerator.MoveNext())
        {
            var text = enumerator.GetTextElement();
            spans.Add(new TextElementSpan(enumerator.ElementIndex, text.Length, text));
        }
        return spans;
    }

    /// <summary>
    /// Hashes the parent id bytes, the UTF-8 kind and the little-endian index with SHA-256, and
    /// keeps the first 16 bytes. It then sets the version nibble to 5 and the RFC 4122 variant
    /// bits.
    /// </summary>
    private static Guid CreateBlockChildOperationId(Guid operationId, string kind, int index)
    {
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        hash.AppendData(operationId.ToByteArray());
        hash.AppendData(Encoding.UTF8.GetBytes(kind));
        Span<byte> value = stackalloc byte[4];
        BinaryPrimitives.WriteInt32LittleEndian(value, index);
        hash.AppendData(value);
        Span<byte> bytes = stackalloc byte[16];
        hash.GetHashAndReset().AsSpan(0, bytes.Length).CopyTo(bytes);
        bytes[7] = (byte)((bytes[7] & 0x0f) | 0x50);
        bytes[8] = (byte)((bytes[8] & 0x3f) | 0x80);
        return new Guid(bytes);
    }

    /// <summary>
    /// Strict comparisons mean rectangles that only share an edge do not overlap; a Right of 100
    /// against a Left of 100 gives false.
    /// </summary>
    private static bool RectanglesOverlap(PdfRectangle first, PdfRectangle second)
    {
        return first.Left < second.Right && first.Right > second.Left
            && first.Bottom < second.Top && first.Top > second.Bottom;
    }

    /// <summary>
    /// Each axis overlap is clamped at zero. For [0,10]x[0,10] and [5,20]x[8,20], the area is 5 × 2
    /// = 10.
    /// </summary>
    private static double IntersectionArea(PdfRectangle first, PdfRectangle second)
    {
        return Math.Max(0, Math.Min(first.Right, second.Right) - Math.Max(first.Left, second.Left))
            * Math.Max(0, Math.Min(first.Top, second.Top) - Math.Max(first.Bottom, second.Bottom));
    }
}
