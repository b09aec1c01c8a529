/*
 * Converts an editor text block into editable text and WPF layout metrics for an inline editor
 * drawn over a rendered PDF page. PdfInlineLineBreaks turns the spaces that end wrapped native
 * lines into U+2028 markers so the editor keeps the page's breaks, then maps them back.
 * PdfInlineTextLayout.Measure moves the block bounds into display space and resolves an installed
 * font family. For native, unrotated blocks it then refines font size, horizontal scale,
 * alignment, top and left by comparing FormattedText ink bounds with glyph bounds. Line height is
 * the median of plausible baseline gaps.
 */
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using CalleVia.Models;

namespace CalleVia.Pdf;

internal static class PdfInlineLineBreaks
{
    internal const char Marker = '\u2028';

    internal static string Project(PdfEditorTextBlock block, out bool enabled)
    {
        // Projection only runs when the text holds no marker yet, so ToCanonical can turn every
        // marker back into a space without altering characters that were already in the text.
        enabled = block.Source == PdfEditorTextSource.Native
            && block.Lines.Count > 1
            && !block.Text.Contains(Marker);
        if (!enabled)
            return block.Text;

        var chars = block.Text.ToCharArray();
        foreach (var line in block.Lines.Skip(1))
        {
            // A later line's Start indexes the character just after the break. For "Hello world"
            // with the second line at 6, chars[5] is a space and becomes the marker. Breaks not
            // preceded by a space are left as they are.
            if (line.Start > 0 && line.Start <= chars.Length && chars[line.Start - 1] == ' ')
                chars[line.Start - 1] = Marker;
        }
        return new string(chars);
    }

    /// <summary>
    /// The swap is one character for one, so the text length and offsets match those of Project's
    /// input.
    /// </summary>
    internal static string ToCanonical(string text, bool enabled) =>
        enabled ? text.Replace(Marker, ' ') : text;

    internal static string NormalizeIncomingText(string text) =>
        text.Replace(Marker, '\n');
}

internal static class PdfInlineTextLayout
{
    internal sealed record Metrics(
        FontFamily FontFamily,
        double FontSize,
        double HorizontalScale,
        double Width,
        double Left,
        double Top,
        double MinimumHeight,
        double? LineHeight,
        TextAlignment Alignment,
        TextWrapping Wrapping);

    /// <summary>
    /// Lazy enumerates the system fonts once, on the first font lookup, and reuses the array
    /// afterwards.
    /// </summary>
    private static readonly Lazy<IReadOnlyList<FontFamily>> InstalledFamilies = new(() => Fonts.SystemFontFamilies.ToArray());

