using System.Collections.ObjectModel;
using CalleVia.Models;

namespace CalleVia.Services;

using DocumentFormat = CalleVia.Models.DocumentFormat;

/// <summary>Resolves the implementation responsible for opening or creating one supported format.</summary>
public sealed class DocumentFormatAdapterRegistry
{
    private readonly ReadOnlyCollection<IDocumentFormatAdapter> _adapters;
    private readonly IReadOnlyDictionary<DocumentFormat, IDocumentFormatAdapter> _byFormat;

    /// <summary>Creates a registry from an explicit, non-empty set of adapters.</summary>
    /// <exception cref="ArgumentNullException"><paramref name="adapters" /> is null.</exception>
    /// <exception cref="ArgumentException">The collection has null entries or duplicate formats.</exception>
    public DocumentFormatAdapterRegistry(IEnumerable<IDocumentFormatAdapter> adapters)
    {
        ArgumentNullException.ThrowIfNull(adapters);
        // The input is materialised once so a lazy or single-pass sequence is enumerated only here
        // and every check below sees the same adapters.
        var snapshot = adapters.ToArray();
        // Checked before grouping, because reading Definition on a null entry would throw
        // NullReferenceException instead of the documented ArgumentException.
        if (snapshot.Any(adapter => adapter == null))
        {
            throw new ArgumentException(
                "Document format adapters cannot contain null entries.",
                nameof(adapters));
        }

        // Reports only the first format that has more than one adapter; with two Markdown adapters
        // the message names Markdown.
        var duplicate = snapshot
            .GroupBy(adapter => adapter.Definition.Format)
            .FirstOrDefault(group => group.Count() > 1);
        if (duplicate != null)
        {
            throw new ArgumentException(
                $"More than one adapter is registered for '{duplicate.Key}'.",
                nameof(adapters));
        }

        // Reference inequality: an adapter must hand out the exact descriptor object from
        // DocumentFormatRegistry, not an equal copy of it, or construction fails.
        foreach (var adapter in snapshot)
        {
            if (DocumentFormatRegistry.Get(adapter.Definition.Format) != adapter.Definition)
            {
                throw new ArgumentException(
                    $"The adapter for '{adapter.Definition.Format}' does not use the registered format definition.",
                    nameof(adapters));
            }
        }

        _adapters = Array.AsReadOnly(snapshot);
        // Cannot throw on duplicate keys because duplicates were already rejected above.
        _byFormat = snapshot.ToDictionary(adapter => adapter.Definition.Format);
    }

    /// <summary>All registered adapters in their deterministic construction order.</summary>
    public IReadOnlyList<IDocumentFormatAdapter> Adapters => _adapters;

    /// <summary>Returns the adapter registered for a closed document format.</summary>
    /// <exception cref="NotSupportedException">No adapter is registered for the format.</exception>
    public IDocumentFormatAdapter Get(DocumentFormat format)
    {
        // Formats that have a descriptor but no adapter here land in the NotSupportedException
        // below rather than returning null.
        if (_byFormat.TryGetValue(format, out var adapter))
        {
            return adapter;
        }

        throw new NotSupportedException(
            $"No document adapter is registered for '{format}'.");
    }

    /// <summary>Selects an adapter from a supported document path.</summary>
    public bool TryGetForPath(string path, out IDocumentFormatAdapter? adapter)
    {
        // Three gates in order: the extension must map to a format, that format must have an
        // adapter, and the adapter must accept the path itself.
        if (DocumentFormatRegistry.TryGetForPath(path, out var definition) &&
            _byFormat.TryGetValue(definition!.Format, out var candidate) &&
            candidate.CanOpen(path))
        {
            adapter = candidate;
            return true;
        }

        adapter = null;
        return false;
    }

    /// <summary>Opens a supported document with the specialized adapter selected from its path.</summary>
    /// <exception cref="NotSupportedException">No adapter supports <paramref name="path" />.</exception>
    public Task<IDocumentWorkspace> OpenAsync(
        string path,
        CancellationToken cancellationToken = default)
    {
        // An unknown extension and an adapter that refuses the path give the same exception, so
        // callers cannot tell them apart.
        if (!TryGetForPath(path, out var adapter))
        {
            throw new NotSupportedException(
                "No registered document adapter can open this path.");
        }

        // TryGetForPath returned true, so adapter is non-null here.
        return adapter!.OpenAsync(path, cancellationToken);
    }

