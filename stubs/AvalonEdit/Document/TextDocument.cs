// Stand-in for the AvalonEdit editor component, written for this project.
// The document: text, lines, change events, update grouping and snapshots. It uses no WPF type
// and is tied to no thread, so a worker can build and read one.
namespace ICSharpCode.AvalonEdit.Document;

public class TextDocument : ITextSource
{
    private string _text;
    private LineTable? _lines;
    private ITextSourceVersion _version = new TextVersion();
    private int _updateDepth;
    private bool _changedInUpdate;

    public TextDocument() : this(string.Empty)
    {
    }

    public TextDocument(IEnumerable<char> initialText)
    {
        ArgumentNullException.ThrowIfNull(initialText);
        _text = initialText as string ?? string.Concat(initialText);
        UndoStack = new UndoStack(this);
    }

    public TextDocument(ITextSource initialText) : this((initialText ?? throw new ArgumentNullException(nameof(initialText))).Text)
    {
    }

    /// <summary>Raised once for each edit, with the exact text it removed and inserted.</summary>
    public event EventHandler<DocumentChangeEventArgs>? Changed;

    /// <summary>Raised after an edit, or once at the end of an update that made edits.</summary>
    public event EventHandler? TextChanged;

    /// <summary>Setting the text is one undoable replace of the whole text.</summary>
    public string Text
    {
        get => _text;
        set => Replace(0, _text.Length, value ?? throw new ArgumentNullException(nameof(value)));
    }

    public int TextLength => _text.Length;
    public int LineCount => Lines.Count;
    public ITextSourceVersion Version => _version;
    public UndoStack UndoStack { get; }

    private LineTable Lines => _lines ??= new LineTable(_text);

    /// <summary>An immutable copy of the text, carrying the current version.</summary>
    public ITextSource CreateSnapshot() => new StringTextSource(_text, _version);

    public DocumentLine GetLineByNumber(int number)
    {
        var lines = Lines;
        if (number < 1 || number > lines.Count)
            throw new ArgumentOutOfRangeException(nameof(number), number, $"The document has {lines.Count} lines.");
        return new DocumentLine(lines, number - 1);
    }

    /// <summary>The offset may equal the text length, which gives the last line.</summary>
    public DocumentLine GetLineByOffset(int offset)
    {
        if (offset < 0 || offset > _text.Length)
            throw new ArgumentOutOfRangeException(nameof(offset), offset, $"The text length is {_text.Length}.");
        var lines = Lines;
        return new DocumentLine(lines, lines.IndexOf(offset));
    }

    public string GetText(int offset, int length)
    {
        CheckRange(offset, length);
        return _text.Substring(offset, length);
    }

    public string GetText(ISegment segment)
    {
        ArgumentNullException.ThrowIfNull(segment);
        return GetText(segment.Offset, segment.Length);
    }

    public void Insert(int offset, string text) => Replace(offset, 0, text);

    public void Remove(int offset, int length) => Replace(offset, length, string.Empty);

    public void Replace(int offset, int length, string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        CheckRange(offset, length);
        if (length == 0 && text.Length == 0) return;
        string removed = _text.Substring(offset, length);
        using (RunUpdate())
        {
            _text = string.Concat(_text.AsSpan(0, offset), text, _text.AsSpan(offset + length));
            _lines = null;
            _version = new TextVersion();
            _changedInUpdate = true;
            UndoStack.Record(offset, removed, text);
            Changed?.Invoke(this, new DocumentChangeEventArgs(offset, removed, text));
        }
    }

    /// <summary>
    /// Groups the edits made until the result is disposed into one undo step, and raises
    /// TextChanged once at the end. Updates nest.
    /// </summary>
    public IDisposable RunUpdate()
    {
        if (_updateDepth++ == 0) UndoStack.StartGroup();
        return new UpdateScope(this);
    }

    private void EndUpdate()
    {
        if (--_updateDepth > 0) return;
        UndoStack.EndGroup();
        if (!_changedInUpdate) return;
        _changedInUpdate = false;
        TextChanged?.Invoke(this, EventArgs.Empty);
    }

    private void CheckRange(int offset, int length)
    {
        if (offset < 0 || offset > _text.Length)
            throw new ArgumentOutOfRangeException(nameof(offset), offset, $"The text length is {_text.Length}.");
        if (length < 0 || length > _text.Length - offset)
            throw new ArgumentOutOfRangeException(nameof(length), length, $"The text length is {_text.Length}.");
    }

    private sealed class UpdateScope(TextDocument document) : IDisposable
    {
        private bool _disposed;

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            document.EndUpdate();
        }
    }
}
