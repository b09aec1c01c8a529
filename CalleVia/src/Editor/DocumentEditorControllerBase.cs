/*
 * Shared base for editor controllers that keep a strongly typed workspace and expose it through
 * the untyped Workspace property, while subclasses supply the surface, mode, dirty and undo
 * members. Disposal runs at most once. The DisposeEditorAsync hook runs first, then the workspace
 * is disposed, and the workspace is disposed even if the hook throws.
 */
using System.Windows;
using CalleVia.Models;
namespace CalleVia.Editor;
internal abstract class DocumentEditorControllerBase<TWorkspace>
    : IDocumentEditorController
    where TWorkspace : class, IDocumentWorkspace
{
    private int _disposed;
    public abstract FrameworkElement Surface { get; }
    public abstract IInputElement? EditingTarget { get; }
    public abstract EditorMode Mode { get; }
    public abstract bool IsDirty { get; }
    public abstract bool CanUndo { get; }
    public abstract bool CanRedo { get; }
    protected DocumentEditorControllerBase(TWorkspace workspace)
    {
        TypedWorkspace = workspace
            ?? throw new ArgumentNullException(nameof(workspace));
    }
    public TWorkspace TypedWorkspace { get; }
    public IDocumentWorkspace Workspace => TypedWorkspace;
    public abstract bool SupportsMode(EditorMode mode);
    public abstract void SetMode(EditorMode mode);
    public abstract bool Undo();
    public abstract bool Redo();
    public abstract void Focus();
    protected virtual ValueTask DisposeEditorAsync() => ValueTask.CompletedTask;
    public async ValueTask DisposeAsync()
    {
        // Interlocked.Exchange sets the flag and returns its previous value in one atomic step. A
        // second or concurrent call therefore sees 1 and returns without disposing anything twice.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }
        try
        {
            await DisposeEditorAsync().ConfigureAwait(false);
        }
        finally
        {
            await TypedWorkspace.DisposeAsync().ConfigureAwait(false);
        }
    }
}
