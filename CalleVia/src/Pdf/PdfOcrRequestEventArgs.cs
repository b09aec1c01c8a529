/*
 * Event data asking a handler to run OCR on one encoded PNG page image with a chosen model, tagged
 * with request id, generation, page index and page id, plus a cancellation token.
 */
using CalleVia.Models;

namespace CalleVia.Pdf;

/// <summary>
/// Caller-owned request carrying encoded PNG bytes.
/// </summary>
public sealed class PdfOcrRequestEventArgs(
    Guid requestId,
    long generation,
    int pageIndex,
    Guid pageId,
    PdfOcrModel model,
    ReadOnlyMemory<byte> pngBytes,
    CancellationToken cancellationToken) : EventArgs
{
    public Guid RequestId { get; } = requestId;

    public long Generation { get; } = generation;

    public int PageIndex { get; } = pageIndex;

    public Guid PageId { get; } = pageId;

    public PdfOcrModel Model { get; } = model;

    /// <summary>
    /// ReadOnlyMemory is a view over the caller's buffer, not a copy, so handlers do not own these
    /// bytes.
    /// </summary>
    public ReadOnlyMemory<byte> PngBytes { get; } = pngBytes;

    public CancellationToken CancellationToken { get; } = cancellationToken;
}
