using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using CalleVia.Models;

namespace CalleVia.Editor;

/// <summary>
/// The numeric values are set explicitly, which keeps them stable if the scope is ever stored as a
/// number.
/// </summary>
public enum DocumentSearchScope { CurrentDocument = 0, AllOpenDocuments = 1 }
/// <summary>
/// Stale means the hit no longer matches the current document text, which is different from the
/// query simply having no match.
/// </summary>
public enum DocumentSearchNavigationStatus { Succeeded, Stale, NotFound, Unavailable }
public interface IDocumentFindRequestSource { event EventHandler? FindRequested; }
/// <summary>
/// Editors are disposed asynchronously, so callers must await disposal before they drop the
/// controller.
/// </summary>
public interface IDocumentEditorController : IAsyncDisposable
{
    IDocumentWorkspace Workspace { get; }
    FrameworkElement Surface { get; }
    IInputElement EditingTarget { get; }
    EditorMode Mode { get; }
    bool IsDirty { get; }
    bool CanUndo { get; }
    bool CanRedo { get; }
    bool SupportsMode(EditorMode mode);
    void SetMode(EditorMode mode);
    bool Undo();
    bool Redo();
    void Focus();
}
public interface IDocumentClipboardController
{
    bool Cut();
    bool Copy();
    bool Paste();
    bool SelectAll();
}
public interface IDocumentZoomController
{
    int ZoomPercent { get; }
    bool CanZoomIn { get; }
    bool CanZoomOut { get; }
    void ZoomIn();
    void ZoomOut();
    void ResetZoom();
    void SetZoom(int percent);
}
/// <summary>
/// Awaited before saving so the editor can push any pending edits into the workspace first.
/// </summary>
public interface IDocumentSavePreflightController
{
    Task PrepareForSaveAsync(CancellationToken cancellationToken = default);
}
public interface IDocumentSearchController
{
    ValueTask<DocumentSearchBatch> SearchAsync(DocumentSearchRequest request, CancellationToken cancellationToken = default);
    ValueTask<DocumentSearchNavigationResult> NavigateToAsync(DocumentSearchHit hit, CancellationToken cancellationToken = default);
    void ClearSearch();
}
/// <summary>
/// Replaces one search hit only; the result reports what happened, so a stale hit can be reported
/// without throwing.
/// </summary>
internal interface IDocumentReplaceController
{
    DocumentReplaceResult Replace(string query, string replacement, DocumentSearchHit hit);
}
