// Stand-in for the AvalonEdit editor component, written for this project.
// The editor control: a TextArea (a TextBox kept in step with the document) plus the document,
// caret, selection and scroll calls the program makes.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Editing;
using ICSharpCode.AvalonEdit.Highlighting;

[assembly: XmlnsDefinition("http://icsharpcode.net/sharpdevelop/avalonedit", "ICSharpCode.AvalonEdit")]

namespace ICSharpCode.AvalonEdit;

/// <summary>
/// The scroll bar visibility properties below default to Auto in this stub, unlike AvalonEdit,
/// where both default to Visible. ApplyViewOptions passes them on to the TextBox at construction
/// and on every change.
/// </summary>
public class TextEditor : Control
{
    public static readonly DependencyProperty IsReadOnlyProperty =
        DependencyProperty.Register(nameof(IsReadOnly), typeof(bool), typeof(TextEditor), new FrameworkPropertyMetadata(false, OnViewOptionChanged));
    public static readonly DependencyProperty WordWrapProperty =
        DependencyProperty.Register(nameof(WordWrap), typeof(bool), typeof(TextEditor), new FrameworkPropertyMetadata(false, OnViewOptionChanged));
    public static readonly DependencyProperty HorizontalScrollBarVisibilityProperty =
        DependencyProperty.Register(nameof(HorizontalScrollBarVisibility), typeof(ScrollBarVisibility), typeof(TextEditor), new FrameworkPropertyMetadata(ScrollBarVisibility.Auto, OnViewOptionChanged));
    public static readonly DependencyProperty VerticalScrollBarVisibilityProperty =
        DependencyProperty.Register(nameof(VerticalScrollBarVisibility), typeof(ScrollBarVisibility), typeof(TextEditor), new FrameworkPropertyMetadata(ScrollBarVisibility.Auto, OnViewOptionChanged));

    private TextDocument _document = null!;

    public TextEditor()
    {
        TextArea = new TextArea();
        AddVisualChild(TextArea);
        Document = new TextDocument();
        ApplyViewOptions();
    }

    /// <summary>Raised for every change of the document's text, and when the document is swapped.</summary>
    public event EventHandler? TextChanged;

    public TextArea TextArea { get; }
    public TextEditorOptions Options { get; } = new();
    /// <summary>
    /// This stub only stores the definition. AvalonEdit uses it to colour the shown text, but here
    /// the TextBox never reads it, so the text is never highlighted.
    /// </summary>
    public IHighlightingDefinition? SyntaxHighlighting { get; set; }

