/*
 * Contract for a disposable PDF editing session that exposes page descriptors, renders a page to a
 * WPF bitmap at a given pixel width, and lists a page's text objects; its default method combines
 * these into a page text layout.
 */
using System.Windows.Media.Imaging;

namespace CalleVia.Pdf;

public interface IPdfEditorWorkspace : IAsyncDisposable
{
    Guid CacheIdentity { get; }

    IReadOnlyList<PdfEditorPageDescriptor> Pages { get; }

    Task<BitmapSource> RenderPageAsync(
        int pageIndex,
        int pixelWidth,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<PdfEditorTextObject>> GetTextObjectsAsync(
        int pageIndex,
        CancellationToken cancellationToken = default);

    async Task<PdfEditorTextLayout> GetTextLayoutAsync(
        int pageIndex,
        CancellationToken cancellationToken = default)
    {
        // Matches on each descriptor's PageIndex rather than list position, and an unknown index
        // throws before any text objects are fetched.
        PdfEditorPageDescriptor page = Pages.FirstOrDefault(candidate => candidate.PageIndex == pageIndex)
            ?? throw new ArgumentOutOfRangeException(nameof(pageIndex));
        IReadOnlyList<PdfEditorTextObject> textObjects = await GetTextObjectsAsync(pageIndex, cancellationToken)
            .ConfigureAwait(false);
        return PdfEditorTextLayoutFactory.FromTextObjects(page, textObjects);
    }
}
