/*
 * Controls a Word document that is edited only in a WPF RichTextBox, so the mode stays Visual and
 * undo, redo, focus, search, navigation and replacement all go to that one editor. Search builds
 * "word-paragraph" segments from its FlowDocument on the calling thread and matches on the thread
 * pool with matchCase forced off. Navigation and replacement hand the resulting hits back to
 * FlowDocumentSearchMap.
 */
using System.Windows;
using System.Windows.Controls;
using CalleVia.Models;
using CalleVia.Services;
namespace CalleVia.Editor;
internal sealed class WordDocumentEditorController : DocumentEditorControllerBase<WordDocumentWorkspace>, IDocumentReplaceController, IDocumentSearchController
{
    /// <summary>
    /// Set only through SynchronizeDirty; nothing in this class derives it from edits.
    /// </summary>
    private bool _isDirty;
    public WordDocumentEditorController(
        WordDocumentWorkspace workspace,
        RichTextBox visualEditor) : base(workspace)
    {
        VisualEditor = visualEditor ?? throw new ArgumentNullException(nameof(visualEditor));
    }
    public RichTextBox VisualEditor { get; }
    public override FrameworkElement Surface => VisualEditor;
    public override IInputElement EditingTarget => VisualEditor;
    public override EditorMode Mode => EditorMode.Visual;
    public override bool IsDirty => _isDirty;
    public override bool CanUndo => VisualEditor.CanUndo;
    public override bool CanRedo => VisualEditor.CanRedo;
    public override bool SupportsMode(EditorMode mode) =>
        mode == EditorMode.Visual;
    /// <summary>
    /// Changes no state; the call only throws for any mode other than Visual.
    /// </summary>
    public override void SetMode(EditorMode mode)
    {
        if (!SupportsMode(mode))
        {
            throw new NotSupportedException("Word documents support Visual mode only.");
        }
    }
    internal void SynchronizeDirty(bool isDirty) => _isDirty = isDirty;
    /// <summary>
    /// Returns false rather than throwing when the RichTextBox has nothing to undo; Redo behaves
    /// the same way.
    /// </summary>
    public override bool Undo()
    {
        if (!VisualEditor.CanUndo)
        {
            return false;
        }
        VisualEditor.Undo();
        return true;
    }
    public override bool Redo()
    {
        if (!VisualEditor.CanRedo)
        {
            return false;
        }
        VisualEditor.Redo();
        return true;
    }
    public override void Focus() => VisualEditor.Focus();

    public async ValueTask<DocumentSearchBatch> SearchAsync(
        DocumentSearchRequest request,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        IReadOnlyList<DocumentSearchTextSegment> segments =
            FlowDocumentSearchMap.CreateSegments(
                VisualEditor.Document,
                EditorMode.Visual,
                "word-paragraph");
        // The request is rebuilt with every field copied except matchCase, which is forced to
        // false.
        request = new DocumentSearchRequest(
            request.Query,
            request.Scope,
            request.MaximumResults,
            request.ContextCharacters,
            matchCase: false);
        // ConfigureAwait(true) brings the continuation back to the captured context, usually the
        // UI thread.
        return await Task.Run(
            () => DocumentSearchMatcher.Search(request, segments, cancellationToken),
            cancellationToken).ConfigureAwait(true);
    }

    public ValueTask<DocumentSearchNavigationResult> NavigateToAsync(
        DocumentSearchHit hit,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(hit);
        cancellationToken.ThrowIfCancellationRequested();
        // Only text locators whose key begins with "word-paragraph:" belong to this editor. Any
        // other hit, such as one keyed "text-source", is reported as Unavailable rather than
        // Stale.
        if (hit.Locator is not DocumentTextSearchLocator locator ||
            !locator.SegmentKey.StartsWith(
                "word-paragraph:",
                StringComparison.Ordinal))
        {
            return ValueTask.FromResult(
                DocumentSearchNavigationResult.Unavailable(
                    "This Word result has an unsupported location."));
        }
        return ValueTask.FromResult(
            FlowDocumentSearchMap.TrySelect(VisualEditor, locator, true)
                ? DocumentSearchNavigationResult.Success()
                : DocumentSearchNavigationResult.Stale(
                    "The Word document changed after this result was found."));
    }

    public void ClearSearch()
    {
    }

    /// <summary>
    /// Uses the same "word-paragraph" key prefix as SearchAsync, so hits from this controller's
    /// search carry keys matching what is passed here.
    /// </summary>
    public DocumentReplaceResult Replace(
        string query,
        string replacement,
        DocumentSearchHit? hit) =>
        FlowDocumentSearchMap.Replace(
            VisualEditor,
            "word-paragraph",
            query,
            replacement,
            hit);
}
