/*
 * Turns pointer positions and UTF-16 offsets in PDF text blocks into editing state: the block a
 * point hits, the caret offset, a word selection and its highlight rectangles.
 * NormalizeCaretOffset snaps offsets to text-element boundaries from
 * StringInfo.ParseCombiningCharacters, so carets and selections never split a surrogate pair or a
 * combining sequence. Rectangles treat Y as the bottom edge and Top as the upper one. Blocks with
 * vertical writing mode are ignored by hit testing. Two preflight methods decide whether
 * replacement text can be laid out by PdfEditorTextLayoutFactory and whether the block's geometry
 * must be rebuilt.
 */
using System.Globalization;
using CalleVia.Models;
using CalleVia.Services;

namespace CalleVia.Pdf;

/// <summary>
/// Maps interactive PDF text geometry to block, caret, word, and selection state.
/// </summary>
internal static class PdfTextBlockInteraction
{
    public static PdfEditorTextBlock? HitTestBlock(
        IEnumerable<PdfEditorTextBlock> blocks,
        PdfEditorPoint point,
        double slopPoints)
    {
        ArgumentNullException.ThrowIfNull(blocks);
        if (!double.IsFinite(slopPoints) || slopPoints < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(slopPoints));
        }

        // A block without a source block counts as interactive, because a null writing mode is not
        // Vertical.
        PdfEditorTextBlock[] interactiveBlocks = blocks
            .Where(IsInteractiveWritingMode)
            .ToArray();

        // Among the blocks containing the point, the smallest area wins, so a nested block beats
        // its parent; ties go to the earlier reading order, and blocks with no source sort last.
        PdfEditorTextBlock? contained = interactiveBlocks
            .Where(block => Contains(block.Bounds, point))
            .OrderBy(block => block.Bounds.Width * block.Bounds.Height)
            .ThenBy(block => block.SourceBlock?.ReadingOrder ?? int.MaxValue)
            .FirstOrDefault();
        // A slop of zero turns off the nearest-block fallback.
        if (contained is not null || slopPoints == 0)
        {
            return contained;
        }

