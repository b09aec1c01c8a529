using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using ICSharpCode.AvalonEdit;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Rendering;
using CalleVia.Services;

namespace CalleVia.Editor;

/// <summary>
/// Marks every match of a find query in a source editor or a text box until the returned handle
/// is disposed. Matches are found as the replacer finds them, ignoring ordinal case, from the live
/// text each time it is drawn, so edits move the marks with the text. An empty query, or a text box
/// without an adorner layer, shows nothing and returns null.
/// </summary>
internal static class FindHighlights
{
    public static IDisposable? Show(TextEditor editor, string query)
    {
        if (string.IsNullOrEmpty(query)) return null;
        var view = editor.TextArea.TextView;
        var colorizer = new MatchColorizer(query, HighlightBrush(editor));
        view.LineTransformers.Add(colorizer);
        view.Redraw();
        return new Handle(() => { view.LineTransformers.Remove(colorizer); view.Redraw(); });
    }

    public static IDisposable? Show(TextBox presenter, string query)
    {
        if (string.IsNullOrEmpty(query) || AdornerLayer.GetAdornerLayer(presenter) is not { } layer) return null;
        var adorner = new MatchAdorner(presenter, query, HighlightBrush(presenter));
        layer.Add(adorner);
        return new Handle(() => { adorner.Detach(); layer.Remove(adorner); });
    }

    private static Brush HighlightBrush(FrameworkElement owner) =>
        owner.TryFindResource("AccentSoftBrush") as Brush ?? new SolidColorBrush(Color.FromArgb(96, 255, 200, 0));

    private sealed class MatchColorizer(string query, Brush brush) : DocumentColorizingTransformer
    {
        protected override void ColorizeLine(DocumentLine line)
        {
            var text = CurrentContext.Document.GetText(line);
            foreach (var offset in DocumentTextReplacer.Offsets(text, "highlight", query, null))
            {
                ChangeLinePart(line.Offset + offset, line.Offset + offset + query.Length, element => element.TextRunProperties.SetBackgroundBrush(brush));
            }
        }
    }

    private sealed class MatchAdorner : Adorner
    {
        private readonly TextBox _box;
        private readonly string _query;
        private readonly Brush _brush;
        private readonly ScrollChangedEventHandler _scrolled;

        public MatchAdorner(TextBox box, string query, Brush brush) : base(box)
        {
            _box = box;
            _query = query;
            _brush = brush;
            _scrolled = (_, _) => InvalidateVisual();
            IsHitTestVisible = false;
            box.TextChanged += Redraw;
            box.AddHandler(ScrollViewer.ScrollChangedEvent, _scrolled);
        }

        public void Detach()
        {
            _box.TextChanged -= Redraw;
            _box.RemoveHandler(ScrollViewer.ScrollChangedEvent, _scrolled);
        }

        private void Redraw(object sender, TextChangedEventArgs args) => InvalidateVisual();

        /// <summary>Each matched character is boxed between its leading and trailing edges.</summary>
        protected override void OnRender(DrawingContext drawingContext)
        {
            drawingContext.PushClip(new RectangleGeometry(new Rect(_box.RenderSize)));
            foreach (var offset in DocumentTextReplacer.Offsets(_box.Text, "highlight", _query, null))
            {
                for (var index = offset; index < offset + _query.Length; index++)
                {
                    var leading = _box.GetRectFromCharacterIndex(index);
                    var trailing = _box.GetRectFromCharacterIndex(index, true);
                    if (!leading.IsEmpty && !trailing.IsEmpty) drawingContext.DrawRectangle(_brush, null, Rect.Union(leading, trailing));
                }
            }
            drawingContext.Pop();
        }
    }

    private sealed class Handle(Action dispose) : IDisposable
    {
        private Action? _dispose = dispose;

        public void Dispose()
        {
            _dispose?.Invoke();
            _dispose = null;
        }
    }
}
