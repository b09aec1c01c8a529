// Stand-in for the AvalonEdit editor component, written for this project.
// The text view draws nothing: the TextBox of the text area shows the text. It keeps the line
// transformers and element generators the program adds, and tells a transformer when it is
// added or removed.
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using ICSharpCode.AvalonEdit.Document;

namespace ICSharpCode.AvalonEdit.Rendering;

public class TextView : FrameworkElement
{
    private TextDocument? _document;

    internal TextView() => LineTransformers = new TransformerCollection(this);

    public event EventHandler? DocumentChanged;

    public TextDocument? Document
    {
        get => _document;
        internal set
        {
            _document = value;
            DocumentChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public IList<IVisualLineTransformer> LineTransformers { get; }
    public IList<VisualLineElementGenerator> ElementGenerators { get; } = new List<VisualLineElementGenerator>();
    public Brush? CurrentLineBackground { get; set; }
    public Pen? CurrentLineBorder { get; set; }
    public Brush? NonPrintableCharacterBrush { get; set; }

    /// <summary>The line spacing of the view's inherited font at its inherited size.</summary>
    public double DefaultLineHeight => TextElement.GetFontFamily(this).LineSpacing * TextElement.GetFontSize(this);

    public void Redraw() => InvalidateVisual();

    private sealed class TransformerCollection(TextView view) : Collection<IVisualLineTransformer>
    {
        protected override void InsertItem(int index, IVisualLineTransformer item)
        {
            ArgumentNullException.ThrowIfNull(item);
            base.InsertItem(index, item);
            (item as ColorizingTransformer)?.AddTo(view);
        }

        protected override void RemoveItem(int index)
        {
            var item = this[index];
            base.RemoveItem(index);
            (item as ColorizingTransformer)?.RemoveFrom(view);
        }

        protected override void ClearItems()
        {
            while (Count > 0) RemoveItem(Count - 1);
        }
    }
}
