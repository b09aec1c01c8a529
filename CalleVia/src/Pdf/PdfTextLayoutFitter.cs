/*
 * Checks whether replacement text fits a PDF word box by measuring it with a WPF typeface and
 * compressing it horizontally. TryFitToWordBox checks the geometry, measures the text through
 * MeasureNaturalWidth with 2% extra, and returns a copy of the style with its horizontal scale
 * set. If the text would need compressing below 0.55, it refuses and returns a message instead.
 */
using System.Windows;
using System.Windows.Media;
using WpfMediaGlyphTypeface = System.Windows.Media.GlyphTypeface;
using WpfMediaTypeface = System.Windows.Media.Typeface;

namespace CalleVia.Pdf;

internal static class PdfTextLayoutFitter
{
    internal const double MinimumReadableHorizontalScale = 0.55d;
    private const double WidthSafetyFactor = 1.02d;

    public static bool TryFitToWordBox(
        string text,
        PdfEditorTextStyle style,
        PdfEditorRect wordBounds,
        out PdfEditorTextStyle fittedStyle,
        out string message)
    {
        ArgumentNullException.ThrowIfNull(text);
        ArgumentNullException.ThrowIfNull(style);
        fittedStyle = style;
        if (wordBounds.IsEmpty
            || !double.IsFinite(wordBounds.Width)
            || !double.IsFinite(style.FontSizePoints)
            || style.FontSizePoints is < 1d or > 500d)
        {
            message = "The PDF word box has invalid text geometry.";
            return false;
        }

        // Empty text measures zero and so fails the check below.
        double naturalWidth = MeasureNaturalWidth(text, style) * WidthSafetyFactor;
        if (!double.IsFinite(naturalWidth) || naturalWidth <= 0d)
        {
            message = "The replacement text could not be measured with its PDF font.";
            return false;
        }

        // The text is never stretched. A box 40 wide and a padded width of 51 give a scale of
        // 0.784; a 20-wide box would give 0.39 and is refused.
        var scale = Math.Min(1d, wordBounds.Width / naturalWidth);
        if (scale < MinimumReadableHorizontalScale)
        {
            message = "The replacement is too long for this word box. " +
                      "Use shorter text or add a separate text object.";
            return false;
        }

        fittedStyle = style with { HorizontalScale = scale };
        message = string.Empty;
        return true;
    }

    internal static double MeasureNaturalWidth(string text, PdfEditorTextStyle style)
    {
        // A blank family name falls back to Arial.
        var typeface = new WpfMediaTypeface(
            new FontFamily(string.IsNullOrWhiteSpace(style.FontFamily) ? "Arial" : style.FontFamily),
            style.IsItalic ? FontStyles.Italic : FontStyles.Normal,
            style.IsBold ? FontWeights.Bold : FontWeights.Normal,
            FontStretches.Normal);
        // Without glyph metrics, each text element is estimated at 0.62 em.
        if (!typeface.TryGetGlyphTypeface(out WpfMediaGlyphTypeface glyphTypeface))
            return PdfTextFragmentUtilities.GetTextElements(text).Count * style.FontSizePoints * 0.62d;

        double units = 0d;
        foreach (var rune in text.EnumerateRunes())
        {
            // Advance widths are fractions of an em and are multiplied by the font size at the
            // end. A rune without a glyph counts as 0.62 em.
            if (glyphTypeface.CharacterToGlyphMap.TryGetValue(
                    rune.Value,
                    out ushort glyph)
                && glyphTypeface.AdvanceWidths.TryGetValue(glyph, out double advance))
            {
                units += advance;
            }
            else
            {
                units += 0.62d;
            }
        }

        return units * style.FontSizePoints;
    }
}
