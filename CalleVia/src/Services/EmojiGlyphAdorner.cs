using System.ComponentModel;
using System.Globalization;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;

namespace CalleVia.Services;

/// <summary>
/// Paints emoji in colour over a RichTextBox or FlowDocumentScrollViewer, whose text rendering draws
/// colour font glyphs in one colour.
/// </summary>
internal sealed class EmojiGlyphAdorner : Adorner
{
    /// <summary>Segoe UI Emoji and its colour drawings, loaded once for each UI thread.</summary>
    [ThreadStatic]
    private static (GlyphTypeface Face, EmojiGradientFont? Gradient, Lazy<EmojiColorFont?> Fallback)? t_fonts;

    private EmojiGlyphAdorner(FrameworkElement element) : base(element)
    {
        IsHitTestVisible = false;
        // Scrolling, zoom and new content all move the emoji, so each repaints the adorner.
        element.AddHandler(ScrollViewer.ScrollChangedEvent, new ScrollChangedEventHandler((_, _) => InvalidateVisual()), true);
        element.AddHandler(TextBoxBase.TextChangedEvent, new TextChangedEventHandler((_, _) => InvalidateVisual()), true);
        element.SizeChanged += (_, _) => InvalidateVisual();
        if (element is FlowDocumentScrollViewer)
        {
            DependencyPropertyDescriptor.FromProperty(FlowDocumentScrollViewer.DocumentProperty, typeof(FlowDocumentScrollViewer))
                .AddValueChanged(element, (_, _) => InvalidateVisual());
        }
    }

    /// <summary>Adds the adorner when the element joins a window, once for each adorner layer.</summary>
    internal static void Attach(FrameworkElement element)
    {
        void Add()
        {
            if (AdornerLayer.GetAdornerLayer(element) is { } layer && layer.GetAdorners(element)?.OfType<EmojiGlyphAdorner>().Any() != true)
            {
                layer.Add(new EmojiGlyphAdorner(element));
            }
        }
        element.Loaded += (_, _) => Add();
        if (element.IsLoaded) Add();
    }

    protected override void OnRender(DrawingContext drawingContext)
    {
        FlowDocument? document = AdornedElement switch
        {
            RichTextBox box => box.Document,
            FlowDocumentScrollViewer viewer => viewer.Document,
            _ => null
        };
        // High Contrast keeps the system's one-colour text, as the emoji picker does.
        if (document is null || SystemParameters.HighContrast || LoadFonts() is not { } fonts) return;
        Rect visible = new(AdornedElement.RenderSize);
        drawingContext.PushClip(new RectangleGeometry(visible));
        for (TextPointer? position = document.ContentStart; position is not null; position = position.GetNextContextPosition(LogicalDirection.Forward))
        {
            if (position.GetPointerContext(LogicalDirection.Forward) != TextPointerContext.Text) continue;
            string text = position.GetTextInRun(LogicalDirection.Forward);
            for (int index = 0, length; index < text.Length; index += length)
            {
                Rune.DecodeFromUtf16(text.AsSpan(index), out Rune rune, out length);
                if (Rune.GetUnicodeCategory(rune) != UnicodeCategory.OtherSymbol || !fonts.Face.CharacterToGlyphMap.TryGetValue(rune.Value, out ushort glyph)) continue;
                TextPointer start = position.GetPositionAtOffset(index);
                Rect leading = start.GetCharacterRect(LogicalDirection.Forward);
                Rect trailing = position.GetPositionAtOffset(index + length).GetCharacterRect(LogicalDirection.Backward);
                // An emoji that wraps, is laid out right to left or lies out of view is left as
                // text.
                if (leading.IsEmpty || trailing.IsEmpty || trailing.X <= leading.X || Math.Abs(trailing.Top - leading.Top) > 0.5 || !visible.IntersectsWith(leading)) continue;
                Brush foreground = (start.Parent as TextElement)?.Foreground ?? Brushes.Black;
                Drawing? drawing = fonts.Gradient?.GetGlyphDrawing(glyph, foreground) ?? fonts.Fallback.Value?.GetGlyphDrawing(glyph, foreground);
                if (drawing is null) continue;
                // The drawing is in em units from the baseline; the laid-out width gives the scale,
                // zoom included, and the cell is centred on the line.
                double scale = (trailing.X - leading.X) / fonts.Face.AdvanceWidths[glyph];
                double baseline = leading.Top + (leading.Height - fonts.Face.Height * scale) / 2 + fonts.Face.Baseline * scale;
                drawingContext.PushTransform(new MatrixTransform(scale, 0, 0, scale, leading.X, baseline));
                drawingContext.DrawDrawing(drawing);
                drawingContext.Pop();
            }
        }
        drawingContext.Pop();
    }

    private static (GlyphTypeface Face, EmojiGradientFont? Gradient, Lazy<EmojiColorFont?> Fallback)? LoadFonts()
    {
        if (t_fonts is null && new Typeface("Segoe UI Emoji").TryGetGlyphTypeface(out GlyphTypeface face))
        {
            // The fallback font is read only when a gradient drawing is unavailable.
            t_fonts = (face, EmojiGradientFont.FromTypeface(face), new Lazy<EmojiColorFont?>(() => EmojiColorFont.FromTypeface(face)));
        }
        return t_fonts;
    }
}
