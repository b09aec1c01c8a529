// Stand-in for the AvalonEdit editor component, written for this project.
// The text area: a TextBox that shows and edits the document's text, kept in step with the
// document both ways, with the caret, selection and editing commands the program uses.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Rendering;

namespace ICSharpCode.AvalonEdit.Editing;

public class TextArea : Control
{
    public static readonly DependencyProperty SelectionBrushProperty =
        DependencyProperty.Register(nameof(SelectionBrush), typeof(Brush), typeof(TextArea));
    public static readonly DependencyProperty SelectionForegroundProperty =
        DependencyProperty.Register(nameof(SelectionForeground), typeof(Brush), typeof(TextArea));

    private readonly Grid _root = new();
    private TextDocument? _document;
    // Set while the TextBox is refreshed from the document, or the document from the TextBox,
    // so neither echoes back.
    private bool _pushing, _pulling;

    internal TextArea()
    {
        TextView = new TextView();
        Caret = new Caret();
        Selection = new SimpleSelection(this);
        Box.SetBinding(TextBox.ForegroundProperty, new Binding(nameof(Foreground)) { Source = this });
        Box.SetBinding(TextBox.SelectionBrushProperty, new Binding(nameof(SelectionBrush)) { Source = this, TargetNullValue = SystemColors.HighlightBrush });
        Box.SetBinding(TextBox.SelectionTextBrushProperty, new Binding(nameof(SelectionForeground)) { Source = this, TargetNullValue = SystemColors.HighlightTextBrush });
        // The inner TextBox shows the menu the program sets on the TextArea, not its own default one.
        Box.SetBinding(ContextMenuProperty, new Binding(nameof(ContextMenu)) { Source = this });
        Box.TextChanged += OnBoxTextChanged;
        Box.SelectionChanged += (_, _) => Caret.OnPositionChanged();
        _root.Children.Add(TextView);
        _root.Children.Add(Box);
        AddVisualChild(_root);
        AddCommands();
    }

    public Brush? SelectionBrush { get => (Brush?)GetValue(SelectionBrushProperty); set => SetValue(SelectionBrushProperty, value); }
    public Brush? SelectionForeground { get => (Brush?)GetValue(SelectionForegroundProperty); set => SetValue(SelectionForegroundProperty, value); }
    public Caret Caret { get; }
    public Selection Selection { get; }
    public TextView TextView { get; }

    public TextDocument Document
    {
        get => _document!;
        internal set
        {
            if (_document is not null) _document.Changed -= OnDocumentChanged;
            _document = value;
            _document.Changed += OnDocumentChanged;
            Push(0, 0);
            TextView.Document = value;
        }
    }

    internal TextBox Box { get; } = new()
    {
        AcceptsReturn = true,
        AcceptsTab = true,
        IsUndoEnabled = false,
        BorderThickness = new Thickness(0),
        Background = Brushes.Transparent,
    };

    protected override int VisualChildrenCount => 1;
    protected override Visual GetVisualChild(int index) => index == 0 ? _root : throw new ArgumentOutOfRangeException(nameof(index));

    protected override Size MeasureOverride(Size constraint)
    {
        _root.Measure(constraint);
        return _root.DesiredSize;
    }

    protected override Size ArrangeOverride(Size arrangeBounds)
    {
        _root.Arrange(new Rect(arrangeBounds));
        return arrangeBounds;
    }

    protected override void OnGotKeyboardFocus(KeyboardFocusChangedEventArgs e)
    {
        base.OnGotKeyboardFocus(e);
        if (ReferenceEquals(e.NewFocus, this)) Box.Focus();
    }

    /// <summary>
    /// An edit made through the document reaches the TextBox here. The caret and selection ends
    /// keep their place in the text: before the edit they stay, after it they move by its length
    /// change, inside the removed text they go to its start.
    /// </summary>
    private void OnDocumentChanged(object? sender, DocumentChangeEventArgs e)
    {
        if (_pulling) return;
        int Shift(int position) =>
            position <= e.Offset ? position
            : position >= e.Offset + e.RemovalLength ? position + e.InsertedText.TextLength - e.RemovalLength
            : e.Offset;
        int start = Shift(Box.SelectionStart), end = Shift(Box.SelectionStart + Box.SelectionLength);
        Push(start, end - start);
    }