    public TextDocument Document
    {
        get => _document;
        set
        {
            ArgumentNullException.ThrowIfNull(value);
            if (ReferenceEquals(value, _document)) return;
            if (_document is not null) _document.TextChanged -= OnDocumentTextChanged;
            _document = value;
            _document.TextChanged += OnDocumentTextChanged;
            TextArea.Document = value;
            TextChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>Setting the text puts the caret at the start and clears the undo history.</summary>
    public string Text
    {
        get => Document.Text;
        set
        {
            Document.Text = value;
            CaretOffset = 0;
            Document.UndoStack.ClearAll();
        }
    }

    public bool IsReadOnly { get => (bool)GetValue(IsReadOnlyProperty); set => SetValue(IsReadOnlyProperty, value); }
    public bool WordWrap { get => (bool)GetValue(WordWrapProperty); set => SetValue(WordWrapProperty, value); }
    public ScrollBarVisibility HorizontalScrollBarVisibility { get => (ScrollBarVisibility)GetValue(HorizontalScrollBarVisibilityProperty); set => SetValue(HorizontalScrollBarVisibilityProperty, value); }
    public ScrollBarVisibility VerticalScrollBarVisibility { get => (ScrollBarVisibility)GetValue(VerticalScrollBarVisibilityProperty); set => SetValue(VerticalScrollBarVisibilityProperty, value); }

    public int CaretOffset
    {
        get => TextArea.Box.CaretIndex;
        set => TextArea.Box.CaretIndex = Math.Clamp(value, 0, Document.TextLength);
    }

    public int SelectionStart => TextArea.Box.SelectionStart;
    public int SelectionLength => TextArea.Box.SelectionLength;

    /// <summary>Setting replaces the selection through the document and selects the new text.</summary>
    public string SelectedText
    {
        get => TextArea.Box.SelectedText;
        set
        {
            ArgumentNullException.ThrowIfNull(value);
            int start = SelectionStart;
            Document.Replace(start, SelectionLength, value);
            Select(start, value.Length);
        }
    }

    public double HorizontalOffset => TextArea.Box.HorizontalOffset;
    public double VerticalOffset => TextArea.Box.VerticalOffset;

    public void Select(int start, int length)
    {
        if (start < 0 || start > Document.TextLength) throw new ArgumentOutOfRangeException(nameof(start));
        if (length < 0 || length > Document.TextLength - start) throw new ArgumentOutOfRangeException(nameof(length));
        TextArea.Box.Select(start, length);
    }

    public void SelectAll() => TextArea.Box.SelectAll();

    /// <summary>The line number is one-based. Before layout has counted the lines nothing scrolls.</summary>
    public void ScrollToLine(int line)
    {
        var box = TextArea.Box;
        if (line >= 1 && line <= box.LineCount) box.ScrollToLine(line - 1);
    }

    public void ScrollToHorizontalOffset(double offset) => TextArea.Box.ScrollToHorizontalOffset(offset);
    public void ScrollToVerticalOffset(double offset) => TextArea.Box.ScrollToVerticalOffset(offset);
    public void ScrollToHome() => TextArea.Box.ScrollToHome();

    protected override int VisualChildrenCount => 1;
    protected override Visual GetVisualChild(int index) => index == 0 ? TextArea : throw new ArgumentOutOfRangeException(nameof(index));

    protected override Size MeasureOverride(Size constraint)
    {
        TextArea.Measure(constraint);
        return TextArea.DesiredSize;
    }

    protected override Size ArrangeOverride(Size arrangeBounds)
    {
        TextArea.Arrange(new Rect(arrangeBounds));
        return arrangeBounds;
    }

    /// <summary>Keyboard focus given to the editor moves on to the text area.</summary>
    protected override void OnGotKeyboardFocus(KeyboardFocusChangedEventArgs e)
    {
        base.OnGotKeyboardFocus(e);
        if (ReferenceEquals(e.NewFocus, this)) TextArea.Focus();
    }

    private void OnDocumentTextChanged(object? sender, EventArgs e) => TextChanged?.Invoke(this, e);

    private static void OnViewOptionChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) => ((TextEditor)d).ApplyViewOptions();

    private void ApplyViewOptions()
    {
        var box = TextArea.Box;
        box.IsReadOnly = IsReadOnly;
        box.TextWrapping = WordWrap ? TextWrapping.Wrap : TextWrapping.NoWrap;
        box.HorizontalScrollBarVisibility = HorizontalScrollBarVisibility;
        box.VerticalScrollBarVisibility = VerticalScrollBarVisibility;
    }
}

/// <summary>Editing options. The stand-in keeps them; the TextBox it edits with does not use them.</summary>
public class TextEditorOptions
{
    public bool ConvertTabsToSpaces { get; set; }
    public int IndentationSize { get; set; } = 4;
    /// <summary>
    /// This defaults to false in this stub, unlike AvalonEdit, where text drag and drop is on by
    /// default.
    /// </summary>
    public bool EnableTextDragDrop { get; set; }
    public bool AllowScrollBelowDocument { get; set; }
    public bool ShowTabs { get; set; }
    public bool ShowSpaces { get; set; }
    public bool ShowEndOfLine { get; set; }
}
