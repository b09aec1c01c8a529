// Stand-in for the AvalonEdit editor component, written for this project.
// Lines of a document. Nothing here uses a WPF type.
namespace ICSharpCode.AvalonEdit.Document;

/// <summary>
/// The start offset and delimiter length of each line of one text. Lines end at "\r\n", "\n" or
/// "\r"; the last line has no delimiter. Built again after each change.
/// </summary>
internal sealed class LineTable
{
    private readonly List<int> _starts = [0];
    private readonly List<int> _delimiters = [];
    private readonly int _textLength;

    internal LineTable(string text)
    {
        _textLength = text.Length;
        for (int i = 0; i < text.Length; i++)
        {
            if (text[i] is not ('\r' or '\n')) continue;
            int delimiter = text[i] == '\r' && i + 1 < text.Length && text[i + 1] == '\n' ? 2 : 1;
            _delimiters.Add(delimiter);
            i += delimiter - 1;
            _starts.Add(i + 1);
        }
        _delimiters.Add(0);
    }

    internal int Count => _starts.Count;

    internal int Start(int index) => _starts[index];

    /// <summary>The end of the line's text, before its delimiter.</summary>
    internal int End(int index) => (index + 1 < Count ? _starts[index + 1] : _textLength) - _delimiters[index];

    /// <summary>The index of the last line starting at or before the offset.</summary>
    internal int IndexOf(int offset)
    {
        int found = _starts.BinarySearch(offset);
        return found >= 0 ? found : ~found - 1;
    }
}

/// <summary>One line of a document as it stood when the line was asked for.</summary>
public sealed class DocumentLine : ISegment
{
    private readonly LineTable _table;
    private readonly int _index;

    internal DocumentLine(LineTable table, int index)
    {
        _table = table;
        _index = index;
    }

    public int Offset => _table.Start(_index);
    /// <summary>The length without the line delimiter.</summary>
    public int Length => EndOffset - Offset;
    public int EndOffset => _table.End(_index);
    /// <summary>One-based.</summary>
    public int LineNumber => _index + 1;
    public DocumentLine? PreviousLine => _index > 0 ? new(_table, _index - 1) : null;
    public DocumentLine? NextLine => _index + 1 < _table.Count ? new(_table, _index + 1) : null;
}
