/*
 * Converts between flat PDF text objects and the editor's layout of blocks, lines, words and
 * glyphs, and rebuilds a block when its text is edited. FromTextObjects turns one page's objects
 * into blocks whose lines split the object's height evenly and whose glyphs split each line's
 * width evenly. ToTextObjects maps blocks back, preferring the original object, then native source
 * spans, then a fresh object. WithText chooses between keeping the native glyph positions,
 * applying a reflow plan from PdfTextBlockReflowService, or evenly re-splitting the block's
 * bounds. Y is a bottom edge with Top above it, so lines stack downward from a block's top.
 */
using System.Globalization;
using CalleVia.Models;
using CalleVia.Services;

namespace CalleVia.Pdf;

internal static class PdfEditorTextLayoutFactory
{
    public static PdfEditorTextLayout FromTextObjects(PdfEditorPageDescriptor page, IReadOnlyList<PdfEditorTextObject> objects)
    {
        ArgumentNullException.ThrowIfNull(page);
        ArgumentNullException.ThrowIfNull(objects);

        // Only objects whose PageIndex matches the descriptor become blocks; objects for other
        // pages are dropped without error, and the result keeps the input order.
        var blocks = objects.Where(item => item.PageIndex == page.PageIndex)
            .Select(item => CreateBlock(item))
            .ToArray();
        return new PdfEditorTextLayout(page.PageId, page.PageIndex, blocks);
    }

    public static PdfEditorTextBlock WithText(
        PdfEditorTextBlock block,
        string text,
        System.Threading.CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(block);
        ArgumentNullException.ThrowIfNull(text);
        // Only CRLF is folded here; a lone CR stays in the text, unlike CreateBlock, which also
        // turns a lone CR into LF.
        var normalized = text.Replace("\r\n", "\n", StringComparison.Ordinal);
        var source = block.SourceBlock;
        if (source is not null)
        {
            var reflowService = new PdfTextBlockReflowService();
            // The preflight result decides the path: a native layout keeps every glyph position, a
            // required reconstruction goes through a full reflow plan, and anything else is
            // refused with the preflight's reason or a fallback message.
            var preflight = reflowService.TryPreflightNativeTopology(source, normalized, cancellationToken);
            if (preflight.CanUseNativeLayout)
            {
                // Here the replacement has the same text-element topology as the original, so
                // existing glyph boxes are reused and only their text and offsets change.
                return WithEqualTopologyText(block, normalized);
            }

            if (!preflight.RequiresReconstruction)
            {
                throw new PdfDocumentCompatibilityException(preflight.RefusalReason ??
                    "This PDF text replacement cannot be preserved safely in its native layout.");
            }

            var plan = reflowService.CreatePlan(source, normalized, cancellationToken);
            return FromReflowPlan(block, plan);
        }

        // OCR and replacement text blocks can be reflowed within their existing locked rectangle
        // even though they do not carry the native source graph.
        if (block.Bounds.Width > 0d && block.Bounds.Height > 0d)
        {
            // Blocks without a native source still get real reflow by wrapping their current
            // lines, words and glyphs in a source descriptor built from the block itself.
            var syntheticSource = CreateSyntheticSourceBlock(block);
            var reflowed = FromReflowPlan(
                block with { SourceBlock = syntheticSource },
                new PdfTextBlockReflowService().CreatePlan(syntheticSource, normalized, cancellationToken));
            // SourceBlock is cleared again so that ToTextObject does not treat the synthetic
            // descriptor as a native source and emit a Native object with locators.
            return reflowed with { SourceBlock = null };
        }

        // Fallback for blocks with zero or negative width or height: the bounds' height is split
        // evenly among the new lines.
        var lines = normalized.Split('\n');
        var lineHeight = block.Bounds.Height / Math.Max(1, lines.Length);
        var editorLines = new List<PdfEditorTextLine>(lines.Length);
        var offset = 0;
        for (var index = 0; index < lines.Length; index++)
        {
            var lineText = lines[index];
            var lineTop = block.Bounds.Top - (lineHeight * index);
            var lineBounds = new PdfEditorRect(block.Bounds.X, lineTop - lineHeight, block.Bounds.Width, lineHeight);
            // Existing line Ids are reused by position so edited lines keep their identity; lines
            // beyond the old count get new Ids. The baseline sits at 0.24 of the line height above
            // the line's bottom.
            editorLines.Add(CreateLine(index < block.Lines.Count ? block.Lines[index].Id : Guid.NewGuid(), offset, lineText, lineBounds, lineBounds.Y + (lineHeight * 0.24d)));
            // Offsets are block-absolute and count the single LF removed by Split, so in "ab\ncd"
            // the second line starts at 3.
            offset += lineText.Length + (index + 1 < lines.Length ? 1 : 0);
        }

        return block with { Text = normalized, Lines = editorLines.AsReadOnly() };
    }