    internal static Metrics Measure(PdfEditorTextBlock block, PdfCoordinateTransform transform, double pixelsPerDip)
    {
        // A non-finite or non-positive DIP scale falls back to 1, so later divisions and pixel
        // rounding stay finite.
        if (!double.IsFinite(pixelsPerDip) || pixelsPerDip <= 0) pixelsPerDip = 1;
        Rect display = transform.ToDisplay(block.Bounds);
        PdfEditorTextLine? firstLine = block.Lines.FirstOrDefault();
        FontFamily fontFamily = ResolveFontFamily(block.Style);
        var typeface = new Typeface(fontFamily, block.Style.IsItalic
                ? FontStyles.Italic : FontStyles.Normal,
            block.Style.IsBold ? FontWeights.Bold : FontWeights.Normal, FontStretches.Normal);
        double fontSize = Math.Max(1, PdfTextFragmentUtilities.EffectiveFontSize(block.Style, firstLine?.Bounds ?? block.Bounds) * transform.Scale);
        double horizontalScale = double.IsFinite(block.Style.HorizontalScale)
            ? Math.Clamp(block.Style.HorizontalScale, PdfTextLayoutFitter.MinimumReadableHorizontalScale, 4) : 1;
        TextAlignment alignment = block.SourceBlock?.WritingMode == PdfTextWritingMode.HorizontalRightToLeft
            ? TextAlignment.Right : TextAlignment.Left;
        // The glyph-based refinement runs only for native blocks that have a first line, no page
        // rotation and at most 16384 characters.
        bool nativePdfium = block.Source == PdfEditorTextSource.Native
            && firstLine is not null
            && transform.Page.NormalizedRotation == 0
            && block.Text.Length <= 16 * 1024;
        PdfEditorTextLine? metricSample = block.Lines.OrderByDescending(line => VisibleBounds(line).Width).FirstOrDefault();
        // Caps the text passed to FormattedText at 16384 characters.
        string Bounded(string text) => text.Length <= 16 * 1024 ? text : text[..(16 * 1024)];
        FormattedText Format(string text, double size) =>
            new(text, CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
                typeface, size, Brushes.Black, Math.Max(0.1, pixelsPerDip));

        if (nativePdfium && metricSample is not null && !string.IsNullOrWhiteSpace(metricSample.Text))
        {
            PdfEditorRect visible = VisibleBounds(metricSample);
            FormattedText initial = Format(Bounded(metricSample.Text.TrimEnd()), fontSize);
            Rect ink = initial.BuildGeometry(new Point()).Bounds;
            if (!ink.IsEmpty && ink.Height > 0 && visible.Height > 0)
            {
                // Scales the font by visible glyph height over rendered ink height, clamped to
                // 0.75–1.25. A 10-unit visible height at scale 2 against 16 px of ink gives 20/16
                // = 1.25.
                fontSize *= Math.Clamp(visible.Height * transform.Scale / ink.Height, 0.75, 1.25);
                FormattedText sized = Format(metricSample.Text.TrimEnd(), fontSize);
                Rect sizedInk = sized.BuildGeometry(new Point()).Bounds;
                if (!sizedInk.IsEmpty && sizedInk.Width > 0 && visible.Width > 0)
                    horizontalScale = Math.Clamp(visible.Width * transform.Scale / sizedInk.Width, PdfTextLayoutFitter.MinimumReadableHorizontalScale, 4);
            }
            alignment = InferAlignment(block.Lines, fontSize / transform.Scale, alignment);
        }
        // Keeps adjacent-line baseline gaps between 0.65 and 2.5 font sizes. The median, or the
        // upper middle value for an even count, becomes the line height. At size 12, gaps [14, 15,
        // 40] drop 40, and index 1 of [14, 15] gives 15.
        double[] gaps = block.Lines.Zip(block.Lines.Skip(1),
            (upper, lower) => Math.Abs(upper.Baseline - lower.Baseline) * transform.Scale)
            .Where(gap => double.IsFinite(gap) && gap >= fontSize * 0.65 && gap <= fontSize * 2.5)
            .Order().ToArray();
        double? lineHeight = gaps.Length == 0 ? null : gaps[gaps.Length / 2];

        FormattedText firstFormatted = Format(Bounded(firstLine?.Text.TrimEnd() ?? block.Text), fontSize);
        // Puts the first line's PDF baseline at the formatted text's baseline offset below the
        // top.
        double top = nativePdfium
            ? transform.ToDisplay(new PdfEditorPoint(block.Bounds.X, firstLine!.Baseline)).Y - firstFormatted.Baseline
            : display.Top;
        double left = display.Left;
        // For left alignment, the box shifts so the first line's ink left edge meets the visible
        // glyph left, with a 2-unit pad scaled by the horizontal scale.
        if (nativePdfium && firstLine is not null && alignment == TextAlignment.Left)
        {
            Rect firstInk = firstFormatted.BuildGeometry(new Point()).Bounds;
            if (!firstInk.IsEmpty)
                left = transform.ToDisplay(VisibleBounds(firstLine)).Left
                    - (firstInk.Left + 2) * horizontalScale;
        }

        double widestLine = nativePdfium
            ? block.Lines.Max(line => Format(line.Text, fontSize).WidthIncludingTrailingWhitespace)
            : 0;
        // Width is in unscaled units: the larger of box width over scale and the widest line, plus
        // 6, rounded up to whole device pixels. Width 100, scale 2, widest 40 and a DIP scale of
        // 1.5 give ceil(56 × 1.5) / 1.5 = 56.
        double width = Math.Ceiling((Math.Max(display.Width / horizontalScale, widestLine) + 6) * pixelsPerDip) / pixelsPerDip;
        if (nativePdfium && alignment == TextAlignment.Center)
            left = display.Left - (width * horizontalScale - display.Width) / 2;
        else if (nativePdfium && alignment == TextAlignment.Right)
            left = display.Right - width * horizontalScale;
        double minimumHeight = display.Bottom - top;
        double resolvedLineHeight = lineHeight ?? firstFormatted.Height;
        // Estimated height is the first line plus one line height for each further line. The
        // minimum height is the larger of this and the distance to the box bottom, and at least 1.
        double rendered = firstFormatted.Height + Math.Max(0, block.Lines.Count - 1) * resolvedLineHeight;
        return new Metrics(fontFamily, fontSize, horizontalScale, width, left, top,
            Math.Max(1, Math.Max(minimumHeight, rendered)),
            lineHeight, alignment,
            block.Lines.Count <= 1 ? TextWrapping.NoWrap : TextWrapping.Wrap);
    }

