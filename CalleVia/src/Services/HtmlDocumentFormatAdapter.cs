/*
 * Connects the HTML service to the registered HTML format. It accepts ".html" or ".htm" paths only
 * when the service also accepts them, and wraps each opened document in a workspace.
 */
using CalleVia.Models;

namespace CalleVia.Services;

using DocumentFormat = CalleVia.Models.DocumentFormat;

/// <summary>Adapts the safe Files-only HTML opening/saving service to its format descriptor.</summary>
public sealed class HtmlDocumentFormatAdapter : IDocumentFormatAdapter
{
    private readonly HtmlDocumentService _documents;

    public HtmlDocumentFormatAdapter(HtmlDocumentService documents)
    {
        _documents = documents ?? throw new ArgumentNullException(nameof(documents));
    }

    public DocumentFormatDefinition Definition =>
        DocumentFormatRegistry.Get(DocumentFormat.Html);

    public bool CanOpen(string path)
    {
        return DocumentFormatRegistry.TryGetFormat(
                path,
                out DocumentFormat format) &&
            format == DocumentFormat.Html &&
            _documents.CanOpen(path);
    }

    public async Task<IDocumentWorkspace> OpenAsync(
        string path,
        CancellationToken cancellationToken = default)
    {
        // Repeats the check so a direct OpenAsync call on an unsupported path throws instead of
        // reaching the service.
        if (!CanOpen(path))
        {
            throw new NotSupportedException(
                "The HTML adapter cannot open this path.");
        }

        var document = await _documents
            .OpenAsync(path, cancellationToken).ConfigureAwait(false);
        // The workspace holds the service along with the document, unlike the EML adapter, which
        // passes only limits.
        return new HtmlDocumentWorkspace(_documents, document);
    }
}
