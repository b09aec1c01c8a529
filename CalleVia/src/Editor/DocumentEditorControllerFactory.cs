/*
 * Maps each editor kind to a function that builds a controller, then builds the controller for a
 * given workspace from its definition's editor kind. The CreateCurrent overloads wrap strongly
 * typed factories through Register, which casts the incoming workspace to the required type. They
 * hand the wrapped factories to the constructor, which rejects null factories and duplicate kinds.
 * Create then checks that the factory returned a controller bound to the very workspace it was
 * given.
 */
using System.Collections.ObjectModel;
using CalleVia.Models;
using CalleVia.Pdf;
namespace CalleVia.Editor;
public sealed class DocumentEditorControllerFactory
{
    /// <summary>
    /// Wraps a dictionary that is filled only inside the constructor and never exposed, so the
    /// registrations cannot change after construction.
    /// </summary>
    private readonly ReadOnlyDictionary<
        DocumentEditorKind,
        Func<IDocumentWorkspace, IDocumentEditorController>> _factories;
    public DocumentEditorControllerFactory(
        IEnumerable<KeyValuePair<
            DocumentEditorKind,
            Func<IDocumentWorkspace, IDocumentEditorController>>> factories)
    {
        ArgumentNullException.ThrowIfNull(factories);
        Dictionary<
            DocumentEditorKind,
            Func<IDocumentWorkspace, IDocumentEditorController>> registrations = [];
        foreach (
            KeyValuePair<
                DocumentEditorKind,
                Func<IDocumentWorkspace, IDocumentEditorController>> registration
                in factories)
        {
            // A repeated kind throws instead of overwriting the earlier factory, so the whole
            // constructor fails rather than silently keeping one of the two.
            ArgumentNullException.ThrowIfNull(registration.Value);
            if (!registrations.TryAdd(registration.Key, registration.Value))
            {
                throw new ArgumentException(
                    $"More than one editor factory is registered for '{registration.Key}'.",
                    nameof(factories));
            }
        }
        _factories = registrations.AsReadOnly();
    }
    /// <summary>
    /// Holds only the kinds passed to the constructor; for example, the four-factory CreateCurrent
    /// yields Markup, PlainText, FlowDocument and PagedCanvas.
    /// </summary>
    public IReadOnlyCollection<DocumentEditorKind> RegisteredEditorKinds => _factories.Keys;
    /// <summary>Creates the controller set for the current Markup, plain text, Word, and PDF editor kinds.</summary>
    public static DocumentEditorControllerFactory CreateCurrent(
        Func<TextDocumentWorkspace, IDocumentEditorController> markdownFactory,
        Func<TextDocumentWorkspace, IDocumentEditorController> plainTextFactory,
        Func<WordDocumentWorkspace, IDocumentEditorController> wordFactory,
        Func<PdfDocumentWorkspace, IDocumentEditorController> pdfFactory)
    {
        // Markup and PlainText both take a TextDocumentWorkspace, so the workspace definition's
        // EditorKind alone decides which of the two factories runs. Nulls are rejected up front so
        // the error names the argument instead of appearing later, when Create calls the wrapper.
        ArgumentNullException.ThrowIfNull(markdownFactory);
        ArgumentNullException.ThrowIfNull(plainTextFactory);
        ArgumentNullException.ThrowIfNull(wordFactory);
        ArgumentNullException.ThrowIfNull(pdfFactory);
        return new(new[]
        {
            Register(DocumentEditorKind.Markup, markdownFactory),
            Register(DocumentEditorKind.PlainText, plainTextFactory),
            Register(DocumentEditorKind.FlowDocument, wordFactory),
            Register(DocumentEditorKind.PagedCanvas, pdfFactory)
        });
    }
    /// <summary>Creates the controller set for the current exhaustive Markup, plain text, Word, PDF, and HTML editor kinds.</summary>
    public static DocumentEditorControllerFactory CreateCurrent(
        Func<TextDocumentWorkspace, IDocumentEditorController> markdownFactory,
        Func<TextDocumentWorkspace, IDocumentEditorController> plainTextFactory,
        Func<WordDocumentWorkspace, IDocumentEditorController> wordFactory,
        Func<PdfDocumentWorkspace, IDocumentEditorController> pdfFactory,
        Func<HtmlDocumentWorkspace, IDocumentEditorController> htmlFactory)
    {
        // Differs from the four-factory overload only by also registering the Html kind.
        ArgumentNullException.ThrowIfNull(markdownFactory);
        ArgumentNullException.ThrowIfNull(plainTextFactory);
        ArgumentNullException.ThrowIfNull(wordFactory);
        ArgumentNullException.ThrowIfNull(pdfFactory);
        ArgumentNullException.ThrowIfNull(htmlFactory);
        return new(new[]
        {
            Register(DocumentEditorKind.Markup, markdownFactory),
            Register(DocumentEditorKind.PlainText, plainTextFactory),
            Register(DocumentEditorKind.FlowDocument, wordFactory),
            Register(DocumentEditorKind.PagedCanvas, pdfFactory),
            Register(DocumentEditorKind.Html, htmlFactory)
        });
    }
    /// <summary>Creates the controller set for the exhaustive Markup, plain text, Word, PDF, HTML, and Email editor kinds.</summary>
    public static DocumentEditorControllerFactory CreateCurrent(
        Func<TextDocumentWorkspace, IDocumentEditorController> markdownFactory,
        Func<TextDocumentWorkspace, IDocumentEditorController> plainTextFactory,
        Func<WordDocumentWorkspace, IDocumentEditorController> wordFactory,
        Func<PdfDocumentWorkspace, IDocumentEditorController> pdfFactory,
        Func<HtmlDocumentWorkspace, IDocumentEditorController> htmlFactory,
        Func<EmlDocumentWorkspace, IDocumentEditorController> emailFactory)
    {
        // Registers all six kinds. With a smaller overload, any workspace whose kind was left out
        // makes Create throw NotSupportedException.
        ArgumentNullException.ThrowIfNull(markdownFactory);
        ArgumentNullException.ThrowIfNull(plainTextFactory);
        ArgumentNullException.ThrowIfNull(wordFactory);
        ArgumentNullException.ThrowIfNull(pdfFactory);
        ArgumentNullException.ThrowIfNull(htmlFactory);
        ArgumentNullException.ThrowIfNull(emailFactory);
        return new(new[]
        {
            Register(DocumentEditorKind.Markup, markdownFactory),
            Register(DocumentEditorKind.PlainText, plainTextFactory),
            Register(DocumentEditorKind.FlowDocument, wordFactory),
            Register(DocumentEditorKind.PagedCanvas, pdfFactory),
            Register(DocumentEditorKind.Html, htmlFactory),
            Register(DocumentEditorKind.Email, emailFactory)
        });
    }
    /// <summary>Creates the controller for the workspace's current editor kind.</summary>
    public IDocumentEditorController Create(IDocumentWorkspace workspace)
    {
        ArgumentNullException.ThrowIfNull(workspace);
        // The lookup key comes from the workspace's Definition, not from its runtime type.
        if (!_factories.TryGetValue(workspace.Definition.EditorKind, out Func<IDocumentWorkspace, IDocumentEditorController>? factory))
        {
            throw new NotSupportedException(
                $"No editor controller is registered for '{workspace.Definition.EditorKind}'.");
        }
        // A factory that returns null is turned into an InvalidOperationException rather than
        // passed on to the caller.
        IDocumentEditorController controller = factory(workspace) ??
            throw new InvalidOperationException("The editor factory returned no controller.");
        // Reference equality rejects a controller that holds any other workspace instance. For
        // controllers derived from DocumentEditorControllerBase, this means disposing the returned
        // controller disposes the same workspace the caller passed in.
        if (!ReferenceEquals(controller.Workspace, workspace))
        {
            throw new InvalidOperationException(
                "The editor controller must own the exact workspace supplied to its factory.");
        }
        return controller;
    }
    /// <summary>
    /// Adapts a typed factory to the untyped signature, with the cast checked when Create runs. For
    /// example, a Markup workspace that is not a TextDocumentWorkspace fails with a message naming
    /// the kind and the required type, and the typed factory never runs.
    /// </summary>
    private static KeyValuePair<
        DocumentEditorKind,
        Func<IDocumentWorkspace, IDocumentEditorController>> Register<TWorkspace>(
            DocumentEditorKind kind,
            Func<TWorkspace, IDocumentEditorController> factory)
        where TWorkspace : class, IDocumentWorkspace =>
        KeyValuePair.Create(
            kind,
            (Func<IDocumentWorkspace, IDocumentEditorController>)(workspace =>
                factory(workspace as TWorkspace ??
                    throw new InvalidOperationException(
                        $"The '{kind}' editor requires a {typeof(TWorkspace).Name} workspace."))));
}