    public static IReadOnlyList<PdfEditorTextObject> ToTextObjects(PdfEditorTextLayout layout)
    {
        ArgumentNullException.ThrowIfNull(layout);
        return layout.Blocks
            .Select(block => ToTextObject(block))
            .ToArray();
    }

    private static PdfEditorTextBlock CreateBlock(PdfEditorTextObject item)
    {
        // Both CRLF and lone CR become LF before splitting, so each hard break yields one editor
        // line.
        var normalized = item.Text.Replace("\r\n", "\n", StringComparison.Ordinal).Replace('\r', '\n');
        var lines = normalized.Split('\n');
        var lineHeight = item.Bounds.Height / Math.Max(1, lines.Length);
        var blockLines = new List<PdfEditorTextLine>(lines.Length);
        var offset = 0;
        for (var index = 0; index < lines.Length; index++)
        {
            // Line index i occupies the band from Top - i*h down to Top - (i+1)*h, where h is the
            // object's height divided by the line count.
            var bounds = new PdfEditorRect(item.Bounds.X, item.Bounds.Top - ((index + 1) * lineHeight), item.Bounds.Width, lineHeight);
            // The first line takes the object's own Id, so a single-line object has matching block
            // and line Ids; other lines get fresh Ids.
            blockLines.Add(CreateLine(index == 0 ? item.Id : Guid.NewGuid(), offset, lines[index], bounds, bounds.Y + (lineHeight * 0.24d)));
            offset += lines[index].Length + (index + 1 < lines.Length ? 1 : 0);
        }

        // Text that needs complex shaping makes the block read-only whatever the object's own
        // flags say, and the refusal names the first offending code point in hex.
        var unsupported = PdfTextShapingSafety.RequiresComplexShaping(normalized, out var codePoint);
        // A block is editable when the object is safely editable in place or can be edited by
        // overlay.
        var editable = (item.IsSafelyEditable || item.CanOverlayEdit) && !unsupported;
        var refusal = unsupported ? $"PDF text containing U+{codePoint:X4} requires complex shaping that is not available yet." : item.EditRefusalReason;
        return new PdfEditorTextBlock(
            item.Id,
            item.PageIndex,
            normalized,
            item.Bounds,
            Array.AsReadOnly(blockLines.ToArray()),
            item.Source,
            editable,
            item.Style,
            SourceTextObject: item,
            OcrSourceObject: item.Source == PdfEditorTextSource.Ocr ? item : null,
            EditRefusalReason: refusal);
    }
    /// <summary>
    /// Counts the logical lines separated by CR, LF or CRLF, treating CRLF as one break.
    /// </summary>
    internal static int CountExplicitLines(string text)
    {
        ArgumentNullException.ThrowIfNull(text);

        // PDFs represent hard line breaks with CR, LF or CRLF. Every explicit terminator is counted
        // together with the logical line after the final terminator.
        var count = 1;
        // Example: "a\r\nb\rc\n" counts CRLF, CR and LF once each, giving 4, including the empty
        // line after the final LF.
        for (var index = 0; index < text.Length; index++)
        {
            if (text[index] == '\r')
            {
                count++;
                if (index + 1 < text.Length && text[index + 1] == '\n')
                {
                    // Skips the LF of a CRLF pair so that the pair is counted only once.
                    index++;
                }
            }
            else if (text[index] == '\n')
            {
                count++;
            }
        }

        return count;
    }

