/*
 * Holds the editor controller for one document session together with its side state: a conversion
 * backing file, generated PDF content, an optional text view, a parked text editor and a text
 * tracker. The Require methods return the controller cast to one editor type, throwing if the
 * state is disposed or the controller is of another type. DisposeAsync uses an interlocked flag so
 * that only the first call does any work. It disposes the tracker, then the parked editor, then
 * the controller, and releases the conversion backing even if one of those steps throws.
 */
using System.Threading;
using CalleVia.Models;

namespace CalleVia.Editor;

/// <summary>
/// Process-local state owned by one editor controller. It is disposed exactly once.
/// </summary>
internal sealed class DocumentSessionEditorState(IDocumentEditorController controller) : IAsyncDisposable
{
    /// <summary>
    /// Holds 0 while live and 1 once disposal has begun. It is set with Interlocked and read with
    /// Volatile so that all threads see the same value.
    /// </summary>
    private int _disposed;

    public IDocumentEditorController Controller { get; } =
        controller ?? throw new ArgumentNullException(nameof(controller));

    internal ConversionBackingFile? ConversionBacking { get; set; }

    internal Ixberex.Documents.IxberexDocumentGraph? GeneratedPdfContent { get; set; }

    // Optional Source/plain-text view state.
    internal ReversibleTextView? TextView { get; set; }
    /// <summary>
    /// A nested session state; DisposeAsync disposes it before the controller.
    /// </summary>
    internal DocumentSessionEditorState? ParkedTextEditor { get; set; }
    internal ReversibleTextTracker? TextTracker { get; set; }

    public Models.IDocumentWorkspace Workspace => Controller.Workspace;
    public Models.DocumentFormat Format => Workspace.Format;

    public TextDocumentEditorController RequireText()
    {
        ThrowIfDisposed();
        // On a mismatch, the error lists both Markup and PlainText as the expected kinds.
        return Controller as TextDocumentEditorController
            ?? throw CreateControllerMismatch(Models.DocumentEditorKind.Markup, Models.DocumentEditorKind.PlainText);
    }

    public WordDocumentEditorController RequireWord()
    {
        ThrowIfDisposed();
        return Controller as WordDocumentEditorController
            ?? throw CreateControllerMismatch(Models.DocumentEditorKind.FlowDocument);
    }

    public PdfDocumentEditorController RequirePdf()
    {
        ThrowIfDisposed();
        return Controller as PdfDocumentEditorController
            ?? throw CreateControllerMismatch(Models.DocumentEditorKind.PagedCanvas);
    }

    public HtmlDocumentEditorController RequireHtml()
    {
        ThrowIfDisposed();
        return Controller as HtmlDocumentEditorController
            ?? throw CreateControllerMismatch(Models.DocumentEditorKind.Html);
    }

    public EmailDocumentEditorController RequireEmail()
    {
        ThrowIfDisposed();
        return Controller as EmailDocumentEditorController
            ?? throw CreateControllerMismatch(Models.DocumentEditorKind.Email);
    }

    public async ValueTask DisposeAsync()
    {
        // Exchange returns the previous value, so only the call that flips 0 to 1 proceeds. Repeat
        // or concurrent calls return immediately.
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;

        try
        {
            TextTracker?.Dispose();
            if (ParkedTextEditor is { } parked) await parked.DisposeAsync().ConfigureAwait(false);
            await Controller.DisposeAsync().ConfigureAwait(false);
        }
        finally
        {
            // Runs in finally so the backing file is released even when disposing the tracker,
            // parked editor or controller throws.
            ConversionBacking?.Dispose();
        }
    }

    private InvalidOperationException CreateControllerMismatch(
        params Models.DocumentEditorKind[] expectedKinds)
    {
        // Enum names joined with " or ". For example, Markup and PlainText become "Markup or
        // PlainText".
        var expected = string.Join(" or ", expectedKinds);
        return new InvalidOperationException(
            $"The {Workspace.Definition.DisplayName} session uses '{Workspace.Definition.EditorKind}', not {expected}.");
    }

    private void ThrowIfDisposed()
    {
        // Any Require call made after disposal has begun throws ObjectDisposedException.
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
    }

}
