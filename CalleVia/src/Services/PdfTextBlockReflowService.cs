/*
 * Lays out replacement text inside an existing PDF text block and decides whether an edit can stay
 * in the block's native layout. CreatePlan maps the block's font to one of twelve standard names,
 * measures text with WPF GlyphTypeface advance widths from a Windows system font, and derives a
 * horizontal scale from the original lines. It then wraps the replacement into lines and places
 * each line from the original first baseline downward, building runs and per-character glyph
 * boxes. TryPreflightNativeTopology compares old and new text element by element and estimates how
 * far each edited source span grows. It returns acceptance, a request for reconstruction, or a
 * refusal. Loaded typefaces sit in a static cache that all instances share.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows.Media;
using CalleVia.Models;

namespace CalleVia.Services;

internal sealed class PdfTextBlockReflowService
{
    /// <summary>
    /// Lowest horizontal compression accepted anywhere in the service. It clamps inferred scales,
    /// sets the floor of the calibration search, and is the per-line rejection threshold.
    /// </summary>
    internal const double MinimumHorizontalScale = 0.55;
    /// <summary>
    /// Slack in points added to width comparisons, so a line measured a hair over its box still
    /// counts as fitting. It is also added to each justified run's clip width.
    /// </summary>
    private const double WidthTolerance = 0.05;
    /// <summary>
    /// A font file larger than 32 MiB is rejected before a GlyphTypeface is created from it.
    /// </summary>
    private const int MaximumFontBytes = 32 * 1024 * 1024;
    private readonly PdfDocumentLimits _limits;
    /// <summary>
    /// Optional mapping from the computed Windows Fonts path to another path. When it is absent,
    /// the computed path is used as is.
    /// </summary>
    private readonly Func<string, string>? _fontPathResolver;

    public PdfTextBlockReflowService(
        PdfDocumentLimits? limits = null,
        Func<string, string>? fontPathResolver = null)
    {
        // A missing limits object falls back to a default-constructed one, so later limit checks
        // never see null.
        _limits = limits ?? new PdfDocumentLimits();
        _fontPathResolver = fontPathResolver;
    }

    /// <summary>
    /// Builds a complete line, run and glyph layout for the replacement text. It throws
    /// PdfDocumentCompatibilityException whenever the text cannot be placed inside the original
    /// block bounds at a scale of at least MinimumHorizontalScale.
    /// </summary>
    public PdfTextBlockReflowPlan CreatePlan(
        PdfTextBlockDescriptor block,
        string replacementText,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(block);
        ArgumentNullException.ThrowIfNull(replacementText);
        cancellationToken.ThrowIfCancellationRequested();

        if (!block.CanReconstruct)
            throw new PdfDocumentCompatibilityException(block.ReconstructionRefusalReason ??
                                                        "This PDF text block cannot be safely reconstructed.");
        // Bounds with zero, negative or non-finite size are rejected here, because later steps
        // divide by widths and count lines against the height.
        if (replacementText.Length > _limits.MaxTextCharactersPerBlock ||
            !block.Bounds.IsFinite || block.Bounds.Width <= 0 || block.Bounds.Height <= 0)
            throw new PdfDocumentSecurityException(
                "The PDF block reflow request exceeds its safety bounds.");
        PdfTextShapingSafety.EnsureSimpleShaping(replacementText);

        // The font is derived only from the block's dominant style, so the whole reconstructed
        // block uses a single fallback typeface.
        string fontName = NormalizeFont(block.DominantStyle.FontName);
        double fontSize = EffectiveFontSize(block);
        var metrics = LoadFontMetrics(fontName, replacementText, fontSize, cancellationToken);
        // Line spacing and geometry come from the original lines. This keeps the reflowed
        // paragraph on the original baseline grid and indents.
        double lineSpacing = LineSpacing(block, fontSize);
        var geometry = AnalyzeGeometry(block, fontSize);
        // Existing PDFs often use several independent native text elements
        // that together have the same digit advances as a system-font
        // reconstruction. Infer the rendering engine's natural horizontal
        // scale from those local observations, then preserve the block's
        // original visible line count by searching the remaining scale range.
        // The rest of the paragraph therefore keeps its original wrapping,
        // margins, justification, and vertical placement.
        double baseHorizontalScale = InferFallbackHorizontalScale(
            block,
            metrics);
        // Calibration wraps the block's original text rather than the replacement. The resulting
        // scale reproduces the original line count, and the replacement is then wrapped at that
        // same scale.
        baseHorizontalScale = CalibrateFallbackHorizontalScale(
            block,
            geometry,
            metrics,
            fontSize,
            baseHorizontalScale,
            cancellationToken);
        var wrappedLines = Wrap(replacementText, block, geometry, metrics, fontSize, baseHorizontalScale, cancellationToken);

        // The earliest line by character offset gives the first baseline. Without lines, the
        // baseline sits 0.84 font sizes below the top edge, which matches the default ascent in
        // AnalyzeGeometry.
        double baseline = block.Lines.Count == 0
            ? block.Bounds.Top - fontSize * 0.84
            : block.Lines.OrderBy(line => line.Start).First().Baseline;
        int lineCapacity = Math.Max(1, block.Lines.Count);
        // Capacity is the larger of the original line count and the number of spacing steps that
        // fit down to the bottom edge. Example: baseline 700, bottom 660, descent 3, spacing 14
        // gives floor(43 / 14) + 1 = 4 lines. The checked cast throws OverflowException on an
        // extreme result instead of wrapping around.
        int maximumLines = Math.Max(
            lineCapacity,
            checked((int)Math.Floor((baseline - block.Bounds.Bottom + geometry.Descent) / lineSpacing)) + 1);
        if (wrappedLines.Count > maximumLines)
            throw new PdfDocumentCompatibilityException(
                $"The edited PDF paragraph needs {wrappedLines.Count:N0} lines, but its original region fits {maximumLines:N0}.");
        if (wrappedLines.Count > 0)
        {
            // Preserve extra above-centered capacity when the edited text fits,
            // but never allow the visible paragraph to descend outside its
            // original text block. A descender must remain above the original
            // block's bottom edge after the fallback font's descent is added.
            double requiredBaseline = baseline - ((wrappedLines.Count - 1) * lineSpacing);
            // This is how far the last line's descender would fall below the block's bottom edge.
            // Example: baseline 700 with 4 lines at spacing 14 puts the last baseline at 658. With
            // bottom 660 and descent 3, the overshoot is 5, so the whole paragraph shifts up to
            // baseline 705.
            double lowestDescent = block.Bounds.Bottom + geometry.Descent - requiredBaseline;
            if (lowestDescent > 0)
                baseline += lowestDescent;
            // After any upward shift, the first line's ascent may exceed the top edge by at most
            // the larger of 1 point and 0.2 font sizes.
            if (baseline + geometry.Ascent >
                block.Bounds.Top + Math.Max(1, fontSize * 0.2))
                throw new PdfDocumentCompatibilityException("The edited PDF paragraph would escape its original text block.");
        }

        var lines = new List<PdfTextBlockReflowLine>(wrappedLines.Count);
        for (int index = 0; index < wrappedLines.Count; index++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var wrapped = wrappedLines[index];
            double lineBaseline = baseline - index * lineSpacing;
            // This re-checks every line against both edges. The 0.01 bottom slack absorbs
            // floating-point drift from the repeated spacing subtraction.
            if (lineBaseline - geometry.Descent < block.Bounds.Bottom - 0.01 ||
                lineBaseline + geometry.Ascent > block.Bounds.Top + Math.Max(1, fontSize * 0.2))
                throw new PdfDocumentCompatibilityException("The edited PDF paragraph would escape its original text block.");
            double firstLeft = wrapped.IsParagraphFirstLine
                ? geometry.FirstLineLeft : geometry.BodyLeft;
            // Available width always runs from the indent to the right edge, even for centered or
            // right-aligned lines. That way the compression decision is independent of alignment.
            double availableWidth = block.Bounds.Right - firstLeft;
            double measuredWidth = metrics.Measure(wrapped.Text);
            // The line keeps the shared base scale when it fits within tolerance; otherwise it is
            // compressed to exactly the available width. Example: measured 300 at base 0.9 gives
            // 270; with 250 available, the scale becomes 250 / 300 ≈ 0.833. An empty line measures
            // 0, so it always keeps the base scale and never divides by zero.
            double horizontalScale = measuredWidth * baseHorizontalScale <= availableWidth + WidthTolerance
                ? baseHorizontalScale : availableWidth / measuredWidth;
            if (!double.IsFinite(horizontalScale) || horizontalScale < MinimumHorizontalScale)
                throw new PdfDocumentCompatibilityException("The edited PDF line cannot fit at a readable horizontal scale.");
            double width = measuredWidth * horizontalScale;
            // Centered and right-aligned lines use the whole block width. Left and justified lines
            // start at the first-line or body indent.
            double originX = geometry.Alignment switch
            {
                PdfTextBlockAlignment.Center => block.Bounds.Left + (block.Bounds.Width - width) / 2,
                PdfTextBlockAlignment.Right => block.Bounds.Right - width,
                _ => firstLeft
            };
            // Only non-final justified lines that contain whitespace are split into word runs. The
            // last line of each paragraph, like any single word, stays as one run.
            IReadOnlyList<PdfTextBlockReflowRun> runs =
                geometry.Alignment == PdfTextBlockAlignment.Justify &&
                !wrapped.IsParagraphLastLine &&
                wrapped.Text.Any(char.IsWhiteSpace)
                    ? CreateJustifiedRuns(wrapped, originX, block.Bounds.Right, lineBaseline, metrics,
                        fontSize, baseHorizontalScale, geometry.Ascent, geometry.Descent, cancellationToken)
                    : CreateSingleRun(wrapped, originX, lineBaseline, metrics, fontSize, horizontalScale,
                        availableWidth, geometry.Ascent, geometry.Descent);
            IReadOnlyList<PdfTextGlyphDescriptor> glyphs = CreateGlyphs(wrapped,
                runs, lineBaseline, metrics, fontSize, geometry.Ascent, geometry.Descent,
                cancellationToken);
            // A line with no runs gets a zero-size rectangle at its origin, because Union would
            // throw on an empty sequence.
            var bounds = runs.Count == 0
                ? new PdfRectangle(originX, lineBaseline, originX, lineBaseline)
                : Union(runs.Select(run => run.Bounds));
            lines.Add(new PdfTextBlockReflowLine(
                wrapped.Start, wrapped.Length, wrapped.Text, lineBaseline, bounds,
                Array.AsReadOnly(runs.ToArray()), Array.AsReadOnly(glyphs.ToArray())));
        }

        return new PdfTextBlockReflowPlan(
            replacementText,
            fontName,
            (float)fontSize,
            block.DominantStyle.FillColor,
            lineSpacing,
            geometry.Alignment,
            geometry.FirstLineLeft,
            geometry.BodyLeft,
            Array.AsReadOnly(lines.ToArray()));
    }

    /// <summary>
    /// Decides whether an edit can be applied to the existing native text operators. The result is
    /// (true, false, null) for acceptance, (false, true, reason) when only reconstruction is
    /// possible, and (false, false, reason) for outright refusal.
    /// </summary>
    public PdfNativeTopologyPreflight TryPreflightNativeTopology(
        PdfTextBlockDescriptor block,
        string replacementText,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(block);
        ArgumentNullException.ThrowIfNull(replacementText);
        cancellationToken.ThrowIfCancellationRequested();

        if (!block.IsSafelyEditable)
            return Refuse(block.EditRefusalReason ??
                          "This native PDF text block is view-only.");
        if (PdfTextShapingSafety.RequiresComplexShaping(
                replacementText, out int unsupportedCodePoint))
            return Refuse($"Text containing U+{unsupportedCodePoint:X4} " +
                          "requires complex shaping.");

        // Text is compared by grapheme cluster, not by UTF-16 unit. A changed cluster count, such
        // as an inserted or deleted character, can't map one-to-one onto existing glyphs.
        IReadOnlyList<TextSpan> oldElements = TextElements(
            block.Text, 0, block.Text.Length, cancellationToken);
        IReadOnlyList<TextSpan> newElements = TextElements(
            replacementText, 0, replacementText.Length, cancellationToken);
        if (oldElements.Count != newElements.Count)
            return ReconstructOrRefuse(
                block, "The edit changes the paragraph's character topology.");

        // All glyphs are flattened into one array ordered by character offset. This lets the
        // cursor below advance monotonically as elements are visited in order.
        var glyphs = block.Lines
            .SelectMany(line => line.Glyphs)
            .OrderBy(glyph => glyph.Start)
            .ToArray();
        var expansionsBySource = new Dictionary<int, double>();
        int glyphCursor = 0;
        for (int elementIndex = 0; elementIndex < oldElements.Count; elementIndex++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            TextSpan oldElement = oldElements[elementIndex];
            TextSpan newElement = newElements[elementIndex];
            // Identical elements are skipped, so only changed clusters contribute width growth.
            if (string.Equals(oldElement.Text, newElement.Text, StringComparison.Ordinal))
                continue;
            // Skip ignorable/generated PDF glyphs so a small replacement in
            // one character does not borrow the ink extent of neighboring
            // characters.
            while (glyphCursor < glyphs.Length &&
                   glyphs[glyphCursor].Start + glyphs[glyphCursor].Length <=
                   oldElement.Start)
                glyphCursor++;
            // Affected glyphs are those whose character range overlaps the changed element. The
            // inner loop stops at the first glyph that starts past the element's end.
            var affected = new List<PdfTextGlyphDescriptor>();
            for (int index = glyphCursor; index < glyphs.Length; index++)
            {
                if (glyphs[index].Start >= oldElement.Start + oldElement.Length)
                    break;
                if (glyphs[index].Start + glyphs[index].Length >
                    oldElement.Start)
                    affected.Add(glyphs[index]);
            }

            // An edit can stay native only when it touches real glyphs from exactly one source
            // span. Generated separators or glyphs from several spans mean the text must be
            // re-laid out.
            if (affected.Count == 0 || affected.Any(glyph => glyph.IsGeneratedSeparator) ||
                affected.Select(glyph => glyph.SourceSpanIndex).Distinct().Count() != 1)
                return ReconstructOrRefuse(
                    block,
                    "Changing a generated line or word separator requires paragraph reflow.");
            int sourceIndex = affected[0].SourceSpanIndex;
            // The unsigned cast also catches a negative index, so a single comparison covers both
            // ends of the range.
            if ((uint)sourceIndex >= (uint)block.SourceSpans.Count)
                return Refuse("The native PDF source mapping is incomplete.");

            PdfTextSourceSpan source;
            try
            {
                source = block.SourceSpans[sourceIndex];
                string fontName = NormalizeFont(source.FontName);
                double measuredFontSize = EffectiveFontSize(source, affected);
                var metrics = LoadFontMetrics(
                    fontName,
                    oldElement.Text + newElement.Text,
                    measuredFontSize,
                    cancellationToken);
                double oldAdvance = metrics.Measure(oldElement.Text);
                double newAdvance = metrics.Measure(newElement.Text);
                var oldBounds = Union(affected.Select(glyph => glyph.Bounds));
                double oldWidth = oldBounds.Width;
                // The shaping scale is the ratio of existing ink width to the fallback font's
                // advance, and it is applied to the new advance. Example: old width 6 with old
                // advance 5 gives 1.2; a new advance of 7.5 yields 9, an expansion of 3. A zero
                // old advance falls back to a scale of 1.
                double shapingScale = oldAdvance > 0 ? oldWidth / oldAdvance : 1;
                double expansion = newAdvance * shapingScale - oldWidth;
                // Expansions add up per source span, because several edited elements in one span
                // shift its right edge cumulatively.
                expansionsBySource[sourceIndex] =
                    expansionsBySource.GetValueOrDefault(sourceIndex) + expansion;
            }
            catch (PdfDocumentCompatibilityException ex)
            {
                // Font failures, such as no bundled mapping or an unmapped character, become a
                // refusal rather than a reconstruction, because reconstruction would need the same
                // fallback font.
                return Refuse(ex.Message);
            }
        }

        foreach (var (sourceIndex, expansion) in expansionsBySource)
        {
            // Growth of 0.25 points or less, and any shrinkage, is treated as unable to collide.
            if (expansion <= 0.25) continue;
            PdfTextSourceSpan source = block.SourceSpans[sourceIndex];
            var sourceGlyphs = glyphs
                .Where(glyph => glyph.SourceSpanIndex == sourceIndex && glyph.Length > 0)
                .ToArray();
            var line = block.Lines.FirstOrDefault(candidate =>
                candidate.Glyphs.Any(glyph => glyph.SourceSpanIndex == sourceIndex));
            if (line is null || sourceGlyphs.Length == 0)
                return ReconstructOrRefuse(block,
                    "The edited native run has incomplete collision geometry.");

            // Native examples commonly split a visual word into many CID text
            // show operations. Measure only neighboring text to the right of
            // this source's end. An edited source may still visually overlap
            // the source immediately to its left, and that mapped-to-mapped gap
            // has no role in deciding whether the replacement text fits.
            double nextLeft = line.Glyphs
                .Where(glyph => glyph.SourceSpanIndex >= 0 &&
                                glyph.SourceSpanIndex != sourceIndex &&
                                glyph.Bounds.Left >= source.Bounds.Right - .01)
                .Select(glyph => glyph.Bounds.Left)
                .DefaultIfEmpty(block.Bounds.Right + Math.Max(.5, source.FontSize * .2))
                .Min();
            double measuredFontSize = EffectiveFontSize(source, sourceGlyphs);
            // Allowed overlap is the larger of 0.25 points and 0.18 font sizes. At size 10, for
            // example, that is 1.8 points.
            double horizontalTolerance = Math.Max(.25, measuredFontSize * .18);
            if (source.Bounds.Right + expansion >
                nextLeft + horizontalTolerance)
                return ReconstructOrRefuse(block,
                    "The replacement would collide with neighboring PDF text in the native layout.");
        }

        return new PdfNativeTopologyPreflight(true, false, null);
    }

    /// <summary>
    /// Lets a failed native check fall back to reconstruction only when the block permits it;
    /// otherwise the edit is refused.
    /// </summary>
    private static PdfNativeTopologyPreflight ReconstructOrRefuse(
        PdfTextBlockDescriptor block, string reason) => block.CanReconstruct
            ? new PdfNativeTopologyPreflight(false, true, reason)
            : Refuse(reason);

    private static PdfNativeTopologyPreflight Refuse(string reason) =>
        new(false, false, reason);

    /// <summary>
    /// Greedy line breaking per paragraph in unscaled font units. Lines break at the last
    /// whitespace that fit, or mid-word when a line has none. Returned Start and Length index into
    /// value, and leading and trailing whitespace is trimmed from each line.
    /// </summary>
    private static IReadOnlyList<WrappedLine> Wrap(
        string value,
        PdfTextBlockDescriptor block,
        BlockGeometry geometry,
        FontMetricContext metrics,
        double fontSize,
        double baseHorizontalScale,
        CancellationToken cancellationToken)
    {
        var paragraphs = SplitParagraphs(value);
        var wrapped = new List<WrappedLine>();
        foreach (var paragraph in paragraphs)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // An empty paragraph, for example between two consecutive line breaks, still occupies
            // one empty line marked as both first and last.
            if (paragraph.Length == 0)
            {
                wrapped.Add(new WrappedLine(paragraph.Start, 0, string.Empty, true, true));
                continue;
            }

            var elements = TextElements(value, paragraph.Start, paragraph.Length, cancellationToken);
            // Element widths are measured once per paragraph at the unscaled font size. The limit
            // below is divided by the scale so both sides share one unit.
            double[] widths = elements.Select(element => metrics.Measure(element.Text)).ToArray();
            int start = 0;
            bool firstLine = true;
            var paragraphLines = new List<WrappedLine>();
            while (start < elements.Count)
            {
                cancellationToken.ThrowIfCancellationRequested();
                double left = firstLine ? geometry.FirstLineLeft : geometry.BodyLeft;
                // Example: right edge 500, indent 100 and scale 0.8 allow 400 / 0.8 = 500 unscaled
                // units per line.
                double maximum = (block.Bounds.Right - left) / baseHorizontalScale;
                int nextExclusive = start;
                int breakCandidate = -1;
                double width = 0;
                while (nextExclusive < elements.Count)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // WPF's line-break probe reports width as an accumulated
                    // double. Match the two-decimal word-processor behavior by
                    // accepting a line whose measured width is within its
                    // finite rendering tolerance; the rendered max-width clip
                    // below still prevents escaping the PDF text box.
                    if (width + widths[nextExclusive] > maximum + WidthTolerance) break;
                    width += widths[nextExclusive];
                    // Remembers the last whitespace element that still fit, so the line can end on
                    // a word boundary.
                    if (elements[nextExclusive].Text.All(char.IsWhiteSpace))
                        breakCandidate = nextExclusive;
                    nextExclusive++;
                }

                // Nothing fit, so a single element is wider than the line. It is placed alone
                // unless even MinimumHorizontalScale can't bring it inside the available width in
                // points.
                if (nextExclusive == start)
                {
                    var element = elements[start];
                    // Never split an atomic character/cluster. When its
                    // measured width is narrower than the edited target box at
                    // the extraction-derived scale, keep that scale (up to the
                    // software minimum) rather than expanding characters and
                    // collapsing spaces; the rendered clip rectangle is the
                    // final guard against overlapping adjacent text.
                    if (widths[start] * MinimumHorizontalScale >
                        maximum * baseHorizontalScale + WidthTolerance)
                        throw new PdfDocumentCompatibilityException(
                            "A PDF text element cannot fit inside the original block at a readable scale.");
                    nextExclusive = start + 1;
                }
                else if (nextExclusive < elements.Count && breakCandidate >= start)
                {
                    nextExclusive = breakCandidate + 1;
                }

                int lineStart = elements[start].Start;
                // Leading and trailing whitespace is trimmed from the line's character range. A
                // whitespace-only line therefore ends up zero-length.
                int lineEnd = elements[nextExclusive - 1].Start + elements[nextExclusive - 1].Length;
                while (lineEnd > lineStart && char.IsWhiteSpace(value[lineEnd - 1])) lineEnd--;
                while (lineStart < lineEnd && char.IsWhiteSpace(value[lineStart])) lineStart++;
                paragraphLines.Add(new WrappedLine(
                    lineStart, lineEnd - lineStart, value[lineStart..lineEnd], firstLine, false));
                start = nextExclusive;
                // Whitespace elements after the break are consumed, so the next line never starts
                // with a space.
                while (start < elements.Count &&
                       elements[start].Text.All(char.IsWhiteSpace)) start++;
                firstLine = false;
            }
            if (paragraphLines.Count > 0)
            {
                // Only the final line of each paragraph is flagged, which keeps that line from
                // being justified.
                paragraphLines[^1] = paragraphLines[^1] with { IsParagraphLastLine = true };
                wrapped.AddRange(paragraphLines);
            }
        }
        return wrapped;
    }

    /// <summary>
    /// Produces at most one run spanning the whole line, with maximumWidth carried along as the
    /// run's clip width. Empty text yields no runs.
    /// </summary>
    private static IReadOnlyList<PdfTextBlockReflowRun> CreateSingleRun(
        WrappedLine line,
        double originX,
        double baseline,
        FontMetricContext metrics,
        double fontSize,
        double horizontalScale,
        double maximumWidth,
        double ascent,
        double descent)
    {
        if (line.Text.Length == 0) return [];
        double width = metrics.Measure(line.Text) * horizontalScale;
        return [new PdfTextBlockReflowRun(
            line.Start,
            line.Length,
            line.Text,
            new PdfPoint(originX, baseline),
            new PdfRectangle(originX, baseline - descent, originX + width, baseline + ascent),
            horizontalScale,
            maximumWidth)];
    }

    /// <summary>
    /// Spreads a line's words across the full width from left to right by equal extra gaps. It
    /// falls back to one run at the base scale when there are fewer than two words or the gap is
    /// outside 0.12 to 2.5 font sizes.
    /// </summary>
    private static IReadOnlyList<PdfTextBlockReflowRun> CreateJustifiedRuns(
        WrappedLine line,
        double left,
        double right,
        double baseline,
        FontMetricContext metrics,
        double fontSize,
        double baseHorizontalScale,
        double ascent,
        double descent,
        CancellationToken cancellationToken)
    {
        var spans = WordSpans(line.Text, line.Start, cancellationToken);
        if (spans.Count < 2)
            return CreateSingleRun(line, left, baseline, metrics, fontSize, baseHorizontalScale,
                right - left, ascent, descent);
        double[] widths = spans.Select(word => metrics.Measure(word.Text) * baseHorizontalScale).ToArray();
        // Example: left 100, right 500, word widths summing to 340 across 4 words give (400 − 340)
        // / 3 = 20 per gap. At size 10 the accepted range is 1.2 to 25, so justification applies.
        double extra = (right - left - widths.Sum()) / (spans.Count - 1);
        if (!double.IsFinite(extra) || extra < fontSize * 0.12 || extra > fontSize * 2.5)
            return CreateSingleRun(line, left, baseline, metrics, fontSize, baseHorizontalScale,
                right - left, ascent, descent);
        var runs = new List<PdfTextBlockReflowRun>(spans.Count);
        double cursor = left;
        for (int index = 0; index < spans.Count; index++)
        {
            var span = spans[index];
            // Each word's clip width is its own scaled width plus WidthTolerance, so rounding
            // can't clip the last character.
            runs.Add(new PdfTextBlockReflowRun(
                span.Start,
                span.Length,
                span.Text,
                new PdfPoint(cursor, baseline),
                new PdfRectangle(cursor, baseline - descent, cursor + widths[index], baseline + ascent),
                baseHorizontalScale,
                widths[index] + WidthTolerance));
            cursor += widths[index] + extra;
        }

        return runs;
    }

    /// <summary>
    /// Builds per-cluster glyph boxes by walking each run from its origin at the run's own scale.
    /// It then fills each gap between adjacent runs with one generated separator glyph, which
    /// TryPreflightNativeTopology treats as requiring reflow. The result is sorted by character
    /// offset.
    /// </summary>
    private static IReadOnlyList<PdfTextGlyphDescriptor> CreateGlyphs(
        WrappedLine line,
        IReadOnlyList<PdfTextBlockReflowRun> runs,
        double baseline,
        FontMetricContext metrics,
        double fontSize,
        double ascent,
        double descent,
        CancellationToken cancellationToken)
    {
        var glyphs = new List<PdfTextGlyphDescriptor>();
        foreach (var run in runs)
        {
            cancellationToken.ThrowIfCancellationRequested();
            double cursor = run.Origin.X;
            foreach (var element in TextElements(run.Text, 0, run.Text.Length, cancellationToken))
            {
                double width = metrics.Measure(element.Text) * run.HorizontalScale;
                glyphs.Add(new PdfTextGlyphDescriptor(
                    run.Start + element.Start,
                    element.Length,
                    element.Text,
                    new PdfRectangle(cursor, baseline - descent, cursor + width, baseline + ascent),
                    new PdfPoint(cursor, baseline)));
                cursor += width;
            }
        }

        for (int index = 1; index < runs.Count; index++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var previous = runs[index - 1];
            var current = runs[index];
            int gapStart = previous.Start + previous.Length;
            int gapLength = current.Start - gapStart;
            // A separator is added only when the character gap between runs is non-empty and lies
            // inside this line's range, so Substring can't go out of bounds.
            if (gapLength <= 0 ||
                gapStart < line.Start ||
                gapStart + gapLength > line.Start + line.Length) continue;
            int offset = gapStart - line.Start;
            string separator = line.Text.Substring(offset, gapLength);
            // The separator box spans the visual gap from the previous run's right edge to the
            // next run's left edge. Justified spacing is therefore covered by it.
            glyphs.Add(new PdfTextGlyphDescriptor(
                gapStart,
                gapLength,
                separator,
                new PdfRectangle(previous.Bounds.Right, baseline - descent,
                    current.Bounds.Left, baseline + ascent),
                new PdfPoint(previous.Bounds.Right, baseline),
                IsGeneratedSeparator: true));
        }

        return glyphs.OrderBy(item => item.Start).ToArray();
    }

    /// <summary>
    /// Infers alignment, first-line and body indents, and typical ascent and descent from the
    /// original line boxes. With no lines it assumes left alignment at the block edge, an ascent of
    /// 0.84 font sizes and a descent of 0.28.
    /// </summary>
    private static BlockGeometry AnalyzeGeometry(PdfTextBlockDescriptor block, double fontSize)
    {
        var ordered = block.Lines.OrderBy(line => line.Start).ToArray();
        if (ordered.Length == 0)
            return new BlockGeometry(PdfTextBlockAlignment.Left, block.Bounds.Left,
                block.Bounds.Left, fontSize * .84, fontSize * .28);
        // Body lines exclude the first line, so a first-line indent doesn't skew the body indent.
        // A single-line block uses that line for both.
        var bodyLines = ordered.Length > 1 ? ordered.Skip(1).ToArray() : ordered;
        double bodyLeft = Median(bodyLines.Select(line => line.Bounds.Left).Order().ToArray(), block.Bounds.Left);
        double firstLeft = ordered[0].Bounds.Left;
        // Alignment tolerance is at least 1 point, or 0.35 font sizes. At size 12 it is 4.2, so a
        // justified paragraph's last line must end more than 6.3 points short of the right edge.
        double tolerance = Math.Max(1, fontSize * 0.35);
        var centers = ordered.Select(line => (line.Bounds.Left + line.Bounds.Right) / 2).ToArray();
        var rights = ordered.Select(line => line.Bounds.Right).ToArray();
        var lefts = ordered.Select(line => line.Bounds.Left).ToArray();
        bool center = MaxDeviation(centers) <= tolerance;
        bool right = MaxDeviation(rights) <= tolerance;
        bool left = MaxDeviation(lefts) <= tolerance;
        // Justify needs at least two lines, every line but the last flush with both the body
        // indent and the right edge, and a clearly short last line. Because the first line is held
        // to the body indent too, an indented first line prevents Justify. Otherwise, Center
        // applies only if centers agree while lefts and rights don't, and Right only if rights
        // agree while lefts don't.
        var alignment = ordered.Length >= 2 &&
            ordered.Take(ordered.Length - 1).All(line =>
                Math.Abs(line.Bounds.Left - bodyLeft) <= tolerance &&
                Math.Abs(block.Bounds.Right - line.Bounds.Right) <= tolerance) &&
            block.Bounds.Right - ordered[^1].Bounds.Right > tolerance * 1.5
                ? PdfTextBlockAlignment.Justify
                : center && !left && !right
                    ? PdfTextBlockAlignment.Center
                    : right && !left
                        ? PdfTextBlockAlignment.Right
                        : PdfTextBlockAlignment.Left;
        // Ascent and descent are the medians of the line boxes' extents above and below their
        // baselines. A floor of 0.1 keeps later box arithmetic from collapsing to zero height.
        double ascent = Math.Max(
            0.1,
            Median(
                ordered.Select(line => line.Bounds.Top - line.Baseline).Order().ToArray(),
                fontSize * .84));
        double descent = Math.Max(
            0.1,
            Median(
                ordered.Select(line => line.Baseline - line.Bounds.Bottom).Order().ToArray(),
                fontSize * .28));
        // Both indents are clamped to leave at least one point before the right edge. This keeps
        // every available width in CreatePlan and Wrap positive.
        return new BlockGeometry(
            alignment,
            Math.Clamp(firstLeft, block.Bounds.Left, block.Bounds.Right - 1),
            Math.Clamp(bodyLeft, block.Bounds.Left, block.Bounds.Right - 1),
            ascent,
            descent);
    }

    /// <summary>
    /// Maps any font name by substring to a family of Courier, Times or the Helvetica default, plus
    /// bold and oblique flags. Every resulting name is a key in FontFiles, and a null name yields
    /// "Helvetica".
    /// </summary>
    internal static string NormalizeFont(string fontName)
    {
        string value = fontName ?? string.Empty;
        bool bold = value.Contains("Bold", StringComparison.OrdinalIgnoreCase) ||
                    value.Contains("Black", StringComparison.OrdinalIgnoreCase) ||
                    value.Contains("Heavy", StringComparison.OrdinalIgnoreCase);
        bool oblique = value.Contains("Italic", StringComparison.OrdinalIgnoreCase) ||
                       value.Contains("Oblique", StringComparison.OrdinalIgnoreCase);
        string family = value.Contains("Courier", StringComparison.OrdinalIgnoreCase) ||
                        value.Contains("Mono", StringComparison.OrdinalIgnoreCase)
            ? "Courier"
            : value.Contains("Times", StringComparison.OrdinalIgnoreCase) ||
              value.Contains("Roman", StringComparison.OrdinalIgnoreCase) ||
              value.Contains("Serif", StringComparison.OrdinalIgnoreCase)
                ? "Times"
                : "Helvetica";
        return (family, bold, oblique) switch
        {
            ("Courier", true, true) => "Courier-BoldOblique",
            ("Courier", true, false) => "Courier-Bold",
            ("Courier", false, true) => "Courier-Oblique",
            ("Times", true, true) => "Times-BoldItalic",
            ("Times", true, false) => "Times-Bold",
            ("Times", false, true) => "Times-Italic",
            ("Times", false, false) => "Times-Roman",
            ("Helvetica", true, true) => "Helvetica-BoldOblique",
            ("Helvetica", true, false) => "Helvetica-Bold",
            ("Helvetica", false, true) => "Helvetica-Oblique",
            _ => family
        };
    }

    /// <summary>
    /// Estimates how much narrower the original lines render than the fallback font by dividing
    /// each line's extracted width by its fallback advance. Lines shorter than three characters and
    /// non-finite ratios are dropped, and each ratio is clamped to [MinimumHorizontalScale, 1].
    /// Measure throws if a line contains a character the font can't map.
    /// </summary>
    private static double InferFallbackHorizontalScale(
        PdfTextBlockDescriptor block,
        FontMetricContext metrics)
    {
        double[] scales = block.Lines
            .Where(line => line.Text.Length >= 3 && line.Bounds.Width > 0)
            .Select(line =>
            {
                double nativeAdvance = metrics.Measure(line.Text);
                return nativeAdvance <= 0 ? 1 : line.Bounds.Width / nativeAdvance;
            })
            .Where(double.IsFinite)
            .Select(value => Math.Clamp(value, MinimumHorizontalScale, 1))
            .Order()
            .ToArray();
        if (scales.Length == 0) return 1;
        // Some external PDF renderers slightly expand a replacement text
        // element after its own source elements have been paired by CID/CMap.
        // Its source lines remain the best rendering-engine measurement for
        // identifying that local expansion. Use a left quartile rather than
        // the minimum: a narrow local measurement cannot shrink an entire
        // block, while each observed line is still covered without expanding
        // inter-word spacing. Shared line geometry then preserves the original
        // paragraph's wrapping and justification.
        int scaleIndex = (int)Math.Floor((scales.Length - 1) * 0.25);
        // The neighboring native elements are useful as a signal that the
        // fallback renderer uses a narrower Unicode font, but a micro-fit can
        // create distracting new word gaps in small replacement edits. Shrink
        // the observed native scale slightly and let the block calibration
        // preserve the original visual line count.
        return Math.Clamp(scales[scaleIndex] * 0.96, MinimumHorizontalScale, 1);
    }

    /// <summary>
    /// Finds a scale at which the block's original text wraps into no more lines than it originally
    /// had. It returns the inferred scale when that already fits, and throws when even the minimum
    /// scale does not.
    /// </summary>
    private static double CalibrateFallbackHorizontalScale(
        PdfTextBlockDescriptor block,
        BlockGeometry geometry,
        FontMetricContext metrics,
        double fontSize,
        double inferredScale,
        CancellationToken cancellationToken)
    {
        // Each probe re-runs the full Wrap of the original text. That call can itself throw when a
        // single element is too wide.
        int CountAt(double scale) =>
            Wrap(block.Text, block, geometry, metrics, fontSize, scale,
                cancellationToken).Count;

        int allowedLines = Math.Max(1, block.Lines.Count);
        if (CountAt(inferredScale) <= allowedLines) return inferredScale;

        // Search upward from the floor for the largest scale that still wraps
        // into the original block's vertical capacity. This can reduce the
        // fallback glyph scale below the native-source inference when needed
        // to fit a substantively longer edit, while the PDF content-stream
        // operator still clips anything wider than the original rectangle.
        // If even the floor cannot preserve the original capacity, reject
        // before allocating horizontal glyph parameters.
        if (CountAt(MinimumHorizontalScale) > allowedLines)
            throw new PdfDocumentCompatibilityException(
                "The original PDF paragraph cannot be reconstructed at the " +
                "minimum readable fallback scale.");
        double low = MinimumHorizontalScale;
        double high = inferredScale;
        // Bisection keeps low at a scale known to fit and high at one known not to. After 18
        // halvings, an interval of at most 0.45 shrinks to about 1.7e-6, and the largest fitting
        // scale found is returned.
        for (int iteration = 0; iteration < 18; iteration++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            double midpoint = (low + high) / 2;
            if (CountAt(midpoint) <= allowedLines) low = midpoint;
            else high = midpoint;
        }
        return low;
    }

    /// <summary>
    /// Chooses between the raw Tf size and Tf scaled by the length of the text matrix's vertical
    /// column, whichever is closer in log ratio to the median line height. Example: Tf 1 with D =
    /// 12 and line height 13 gives |log(12/13)| ≈ 0.08 against |log(1/13)| ≈ 2.56, so 12 wins. The
    /// result is clamped to 1–500.
    /// </summary>
    private static double EffectiveFontSize(PdfTextBlockDescriptor block)
    {
        double tf = block.DominantStyle.FontSize;
        var matrix = block.DominantStyle.Matrix;
        double transformed = tf * Math.Sqrt(matrix.C * matrix.C + matrix.D * matrix.D);
        double visualHeight = block.Lines.Count == 0 ? block.Bounds.Height
            : block.Lines.Select(line => line.Bounds.Height).Order().ElementAt(block.Lines.Count / 2);
        // A non-positive size or height scores double.MaxValue. When both scores are equal, the
        // comparison falls to the raw Tf.
        double transformedDifference = transformed > 0 && visualHeight > 0
            ? Math.Abs(Math.Log(transformed / visualHeight)) : double.MaxValue;
        double rawDifference = tf > 0 && visualHeight > 0
            ? Math.Abs(Math.Log(tf / visualHeight)) : double.MaxValue;
        double candidate = transformedDifference < rawDifference ? transformed : tf;
        return Math.Clamp(candidate, 1, 500);
    }

    /// <summary>
    /// Same choice as the block overload, but it compares against the height of the union of the
    /// span's glyph boxes. Callers must pass at least one glyph, because Union throws on an empty
    /// sequence.
    /// </summary>
    private static double EffectiveFontSize(
        PdfTextSourceSpan source,
        IReadOnlyList<PdfTextGlyphDescriptor> glyphs)
    {
        double tf = source.FontSize;
        var matrix = source.Matrix;
        double transformed = tf * Math.Sqrt(matrix.C * matrix.C + matrix.D * matrix.D);
        double visualHeight = Union(glyphs.Select(glyph => glyph.Bounds)).Height;
        double transformedDifference = transformed > 0 && visualHeight > 0
            ? Math.Abs(Math.Log(transformed / visualHeight)) : double.MaxValue;
        double rawDifference = tf > 0 && visualHeight > 0
            ? Math.Abs(Math.Log(tf / visualHeight)) : double.MaxValue;
        double candidate = transformedDifference < rawDifference ? transformed : tf;
        return Math.Clamp(candidate, 1, 500);
    }

    /// <summary>
    /// Takes the median positive gap between consecutive baselines, ordered by character offset,
    /// and never goes below one font size. Example: baselines 700, 686 and 672 give 14, but at font
    /// size 16 the result is 16. Without any gap it falls back to 1.2 font sizes.
    /// </summary>
    private static double LineSpacing(PdfTextBlockDescriptor block, double fontSize)
    {
        double[] baselines = block.Lines.OrderBy(line => line.Start)
            .Select(line => line.Baseline).ToArray();
        double[] differences = baselines.Zip(baselines.Skip(1), (first, second) => first - second)
            .Where(value => value > 0 && double.IsFinite(value)).Order().ToArray();
        return differences.Length == 0 ? fontSize * 1.2 : Math.Max(fontSize, differences[differences.Length / 2]);
    }

    /// <summary>
    /// Splits on CR, LF and CRLF, each counting as one break, and always returns at least one
    /// paragraph. Example: "a\r\nb\n" yields "a", "b" and an empty final paragraph.
    /// </summary>
    private static IReadOnlyList<TextSpan> SplitParagraphs(string value)
    {
        var paragraphs = new List<TextSpan>();
        int start = 0;
        for (int index = 0; index < value.Length; index++)
        {
            char current = value[index];
            if (current is '\r' or '\n')
            {
                paragraphs.Add(new TextSpan(start, index - start, value[start..index]));
                if (value[index] == '\r' && index + 1 < value.Length && value[index + 1] == '\n')
                    index++;
                start = index + 1;
            }
        }
        paragraphs.Add(new TextSpan(start, value.Length - start, value[start..]));
        return paragraphs;
    }

    /// <summary>
    /// Enumerates grapheme clusters of a substring and shifts their offsets back into the
    /// coordinates of the full string.
    /// </summary>
    private static IReadOnlyList<TextSpan> TextElements(string value, int start, int length, CancellationToken cancellationToken)
    {
        var elements = new List<TextSpan>();
        var enumerator = StringInfo.GetTextElementEnumerator(value.Substring(start, length));
        while (enumerator.MoveNext())
        {
            cancellationToken.ThrowIfCancellationRequested();
            string text = enumerator.GetTextElement();
            elements.Add(new TextSpan(start + enumerator.ElementIndex, text.Length, text));
        }
        return elements;
    }

    /// <summary>
    /// Returns maximal runs of non-whitespace characters with absolute offsets. The index equal to
    /// the length acts as a final boundary that closes the last word. Cancellation is checked once
    /// every 256 characters.
    /// </summary>
    private static IReadOnlyList<TextSpan> WordSpans(
        string value,
        int absoluteStart,
        CancellationToken cancellationToken)
    {
        var words = new List<TextSpan>();
        int wordStart = -1;
        for (int index = 0; index <= value.Length; index++)
        {
            if ((index & 0xff) == 0) cancellationToken.ThrowIfCancellationRequested();
            bool boundary = index == value.Length || char.IsWhiteSpace(value[index]);
            if (!boundary && wordStart < 0) wordStart = index;
            if (!boundary || wordStart < 0) continue;
            words.Add(new TextSpan(absoluteStart + wordStart, index - wordStart,
                value[wordStart..index]));
            wordStart = -1;
        }
        return words;
    }

    /// <summary>
    /// Resolves a normalized font name to a file in the Windows Fonts folder, optionally remapped
    /// by the resolver, and loads it once into the shared cache. The existence and size checks run
    /// only on a cache miss. The cache is keyed by resolved path, case-insensitively.
    /// </summary>
    private FontMetricContext LoadFontMetrics(
        string fontName,
        string value,
        double fontSize,
        CancellationToken cancellationToken)
    {
        if (!FontFiles.TryGetValue(fontName, out string? fileName))
            throw new PdfDocumentCompatibilityException(
                $"The PDF font '{fontName}' has no bundled fallback metrics.");
        string? windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        if (string.IsNullOrWhiteSpace(windows))
            throw new PdfDocumentCompatibilityException("The Windows font directory is unavailable.");
        string path = Path.Combine(windows, "Fonts", fileName);
        string resolved = _fontPathResolver?.Invoke(path) ?? path;
        TypefaceCache.TryGetValue(resolved, out GlyphTypeface? glyphTypeface);
        if (glyphTypeface is null)
        {
            var file = new FileInfo(resolved);
            if (!file.Exists || file.Length <= 0 || file.Length > MaximumFontBytes)
                throw new PdfDocumentCompatibilityException(
                    $"The system fallback font '{fileName}' is unavailable or too large.");
            // GetOrAdd makes concurrent callers end up with the same cached GlyphTypeface for a
            // path.
            glyphTypeface = TypefaceCache.GetOrAdd(resolved, selected =>
                new GlyphTypeface(new Uri(selected, UriKind.Absolute)));
        }
        return new FontMetricContext(glyphTypeface, fontSize);
    }

    /// <summary>
    /// Expects an already sorted list and returns the upper-middle element for even counts, or the
    /// fallback when the list is empty.
    /// </summary>
    private static double Median(IReadOnlyList<double> ordered, double fallback) =>
        ordered.Count == 0 ? fallback : ordered[ordered.Count / 2];

    /// <summary>
    /// Returns the largest distance from the mean, or 0 for no values. Example: lefts 72, 72 and 90
    /// have a mean of 78, giving a deviation of 12.
    /// </summary>
    private static double MaxDeviation(IReadOnlyList<double> values)
    {
        if (values.Count == 0) return 0;
        double average = values.Average();
        return values.Max(value => Math.Abs(value - average));
    }

    /// <summary>
    /// Returns the bounding box of all rectangles. Min and Max throw on an empty sequence, so every
    /// caller must supply at least one rectangle.
    /// </summary>
    private static PdfRectangle Union(IEnumerable<PdfRectangle> source)
    {
        var values = source.ToArray();
        return new PdfRectangle(values.Min(value => value.Left), values.Min(value => value.Bottom),
            values.Max(value => value.Right), values.Max(value => value.Top));
    }

    /// <summary>
    /// Covers exactly the twelve names NormalizeFont can return. Any other name makes
    /// LoadFontMetrics throw.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> FontFiles =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["Courier"] = "cour.ttf",
            ["Courier-Bold"] = "courbd.ttf",
            ["Courier-BoldOblique"] = "courbi.ttf",
            ["Courier-Oblique"] = "couri.ttf",
            ["Helvetica"] = "arial.ttf",
            ["Helvetica-Bold"] = "arialbd.ttf",
            ["Helvetica-BoldOblique"] = "arialbi.ttf",
            ["Helvetica-Oblique"] = "ariali.ttf",
            ["Times-Bold"] = "timesbd.ttf",
            ["Times-BoldItalic"] = "timesbi.ttf",
            ["Times-Italic"] = "timesi.ttf",
            ["Times-Roman"] = "times.ttf"
        };

    /// <summary>
    /// A static cache shared by every instance and thread for the life of the process.
    /// </summary>
    private static readonly ConcurrentDictionary<string, GlyphTypeface> TypefaceCache =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Indents are absolute x positions in block coordinates; ascent and descent are distances
    /// above and below a baseline.
    /// </summary>
    private sealed record BlockGeometry(
        PdfTextBlockAlignment Alignment,
        double FirstLineLeft,
        double BodyLeft,
        double Ascent,
        double Descent);

    /// <summary>
    /// Start and Length index into the wrapped string after whitespace trimming. The two flags
    /// drive first-line indentation and whether a line is justified.
    /// </summary>
    private sealed record WrappedLine(
        int Start,
        int Length,
        string Text,
        bool IsParagraphFirstLine,
        bool IsParagraphLastLine);

    private sealed record TextSpan(int Start, int Length, string Text);

    /// <summary>
    /// Measures text by summing GlyphTypeface advance widths, which are in em units, multiplied by
    /// the font size.
    /// </summary>
    private sealed class FontMetricContext
    {
        private readonly GlyphTypeface _typeface;
        private readonly double _fontSize;

        public FontMetricContext(GlyphTypeface typeface, double fontSize)
        {
            _typeface = typeface;
            _fontSize = fontSize;
        }

        /// <summary>
        /// CR and LF add no width, and a tab counts as four spaces. Characters are read as runes so
        /// surrogate pairs map to one glyph. Any character without a glyph or advance throws
        /// instead of being measured as zero.
        /// </summary>
        public double Measure(string value)
        {
            double width = 0;
            foreach (Rune rune in value.EnumerateRunes())
            {
                if (rune.Value is '\n' or '\r') continue;
                if (rune.Value == '\t')
                {
                    width += SpaceAdvance() * 4;
                    continue;
                }
                if (!_typeface.CharacterToGlyphMap.TryGetValue(rune.Value, out ushort glyph) ||
                    !_typeface.AdvanceWidths.TryGetValue(glyph, out double glyphWidth))
                    throw new PdfDocumentCompatibilityException(
                        $"The installed Unicode fallback font cannot represent U+{rune.Value:X4}; " +
                        "the PDF was not changed.");
                width += glyphWidth * _fontSize;
            }
            return width;
        }

        /// <summary>
        /// Falls back to a quarter em when the font has no space glyph or advance.
        /// </summary>
        private double SpaceAdvance()
        {
            return _typeface.CharacterToGlyphMap.TryGetValue(' ', out ushort space) &&
                   _typeface.AdvanceWidths.TryGetValue(space, out double width)
                ? width * _fontSize : _fontSize * 0.25;
        }
    }
}