    /// <summary>
    /// Maps a block back to a text object by one of three routes: an updated copy of the object it
    /// was built from, a new object when there is no native source block, or a Native object whose
    /// locators point at the source spans.
    /// </summary>
    private static PdfEditorTextObject ToTextObject(PdfEditorTextBlock block)
    {
        // Blocks created by CreateBlock always carry their originating object, so this route wins
        // over SourceBlock; the object's identity and locators are kept while the edited fields
        // are replaced.
        if (block.SourceTextObject is PdfEditorTextObject source)
        {
            return source with
            {
                Text = block.Text,
                Bounds = block.Bounds,
                Style = block.Style,
                IsSafelyEditable = block.IsSafelyEditable,
                EditRefusalReason = block.EditRefusalReason
            };
        }

        var sourceBlock = block.SourceBlock;
        if (sourceBlock is null)
        {
            return new PdfEditorTextObject(
                block.Id,
                block.PageIndex,
                block.Text,
                block.Bounds,
                block.Style,
                block.Source,
                block.IsSafelyEditable,
                EditRefusalReason: block.EditRefusalReason);
        }

        // The offset between the source block's coordinates and the editor block's position is
        // subtracted from every span. Example: a source Left of 100 and a block X of 90 give an
        // offset of 10, so a span at Left 120 is placed at 110.
        var cropOffsetX = sourceBlock.Bounds.Left - block.Bounds.X;
        var cropOffsetY = sourceBlock.Bounds.Bottom - block.Bounds.Y;
        var spans = sourceBlock.SourceSpans
            .Select(span => new PdfEditorObjectLocator(
                sourceBlock.PageId,
                span.ObjectId,
                block.PageIndex,
                span.SourceObjectIndex,
                span.ExpectedObjectFingerprint,
                span.OriginalText,
                new PdfEditorRect(
                    span.Bounds.Left - cropOffsetX,
                    span.Bounds.Bottom - cropOffsetY,
                    span.Bounds.Width,
                    span.Bounds.Height),
                new PdfEditorMatrix(span.Matrix.A, span.Matrix.B, span.Matrix.C, span.Matrix.D, span.Matrix.E, span.Matrix.F)))
            .ToArray();
        // The first span locator doubles as the object's primary locator; it is null when the
        // source block has no spans.
        return new PdfEditorTextObject(
            block.Id,
            block.PageIndex,
            block.Text,
            block.Bounds,
            block.Style,
            PdfEditorTextSource.Native,
            block.IsSafelyEditable,
            spans.FirstOrDefault(),
            FragmentLocators: spans,
            EditRefusalReason: block.EditRefusalReason);
    }