    /// <summary>Creates the current adapters from the available services.</summary>
    public static DocumentFormatAdapterRegistry CreateCurrent(
        DocumentFileService textDocuments,
        WordDocumentService wordDocuments,
        PdfDocumentService pdfDocuments) =>
        CreateCurrent(
            textDocuments,
            wordDocuments,
            () => pdfDocuments);

    /// <summary>Creates the adapters while deferring PDFium availability until a PDF can actually be opened.</summary>
    public static DocumentFormatAdapterRegistry CreateCurrent(
        DocumentFileService textDocuments,
        WordDocumentService wordDocuments,
        Func<PdfDocumentService> pdfDocuments) =>
        CreateCurrent(
            textDocuments,
            wordDocuments,
            pdfDocuments,
            new HtmlDocumentService());

    /// <summary>
    /// Creates the current adapters while the HTML adapter retains its explicit Files policy/limits.
    /// </summary>
    public static DocumentFormatAdapterRegistry CreateCurrent(
        DocumentFileService textDocuments,
        WordDocumentService wordDocuments,
        PdfDocumentService pdfDocuments,
        HtmlDocumentService htmlDocuments) =>
        CreateCurrent(
            textDocuments,
            wordDocuments,
            () => pdfDocuments,
            htmlDocuments);

    /// <summary>Creates the adapters with an explicit, deferred PDFium service factory.</summary>
    public static DocumentFormatAdapterRegistry CreateCurrent(
        DocumentFileService textDocuments,
        WordDocumentService wordDocuments,
        Func<PdfDocumentService> pdfDocuments,
        HtmlDocumentService htmlDocuments) =>
        CreateCurrent(
            textDocuments,
            wordDocuments,
            pdfDocuments,
            htmlDocuments,
            new EmlDocumentService());

    /// <summary>
    /// Creates the current adapters while EML retains its explicit Files-category policy/limits.
    /// </summary>
    public static DocumentFormatAdapterRegistry CreateCurrent(
        DocumentFileService textDocuments,
        WordDocumentService wordDocuments,
        PdfDocumentService pdfDocuments,
        HtmlDocumentService htmlDocuments,
        EmlDocumentService emlDocuments) =>
        CreateCurrent(
            textDocuments,
            wordDocuments,
            () => pdfDocuments,
            htmlDocuments,
            emlDocuments);

    /// <summary>Creates the current adapters with an explicit EML adapter boundary.</summary>
    public static DocumentFormatAdapterRegistry CreateCurrent(
        DocumentFileService textDocuments,
        WordDocumentService wordDocuments,
        Func<PdfDocumentService> pdfDocuments,
        HtmlDocumentService htmlDocuments,
        EmlDocumentService emlDocuments)
    {
        // The factory overloads all land here, so argument checks are done once; a null PDF
        // factory delegate is rejected now, while a factory that returns null fails only when a
        // PDF is opened.
        ArgumentNullException.ThrowIfNull(textDocuments);
        ArgumentNullException.ThrowIfNull(wordDocuments);
        ArgumentNullException.ThrowIfNull(pdfDocuments);
        ArgumentNullException.ThrowIfNull(htmlDocuments);
        ArgumentNullException.ThrowIfNull(emlDocuments);

        // This order becomes the public Adapters order; Markdown and PlainText share one text
        // service through two adapters.
        return new DocumentFormatAdapterRegistry(new IDocumentFormatAdapter[]
        {
            new TextDocumentFormatAdapter(DocumentFormat.Markdown, textDocuments),
            new TextDocumentFormatAdapter(DocumentFormat.PlainText, textDocuments),
            new WordDocumentFormatAdapter(wordDocuments),
            new PdfDocumentFormatAdapter(pdfDocuments),
            new HtmlDocumentFormatAdapter(htmlDocuments),
            new EmlDocumentFormatAdapter(emlDocuments)
        });
    }
}
