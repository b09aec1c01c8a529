/*
 * Defines PDF edit operation records, a validated SHA-256 fingerprint, render request and result
 * records, and the handle returned when a document is opened. The open handle keeps the bytes
 * loaded at open time and the page list fixed. Its on-disk identity (path, write time, expected
 * hash, length) can be replaced through AdoptPublishedIdentity, and every read and write of it
 * goes through one lock. Disposal runs the supplied release callback for the native document at
 * most once, whether it starts in DisposeAsync or in the finalizer, using an interlocked flag.
 */
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using PDFiumCore;

namespace CalleVia.Models;

public sealed record PdfCoverRectangleOperation(
    Guid OperationId,
    Guid PageId,
    PdfRectangle Bounds,
    PdfColor Color) : PdfPageEditOperation(OperationId, PageId);

/// <summary>
/// Reordering applies to the whole document, so it derives from PdfEditOperation rather than the
/// page-scoped base used by the cover operation.
/// </summary>
public sealed record PdfReorderPagesOperation(
    Guid OperationId,
    IReadOnlyList<Guid> PageOrder) : PdfEditOperation(OperationId);

public sealed record PdfEditGraph(IReadOnlyList<PdfEditOperation> Operations)
{
    public static PdfEditGraph Empty { get; } = new([]);
}

/// <summary>
/// A default instance skips the constructor and leaves Sha256Hex null, which is why ToString needs
/// a fallback.
/// </summary>
public readonly record struct PdfDocumentFingerprint : IEquatable<PdfDocumentFingerprint>
{
    public PdfDocumentFingerprint(string sha256Hex)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sha256Hex);
        // The length test alone would accept 64 characters that are not hex, so each character is
        // checked too.
        if (sha256Hex.Length != 64 || sha256Hex.Any(character => !Uri.IsHexDigit(character)))
        {
            throw new ArgumentException(
                "A PDF fingerprint must be a 64-character SHA-256 value.",
                nameof(sha256Hex));
        }

        // Uppercasing makes record equality ignore case, so lower-case and upper-case forms of one
        // hash compare equal.
        Sha256Hex = sha256Hex.ToUpperInvariant();
    }

    public string Sha256Hex { get; }

    public override string ToString()
    {
        return Sha256Hex ?? string.Empty;
    }
}

public sealed record PdfRenderRequest(
    int PixelWidth,
    bool RenderAnnotations = true,
    uint BackgroundArgb = 0xffffffff);

public sealed record PdfPageRenderResult(
    Guid PageId,
    int PageIndex,
    int PixelWidth,
    int PixelHeight,
    BitmapSource Image);

public sealed class PdfDocumentOpenResult : IAsyncDisposable
{
    /// <summary>
    /// These are the baseline bytes from open time and are never replaced. CopySourceBytes hands
    /// out clones, while BaselineBytes exposes this array itself.
    /// </summary>
    private readonly byte[] _sourceBytes;
    private readonly Func<Guid, ValueTask> _releaseAsync;
    private string _sourcePath;
    private DateTime _lastWriteTimeUtc;
    private string _expectedDiskSha256Hex;
    private long _publishedLength;
    /// <summary>
    /// Holds 0 until disposal starts and 1 afterwards. It is switched only through
    /// Interlocked.Exchange.
    /// </summary>
    private int _disposed;
    private readonly object _identityGate = new();

    internal PdfDocumentOpenResult(
        Guid nativeDocumentId,
        string sourcePath,
        DateTime lastWriteTimeUtc,
        byte[] sourceBytes,
        string sourceSha256Hex,
        string protectedOriginalPath,
        IReadOnlyList<PdfPageDescriptor> pages,
        PdfCompatibilityReport compatibility,
        PdfActiveContent activeContent,
        Func<Guid, ValueTask> releaseAsync)
    {
        NativeDocumentId = nativeDocumentId;
        OriginalSourcePath = sourcePath;
        ProtectedOriginalPath = protectedOriginalPath;
        _sourcePath = sourcePath;
        _lastWriteTimeUtc = lastWriteTimeUtc;
        _sourceBytes = sourceBytes;
        SourceSha256Hex = sourceSha256Hex;
        _expectedDiskSha256Hex = sourceSha256Hex;
        // Starts equal to SourceLength and drifts from it once AdoptPublishedIdentity records a
        // different published file.
        _publishedLength = sourceBytes.Length;
        // ToArray takes a snapshot, so later changes to the caller's list do not show through
        // Pages.
        Pages = new System.Collections.ObjectModel.ReadOnlyCollection<PdfPageDescriptor>(pages.ToArray());
        Compatibility = compatibility;
        ActiveContent = activeContent;
        _releaseAsync = releaseAsync;
    }