    private void Push(int selectionStart, int selectionLength)
    {
        _pushing = true;
        try
        {
            Box.Text = Document.Text;
            Box.Select(selectionStart, selectionLength);
        }
        finally
        {
            _pushing = false;
        }
    }

    /// <summary>
    /// A user edit in the TextBox becomes one document replace of the span between the common
    /// start and end of the old and new text.
    /// </summary>
    private void OnBoxTextChanged(object? sender, TextChangedEventArgs e)
    {
        if (_pushing || _document is null) return;
        string old = _document.Text, now = Box.Text;
        int shorter = Math.Min(old.Length, now.Length), prefix = 0, suffix = 0;
        while (prefix < shorter && old[prefix] == now[prefix]) prefix++;
        while (suffix < shorter - prefix && old[^(suffix + 1)] == now[^(suffix + 1)]) suffix++;
        _pulling = true;
        try
        {
            _document.Replace(prefix, old.Length - prefix - suffix, now.Substring(prefix, now.Length - prefix - suffix));
        }
        finally
        {
            _pulling = false;
        }
    }

    /// <summary>
    /// Undo and redo go to the document's undo stack, whether the text area or the TextBox inside
    /// it is the target. Clipboard commands aimed at the text area are passed to the TextBox.
    /// </summary>
    private void AddCommands()
    {
        AddUndoCommand(ApplicationCommands.Undo, stack => stack.CanUndo, stack => stack.Undo());
        AddUndoCommand(ApplicationCommands.Redo, stack => stack.CanRedo, stack => stack.Redo());
        foreach (var command in new[] { ApplicationCommands.Cut, ApplicationCommands.Copy, ApplicationCommands.Paste, ApplicationCommands.SelectAll, ApplicationCommands.Delete })
        {
            CommandBindings.Add(new CommandBinding(
                command,
                (_, e) => { if (ReferenceEquals(e.OriginalSource, this)) { command.Execute(e.Parameter, Box); e.Handled = true; } },
                (_, e) => { if (ReferenceEquals(e.OriginalSource, this)) { e.CanExecute = command.CanExecute(e.Parameter, Box); e.Handled = true; } }));
        }
    }

    private void AddUndoCommand(RoutedCommand command, Func<UndoStack, bool> canRun, Action<UndoStack> run)
    {
        var binding = new CommandBinding(command);
        binding.PreviewCanExecute += (_, e) => { e.CanExecute = !Box.IsReadOnly && canRun(Document.UndoStack); e.Handled = true; };
        binding.PreviewExecuted += (_, e) => { if (!Box.IsReadOnly) run(Document.UndoStack); e.Handled = true; };
        CommandBindings.Add(binding);
    }
}

public sealed class Caret
{
    internal Caret()
    {
    }

    public event EventHandler? PositionChanged;

    internal void OnPositionChanged() => PositionChanged?.Invoke(this, EventArgs.Empty);
}

public abstract class Selection
{
    private readonly TextArea _textArea;

    private protected Selection(TextArea textArea) => _textArea = textArea;

    /// <summary>Replaces the selected text, or inserts at the caret, and puts the caret after the new text.</summary>
    public void ReplaceSelectionWithText(string newText)
    {
        ArgumentNullException.ThrowIfNull(newText);
        var box = _textArea.Box;
        int start = box.SelectionStart;
        _textArea.Document.Replace(start, box.SelectionLength, newText);
        box.Select(start + newText.Length, 0);
    }
}

internal sealed class SimpleSelection(TextArea textArea) : Selection(textArea);

/// <summary>This stand-in never makes a rectangle selection; the type is there for type tests.</summary>
public sealed class RectangleSelection : Selection
{
    private RectangleSelection(TextArea textArea) : base(textArea)
    {
    }
}
