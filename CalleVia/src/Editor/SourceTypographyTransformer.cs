using System;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.TextFormatting;
using System.Runtime.CompilerServices;
using ICSharpCode.AvalonEdit;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Rendering;

namespace CalleVia.Editor;

/// <summary>
/// Gives each Markdown source line exactly the zoom-scaled height Ixberex uses in
/// a visual-mode paragraph, without wrapping or padding an ordinary text run.
/// </summary>
public sealed class SourceTypographyTransformer : DocumentColorizingTransformer
{
    /// <summary>
    /// One generator per editor; the weak table lets it go with the editor and stops a second
    /// transformer or zoom call from adding a duplicate.
    /// </summary>
    private static readonly ConditionalWeakTable<TextEditor, LineHeightElementGenerator> Generators = new();

    private readonly TextEditor _editor;

    public SourceTypographyTransformer(TextEditor editor)
    {
        _editor = editor ?? throw new ArgumentNullException(nameof(editor));
        EnsureGenerator(editor);
    }

    /// <summary>
    /// Applies the editor's normal text size and the shared canvas's display
    /// magnification, then redraws the text view.
    /// </summary>
    public static void ApplyZoom(TextEditor editor, double zoomScale)
    {
        ArgumentNullException.ThrowIfNull(editor);
        if (!double.IsFinite(zoomScale) || zoomScale <= 0)
            throw new ArgumentOutOfRangeException(nameof(zoomScale));

        // Base size 16 with line height 25.6 is a 1.6 ratio; at zoom 1.5 this gives 24 and a 38.4
        // target line height.
        double fontSize = 16d * zoomScale;
        double targetLineHeight = 25.6 * zoomScale;
        editor.FontSize = fontSize;
        editor.TextArea.FontSize = fontSize;
        TextView textView = editor.TextArea.TextView;
        // The text view measures with its own inherited font size, so it is set too before
        // DefaultLineHeight is read below.
        textView.SetValue(TextElement.FontSizeProperty, fontSize);
        // Calibration must follow the font size change, because it divides by the line height
        // measured for the new size.
        EnsureGenerator(editor).MetricEmSize = CalibrateMetricEmSize(textView, fontSize, targetLineHeight);
        textView.Redraw();
    }

    protected override void ColorizeLine(DocumentLine line)
    {
        // An empty Markdown record must not acquire absent text's metrics.
        if (line.Length == 0) return;

        // Glyphs keep the editor's font size; only the marker element carries the calibrated
        // metric size.
        double glyphEmSize = _editor.FontSize;
        ChangeLinePart(line.Offset, line.EndOffset, element =>
        {
            element.TextRunProperties.SetFontRenderingEmSize(glyphEmSize);
            element.TextRunProperties.SetFontHintingEmSize(glyphEmSize);
        });
    }

    private static LineHeightElementGenerator EnsureGenerator(TextEditor editor)
        => Generators.GetValue(editor, static sourceEditor =>
        {
            var generator = new LineHeightElementGenerator();
            sourceEditor.TextArea.TextView.ElementGenerators.Add(generator);
            return generator;
        });

    /// <summary>
    /// Calculates the metric em size after WPF has measured the actual font.
    /// This relationship holds for proportional and mono faces: doubling the
    /// EM size doubles the default line height.
    /// </summary>
    private static double CalibrateMetricEmSize(TextView textView, double glyphEmSize, double targetLineHeight)
    {
        // Line height scales linearly with em size: at em 24 a measured height of 32 against a
        // target of 38.4 gives 24 × 38.4 / 32 = 28.8.
        double measuredLineHeight = textView.DefaultLineHeight;
        // Before WPF has measured, the height may be unusable; the target itself is returned as
        // the em size then.
        if (!double.IsFinite(measuredLineHeight) || measuredLineHeight <= 0)
            return targetLineHeight;
        return glyphEmSize * targetLineHeight / measuredLineHeight;
    }

    /// <summary>
    /// Adds a zero-width marker only where its source scalar is the last one on a
    /// document line. At that point the adjacent line has already been measured,
    /// so the marker can give that completed line the target line height.
    /// </summary>
    private sealed class LineHeightElementGenerator : VisualLineElementGenerator
    {
        public double MetricEmSize { get; set; } = 25.6;

        /// <summary>
        /// Reset per visual line so each line gets exactly one marker.
        /// </summary>
        private bool _generatedForCurrentLine;

        public override void StartGeneration(ITextRunConstructionContext context)
        {
            base.StartGeneration(context);
            _generatedForCurrentLine = false;
        }

        public override int GetFirstInterestedOffset(int startOffset)
        {
            // One scalar is enough: this is not glyph text and must not create a
            // wrap-point sequence or any synthetic source characters.
            if (_generatedForCurrentLine) return -1;
            int lineEnd = CurrentContext.VisualLine.LastDocumentLine.EndOffset;
            // Offsets past the line end belong to no marker, so generation stops there.
            if (startOffset > lineEnd) return -1;
            return lineEnd;
        }

        public override VisualLineElement ConstructElement(int offset)
        {
            _generatedForCurrentLine = true;
            return new LineHeightElement(MetricEmSize);
        }
    }

    /// <summary>
    /// A transparent, collapsed-width scalar whose run properties force the visual
    /// line's em metrics to Ixberex's fixed visual-mode line height.
    /// </summary>
    private sealed class LineHeightElement : VisualLineElement
    {
        private const string ZeroWidthSpace = "\u200B";

        private readonly double _metricEmSize;

        /// <summary>
        /// Takes one document column but no visual width, so caret and selection columns stay
        /// aligned with the text.
        /// </summary>
        public LineHeightElement(double metricEmSize) : base(1, 0) => _metricEmSize = metricEmSize;

        public override TextRun CreateTextRun(int startVisualColumn, ITextRunConstructionContext context)
        {
            TextRunProperties.SetFontRenderingEmSize(_metricEmSize);
            TextRunProperties.SetFontHintingEmSize(_metricEmSize);
            // Transparent so the zero-width space never paints, even where a font shows it.
            TextRunProperties.SetForegroundBrush(Brushes.Transparent);
            return new TextCharacters(
                ZeroWidthSpace,
                0,
                ZeroWidthSpace.Length,
                TextRunProperties);
        }

        /// <summary>
        /// Returning -1 keeps the caret from stopping on the marker.
        /// </summary>
        public override int GetNextCaretPosition(
            int visualColumn,
            LogicalDirection direction,
            CaretPositioningMode mode)
            => -1;

        public override bool IsWhitespace(int visualColumn) => true;
    }
}
