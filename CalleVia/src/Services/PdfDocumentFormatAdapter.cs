using CalleVia.Models;
using CalleVia.Pdf;

namespace CalleVia.Services;

using DocumentFormat = CalleVia.Models.DocumentFormat;

/// <summary>Adapts the native-backed PDFium service at the actual opening boundary.</summary>
public sealed class PdfDocumentFormatAdapter : IDocumentFormatAdapter
{
    /// <summary>
    /// A factory rather than an instance, so PDFium is not touched until a PDF is actually opened.
    /// </summary>
    private readonly Func<PdfDocumentService> _documents;

    private readonly bool _ownsServices = true;

    public PdfDocumentFormatAdapter(PdfDocumentService documents)
        : this(() => documents)
    {
        _ownsServices = false;
    }

    /// <summary>Defers PDFium availability until an actual PDF document is opened.</summary>
    public PdfDocumentFormatAdapter(Func<PdfDocumentService> documents)
    {
        _documents = documents ?? throw new ArgumentNullException(nameof(documents));
    }

    public DocumentFormatDefinition Definition =>
        DocumentFormatRegistry.Get(DocumentFormat.Pdf);

    /// <summary>
    /// Extension only; unlike the other adapters no service is consulted, since that would create
    /// the PDF service early.
    /// </summary>
    public bool CanOpen(string path)
    {
        return DocumentFormatRegistry.TryGetFormat(
            path,
            out DocumentFormat format) &&
            format == DocumentFormat.Pdf;
    }

    public async Task<IDocumentWorkspace> OpenAsync(
        string path,
        CancellationToken cancellationToken = default)
    {
        if (!CanOpen(path))
        {
            throw new NotSupportedException(
                "The PDF adapter cannot open this path.");
        }

        // Each open calls the factory; a workspace owns a service from a factory, while a single
        // supplied instance is shared and is not disposed by any workspace.
        PdfDocumentService service = _documents.Invoke() ??
            throw new InvalidOperationException(
                "The PDF service factory returned no service.");
        PdfDocumentOpenResult document = await service
            .OpenAsync(path, cancellationToken).ConfigureAwait(false);

        try
        {
            return new PdfDocumentWorkspace(service, document, ownsService: _ownsServices);
        }
        catch
        {
            // If building the workspace fails, the opened document is released here instead of
            // being leaked; the exception is then rethrown unchanged.
            await document.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }
}
