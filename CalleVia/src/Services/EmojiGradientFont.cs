/*
 * Draws COLR version 1 colour glyphs from a WPF GlyphTypeface as frozen vector DrawingGroups.
 * FromTypeface pulls the COLR table, the first CPAL palette and units per em out of the raw font
 * stream. The constructor indexes each base glyph's root paint. GetGlyphDrawing walks that glyph's
 * paint graph recursively through DrawPaint, which builds fills with ReadBrush and ReadColor and
 * transforms with ReadTransform. Table reads go through ReadBytes and the offset helpers, which
 * throw FormatException when anything falls out of range; that exception stops only the current
 * glyph. A PaintState carries the foreground brush and the paint budget through one glyph's walk,
 * and drawings that don't read the foreground go into a bounded first-in, first-out cache.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace CalleVia.Services;

/// <summary>Renders WPF COLR v1 glyphs because gradient paint is invisible to GlyphRun coloring.</summary>
internal sealed class EmojiGradientFont
{
    /// <summary>
    /// ReadTable refuses tables longer than this before it allocates any buffer.
    /// </summary>
    private const int MaximumTableBytes = 32 * 1024 * 1024;
    /// <summary>
    /// Total number of paint nodes one glyph may visit, counted down in PaintState across every
    /// branch, so a subgraph reached many times still ends the walk.
    /// </summary>
    private const int MaximumPaintsPerGlyph = 4096;
    /// <summary>
    /// Recursion limit for nested paints; it also ends reference cycles through format 11 paints.
    /// </summary>
    private const int MaximumPaintDepth = 64;
    /// <summary>
    /// Cache capacity; once it is full, the glyph inserted earliest is evicted first.
    /// </summary>
    private const int MaximumCachedGlyphs = 192;
    /// <summary>
    /// Palette index that selects the caller's foreground colour instead of a CPAL entry.
    /// </summary>
    private const ushort ForegroundPaletteIndex = 0xffff;
    private readonly GlyphTypeface _typeface;
    /// <summary>
    /// The whole COLR table; every resolved offset in this class is an absolute index into it.
    /// </summary>
    private readonly byte[] _paints;
    private readonly Color[] _palette;
    /// <summary>
    /// Scale from font units to em units, so drawings are sized for a 1-unit em with y pointing
    /// down.
    /// </summary>
    private readonly double _unitsToEm;
    /// <summary>
    /// Maps each base glyph id to the absolute offset of its root paint.
    /// </summary>
    private readonly Dictionary<ushort, int> _roots;
    private readonly Dictionary<ushort, DrawingGroup> _glyphCache = new();
    /// <summary>
    /// Insertion order of cached glyphs, used to choose which one to evict.
    /// </summary>
    private readonly Queue<ushort> _cacheOrder = new();
    /// <summary>
    /// Absolute offsets of the layer list and clip list, or 0 when the header omits them;
    /// ResolveOffset rejects a zero offset, so 0 cannot be a real resolved position.
    /// </summary>
    private readonly int _layerList;
    private readonly int _clipList;

    /// <summary>
    /// Reads the version 1 header, with the base glyph list offset at 14, the layer list at 18 and
    /// the clip list at 22. The base glyph list is a 4-byte count followed by 6-byte records: a
    /// glyph id and a 32-bit paint offset relative to the list. The count may not exceed the glyph
    /// count or the bytes that remain. When a glyph id repeats, TryAdd keeps the first record.
    /// </summary>
    private EmojiGradientFont(GlyphTypeface typeface, byte[] paints, Color[] palette, ushort unitsPerEm)
    {
        _typeface = typeface;
        _paints = paints;
        _palette = palette;
        _unitsToEm = 1d / unitsPerEm;
        int baseList = ReadOffset32(0, 14);
        _layerList = ReadOptionalOffset32(0, 18);
        _clipList = ReadOptionalOffset32(0, 22);
        int count = ReadCount(baseList, 4, 6, typeface.GlyphCount);
        _roots = new Dictionary<ushort, int>(count);
        for (int index = 0; index < count; index++)
        {
            int record = baseList + 4 + 6 * index;
            _roots.TryAdd(ReadUInt16(record), ReadOffset32(baseList, record + 2));
        }
    }

    /// <summary>Reads the font's COLR version 1 paint graph, or returns null when it has none.</summary>
    internal static EmojiGradientFont? FromTypeface(GlyphTypeface face)
    {
        // A version 0 table has no paint graph; EmojiColorFont draws its layers instead.
        if (ReadColorTables(face) is not { } tables || tables.Colr.Length < 34 || BinaryPrimitives.ReadUInt16BigEndian(tables.Colr) < 1) return null;
        // The constructor throws FormatException when the header, the base glyph list or any
        // record points outside the table, and such fonts are then treated as having no gradient
        // glyphs.
        try
        {
            return new EmojiGradientFont(face, tables.Colr, tables.Palette, tables.UnitsPerEm);
        }
        catch (FormatException)
        {
            return null;
        }
    }

    /// <summary>
    /// Reads the COLR table, the first CPAL palette and the units per em from the font file, or
    /// returns null when a table is missing, truncated or larger than the table limit.
    /// </summary>
    internal static (byte[] Colr, Color[] Palette, ushort UnitsPerEm)? ReadColorTables(GlyphTypeface face)
    {
        // Only out-of-range span reads and short streams are caught; for example, a CPAL offset
        // past the end of the table surfaces as ArgumentOutOfRangeException from AsSpan.
        try
        {
            using Stream stream = face.GetFontStream();
            // Each ReadTable call rewinds the stream to the start, so the three lookups don't
            // depend on each other's stream position.
            if (ReadTable(stream, "COLR") is not { } colr || ReadTable(stream, "CPAL") is not { } cpal || ReadTable(stream, "head") is not { } head) return null;
            // CPAL: entries per palette at 2, colour records offset at 8, first palette's start index
            // at 12; each record is blue, green, red, alpha.
            int entries = BinaryPrimitives.ReadUInt16BigEndian(cpal.AsSpan(2, 2));
            // Example: colour records at byte 100 with a first-palette start index of 3 put the
            // first entry at byte 112.
            int records = (int)BinaryPrimitives.ReadUInt32BigEndian(cpal.AsSpan(8, 4)) + 4 * BinaryPrimitives.ReadUInt16BigEndian(cpal.AsSpan(12, 2));
            Color[] palette = new Color[entries];
            for (int index = 0; index < entries; index++)
            {
                ReadOnlySpan<byte> record = cpal.AsSpan(records + 4 * index, 4);
                palette[index] = Color.FromArgb(record[3], record[2], record[1], record[0]);
            }
            // unitsPerEm sits at byte 18 of the head table.
            return (colr, palette, BinaryPrimitives.ReadUInt16BigEndian(head.AsSpan(18, 2)));
        }
        catch (Exception exception) when (exception is ArgumentOutOfRangeException or EndOfStreamException)
        {
            return null;
        }
    }

    /// <summary>Finds a table in the font's table directory and reads it whole.</summary>
    private static byte[]? ReadTable(Stream stream, string tag)
    {
        // The directory header is 12 bytes, with the table count at offset 4. It is followed by
        // 16-byte records holding tag, checksum, offset and length.
        byte[] header = new byte[12];
        stream.Position = 0;
        stream.ReadExactly(header);
        byte[] directory = new byte[16 * BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(4, 2))];
        stream.ReadExactly(directory);
        for (int record = 0; record < directory.Length; record += 16)
        {
            if (System.Text.Encoding.ASCII.GetString(directory, record, 4) != tag) continue;
            uint length = BinaryPrimitives.ReadUInt32BigEndian(directory.AsSpan(record + 12, 4));
            /// <summary>
            /// The length is checked before allocation, so a huge declared length can't force a
            /// large buffer.
            /// </summary>
            if (length > MaximumTableBytes) return null;
            stream.Position = BinaryPrimitives.ReadUInt32BigEndian(directory.AsSpan(record + 8, 4));
            byte[] table = new byte[length];
            stream.ReadExactly(table);
            return table;
        }
        return null;
    }

    /// <summary>Builds a fully resolved colour vector drawing for the glyph, or null when it has none.</summary>
    internal DrawingGroup? GetGlyphDrawing(ushort glyph, Brush foreground)
    {
        // A cached value may be null, because a glyph whose build failed or came out empty is
        // stored as well; later calls then return null without rebuilding it.
        if (_glyphCache.TryGetValue(glyph, out DrawingGroup? cached)) return cached;
        if (!_roots.TryGetValue(glyph, out int root)) return null;
        PaintState state = new(foreground);
        DrawingGroup? drawing = null;
        try
        {
            DrawingGroup built = new();
            // When the font gives a clip box for this glyph, it also serves as the fill rectangle
            // for solid and gradient fills that nothing else has bounded.
            Rect? clip = ReadClip(glyph);
            using (DrawingContext context = built.Open())
            {
                if (clip is not null) context.PushClip(new RectangleGeometry(clip.Value));
                DrawPaint(context, root, clip, 0, state);
                if (clip is not null) context.Pop();
            }
            // Freezing makes the drawing immutable, so one cached instance can be handed out on
            // every call.
            built.Freeze();
            if (!built.Bounds.IsEmpty) drawing = built;
        }
        catch (FormatException)
        {
            // Each rendered glyph is independent, so malformed vector data cannot suppress the rest.
        }
        // Drawings that read the foreground colour are rebuilt on each call, because the same
        // glyph can be requested with a different brush.
        if (!state.UsesForeground)
        {
            // First-in, first-out eviction: at 192 entries the oldest queued glyph is removed
            // before the new one is added.
            if (_glyphCache.Count == MaximumCachedGlyphs) _glyphCache.Remove(_cacheOrder.Dequeue());
            _glyphCache.Add(glyph, drawing!);
            _cacheOrder.Enqueue(glyph);
        }
        return drawing;
    }

    /// <summary>
    /// Draws one paint node at an absolute offset. bounds is the area a fill may cover in the
    /// current coordinate space, or null when nothing has limited it yet. depth counts nesting, and
    /// state.RemainingPaints counts every visit made for the glyph.
    /// </summary>
    private void DrawPaint(DrawingContext context, int paint, Rect? bounds, int depth, PaintState state)
    {
        if (depth >= MaximumPaintDepth || --state.RemainingPaints < 0)
            throw new FormatException("The COLR paint graph exceeds the rendering budget.");
        byte format = ReadBytes(paint, 1)[0];
        switch (format)
        {
            // PaintColrLayers holds a layer count byte and a 32-bit first index into the layer
            // list, whose entries are 32-bit paint offsets relative to the list; the layers draw
            // in order, each one over the last.
            case 1:
                byte layers = ReadBytes(paint + 1, 1)[0];
                uint firstLayer = ReadUInt32(paint + 2);
                int layerCount = _layerList == 0 ? 0 : ReadCount(_layerList, 4, 4, 2_000_000);
                // The sum is computed in 64 bits, so a first index near the uint limit cannot wrap
                // past the check. Example: first index 5 with 3 layers needs at least 8 list
                // entries.
                if ((ulong)firstLayer + layers > (uint)layerCount) throw new FormatException("Invalid COLR layer range.");
                for (int layer = 0; layer < layers; layer++)
                    DrawPaint(context, ReadOffset32(_layerList, _layerList + 4 + 4 * ((int)firstLayer + layer)), bounds, depth + 1, state);
                break;
            // Solid, linear and radial fills paint the whole current bounds; the brush supplies
            // the colour and the enclosing clips supply the shape.
            case 2 or 4 or 6:
                context.DrawRectangle(ReadBrush(paint, format, state), null, bounds ?? throw new FormatException("Unbounded COLR fill."));
                break;
            // PaintGlyph stores a 24-bit child paint offset at +1 and the outline glyph id at +4.
            case 10:
                int fill = ReadOffset24(paint, paint + 1);
                ushort outlineGlyph = ReadUInt16(paint + 4);
                if (outlineGlyph >= _typeface.GlyphCount) throw new FormatException("Invalid COLR outline.");
                // The outline is taken at a 1-unit em, to match the em-based coordinates that
                // ReadPoint produces.
                Geometry outline = _typeface.GetGlyphOutline(outlineGlyph, 1, 1);
                if (outline.IsEmpty()) break;
                // The child's fill area shrinks to where the outline and the current bounds
                // overlap; an empty overlap draws nothing.
                Rect fillBounds = bounds is { } local ? Rect.Intersect(local, outline.Bounds) : outline.Bounds;
                if (fillBounds.IsEmpty) break;
                context.PushClip(outline);
                DrawPaint(context, fill, fillBounds, depth + 1, state);
                context.Pop();
                break;
            // PaintColrGlyph reuses another base glyph's root paint with the same bounds, and the
            // depth limit stops cycles.
            case 11:
                if (!_roots.TryGetValue(ReadUInt16(paint + 1), out int referenced)) throw new FormatException("Invalid referenced COLR glyph.");
                DrawPaint(context, referenced, bounds, depth + 1, state);
                break;
            // Transform paints, in order: full affine, translate, scale, scale around a centre,
            // uniform scale, and uniform scale around a centre. Each one stores its child paint
            // offset at +1.
            case 12 or 14 or 16 or 18 or 20 or 22:
                Matrix transform = ReadTransform(paint, format);
                // A non-invertible matrix, such as a zero scale, collapses its child to nothing,
                // so that child is skipped.
                if (!transform.HasInverse) break;
                Matrix inverse = transform;
                inverse.Invert();
                // Bounds are mapped back through the inverse, so a fill in the child's space still
                // covers the same area once the transform is applied. Example: a 2× scale turns
                // bounds 0–1 into 0–0.5 for the child.
                Rect? childBounds = bounds is { } outer ? Rect.Transform(outer, inverse) : null;
                context.PushTransform(new MatrixTransform(transform));
                DrawPaint(context, ReadOffset24(paint, paint + 1), childBounds, depth + 1, state);
                context.Pop();
                break;
            // PaintComposite stores the source paint offset at +1, the mode byte at +4 and the
            // backdrop paint offset at +5.
            case 32:
                byte compositeMode = ReadBytes(paint + 4, 1)[0];
                if (compositeMode == 3)
                {
                    // COLRv1 SRC_OVER: the backdrop is drawn first, then the source paint over it.
                    DrawPaint(context, ReadOffset24(paint, paint + 5), bounds, depth + 1, state);
                    DrawPaint(context, ReadOffset24(paint, paint + 1), bounds, depth + 1, state);
                    break;
                }
                // Mode 5 keeps the source only where the backdrop has coverage. The backdrop is
                // rendered into a group that becomes the opacity mask, and the source is drawn
                // within the mask's bounds.
                if (ReadBytes(paint + 4, 1)[0] != 5) throw new FormatException("Unsupported COLR paint format or compositing mode.");
                DrawingGroup source = new();
                using (DrawingContext sourceContext = source.Open())
                {
                    DrawPaint(sourceContext, ReadOffset24(paint, paint + 5), bounds, depth + 1, state);
                }
                Rect maskBounds = source.Bounds;
                // An empty backdrop leaves nothing visible, so the source is not drawn at all.
                if (maskBounds.IsEmpty || maskBounds.Width <= 0 || maskBounds.Height <= 0) break;
                DrawingGroup destination = new();
                using (DrawingContext destinationContext = destination.Open())
                {
                    DrawPaint(destinationContext, ReadOffset24(paint, paint + 1), maskBounds, depth + 1, state);
                }
                // With an absolute viewbox and viewport both equal to the mask bounds and no
                // stretch, the mask lines up one-to-one with the destination's coordinates.
                destination.OpacityMask = new DrawingBrush(source)
                {
                    ViewboxUnits = BrushMappingMode.Absolute,
                    ViewportUnits = BrushMappingMode.Absolute,
                    Viewbox = maskBounds,
                    Viewport = maskBounds,
                    Stretch = Stretch.None,
                };
                context.DrawDrawing(destination);
                break;
            default:
                throw new FormatException("Unsupported COLR paint format or compositing mode.");
        }
    }

    /// <summary>
    /// Format 2 reads a palette colour at +1. Formats 4 and 6 share a colour line at a 24-bit
    /// offset at +1, which holds an extend byte, a stop count, and then 6-byte stops made of an
    /// F2Dot14 position and a palette colour.
    /// </summary>
    private Brush ReadBrush(int paint, int format, PaintState state)
    {
        if (format == 2) return new SolidColorBrush(ReadColor(paint + 1, state));
        int colors = ReadOffset24(paint, paint + 1);
        GradientSpreadMethod spread = ReadBytes(colors, 1)[0] switch
        {
            0 => GradientSpreadMethod.Pad,
            1 => GradientSpreadMethod.Repeat,
            2 => GradientSpreadMethod.Reflect,
            _ => throw new FormatException("Invalid COLR gradient extend mode."),
        };
        ushort stopCount = ReadUInt16(colors + 1);
        // Stop counts must be between 1 and 256.
        if (stopCount > 256 || stopCount == 0) throw new FormatException("Invalid COLR gradient stop count.");
        GradientStopCollection stops = new(stopCount);
        for (int index = 0; index < stopCount; index++)
        {
            int stop = colors + 3 + 6 * index;
            stops.Add(new GradientStop(ReadColor(stop + 2, state), ReadF2Dot14(stop)));
        }
        GradientBrush brush;
        if (format == 4)
        {
            // The linear points p0, p1 and p2 sit at +4, +8 and +12. The gradient runs from p0 to
            // p1 projected onto the line through p0 perpendicular to p0→p2. Example in em space:
            // p0 (0,0), p1 (1,−1) and p2 (0,−1) give axisY (0,−1), axisX (1,0) and an end point of
            // (1,0).
            Point start = ReadPoint(paint + 4);
            Vector toEnd = ReadPoint(paint + 8) - start;
            Vector axisY = ReadPoint(paint + 12) - start;
            // Degenerate geometry yields a transparent fill rather than failing the whole glyph.
            if (axisY.LengthSquared == 0) return Brushes.Transparent;
            Vector axisX = new(-axisY.Y, axisY.X);
            toEnd = axisX * (Vector.Multiply(toEnd, axisX) / axisX.LengthSquared);
            if (toEnd.LengthSquared <= 1e-14) return Brushes.Transparent;
            brush = new LinearGradientBrush { StartPoint = start, EndPoint = start + toEnd };
        }
        else
        {
            // The start circle's centre and radius sit at +4 and +8, the end circle's at +10 and
            // +14. WPF offers one outer circle plus a focus point, so only a start circle inside
            // the end circle can be expressed.
            Point startCenter = ReadPoint(paint + 4);
            double startRadius = ReadUInt16(paint + 8) * _unitsToEm;
            Point endCenter = ReadPoint(paint + 10);
            double endRadius = ReadUInt16(paint + 14) * _unitsToEm;
            // A larger start circle is handled by swapping the two circles and mirroring the stop
            // offsets, which puts the same colours in the same places.
            if (startRadius > endRadius)
            {
                (startCenter, endCenter) = (endCenter, startCenter);
                (startRadius, endRadius) = (endRadius, startRadius);
                GradientStopCollection mirroredStops = new(stopCount);
                for (int index = stops.Count - 1; index >= 0; index--) mirroredStops.Add(new GradientStop(stops[index].Color, 1 - stops[index].Offset));
                stops = mirroredStops;
            }
            double radius = endRadius - startRadius;
            // The distance between centres must be less than the radius difference, which means
            // the start circle lies inside the end one; any other layout fails the glyph.
            if (radius <= 1e-7 || (endCenter - startCenter).Length >= radius)
                throw new FormatException("WPF cannot represent these COLR gradient circles.");
            // The focus is the apex where the cone through both circles reaches zero radius. Each
            // stop position t moves to (r0 + (r1 − r0)·t) / r1 along the outer radius. Example:
            // with r0 0.2 and r1 1, t 0 maps to 0.2 and t 1 maps to 1.
            Point focus = startCenter - (endCenter - startCenter) * (startRadius / radius);
            foreach (GradientStop stop in stops) stop.Offset = (startRadius + radius * stop.Offset) / endRadius;
            brush = new RadialGradientBrush { Center = endCenter, GradientOrigin = focus, RadiusX = endRadius, RadiusY = endRadius };
        }
        // Absolute mapping is used because points and radii are already in em coordinates, not
        // fractions of the filled rectangle.
        brush.MappingMode = BrushMappingMode.Absolute;
        brush.ColorInterpolationMode = ColorInterpolationMode.ScRgbLinearInterpolation;
        brush.SpreadMethod = spread;
        brush.GradientStops = stops;
        return brush;
    }

    /// <summary>
    /// Reads a palette index, then an F2Dot14 alpha at offset + 2; the alpha is clamped to 0–1 and
    /// multiplies the colour's own alpha.
    /// </summary>
    private Color ReadColor(int offset, PaintState state)
    {
        ushort palette = ReadUInt16(offset);
        Color color;
        if (palette == ForegroundPaletteIndex)
        {
            // Marks the glyph as foreground-dependent so GetGlyphDrawing won't cache it; a
            // foreground that isn't a solid brush falls back to black.
            state.UsesForeground = true;
            color = state.Foreground is SolidColorBrush solid ? solid.Color : Colors.Black;
        }
        else if (palette < _palette.Length) color = _palette[palette];
        else throw new FormatException("Invalid COLR palette index.");
        color.ScA *= (float)Math.Clamp(ReadF2Dot14(offset + 2), 0, 1);
        return color;
    }

    /// <summary>
    /// Builds the matrix for formats 12 to 22 in em coordinates with y pointing down.
    /// </summary>
    private Matrix ReadTransform(int paint, int format)
    {
        if (format == 12)
        {
            // The offset at +4 points to six 16.16 fixed values: xx, yx, xy, yy, dx and dy.
            int local = ReadOffset24(paint, paint + 4);
            // COLR's affine basis is +x right, +y up; negated y also negates both shear terms.
            return new Matrix(ReadFixed(local), -ReadFixed(local + 4),
                -ReadFixed(local + 8), ReadFixed(local + 12),
                ReadFixed(local + 16) * _unitsToEm, -ReadFixed(local + 20) * _unitsToEm);
        }
        if (format == 14)
        {
            // Format 14 holds two font-unit deltas, converted like a point, so dy flips sign.
            Point offset = ReadPoint(paint + 4);
            return new Matrix(1, 0, 0, 1, offset.X, offset.Y);
        }
        // Format 16 has x and y factors at +4 and +6, and 18 adds a centre at +8. Format 20 has a
        // single factor, and 22 has a single factor with a centre at +6. Formats without a centre
        // scale about the origin.
        double scaleX = ReadF2Dot14(paint + 4);
        double scaleY = format is 20 or 22 ? scaleX : ReadF2Dot14(paint + 6);
        Point pivot = format switch { 18 => ReadPoint(paint + 8), 22 => ReadPoint(paint + 6), _ => default };
        // The offset keeps the pivot fixed. Example: scaling by 2 about (0.5, 0.5) gives an offset
        // of −0.5, so 0.5 maps to 1 − 0.5 = 0.5.
        return new Matrix(scaleX, 0, 0, scaleY, pivot.X * (1 - scaleX), pivot.Y * (1 - scaleY));
    }

    /// <summary>
    /// The clip list is a format byte, a 32-bit count, then 7-byte records of first glyph, last
    /// glyph and a 24-bit box offset. It is binary-searched, so the records must be sorted by
    /// range. Only box format 1, two fixed corners, is accepted.
    /// </summary>
    private Rect? ReadClip(ushort glyph)
    {
        if (_clipList == 0) return null;
        if (ReadBytes(_clipList, 1)[0] != 1) throw new FormatException("Unsupported COLR clip list.");
        int low = 0;
        int high = ReadCount(_clipList + 1, 4, 7, _typeface.GlyphCount) - 1;
        while (low <= high)
        {
            int mid = (low + high) / 2;
            int record = _clipList + 5 + mid * 7;
            if (glyph < ReadUInt16(record)) high = mid - 1;
            else if (glyph > ReadUInt16(record + 2)) low = mid + 1;
            else
            {
                int box = ReadOffset24(_clipList, record + 4);
                if (ReadBytes(box, 1)[0] != 1) throw new FormatException("Unsupported COLR clip box.");
                // Rect normalises its two corners, so the y negation in ReadPoint doesn't produce
                // a negative height.
                return new Rect(ReadPoint(box + 1), ReadPoint(box + 5));
            }
        }
        return null;
    }

    /// <summary>
    /// Converts font units to em and negates y, because font y points up while WPF y points down.
    /// Example: at 1000 units per em, (500, 200) becomes (0.5, −0.2).
    /// </summary>
    private Point ReadPoint(int offset) => new(ReadInt16(offset) * _unitsToEm, -ReadInt16(offset + 2) * _unitsToEm);

    /// <summary>
    /// Reads a 32-bit record count and checks it against max and against the bytes left after the
    /// list header; the product is taken in 64 bits so it cannot overflow.
    /// </summary>
    private int ReadCount(int offset, int headerBytes, int recordSize, int max)
    {
        uint count = ReadUInt32(offset);
        if (count > max || (long)count * recordSize > _paints.Length - offset - headerBytes)
            throw new FormatException("Invalid COLR record count.");
        return (int)count;
    }

    private int ReadOffset24(int origin, int field)
    {
        ReadOnlySpan<byte> bytes = ReadBytes(field, 3);
        uint offset = (uint)bytes[0] << 16 | (uint)bytes[1] << 8 | bytes[2];
        return ResolveOffset(origin, offset);
    }

    private int ReadOffset32(int origin, int field) => ResolveOffset(origin, ReadUInt32(field));
    private int ReadOptionalOffset32(int origin, int field)
    {
        uint offset = ReadUInt32(field);
        return offset == 0 ? 0 : ResolveOffset(origin, offset);
    }

    /// <summary>
    /// Offsets are relative to origin; zero is rejected, and the result must fall inside the table.
    /// </summary>
    private int ResolveOffset(int origin, uint offset)
    {
        if (offset == 0 || (long)offset >= _paints.Length - origin)
            throw new FormatException("Invalid COLR paint offset.");
        return origin + (int)offset;
    }

    /// <summary>
    /// 16.16 fixed point, the format of the affine matrix values.
    /// </summary>
    private double ReadFixed(int offset) => BinaryPrimitives.ReadInt32BigEndian(ReadBytes(offset, 4)) / 65536d;
    /// <summary>
    /// 2.14 fixed point, where 16384 is 1.0, covering −2 up to just below 2.
    /// </summary>
    private double ReadF2Dot14(int offset) => ReadInt16(offset) / 16384d;
    private short ReadInt16(int offset) => BinaryPrimitives.ReadInt16BigEndian(ReadBytes(offset, 2));
    private ushort ReadUInt16(int offset) => BinaryPrimitives.ReadUInt16BigEndian(ReadBytes(offset, 2));
    private uint ReadUInt32(int offset) => BinaryPrimitives.ReadUInt32BigEndian(ReadBytes(offset, 4));
    private ReadOnlySpan<byte> ReadBytes(int offset, int count)
    {
        // Written as offset > Length − count so that offset + count can never overflow.
        if (offset < 0 || offset > _paints.Length - count) throw new FormatException("Truncated COLR paint table.");
        return _paints.AsSpan(offset, count);
    }

    /// <summary>
    /// Mutable per-glyph state shared by the whole recursive walk: the caller's foreground, whether
    /// it was used, and the remaining paint budget.
    /// </summary>
    private sealed class PaintState
    {
        public PaintState(Brush foreground) { Foreground = foreground; RemainingPaints = MaximumPaintsPerGlyph; }
        internal Brush Foreground { get; }
        internal bool UsesForeground { get; set; }
        internal int RemainingPaints { get; set; }
    }
}
