/*
 * Opens Markdown or plain-text files through the shared file service. Each instance is bound to
 * one of these two formats and checks that a path resolves to that same format. It then reads the
 * full text and builds a text workspace that carries the encoding details of the read.
 */
using CalleVia.Models;

namespace CalleVia.Services;

using DocumentFormat = CalleVia.Models.DocumentFormat;

/// <summary>Adapts the existing safe full-text I/O seam to a specific text document workspace.</summary>
public sealed class TextDocumentFormatAdapter : IDocumentFormatAdapter
{
    private readonly DocumentFileService _documents;

    /// <summary>Creates an explicitly typed adapter for a full-text document format.</summary>
    public TextDocumentFormatAdapter(DocumentFormat format, DocumentFileService documents)
    {
        // Any other format, such as Html, is rejected here.
        if (format is not (DocumentFormat.Markdown or DocumentFormat.PlainText))
        {
            throw new ArgumentOutOfRangeException(nameof(format));
        }

        _documents = documents ?? throw new ArgumentNullException(nameof(documents));
        // Resolved once at construction, unlike the other adapters, which look up their definition
        // on each access.
        Definition = DocumentFormatRegistry.Get(format);
    }

    public DocumentFormatDefinition Definition { get; }

    public bool CanOpen(string path)
    {
        // Comparing with this instance's own format keeps the Markdown adapter from accepting
        // "a.txt" and the plain-text adapter from accepting "a.md".
        return DocumentFormatRegistry.TryGetFormat(
            path,
            out DocumentFormat format) &&
            format == Definition.Format &&
            _documents.CanOpen(path);
    }

    public async Task<IDocumentWorkspace> OpenAsync(
        string path,
        CancellationToken cancellationToken = default)
    {
        EnsureCanOpen(path);
        DocumentFile document = await _documents
            .ReadAsync(path, cancellationToken).ConfigureAwait(false);

        // Passes the encoding name, code page and byte-order-mark flag from the read on to the
        // workspace.
        return new TextDocumentWorkspace(
            Definition,
            document.Text,
            document.Path,
            document.LastWriteTimeUtc,
            document.EncodingName,
            document.EncodingCodePage,
            document.HasByteOrderMark);
    }

    private void EnsureCanOpen(string path)
    {
        if (!CanOpen(path))
        {
            throw new NotSupportedException(
                $"The {Definition.DisplayName} adapter cannot open this path.");
        }
    }
}
