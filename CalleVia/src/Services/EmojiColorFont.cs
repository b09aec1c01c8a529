using System.Buffers.Binary;
using System.Windows.Media;

namespace CalleVia.Services;

/// <summary>
/// Renders COLR version 0 glyphs, plain outline layers in palette colours, for emoji that have no
/// gradient drawing from EmojiGradientFont.
/// </summary>
internal sealed class EmojiColorFont
{
    private const ushort ForegroundPaletteIndex = 0xffff;
    private readonly GlyphTypeface _typeface;
    private readonly byte[] _colr;
    private readonly Color[] _palette;

    private EmojiColorFont(GlyphTypeface typeface, byte[] colr, Color[] palette)
    {
        _typeface = typeface;
        _colr = colr;
        _palette = palette;
    }

    /// <summary>Reads the font's COLR layers, or returns null when it has none.</summary>
    internal static EmojiColorFont? FromTypeface(GlyphTypeface face) =>
        EmojiGradientFont.ReadColorTables(face) is { } tables && tables.Colr.Length >= 14 && ReadUInt16(tables.Colr, 2) > 0
            ? new EmojiColorFont(face, tables.Colr, tables.Palette)
            : null;

    /// <summary>Builds the glyph's layers as one drawing in em units, or null when it has none.</summary>
    internal Drawing? GetGlyphDrawing(ushort glyph, Brush foreground)
    {
        try
        {
            // Base glyph records are 6 bytes (glyph, first layer, layer count), sorted by glyph for
            // the binary search.
            int records = (int)BinaryPrimitives.ReadUInt32BigEndian(_colr.AsSpan(4, 4));
            int low = 0, high = ReadUInt16(_colr, 2) - 1;
            while (low <= high)
            {
                int mid = (low + high) / 2;
                int record = records + 6 * mid;
                ushort id = ReadUInt16(_colr, record);
                if (glyph < id) high = mid - 1;
                else if (glyph > id) low = mid + 1;
                else return DrawLayers(ReadUInt16(_colr, record + 2), ReadUInt16(_colr, record + 4), foreground);
            }
        }
        catch (ArgumentOutOfRangeException)
        {
            // A truncated table draws nothing, and the caller falls back to plain text.
        }
        return null;
    }

    private Drawing? DrawLayers(int first, int count, Brush foreground)
    {
        // Layer records are 4 bytes (glyph, palette index).
        int layers = (int)BinaryPrimitives.ReadUInt32BigEndian(_colr.AsSpan(8, 4));
        DrawingGroup drawing = new();
        using (DrawingContext context = drawing.Open())
        {
            for (int layer = first; layer < first + count; layer++)
            {
                ushort layerGlyph = ReadUInt16(_colr, layers + 4 * layer);
                ushort palette = ReadUInt16(_colr, layers + 4 * layer + 2);
                if (layerGlyph >= _typeface.GlyphCount || palette != ForegroundPaletteIndex && palette >= _palette.Length) return null;
                // The foreground index takes the text's colour; only a solid brush gives one, as in
                // EmojiGradientFont.
                Color color = palette != ForegroundPaletteIndex ? _palette[palette]
                    : foreground is SolidColorBrush solid ? solid.Color : Colors.Black;
                context.DrawGeometry(new SolidColorBrush(color), null, _typeface.GetGlyphOutline(layerGlyph, 1, 1));
            }
        }
        drawing.Freeze();
        return drawing.Bounds.IsEmpty ? null : drawing;
    }

    private static ushort ReadUInt16(byte[] table, int offset) => BinaryPrimitives.ReadUInt16BigEndian(table.AsSpan(offset, 2));
}
