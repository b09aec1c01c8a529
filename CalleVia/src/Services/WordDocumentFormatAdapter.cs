/*
 * Opens ".docx" files through the Word service for the registered Word format. It returns a
 * workspace whose saved fingerprint is computed from the newly opened document graph. Legacy
 * ".doc" and ".docm" paths never reach the service because they resolve to no format.
 */
using CalleVia.Models;

namespace CalleVia.Services;

using DocumentFormat = CalleVia.Models.DocumentFormat;

/// <summary>Adapts the existing OPC/FlowDocument seam to the common opening contract.</summary>
public sealed class WordDocumentFormatAdapter : IDocumentFormatAdapter
{
    private readonly WordDocumentService _documents;

    public WordDocumentFormatAdapter(WordDocumentService documents)
    {
        _documents = documents ?? throw new ArgumentNullException(nameof(documents));
    }

    public DocumentFormatDefinition Definition =>
        DocumentFormatRegistry.Get(DocumentFormat.WordOpenXml);

    public bool CanOpen(string path)
    {
        return DocumentFormatRegistry.TryGetFormat(
            path,
            out DocumentFormat format) &&
            format == DocumentFormat.WordOpenXml &&
            _documents.CanOpen(path);
    }

    public async Task<IDocumentWorkspace> OpenAsync(
        string path,
        CancellationToken cancellationToken = default)
    {
        // Checked again so a direct caller with an unsupported path gets NotSupportedException.
        if (!CanOpen(path))
        {
            throw new NotSupportedException(
                "The Word adapter cannot open this path.");
        }

        WordDocumentOpenResult document = await _documents
            .OpenAsync(path, cancellationToken).ConfigureAwait(false);
        // Computed right after opening, so the stored fingerprint describes the document as
        // loaded, before any edit.
        var fingerprint = new WordDocumentGraphFingerprintService(_documents)
            .Compute(document.Graph);

        return new WordDocumentWorkspace(document)
        {
            SavedFingerprint = fingerprint
        };
    }
}
