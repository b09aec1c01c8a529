// Stand-in for the AvalonEdit editor component, written for this project.
// Line transformers, element generators and elements: the hooks the program overrides. The
// stand-in draws nothing, so it never builds visual lines or calls these hooks itself.
using System.Globalization;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.TextFormatting;
using ICSharpCode.AvalonEdit.Document;

namespace ICSharpCode.AvalonEdit.Rendering;

public interface ITextRunConstructionContext
{
    TextDocument Document { get; }
    TextView TextView { get; }
    VisualLine VisualLine { get; }
}

/// <summary>One document line as laid out; this stand-in never wraps several into one.</summary>
public class VisualLine
{
    internal VisualLine(DocumentLine line) => LastDocumentLine = line;

    public DocumentLine LastDocumentLine { get; }
}

public interface IVisualLineTransformer
{
    void Transform(ITextRunConstructionContext context, IList<VisualLineElement> elements);
}

public abstract class ColorizingTransformer : IVisualLineTransformer
{
    private protected IList<VisualLineElement> Elements { get; private set; } = [];

    public void Transform(ITextRunConstructionContext context, IList<VisualLineElement> elements)
    {
        Elements = elements;
        try { Colorize(context); }
        finally { Elements = []; }
    }

    private protected abstract void Colorize(ITextRunConstructionContext context);

    protected virtual void OnAddToTextView(TextView textView)
    {
    }

    protected virtual void OnRemoveFromTextView(TextView textView)
    {
    }

    internal void AddTo(TextView textView) => OnAddToTextView(textView);

    internal void RemoveFrom(TextView textView) => OnRemoveFromTextView(textView);
}

public abstract class DocumentColorizingTransformer : ColorizingTransformer
{
    private int _lineOffset;

    protected ITextRunConstructionContext CurrentContext { get; private set; } = null!;

    protected abstract void ColorizeLine(DocumentLine line);

    /// <summary>Runs the action on each element overlapping the document range.</summary>
    protected void ChangeLinePart(int startOffset, int endOffset, Action<VisualLineElement> action)
    {
        int offset = _lineOffset;
        foreach (var element in Elements)
        {
            if (offset < endOffset && offset + element.DocumentLength > startOffset) action(element);
            offset += element.DocumentLength;
        }
    }

    private protected override void Colorize(ITextRunConstructionContext context)
    {
        CurrentContext = context;
        _lineOffset = context.VisualLine.LastDocumentLine.Offset;
        ColorizeLine(context.VisualLine.LastDocumentLine);
    }
}

public abstract class VisualLineElementGenerator
{
    protected ITextRunConstructionContext CurrentContext { get; private set; } = null!;

    public virtual void StartGeneration(ITextRunConstructionContext context) =>
        CurrentContext = context ?? throw new ArgumentNullException(nameof(context));

    /// <summary>The first offset at or after startOffset where an element is wanted, or -1.</summary>
    public abstract int GetFirstInterestedOffset(int startOffset);

    public abstract VisualLineElement ConstructElement(int offset);
}

public abstract class VisualLineElement
{
    protected VisualLineElement(int visualLength, int documentLength)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(visualLength);
        ArgumentOutOfRangeException.ThrowIfNegative(documentLength);
        VisualLength = visualLength;
        DocumentLength = documentLength;
    }

    internal int VisualLength { get; }
    internal int DocumentLength { get; }
    public VisualLineElementTextRunProperties TextRunProperties { get; } = new();

    public abstract TextRun CreateTextRun(int startVisualColumn, ITextRunConstructionContext context);

    /// <summary>The next caret stop within the element's columns, or -1 if there is none.</summary>
    public virtual int GetNextCaretPosition(int visualColumn, LogicalDirection direction, CaretPositioningMode mode)
    {
        int next = direction == LogicalDirection.Forward ? visualColumn + 1 : visualColumn - 1;
        return next >= 0 && next <= VisualLength ? next : -1;
    }

    public virtual bool IsWhitespace(int visualColumn) => false;
}

/// <summary>Text run properties a transformer can change per element.</summary>
public sealed class VisualLineElementTextRunProperties : TextRunProperties
{
    /// <summary>
    /// These defaults come from the system message font and window text colour, while AvalonEdit
    /// starts each element from the text view's own run properties.
    /// </summary>
    private Typeface _typeface = new(SystemFonts.MessageFontFamily, FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
    private double _renderingEmSize = SystemFonts.MessageFontSize;
    private double _hintingEmSize = SystemFonts.MessageFontSize;
    private Brush _foreground = SystemColors.WindowTextBrush;
    private Brush? _background;

    internal VisualLineElementTextRunProperties()
    {
    }

    public override Typeface Typeface => _typeface;
    public override double FontRenderingEmSize => _renderingEmSize;
    public override double FontHintingEmSize => _hintingEmSize;
    /// <summary>
    /// Decorations and effects are always null in this stub, while AvalonEdit lets a transformer
    /// set them.
    /// </summary>
    public override TextDecorationCollection? TextDecorations => null;
    public override Brush ForegroundBrush => _foreground;
    public override Brush? BackgroundBrush => _background;
    public override CultureInfo CultureInfo => CultureInfo.CurrentUICulture;
    public override TextEffectCollection? TextEffects => null;

    public void SetForegroundBrush(Brush foregroundBrush) => _foreground = foregroundBrush ?? throw new ArgumentNullException(nameof(foregroundBrush));
    public void SetBackgroundBrush(Brush? backgroundBrush) => _background = backgroundBrush;
    public void SetTypeface(Typeface typeface) => _typeface = typeface ?? throw new ArgumentNullException(nameof(typeface));
    public void SetFontRenderingEmSize(double value) => _renderingEmSize = value;
    public void SetFontHintingEmSize(double value) => _hintingEmSize = value;
}