    /// <summary>
    /// Requires a non-null SourceBlock, which both callers in WithText supply. Positions in the
    /// plan are in source coordinates and are shifted into editor space by the same offset that
    /// ToTextObject uses.
    /// </summary>
    private static PdfEditorTextBlock FromReflowPlan(PdfEditorTextBlock block, PdfTextBlockReflowPlan plan)
    {
        var sourceBlock = block.SourceBlock!;
        var offsetX = sourceBlock.Bounds.Left - block.Bounds.X;
        var offsetY = sourceBlock.Bounds.Bottom - block.Bounds.Y;
        PdfEditorRect ToRect(PdfRectangle value) => new(
            value.Left - offsetX,
            value.Bottom - offsetY,
            value.Width,
            value.Height);
        var lines = plan.Lines.Select((line, index) =>
        {
            var glyphs = line.Glyphs.Select(glyph => new PdfEditorTextGlyph(
                glyph.Start,
                glyph.Length,
                glyph.Text,
                ToRect(glyph.Bounds),
                new PdfEditorPoint(glyph.BaselineOrigin.X - offsetX, glyph.BaselineOrigin.Y - offsetY),
                glyph.IsGeneratedSeparator,
                glyph.SourceSpanIndex)).ToArray();
            // Plan lines with zero or negative width or height get a band around the baseline.
            // Example: a font size of 10 gives a bottom 2.8 below the baseline and a height of
            // 11.2, spanning the block's full width.
            var lineBounds = line.Bounds.Width > 0d && line.Bounds.Height > 0d
                ? ToRect(line.Bounds)
                : new PdfEditorRect(block.Bounds.X, line.Baseline - offsetY - (plan.FontSize * 0.28d), block.Bounds.Width, plan.FontSize * 1.12d);
            var runs = line.Runs.Select(run => new PdfEditorTextRun(
                run.Start,
                run.Length,
                run.Text,
                new PdfEditorPoint(run.Origin.X - offsetX, run.Origin.Y - offsetY),
                ToRect(run.Bounds),
                run.HorizontalScale,
                run.MaximumWidth)).ToArray();
            return new PdfEditorTextLine(
                index < block.Lines.Count ? block.Lines[index].Id : Guid.NewGuid(),
                line.Start,
                line.Length,
                line.Text,
                lineBounds,
                line.Baseline - offsetY,
                CreateWords(line.Text, line.Start, glyphs),
                glyphs.AsReadOnly(),
                runs.AsReadOnly());
        }).ToArray();

        // The block style is replaced by the plan's single font, size and color; the matrix is
        // dropped and the horizontal scale is reset to 1, because the plan's positions are already
        // final.
        var style = block.Style with
        {
            FontFamily = plan.FontName,
            FontSizePoints = plan.FontSize,
            Argb = (uint)(plan.Color.Alpha << 24 | plan.Color.Red << 16 | plan.Color.Green << 8 | plan.Color.Blue),
            Matrix = null,
            HorizontalScale = 1d
        };
        return block with
        {
            Text = plan.ReplacementText,
            Lines = Array.AsReadOnly(lines),
            Style = style
        };
    }

