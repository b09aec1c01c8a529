/*
 * Connects the EML loading service to the registered email-message format. A path is accepted only
 * when its extension resolves to that format and the service also accepts it. The loaded message
 * is then wrapped in a workspace.
 */
using CalleVia.Models;

namespace CalleVia.Services;

using DocumentFormat = CalleVia.Models.DocumentFormat;

/// <summary>Adapts the defensive EML loader to its format descriptor.</summary>
public sealed class EmlDocumentFormatAdapter : IDocumentFormatAdapter
{
    private readonly EmlDocumentService _documents;

    public EmlDocumentFormatAdapter(EmlDocumentService documents)
    {
        _documents = documents ?? throw new ArgumentNullException(nameof(documents));
    }

    public DocumentFormatDefinition Definition =>
        DocumentFormatRegistry.Get(DocumentFormat.EmailRfc822);

    public bool CanOpen(string path)
    {
        return DocumentFormatRegistry.TryGetFormat(
                path,
                out DocumentFormat format) &&
            format == DocumentFormat.EmailRfc822 &&
            _documents.CanOpen(path);
    }

    public async Task<IDocumentWorkspace> OpenAsync(
        string path,
        CancellationToken cancellationToken = default)
    {
        // Checked again here because OpenAsync can be called without a prior CanOpen.
        if (!CanOpen(path))
        {
            throw new NotSupportedException(
                "The EML adapter cannot open this path.");
        }

        var document = await _documents
            .OpenAsync(path, cancellationToken).ConfigureAwait(false);
        // The workspace receives the service's limits, not the service itself.
        return new EmlDocumentWorkspace(document, _documents.Limits);
    }
}
