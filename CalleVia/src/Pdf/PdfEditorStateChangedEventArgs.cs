/*
 * Event data that captures the editor's state when raised: each constructor argument is stored
 * once in a get-only property, covering dirty state, undo and redo, page position, zoom, busy
 * status and status text.
 */
namespace CalleVia.Pdf;

public sealed class PdfEditorStateChangedEventArgs(
    bool isDirty,
    bool canUndo,
    bool canRedo,
    int currentPageNumber,
    int pageCount,
    int zoomPercent,
    bool isBusy,
    string statusText) : EventArgs
{
    public bool IsDirty { get; } = isDirty;

    public bool CanUndo { get; } = canUndo;

    public bool CanRedo { get; } = canRedo;

    public int CurrentPageNumber { get; } = currentPageNumber;

    public int PageCount { get; } = pageCount;

    public int ZoomPercent { get; } = zoomPercent;

    public bool IsBusy { get; } = isBusy;

    public string StatusText { get; } = statusText;
}