    /// <summary>
    /// Projects a replacement that has the same number of text elements onto the existing glyphs,
    /// element by element, without moving any boxes.
    /// </summary>
    private static PdfEditorTextBlock WithEqualTopologyText(PdfEditorTextBlock block, string replacement)
    {
        var originalStarts = StringInfo.ParseCombiningCharacters(block.Text);
        var replacementStarts = StringInfo.ParseCombiningCharacters(replacement);
        if (originalStarts.Length != replacementStarts.Length)
        {
            // Callers reach this only after a native-topology preflight, but a count mismatch is
            // still rejected before any index lookup.
            throw new InvalidOperationException("Equal-topology projection requires matching Unicode element counts.");
        }

        // Maps each original text-element start to its ordinal so that a glyph can find its
        // counterpart in the replacement.
        var elementByOriginalStart = originalStarts
            .Select((start, index) => (start, index))
            .ToDictionary(item => item.start, item => item.index);

        // Example: replacing "café" with "cafe" maps the glyph at start 3 to element 3 of the
        // replacement, so its text becomes "e" with length 1.
        PdfEditorTextGlyph ProjectGlyph(PdfEditorTextGlyph glyph)
        {
            if (!elementByOriginalStart.TryGetValue(glyph.Start, out var index))
            {
                // Glyphs that do not begin on an original element boundary are left unchanged.
                return glyph;
            }

            var start = replacementStarts[index];
            var end = index + 1 < replacementStarts.Length ? replacementStarts[index + 1] : replacement.Length;
            return glyph with { Start = start, Length = end - start, Text = replacement[start..end] };
        }

        var lines = block.Lines.Select(line =>
        {
            var glyphs = line.Glyphs.Select(ProjectGlyph).ToArray();
            var first = glyphs.FirstOrDefault();
            var last = glyphs.LastOrDefault();
            var start = first?.Start ?? 0;
            // A line covers the range from its first projected glyph to the end of its last; a
            // line with no glyphs becomes empty at offset 0.
            var end = last is null ? start : last.Start + last.Length;
            var lineText = end <= start ? string.Empty : replacement[start..end];
            return line with { Start = start, Length = end - start, Text = lineText, Words = CreateWords(lineText, start, glyphs), Glyphs = glyphs.AsReadOnly() };
        }).ToArray();
        return block with { Text = replacement, Lines = Array.AsReadOnly(lines) };
    }
    /// <summary>
    /// Builds a reflow source descriptor from the editor block alone, so that
    /// PdfTextBlockReflowService can treat OCR or replacement text like a single-style horizontal
    /// paragraph.
    /// </summary>
    private static PdfTextBlockDescriptor CreateSyntheticSourceBlock(PdfEditorTextBlock block)
    {
        var lines = block.Lines.Select(line =>
        {
            var glyphs = line.Glyphs
                .Select(glyph => new PdfTextGlyphDescriptor(
                    glyph.Start,
                    glyph.Length,
                    glyph.Text,
                    ToRectangle(glyph.Bounds),
                    new PdfPoint(glyph.BaselineOrigin.X, glyph.BaselineOrigin.Y),
                    glyph.SourceSpanIndex,
                    -1,
                    0,
                    glyph.IsGeneratedSeparator))
                .ToArray();
            var words = line.Words
                .Select(word => new PdfTextWordDescriptor(
                    word.Start,
                    word.Length,
                    word.Text,
                    ToRectangle(word.Bounds),
                    glyphs.Where(glyph => glyph.Start < word.Start + word.Length && glyph.Start + glyph.Length > word.Start).ToArray()))
                .ToArray();
            return new PdfTextLineDescriptor(
                line.Id,
                line.Start,
                line.Length,
                line.Text,
                ToRectangle(line.Bounds),
                line.Baseline,
                words,
                glyphs);
        }).ToArray();

        return new PdfTextBlockDescriptor(
            block.Id,
            Guid.Empty,
            0,
            0,
            PdfTextBlockKind.Paragraph,
            PdfTextWritingMode.HorizontalLeftToRight,
            block.Text,
            ToRectangle(block.Bounds),
            lines,
            [],
            new PdfTextStyleDescriptor(
                block.Style.FontFamily,
                (float)block.Style.FontSizePoints,
                new PdfColor((byte)(block.Style.Argb >> 16), (byte)(block.Style.Argb >> 8), (byte)block.Style.Argb, (byte)(block.Style.Argb >> 24)),
                new PdfMatrix(
                    block.Style.Matrix?.A ?? 1d,
                    block.Style.Matrix?.B ?? 0d,
                    block.Style.Matrix?.C ?? 0d,
                    block.Style.Matrix?.D ?? 1d,
                    block.Style.Matrix?.E ?? block.Bounds.X,
                    block.Style.Matrix?.F ?? block.Bounds.Y)),
            HasUniformStyle: true,
            IsSafelyEditable: true,
            EditRefusalReason: null,
            Fingerprint: new string('0', 64),
            CanReconstruct: true);
    }

    /// <summary>
    /// Places each text element in an equal share of the line's width. Example: "abcd" in a width
    /// of 40 gives four glyphs 10 wide, the third starting at X + 20.
    /// </summary>
    private static PdfEditorTextLine CreateLine(Guid id, int startOffset, string text, PdfEditorRect bounds, double baseline)
    {
        var starts = StringInfo.ParseCombiningCharacters(text);
        var glyphs = new List<PdfEditorTextGlyph>(starts.Length);
        // Empty text produces no glyphs, and this branch only avoids a division by zero.
        var glyphWidth = starts.Length == 0 ? bounds.Width : bounds.Width / starts.Length;
        for (var index = 0; index < starts.Length; index++)
        {
            var start = starts[index];
            var end = index + 1 < starts.Length ? starts[index + 1] : text.Length;
            // Glyph starts are block-absolute (startOffset plus the element's position in the
            // line), while the slice uses the line-local position.
            glyphs.Add(new PdfEditorTextGlyph(startOffset + start, end - start, text[start..end], new PdfEditorRect(bounds.X + (glyphWidth * index), bounds.Y, glyphWidth, bounds.Height), new PdfEditorPoint(bounds.X + (glyphWidth * index), baseline)));
        }

        var words = CreateWords(text, startOffset, glyphs);
        return new PdfEditorTextLine(id, startOffset, text.Length, text, bounds, baseline, words, glyphs);
    }