    internal Guid NativeDocumentId { get; }

    /// <summary>
    /// No copy is made here, so internal callers share the live baseline array.
    /// </summary>
    internal byte[] BaselineBytes => _sourceBytes;

    public string OriginalSourcePath { get; }

    public string ProtectedOriginalPath { get; }

    public string SourcePath
    {
        get
        {
            // Uses the same lock as AdoptPublishedIdentity, so a read never overlaps that method's
            // four writes.
            lock (_identityGate)
            {
                return _sourcePath;
            }
        }
    }

    public DateTime LastWriteTimeUtc
    {
        get
        {
            lock (_identityGate)
            {
                return _lastWriteTimeUtc;
            }
        }
    }

    public string ExpectedDiskSha256Hex
    {
        get
        {
            lock (_identityGate)
            {
                return _expectedDiskSha256Hex;
            }
        }
    }

    public long PublishedLength
    {
        get
        {
            lock (_identityGate)
            {
                return _publishedLength;
            }
        }
    }

    public long SourceLength => _sourceBytes.Length;

    public string SourceSha256Hex { get; }

    public IReadOnlyList<PdfPageDescriptor> Pages { get; }

    public PdfCompatibilityReport Compatibility { get; }

    public PdfActiveContent ActiveContent { get; }

    public bool IsDisposed => Volatile.Read(ref _disposed) != 0;

    public byte[] CopySourceBytes()
    {
        return (byte[])_sourceBytes.Clone();
    }

    public PdfPageDescriptor GetPage(int pageIndex)
    {
        ObjectDisposedException.ThrowIf(IsDisposed, this);
        // The unsigned cast covers both bounds in one test: -1 becomes 4294967295, which is never
        // below Count.
        if ((uint)pageIndex >= (uint)Pages.Count)
        {
            throw new ArgumentOutOfRangeException(nameof(pageIndex));
        }

        return Pages[pageIndex];
    }

    public async ValueTask DisposeAsync()
    {
        // Only the first caller, either this method or the finalizer, sees 0 and runs the release.
        // Repeated DisposeAsync calls skip it.
        if (Interlocked.Exchange(ref _disposed, 1) == 0)
        {
            await _releaseAsync(NativeDocumentId).ConfigureAwait(true);
        }

        // After disposal the finalizer would return early anyway; suppressing it spares the object
        // from finalization.
        GC.SuppressFinalize(this);
    }

    internal void ThrowIfDisposed()
    {
        ObjectDisposedException.ThrowIf(IsDisposed, this);
    }

    internal void AdoptPublishedIdentity(
        string path,
        DateTime lastWriteTimeUtc,
        string sha256Hex,
        long length)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        ArgumentException.ThrowIfNullOrWhiteSpace(sha256Hex);
        // Applies the same hash rule as PdfDocumentFingerprint and also rejects a zero or negative
        // length.
        if (sha256Hex.Length != 64 ||
            sha256Hex.Any(character => !Uri.IsHexDigit(character)) ||
            length <= 0)
        {
            throw new ArgumentException(
                "The published PDF identity is invalid.",
                nameof(sha256Hex));
        }

        lock (_identityGate)
        {
            // Relative paths are resolved against the current directory at the moment of adoption.
            _sourcePath = Path.GetFullPath(path);
            _lastWriteTimeUtc = lastWriteTimeUtc;
            _expectedDiskSha256Hex = sha256Hex.ToUpperInvariant();
            _publishedLength = length;
        }
    }

    ~PdfDocumentOpenResult()
    {
        // Returns early when DisposeAsync has already claimed the flag.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        try
        {
            // Copying into locals lets the work item carry a value tuple instead of capturing
            // this.
            var releaseAsync = _releaseAsync;
            var nativeDocumentId = NativeDocumentId;
            // A finalizer cannot await, so the release is queued to the thread pool. Faults inside
            // it are swallowed by the inner catch.
            ThreadPool.UnsafeQueueUserWorkItem(
                static async state =>
                {
                    try
                    {
                        await state.ReleaseAsync(state.NativeDocumentId).ConfigureAwait(false);
                    }
                    catch
                    {
                        // A finalizer cannot recover from every native teardown fault.
                    }
                },
                (ReleaseAsync: releaseAsync, NativeDocumentId: nativeDocumentId),
                preferLocal: false);
        }
        catch
        {
            // A finalizer cannot recover from a shutdown race or worker-pool failure.
        }
    }
}