        // Distances are compared squared: with slop 4, a point 3 to the right of a block and 2
        // above it gives 9 + 4 = 13 ≤ 16, so it matches.
        return interactiveBlocks
            .Select(block => (
                Block: block,
                DistanceSquared: DistanceSquared(block.Bounds, point)))
            .Where(candidate => candidate.DistanceSquared <= slopPoints * slopPoints)
            .OrderBy(candidate => candidate.DistanceSquared)
            .ThenBy(candidate => candidate.Block.SourceBlock?.ReadingOrder ?? int.MaxValue)
            .Select(candidate => candidate.Block)
            .FirstOrDefault();
    }

    public static int FindCaretOffset(PdfEditorTextBlock block, PdfEditorPoint point)
    {
        ArgumentNullException.ThrowIfNull(block);
        if (block.Text.Length == 0 || block.Lines.Count == 0)
        {
            return 0;
        }

        // The line is chosen by vertical distance only; a point inside several line bands is at
        // distance 0 from each, and the earliest line start wins.
        PdfEditorTextLine line = block.Lines
            .OrderBy(candidate => VerticalDistanceSquared(candidate.Bounds, point))
            .ThenBy(candidate => candidate.Start)
            .First();
        // Zero-length glyphs, glyphs with non-finite bounds and glyphs with empty bounds cannot
        // place a caret.
        PdfEditorTextGlyph[] glyphs = line.Glyphs
            .Where(glyph => glyph.Length > 0
                && IsFinite(glyph.Bounds)
                && !glyph.Bounds.IsEmpty)
            .ToArray();
        if (glyphs.Length == 0)
        {
            // With no usable glyph, the caret falls at the line start.
            return NormalizeCaretOffset(
                block.Text,
                Math.Clamp(line.Start, 0, block.Text.Length));
        }

        PdfEditorTextGlyph closest = glyphs
            .OrderBy(glyph => HorizontalDistanceSquared(glyph.Bounds, point))
            .ThenBy(glyph => glyph.Start)
            .First();
        // Left-to-right, the caret goes after the glyph once the point reaches its midpoint: for
        // X=10 and Right=20 the midpoint is 15, so X=16 yields Start+Length; right-to-left flips
        // this to points left of the midpoint.
        bool afterGlyph = block.SourceBlock?.WritingMode
            == PdfTextWritingMode.HorizontalRightToLeft
            ? point.X < (closest.Bounds.X + closest.Bounds.Right) / 2
            : point.X >= (closest.Bounds.X + closest.Bounds.Right) / 2;
        int candidate = afterGlyph
            ? closest.Start + closest.Length
            : closest.Start;
        return NormalizeCaretOffset(
            block.Text,
            Math.Clamp(candidate, 0, block.Text.Length));
    }

    /// <summary>
    /// Selects the preserved word or text element at one UTF-16 caret offset.
    /// </summary>
    public static PdfEditorTextSelection SelectWord(PdfEditorTextBlock block, int offset)
    {
        ArgumentNullException.ThrowIfNull(block);
        int normalized = NormalizeCaretOffset(
            block.Text,
            Math.Clamp(offset, 0, block.Text.Length));
        // Searches words across all lines. At the very end of the text, a word ending there also
        // counts, so a caret after the last word still selects it.
        PdfEditorTextWord? containing = block.Lines.SelectMany(line => line.Words)
            .FirstOrDefault(candidate =>
                normalized >= candidate.Start
                && (normalized < candidate.Start + candidate.Length
                    || (normalized == block.Text.Length
                        && candidate.Start + candidate.Length == block.Text.Length)));
        if (containing is not null)
        {
            // The end is clamped into the text and never falls below the start.
            return new PdfEditorTextSelection(
                block.Id,
                containing.Start,
                Math.Clamp(containing.Start + containing.Length, containing.Start, block.Text.Length));
        }

        if (block.Text.Length == 0)
        {
            return new PdfEditorTextSelection(block.Id, 0, 0);
        }

        // When no word covers the offset, an offset at the end probes the last element instead.
        int probe = normalized == block.Text.Length ? normalized - 1 : normalized;
        int[] starts = StringInfo.ParseCombiningCharacters(block.Text);
        int index = Array.FindLastIndex(starts, start => start <= probe);
        if (index < 0)
        {
            return new PdfEditorTextSelection(block.Id, normalized, normalized);
        }

        UnicodeCategory category = ElementCategory(block.Text, starts, index);
        // A CJK element is selected on its own, without extending to its neighbours.
        if (IsCjkTextElement(block.Text, starts, index))
        {
            int cjkStart = starts[index];
            int cjkEnd = index + 1 < starts.Length ? starts[index + 1] : block.Text.Length;
            return new PdfEditorTextSelection(block.Id, cjkStart, cjkEnd);
        }

        // Grows outward while neighbours share the coarse class: in "ab, cd" with no word data,
        // offset 1 selects 0..2, because the comma is punctuation.
        int low = index;
        int high = index;
        while (low > 0 && ElementCategory(block.Text, starts, low - 1) == category)
        {
            low--;
        }
        while (high + 1 < starts.Length && ElementCategory(block.Text, starts, high + 1) == category)
        {
            high++;
        }

        int selectionStart = starts[low];
        int selectionEnd = high + 1 < starts.Length ? starts[high + 1] : block.Text.Length;
        return new PdfEditorTextSelection(block.Id, selectionStart, selectionEnd);
    }

    /// <summary>
    /// Computes priority-ordered rectangles for the overlap between a selection and glyph bounds.
    /// </summary>
    public static IReadOnlyList<PdfEditorRect> GetSelectionBounds(
        PdfEditorTextBlock block,
        PdfEditorTextSelection selection)
    {
        ArgumentNullException.ThrowIfNull(block);
        if (selection.BlockId != block.Id || selection.IsEmpty)
        {
            return Array.Empty<PdfEditorRect>();
        }

        // The end is clamped to be no lower than the start, so a reversed selection yields
        // nothing.
        int start = Math.Clamp(selection.Start, 0, block.Text.Length);
        int end = Math.Clamp(selection.End, start, block.Text.Length);
        List<PdfEditorRect> rectangles = new();
        foreach (PdfEditorTextLine line in block.Lines.OrderBy(candidate => candidate.Start))
        {
            // A glyph counts if it overlaps the half-open range [start, end).
            PdfEditorRect[] lineBounds = line.Glyphs
                .Where(glyph => glyph.Length > 0
                    && glyph.Start < end
                    && glyph.Start + glyph.Length > start)
                .Select(glyph => glyph.Bounds)
                .Where(bounds => !bounds.IsEmpty)
                .ToArray();
            if (lineBounds.Length == 0)
            {
                continue;
            }

            // Each line gets one rectangle covering all its selected glyphs, gaps included: glyphs
            // spanning 10–20 and 25–30 give left 10 and right 30.
            double left = lineBounds.Min(bounds => bounds.X);
            double bottom = lineBounds.Min(bounds => bounds.Y);
            double right = lineBounds.Max(bounds => bounds.Right);
            double top = lineBounds.Max(bounds => bounds.Top);
            rectangles.Add(new PdfEditorRect(left, bottom, right - left, top - bottom));
        }

        // Rectangles follow line start order, and lines with no overlapping glyph add none.
        return rectangles;
    }

    public static int NormalizeCaretOffset(string text, int offset)
    {
        ArgumentNullException.ThrowIfNull(text);
        int clamped = Math.Clamp(offset, 0, text.Length);
        // Both ends of the text are always boundaries, so they skip parsing.
        if (clamped == 0 || clamped == text.Length)
        {
            return clamped;
        }

        int[] starts = StringInfo.ParseCombiningCharacters(text);
        // The element starts ascend, so a binary search works, and an exact hit is already a
        // boundary.
        int index = Array.BinarySearch(starts, clamped);
        if (index >= 0)
        {
            return clamped;
        }

        index = ~index;
        int previous = starts[Math.Max(0, index - 1)];
        int next = index < starts.Length ? starts[index] : text.Length;
        return clamped - previous <= next - clamped ? previous : next;
    }

    /// <summary>
    /// Determines whether replacement text can reuse the block's existing text geometry.
    /// </summary>
    public static bool TryPreflightReplacement(
        PdfEditorTextBlock block,
        string text,
        out string message,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(block);
        ArgumentNullException.ThrowIfNull(text);
        // Empty or unchanged text is accepted without running a layout.
        if (text.Length == 0 || string.Equals(text, block.Text, StringComparison.Ordinal))
        {
            message = string.Empty;
            return true;
        }

        try
        {
            // The layout result is discarded, and only whether it throws matters. Only the four
            // listed exception types become a message; others, such as cancellation, propagate.
            _ = PdfEditorTextLayoutFactory.WithText(
                block,
                text,
                cancellationToken);
            message = string.Empty;
            return true;
        }
        catch (Exception exception) when (
            exception is PdfDocumentCompatibilityException
            or PdfDocumentSecurityException
            or ArgumentException
            or OverflowException)
        {
            message = exception.Message;
            return false;
        }
    }

    /// <summary>
    /// Determines whether replacement text requires the block's text geometry to be rebuilt.
    /// </summary>
    /// <param name="block">Current block content.</param>
    /// <param name="replacement">Replacement text.</param>
    public static bool RequiresReconstruction(
        PdfEditorTextBlock block,
        string replacement)
    {
        ArgumentNullException.ThrowIfNull(block);
        ArgumentNullException.ThrowIfNull(replacement);
        // A source block flagged as not editable always needs rebuilding, while blocks without a
        // source skip this test.
        if (block.SourceBlock is { IsSafelyEditable: false })
        {
            return true;
        }

        int[] originalStarts = StringInfo.ParseCombiningCharacters(block.Text);
        int[] replacementStarts = StringInfo.ParseCombiningCharacters(replacement);
        // Differing text-element counts mean geometry cannot be reused element for element.
        if (originalStarts.Length != replacementStarts.Length)
        {
            return true;
        }

        // Each generated separator glyph must keep the same text at the same element index in the
        // replacement.
        foreach (PdfEditorTextGlyph separator in block.Lines
            .SelectMany(line => line.Glyphs)
            .Where(candidate => candidate.IsGeneratedSeparator))
        {
            // A separator that does not start on an element boundary forces a rebuild.
            int index = Array.BinarySearch(originalStarts, separator.Start);
            if (index < 0 || index >= replacementStarts.Length)
            {
                return true;
            }

            int replacementStart = replacementStarts[index];
            int replacementEnd = index + 1 < replacementStarts.Length
                ? replacementStarts[index + 1] : replacement.Length;
            if (!string.Equals(
                    separator.Text,
                    replacement[replacementStart..replacementEnd],
                    StringComparison.Ordinal))
            {
                return true;
            }
        }

        // Without a source block, the result is false once the checks above pass; otherwise the
        // native topology preflight decides.
        return block.SourceBlock is { } source
            && new PdfTextBlockReflowService().TryPreflightNativeTopology(
                source,
                replacement).RequiresReconstruction;
    }

    private static bool IsInteractiveWritingMode(PdfEditorTextBlock block)
    {
        PdfTextWritingMode? writingMode = block.SourceBlock?.WritingMode;
        return writingMode is not PdfTextWritingMode.Vertical;
    }

    private static bool Contains(PdfEditorRect bounds, PdfEditorPoint point)
    {
        return bounds.Contains(point);
    }

    private static bool IsFinite(PdfEditorRect bounds)
    {
        return double.IsFinite(bounds.X)
            && double.IsFinite(bounds.Y)
            && double.IsFinite(bounds.Width)
            && double.IsFinite(bounds.Height);
    }

    private static double DistanceSquared(PdfEditorRect bounds, PdfEditorPoint point)
    {
        // Per axis, the distance to the nearer edge, or zero if the point lies between the edges.
        double dx = point.X < bounds.X
            ? bounds.X - point.X
            : point.X > bounds.Right ? point.X - bounds.Right : 0;
        double dy = point.Y < bounds.Y
            ? bounds.Y - point.Y
            : point.Y > bounds.Top ? point.Y - bounds.Top : 0;
        return dx * dx + dy * dy;
    }

    private static double VerticalDistanceSquared(PdfEditorRect bounds, PdfEditorPoint point)
    {
        double delta = point.Y < bounds.Y
            ? bounds.Y - point.Y
            : point.Y > bounds.Top ? point.Y - bounds.Top : 0;
        return delta * delta;
    }

    private static double HorizontalDistanceSquared(PdfEditorRect bounds, PdfEditorPoint point)
    {
        double delta = point.X < bounds.X
            ? bounds.X - point.X
            : point.X > bounds.Right ? point.X - bounds.Right : 0;
        return delta * delta;
    }

    private static UnicodeCategory ElementCategory(
        string text,
        IReadOnlyList<int> starts,
        int index)
    {
        // Only the first code point of the element decides its class.
        string element = char.ConvertFromUtf32(char.ConvertToUtf32(text, starts[index]));
        UnicodeCategory category = CharUnicodeInfo.GetUnicodeCategory(element, 0);
        // Collapses categories into three classes, with separators and controls as space, every
        // punctuation kind as punctuation, and everything else, digits and symbols included, as
        // letter, so word expansion joins letters with digits.
        return category is UnicodeCategory.SpaceSeparator
            or UnicodeCategory.LineSeparator or UnicodeCategory.ParagraphSeparator
            or UnicodeCategory.Control
            ? UnicodeCategory.SpaceSeparator
            : category is UnicodeCategory.ConnectorPunctuation
            or UnicodeCategory.DashPunctuation
            or UnicodeCategory.OpenPunctuation
            or UnicodeCategory.ClosePunctuation
            or UnicodeCategory.InitialQuotePunctuation
            or UnicodeCategory.FinalQuotePunctuation
            or UnicodeCategory.OtherPunctuation
            ? UnicodeCategory.OtherPunctuation : UnicodeCategory.OtherLetter;
    }

    private static bool IsCjkTextElement(
        string text,
        IReadOnlyList<int> starts,
        int index)
    {
        int start = starts[index];
        int end = index + 1 < starts.Count ? starts[index + 1] : text.Length;
        // An element counts as CJK if any of its code points lies in one of the ranges, not only
        // its first.
        return text[start..end]
            .EnumerateRunes()
            .Any(rune => IsCjkCodePoint(rune.Value));
    }

    private static bool IsCjkCodePoint(int value)
    {
        return value is >= 0x1100 and <= 0x11FF
            or >= 0x2E80 and <= 0x2FFF
            or >= 0x3000 and <= 0x303F
            or >= 0x3040 and <= 0x30FF
            or >= 0x3100 and <= 0x312F
            or >= 0x3130 and <= 0x318F
            or >= 0x31A0 and <= 0x31BF
            or >= 0x31F0 and <= 0x31FF
            or >= 0x3400 and <= 0x4DBF
            or >= 0x4E00 and <= 0x9FFF
            or >= 0xA960 and <= 0xA97F
            or >= 0xAC00 and <= 0xD7FF
            or >= 0xF900 and <= 0xFAFF
            or >= 0x20000 and <= 0x323AF;
    }
}
