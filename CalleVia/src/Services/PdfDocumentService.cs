/*
 * Opens, renders, inspects and saves PDFs through PDFium, and keeps every native document in a
 * dictionary keyed by a Guid minted for each open. OpenAsync reads bounded bytes, hashes them, and
 * has the shared dispatcher load the native document, describe each page, and record active
 * content and compatibility issues before returning a result that carries the Guid. Rendering and
 * text queries look that Guid up inside dispatcher work. Saving validates and prepares the edit
 * graph, writes a clone to a temporary file beside the destination, rereads and checks it, and
 * opens the new bytes as a second result. It then confirms the destination is unchanged and
 * atomically replaces it; DisposeAsync queues behind pending dispatcher work and then releases all
 * native documents.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using CalleVia.Models;
using PDFiumCore;

namespace CalleVia.Services;

public sealed partial class PdfDocumentService : IAsyncDisposable
{
    /// <summary>
    /// Raw numeric values handed to PDFium for page-object type, render flags, save flags, font
    /// type and bitmap format. The wrapper takes plain integers, so these must equal the library's
    /// own enumeration values.
    /// </summary>
    private const int PdfPageObjectText = 1;
    private const int RenderAnnotations = 0x1;
    private const int RenderLcdText = 0x2;
    private const int RenderLimitedImageCache = 0x200;
    private const ulong SaveNoIncremental = 0x0002UL;
    private const ulong SaveSubsetNewFonts = 0x0008UL;
    private const int PdfFontTrueType = 2;
    private const double MatrixAxisTolerance = 0.0001;
    private const int MaximumTextLength = 16 * 1024;
    /// <summary>
    /// The checked product is 33,554,432 bytes, so an overflowing constant fails to compile instead
    /// of wrapping.
    /// </summary>
    private const int MaximumUnicodeFontBytes = checked(32 * 1024 * 1024);
    private const double MinimumHorizontalTextScale = 0.55;
    private const double MaximumHorizontalTextScale = 4.0;
    private const double MaximumWidthTolerancePoints = 0.05;
    private const int BitmapFormatBgra = 4;

    private readonly PdfDocumentLimits _limits;
    private readonly PdfDocumentFingerprintService _fingerprints;
    private readonly PdfTextLayoutService _textLayout;
    private readonly PdfTextBlockReflowService _blockReflow;
    private readonly PdfiumDispatcher _dispatcher;
    /// <summary>
    /// A plain Dictionary, not a concurrent one. In this code it is read and written only inside
    /// work handed to the dispatcher, so keep new accesses on the dispatcher as well.
    /// </summary>
    private readonly Dictionary<Guid, NativeDocument> _nativeDocuments = new();
    /// <summary>
    /// Ordinal keys, so font keys that differ only in case are separate entries.
    /// </summary>
    private readonly ConcurrentDictionary<string, UnicodeFontAsset> _unicodeFontAssets = new(StringComparer.Ordinal);
    /// <summary>
    /// Zero while live and one once disposed. It is flipped with Interlocked.Exchange so that
    /// disposal runs once, and it is read with Volatile.Read by ThrowIfDisposed.
    /// </summary>
    private int _disposed;

    /// <summary>
    /// Awaited with the destination path after the saved file is prepared and before the baseline
    /// check and replacement. If it throws, nothing is published and the temporary file is deleted.
    /// </summary>
    internal Func<string, CancellationToken, Task>? BeforePublishAsync { get; set; }

    /// <summary>
    /// Maps a font name to a file path, or to null when there is none.
    /// </summary>
    internal Func<string, string?>? UnicodeFontPathResolver { get; set; }

    public PdfDocumentService(
        PdfDocumentLimits? limits = null,
        PdfDocumentFingerprintService? fingerprints = null)
    {
        // Defaults when no limits are given: 128 MiB of source, 512 MiB of output, and 40,000,000
        // rendered pixels, which is about an 8,000 by 5,000 bitmap.
        _limits = limits ?? new PdfDocumentLimits(
            MaxSourceBytes: 128L * 1024L * 1024L,
            MaxPageCount: 2_500,
            MaxPageDimensionPoints: 20_000.0,
            MaxRenderedPixels: 40_000_000L,
            MaxTextObjectsPerPage: 100_000,
            MaxTextBlocksPerPage: 10_000,
            MaxOutputBytes: 512L * 1024L * 1024L,
            MaxEditOperations: 1_000_000,
            MaxTextCharactersPerBlock: 20_000,
            MaxTextGlyphsPerPage: 250_000);
        _fingerprints = fingerprints ?? new PdfDocumentFingerprintService();
        _textLayout = new PdfTextLayoutService(_limits);
        // The lambda reads UnicodeFontPathResolver each time it is called, so a resolver assigned
        // after construction still reaches the reflow service.
        _blockReflow = new PdfTextBlockReflowService(
            _limits,
            fontName => UnicodeFontPathResolver?.Invoke(fontName));
        // The dispatcher is shared and is not owned here, so DisposeAsync only queues work on it
        // and never disposes it.
        _dispatcher = PdfiumDispatcher.Shared;
        // Runs after the helper services are built. Invalid limits make the constructor throw, and
        // no instance escapes.
        ValidateLimits(_limits);
    }

    /// <summary>
    /// Looks only at the extension and never at the file system. For example, "scan.PDF" is
    /// accepted even if it does not exist, while blank input is rejected.
    /// </summary>
    public bool CanOpen(string path) =>
        !string.IsNullOrWhiteSpace(path) &&
        string.Equals(Path.GetExtension(path), ".pdf", StringComparison.OrdinalIgnoreCase);

    public async Task<PdfDocumentOpenResult> OpenAsync(string path, CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();
        ArgumentException.ThrowIfNullOrWhiteSpace(path);

        // The absolute path is kept so that later PathsEqual checks in SaveCoreAsync compare full
        // paths.
        string fullPath = Path.GetFullPath(path);
        if (!File.Exists(fullPath))
            throw new FileNotFoundException("The PDF document could not be found.", fullPath);

        // UI callers never touch unmanaged PDFium.
        byte[] sourceBytes = await ReadBoundedFileAsync(
            fullPath,
            _limits.MaxSourceBytes,
            cancellationToken).ConfigureAwait(false);
        // One hash feeds both the hex identity on the result and the per-page ids built in
        // InspectPage.
        byte[] sourceHash = SHA256.HashData(sourceBytes);
        string sourceHashHex = Convert.ToHexString(sourceHash);
        // The id is created before dispatching, so the same value keys _nativeDocuments and is
        // carried on the returned result.
        Guid nativeDocumentId = Guid.NewGuid();

        NativeOpenSnapshot snapshot;
        try
        {
            snapshot = await _dispatcher.InvokeAsync(
                token => OpenNativeDocument(nativeDocumentId, sourceBytes, sourceHash, token),
                cancellationToken).ConfigureAwait(false);
        }
        catch (PdfDocumentSecurityException)
        {
            // Security rejections pass through unwrapped so callers can tell them apart from
            // ordinary parse failures.
            throw;
        }
        catch (Exception exception) when (
            exception is InvalidDataException or IOException or ExternalException or ArgumentException)
        {
            // Only parse-like failures are wrapped. Cancellation and other exceptions propagate
            // unchanged.
            throw new InvalidDataException("The PDF document could not be parsed safely.", exception);
        }

        try
        {
            // When compatibility demands a copy or the file is read-only, the source path becomes
            // the protected original. SaveCoreAsync then refuses it as a destination.
            return new PdfDocumentOpenResult(
                nativeDocumentId,
                fullPath,
                File.GetLastWriteTimeUtc(fullPath),
                sourceBytes,
                sourceHashHex,
                snapshot.Compatibility.RequiresSaveCopy || IsReadOnlyFile(fullPath) ? fullPath : null,
                snapshot.Pages,
                snapshot.Compatibility,
                snapshot.ActiveContent,
                ReleaseNativeDocumentAsync);
        }
        catch
        {
            // By this point the native document is already registered, so it is released here when
            // building the result fails.
            await ReleaseNativeDocumentAsync(nativeDocumentId).ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// The convenience overload renders annotations on a uint.MaxValue background, which is
    /// 0xFFFFFFFF, opaque white in ARGB.
    /// </summary>
    public Task<PdfPageRenderResult> RenderPageAsync(
        PdfDocumentOpenResult document,
        int pageIndex,
        int pixelWidth,
        CancellationToken cancellationToken = default) =>
        RenderPageAsync(document, pageIndex, new PdfRenderRequest(pixelWidth, true, uint.MaxValue), cancellationToken);

    public Task<PdfPageRenderResult> RenderPageAsync(
        PdfDocumentOpenResult document,
        int pageIndex,
        PdfRenderRequest request,
        CancellationToken cancellationToken = default)
    {
        // The method is not async, so these checks and the page-index and request validation below
        // throw directly to the caller instead of returning a faulted task.
        ThrowIfDisposed();
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(request);
        document.ThrowIfDisposed();

        PdfPageDescriptor page = document.GetPage(pageIndex);
        ValidateRenderRequest(page, request);

        return _dispatcher.InvokeAsync(
            token => RenderPage(document.NativeDocumentId, page, pageIndex, request, token),
            cancellationToken);
    }

    public Task<IReadOnlyList<PdfTextObjectDescriptor>> GetTextObjectsAsync(
        PdfDocumentOpenResult document,
        int pageIndex,
        CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();
        ArgumentNullException.ThrowIfNull(document);
        document.ThrowIfDisposed();
        PdfPageDescriptor page = document.GetPage(pageIndex);

        // The native-document lookup happens inside the delegate, so it runs on the dispatcher
        // rather than on the caller's thread.
        return _dispatcher.InvokeAsync(
            token => InspectTextObjects(GetNativeDocument(document.NativeDocumentId), page, token),
            cancellationToken);
    }

    public Task<PdfPageTextLayoutDescriptor> GetTextLayoutAsync(
        PdfDocumentOpenResult document,
        int pageIndex,
        CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();
        ArgumentNullException.ThrowIfNull(document);
        document.ThrowIfDisposed();
        PdfPageDescriptor page = document.GetPage(pageIndex);

        return _dispatcher.InvokeAsync(
            token => InspectTextLayout(
                GetNativeDocument(document.NativeDocumentId),
                page,
                pageIndex,
                token),
            cancellationToken);
    }

    public Task<PdfDocumentSaveResult> SaveAsync(
        PdfDocumentOpenResult document,
        PdfEditGraph graph,
        string destinationPath,
        CancellationToken cancellationToken = default)
    {
        // The opened document takes the destination as its new identity. SaveCopyAsync passes
        // false and leaves the open document pointing at its old source.
        return SaveCoreAsync(document, graph, destinationPath, adoptDestination: true, cancellationToken);
    }

    internal Task<PdfDocumentSaveResult> SaveCopyAsync(
        PdfDocumentOpenResult document,
        PdfEditGraph graph,
        string destinationPath,
        CancellationToken cancellationToken) =>
        SaveCoreAsync(document, graph, destinationPath, adoptDestination: false, cancellationToken);

    private async Task<PdfDocumentSaveResult> SaveCoreAsync(
        PdfDocumentOpenResult document,
        PdfEditGraph graph,
        string destinationPath,
        bool adoptDestination,
        CancellationToken cancellationToken)
    {
        ThrowIfDisposed();
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(graph);
        ArgumentException.ThrowIfNullOrWhiteSpace(destinationPath);
        document.ThrowIfDisposed();
        graph = CaptureEditGraph(graph);

        // Incremental writing cannot be proved against unknown active content.
        if ((document.ActiveContent & ~PdfActiveContent.CompressedObjectStreams) != PdfActiveContent.None)
        {
            throw new PdfDocumentCompatibilityException(
                "This PDF contains active content that CalleVia cannot prove safe to republish. It was not saved.");
        }

        string destination = Path.GetFullPath(destinationPath);
        // Writing over the protected original, or over the source when it is read-only, is refused
        // before any work is done.
        bool protectedSource = document.ProtectedOriginalPath is { } protectedPath &&
            PathsEqual(destination, protectedPath);
        bool readOnlySource = PathsEqual(destination, document.SourcePath) && IsReadOnlyFile(document.SourcePath);
        if (protectedSource || readOnlySource)
            throw new PdfDocumentCompatibilityException(
                "This PDF must be saved to a different path so the original remains unchanged.");

        // Yields so the caller gets the task back before graph freezing and validation run.
        await Task.Yield();
        graph = FreezeEditGraph(graph);
        ValidateEditGraph(document, graph);
        // Preparation runs on the dispatcher and returns two graphs. The canonical graph feeds the
        // fingerprint; the execution graph drives the clone and its validation, which is why it is
        // validated again.
        PreparedEditGraphs preparedGraph = await _dispatcher.InvokeAsync(
            token => PrepareEditGraphs(document, graph, token),
            cancellationToken).ConfigureAwait(false);
        graph = preparedGraph.CanonicalGraph;
        PdfEditGraph executionGraph = preparedGraph.ExecutionGraph;
        ValidateEditGraph(document, executionGraph);

        // Captured before anything is written, so EnsureDestinationUnchangedAsync can later detect
        // another writer touching the destination in the meantime.
        DestinationBaseline destinationBaseline = await CaptureDestinationBaselineAsync(
            document,
            destination,
            cancellationToken).ConfigureAwait(false);
        string directory = Path.GetDirectoryName(destination) ?? throw new InvalidOperationException(
            "The selected PDF path has no parent directory.");
        Directory.CreateDirectory(directory);

        // The temporary file sits in the destination's own directory, so File.Replace and
        // File.Move stay on one volume. The Guid keeps concurrent saves from colliding.
        string temporaryPath = Path.Combine(
            directory,
            $".{Path.GetFileName(destination)}.{Guid.NewGuid():N}.tmp");
        // The fingerprint comes from the canonical graph, not from the execution graph that was
        // actually written.
        PdfDocumentFingerprint savedFingerprint = _fingerprints.Compute(graph);
        PdfDocumentOpenResult? preparedDocument = null;
        bool published = false;

        try
        {
            await _dispatcher.InvokeAsync(
                token =>
                {
                    // The boolean exists only because InvokeAsync needs a result type.
                    SaveClone(document, graph, executionGraph, temporaryPath, token);
                    return true;
                },
                cancellationToken).ConfigureAwait(false);

            cancellationToken.ThrowIfCancellationRequested();
            // The saved file is reread under MaxOutputBytes. Its hash and every later check use
            // these exact bytes, which also become the new identity.
            byte[] savedBytes = await ReadBoundedFileAsync(
                temporaryPath,
                _limits.MaxOutputBytes,
                cancellationToken).ConfigureAwait(false);
            string savedHash = Convert.ToHexString(SHA256.HashData(savedBytes));
            PdfSaveFidelityStatus fidelityStatus = await _dispatcher.InvokeAsync(
                token => ValidateSavedClone(savedBytes, document, executionGraph, token),
                cancellationToken).ConfigureAwait(false);

            // Publication must never discard a committed document identity.
            // Prepare the post-save handle before atomically replacing and
            // adopting the destination; failed prepare leaves Save As retryable.
            preparedDocument = await PrepareOpenResultAsync(
                    destination,
                    savedBytes,
                    document.ProtectedOriginalPath,
                    cancellationToken)
                .ConfigureAwait(false);
            // The hook runs after the new handle is prepared but before the destination check, so
            // a hook that changes the destination will be caught by that check.
            if (BeforePublishAsync is { } beforePublish)
            {
                await beforePublish(destination, cancellationToken).ConfigureAwait(false);
            }
            await EnsureDestinationUnchangedAsync(
                    destination,
                    destinationBaseline,
                    cancellationToken)
                .ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();

            // Replace is used when the destination exists and Move when it does not. Move throws
            // if a file appeared at the destination in between, so nothing is overwritten
            // unchecked.
            if (File.Exists(destination))
            {
                File.Replace(
                    temporaryPath,
                    destination,
                    destinationBackupFileName: null);
            }
            else
            {
                File.Move(temporaryPath, destination);
            }
            // Set immediately after the atomic step. From here on, the finally block must keep
            // preparedDocument even if later steps fail.
            published = true;
            // A failed metadata read after publication falls back to the current time, so a
            // committed save is not reported as failed.
            DateTime savedWriteTime = GetPublishedWriteTimeOrFallback(destination);
            long savedLength = savedBytes.Length;
            if (adoptDestination)
            {
                document.AdoptPublishedIdentity(
                    destination,
                    savedWriteTime,
                    savedHash,
                    savedLength);
            }
            // The returned handle always takes the published identity, even for a copy where the
            // original document keeps its own.
            preparedDocument.AdoptPublishedIdentity(
                destination,
                savedWriteTime,
                savedHash,
                savedLength);

            return new PdfDocumentSaveResult(
                destination,
                savedWriteTime,
                savedLength,
                savedFingerprint,
                fidelityStatus,
                preparedDocument);
        }
        finally
        {
            // Once atomic replacement succeeds, the published destination owns
            // the committed source. Never release the post-save handle as a
            // cleanup path for a late notification, metadata, or I/O failure.
            if (!published && preparedDocument is not null)
                await preparedDocument.DisposeAsync().ConfigureAwait(false);

            // After a successful Replace or Move the temporary path no longer exists. This cleanup
            // therefore removes only files left by failed or cancelled saves.
            if (File.Exists(temporaryPath))
            {
                try
                {
                    File.Delete(temporaryPath);
                }
                catch (IOException)
                {
                    // Best-effort cleanup never hides the committed result.
                }
                catch (UnauthorizedAccessException)
                {
                    // Best-effort cleanup never hides the committed result.
                }
            }
        }
    }

    public async ValueTask DisposeAsync()
    {
        // A second call returns at once, even while the first disposal is still waiting on the
        // dispatcher.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
            return;

        // Queue behind all render/save work before releasing native handles.
        await _dispatcher.InvokeAsync(
            _ =>
            {
                // Runs with CancellationToken.None so that release of native handles cannot be
                // cancelled part way.
                foreach (NativeDocument document in _nativeDocuments.Values)
                    document.Dispose();

                _nativeDocuments.Clear();
                return true;
            },
            CancellationToken.None).ConfigureAwait(false);
    }

    private void ThrowIfDisposed() =>
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);

    /// <summary>
    /// Opens freshly saved bytes as a new native document. Unlike OpenAsync, it does not wrap parse
    /// failures, and its write time begins as DateTime.MinValue until AdoptPublishedIdentity sets
    /// the published one.
    /// </summary>
    private async Task<PdfDocumentOpenResult> PrepareOpenResultAsync(
        string path,
        byte[] sourceBytes,
        string? protectedOriginalPath,
        CancellationToken cancellationToken)
    {
        byte[] sourceHash = SHA256.HashData(sourceBytes);
        Guid nativeDocumentId = Guid.NewGuid();
        NativeOpenSnapshot snapshot = await _dispatcher.InvokeAsync(
            token => OpenNativeDocument(nativeDocumentId, sourceBytes, sourceHash, token),
            cancellationToken).ConfigureAwait(false);
        try
        {
            return new PdfDocumentOpenResult(
                nativeDocumentId,
                path,
                DateTime.MinValue,
                sourceBytes,
                Convert.ToHexString(sourceHash),
                protectedOriginalPath,
                snapshot.Pages,
                snapshot.Compatibility,
                snapshot.ActiveContent,
                ReleaseNativeDocumentAsync);
        }
        catch
        {
            // As in OpenAsync, a registered native document is released if the result cannot be
            // built.
            await ReleaseNativeDocumentAsync(nativeDocumentId).ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// Converts only I/O and access errors into the current UTC time. Any other exception still
    /// propagates.
    /// </summary>
    private static DateTime GetPublishedWriteTimeOrFallback(string path)
    {
        try
        {
            return File.GetLastWriteTimeUtc(path);
        }
        catch (IOException)
        {
            return DateTime.UtcNow;
        }
        catch (UnauthorizedAccessException)
        {
            return DateTime.UtcNow;
        }
    }

    private NativeOpenSnapshot OpenNativeDocument(
        Guid nativeDocumentId,
        byte[] sourceBytes,
        byte[] sourceHash,
        CancellationToken cancellationToken)
    {
        var nativeDocument = NativeDocument.Open(nativeDocumentId, sourceBytes, retainBytes: true);
        try
        {
            EnsureUnencrypted(nativeDocument.Handle);
            // A zero or negative count, which includes PDFium's error results, or a count above
            // the limit is rejected. With the defaults, 2,501 pages fails and 2,500 passes.
            int pageCount = fpdfview.FPDF_GetPageCount(nativeDocument.Handle);
            if (pageCount <= 0 || pageCount > _limits.MaxPageCount)
                throw new PdfDocumentSecurityException(
                    $"The PDF page count is outside the supported 1-{_limits.MaxPageCount:N0} range.");

            PdfPageDescriptor[] pages = new PdfPageDescriptor[pageCount];
            for (int pageIndex = 0; pageIndex < pageCount; pageIndex++)
            {
                // Cancellation is checked between pages, so long documents stop promptly. The
                // finally-style catch below still disposes the native document.
                cancellationToken.ThrowIfCancellationRequested();
                pages[pageIndex] = InspectPage(nativeDocument.Handle, sourceHash, pageIndex);
            }

            PdfActiveContent activeContent = InspectActiveContent(nativeDocument.Handle, sourceBytes);
            PdfCompatibilityReport compatibility = BuildCompatibility(nativeDocument.Handle, activeContent);
            // The document is registered only after every page and audit succeeded. A failure
            // earlier, or a duplicate key in Add, disposes the native document instead.
            nativeDocument.Pages = pages;
            _nativeDocuments.Add(nativeDocumentId, nativeDocument);
            return new NativeOpenSnapshot(pages, compatibility, activeContent);
        }
        catch
        {
            nativeDocument.Dispose();
            throw;
        }
    }

    private PdfPageDescriptor InspectPage(FpdfDocumentT document, byte[] sourceHash, int pageIndex)
    {
        // A null page handle becomes InvalidDataException, which OpenAsync wraps as a parse
        // failure.
        FpdfPageT page = fpdfview.FPDF_LoadPage(document, pageIndex) ??
            throw new InvalidDataException($"PDF page {pageIndex + 1} could not be loaded.");
        try
        {
            PdfRectangle bounds = GetBoundingBox(page);
            PdfRectangle mediaBox = GetMediaBox(page, bounds);
            PdfRectangle cropBox = GetCropBox(page, bounds);
            ValidatePageBox(mediaBox, pageIndex, "media");
            ValidatePageBox(cropBox, pageIndex, "crop");

            // The raw PDFium rotation is normalized before it is stored on the descriptor.
            int rotation = NormalizeRotation(fpdf_edit.FPDFPageGetRotation(page));
            PdfTextLayerKind textLayer = InspectTextLayer(page);
            // The page id depends only on the source hash and the page index.
            Guid identity = _fingerprints.CreatePageId(sourceHash, pageIndex);
            return new PdfPageDescriptor(identity, pageIndex, mediaBox, cropBox, rotation, textLayer);
        }
        finally
        {
            // The page is closed in finally, so failed box validation does not leak the page
            // handle.
            fpdfview.FPDF_ClosePage(page);
        }
    }

    /// <summary>
    /// Classifies a page by its PDFium text layer. No text page gives Unknown, one or more
    /// characters gives Native, and zero characters gives ImageOnly, which also covers blank pages.
    /// </summary>
    private static PdfTextLayerKind InspectTextLayer(FpdfPageT page)
    {
        FpdfTextpageT? textPage = fpdf_text.FPDFTextLoadPage(page);
        if (textPage is null)
            return PdfTextLayerKind.Unknown;
        try
        {
            int charCount = fpdf_text.FPDFTextCountChars(textPage);
            return charCount > 0 ? PdfTextLayerKind.Native : PdfTextLayerKind.ImageOnly;
        }
        finally
        {
            fpdf_text.FPDFTextClosePage(textPage);
        }
    }

    private PdfActiveContent InspectActiveContent(
        FpdfDocumentT document,
        ReadOnlySpan<byte> sourceBytes)
    {
        PdfActiveContent activeContent = PdfActiveContent.None;
        // For each count, a negative value is PDFium's failure signal and aborts the open, while a
        // positive value sets the matching flag.
        int javaScriptCount = fpdf_javascript.FPDFDocGetJavaScriptActionCount(document);
        if (javaScriptCount < 0)
            throw new InvalidDataException("PDF JavaScript metadata could not be inspected.");
        if (javaScriptCount > 0)
            activeContent |= PdfActiveContent.JavaScript;

        int attachmentCount = fpdf_attachment.FPDFDocGetAttachmentCount(document);
        if (attachmentCount < 0)
            throw new InvalidDataException("PDF attachment metadata could not be inspected.");
        if (attachmentCount > 0)
            activeContent |= PdfActiveContent.Attachments;

        int signatureCount = fpdf_signature.FPDF_GetSignatureCount(document);
        if (signatureCount < 0)
            throw new InvalidDataException("PDF signature metadata could not be inspected.");
        if (signatureCount > 0)
            activeContent |= PdfActiveContent.DigitalSignatures;

        // PDFium form types: 1 is AcroForm, 2 and 3 are the XFA variants, and 0 adds nothing.
        int formType = fpdf_formfill.FPDF_GetFormType(document);
        if (formType == 1)
            activeContent |= PdfActiveContent.AcroForm;
        else if (formType is 2 or 3)
            activeContent |= PdfActiveContent.Xfa;

        // A raw byte scan adds flags that the PDFium queries above do not report.
        activeContent |= InspectRawActiveContent(sourceBytes);

        return activeContent;
    }

    /// <summary>
    /// Each detected condition adds one issue, and any issue at all makes the state
    /// SaveCopyRequired. For example, a signed file gets a Security issue, and OpenAsync then
    /// protects its original path.
    /// </summary>
    private static PdfCompatibilityReport BuildCompatibility(
        FpdfDocumentT document,
        PdfActiveContent activeContent)
    {
        List<PdfCompatibilityIssue> issues = [];
        // A zero return means PDFium had to rebuild the cross-reference table while loading.
        if (fpdfview.FPDF_DocumentHasValidCrossReferenceTable(document) == 0)
        {
            issues.Add(new PdfCompatibilityIssue(
                "rebuilt-cross-reference",
                "The PDF required cross-reference repair and must be saved as a compatible copy.",
                PdfCompatibilityIssueSeverity.LossRisk));
        }

        if (activeContent.HasFlag(PdfActiveContent.DigitalSignatures))
        {
            issues.Add(new PdfCompatibilityIssue(
                "digital-signatures",
                "Editing invalidates existing PDF signatures, so the original must remain unchanged.",
                PdfCompatibilityIssueSeverity.Security));
        }
        if (activeContent.HasFlag(PdfActiveContent.JavaScript))
        {
            issues.Add(new PdfCompatibilityIssue(
                "javascript",
                "Embedded PDF JavaScript is kept inert and requires saving to a compatible copy.",
                PdfCompatibilityIssueSeverity.Security));
        }
        if (activeContent.HasFlag(PdfActiveContent.Attachments))
        {
            issues.Add(new PdfCompatibilityIssue(
                "attachments",
                "Embedded attachments are not edited and require saving to a compatible copy.",
                PdfCompatibilityIssueSeverity.LossRisk));
        }
        if (activeContent.HasFlag(PdfActiveContent.AcroForm))
        {
            issues.Add(new PdfCompatibilityIssue(
                "acroform",
                "Interactive form behavior is not executed and requires saving to a compatible copy.",
                PdfCompatibilityIssueSeverity.LossRisk));
        }
        if (activeContent.HasFlag(PdfActiveContent.Xfa))
        {
            issues.Add(new PdfCompatibilityIssue(
                "xfa",
                "XFA behavior is unsupported and requires saving to a compatible copy.",
                PdfCompatibilityIssueSeverity.Security));
        }
        if (activeContent.HasFlag(PdfActiveContent.OpenAction))
        {
            issues.Add(new PdfCompatibilityIssue(
                "open-action",
                "The PDF contains an inert document-open action and must be saved as a compatible copy.",
                PdfCompatibilityIssueSeverity.Security));
        }
        if (activeContent.HasFlag(PdfActiveContent.AdditionalActions))
        {
            issues.Add(new PdfCompatibilityIssue(
                "additional-actions",
                "The PDF contains inert automatic actions and must be saved as a compatible copy.",
                PdfCompatibilityIssueSeverity.Security));
        }
        if (activeContent.HasFlag(PdfActiveContent.LaunchActions))
        {
            issues.Add(new PdfCompatibilityIssue(
                "launch-action",
                "The PDF contains an inert file-launch action and must be saved as a compatible copy.",
                PdfCompatibilityIssueSeverity.Security));
        }
        if (activeContent.HasFlag(PdfActiveContent.RichMedia))
        {
            issues.Add(new PdfCompatibilityIssue(
                "rich-media",
                "Rich-media content is not activated and requires saving to a compatible copy.",
                PdfCompatibilityIssueSeverity.Security));
        }
        if (activeContent.HasFlag(PdfActiveContent.ThreeDimensionalContent))
        {
            issues.Add(new PdfCompatibilityIssue(
                "3d-content",
                "3D PDF content is not activated and requires saving to a compatible copy.",
                PdfCompatibilityIssueSeverity.Security));
        }
        if (activeContent.HasFlag(PdfActiveContent.CompressedObjectStreams))
        {
            issues.Add(new PdfCompatibilityIssue(
                "compressed-object-streams",
                "Compressed PDF object streams prevent a complete inert-action audit in this release.",
                PdfCompatibilityIssueSeverity.Security));
        }

        return new PdfCompatibilityReport(
            issues.Count == 0 ? PdfCompatibilityState.Editable : PdfCompatibilityState.SaveCopyRequired,
            issues.AsReadOnly());
    }

    private PdfPageRenderResult RenderPage(
        Guid nativeDocumentId,
        PdfPageDescriptor descriptor,
        int pageIndex,
        PdfRenderRequest request,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        NativeDocument nativeDocument = GetNativeDocument(nativeDocumentId);
        // The height comes from the requested width and the page geometry, so the aspect ratio is
        // kept.
        int pixelHeight = CalculatePixelHeight(descriptor, request.PixelWidth);
        // Pages are loaded by their source index from the descriptor, not by the caller's index,
        // which is used only in messages and the result.
        FpdfPageT page = fpdfview.FPDF_LoadPage(nativeDocument.Handle, descriptor.SourceIndex) ??
            throw new InvalidDataException($"PDF page {pageIndex + 1} could not be loaded for rendering.");
        // Starts as null so the finally block destroys only a bitmap that was actually created.
        FpdfBitmapT? bitmap = null;
        try
        {
            bitmap = fpdfview.FPDFBitmapCreateEx(
                request.PixelWidth,
                pixelHeight,
                BitmapFormatBgra,
                IntPtr.Zero,
                0) ?? throw new OutOfMemoryException("PDFium could not allocate the requested page bitmap.");
            // The background fill must succeed first, because rendering draws over whatever the
            // buffer holds.
            if (fpdfview.FPDFBitmapFillRect(
                    bitmap,
                    0,
                    0,
                    request.PixelWidth,
                    pixelHeight,
                    request.BackgroundArgb) == 0)
            {
                throw new InvalidDataException("PDFium could not initialize the page bitmap.");
            }

            int flags = RenderLcdText | RenderLimitedImageCache;
            if (request.RenderAnnotations)
                flags |= RenderAnnotations;

            // An extra rotation of zero is passed, so the output follows the page's own
            // orientation.
            fpdfview.FPDF_RenderPageBitmap(
                bitmap,
                page,
                start_x: 0,
                start_y: 0,
                size_x: request.PixelWidth,
                size_y: pixelHeight,
                rotate: 0,
                flags: flags);
            cancellationToken.ThrowIfCancellationRequested();

            IntPtr buffer = fpdfview.FPDFBitmapGetBuffer(bitmap);
            int stride = fpdfview.FPDFBitmapGetStride(bitmap);
            // Each row needs four bytes per pixel, so a width of 1,000 needs a stride of at least
            // 4,000. The checked arithmetic rejects sizes that would overflow an int.
            int minimumRowBytes = checked(request.PixelWidth * 4);
            int bufferLength = checked(stride * pixelHeight);
            if (buffer == IntPtr.Zero || stride < minimumRowBytes || bufferLength <= 0)
                throw new InvalidDataException("PDFium returned an invalid page bitmap.");

            // The returned source intentionally owns a managed copy. The native
            // bitmap remains within this dispatcher-owned render operation.
            var source = BitmapSource.Create(
                request.PixelWidth,
                pixelHeight,
                96.0,
                96.0,
                PixelFormats.Bgra32,
                palette: null,
                buffer,
                bufferLength,
                stride);
            // Freezing makes the WPF bitmap read-only and usable from threads other than the
            // dispatcher's.
            source.Freeze();
            return new PdfPageRenderResult(
                descriptor.Id,
                pageIndex,
                request.PixelWidth,
                pixelHeight,
                source);
        }
        finally
        {
            // The bitmap is destroyed before the page is closed. Both happen even when rendering
            // or validation throws.
            if (bitmap is not null)
                fpdfview.FPDFBitmapDestroy(bitmap);
            fpdfview.FPDF_ClosePage(page);
        }
    }
}