    /// <summary>
    /// Groups consecutive glyphs of the same word category into words: whitespace separates,
    /// letters and digits join, punctuation and symbols join among themselves, and each ideographic
    /// element stands alone. Example: glyphs "a", "b", ",", "x" give the words "ab", "," and "x".
    /// </summary>
    private static IReadOnlyList<PdfEditorTextWord> CreateWords(string text, int startOffset, IReadOnlyList<PdfEditorTextGlyph> glyphs)
    {
        var words = new List<PdfEditorTextWord>();
        var index = 0;
        while (index < glyphs.Count)
        {
            var category = WordCategory(glyphs[index].Text);
            if (category == 0)
            {
                index++;
                continue;
            }

            var first = index++;
            // Category 3 never extends, so each ideographic element becomes a word of its own.
            while (category != 3 && index < glyphs.Count && WordCategory(glyphs[index].Text) == category)
            {
                index++;
            }

            var clusters = glyphs.Skip(first).Take(index - first).ToArray();
            // A word's bounds are the union of its glyph boxes.
            var left = clusters.Min(glyph => glyph.Bounds.X);
            var bottom = clusters.Min(glyph => glyph.Bounds.Y);
            var right = clusters.Max(glyph => glyph.Bounds.Right);
            var top = clusters.Max(glyph => glyph.Bounds.Top);
            var start = clusters[0].Start;
            var end = clusters[^1].Start + clusters[^1].Length;
            words.Add(new PdfEditorTextWord(
                start,
                end - start,
                text[(start - startOffset)..(end - startOffset)],
                new PdfEditorRect(left, bottom, right - left, top - bottom),
                clusters));
        }

        return words.AsReadOnly();
    }

    /// <summary>
    /// Returns 0 for empty or whitespace elements, 3 when any code point is in the ideographic
    /// ranges, 1 for letters, marks, numbers and connector punctuation, and 2 for everything else.
    /// </summary>
    private static int WordCategory(string element)
    {
        if (string.IsNullOrWhiteSpace(element))
        {
            return 0;
        }

        if (element.EnumerateRunes().Any(rune => IsCjkCodePoint(rune.Value)))
        {
            // Ideographic scripts are normally selected one character at a time.
            return 3;
        }

        var unicodeCategory = CharUnicodeInfo.GetUnicodeCategory(element, 0);
        // Only the first code point decides the category; UnicodeCategory values up to OtherNumber
        // are the letter, mark and number categories.
        return unicodeCategory <= UnicodeCategory.OtherNumber || unicodeCategory == UnicodeCategory.ConnectorPunctuation ? 1 : 2;
    }

    private static bool IsCjkTextElement(string text, IReadOnlyList<int> starts, int index)
    {
        var start = starts[index];
        var end = index + 1 < starts.Count ? starts[index + 1] : text.Length;
        var slice = text[start..end];
        return slice.EnumerateRunes().Any(rune => IsCjkCodePoint(rune.Value));
    }

    /// <summary>
    /// Checks the code point against a fixed list of inclusive ranges.
    /// </summary>
    private static bool IsCjkCodePoint(int value) =>
        value is (>= 0x1100 and <= 0x11ff) or
            (>= 0x2e80 and <= 0x2fff) or
            (>= 0x3000 and <= 0x303f) or
            (>= 0x3040 and <= 0x30ff) or
            (>= 0x3100 and <= 0x312f) or
            (>= 0x3130 and <= 0x318f) or
            (>= 0x31a0 and <= 0x31bf) or
            (>= 0x31f0 and <= 0x31ff) or
            (>= 0x3400 and <= 0x4dbf) or
            (>= 0x4e00 and <= 0x9fff) or
            (>= 0xa960 and <= 0xa97f) or
            (>= 0xac00 and <= 0xd7af) or
            (>= 0xd7b0 and <= 0xd7ff) or
            (>= 0xf900 and <= 0xfaff) or
            (>= 0x20000 and <= 0x323af);

    /// <summary>
    /// Converts the editor's origin-plus-size rectangle into edge form: left, bottom, right and
    /// top.
    /// </summary>
    internal static PdfRectangle ToRectangle(PdfEditorRect bounds)
        => new(bounds.X, bounds.Y, bounds.Right, bounds.Top);
}
