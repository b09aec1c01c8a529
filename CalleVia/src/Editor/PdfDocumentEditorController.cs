/*
 * Adapts a PDF editor view to the shared editor controller contract and passes every zoom, search,
 * replace, undo and focus call straight to the view. The constructor requires the view to be bound
 * to the same workspace instance given to the base class, so both act on one document. Only Visual
 * mode is supported. The controller keeps no state of its own beyond the view reference.
 */
using System.Threading.Tasks;
using System.Windows;

namespace CalleVia.Editor;

internal sealed class PdfDocumentEditorController : DocumentEditorControllerBase<Pdf.PdfDocumentWorkspace>, IDocumentZoomController, IDocumentSearchController, IDocumentReplaceController, IDocumentFindRequestSource
{
    public PdfDocumentEditorController(Pdf.PdfDocumentWorkspace workspace, Pdf.PdfEditorView editor) : base(workspace)
    {
        Editor = editor ?? throw new ArgumentNullException(nameof(editor));
        // This is a reference check, so a different workspace instance is rejected even if it
        // compares equal.
        if (!ReferenceEquals(editor.DocumentWorkspace, workspace))
        {
            throw new ArgumentException("The PDF editor must be attached to the controller's workspace.", nameof(editor));
        }
    }

    public Pdf.PdfEditorView Editor { get; }
    /// <summary>
    /// Subscriptions are forwarded to the view, so handlers attach there and the controller keeps
    /// no handler list.
    /// </summary>
    public event EventHandler? FindRequested
    {
        add => Editor.FindRequested += value;
        remove => Editor.FindRequested -= value;
    }
    public int ZoomPercent => Editor.ZoomPercent;
    /// <summary>
    /// The limits come from view-model constants; at the maximum percent CanZoomIn is false, and at
    /// the minimum CanZoomOut is false.
    /// </summary>
    public bool CanZoomIn => Editor.ZoomPercent < Pdf.PdfEditorViewModel.MaximumZoomPercent;
    public bool CanZoomOut => Editor.ZoomPercent > Pdf.PdfEditorViewModel.MinimumZoomPercent;
    public override FrameworkElement Surface => Editor;
    public override IInputElement EditingTarget => Editor;
    public override Models.EditorMode Mode => Models.EditorMode.Visual;
    public override bool IsDirty => Editor.IsDirty;
    public override bool CanUndo => Editor.CanUndo;
    public override bool CanRedo => Editor.CanRedo;

    public override bool SupportsMode(Models.EditorMode mode) => mode == Models.EditorMode.Visual;
    /// <summary>
    /// Visual mode passes silently, and any other mode throws.
    /// </summary>
    public override void SetMode(Models.EditorMode mode)
    {
        if (!SupportsMode(mode)) { throw new NotSupportedException("PDF documents support Visual mode only."); }
    }
    /// <summary>
    /// When nothing can be undone or redone, these return false without calling into the view.
    /// </summary>
    public override bool Undo() => Editor.CanUndo && Editor.Undo();
    public override bool Redo() => Editor.CanRedo && Editor.Redo();
    public override void Focus() => Editor.FocusDocument();
    public void ZoomIn() => Editor.ZoomIn();
    public void ZoomOut() => Editor.ZoomOut();
    public void ResetZoom() => Editor.ResetZoom();
    public void SetZoom(int percent) => Editor.SetZoom(percent);

    public ValueTask<DocumentSearchBatch> SearchAsync(DocumentSearchRequest request, CancellationToken cancellationToken = default) =>
        Editor.SearchDocumentAsync(request, cancellationToken);
    public ValueTask<DocumentSearchNavigationResult> NavigateToAsync(DocumentSearchHit hit, CancellationToken cancellationToken = default) =>
        Editor.NavigateToDocumentSearchHitAsync(hit, cancellationToken);
    public void ClearSearch() => Editor.ClearDocumentSearch();
    internal string? ReplaceUnavailableReason(DocumentSearchHit hit) => Editor.ReplaceUnavailableReason(hit);
    public DocumentReplaceResult Replace(string query, string replacement, DocumentSearchHit hit) =>
        Editor.ReplaceDocumentSearchHit(query, replacement, hit);

    /// <summary>
    /// Disposal of the controller ends in the view's own asynchronous disposal.
    /// </summary>
    protected override ValueTask DisposeEditorAsync() => Editor.DisposeAsync();
}
