/*
 * Per-page state for a PDF editor: quarter-turn rotation, zoom-derived display size, a rendered
 * bitmap, and native and OCR text layers. Callers asking for a render at the same pixel width
 * share one job. Asking for a new width cancels the old job, and the job is also canceled when its
 * last waiter leaves before it finishes. Generation counters let late results from replaced or
 * released jobs be dropped. Text loading works the same way: the load is shared and retried after
 * cancellation or failure. Overlay consumers watch the Version counter, which is bumped on every
 * change that affects geometry or text.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using CalleVia.Infrastructure;

namespace CalleVia.Pdf;

public sealed class PdfEditorPageViewModel : ObservableObject
{
    /// <summary>
    /// Guards the text-load task, its cancellation source, the text generation and the native text
    /// lists.
    /// </summary>
    private readonly object _loadGate = new();
    /// <summary>
    /// Guards the render task, its cancellation source, its pixel width and its waiter count.
    /// </summary>
    private readonly object _renderGate = new();
    private IReadOnlyList<PdfEditorTextObject> _nativeTextObjects = Array.Empty<PdfEditorTextObject>();
    private IReadOnlyList<PdfEditorTextObject> _ocrTextObjects = Array.Empty<PdfEditorTextObject>();
    private IReadOnlyList<PdfEditorTextBlock> _nativeTextBlocks = Array.Empty<PdfEditorTextBlock>();
    private IReadOnlyList<PdfEditorTextBlock> _ocrTextBlocks = Array.Empty<PdfEditorTextBlock>();
    private Task? _textLoadTask;
    private CancellationTokenSource? _textLoadCancellation;
    private Task? _renderTask;
    private CancellationTokenSource? _renderCancellation;
    /// <summary>
    /// Pixel width the current shared render job was started for; zero when no job is tracked.
    /// </summary>
    private int _renderTaskPixelWidth;
    /// <summary>
    /// Callers currently awaiting the shared render job; when it reaches zero before the job
    /// completes, the job is canceled.
    /// </summary>
    private int _renderWaiterCount;
    /// <summary>
    /// Bumped by ReleaseTransientNativeText so that a load still in flight stores nothing when it
    /// finishes.
    /// </summary>
    private int _textLoadGeneration;
    private BitmapSource? _image;
    private bool _isRendering;
    private string? _renderError;
    private int _additionalQuarterTurns;
    private int _version;
    /// <summary>
    /// Width of the most recently started render job; RenderAsync publishes only if its own width
    /// still matches.
    /// </summary>
    private int _lastRenderWidth;
    /// <summary>
    /// Pixel width the current Image was rendered at, compared against the requested width to skip
    /// a re-render.
    /// </summary>
    private int _imageWidth;
    /// <summary>
    /// Bumped when a job starts, is released or is abandoned; a finishing job publishes its image,
    /// error or IsRendering reset only if the value is unchanged.
    /// </summary>
    private int _renderGeneration;
    private string? _textLayerError;

    internal PdfEditorPageViewModel(
        PdfEditorViewModel owner,
        PdfEditorPageDescriptor descriptor)
    {
        Owner = owner;
        Descriptor = descriptor;
    }

    internal PdfEditorViewModel Owner { get; }
    public PdfEditorPageDescriptor Descriptor { get; }
    public int PageIndex => Descriptor.PageIndex;
    public int PageNumber => Descriptor.PageNumber;
    public string AccessibleName
    {
        get
        {
            // IndexOf returns -1 once the page has left the owner's list; otherwise the position
            // is shown 1-based, so index 2 of 5 pages gives "Page 3 of 5".
            var currentPosition = Owner.Pages.IndexOf(this);
            return currentPosition < 0
                ? $"Removed page {PageNumber}"
                : $"Page {currentPosition + 1} of {Owner.PageCount}";
        }
    }

    public int AdditionalQuarterTurns
    {
        get => _additionalQuarterTurns;
        set
        {
            // Maps any integer into 0..3, negatives included: -1 becomes ((-1 % 4) + 4) % 4 = 3,
            // and 5 becomes 1.
            var normalized = ((value % 4) + 4) % 4;
            // Dependent properties and the overlay are refreshed only when the normalized value
            // actually changed.
            if (SetProperty(ref _additionalQuarterTurns, normalized))
            {
                OnPropertyChanged(nameof(EffectiveDescriptor));
                OnPropertyChanged(nameof(DisplayWidth));
                OnPropertyChanged(nameof(DisplayHeight));
                OnPropertyChanged(nameof(ImageRotation));
                InvalidateOverlay();
            }
        }
    }

    /// <summary>
    /// Copies the descriptor with the extra turns added; the sum is not wrapped, so 270 plus three
    /// turns gives 540.
    /// </summary>
    public PdfEditorPageDescriptor EffectiveDescriptor => Descriptor with
    {
        Rotation = Descriptor.Rotation + (AdditionalQuarterTurns * 90)
    };

    /// <summary>
    /// Converts PDF points (72 per inch) to WPF units (96 per inch), then applies zoom: a 612-point
    /// width at zoom 1 gives 816.
    /// </summary>
    public double DisplayWidth => EffectiveDescriptor.DisplayWidthPoints * 96d / 72d * Owner.ZoomScale;
    public double DisplayHeight => EffectiveDescriptor.DisplayHeightPoints * 96d / 72d * Owner.ZoomScale;
    /// <summary>
    /// The bitmap is always rendered unrotated, and extra turns are applied only through this
    /// transform.
    /// </summary>
    public Transform ImageRotation => AdditionalQuarterTurns == 0
        ? System.Windows.Media.Transform.Identity
        : new RotateTransform(AdditionalQuarterTurns * 90d);

    public BitmapSource? Image
    {
        get => _image;
        private set => SetProperty(ref _image, value);
    }

    public bool IsRendering
    {
        get => _isRendering;
        private set => SetProperty(ref _isRendering, value);
    }

    public string? RenderError
    {
        get => _renderError;
        private set
        {
            if (SetProperty(ref _renderError, value))
                OnPropertyChanged(nameof(HasRenderError));
        }
    }

    /// <summary>
    /// A whitespace-only message counts as no error.
    /// </summary>
    public bool HasRenderError => !string.IsNullOrWhiteSpace(RenderError);

    public string? TextLayerError
    {
        get => _textLayerError;
        private set => SetProperty(ref _textLayerError, value);
    }

    /// <summary>
    /// Native entries come first, then OCR entries; a new array is built on every read.
    /// </summary>
    public IReadOnlyList<PdfEditorTextObject> SourceTextObjects =>
        _nativeTextObjects.Concat(_ocrTextObjects).ToArray();

    public IReadOnlyList<PdfEditorTextBlock> SourceTextBlocks =>
        _nativeTextBlocks.Concat(_ocrTextBlocks).ToArray();

    public bool HasNativeTextObjects => _nativeTextObjects.Count > 0;
    public bool HasOcrTextObjects => _ocrTextObjects.Count > 0;

    public int Version
    {
        get => _version;
        private set => SetProperty(ref _version, value);
    }

    public void NotifyZoomChanged()
    {
        OnPropertyChanged(nameof(DisplayWidth));
        OnPropertyChanged(nameof(DisplayHeight));
        InvalidateOverlay();
    }

    /// <summary>
    /// Version is only a change counter; incrementing it raises PropertyChanged so overlay
    /// consumers redraw.
    /// </summary>
    public void InvalidateOverlay() => Version++;

    public void ReleaseRenderedImage()
    {
        CancellationTokenSource? cancellation;
        lock (_renderGate)
        {
            // Bumping the generation under the lock makes any in-flight RenderAsync discard its
            // bitmap and leave IsRendering alone.
            Interlocked.Increment(ref _renderGeneration);
            _renderTask = null;
            _renderTaskPixelWidth = 0;
            _renderWaiterCount = 0;
            cancellation = _renderCancellation;
            _renderCancellation = null;
        }

        // Canceled and disposed outside the lock so no cancellation callbacks run while the gate
        // is held.
        cancellation?.Cancel();
        cancellation?.Dispose();
        Image = null;
        IsRendering = false;
    }

    public void ReleaseTransientNativeText()
    {
        CancellationTokenSource? cancellation;
        lock (_loadGate)
        {
            // Only native text is dropped; OCR text is kept. The next EnsureTextLoadedAsync starts
            // a fresh load because the task is cleared.
            _textLoadGeneration++;
            _textLoadTask = null;
            cancellation = _textLoadCancellation;
            _textLoadCancellation = null;
            _nativeTextObjects = Array.Empty<PdfEditorTextObject>();
            _nativeTextBlocks = Array.Empty<PdfEditorTextBlock>();
        }

        cancellation?.Cancel();
        cancellation?.Dispose();
        Owner.OnPageTextReleased(this);
        TextLayerError = null;
        InvalidateOverlay();
    }

    public void NotifyPositionChanged()
    {
        OnPropertyChanged(nameof(AccessibleName));
    }

    internal void ApplyOcrTextObjects(IReadOnlyList<PdfEditorTextObject> textObjects)
    {
        ArgumentNullException.ThrowIfNull(textObjects);
        // Keeps only OCR entries for this page and replaces any previous OCR set entirely.
        _ocrTextObjects = textObjects
            .Where(item => item.PageIndex == PageIndex && item.Source == PdfEditorTextSource.Ocr)
            .ToArray();
        _ocrTextBlocks = PdfEditorTextLayoutFactory.FromTextObjects(
            Descriptor,
            _ocrTextObjects).Blocks;
        Owner.OnPageTextLoaded(this);
        InvalidateOverlay();
    }

    public Task EnsureTextLoadedAsync(
        CancellationToken cancellationToken,
        long activationGeneration = 0)
    {
        Task loadTask;
        lock (_loadGate)
        {
            // A successfully completed load is reused and a running one is shared. Canceled or
            // faulted loads are replaced, so a later call retries.
            if (_textLoadTask is null || _textLoadTask.IsCanceled || _textLoadTask.IsFaulted)
            {
                _textLoadCancellation?.Dispose();
                // Linked to the owner's lifetime, not to the caller's token, so closing the editor
                // stops the load but one caller giving up does not.
                _textLoadCancellation =
                    CancellationTokenSource.CreateLinkedTokenSource(Owner.LifetimeToken);
                var generation = _textLoadGeneration;
                _textLoadTask = LoadTextAsync(
                    generation,
                    _textLoadCancellation.Token);
            }
            loadTask = _textLoadTask;
        }
        // Each caller can stop waiting on its own token while the shared load keeps running.
        return loadTask.WaitAsync(cancellationToken);
    }

    public Task EnsureRenderedAsync(
        CancellationToken cancellationToken,
        long activationGeneration = 0)
    {
        // Uses the unrotated descriptor width, so changing quarter turns never forces a re-render.
        // Example: 612 points at zoom 1 and device scale 1.5 gives ceil(816 × 1.5) = 1224, then
        // the value is clamped to at least 96 and the owner's maximum.
        var pixelWidth = Math.Clamp(
            (int)Math.Ceiling(
                Descriptor.DisplayWidthPoints * 96d / 72d
                * Owner.ZoomScale * Owner.DeviceScale),
            96,
            Owner.MaximumRenderWidthPixels);

        // Fast path without the lock; the same check is repeated inside the lock.
        if (Image is not null && pixelWidth == _imageWidth)
            return Task.CompletedTask;

        Task renderTask;
        CancellationTokenSource? canceledRenderCancellation = null;
        lock (_renderGate)
        {
            if (Image is not null && pixelWidth == _imageWidth)
                return Task.CompletedTask;

            // Starts a new job when none exists, the last one finished, or the width differs;
            // otherwise this caller joins the running job.
            if (_renderTask is null || _renderTask.IsCompleted ||
                _renderTaskPixelWidth != pixelWidth)
            {
                canceledRenderCancellation = _renderCancellation;
                _renderCancellation =
                    CancellationTokenSource.CreateLinkedTokenSource(Owner.LifetimeToken);
                _renderTaskPixelWidth = pixelWidth;
                // A new job starts with no waiters; the increment below counts this caller.
                _renderWaiterCount = 0;
                _lastRenderWidth = pixelWidth;
                var generation = Interlocked.Increment(ref _renderGeneration);
                // RenderAsync runs synchronously up to its first await, so IsRendering is set
                // while the gate is still held.
                _renderTask = RenderAsync(
                    pixelWidth,
                    generation,
                    activationGeneration,
                    _renderCancellation.Token);
            }
            renderTask = _renderTask;
            _renderWaiterCount++;
        }

        // A caller asked for a different width; cancel the render that was
        // already scheduled for the old width.
        canceledRenderCancellation?.Cancel();
        canceledRenderCancellation?.Dispose();
        return WaitForRenderAsync(renderTask, cancellationToken);
    }

    private async Task WaitForRenderAsync(
        Task renderTask,
        CancellationToken cancellationToken)
    {
        try
        {
            await renderTask.WaitAsync(cancellationToken);
        }
        finally
        {
            CancellationTokenSource? abandonedRenderCancellation = null;
            lock (_renderGate)
            {
                // Bookkeeping changes only if the job this waiter joined is still the current one;
                // waiters of replaced or released jobs leave the new state alone.
                if (ReferenceEquals(_renderTask, renderTask))
                {
                    // The floor keeps the count from going negative.
                    _renderWaiterCount = Math.Max(0, _renderWaiterCount - 1);
                    if (_renderWaiterCount == 0 && !renderTask.IsCompleted)
                    {
                        Interlocked.Increment(ref _renderGeneration);
                        _renderTask = null;
                        _renderTaskPixelWidth = 0;
                        abandonedRenderCancellation = _renderCancellation;
                        _renderCancellation = null;
                    }
                }
            }

            // When the last waiter for an incomplete render exits, cancel the
            // now-unobserved render job.
            abandonedRenderCancellation?.Cancel();
            abandonedRenderCancellation?.Dispose();
        }
    }

    private async Task RenderAsync(
        int pixelWidth,
        int renderGeneration,
        long activationGeneration,
        CancellationToken renderCancellationToken)
    {
        IsRendering = true;
        RenderError = null;
        try
        {
            var rendered = await Owner.GetRenderedPageAsync(
                Descriptor,
                pixelWidth,
                renderCancellationToken);
            // The result is dropped silently if the width was superseded, the generation moved, a
            // nonzero activation is no longer current, or the job was canceled.
            if (_lastRenderWidth != pixelWidth
                || renderGeneration != Volatile.Read(ref _renderGeneration)
                || (activationGeneration > 0
                    && !Owner.IsActivationCurrent(
                        activationGeneration,
                        renderCancellationToken))
                || renderCancellationToken.IsCancellationRequested)
            {
                return;
            }
            // Freezing makes the bitmap readable from any thread.
            if (rendered.CanFreeze && !rendered.IsFrozen)
                rendered.Freeze();
            // The width is recorded before Image is raised, so the fast path sees a matching pair.
            _imageWidth = pixelWidth;
            Image = rendered;
        }
        catch (OperationCanceledException) when (renderCancellationToken.IsCancellationRequested)
        {
            // A replaced or abandoned job is not reported as a page render failure.
            throw;
        }
        catch (Exception exception)
        {
            // Other failures are reported only by the current job and are not rethrown, so the
            // task completes. A later request finds no image and a completed task, and starts a
            // new job.
            if (_lastRenderWidth == pixelWidth
                && renderGeneration == Volatile.Read(ref _renderGeneration))
            {
                RenderError = "This page could not be rendered. " + exception.Message;
            }
        }
        finally
        {
            // A superseded job must not clear IsRendering while its replacement is still running.
            if (_lastRenderWidth == pixelWidth
                && renderGeneration == Volatile.Read(ref _renderGeneration))
            {
                IsRendering = false;
            }
        }
    }

    private async Task LoadTextAsync(int generation, CancellationToken cancellationToken)
    {
        try
        {
            var layout = await Owner.Workspace.GetTextLayoutAsync(
                PageIndex,
                cancellationToken);
            var textObjects = PdfEditorTextLayoutFactory.ToTextObjects(layout);
            lock (_loadGate)
            {
                // A release that happened during the await makes this load discard its results.
                if (generation != _textLoadGeneration)
                    return;
                _nativeTextObjects = textObjects
                    .Where(item => item.PageIndex == PageIndex)
                    .ToArray();
                // Only native blocks are kept here; OCR blocks come from ApplyOcrTextObjects.
                _nativeTextBlocks = layout.Blocks
                    .Where(item => item.PageIndex == PageIndex)
                    .Where(item => item.Source == PdfEditorTextSource.Native)
                    .ToArray();
            }
            TextLayerError = null;
            Owner.OnPageTextLoaded(this);
            InvalidateOverlay();
        }
        catch (OperationCanceledException)
        {
            // Rethrown without recording an error, so the task ends canceled and
            // EnsureTextLoadedAsync starts a new load.
            throw;
        }
        catch (Exception exception)
        {
            // The message is recorded and the shared task faults, so the next
            // EnsureTextLoadedAsync call retries.
            TextLayerError = exception.Message;
            throw;
        }
    }
}