    /// <summary>
    /// Bounds span glyphs that are not generated separators, whitespace or empty. When no glyph
    /// qualifies, the line bounds are used.
    /// </summary>
    private static PdfEditorRect VisibleBounds(PdfEditorTextLine line)
    {
        PdfEditorTextGlyph[] visible = line.Glyphs
            .Where(glyph => !glyph.IsGeneratedSeparator && !string.IsNullOrWhiteSpace(glyph.Text)
                            && !glyph.Bounds.IsEmpty)
            .ToArray();
        if (visible.Length == 0) return line.Bounds;
        double left = visible.Min(glyph => glyph.Bounds.X);
        double top = visible.Min(glyph => glyph.Bounds.Y);
        return new PdfEditorRect(left, top, visible.Max(glyph => glyph.Bounds.Right) - left,
            visible.Max(glyph => glyph.Bounds.Top) - top);
    }

    /// <summary>
    /// Compares how far line left edges, right edges and centers spread, against 20% of the em size
    /// (at least 1). Center needs varying lefts and the smallest spread at the centers within
    /// tolerance. Right needs varying lefts with rights within tolerance.
    /// </summary>
    private static TextAlignment InferAlignment(IReadOnlyList<PdfEditorTextLine> lines, double emSize,
        TextAlignment fallback)
    {
        if (lines.Count < 2) return fallback;
        PdfEditorRect[] rects = [.. lines.Select(VisibleBounds)];
        double leftSpread = rects.Max(rect => rect.X) - rects.Min(rect => rect.X);
        double rightSpread = rects.Max(rect => rect.Right) - rects.Min(rect => rect.Right);
        double centerSpread = rects.Max(rect => rect.Center.X) - rects.Min(rect => rect.Center.X);
        double tolerance = Math.Max(1, emSize * 0.2);
        if (leftSpread > tolerance && centerSpread <= tolerance
                                  && centerSpread < leftSpread && centerSpread < rightSpread) return TextAlignment.Center;
        if (leftSpread > tolerance && rightSpread <= tolerance) return TextAlignment.Right;
        return fallback;
    }

    /// <summary>
    /// Drops any prefix up to the last '+', keeps lowercase letters and digits, and picks the
    /// longest installed family whose normalized name is a prefix of the result. Without a match,
    /// Times maps to Times New Roman, Courier to Courier New, and anything else to Arial.
    /// </summary>
    private static FontFamily ResolveFontFamily(PdfEditorTextStyle style)
    {
        string value = style.FontFamily ?? string.Empty;
        int subsetSeparator = value.LastIndexOf('+');
        if (subsetSeparator >= 0) value = value[(subsetSeparator + 1)..];
        string normalized = Normalize(value);
        var installed = InstalledFamilies.Value
            .Where(family => normalized.StartsWith(Normalize(family.Source), StringComparison.Ordinal))
            .OrderByDescending(family => family.Source.Length)
            .FirstOrDefault();
        if (installed is not null) return installed;
        string standard = PdfDocumentWorkspace.NormalizeStandardFont(style);
        return new FontFamily(standard.StartsWith("Times", StringComparison.Ordinal) ? "Times New Roman"
            : standard.StartsWith("Courier", StringComparison.Ordinal) ? "Courier New" : "Arial");
    }

    internal static string Normalize(string value) => string.Concat(value.Where(char.IsLetterOrDigit)).ToLowerInvariant();
}
