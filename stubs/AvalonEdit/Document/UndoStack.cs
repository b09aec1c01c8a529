// Stand-in for the AvalonEdit editor component, written for this project.
// Undo and redo of a document's edits. Nothing here uses a WPF type.
namespace ICSharpCode.AvalonEdit.Document;

/// <summary>
/// Each step holds the edits of one document update, in order. Undo reverts them last to first;
/// redo applies them again. A new edit clears the redo steps.
/// </summary>
public sealed class UndoStack
{
    private readonly TextDocument _document;
    private readonly List<List<Edit>> _undo = [];
    private readonly List<List<Edit>> _redo = [];
    private List<Edit>? _open;
    private bool _applying;
    private int _sizeLimit = int.MaxValue;

    internal UndoStack(TextDocument document) => _document = document;

    public bool CanUndo => _undo.Count > 0;
    public bool CanRedo => _redo.Count > 0;

    /// <summary>The most steps kept; 0 keeps no history.</summary>
    public int SizeLimit
    {
        get => _sizeLimit;
        set
        {
            ArgumentOutOfRangeException.ThrowIfNegative(value);
            _sizeLimit = value;
            Trim();
        }
    }

    public void Undo()
    {
        if (_undo.Count == 0) return;
        var step = _undo[^1];
        _undo.RemoveAt(_undo.Count - 1);
        Apply(step, undo: true);
        _redo.Add(step);
    }

    public void Redo()
    {
        if (_redo.Count == 0) return;
        var step = _redo[^1];
        _redo.RemoveAt(_redo.Count - 1);
        Apply(step, undo: false);
        _undo.Add(step);
    }

    public void ClearAll()
    {
        _undo.Clear();
        _redo.Clear();
        _open = null;
    }

    internal void StartGroup() => _open = null;

    internal void EndGroup() => _open = null;

    internal void Record(int offset, string removed, string inserted)
    {
        if (_applying) return;
        _redo.Clear();
        if (_open is null)
        {
            _open = [];
            _undo.Add(_open);
            Trim();
        }
        _open.Add(new Edit(offset, removed, inserted));
    }

    private void Apply(List<Edit> step, bool undo)
    {
        _applying = true;
        try
        {
            using (_document.RunUpdate())
            {
                if (undo)
                {
                    for (int i = step.Count - 1; i >= 0; i--)
                        _document.Replace(step[i].Offset, step[i].Inserted.Length, step[i].Removed);
                }
                else
                {
                    foreach (var edit in step)
                        _document.Replace(edit.Offset, edit.Removed.Length, edit.Inserted);
                }
            }
        }
        finally
        {
            _applying = false;
        }
    }

    private void Trim()
    {
        if (_undo.Count > _sizeLimit) _undo.RemoveRange(0, _undo.Count - _sizeLimit);
        if (_redo.Count > _sizeLimit) _redo.RemoveRange(0, _redo.Count - _sizeLimit);
    }

    private readonly record struct Edit(int Offset, string Removed, string Inserted);
}
