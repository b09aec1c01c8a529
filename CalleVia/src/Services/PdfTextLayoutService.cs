/*
 * Turns one page's native per-character PDF geometry into frozen, reading-ordered text blocks,
 * each with lines, words, glyphs, source spans, a kind, and the reasons editing or reflow is
 * refused. Build checks limits and keeps only glyphs of objects whose visible text is fully
 * mapped. BuildLines groups those glyphs into baseline bands and splits the bands at wide gaps or
 * at gutters shared by several bands. BuildBlockComponents joins lines into blocks with a disjoint
 * set, and BuildBlock composes each block, recording every object in a set shared across calls so
 * no object lands in two blocks. Unclaimed objects become view-only blocks, AssignReadingOrder
 * numbers all blocks by column lanes, and identifiers are SHA-256 content fingerprints, so
 * identical input yields identical ids.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using CalleVia.Models;

namespace CalleVia.Services;

/// <summary>
/// Deterministically derives immutable lines and paragraphs from native PDF text geometry.
/// </summary>
public sealed class PdfTextLayoutService
{
    /// <summary>
    /// Threshold below which a matrix component counts as zero when GetWritingMode decides between
    /// horizontal, vertical and rotated text.
    /// </summary>
    private const double AxisTolerance = 0.0001;
    /// <summary>
    /// Upper bound on column lanes in AssignReadingOrder; creating one more lane throws a
    /// PdfDocumentSecurityException.
    /// </summary>
    private const int MaximumColumnLanes = 256;
    /// <summary>
    /// This class reads MaxTextObjectsPerPage, MaxTextGlyphsPerPage, MaxTextBlocksPerPage and
    /// MaxTextCharactersPerBlock from these limits.
    /// </summary>
    private readonly PdfDocumentLimits _limits;

    public PdfTextLayoutService(PdfDocumentLimits? limits = null)
    {
        // With no limits passed, a fixed default set is built; the argument order follows the
        // PdfDocumentLimits constructor.
        _limits = limits ?? new PdfDocumentLimits(
            128L * 1024 * 1024,
            2_500,
            20_000d,
            40_000_000L,
            100_000,
            10_000,
            512L * 1024 * 1024,
            1_000_000,
            20_000,
            250_000);
    }

    internal PdfPageTextLayoutDescriptor Build(
        PdfPageDescriptor page,
        int pageIndex,
        IReadOnlyList<PdfTextObjectDescriptor> objects,
        IReadOnlyList<PdfNativeTextGlyph> glyphs,
        CancellationToken cancellationToken = default)
    {
        // Passes an empty obstacle list, so ApplyObstacleSafety returns every block unchanged and
        // no block loses reconstruction because of page graphics.
        return Build(page, pageIndex, objects, glyphs, Array.Empty<PdfNativePageObstacle>(), cancellationToken);
    }

    internal PdfPageTextLayoutDescriptor Build(
        PdfPageDescriptor page,
        int pageIndex,
        IReadOnlyList<PdfTextObjectDescriptor> objects,
        IReadOnlyList<PdfNativeTextGlyph> glyphs,
        IReadOnlyList<PdfNativePageObstacle> obstacles,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(page);
        ArgumentNullException.ThrowIfNull(objects);
        ArgumentNullException.ThrowIfNull(glyphs);
        ArgumentNullException.ThrowIfNull(obstacles);
        if (pageIndex < 0)
            throw new ArgumentOutOfRangeException(nameof(pageIndex));

        cancellationToken.ThrowIfCancellationRequested();
        // Counts are checked before any grouping or sorting, so oversized pages are refused before
        // the quadratic and sorting work below.
        if (objects.Count > _limits.MaxTextObjectsPerPage ||
            glyphs.Count > _limits.MaxTextGlyphsPerPage)
            throw new PdfDocumentSecurityException("The PDF text layout exceeds the configured safety limits.");
        // ToDictionary throws on a repeated SourceObjectIndex, so each object index must appear
        // once in objects.
        Dictionary<int, PdfTextObjectDescriptor> objectByIndex =
            objects.ToDictionary(item => item.SourceObjectIndex);
        // Glyphs with a negative SourceObjectIndex have no owning object and are dropped. Each
        // object's glyphs are sorted by source text offset, then page text index, as
        // HasCompleteMeaningfulCoverage expects.
        Dictionary<int, IReadOnlyList<PdfNativeTextGlyph>> glyphsByObject = glyphs
            .Where(item => item.SourceObjectIndex >= 0)
            .GroupBy(item => item.SourceObjectIndex)
            .ToDictionary(
                group => group.Key,
                group => (IReadOnlyList<PdfNativeTextGlyph>)group
                    .OrderBy(item => item.SourceTextStart)
                    .ThenBy(item => item.PageTextIndex)
                    .ToArray());
        // Only safely editable objects whose every non-whitespace text element is covered by
        // reliably mapped glyphs qualify. Glyphs of any other object never reach paragraph
        // building, so such objects fall through to the view-only loop below.
        HashSet<int> fullyMappedObjects = objects
            .Where(item => item.IsSafelyEditable &&
                glyphsByObject.TryGetValue(item.SourceObjectIndex, out IReadOnlyList<PdfNativeTextGlyph>? objectGlyphs) &&
                HasCompleteMeaningfulCoverage(item.Text, objectGlyphs))
            .Select(item => item.SourceObjectIndex)
            .ToHashSet();

        // Beyond belonging to a qualifying object, a glyph needs non-empty text, finite
        // non-negative bounds and a finite baseline origin. The survivors become lines, and the
        // lines are joined into components, one per candidate block.
        IReadOnlyList<IReadOnlyList<RawLine>> components = BuildBlockComponents(BuildLines(
            glyphs
                .Where(item => item.SourceObjectIndex >= 0 &&
                    item.HasReliableSourceMapping &&
                    fullyMappedObjects.Contains(item.SourceObjectIndex) &&
                    !string.IsNullOrEmpty(item.Text) &&
                    item.Bounds.IsFinite &&
                    item.Bounds.Width >= 0d &&
                    item.Bounds.Height >= 0d &&
                    double.IsFinite(item.BaselineOrigin.X) &&
                    double.IsFinite(item.BaselineOrigin.Y) &&
                    objectByIndex.ContainsKey(item.SourceObjectIndex))
                .ToArray(),
            objectByIndex,
            cancellationToken), objectByIndex, cancellationToken);

        var blocks = new List<PdfTextBlockDescriptor>(components.Count);
        // Shared with BuildBlock, which adds each object it claims and throws if an object is
        // claimed twice. The loop below uses it to find objects no block took.
        var assignedObjects = new HashSet<int>();
        foreach (IReadOnlyList<RawLine> component in components)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // BuildBlock returns null only for a component without objects. Obstacle checks happen
            // before freezing, so the frozen snapshot carries the adjusted fingerprint.
            PdfTextBlockDescriptor? block = BuildBlock(page, component, objectByIndex, assignedObjects);
            if (block is not null)
                blocks.Add(PdfTextBlockSnapshot.Freeze(ApplyObstacleSafety(block, obstacles)));
            // Checked after each addition, so processing stops at the first block past the limit.
            if (blocks.Count > _limits.MaxTextBlocksPerPage)
                throw new PdfDocumentSecurityException("The PDF page contains too many logical text blocks.");
        }

        // A PDF page may legitimately contain no extractable paragraphs (for
        // example, outlined or image-only text). Every native object that no
        // paragraph claimed still receives exactly one view-only block.
        foreach (PdfTextObjectDescriptor item in objects
            .Where(item => !assignedObjects.Contains(item.SourceObjectIndex) &&
                !string.IsNullOrWhiteSpace(item.Text) &&
                item.Bounds.IsFinite && item.Bounds.Width > 0d && item.Bounds.Height > 0d)
            .OrderByDescending(item => item.Bounds.Top)
            .ThenBy(item => item.Bounds.Left)
            .ThenBy(item => item.SourceObjectIndex))
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Only unclaimed objects with non-whitespace text and finite, positive-area bounds
            // reach here. They are visited top to bottom, then left to right, then by object
            // index, and each becomes a whole-object view-only block.
            blocks.Add(PdfTextBlockSnapshot.Freeze(BuildUnmappedBlock(page, item)));
            if (blocks.Count > _limits.MaxTextBlocksPerPage)
                throw new PdfDocumentSecurityException("The PDF page contains too many logical text blocks.");
        }

        // AssignReadingOrder returns copies with reading order and column set through
        // with-expressions, so each copy is frozen again.
        PdfTextBlockDescriptor[] ordered = AssignReadingOrder(page, blocks)
            .Select(PdfTextBlockSnapshot.Freeze)
            .ToArray();
        return new PdfPageTextLayoutDescriptor(page.Id, pageIndex, Array.AsReadOnly(ordered));
    }

    /// <summary>
    /// Produces raw lines from filtered glyphs. Horizontal glyphs are banded by baseline and split
    /// into segments; every other glyph becomes its own line.
    /// </summary>
    private static IReadOnlyList<RawLine> BuildLines(
        IReadOnlyList<PdfNativeTextGlyph> glyphs,
        IReadOnlyDictionary<int, PdfTextObjectDescriptor> objects,
        CancellationToken cancellationToken)
    {
        // Both horizontal directions are banded together, sorted from the highest baseline down,
        // then left to right. Vertical and rotated glyphs are left for the loop at the end.
        var horizontalFirstGlyphs = glyphs
            .Where(item => PdfTextLayoutService.GetWritingMode(item.Matrix) is PdfTextWritingMode.HorizontalLeftToRight or PdfTextWritingMode.HorizontalRightToLeft)
            .OrderByDescending(item => item.BaselineOrigin.Y)
            .ThenBy(item => item.Bounds.Left)
            .ThenBy(item => item.SourceObjectIndex)
            .ThenBy(item => item.SourceTextStart)
            .ToArray();
        // Greedy banding: a glyph joins the current band when its baseline lies within 0.32 times
        // the smaller of its font size and the band's smallest font size from the band's running
        // mean baseline. Example: mean 700 with smallest font 10 gives tolerance 3.2, so a
        // baseline of 697.5 joins and 696 starts a new band.
        var bands = new List<List<PdfNativeTextGlyph>>();
        List<PdfNativeTextGlyph>? current = null;
        double sum = 0d, minimumFont = 0d;
        foreach (PdfNativeTextGlyph glyph in horizontalFirstGlyphs)
        {
            cancellationToken.ThrowIfCancellationRequested();
            double font = EffectiveFontSize(objects[glyph.SourceObjectIndex]);
            double center = current is { Count: > 0 } ? sum / current.Count : double.NaN;
            if (current is null || Math.Abs(center - glyph.BaselineOrigin.Y) > Math.Min(font, minimumFont) * 0.32d)
            {
                // A new band restarts the running sum and takes this glyph's font as its smallest
                // size.
                current = [];
                bands.Add(current);
                sum = 0d;
                minimumFont = font;
            }
            current.Add(glyph);
            sum += glyph.BaselineOrigin.Y;
            minimumFont = Math.Min(minimumFont, font);
        }

        // A long unbroken vertical gutter separates table columns before the
        // topological graph can perceive ordinary lines as a connected body.
        // This is intentionally scoped to dense virtual scanlines; small annual
        // report tables retain the established per-line separation path.
        IReadOnlyList<GutterStrip> persistentGutters = FindPersistentGutters(
            bands,
            objects,
            cancellationToken);
        var rawLines = new List<RawLine>();
        for (int bandIndex = 0; bandIndex < bands.Count; bandIndex++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            List<PdfNativeTextGlyph> band = bands[bandIndex];
            bool containsRightToLeft = band.Any(item => ContainsRightToLeftText(item.Text));
            PdfNativeTextGlyph[] ordered = band
                .OrderBy(item => item.Bounds.Left)
                .ThenBy(item => item.SourceObjectIndex)
                .ThenBy(item => item.SourceTextStart)
                .ToArray();
            double[] positiveGlyphWidths = ordered
                .Where(glyph => glyph.Bounds.Width > 0d)
                .Select(glyph => glyph.Bounds.Width)
                .Order()
                .ToArray();
            // Median needs sorted input, which the Order calls above provide. The fallbacks of 1
            // and 10 apply when a band has no positive-width glyph.
            double typicalGlyphWidth = Median(positiveGlyphWidths, 1d);
            double[] fontSizes = ordered
                .Select(glyph => EffectiveFontSize(objects[glyph.SourceObjectIndex]))
                .Order()
                .ToArray();
            double typicalFontSize = Median(fontSizes, 10d);
            // A gap over noGapThreshold splits only if a persistent gutter lies inside it; a gap
            // over tableGapThreshold always splits. Example: median width 5 and font 10 give
            // thresholds of max(7.5, 6) = 7.5 and max(22.5, 24) = 24, so a gap of 10 splits only
            // at a gutter and a gap of 30 always splits.
            double noGapThreshold = Math.Max(typicalGlyphWidth * 1.5d, typicalFontSize * 0.6d);
            double tableGapThreshold = Math.Max(typicalGlyphWidth * 4.5d, typicalFontSize * 2.4d);
            var segments = new List<IReadOnlyList<PdfNativeTextGlyph>>();
            var segment = new List<PdfNativeTextGlyph>();
            // Both flags build up across the whole band and are read only after the band is fully
            // split, so every segment of one band receives the same values.
            bool segmentCrossesPersistentGutter = false;
            bool segmentInvokesLargeGapThreshold = false;

            for (int index = 0; index < ordered.Length; index++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // The first glyph of a segment has gap 0, which never exceeds noGapThreshold, so
                // the gutter test short-circuits before it reads segment[^1] on an empty segment.
                double gap = segment.Count == 0 ? 0d : ordered[index].Bounds.Left - segment[^1].Bounds.Right;
                bool crossesPersistentGutter =
                    gap > noGapThreshold &&
                    ContainsPersistentGutter(persistentGutters, segment[^1].Bounds.Right, ordered[index].Bounds.Left);
                if (segment.Count > 0 && (gap > tableGapThreshold || crossesPersistentGutter))
                {
                    segmentCrossesPersistentGutter |= crossesPersistentGutter;
                    // A split counts as a large-gap split only when no gutter explains it.
                    segmentInvokesLargeGapThreshold |= gap > tableGapThreshold && !crossesPersistentGutter;
                    segments.Add(segment.ToArray());
                    segment.Clear();
                }
                segment.Add(ordered[index]);
            }
            if (segment.Count > 0)
                segments.Add(segment.ToArray());

            foreach (IReadOnlyList<PdfNativeTextGlyph> candidate in segments)
            {
                // Producer hyphen glyphs are either kept as a visible hyphen or rejected. Each
                // rejected one becomes its own single-glyph line, and because it carries an
                // unreliable mapping, the block that later contains it is refused editing.
                NormalizedProducerSegment normalized =
                    PdfTextLayoutService.NormalizeProducerControls(candidate, objects);
                if (normalized.Rejected.Count > 0)
                {
                    foreach (PdfNativeTextGlyph rejectedControl in normalized.Rejected)
                        rawLines.Add(new RawLine([rejectedControl], false));
                }
                if (normalized.Accepted.Count == 0)
                    continue;

                // A segment is a table lane when its band split at least once and either a split
                // came from a large gap alone or the band's segments average at most 12 glyphs.
                // Example: gutter-only splits into segments of 4, 6 and 8 glyphs average 6, so all
                // three are table lanes.
                bool isTableLane = segments.Count > 1 &&
                    (segmentInvokesLargeGapThreshold ||
                    segments.Average(item => item.Count) <= 12d);
                // If any glyph in the band contains right-to-left text, glyphs keep page text
                // order instead of left-to-right order.
                rawLines.Add(new RawLine(
                    containsRightToLeft
                        ? normalized.Accepted.OrderBy(glyph => glyph.PageTextIndex).ToArray()
                        : normalized.Accepted,
                    isTableLane,
                    segmentCrossesPersistentGutter));
            }
        }

        // Glyphs not in a horizontal writing mode each become a single-glyph, non-table line, top
        // to bottom then left to right. BuildBlockComponents can still join them through a shared
        // object.
        foreach (PdfNativeTextGlyph glyph in glyphs.Except(horizontalFirstGlyphs)
            .OrderByDescending(item => item.Bounds.Top)
            .ThenBy(item => item.Bounds.Left))
            rawLines.Add(new RawLine([glyph], false));

        return rawLines;
    }

    /// <summary>
    /// Non-hyphen glyphs pass through unchanged. A producer hyphen is kept only when geometry shows
    /// it is a small trailing mark after a letter.
    /// </summary>
    private static NormalizedProducerSegment NormalizeProducerControls(
        IReadOnlyList<PdfNativeTextGlyph> segment,
        IReadOnlyDictionary<int, PdfTextObjectDescriptor> objects)
    {
        var accepted = new List<PdfNativeTextGlyph>(segment.Count);
        var rejected = new List<PdfNativeTextGlyph>();
        for (int index = 0; index < segment.Count; index++)
        {
            PdfNativeTextGlyph glyph = segment[index];
            // A glyph counts as a producer hyphen when it is already flagged or when its text is
            // exactly U+0002.
            bool producerHyphen = glyph.IsProducerDiscretionaryHyphen ||
                string.Equals(glyph.Text, "\u0002", StringComparison.Ordinal);
            if (!producerHyphen)
            {
                accepted.Add(glyph);
                continue;
            }

            PdfTextObjectDescriptor owner = objects[glyph.SourceObjectIndex];
            // The vertical scale of the owning object's matrix is the length of its (C, D) column.
            // The reference size is the largest of the preceding glyph's effective size, the
            // owner's effective size and the owner's font size times that scale.
            double ownerScale = Math.Sqrt(
                owner.Matrix.C * owner.Matrix.C +
                owner.Matrix.D * owner.Matrix.D);
            double geometricReference = Math.Max(
                index > 0 ? EffectiveFontSize(objects[segment[index - 1].SourceObjectIndex]) : 0d,
                Math.Max(EffectiveFontSize(owner), owner.FontSize * ownerScale));
            // Kept only when it is the segment's last glyph, the glyph before it contains a
            // letter, and it is small. Example: with reference 10, a hyphen 4 wide and 2 high
            // passes the limits of 5.5 and 3, while one 4 high is rejected.
            bool terminalHyphen = index == segment.Count - 1 &&
                index > 0 &&
                segment[index - 1].Text.EnumerateRunes().Any(rune =>
                {
                    UnicodeCategory category = Rune.GetUnicodeCategory(rune);
                    return category is UnicodeCategory.LowercaseLetter
                        or UnicodeCategory.UppercaseLetter
                        or UnicodeCategory.TitlecaseLetter
                        or UnicodeCategory.ModifierLetter
                        or UnicodeCategory.OtherLetter;
                }) &&
                glyph.Bounds.Width <= geometricReference * 0.55d &&
                glyph.Bounds.Height <= geometricReference * 0.30d;

            if (terminalHyphen)
            {
                // The kept hyphen becomes visible "-" text but stays flagged, so BuildBlock can
                // drop it when the next line starts with a letter.
                accepted.Add(glyph with
                {
                    Text = "-",
                    IsProducerDiscretionaryHyphen = true
                });
            }
            else
            {
                // Rejected controls show U+FFFD and lose reliable mapping, which later blocks
                // editing of their block.
                rejected.Add(glyph with
                {
                    Text = "\uFFFD",
                    HasReliableSourceMapping = false,
                    IsProducerDiscretionaryHyphen = true
                });
            }
        }

        return new NormalizedProducerSegment(accepted.ToArray(), rejected.ToArray());
    }

    /// <summary>
    /// Finds x-intervals that lie inside a wide inner gap in at least three bands at once, merged
    /// into sorted, non-overlapping strips.
    /// </summary>
    private static IReadOnlyList<GutterStrip> FindPersistentGutters(
        IReadOnlyList<List<PdfNativeTextGlyph>> bands,
        IReadOnlyDictionary<int, PdfTextObjectDescriptor> objects,
        CancellationToken cancellationToken)
    {
        var candidates = new List<GutterCandidate>();
        for (int bandIndex = 0; bandIndex < bands.Count; bandIndex++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            PdfNativeTextGlyph[] ordered = bands[bandIndex]
                .OrderBy(item => item.Bounds.Left)
                .ToArray();
            // Bands with fewer than 8 glyphs add no candidates.
            if (ordered.Length < 8)
                continue;

            double[] widths = ordered
                .Where(item => item.Bounds.Width > 0d)
                .Select(item => item.Bounds.Width)
                .Order()
                .ToArray();
            double[] fonts = ordered
                .Select(item => EffectiveFontSize(objects[item.SourceObjectIndex]))
                .Order()
                .ToArray();
            // Uses the same no-gap threshold as BuildLines, so a candidate is any gap wide enough
            // to be more than letter spacing.
            double gapThreshold = Math.Max(Median(widths, 1d) * 1.5d, Median(fonts, 10d) * 0.6d);
            for (int index = 1; index < ordered.Length; index++)
            {
                double gap = ordered[index].Bounds.Left - ordered[index - 1].Bounds.Right;
                // Gaps with fewer than three glyphs on their left (index < 3) or on their right
                // (Length - index < 3) are ignored, so edge gaps near a line's ends do not count.
                if (gap <= gapThreshold || index < 3 || ordered.Length - index < 3)
                    continue;
                candidates.Add(new GutterCandidate(
                    bandIndex,
                    ordered[index - 1].Bounds.Right,
                    ordered[index].Bounds.Left));
            }
        }

        if (candidates.Count == 0)
            return Array.Empty<GutterStrip>();

        // Sweep-line events: each candidate opens at its left x with +1 and closes at its right x
        // with -1. Events at the same x are grouped and the groups sorted by x.
        IGrouping<double, GutterEvent>[] events = candidates
            .SelectMany(candidate =>
                new[]
                {
                    new GutterEvent(candidate.Left, candidate.BandIndex, 1),
                    new GutterEvent(candidate.Right, candidate.BandIndex, -1)
                })
            .GroupBy(item => item.X)
            .OrderBy(group => group.Key)
            .ToArray();
        // active counts open gaps per band, and depth counts bands with at least one open gap.
        // Overlapping gaps in one band therefore add to depth only once.
        var active = new Dictionary<int, int>();
        int depth = 0;
        var strips = new List<GutterStrip>();
        for (int index = 0; index + 1 < events.Length; index++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            foreach (GutterEvent item in events[index].OrderBy(item => item.Delta))
            {
                active.TryGetValue(item.BandIndex, out int previous);
                int next = previous + item.Delta;
                if (previous <= 0 && next > 0) depth++;
                if (previous > 0 && next <= 0) depth--;
                if (next <= 0)
                    active.Remove(item.BandIndex);
                else
                    active[item.BandIndex] = next;
            }

            double left = events[index].Key;
            double right = events[index + 1].Key;
            // Each interval between consecutive event x values becomes strip material when at
            // least three bands are open across it. Example: gaps 100–120, 105–125 and 110–118 in
            // three bands give depth 3 only on 110–118.
            if (depth < 3 || right <= left)
                continue;
            // Intervals that touch, within 0.01, extend the previous strip, so strips stay sorted
            // and disjoint for the binary search in ContainsPersistentGutter.
            if (strips.Count > 0 && left - strips[^1].Right <= 0.01d)
                strips[^1] = strips[^1] with { Right = right };
            else
                strips.Add(new GutterStrip(left, right));
        }

        return strips;
    }

    /// <summary>
    /// Reports whether any strip overlaps the open interval from gapLeft to gapRight. It relies on
    /// strips being sorted and disjoint.
    /// </summary>
    private static bool ContainsPersistentGutter(
        IReadOnlyList<GutterStrip> strips,
        double gapLeft,
        double gapRight)
    {
        // Binary search for the first strip whose right edge lies past gapLeft; only that strip
        // can overlap. Example: strips 50–60 and 110–118 with gap 100–130 find the second strip,
        // and 110 < 130 gives true.
        int low = 0, high = strips.Count;
        while (low < high)
        {
            int middle = low + ((high - low) / 2);
            if (strips[middle].Right <= gapLeft)
                low = middle + 1;
            else
                high = middle;
        }

        return low < strips.Count && strips[low].Left < gapRight;
    }

    /// <summary>
    /// Groups lines into candidate blocks: lines sharing a native object are always joined, and
    /// each line may also join one compatible line below it.
    /// </summary>
    private static IReadOnlyList<IReadOnlyList<RawLine>> BuildBlockComponents(
        IReadOnlyList<RawLine> lines,
        IReadOnlyDictionary<int, PdfTextObjectDescriptor> objects,
        CancellationToken cancellationToken)
    {
        if (lines.Count == 0)
            return Array.Empty<IReadOnlyList<RawLine>>();

        // Union-find over line indexes; roots identify the final components.
        var sets = new DisjointSet(lines.Count);
        var owner = new Dictionary<int, int>();
        // Uniting every line that touches the same object keeps an object inside one component,
        // which BuildBlock's one-block-per-object check depends on.
        for (int index = 0; index < lines.Count; index++)
        {
            foreach (int objectIndex in lines[index].Glyphs.Select(item => item.SourceObjectIndex).Distinct())
            {
                if (owner.TryGetValue(objectIndex, out int previous))
                    sets.Union(previous, index);
                else
                    owner.Add(objectIndex, index);
            }
        }

        // Pairs each line with its original index and ranks lines top to bottom, then left to
        // right.
        var ranked = lines.Select((line, index) => (line, index))
            .OrderByDescending(item => item.line.Bounds.Top)
            .ThenBy(item => item.line.Bounds.Left)
            .ToArray();
        // Connect only adjacent baselines: each line scans a bounded window of
        // lower lines and joins at most its first compatible successor, so a
        // multi-column page does not chain into one accidental component.
        for (int sourceRank = 0; sourceRank < ranked.Length; sourceRank++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            (RawLine? upper, int upperIndex) = ranked[sourceRank];
            // The upper line's median effective font size sets the scan depth below.
            double fontSize = Median(upper.Glyphs
                .Select(item => EffectiveFontSize(objects[item.SourceObjectIndex]))
                .Order()
                .ToArray(), 10d);
            for (int targetRank = sourceRank + 1, examined = 0;
                 targetRank < ranked.Length && examined < 48;
                 targetRank++, examined++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                (RawLine? lower, int lowerIndex) = ranked[targetRank];
                // Scanning stops once a lower line's baseline is more than 2.2 font sizes below;
                // with font 10, anything over 22 points away ends the search.
                if (upper.Baseline - lower.Baseline > fontSize * 2.2d)
                    break;
                if (!CanMergeLines(upper, lower, objects))
                    continue;

                // Only the first compatible successor is joined, as the comment above describes.
                sets.Union(upperIndex, lowerIndex);
                break;
            }
        }

        // Lines in a component run top to bottom; components are ordered by their highest top,
        // then their leftmost edge.
        return lines.Select((line, index) => (line, root: sets.Find(index)))
            .GroupBy(item => item.root)
            .Select(group => (IReadOnlyList<RawLine>)group
                .Select(item => item.line)
                .OrderByDescending(item => item.Bounds.Top)
                .ThenBy(item => item.Bounds.Left)
                .ToArray())
            .OrderByDescending(group => group.Max(line => line.Bounds.Top))
            .ThenBy(group => group.Min(line => line.Bounds.Left))
            .ToArray();
    }

    /// <summary>
    /// Composes a block from a component. It mutates assignedObjects and collects separate refusal
    /// lists for editing and for reflow.
    /// </summary>
    private PdfTextBlockDescriptor? BuildBlock(
        PdfPageDescriptor page,
        IReadOnlyList<RawLine> rawLines,
        IReadOnlyDictionary<int, PdfTextObjectDescriptor> objectByIndex,
        ISet<int> assignedObjects)
    {
        // Source span indexes are positions in this ascending list of object indexes, so the
        // lowest object index becomes span 0.
        int[] objectIndexes = rawLines.SelectMany(item => item.Glyphs)
            .Select(item => item.SourceObjectIndex)
            .Distinct()
            .Order()
            .ToArray();
        if (objectIndexes.Length == 0)
            return null;
        // Add has a side effect inside Any: objects are recorded until the first one already
        // claimed, and then the method throws.
        if (objectIndexes.Any(index => !assignedObjects.Add(index)))
            throw new InvalidDataException("A native PDF text object was assigned to more than one logical block.");

        var sourceByObject = objectIndexes.Select((objectIndex, sourceIndex) =>
        {
            PdfTextObjectDescriptor source = objectByIndex[objectIndex];
            return new PdfTextSourceSpan(sourceIndex, source.Id, source.SourceObjectIndex, source.Fingerprint,
                source.Text, source.Bounds, source.Matrix, source.FontName, source.FontSize, source.FillColor,
                source.IsSafelyEditable, source.EditRefusalReason, source.TextRenderMode);
        }).ToArray();
        // Maps object index to source span index for BuildLine's glyph descriptors.
        Dictionary<int, int> sourceIndexByObject = sourceByObject.ToDictionary(item => item.SourceObjectIndex, item => item.SourceSpanIndex);

        var blockText = new StringBuilder();
        var lines = new List<PdfTextLineDescriptor>(rawLines.Count);
        for (int lineIndex = 0; lineIndex < rawLines.Count; lineIndex++)
        {
            RawLine rawLine = rawLines[lineIndex];
            // Compares the rightmost glyph of this line with the leftmost glyph of the next line
            // to decide whether a trailing producer hyphen should vanish.
            PdfNativeTextGlyph? trailing = rawLine.Glyphs
                .OrderBy(glyph => glyph.Bounds.Left)
                .LastOrDefault();
            PdfNativeTextGlyph? nextLeading = lineIndex + 1 < rawLines.Count
                ? rawLines[lineIndex + 1].Glyphs.OrderBy(glyph => glyph.Bounds.Left).FirstOrDefault()
                : null;
            // Example: "exam-" followed by "ple" drops the flagged hyphen, so the block text reads
            // "example". A following digit or punctuation keeps it.
            bool omitProducerHyphen = trailing?.IsProducerDiscretionaryHyphen == true &&
                nextLeading is not null &&
                nextLeading.Text.EnumerateRunes().Any(rune =>
                {
                    UnicodeCategory category = Rune.GetUnicodeCategory(rune);
                    return category is UnicodeCategory.LowercaseLetter
                        or UnicodeCategory.UppercaseLetter
                        or UnicodeCategory.TitlecaseLetter
                        or UnicodeCategory.ModifierLetter
                        or UnicodeCategory.OtherLetter;
                });
            PdfTextLineDescriptor line = BuildLine(
                page.Id,
                rawLine,
                sourceIndexByObject,
                objectByIndex,
                blockText.Length,
                omitProducerHyphen);
            lines.Add(line);
            blockText.Append(line.Text);

            // A native wrap boundary is represented by one generated space
            // separator unless the lines are already separated.
            if (lineIndex + 1 < rawLines.Count)
            {
                // Whitespace detection uses the next line's first glyph in page text order.
                PdfNativeTextGlyph? lowerLeading = rawLines[lineIndex + 1].Glyphs
                    .OrderBy(glyph => glyph.PageTextIndex)
                    .FirstOrDefault();
                char? lowerFirstCharacter = lowerLeading?.Text.FirstOrDefault();
                bool lowerBeginsWithWhitespace = lowerFirstCharacter.HasValue &&
                    char.IsWhiteSpace(lowerFirstCharacter.Value);
                // No separator follows a line whose hyphen was dropped, that ends in "-" or
                // whitespace, or whose next line starts with whitespace.
                bool upperAlreadySeparated =
                    omitProducerHyphen ||
                    line.Text.EndsWith("-", StringComparison.Ordinal) ||
                    (line.Text.Length > 0 && char.IsWhiteSpace(line.Text[^1]));
                if (upperAlreadySeparated || lowerBeginsWithWhitespace)
                    continue;

                int separatorStart = blockText.Length;
                blockText.Append(' ');
                // The generated space has a zero-size rectangle at the line's right edge on its
                // baseline and source index -1, because it maps to no source text.
                var separator = new PdfTextGlyphDescriptor(
                    separatorStart,
                    1,
                    " ",
                    new PdfRectangle(
                        line.Bounds.Right,
                        line.Baseline,
                        line.Bounds.Right,
                        line.Baseline),
                    new PdfPoint(line.Bounds.Right, line.Baseline),
                    -1,
                    -1,
                    0,
                    true);
                // The separator is appended to the line's glyphs but not to its Text, so it sits
                // at Start + Length in block text. Because the glyphs changed, the line's
                // fingerprint and Id are recomputed.
                IReadOnlyList<PdfTextGlyphDescriptor> extendedGlyphs =
                    line.Glyphs.Concat([separator]).ToArray();
                string extendedFingerprint = ComputeLineFingerprint(
                    page.Id,
                    line.Text,
                    line.Bounds,
                    extendedGlyphs);
                lines[^1] = line with
                {
                    Id = GuidFromFingerprint(extendedFingerprint),
                    Glyphs = extendedGlyphs
                };
            }

            // Checked after each line, so an oversized block fails as soon as it passes the limit.
            if (blockText.Length > _limits.MaxTextCharactersPerBlock)
                throw new PdfDocumentSecurityException("A logical PDF text block exceeds the text safety limit.");
        }

        string text = blockText.ToString();
        PdfRectangle bounds = Union(rawLines.Select(item => item.Bounds));
        // The most frequent style key supplies the block's representative style. OrderByDescending
        // is stable, so ties go to the group first seen in ascending object order.
        IGrouping<string, PdfTextSourceSpan>[] styleGroups = sourceByObject
            .GroupBy(item => StyleKey(item))
            .OrderByDescending(group => group.Count())
            .ToArray();
        PdfTextSourceSpan style = styleGroups[0].First();
        PdfTextWritingMode[] writingModes = rawLines
            .SelectMany(item => item.Glyphs)
            .Select(item => PdfTextLayoutService.GetWritingMode(item.Matrix))
            .Distinct()
            .ToArray();
        // Right-to-left characters anywhere make the block right-to-left. Otherwise a single glyph
        // mode is used, and any mix is reported as Vertical.
        PdfTextWritingMode writingMode = ContainsRightToLeftText(text)
            ? PdfTextWritingMode.HorizontalRightToLeft
            : writingModes.Length == 1
            ? writingModes[0]
            : PdfTextWritingMode.Vertical;
        bool singleStyle = styleGroups.Length == 1 && writingModes.Length == 1;
        // Each object that is not safely editable adds its own refusal reason, or a generic one
        // when it has none.
        var refusals = sourceByObject.Where(item => !item.IsSafelyEditable)
            .Select(item => item.EditRefusalReason ?? "A source text object is not safely editable.")
            .ToList();
        var reconstructionRefusals = new List<string>();
        if (!singleStyle)
            reconstructionRefusals.Add("Mixed styles can retain native topology but cannot be safely reconstructed.");
        if (sourceByObject.Any(source => source.TextRenderMode != 0))
            reconstructionRefusals.Add("This stroked, outlined, or non-fill PDF text render mode can retain native topology but cannot be reconstructed faithfully.");
        // Lines split at a persistent gutter disable reflow unless the lines read consecutively in
        // page text order.
        if (rawLines.Any(line => line.IsPersistentLane) &&
            !HasSubstantiveColumnFlowEvidence(rawLines))
        {
            reconstructionRefusals.Add("This borderless multi-lane region may be a table; native-topology edits remain available, but paragraph reflow is disabled.");
        }
        if (writingMode is PdfTextWritingMode.Vertical or PdfTextWritingMode.Rotated)
        {
            refusals.Add("Rotated or vertical native text is view-only in holistic editing.");
            reconstructionRefusals.Add("Rotated or vertical native text cannot be safely reconstructed.");
        }
        else if (writingMode == PdfTextWritingMode.HorizontalRightToLeft)
        {
            refusals.Add("Right-to-left native text remains view-only until bidirectional caret ordering is available.");
            reconstructionRefusals.Add("Right-to-left native text cannot yet be safely reconstructed.");
        }
        // Right-to-left blocks already carry their own refusal, so the complex-shaping refusal is
        // added only for other modes.
        if (PdfTextShapingSafety.RequiresComplexShaping(text, out int unsupportedCodePoint) &&
            writingMode != PdfTextWritingMode.HorizontalRightToLeft)
        {
            refusals.Add($"Text containing U+{unsupportedCodePoint:X4} requires complex shaping and remains view-only.");
            reconstructionRefusals.Add("Complex-script text cannot yet be safely reconstructed.");
        }
        if (rawLines.Any(item => item.Glyphs.Any(glyph => !glyph.HasReliableSourceMapping)))
        {
            refusals.Add("The PDF's character-to-object mapping is incomplete.");
            reconstructionRefusals.Add("Incomplete character mapping prevents safe reconstruction.");
        }

        // A block is safely editable only when there are no edit refusals. It can be reconstructed
        // only when, in addition, there are no reflow refusals.
        bool isSafelyEditable = refusals.Count == 0;
        bool canReconstruct = isSafelyEditable && reconstructionRefusals.Count == 0;
        // The block fingerprint covers text, bounds, every source span and every line id, and it
        // becomes the block's Guid.
        string fingerprint = ComputeBlockFingerprint(page.Id, text, bounds, sourceByObject, lines);
        return new PdfTextBlockDescriptor(
            GuidFromFingerprint(fingerprint),
            page.Id,
            0,
            0,
            ClassifyBlock(page, bounds, text, rawLines, sourceByObject),
            writingMode,
            text,
            bounds,
            lines,
            sourceByObject,
            new PdfTextStyleDescriptor(style.FontName, style.FontSize, style.FillColor, style.Matrix),
            singleStyle,
            isSafelyEditable,
            refusals.Count == 0 ? null : string.Join(" ", refusals.Distinct(StringComparer.Ordinal)),
            fingerprint,
            canReconstruct,
            reconstructionRefusals.Count == 0 ? null : string.Join(" ", reconstructionRefusals.Distinct(StringComparer.Ordinal)));
    }

    /// <summary>
    /// Returns true when at least four lines, top to bottom, follow one another in page text order
    /// with short gaps. Interleaved or distant ranges suggest separate table cells instead.
    /// </summary>
    private static bool HasSubstantiveColumnFlowEvidence(IReadOnlyList<RawLine> lines)
    {
        if (lines.Count < 4)
            return false;

        RawLine[] ordered = lines
            .OrderByDescending(line => line.Baseline)
            .ToArray();
        var overlapGaps = new List<int>(ordered.Length - 1);
        for (int index = 1; index < ordered.Length; index++)
        {
            int previousEnd = ordered[index - 1].Glyphs.Max(glyph => glyph.PageTextIndex);
            int currentStart = ordered[index].Glyphs.Min(glyph => glyph.PageTextIndex);
            // A line that starts before the previous line's last page text index means interleaved
            // lanes, so there is no flow evidence.
            if (currentStart < previousEnd)
                return false;
            overlapGaps.Add(currentStart - previousEnd - 1);
        }

        // Uses the upper median of the gaps and of the glyph counts. Example: lines of 30 glyphs
        // allow a median gap up to max(4, ceil(10.5)) = 11, so a gap of 2 passes and 40 fails.
        int continuationCharacters = overlapGaps.Order().ElementAt(overlapGaps.Count / 2);
        int typicalLaneCharacters = ordered
            .Select(line => line.Glyphs.Count)
            .Order()
            .ElementAt(ordered.Length / 2);
        return continuationCharacters <= Math.Max(
            4,
            checked((int)Math.Ceiling(typicalLaneCharacters * 0.35d)));
    }

    /// <summary>
    /// Builds one line's text and glyph descriptors with block-relative offsets, then derives its
    /// words and fingerprint.
    /// </summary>
    private static PdfTextLineDescriptor BuildLine(
        Guid pageId,
        RawLine raw,
        IReadOnlyDictionary<int, int> sourceIndexByObject,
        IReadOnlyDictionary<int, PdfTextObjectDescriptor> objectByIndex,
        int lineStart,
        bool omitDiscretionaryHyphen)
    {
        // Lines with right-to-left text keep page text order; others run left to right, with ties
        // broken by object and source offset.
        PdfNativeTextGlyph[] ordered = raw.Glyphs.Any(item => ContainsRightToLeftText(item.Text))
            ? raw.Glyphs
                .OrderBy(item => item.PageTextIndex)
                .ToArray()
            : raw.Glyphs
                .OrderBy(item => item.Bounds.Left)
                .ThenBy(item => item.SourceObjectIndex)
                .ThenBy(item => item.SourceTextStart)
                .ToArray();
        double[] positiveWidths = ordered
            .Where(item => item.Bounds.Width > 0d).Select(item => item.Bounds.Width).Order().ToArray();
        double medianWidth = Median(positiveWidths, 1d);
        var text = new StringBuilder();
        var glyphs = new List<PdfTextGlyphDescriptor>();
        PdfNativeTextGlyph? previous = null;
        foreach (PdfNativeTextGlyph glyph in ordered)
        {
            // A dropped hyphen keeps its geometry and source mapping as a zero-length glyph and
            // adds no text.
            if (omitDiscretionaryHyphen && glyph.IsProducerDiscretionaryHyphen)
            {
                glyphs.Add(new PdfTextGlyphDescriptor(
                    lineStart + text.Length,
                    0,
                    string.Empty,
                    glyph.Bounds,
                    glyph.BaselineOrigin,
                    sourceIndexByObject[glyph.SourceObjectIndex],
                    glyph.SourceTextStart,
                    glyph.SourceTextLength,
                    false));
                previous = glyph;
                continue;
            }

            // Between glyphs of one object, any source text they skip, such as spaces with no
            // glyph, is copied in as a mapped, non-generated separator. Example: a previous glyph
            // at 0 with length 3 and a current glyph at 4 copy source character 3.
            if (previous is not null && previous.SourceObjectIndex == glyph.SourceObjectIndex)
            {
                string sourceText = objectByIndex[glyph.SourceObjectIndex].Text;
                int endExclusive = previous.SourceTextStart + previous.SourceTextLength;
                int sourceGap = glyph.SourceTextStart - endExclusive;
                // The bounds check keeps Substring inside the source text. When the gap is zero or
                // negative, nothing is inserted, whatever the geometric spacing.
                if (sourceGap > 0 && endExclusive >= 0 && endExclusive <= sourceText.Length - sourceGap)
                {
                    string separator = sourceText.Substring(endExclusive, sourceGap);
                    int start = lineStart + text.Length;
                    text.Append(separator);
                    glyphs.Add(new PdfTextGlyphDescriptor(
                        start,
                        separator.Length,
                        separator,
                        new PdfRectangle(
                            previous.Bounds.Right,
                            raw.Bounds.Bottom,
                            glyph.Bounds.Left,
                            raw.Bounds.Top),
                        new PdfPoint(previous.Bounds.Right, raw.Baseline),
                        sourceIndexByObject[glyph.SourceObjectIndex],
                        endExclusive,
                        sourceGap,
                        false));
                }
            }
            else if (previous is not null && ShouldInsertWordSpace(
                previous,
                glyph,
                medianWidth,
                objectByIndex))
            {
                // Across different objects a space is generated only from geometry; it has source
                // index -1 and is flagged as generated.
                int start = lineStart + text.Length;
                text.Append(' ');
                glyphs.Add(new PdfTextGlyphDescriptor(
                    start, 1, " ",
                    new PdfRectangle(previous.Bounds.Right, raw.Bounds.Bottom, glyph.Bounds.Left, raw.Bounds.Top),
                    new PdfPoint(previous.Bounds.Right, raw.Baseline), -1, -1, 0, true));
            }

            // Offsets include lineStart, so glyph, word and line positions all index into the
            // block text.
            int glyphStart = lineStart + text.Length;
            text.Append(glyph.Text);
            glyphs.Add(new PdfTextGlyphDescriptor(
                glyphStart, glyph.Text.Length, glyph.Text, glyph.Bounds, glyph.BaselineOrigin,
                sourceIndexByObject[glyph.SourceObjectIndex], glyph.SourceTextStart, glyph.SourceTextLength, false));
            previous = glyph;
        }

        string lineText = text.ToString();
        IReadOnlyList<PdfTextWordDescriptor> words = BuildWords(lineStart, lineText, glyphs);
        // Line identity depends on page, text, bounds and every glyph field, so any geometry
        // change gives a new Id.
        string lineFingerprint = ComputeLineFingerprint(pageId, lineText, raw.Bounds, glyphs);
        return new PdfTextLineDescriptor(
            GuidFromFingerprint(lineFingerprint), lineStart, lineText.Length, lineText, raw.Bounds,
            raw.Baseline, words, glyphs);
    }

    /// <summary>
    /// Splits a line into words by text element: runs of letter, number or mark elements form one
    /// word, and each punctuation or ideograph element is its own word. Each word is then tied to
    /// the glyphs whose ranges overlap it.
    /// </summary>
    private static IReadOnlyList<PdfTextWordDescriptor> BuildWords(
        int lineStart, string lineText, IReadOnlyList<PdfTextGlyphDescriptor> glyphs)
    {
        var wordRanges = new List<(int Start, int Length)>();
        // Element indexes are local to lineText; lineStart turns them into block offsets below.
        var tokenizer = StringInfo.GetTextElementEnumerator(lineText);
        int activeStart = -1;
        int activeLength = 0;
        while (tokenizer.MoveNext())
        {
            string element = tokenizer.GetTextElement();
            int elementStart = tokenizer.ElementIndex;
            WordElementKind kind = GetWordElementKind(element);

            if (kind == WordElementKind.LetterOrNumber)
            {
                if (activeStart < 0)
                    activeStart = elementStart;
                activeLength = elementStart + element.Length - activeStart;
                continue;
            }

            if (activeStart >= 0)
            {
                wordRanges.Add((activeStart, activeLength));
                activeStart = -1;
                activeLength = 0;
            }

            if (kind is WordElementKind.Punctuation or WordElementKind.Ideograph)
                wordRanges.Add((elementStart, element.Length));
        }

        if (activeStart >= 0)
            wordRanges.Add((activeStart, activeLength));

        // Word ranges ascend, so the cursor moves forward only and skips glyphs that end before
        // the current word starts.
        var orderedGlyphs = glyphs.OrderBy(item => item.Start).ToArray();
        int cursor = 0;
        var words = new List<PdfTextWordDescriptor>(wordRanges.Count);
        foreach ((int localStart, int localLength) in wordRanges)
        {
            int start = lineStart + localStart;
            while (cursor < orderedGlyphs.Length &&
                orderedGlyphs[cursor].Start + orderedGlyphs[cursor].Length <= start)
                cursor++;
            int endExclusive = start + localLength;
            var wordGlyphs = new List<PdfTextGlyphDescriptor>();
            for (int index = cursor; index < orderedGlyphs.Length &&
                orderedGlyphs[index].Start < endExclusive; index++)
            {
                if (orderedGlyphs[index].Start + orderedGlyphs[index].Length <= start)
                    continue;
                wordGlyphs.Add(orderedGlyphs[index]);
            }
            // Word bounds are the union of the overlapping glyphs, or the default rectangle if
            // none overlap.
            words.Add(new PdfTextWordDescriptor(
                start, localLength, lineText.Substring(localStart, localLength),
                Union(wordGlyphs.Select(item => item.Bounds)), wordGlyphs.ToArray()));
        }

        return words;
    }

    /// <summary>
    /// Classifies an element by its first rune. Marks, digits and connector punctuation count as
    /// word characters, and any other non-space element, symbols included, is punctuation.
    /// </summary>
    private static WordElementKind GetWordElementKind(string element)
    {
        if (element.All(char.IsWhiteSpace))
            return WordElementKind.Space;

        Rune firstRune = element.EnumerateRunes().First();
        if (IsIdeographicTextElement(firstRune.Value))
            return WordElementKind.Ideograph;

        UnicodeCategory category = Rune.GetUnicodeCategory(firstRune);
        return category is UnicodeCategory.UppercaseLetter
            or UnicodeCategory.LowercaseLetter
            or UnicodeCategory.TitlecaseLetter
            or UnicodeCategory.ModifierLetter
            or UnicodeCategory.OtherLetter
            or UnicodeCategory.NonSpacingMark
            or UnicodeCategory.SpacingCombiningMark
            or UnicodeCategory.DecimalDigitNumber
            or UnicodeCategory.LetterNumber
            or UnicodeCategory.OtherNumber
            or UnicodeCategory.ConnectorPunctuation
                ? WordElementKind.LetterOrNumber
                : WordElementKind.Punctuation;
    }

    /// <summary>
    /// Elements starting with a code point in these ranges are ideographs, and BuildWords makes
    /// each one a separate word.
    /// </summary>
    private static bool IsIdeographicTextElement(int value) =>
        value is >= 0x1100 and <= 0x11ff or
            >= 0x2e80 and <= 0x2fff or
            >= 0x3040 and <= 0x30ff or
            >= 0x3100 and <= 0x312f or
            >= 0x31a0 and <= 0x31bf or
            >= 0x31f0 and <= 0x31ff or
            >= 0x3400 and <= 0x4dbf or
            >= 0x4e00 and <= 0x9fff or
            >= 0xac00 and <= 0xd7af or
            >= 0xf900 and <= 0xfaff or
            >= 0x20000 and <= 0x323af;

    /// <summary>
    /// Builds a whole-object block with one line, one word and one glyph covering all of its text.
    /// The baseline origin comes from the matrix translation, and both editing and reconstruction
    /// are refused.
    /// </summary>
    private static PdfTextBlockDescriptor BuildUnmappedBlock(PdfPageDescriptor page, PdfTextObjectDescriptor item)
    {
        string sanitizedText = SanitizeViewOnlyText(item.Text);
        var source = new PdfTextSourceSpan(0, item.Id, item.SourceObjectIndex, item.Fingerprint,
            item.Text, item.Bounds, item.Matrix, item.FontName, item.FontSize, item.FillColor,
            item.IsSafelyEditable, item.EditRefusalReason, item.TextRenderMode);
        // Glyph length follows the sanitized text, while the source range spans the whole original
        // text.
        var glyph = new PdfTextGlyphDescriptor(
            0, sanitizedText.Length, sanitizedText, item.Bounds,
            new PdfPoint(item.Matrix.E, item.Matrix.F), 0, 0, item.Text.Length, false);
        var word = new PdfTextWordDescriptor(0, sanitizedText.Length, sanitizedText, item.Bounds, [glyph]);
        string lineFingerprint = ComputeLineFingerprint(page.Id, sanitizedText, item.Bounds, [glyph]);
        var line = new PdfTextLineDescriptor(
            GuidFromFingerprint(lineFingerprint), 0, sanitizedText.Length, sanitizedText, item.Bounds,
            item.Matrix.F, [word], [glyph]);
        string fingerprint = ComputeBlockFingerprint(page.Id, sanitizedText, item.Bounds, [source], [line]);
        // The true argument marks the single source as one style; the kind is Unknown and the
        // writing mode comes from the object's matrix.
        return new PdfTextBlockDescriptor(
            GuidFromFingerprint(fingerprint), page.Id, 0, 0, PdfTextBlockKind.Unknown,
            GetWritingMode(item.Matrix), sanitizedText, item.Bounds, [line], [source],
            new PdfTextStyleDescriptor(item.FontName, item.FontSize, item.FillColor, item.Matrix),
            true, false, "The native text object has no reliable per-character geometry and remains view-only.",
            fingerprint, false, "The native text object has no reliable per-character geometry.");
    }

    private static string SanitizeViewOnlyText(string value)
    {
        // No independent glyph geometry exists for the whole fallback object.
        // Retain an equal-length view with control characters replaced.
        var sanitized = new StringBuilder(value.Length);
        // Control runes other than tab, carriage return and line feed become U+FFFD.
        foreach (Rune rune in value.EnumerateRunes())
        {
            sanitized.Append(
                Rune.GetUnicodeCategory(rune) == UnicodeCategory.Control &&
                rune.Value is not '\t' and not '\r' and not '\n'
                    ? "�" : rune.ToString());
        }

        return sanitized.ToString();
    }

    /// <summary>
    /// Blocks that can still be reconstructed lose that ability when an obstacle overlaps their
    /// bounds. Editing is left as it was.
    /// </summary>
    private static PdfTextBlockDescriptor ApplyObstacleSafety(
        PdfTextBlockDescriptor block, IReadOnlyList<PdfNativePageObstacle> obstacles)
    {
        // Blocks already refused reconstruction, and pages without obstacles, skip the work and
        // keep their fingerprint.
        if (!block.CanReconstruct || obstacles.Count == 0)
            return block;
        PdfNativePageObstacle[] intersected = obstacles
            .Where(obstacle => RectanglesOverlap(block.Bounds, InflateObstacle(obstacle.Bounds)))
            .OrderBy(item => item.SourceObjectIndex)
            .ToArray();
        if (intersected.Length == 0)
            return block;

        using IncrementalHash hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        // The new fingerprint chains the block fingerprint with each overlapping obstacle in
        // object-index order, so the block's Id changes deterministically.
        const string Version = "CalleVia.PdfTextBlockObstacle/v1";
        Append(hash, Version); Append(hash, block.Fingerprint);
        foreach (PdfNativePageObstacle obstacle in intersected)
        {
            Append(hash, obstacle.SourceObjectIndex);
            Append(hash, obstacle.ObjectType);
            Append(hash, obstacle.Bounds);
        }
        string fingerprint = Convert.ToHexString(hash.GetHashAndReset());
        return block with
        {
            Id = GuidFromFingerprint(fingerprint),
            Fingerprint = fingerprint,
            CanReconstruct = false,
            ReconstructionRefusalReason =
                "A preserved rule, image, form, or graphic intersects this text region; native-topology edits remain available."
        };
    }

    /// <summary>
    /// Only degenerate axes are widened: a rule of height 0 at y 500 becomes 499.25 to 500.75, so a
    /// hairline can still overlap text.
    /// </summary>
    private static PdfRectangle InflateObstacle(PdfRectangle bounds, double amount = 0.75d) => new(
        bounds.Left - (bounds.Width <= 0 ? amount : 0d),
        bounds.Bottom - (bounds.Height <= 0 ? amount : 0d),
        bounds.Right + (bounds.Width <= 0 ? amount : 0d),
        bounds.Top + (bounds.Height <= 0 ? amount : 0d));
    /// <summary>
    /// Strict comparisons mean rectangles that only share an edge do not overlap.
    /// </summary>
    private static bool RectanglesOverlap(PdfRectangle first, PdfRectangle second) =>
        first.Left < second.Right && first.Right > second.Left &&
        first.Bottom < second.Top && first.Top > second.Bottom;

    /// <summary>
    /// Sorts blocks into reading order: page-spanning blocks form bands, narrower blocks are
    /// assigned to column lanes, and each block gets its final index and column.
    /// </summary>
    private static IReadOnlyList<PdfTextBlockDescriptor> AssignReadingOrder(
        PdfPageDescriptor page, IReadOnlyList<PdfTextBlockDescriptor> blocks)
    {
        if (blocks.Count == 0)
            return Array.Empty<PdfTextBlockDescriptor>();

        double pageWidth = page.CropBox.Width;
        // A block spanning at least 62% of the crop width is treated as full width; on a 612-wide
        // page that means 379.44 or more.
        PdfTextBlockDescriptor[] spanning = blocks
            .Where(item => item.Bounds.Width >= pageWidth * 0.62)
            .OrderByDescending(item => item.Bounds.Top)
            .ThenBy(item => item.Bounds.Left)
            .ToArray();
        PdfTextBlockDescriptor[] flowed = blocks.Except(spanning).ToArray();
        var lanes = new List<ColumnLane>();
        var columnById = new Dictionary<Guid, int>();
        // Without flowed blocks, the page width stands in as the median.
        double medianFlowedWidth = Median(flowed.Select(item => item.Bounds.Width).Order().ToArray(), pageWidth);
        // A header, footnote, or heading band legitimately spans many columns.
        // Using a generous multiple of the median flowed-block width keeps
        // those reading-order contexts while preventing a row of long tabular
        // cells from becoming an artificial full-width seed.
        double minimumSeedWidth = Math.Max(24d, medianFlowedWidth * 0.62d);
        // Example: a median flowed width of 200 allows seed widths from 124 to 310.
        double maximumSeedWidth = Math.Max(minimumSeedWidth, medianFlowedWidth * 1.55d);
        // Seeds run left to right, wider first at equal left, and open a new lane whenever no
        // existing lane scores at least 0.55.
        foreach (PdfTextBlockDescriptor seed in flowed
            .Where(item => item.Bounds.Width >= minimumSeedWidth &&
                item.Bounds.Width <= maximumSeedWidth)
            .OrderBy(item => item.Bounds.Left)
            .ThenByDescending(item => item.Bounds.Width))
        {
            LaneMatch match = FindBestLane(lanes, seed.Bounds);
            if (match.Lane is null || match.Score < 0.55)
            {
                if (lanes.Count >= MaximumColumnLanes)
                    throw new PdfDocumentSecurityException(
                        $"The PDF page exceeds the {MaximumColumnLanes:N0}-column layout safety limit.");
                lanes.Add(new ColumnLane(seed.Bounds.Left, seed.Bounds.Right));
            }
        }
        // Every flowed block, widest first, joins its best lane or opens a new one when the best
        // score is below 0.20. A lane widens only when just one lane matched usefully and the
        // block is at most 1.5 times its width.
        foreach (PdfTextBlockDescriptor block in flowed
            .OrderByDescending(item => item.Bounds.Width)
            .ThenBy(item => item.Bounds.Left))
        {
            LaneMatch match = FindBestLane(lanes, block.Bounds);
            ColumnLane lane = match.Lane!;
            if (lane is null || match.Score < 0.20d)
            {
                if (lanes.Count >= MaximumColumnLanes)
                    throw new PdfDocumentSecurityException(
                        $"The PDF page exceeds the {MaximumColumnLanes:N0}-column layout safety limit.");
                lane = new ColumnLane(block.Bounds.Left, block.Bounds.Right);
                lanes.Add(lane);
            }
            else if (match.UsefulMatches <= 1 && block.Bounds.Width <= lane.Width * 1.5d)
            {
                lane.Include(block.Bounds);
            }

            lane.BlockIds.Add(block.Id);
        }

        // Lanes are numbered by their left edge. Seed lanes that received no block still take a
        // number, so block column indexes need not be consecutive.
        ColumnLane[] orderedLanes = lanes
            .OrderBy(item => item.Left)
            .ThenBy(item => item.Right)
            .ToArray();
        for (int index = 0; index < orderedLanes.Length; index++)
            foreach (Guid id in orderedLanes[index].BlockIds)
                columnById[id] = index;

        var fullIndex = spanning.Select((block, index) => (block.Id, Index: index))
            .ToDictionary(item => item.Id, item => item.Index);
        // Spanning blocks were sorted by descending top, so fullTops is descending as
        // CountStrictlyHigher requires. Example: spanning tops 700 and 400 give ranks 1 and 3, and
        // a column block with top 550 gets 2 × 1 = 2, placing it between them.
        double[] fullTops = spanning.Select(block => block.Bounds.Top).ToArray();
        // Within a rank, blocks sort by column, then top down, then left, then lowest source
        // object index; the final position becomes ReadingOrder.
        return blocks
            .Select(block =>
            {
                bool isFull = fullIndex.TryGetValue(block.Id, out int index);
                // Interleave adjacent wide bands and the paragraphs above and
                // below them. A single 0/1 prefix partitions every narrow
                // column and makes a page visually illegible. When exactly one
                // wide band is above every column, these ranks reduce to the
                // prior wide-before-columns order.
                int fullRank = isFull
                    ? index * 2 + 1
                    : CountStrictlyHigher(fullTops, block.Bounds.Top) * 2;
                // Spanning blocks carry column -1.
                int column = isFull ? -1 : columnById[block.Id];
                return (block, isFull, fullRank, column);
            })
            .OrderBy(item => item.fullRank)
            .ThenBy(item => item.column)
            .ThenByDescending(item => item.block.Bounds.Top)
            .ThenBy(item => item.block.Bounds.Left)
            .ThenBy(item => item.block.SourceSpans.Min(source => source.SourceObjectIndex))
            .Select((item, index) => item.block with { ReadingOrder = index, ColumnIndex = item.column })
            .ToArray();
    }

    /// <summary>
    /// Returns the best-scoring lane, keeping the first on ties, and counts lanes scoring at least
    /// 0.20. With no lanes the result has a null lane and a score of negative infinity.
    /// </summary>
    private static LaneMatch FindBestLane(IReadOnlyList<ColumnLane> lanes, PdfRectangle bounds)
    {
        ColumnLane? best = null;
        double bestScore = double.NegativeInfinity;
        int usefulMatches = 0;
        foreach (ColumnLane lane in lanes)
        {
            double score = HorizontalContainmentScore(lane.Left, lane.Right, bounds);
            if (score >= 0.20d)
                usefulMatches++;
            if (score > bestScore)
            {
                best = lane;
                bestScore = score;
            }
        }

        return new LaneMatch(best, bestScore, usefulMatches);
    }

    /// <summary>
    /// Scores from 0 to 1.35: the fraction of the block's width inside the lane, plus 0.35 when the
    /// block's centre lies in the lane. Example: lane 100–300 and block 250–350 give 0.5 + 0.35 =
    /// 0.85.
    /// </summary>
    private static double HorizontalContainmentScore(double laneLeft, double laneRight, PdfRectangle block)
    {
        double overlap = Math.Max(0d,
            Math.Min(laneRight, block.Right) - Math.Max(laneLeft, block.Left));
        // The 0.01 floor avoids dividing by zero for zero-width blocks.
        double areaRatio = overlap / Math.Max(0.01d, block.Width);
        double blockCentre = (block.Left + block.Right) / 2d;
        double centreBonus = blockCentre >= laneLeft && blockCentre <= laneRight ? 0.35d : 0d;
        return areaRatio + centreBonus;
    }

    /// <summary>
    /// Binary search on a descending list for how many values exceed value by more than 0.01, so
    /// tops that are nearly equal do not count as higher.
    /// </summary>
    private static int CountStrictlyHigher(IReadOnlyList<double> descending, double value)
    {
        const double tolerance = 0.01d;
        int low = 0, high = descending.Count;
        while (low < high)
        {
            int middle = low + ((high - low) / 2);
            if (descending[middle] > value + tolerance) low = middle + 1;
            else high = middle;
        }

        return low;
    }

    /// <summary>
    /// Joins two lines only if every check passes, in order: upper not below lower, no list marker
    /// on the lower line, matching style, small baseline step, table lanes with consecutive text,
    /// no sentence-end gap, and enough horizontal alignment.
    /// </summary>
    private static bool CanMergeLines(
        RawLine upper,
        RawLine lower,
        IReadOnlyDictionary<int, PdfTextObjectDescriptor> objects)
    {
        if (upper.Bounds.Top < lower.Bounds.Top)
            return false;
        if (StartsListItem(lower))
            return false;
        if (!StylesMatch(upper, lower, objects))
            return false;

        double upperFont = Median(upper.Glyphs
            .Select(item => EffectiveFontSize(objects[item.SourceObjectIndex]))
            .Order().ToArray(), 10d);
        double lowerFont = Median(lower.Glyphs
            .Select(item => EffectiveFontSize(objects[item.SourceObjectIndex]))
            .Order().ToArray(), 10d);
        // Example: with fonts of 10 the baseline step must be above 0 and at most 18.5.
        double baselineDelta = upper.Baseline - lower.Baseline;
        if (baselineDelta <= 0 || baselineDelta > Math.Max(upperFont, lowerFont) * 1.85d)
            return false;

        // Borderless financial tables often have several independent numeric
        // columns, each a single run, and no whitespace glyph between columns.
        // Such lanes merge only when both lines carry substantial text that
        // continues directly in the page's text order.
        if (upper.IsTableLane || lower.IsTableLane)
        {
            // Table-lane lines merge only when both are long and the lower line continues the
            // upper one in page text order.
            if (!HasConsecutiveColumnText(upper, lower))
                return false;
        }

        // After a line ending in '.', '!' or '?', the allowed step shrinks to 1.3 font sizes, 13
        // for font 10.
        string upperText = LineText(upper).TrimEnd();
        bool sentenceEnded = upperText.Length > 0 &&
            upperText[^1] is '.' or '!' or '?';
        if (sentenceEnded && baselineDelta > Math.Max(upperFont, lowerFont) * 1.3d)
            return false;

        double horizontalOverlap = Math.Max(0d,
            Math.Min(upper.Bounds.Right, lower.Bounds.Right) -
            Math.Max(upper.Bounds.Left, lower.Bounds.Left));
        // Overlap is measured against the narrower line, with width floored at 1. Example: widths
        // 200 and 100 overlapping by 40 give 0.4, which passes the 0.35 minimum.
        double overlapRatio = horizontalOverlap /
            Math.Max(1d, Math.Min(upper.Bounds.Width, lower.Bounds.Width));
        // Left edges within 1.5 font sizes, or centres within 0.5 font sizes, count as aligned.
        bool leftAligned = Math.Abs(upper.Bounds.Left - lower.Bounds.Left) <=
            Math.Max(upperFont, lowerFont) * 1.5d;
        bool centerAligned = Math.Abs((upper.Bounds.Left + upper.Bounds.Right) / 2d -
            (lower.Bounds.Left + lower.Bounds.Right) / 2d) <=
            Math.Max(upperFont, lowerFont) * 0.5d;
        return overlapRatio >= 0.35d && (leftAligned || centerAligned);
    }

    private static bool StylesMatch(
        RawLine first,
        RawLine second,
        IReadOnlyDictionary<int, PdfTextObjectDescriptor> objects)
    {
        // Compares the last letter-bearing glyph's object in the first line with the first
        // letter-bearing glyph's object in the second.
        PdfTextObjectDescriptor firstSource = objects[EdgeTextGlyph(first, fromEnd: true).SourceObjectIndex];
        PdfTextObjectDescriptor secondSource = objects[EdgeTextGlyph(second, fromEnd: false).SourceObjectIndex];
        double firstSize = EffectiveFontSize(firstSource);
        double secondSize = EffectiveFontSize(secondSource);
        // Sizes match within 8% of the larger size, floored at 1: 10 and 10.7 match, 10 and 11 do
        // not. Render mode and writing mode must be equal.
        double reference = Math.Max(1d, Math.Max(firstSize, secondSize));
        if (Math.Abs(firstSize - secondSize) > reference * 0.08d ||
            firstSource.TextRenderMode != secondSource.TextRenderMode ||
            GetWritingMode(firstSource.Matrix) != GetWritingMode(secondSource.Matrix))
        {
            return false;
        }

        // The direct match: the same font name without its subset tag, compared
        // case-insensitively, and the same fill colour.
        if (string.Equals(
                NormalizeFont(firstSource.FontName),
                NormalizeFont(secondSource.FontName),
                StringComparison.OrdinalIgnoreCase) &&
            firstSource.FillColor == secondSource.FillColor)
        {
            return true;
        }

        // A native visible-text run may cross a subset-font boundary.
        bool sharedVisibleFont = first.Glyphs
            .Where(glyph => glyph.Text.Any(char.IsLetterOrDigit))
            .Select(glyph => objects[glyph.SourceObjectIndex])
            .DistinctBy(source => source.SourceObjectIndex)
            .Any(source =>
                string.Equals(
                    NormalizeFont(source.FontName),
                    NormalizeFont(secondSource.FontName),
                    StringComparison.OrdinalIgnoreCase) &&
                Math.Abs(EffectiveFontSize(source) - secondSize) <= reference * 0.08d &&
                source.FillColor == secondSource.FillColor &&
                source.TextRenderMode == secondSource.TextRenderMode &&
                GetWritingMode(source.Matrix) == GetWritingMode(secondSource.Matrix));
        // Otherwise any letter-bearing object in the first line that matches the second line's
        // style in every property is enough.
        if (sharedVisibleFont)
            return true;

        // Related typefaces of one family may continue a list item or a
        // sentence that wraps softly onto the next line.
        string trailingFirstLine = LineText(first).TrimEnd();
        // A soft wrap means the first line does not end in sentence or clause punctuation and the
        // second starts with a lowercase letter.
        string leadingSecondLine = LineText(second).TrimStart();
        bool softWrapBoundary =
            trailingFirstLine.Length > 0 &&
            leadingSecondLine.Length > 0 &&
            char.IsLower(leadingSecondLine[0]) &&
            trailingFirstLine[^1] is not '.' and not '!' and not '?' and not ':' and not ';';
        // As a last case, a list item with an equal fill colour, or a soft wrap, joins when both
        // fonts share a family key.
        return (StartsListItem(first) && firstSource.FillColor == secondSource.FillColor
            || softWrapBoundary) && string.Equals(
                PdfTextLayoutService.FontFamilyKey(firstSource.FontName),
                PdfTextLayoutService.FontFamilyKey(secondSource.FontName),
                StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Picks the first or last glyph containing a letter or digit, or falls back to all glyphs when
    /// there is none.
    /// </summary>
    private static PdfNativeTextGlyph EdgeTextGlyph(RawLine line, bool fromEnd)
    {
        PdfNativeTextGlyph[] substantive = line.Glyphs
            .Where(glyph => glyph.Text.Any(char.IsLetterOrDigit)).ToArray();
        IReadOnlyList<PdfNativeTextGlyph> candidates = substantive.Length == 0
            ? line.Glyphs
            : substantive;
        return fromEnd ? candidates[^1] : candidates[0];
    }

    /// <summary>
    /// Concatenates glyph text with no inserted spaces, so gaps between words are absent.
    /// </summary>
    private static string LineText(RawLine line) =>
        string.Concat(line.Glyphs.Select(glyph => glyph.Text));

    /// <summary>
    /// Bullet characters, "- " and numbered markers such as "3) " all begin a list item.
    /// </summary>
    private static bool StartsListItem(RawLine line)
    {
        string text = LineText(line).TrimStart();
        return text.StartsWith("•", StringComparison.Ordinal) ||
            text.StartsWith("◦", StringComparison.Ordinal) ||
            text.StartsWith("º", StringComparison.Ordinal) ||
            text.StartsWith("○", StringComparison.Ordinal) ||
            text.StartsWith("- ", StringComparison.Ordinal) ||
            StartsWithNumberedListMarker(text);
    }

    private static bool HasConsecutiveColumnText(RawLine upper, RawLine lower)
    {
        // Both lines need at least 16 glyphs with a letter or digit.
        int upperTextGlyphs = upper.Glyphs.Count(glyph => glyph.Text.Any(char.IsLetterOrDigit));
        int lowerTextGlyphs = lower.Glyphs.Count(glyph => glyph.Text.Any(char.IsLetterOrDigit));
        if (upperTextGlyphs < 16 || lowerTextGlyphs < 16)
            return false;

        // The lower line must start 0 to 4 page text positions after the upper line ends. Example:
        // an end at 120 and a start at 123 leave 2, which passes.
        int continuationCharacters =
            lower.Glyphs.Min(glyph => glyph.PageTextIndex) -
            upper.Glyphs.Max(glyph => glyph.PageTextIndex) - 1;
        return continuationCharacters >= 0 && continuationCharacters <= 4;
    }

    private static string FontFamilyKey(string fontName)
    {
        string normalized = NormalizeFont(fontName);
        // Strips the first matching style suffix after the subset tag is removed. Example:
        // "ABCDEF+Inter-Bold" becomes "Inter".
        foreach (string suffix in new[]
        {
            "-BoldItalic",
            "-BoldOblique",
            "-Regular",
            "-Medium",
            "-Italic",
            "-Oblique",
            "-Bold",
            "-Black",
            "-Roman"
        })
        {
            if (normalized.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
                return normalized[..^suffix.Length];
        }

        return normalized;
    }

    private static PdfTextBlockKind ClassifyBlock(
        PdfPageDescriptor page,
        PdfRectangle bounds,
        string text,
        IReadOnlyList<RawLine> lines,
        IReadOnlyList<PdfTextSourceSpan> sources)
    {
        // The first match wins. Example: on a crop box of height 800 with top at 800, a block
        // whose top is at least 740 is a header, before any table or list test.
        if (bounds.Top >= page.CropBox.Top - page.CropBox.Height * 0.075)
            return PdfTextBlockKind.Header;
        if (bounds.Bottom <= page.CropBox.Bottom + page.CropBox.Height * 0.075)
            return PdfTextBlockKind.Footer;
        if (lines.Any(item => item.IsTableLane))
            return PdfTextBlockKind.TableCell;

        string trimmed = text.TrimStart();
        if (trimmed.StartsWith("•", StringComparison.Ordinal) ||
            trimmed.StartsWith("- ", StringComparison.Ordinal) ||
            StartsWithNumberedListMarker(trimmed))
        {
            return PdfTextBlockKind.ListItem;
        }

        // A bold-named font on any source with text of at most 180 characters makes a heading.
        if (sources.Any(item => item.FontName?.Contains("Bold", StringComparison.OrdinalIgnoreCase) == true) &&
            text.Length <= 180)
        {
            return PdfTextBlockKind.Heading;
        }

        return PdfTextBlockKind.Paragraph;
    }

    private static bool StartsWithNumberedListMarker(string value)
    {
        // Needs digits, then ')' or '.', then whitespace: "12. Item" matches, while "3.5" and a
        // bare "12." do not.
        int digits = 0;
        while (digits < value.Length && char.IsDigit(value[digits]))
            digits++;
        return digits > 0 && digits + 1 < value.Length &&
            value[digits] is ')' or '.' && char.IsWhiteSpace(value[digits + 1]);
    }

    private static bool ShouldInsertWordSpace(
        PdfNativeTextGlyph previous,
        PdfNativeTextGlyph current,
        double medianWidth,
        IReadOnlyDictionary<int, PdfTextObjectDescriptor> objects)
    {
        // No space is added next to a glyph that is already whitespace.
        if (previous.Text.All(char.IsWhiteSpace) || current.Text.All(char.IsWhiteSpace))
            return false;

        double gap = current.Bounds.Left - previous.Bounds.Right;
        double fontSize = Math.Max(1d,
            Math.Max(EffectiveFontSize(objects[previous.SourceObjectIndex]),
                EffectiveFontSize(objects[current.SourceObjectIndex])));
        // Example: median width 5 and font 10 give max(2.1, 1.8) = 2.1, so a gap of 2.5 inserts a
        // space.
        return gap > Math.Max(medianWidth * 0.42d, fontSize * 0.18d);
    }

    /// <summary>
    /// True only when every glyph maps reliably within the source text and each non-whitespace text
    /// element is fully covered by glyph ranges.
    /// </summary>
    private static bool HasCompleteMeaningfulCoverage(
        string sourceText,
        IReadOnlyList<PdfNativeTextGlyph> glyphs)
    {
        if (string.IsNullOrWhiteSpace(sourceText) || glyphs.Count == 0 ||
            glyphs.Any(item => !item.HasReliableSourceMapping))
        {
            return false;
        }

        bool[] covered = new bool[sourceText.Length];
        foreach (PdfNativeTextGlyph glyph in glyphs)
        {
            // Written as Start > Length - SourceTextLength so the range check cannot overflow.
            if (glyph.SourceTextStart < 0 || glyph.SourceTextLength <= 0 ||
                glyph.SourceTextStart > sourceText.Length - glyph.SourceTextLength)
            {
                return false;
            }

            for (int index = glyph.SourceTextStart;
                index < glyph.SourceTextStart + glyph.SourceTextLength;
                index++)
            {
                covered[index] = true;
            }
        }

        // Whitespace elements may stay uncovered. Example: "A B" with glyphs covering offsets 0
        // and 2 counts as complete.
        TextElementEnumerator tokenizer = StringInfo.GetTextElementEnumerator(sourceText);
        while (tokenizer.MoveNext())
        {
            string element = tokenizer.GetTextElement();
            if (element.All(char.IsWhiteSpace))
                continue;
            int start = tokenizer.ElementIndex;
            if (Enumerable.Range(start, element.Length).Any(index => !covered[index]))
                return false;
        }

        return true;
    }

    private static bool ContainsRightToLeftText(string value)
    {
        foreach (Rune rune in value.EnumerateRunes())
        {
            int codePoint = rune.Value;
            // One rune in these code-point ranges marks the whole string as right-to-left.
            if (codePoint is
                    >= 0x0590 and <= 0x08ff or
                    >= 0xFB1D and <= 0xFB4F or
                    >= 0xFB50 and <= 0xFDFF or
                    >= 0xFE70 and <= 0xFEFF or
                    >= 0x10800 and <= 0x10CFF or
                    >= 0x1E800 and <= 0x1EFFF)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Invariant culture and round-trip formatting make equal styles give equal keys on any locale;
    /// the subset tag is ignored through NormalizeFont.
    /// </summary>
    private static string StyleKey(PdfTextSourceSpan item) =>
        string.Create(CultureInfo.InvariantCulture,
            $"{NormalizeFont(item.FontName)}|{item.FontSize:R}|{item.Matrix.A:R}|{item.Matrix.B:R}|{item.Matrix.C:R}|{item.Matrix.D:R}|{item.FillColor.Red:X2}{item.FillColor.Green:X2}{item.FillColor.Blue:X2}{item.FillColor.Alpha:X2}|{PdfTextLayoutService.GetWritingMode(item.Matrix)}|{item.TextRenderMode}");

    private static string NormalizeFont(string? fontName)
    {
        if (string.IsNullOrWhiteSpace(fontName))
            return string.Empty;
        // Subset tags identify a font program, but they do not establish
        // user-visible typeface identity. Sentence-level paragraph splitting
        // may intentionally treat them as equivalent; native-topology
        // reconstruction remains separately disabled for mixed styles.
        int separator = fontName.IndexOf('+');
        // A prefix is removed only when '+' sits at position 1 to 7: "ABCDEF+Inter" becomes
        // "Inter", while "+Inter" is unchanged.
        return separator > 0 && separator < 8 ? fontName[(separator + 1)..] : fontName;
    }

    private static double EffectiveFontSize(PdfTextObjectDescriptor descriptor)
    {
        // Font size is scaled by the matrix's vertical scale. Example: FontSize 1 with D = 12
        // gives 12.
        double matrixScale = Math.Sqrt(descriptor.Matrix.C * descriptor.Matrix.C + descriptor.Matrix.D * descriptor.Matrix.D);
        double scaledSize = descriptor.FontSize * matrixScale;
        // Falls back to the raw font size, then to the bounds height floored at 1, when the scaled
        // value lies outside 1 to 500.
        return scaledSize is >= 1d and <= 500d ? scaledSize :
            descriptor.FontSize is >= 1f and <= 500f ? descriptor.FontSize : Math.Max(1d, descriptor.Bounds.Height);
    }

    private static PdfTextWritingMode GetWritingMode(PdfMatrix matrix)
    {
        // Example: A = -1 with B and C zero gives right-to-left; A and D near zero give vertical;
        // anything else is rotated.
        if (Math.Abs(matrix.B) <= AxisTolerance && Math.Abs(matrix.C) <= AxisTolerance)
            return matrix.A < 0 ? PdfTextWritingMode.HorizontalRightToLeft : PdfTextWritingMode.HorizontalLeftToRight;
        if (Math.Abs(matrix.A) <= AxisTolerance && Math.Abs(matrix.D) <= AxisTolerance)
            return PdfTextWritingMode.Vertical;
        return PdfTextWritingMode.Rotated;
    }

    private static PdfRectangle Union(IEnumerable<PdfRectangle> rectangles)
    {
        PdfRectangle[] values = rectangles.ToArray();
        // An empty input yields the default rectangle.
        if (values.Length == 0)
            return default;
        return new PdfRectangle(
            values.Min(item => item.Left), values.Min(item => item.Bottom),
            values.Max(item => item.Right), values.Max(item => item.Top));
    }

    private static double Median(IReadOnlyList<double> ordered, double fallback)
    {
        if (ordered.Count == 0)
            return fallback;
        // Expects sorted input. Example: [2, 4, 6, 9] gives (4 + 6) / 2 = 5.
        return ordered.Count % 2 == 1
            ? ordered[ordered.Count / 2]
            : (ordered[(ordered.Count / 2) - 1] + ordered[ordered.Count / 2]) / 2d;
    }

    private static string ComputeLineFingerprint(
        Guid pageId,
        string text,
        PdfRectangle bounds,
        IReadOnlyList<PdfTextGlyphDescriptor> glyphs)
    {
        using IncrementalHash hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        // The version string leads the hash, so changing it changes every line identity.
        const string lineVersion = "CalleVia.PdfTextLine/v1";
        Append(hash, lineVersion);
        hash.AppendData(pageId.ToByteArray());
        Append(hash, text); Append(hash, bounds);
        foreach (PdfTextGlyphDescriptor glyph in glyphs)
        {
            Append(hash, glyph.Start); Append(hash, glyph.Length); Append(hash, glyph.Text);
            Append(hash, glyph.SourceSpanIndex); Append(hash, glyph.SourceTextStart); Append(hash, glyph.SourceTextLength);
            Append(hash, glyph.Bounds);
            Append(hash, glyph.BaselineOrigin.X); Append(hash, glyph.BaselineOrigin.Y);
            byte generated = glyph.IsGeneratedSeparator ? (byte)1 : (byte)0;
            hash.AppendData([generated]);
        }
        return Convert.ToHexString(hash.GetHashAndReset());
    }

    private static string ComputeBlockFingerprint(
        Guid pageId,
        string text,
        PdfRectangle bounds,
        IReadOnlyList<PdfTextSourceSpan> sources,
        IReadOnlyList<PdfTextLineDescriptor> lines)
    {
        using IncrementalHash hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        // Line ids are themselves content hashes, so any glyph change also changes the block
        // fingerprint.
        const string version = "CalleVia.PdfTextBlock/v1";
        Append(hash, version);
        hash.AppendData(pageId.ToByteArray());
        Append(hash, text);
        Append(hash, bounds);
        foreach (PdfTextSourceSpan source in sources)
        {
            hash.AppendData(source.ObjectId.ToByteArray());
            Append(hash, source.SourceSpanIndex); Append(hash, source.SourceObjectIndex);
            Append(hash, source.ExpectedObjectFingerprint); Append(hash, source.OriginalText);
            Append(hash, source.Bounds);
            Append(hash, source.Matrix.A); Append(hash, source.Matrix.B); Append(hash, source.Matrix.C);
            Append(hash, source.Matrix.D); Append(hash, source.Matrix.E); Append(hash, source.Matrix.F);
            Append(hash, source.FontName ?? string.Empty); Append(hash, BitConverter.SingleToInt32Bits(source.FontSize));
            hash.AppendData([source.FillColor.Red, source.FillColor.Green, source.FillColor.Blue,
                source.FillColor.Alpha, source.IsSafelyEditable ? (byte)1 : (byte)0]);
            Append(hash, source.TextRenderMode);
        }
        foreach (PdfTextLineDescriptor line in lines)
        {
            hash.AppendData(line.Id.ToByteArray());
            Append(hash, line.Start); Append(hash, line.Length);
            Append(hash, line.Baseline); Append(hash, line.Bounds);
        }

        return Convert.ToHexString(hash.GetHashAndReset());
    }

    private static Guid GuidFromFingerprint(string fingerprint)
    {
        // The 32-byte SHA-256 digest is cut to its first 16 bytes, after the version and variant
        // bits are set.
        byte[] bytes = Convert.FromHexString(fingerprint);
        // RFC 4122 variant, version 5 style deterministic identifier derived from content.
        bytes[7] = (byte)((bytes[7] & 0x0f) | 0x50);
        bytes[8] = (byte)((bytes[8] & 0x3f) | 0x80);
        return new Guid(bytes.AsSpan(0, 16));
    }

    private static void Append(IncrementalHash hash, string value)
    {
        // A length prefix keeps string boundaries unambiguous: "ab" then "c" hashes differently
        // from "a" then "bc".
        byte[] bytes = Encoding.UTF8.GetBytes(value);
        Append(hash, bytes.Length);
        hash.AppendData(bytes);
    }

    private static void Append(IncrementalHash hash, int value)
    {
        // Fixed-width little-endian bytes make the hash independent of platform byte order.
        Span<byte> destination = stackalloc byte[sizeof(int)];
        BinaryPrimitives.WriteInt32LittleEndian(destination, value);
        hash.AppendData(destination);
    }

    private static void Append(IncrementalHash hash, double value)
    {
        // Raw IEEE bits are hashed, so 0.0 and -0.0 give different fingerprints.
        Span<byte> destination = stackalloc byte[sizeof(long)];
        BinaryPrimitives.WriteInt64LittleEndian(
            destination,
            BitConverter.DoubleToInt64Bits(value));
        hash.AppendData(destination);
    }

    private static void Append(IncrementalHash hash, PdfRectangle value)
    {
        Append(hash, value.Left);
        Append(hash, value.Bottom);
        Append(hash, value.Right);
        Append(hash, value.Top);
    }

    private sealed record RawLine(
        IReadOnlyList<PdfNativeTextGlyph> Glyphs,
        bool IsTableLane,
        bool IsPersistentLane = false)
    {
        /// <summary>
        /// Baseline is the mean glyph baseline, and Bounds is recomputed on each access; a line
        /// always has at least one glyph here.
        /// </summary>
        public double Baseline => Glyphs.Average(item => item.BaselineOrigin.Y);
        public PdfRectangle Bounds => PdfTextLayoutService.Union(
            Glyphs.Select(item => item.Bounds));
    }

    /// <summary>
    /// One wide inner gap in one band, between the right edge of one glyph and the left edge of the
    /// next.
    /// </summary>
    private readonly record struct GutterCandidate(int BandIndex, double Left, double Right);

    /// <summary>
    /// A sweep event at X: Delta +1 opens and -1 closes a gap of the given band.
    /// </summary>
    private readonly record struct GutterEvent(double X, int BandIndex, int Delta);

    /// <summary>
    /// An x-interval where at least three bands have an open gap at once.
    /// </summary>
    private readonly record struct GutterStrip(double Left, double Right);

    /// <summary>
    /// Element classes BuildWords uses: Space ends a word, LetterOrNumber extends it, and the other
    /// two each form a word of their own.
    /// </summary>
    private enum WordElementKind
    {
        Space,
        LetterOrNumber,
        Punctuation,
        Ideograph
    }

    /// <summary>
    /// Accepted glyphs stay in the segment's line; each rejected glyph becomes its own line.
    /// </summary>
    private sealed record NormalizedProducerSegment(
        IReadOnlyList<PdfNativeTextGlyph> Accepted,
        IReadOnlyList<PdfNativeTextGlyph> Rejected);

    /// <summary>
    /// A column interval used during reading-order assignment, with the ids of the blocks assigned
    /// to it.
    /// </summary>
    private sealed class ColumnLane
    {
        public ColumnLane(double left, double right)
        {
            Left = left;
            Right = right;
            BlockIds = [];
        }

        public double Left { get; private set; }
        public double Right { get; private set; }
        /// <summary>
        /// Width has a 0.01 floor, so the 1.5-times width test never compares against zero.
        /// </summary>
        public double Width => Math.Max(0.01d, Right - Left);
        public HashSet<Guid> BlockIds { get; }

        /// <summary>
        /// Include only widens the lane to cover the given bounds.
        /// </summary>
        public void Include(PdfRectangle bounds)
        {
            Left = Math.Min(Left, bounds.Left);
            Right = Math.Max(Right, bounds.Right);
        }
    }

    /// <summary>
    /// The best lane with its score, plus how many lanes scored at least 0.20.
    /// </summary>
    private readonly record struct LaneMatch(
        ColumnLane? Lane,
        double Score,
        int UsefulMatches);

    /// <summary>
    /// Union-find over line indexes with path halving.
    /// </summary>
    private sealed class DisjointSet
    {
        private readonly int[] _parent;
        public DisjointSet(int count)
        {
            _parent = Enumerable.Range(0, count).ToArray();
        }

        public int Find(int value)
        {
            // Path halving: each visited node is pointed at its grandparent, which shortens later
            // lookups.
            while (_parent[value] != value)
            {
                _parent[value] = _parent[_parent[value]];
                value = _parent[value];
            }

            return value;
        }

        /// <summary>
        /// The second root is attached under the first; joining elements already in one set changes
        /// nothing.
        /// </summary>
        public void Union(int first, int second)
        {
            int firstRoot = Find(first);
            int secondRoot = Find(second);
            if (firstRoot != secondRoot)
                _parent[secondRoot] = firstRoot;
        }
    }
}
