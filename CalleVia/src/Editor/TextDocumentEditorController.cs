/*
 * Controls a Markdown or plain-text document that has two surfaces: a WPF RichTextBox used in
 * Visual mode and an AvalonEdit TextDocument used in Write and Split modes. The current mode is
 * changed through SetMode only after SupportsMode accepts it for the workspace format. That mode
 * decides which surface receives focus, undo and redo, search and replacement. Search reads the
 * chosen surface on the calling thread and matches on the thread pool. Each hit carries a segment
 * key that NavigateToAsync and Replace use to route back to the right surface. The dirty flag and
 * the view-position properties are stored values, and only navigation updates SourceCaretOffset
 * here.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ICSharpCode.AvalonEdit;
using ICSharpCode.AvalonEdit.Document;
using CalleVia.Models;
using CalleVia.Services;
namespace CalleVia.Editor;
internal sealed class TextDocumentEditorController : DocumentEditorControllerBase<TextDocumentWorkspace>, IDocumentReplaceController, IDocumentSearchController
{
    /// <summary>
    /// Resolved once in the constructor: a TextEditor yields its TextArea, any other element is
    /// used as given, and null falls back to the visual editor. EditingTarget returns this value in
    /// every mode except Visual, Read included.
    /// </summary>
    private readonly IInputElement? _sourceEditingTarget;
    /// <summary>
    /// Non-null only when the supplied target is an AvalonEdit TextEditor; NavigateToAsync needs it
    /// to select text in the source view.
    /// </summary>
    private readonly TextEditor? _sourceEditor;
    private bool _isDirty;
    /// <summary>
    /// Starts in Visual, and SetMode is its only writer.
    /// </summary>
    private EditorMode _mode = EditorMode.Visual;
    public MarkdownReplacementHistory VisualReplacementHistory { get; } = new(10);
    public string VisualMarkdown { get; set; } = string.Empty;
    public TextDocumentEditorController(
        TextDocumentWorkspace workspace,
        RichTextBox visualEditor,
        TextDocument sourceDocument,
        IInputElement? sourceEditingTarget = null) : base(workspace)
    {
        VisualEditor = visualEditor ?? throw new ArgumentNullException(nameof(visualEditor));
        SourceDocument = sourceDocument ?? throw new ArgumentNullException(nameof(sourceDocument));
        _sourceEditor = sourceEditingTarget as TextEditor;
        _sourceEditingTarget = _sourceEditor?.TextArea ?? sourceEditingTarget ?? visualEditor;
    }
    public RichTextBox VisualEditor { get; }
    public TextDocument SourceDocument { get; }
    public bool VisualDocumentLoaded { get; set; }
    public bool VisualHasChanges { get; set; }
    public int SourceCaretOffset { get; set; }
    public double SourceHorizontalOffset { get; set; }
    public double SourceVerticalOffset { get; set; }
    public override FrameworkElement Surface => VisualEditor;
    public override IInputElement? EditingTarget =>
        _mode == EditorMode.Visual ? VisualEditor : _sourceEditingTarget;
    public override EditorMode Mode => _mode;
    public override bool IsDirty => _isDirty;
    /// <summary>
    /// Read mode and any unlisted mode report false, so Undo and Redo do nothing in them.
    /// </summary>
    public override bool CanUndo => _mode switch
    {
        EditorMode.Write or EditorMode.Split => SourceDocument.UndoStack.CanUndo,
        EditorMode.Visual => VisualEditor.CanUndo,
        _ => false
    };
    public override bool CanRedo => _mode switch
    {
        EditorMode.Write or EditorMode.Split => SourceDocument.UndoStack.CanRedo,
        EditorMode.Visual => VisualEditor.CanRedo,
        _ => false
    };
    /// <summary>
    /// Markdown allows Visual, Split, Write and Read, while plain text has no Split. Any other
    /// format supports no mode, so SetMode always throws for it.
    /// </summary>
    public override bool SupportsMode(EditorMode mode) =>
        TypedWorkspace.Definition.Format switch
        {
            Models.DocumentFormat.Markdown => mode is EditorMode.Visual or EditorMode.Split or EditorMode.Write or EditorMode.Read,
            Models.DocumentFormat.PlainText => mode is EditorMode.Write or EditorMode.Visual or EditorMode.Read,
            _ => false
        };
    public override void SetMode(EditorMode mode)
    {
        if (!SupportsMode(mode))
        {
            throw new NotSupportedException(
                $"{TypedWorkspace.Definition.DisplayName} does not support {mode} mode.");
        }
        // Only the mode is recorded here; no text moves between the RichTextBox and the source
        // document.
        _mode = mode;
    }
    /// <summary>
    /// IsDirty reports only the last value pushed through this method, because edits in either
    /// editor do not change it anywhere in this class.
    /// </summary>
    internal void SynchronizeDirty(bool isDirty) => _isDirty = isDirty;
    public override bool Undo()
    {
        if (!CanUndo)
        {
            return false;
        }
        // Write and Split share the AvalonEdit undo stack. The else branch runs only in Visual
        // mode, because CanUndo is false everywhere else, and the result is true whenever CanUndo
        // was true.
        if (_mode is EditorMode.Write or EditorMode.Split)
        {
            SourceDocument.UndoStack.Undo();
        }
        else if (VisualEditor.CanUndo)
        {
            VisualEditor.Undo();
        }
        return true;
    }
    public override bool Redo()
    {
        if (!CanRedo)
        {
            return false;
        }
        // Mirrors Undo: the source stack serves Write and Split, and the RichTextBox serves
        // Visual.
        if (_mode is EditorMode.Write or EditorMode.Split)
        {
            SourceDocument.UndoStack.Redo();
        }
        else if (VisualEditor.CanRedo)
        {
            VisualEditor.Redo();
        }
        return true;
    }
    public override void Focus() => Keyboard.Focus(EditingTarget);

    public async ValueTask<DocumentSearchBatch> SearchAsync(
        DocumentSearchRequest request,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        IReadOnlyList<DocumentSearchTextSegment> segments;
        // Read mode also searches the visual document, and both branches here rebuild the request
        // with matchCase forced off and every other field copied. The FlowDocument is read on the
        // calling thread because WPF document objects belong to their dispatcher thread.
        if (_mode is EditorMode.Visual or EditorMode.Read)
        {
            segments = FlowDocumentSearchMap.CreateSegments(
                VisualEditor.Document,
                EditorMode.Visual,
                "text-visual-paragraph");
            request = new DocumentSearchRequest(
                request.Query,
                request.Scope,
                request.MaximumResults,
                request.ContextCharacters,
                matchCase: false);
        }
        else
        {
            // The snapshot fixes the text before matching moves to the thread pool, so edits made
            // during the search do not change what is matched. The single segment covers the whole
            // text from offset 0 and is tagged Split or Write to match the current mode.
            string text = SourceDocument.CreateSnapshot().Text;
            segments = [new DocumentSearchTextSegment(
                "text-source",
                text,
                null,
                _mode == EditorMode.Split ? EditorMode.Split : EditorMode.Write,
                0,
                1,
                1)];
        }
        // ConfigureAwait(true) resumes on the captured context, usually the UI thread, so callers
        // can touch the editors after awaiting.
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
        if (hit.Locator is not DocumentTextSearchLocator locator)
        {
            return ValueTask.FromResult(
                DocumentSearchNavigationResult.Unavailable(
                    "This text result has an unsupported location."));
        }
        // Visual hits carry keys beginning with "text-visual-paragraph:" and are selected in the
        // RichTextBox whatever the current mode is. A failed TrySelect is reported as stale.
        if (locator.SegmentKey.StartsWith(
            "text-visual-paragraph:",
            StringComparison.Ordinal))
        {
            return ValueTask.FromResult(
                FlowDocumentSearchMap.TrySelect(VisualEditor, locator, true)
                    ? DocumentSearchNavigationResult.Success()
                    : DocumentSearchNavigationResult.Stale(
                        "The document changed after this result was found."));
        }
        // A source hit must still match the live document: its key must be "text-source", its
        // range must fit and the text there must equal ExpectedText. The length test subtracts so
        // Offset plus Length cannot overflow; for example, TextLength 10, Offset 8 and Length 5
        // give 5 > 2, so the hit is stale.
        if (!string.Equals(
                locator.SegmentKey, "text-source", StringComparison.Ordinal) ||
            locator.Offset > SourceDocument.TextLength ||
            locator.Length > SourceDocument.TextLength - locator.Offset ||
            !string.Equals(
                SourceDocument.GetText(locator.Offset, locator.Length),
                locator.ExpectedText,
                StringComparison.Ordinal))
        {
            return ValueTask.FromResult(
                DocumentSearchNavigationResult.Stale(
                    "The source changed after this result was found."));
        }
        // When no source editor is bound to this document, the offset is kept in SourceCaretOffset
        // and the result is Unavailable.
        if (_sourceEditor is null ||
            !ReferenceEquals(_sourceEditor.Document, SourceDocument))
        {
            SourceCaretOffset = locator.Offset;
            return ValueTask.FromResult(
                DocumentSearchNavigationResult.Unavailable(
                    "The source editor is not active yet."));
        }
        _sourceEditor.Select(locator.Offset, locator.Length);
        _sourceEditor.ScrollToLine(
            SourceDocument.GetLineByOffset(locator.Offset).LineNumber);
        _sourceEditor.Focus();
        // The caret ends after the match; for example, Offset 8 with Length 2 gives 10.
        SourceCaretOffset = locator.Offset + locator.Length;
        return ValueTask.FromResult(DocumentSearchNavigationResult.Success());
    }

    public void ClearSearch()
    {
    }

    public DocumentReplaceResult Replace(
        string query,
        string replacement,
        DocumentSearchHit? hit)
    {
        // Read mode refuses to replace and reports zero counts together with the reason.
        if (_mode is EditorMode.Read)
        {
            return new DocumentReplaceResult(0, 0, "Read mode");
        }
        if (_mode is EditorMode.Visual)
        {
            return FlowDocumentSearchMap.Replace(
                VisualEditor,
                "text-visual-paragraph",
                query,
                replacement,
                hit);
        }
        // In the source modes the replacement is computed on a string copy first, and the live
        // document changes only when at least one replacement was made.
        string source = SourceDocument.Text;
        DocumentReplaceResult result = DocumentTextReplacer.ReplaceString(
            source,
            "text-source",
            query,
            replacement,
            hit,
            out string replacedText);
        if (result.Replaced > 0)
        {
            // When the hit has a text locator, only its span is replaced. Otherwise the whole text
            // is swapped for replacedText in a single Replace call.
            if (hit?.Locator is DocumentTextSearchLocator locator)
            {
                SourceDocument.Replace(locator.Offset, locator.Length, replacement);
            }
            else
            {
                SourceDocument.Replace(0, source.Length, replacedText);
            }
        }
        return result;
    }
}
