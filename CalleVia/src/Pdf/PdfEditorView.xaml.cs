/*
 * Hosts a WPF PDF editor that passes toolbar, keyboard and command actions to a PdfEditorViewModel
 * built around an attached workspace. It keeps toolbar state and accessibility announcements in
 * step with that view model. Almost every edit, zoom, navigation or OCR action first commits any
 * inline text editor found in the page list, and gives up if that commit is refused. Activation
 * runs once the control is both loaded and attached. A generation counter and a cancellation
 * source let an unload or a newer activation mark older work as stale. OCR renders the current
 * page to PNG and hands it to OcrRequested subscribers. Results are accepted through
 * ApplyOcrResult only while the request's generation, page and model still match, and are then
 * mapped from a 0-1000 box space into page text objects.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using CalleVia.Editor;
using CalleVia.Models;
using CalleVia.Services;

namespace CalleVia.Pdf;

public partial class PdfEditorView : UserControl, IAsyncDisposable
{
    /// <summary>
    /// Debounce timer for a sharp re-render after zooming. ScheduleSharpRender restarts it, so only
    /// the last of several quick zoom steps leads to RefreshCurrentRender.
    /// </summary>
    private readonly DispatcherTimer _zoomRenderTimer;
    private PdfEditorViewModel? _viewModel;
    /// <summary>
    /// Task of the most recent activation. While it is null, Initialization reports an already
    /// completed task.
    /// </summary>
    private Task? _initialization;
    private bool _loaded;
    /// <summary>
    /// Set after the first successful InitializeAsync. Later activations, after an unload and a
    /// reload, call RehydrateActiveViewAsync instead.
    /// </summary>
    private bool _hasInitialized;
    private CancellationTokenSource? _activationCancellation;
    /// <summary>
    /// Incremented by both activation and unload, so the view model can tell through
    /// IsActivationCurrent whether work belongs to the newest activation.
    /// </summary>
    private long _activationGeneration;
    private bool _disposed;
    private CancellationTokenSource? _ocrRequestCancellation;
    /// <summary>
    /// Stamps each OCR request. Only the request holding the newest value may change busy status or
    /// clear _activeOcrPageId.
    /// </summary>
    private long _ocrRequestGeneration;
    /// <summary>
    /// Page id of the OCR request in flight, or null when there is none. ViewModel_StateChanged
    /// compares it with the current page.
    /// </summary>
    private Guid? _activeOcrPageId;
    /// <summary>
    /// Last "Page X of Y" string announced, so the live region fires only when that text really
    /// changes.
    /// </summary>
    private string _lastAnnouncedPageStatus = string.Empty;

    /// <summary>
    /// Builds the control without a workspace. Most public members then throw through
    /// RequireViewModel until AttachWorkspace runs.
    /// </summary>
    public PdfEditorView()
    {
        InitializeComponent();
        _zoomRenderTimer = new DispatcherTimer(DispatcherPriority.Background)
        {
            Interval = TimeSpan.FromMilliseconds(120)
        };
        // The tick stops the timer first, which makes it one-shot. For example, three zoom steps
        // 50 ms apart give a single refresh 120 ms after the last step.
        _zoomRenderTimer.Tick += (_, _) =>
        {
            _zoomRenderTimer.Stop();
            _viewModel?.RefreshCurrentRender();
        };
        // Installed here so Find, Undo, Redo, clipboard and Select All routes exist before
        // attaching. Their CanExecute handlers re-read inline editor and view model state on every
        // query.
        ConfigureCommandBindings();
    }

    /// <summary>
    /// Attaches at once. ownsWorkspace is passed on to the view model unchanged.
    /// </summary>
    public PdfEditorView(IPdfEditorWorkspace workspace, bool ownsWorkspace = false) : this()
    {
        AttachWorkspace(workspace, ownsWorkspace);
    }

    /// <summary>
    /// Wraps an opened document in a new PdfDocumentWorkspace that this view owns, and hands
    /// ownsDocument to that workspace.
    /// </summary>
    public PdfEditorView(
        PdfDocumentService service,
        PdfDocumentOpenResult document,
        bool ownsDocument = true) : this(new PdfDocumentWorkspace(service, document, ownsDocument), ownsWorkspace: true)
    {
    }

    public IPdfEditorWorkspace? Workspace => _viewModel?.Workspace;

    /// <summary>
    /// Null when the attached workspace is any other IPdfEditorWorkspace implementation.
    /// CreateEditGraph requires this type.
    /// </summary>
    public PdfDocumentWorkspace? DocumentWorkspace => _viewModel?.Workspace as PdfDocumentWorkspace;

    public bool IsDirty => _viewModel?.IsDirty ?? false;

    /// <summary>
    /// An active inline editor's undo history counts first. The command is available if either the
    /// inline editor or the view model can undo.
    /// </summary>
    public bool CanUndo => GetActiveInlineSurface()?.CanUndoInline == true || _viewModel?.CanUndo == true;

    public bool CanRedo => GetActiveInlineSurface()?.CanRedoInline == true || _viewModel?.CanRedo == true;

    public bool IsBusy => _viewModel?.IsBusy ?? false;

    /// <summary>
    /// Before attaching, and after disposal clears the view model, these members return fixed
    /// defaults such as "Not initialized", page 0 of 0 and 100 percent zoom.
    /// </summary>
    public string StatusText => _viewModel?.StatusText ?? "Not initialized";

    public int CurrentPageNumber => _viewModel?.CurrentPageNumber ?? 0;

    public int PageCount => _viewModel?.PageCount ?? 0;

    public int ZoomPercent => _viewModel?.ZoomPercent ?? 100;

    public PdfEditorTextObject? Selection => _viewModel?.Selection;

    public PdfEditorTextBlock? SelectedTextBlock => _viewModel?.SelectedTextBlock;

    /// <summary>
    /// Hosts can await this to observe activation failures, because the Loaded handler swallows
    /// them.
    /// </summary>
    public Task Initialization => _initialization ?? Task.CompletedTask;

    public event EventHandler<PdfEditorStateChangedEventArgs>? StateChanged;

    public event EventHandler? FindRequested;

    public event PdfOcrRequestedEventHandler? OcrRequested;

    /// <summary>
    /// Only one workspace can ever be attached. The subscriptions made here are removed in
    /// DisposeAsync before the view model is disposed.
    /// </summary>
    public void AttachWorkspace(IPdfEditorWorkspace workspace, bool ownsWorkspace = false)
    {
        ArgumentNullException.ThrowIfNull(workspace);
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (_viewModel is not null)
        {
            throw new InvalidOperationException("A PDF workspace is already attached to this editor.");
        }

        _viewModel = new PdfEditorViewModel(workspace, ownsWorkspace);
        _viewModel.StateChanged += ViewModel_StateChanged;
        _viewModel.NavigateRequested += ViewModel_NavigateRequested;
        _viewModel.PropertyChanged += ViewModel_PropertyChanged;
        DataContext = _viewModel;
        // The empty placeholder is chosen from the page count at attach time.
        EmptyPanel.Visibility = _viewModel.PageCount == 0 ? Visibility.Visible : Visibility.Collapsed;
        SynchronizeUi();
        // If the control is already loaded, activation starts now; otherwise the Loaded handler
        // starts it. Errors from this task surface only through Initialization.
        if (_loaded)
        {
            _initialization = ActivateAttachedWorkspaceAsync();
        }
    }

    /// <summary>
    /// Commits inline text editors first and then any pending block edit, so the snapshot includes
    /// unsaved typing. If either step refuses, the thrown message is the view model's current
    /// StatusText.
    /// </summary>
    public PdfEditorEditSnapshot CreateEditSnapshot()
    {
        var viewModel = RequireViewModel();
        if (!CommitActiveTextEditors() || !viewModel.CommitPendingBlockEdit())
        {
            throw new InvalidOperationException(viewModel.StatusText);
        }

        return viewModel.CreateEditSnapshot();
    }

    /// <summary>
    /// Builds the snapshot through CreateEditSnapshot, so the same commit rules and failures apply.
    /// </summary>
    public PdfEditGraph CreateEditGraph()
    {
        var workspace = DocumentWorkspace ?? throw new InvalidOperationException(
            "The attached workspace is not backed by PdfDocumentService.");
        return workspace.CreateEditGraph(CreateEditSnapshot());
    }

    public void MarkSaved()
    {
        RequireViewModel().MarkSaved();
    }

    public void MarkSaved(PdfEditorEditSnapshot savedSnapshot)
    {
        RequireViewModel().MarkSaved(savedSnapshot);
    }

    /// <summary>
    /// Tries the inline editor's undo first. Document-level undo runs only when no inline editor is
    /// active or the inline editor reported nothing to undo.
    /// </summary>
    public bool Undo()
    {
        return GetActiveInlineSurface()?.UndoInline() == true || RequireViewModel().Undo();
    }

    public bool Redo()
    {
        return GetActiveInlineSurface()?.RedoInline() == true || RequireViewModel().Redo();
    }

    /// <summary>
    /// All zoom methods follow one pattern. They commit inline edits and abandon the zoom if that
    /// fails, so the edit stays open. Otherwise they change the zoom and restart the debounce timer
    /// for a sharp render.
    /// </summary>
    public void ZoomIn()
    {
        if (!CommitActiveTextEditors())
        {
            return;
        }

        RequireViewModel().ZoomIn();
        ScheduleSharpRender();
    }

    public void ZoomOut()
    {
        if (!CommitActiveTextEditors())
        {
            return;
        }

        RequireViewModel().ZoomOut();
        ScheduleSharpRender();
    }

    public void ResetZoom()
    {
        if (!CommitActiveTextEditors())
        {
            return;
        }

        RequireViewModel().ResetZoom();
        ScheduleSharpRender();
    }

    public void SetZoom(int percent)
    {
        if (!CommitActiveTextEditors())
        {
            return;
        }

        RequireViewModel().SetZoom(percent);
        ScheduleSharpRender();
    }

    /// <summary>
    /// Navigation is skipped without notice when an inline edit cannot be committed.
    /// </summary>
    public void NavigateToPage(int pageNumber)
    {
        if (CommitActiveTextEditors())
        {
            RequireViewModel().NavigateToPage(pageNumber);
        }
    }

    /// <summary>
    /// FindRequested lets the host open its own find UI. It fires only after inline edits commit.
    /// </summary>
    public void OpenFind()
    {
        if (!CommitActiveTextEditors())
        {
            return;
        }

        FindRequested?.Invoke(this, EventArgs.Empty);
    }

    internal ValueTask<DocumentSearchBatch> SearchDocumentAsync(
        DocumentSearchRequest request,
        CancellationToken cancellationToken = default)
    {
        return RequireViewModel().SearchDocumentAsync(request, cancellationToken);
    }

    /// <summary>
    /// Unlike the plain navigation methods, a refused commit is reported back as an Unavailable
    /// result with a message. ConfigureAwait(true) keeps the continuation on the dispatcher thread
    /// that owns the view.
    /// </summary>
    internal async ValueTask<DocumentSearchNavigationResult> NavigateToDocumentSearchHitAsync(
        DocumentSearchHit hit,
        CancellationToken cancellationToken = default)
    {
        if (!CommitActiveTextEditors())
        {
            return DocumentSearchNavigationResult.Unavailable(
                "Finish or cancel the active PDF text edit before navigating to a search result.");
        }

        return await RequireViewModel().NavigateToDocumentSearchHitAsync(hit, cancellationToken).ConfigureAwait(true);
    }

    internal void ClearDocumentSearch()
    {
        _viewModel?.ClearDocumentSearch();
    }

    internal void PresentDocumentSearchHighlights(IReadOnlyList<DocumentSearchHit> hits)
    {
        RequireViewModel().PresentDocumentSearchHighlights(hits);
    }

    /// <summary>
    /// Throws, instead of capturing a partial state, while the view model is busy or while an edit
    /// cannot be committed. Otherwise DocumentConversionSource.FromPdfAsync captures the view
    /// model's text.
    /// </summary>
    internal Task<DocumentConversionSource> CaptureConversionTextAsync(CancellationToken cancellationToken)
    {
        var viewModel = RequireViewModel();
        if (viewModel.IsBusy || !CommitActiveTextEditors() || !viewModel.CommitPendingBlockEdit())
        {
            throw new InvalidOperationException("Finish the current PDF edit before converting this document.");
        }

        return DocumentConversionSource.FromPdfAsync(viewModel, cancellationToken);
    }

    /// <summary>
    /// Any active inline editor blocks replacement. Only when there is none does the view model
    /// decide.
    /// </summary>
    internal string ReplaceUnavailableReason(DocumentSearchHit hit)
    {
        return GetActiveInlineSurface() is null
            ? RequireViewModel().ReplaceUnavailableReason(hit)
            : "Finish the active PDF text edit before replacing a search match.";
    }

    internal DocumentReplaceResult ReplaceDocumentSearchHit(
        string query,
        string replacement,
        DocumentSearchHit hit)
    {
        // With an inline editor active, no replacement is attempted and a result carrying the same
        // message is returned.
        return GetActiveInlineSurface() is null
            ? RequireViewModel().ReplaceDocumentSearchHit(query, replacement, hit)
            : new DocumentReplaceResult(0, 1, "Finish the active PDF text edit before replacing a search match.");
    }

    public void FindNext()
    {
        if (CommitActiveTextEditors())
        {
            RequireViewModel().FindNext();
        }
    }

    public void FindPrevious()
    {
        if (CommitActiveTextEditors())
        {
            RequireViewModel().FindPrevious();
        }
    }

    /// <summary>
    /// A selected text block is deleted through its page surface, so its page is found, made
    /// current and scrolled into view first. With no text block selected, the request goes straight
    /// to the view model.
    /// </summary>
    public void DeleteSelection()
    {
        var viewModel = RequireViewModel();
        var selectedTextBlock = viewModel.SelectedTextBlock;
        if (selectedTextBlock is null)
        {
            viewModel.DeleteSelection(uint.MaxValue);
            return;
        }

        // PageIndex is the document page stored on each item, not necessarily its position in
        // Pages, so the position is looked up. A value of -1 means the page has left the list.
        var visiblePage = viewModel.Pages.FirstOrDefault(page => page.PageIndex == selectedTextBlock.PageIndex);
        int visibleIndex = visiblePage is null ? -1 : viewModel.Pages.IndexOf(visiblePage);
        if (visibleIndex < 0)
        {
            viewModel.ReportStatusNotice("The selected PDF page is no longer available.");
            return;
        }

        viewModel.CurrentPageIndex = visibleIndex;
        PdfPageList.ScrollIntoView(visiblePage);
        // Deferred to Loaded priority so the scrolled-to container has been generated and laid
        // out. If ContainerFromIndex still yields no item, the delete is dropped without notice.
        Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () =>
        {
            if (PdfPageList.ItemContainerGenerator.ContainerFromIndex(visibleIndex) is not ListBoxItem item)
            {
                return;
            }

            var surface = FindVisualChild<PdfPageSurface>(item);
            surface?.DeleteSelectedText();
        });
    }

    /// <summary>
    /// Uses the same find, scroll and defer sequence as DeleteSelection. It accepts either a text
    /// block or an object selection, and reports the view model's help text when nothing editable
    /// is selected.
    /// </summary>
    public void EditSelection()
    {
        var viewModel = RequireViewModel();
        var selectedTextBlock = viewModel.SelectedTextBlock;
        var selection = viewModel.Selection;
        if ((selectedTextBlock is null && selection is null) || !viewModel.CanEditSelection)
        {
            viewModel.ReportStatusNotice(viewModel.SelectionActionHelp);
            return;
        }

        // selection cannot be null here when selectedTextBlock is null, because the check above
        // returned when both were null.
        int pageIndex = selectedTextBlock?.PageIndex ?? selection!.PageIndex;
        var visiblePage = viewModel.Pages.FirstOrDefault(page => page.PageIndex == pageIndex);
        int visibleIndex = visiblePage is null ? -1 : viewModel.Pages.IndexOf(visiblePage);
        if (visibleIndex < 0)
        {
            viewModel.ReportStatusNotice("The selected PDF page is no longer available.");
            return;
        }

        viewModel.CurrentPageIndex = visibleIndex;
        PdfPageList.ScrollIntoView(visiblePage);
        Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () =>
        {
            if (PdfPageList.ItemContainerGenerator.ContainerFromIndex(visibleIndex) is not ListBoxItem item)
            {
                return;
            }

            var surface = FindVisualChild<PdfPageSurface>(item);
            surface?.BeginEditingSelection();
        });
    }

    public void FocusDocument()
    {
        // Without pages there is no surface to focus, so the control itself takes focus.
        if (_viewModel is null || _viewModel.PageCount == 0)
        {
            Focus();
            return;
        }

        PdfPageList.ScrollIntoView(_viewModel.Pages[_viewModel.CurrentPageIndex]);
        // The deferred callback re-checks disposal, load state and page count, because any of them
        // may change before layout runs. If the current page's surface is not realized, the list
        // takes focus instead.
        Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () =>
        {
            if (_disposed || !_loaded || _viewModel is null || _viewModel.PageCount == 0)
            {
                return;
            }

            if (PdfPageList.ItemContainerGenerator.ContainerFromIndex(_viewModel.CurrentPageIndex) is ListBoxItem item)
            {
                var surface = FindVisualChild<PdfPageSurface>(item);
                if (surface is not null)
                {
                    surface.Focus();
                    return;
                }
            }

            PdfPageList.Focus();
        });
    }

    /// <summary>
    /// Renders the current page at the requested DPI and encodes it as PNG. The width is points
    /// divided by 72 per inch, times the DPI. For example, a 612-point page at 200 DPI gives 1700
    /// pixels, which is then clamped to between 1 and the view model's MaximumRenderWidthPixels.
    /// </summary>
    public async Task<byte[]> GetCurrentPagePngAsync(
        int dpi = 200,
        CancellationToken cancellationToken = default)
    {
        var viewModel = RequireViewModel();
        if (dpi is < 72 or > 600)
        {
            throw new ArgumentOutOfRangeException(nameof(dpi), "PDF OCR render DPI must be in the 72-600 range.");
        }

        if (viewModel.PageCount == 0)
        {
            throw new InvalidOperationException("The PDF has no page to render for OCR.");
        }

        var page = viewModel.Pages[viewModel.CurrentPageIndex];
        int renderWidth = Math.Clamp(
            (int)Math.Ceiling(page.Descriptor.DisplayWidthPoints / 72.0 * dpi),
            1,
            viewModel.MaximumRenderWidthPixels);
        var image = await viewModel.Workspace.RenderPageAsync(page.PageIndex, renderWidth, cancellationToken).ConfigureAwait(true);
        // Freezing lets the thread-pool thread below read the bitmap. A bitmap that cannot freeze
        // is passed on as it is.
        if (image.CanFreeze && !image.IsFrozen)
        {
            image.Freeze();
        }

        // Encoding runs on the thread pool. Cancellation is checked before and after the save, and
        // passing the token to Task.Run also skips the work if it was canceled before starting.
        return await Task.Run(() =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(image));
            using var stream = new MemoryStream();
            encoder.Save(stream);
            cancellationToken.ThrowIfCancellationRequested();
            return stream.ToArray();
        }, cancellationToken);
    }

    /// <summary>
    /// Both shortcuts call the model-specific overload and differ only in the model they pass.
    /// </summary>
    public Task RequestOcrForCurrentPageAsync(CancellationToken cancellationToken = default)
        => RequestOcrForCurrentPageAsync(PdfOcrModel.Luna, cancellationToken);

    public Task RequestTerraRecheckAsync(CancellationToken cancellationToken = default)
        => RequestOcrForCurrentPageAsync(PdfOcrModel.Terra, cancellationToken);

    /// <summary>
    /// Starts an OCR round trip for the current page. It cancels any earlier request, takes a new
    /// generation, renders a 200 DPI PNG and awaits each subscriber in turn. Subscribers send text
    /// back through ApplyOcrResult with the arguments they received. With no subscribers, busy
    /// state is cleared with an unavailable message and nothing is rendered.
    /// </summary>
    public async Task RequestOcrForCurrentPageAsync(PdfOcrModel model, CancellationToken cancellationToken = default)
    {
        var viewModel = RequireViewModel();
        if (viewModel.PageCount == 0)
        {
            return;
        }

        var handlers = OcrRequested;
        if (handlers is null)
        {
            viewModel.SetBusy(false, "Text recognition is currently unavailable");
            SynchronizeUi();
            return;
        }

        // A new request cancels and replaces the previous one, so only the newest token stays
        // live. The linked source also cancels when the caller's token or the view model's
        // lifetime ends.
        _ocrRequestCancellation?.Cancel();
        _ocrRequestCancellation?.Dispose();
        _ocrRequestCancellation = CancellationTokenSource.CreateLinkedTokenSource(
            cancellationToken,
            viewModel.LifetimeToken);
        var requestToken = _ocrRequestCancellation.Token;
        // ApplyOcrResult rejects results whose generation is no longer the newest, so a superseded
        // request cannot add text.
        long requestGeneration = Interlocked.Increment(ref _ocrRequestGeneration);
        var requestId = Guid.NewGuid();
        viewModel.SetBusy(
            true,
            model == PdfOcrModel.Terra
                ? "Preparing enhanced text recognition…"
                : "Preparing text recognition…");
        SynchronizeUi();

        try
        {
            var page = viewModel.Pages[viewModel.CurrentPageIndex];
            // Recorded before rendering, so a page change during rendering or recognition already
            // cancels the request through ViewModel_StateChanged.
            _activeOcrPageId = page.Descriptor.PageId;
            var image = await GetCurrentPagePngAsync(200, requestToken).ConfigureAwait(true);
            var requestArguments = new PdfOcrRequestEventArgs(
                requestId,
                requestGeneration,
                page.PageIndex,
                page.Descriptor.PageId,
                model,
                image,
                requestToken);

            // Handlers run one after another with the same arguments, and each is awaited. A
            // handler that throws stops the later ones and fails the request.
            foreach (PdfOcrRequestedEventHandler handler in handlers.GetInvocationList())
            {
                await handler(this, requestArguments).ConfigureAwait(true);
            }

            // Completion is reported only if no newer request started and this one was not
            // canceled. Otherwise whoever canceled or replaced it sets the status.
            if (requestGeneration == Volatile.Read(ref _ocrRequestGeneration) && !requestToken.IsCancellationRequested)
            {
                viewModel.SetBusy(false, "Text recognition completed");
            }
        }
        catch
        {
            // Sets a failure status only for the newest request, then rethrows so the caller sees
            // the error. RunOcrGuardedAsync catches it there.
            if (requestGeneration == Volatile.Read(ref _ocrRequestGeneration))
            {
                viewModel.SetBusy(false, "Text recognition did not complete");
            }

            throw;
        }
        finally
        {
            // Only the newest request clears the marker, so a superseded request that finishes
            // late does not erase the page recorded by its replacement.
            if (requestGeneration == Volatile.Read(ref _ocrRequestGeneration))
            {
                _activeOcrPageId = null;
            }

            SynchronizeUi();
        }
    }

    /// <summary>
    /// Applies results without checking request metadata; ApplyOcrResult calls it after its own
    /// validation. The page is found by PageIndex in the workspace, and an index that is not found
    /// throws.
    /// </summary>
    private void ApplyOcrResultUnchecked(PdfOcrResult result, int sourcePageIndex)
    {
        ArgumentNullException.ThrowIfNull(result);
        var viewModel = RequireViewModel();
        if (viewModel.PageCount == 0)
        {
            return;
        }

        int pageIndex = sourcePageIndex;
        var page = viewModel.Workspace.Pages.SingleOrDefault(item => item.PageIndex == pageIndex)
            ?? throw new ArgumentOutOfRangeException(nameof(sourcePageIndex));
        var objects = MapOcrBlocks(pageIndex, page, result.Blocks);
        viewModel.ApplyOcrTextObjects(pageIndex, objects);
        SynchronizeUi();
    }

    /// <summary>
    /// Converts recognizer blocks, in their Order, into OCR text objects for one page. Blank text
    /// and degenerate boxes are skipped, and the objects are marked as overlay-editable but not
    /// safely editable.
    /// </summary>
    internal static IReadOnlyList<PdfEditorTextObject> MapOcrBlocks(
        int pageIndex,
        PdfEditorPageDescriptor page,
        IEnumerable<PdfOcrBlock> blocks)
    {
        ArgumentNullException.ThrowIfNull(page);
        ArgumentNullException.ThrowIfNull(blocks);
        var transform = new PdfCoordinateTransform(page, 0.75);
        var objects = new List<PdfEditorTextObject>();
        foreach (var block in blocks.OrderBy(block => block.Order))
        {
            if (string.IsNullOrWhiteSpace(block.Text))
            {
                continue;
            }

            // The recognizer uses a normalized top-left 0-1000 coordinate space.
            // Clamp and validate before converting it to PDF coordinates so a malformed
            // block cannot create an invalid rectangle or a non-finite OCR annotation.
            double left = Math.Clamp(Math.Min(block.BoundingBox.X0, block.BoundingBox.X1), 0, 1000);
            // Min and Max accept boxes given with swapped corners. For example, X0=300 and X1=100
            // become left 100 and right 300.
            double right = Math.Clamp(Math.Max(block.BoundingBox.X0, block.BoundingBox.X1), 0, 1000);
            double top = Math.Clamp(Math.Min(block.BoundingBox.Y0, block.BoundingBox.Y1), 0, 1000);
            double bottom = Math.Clamp(Math.Max(block.BoundingBox.Y0, block.BoundingBox.Y1), 0, 1000);
            // A NaN coordinate passes through Math.Clamp unchanged and is caught here. A box whose
            // edges clamp to the same value, such as both at 1000, has zero size and is skipped as
            // well.
            if (!double.IsFinite(left) || !double.IsFinite(right) || !double.IsFinite(top) || !double.IsFinite(bottom) ||
                right <= left || bottom <= top)
            {
                continue;
            }

            // Scales the 0-1000 box to display points. On a 600 by 800 point page, X 100-300 and Y
            // 50-150 become a rectangle at (60, 40) sized 120 by 80, before ToPdf converts it.
            var rectangle = new Rect(
                left / 1000 * page.DisplayWidthPoints,
                top / 1000 * page.DisplayHeightPoints,
                (right - left) / 1000 * page.DisplayWidthPoints,
                (bottom - top) / 1000 * page.DisplayHeightPoints);
            var bounds = transform.ToPdf(rectangle);
            int lines = PdfEditorTextLayoutFactory.CountExplicitLines(block.Text);
            // Spreads the box height over the block's explicit lines. Bounds 80 high with two
            // lines give 80 / 2 × 0.72 = 28.8, and the result is kept within 6 to 72.
            double fontSize = Math.Clamp(bounds.Height / lines * 0.72, 6, 72);
            objects.Add(new PdfEditorTextObject(
                CreateOcrObjectId(page.PageId, block),
                pageIndex,
                block.Text,
                bounds,
                new PdfEditorTextStyle("Helvetica", fontSize, 0xFF000000),
                PdfEditorTextSource.Ocr,
                IsSafelyEditable: false,
                CanOverlayEdit: true));
        }

        return objects;
    }

    /// <summary>
    /// Entry point for OCR subscribers. It returns false instead of throwing when the result no
    /// longer fits the current state, and true once text objects were applied.
    /// </summary>
    public bool ApplyOcrResult(PdfOcrRequestEventArgs request, PdfOcrResult result)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(result);

        // OCR callers must echo the original request metadata. This prevents a stale
        // image, page selection, document replacement, or model switch
        // from adding text objects to a different page or document state.
        if (_disposed ||
            request.CancellationToken.IsCancellationRequested ||
            request.Generation != Volatile.Read(ref _ocrRequestGeneration) ||
            _activeOcrPageId != request.PageId ||
            result.RequestedModel != request.Model ||
            _viewModel is null ||
            !_viewModel.Pages.Any(page => page.Descriptor.PageId == request.PageId))
        {
            return false;
        }

        // Besides being in the visible list, the page's descriptor must still sit at the requested
        // index. A page moved since the request, with the same id but a new index, is rejected.
        var page = _viewModel.Workspace.Pages.SingleOrDefault(page => page.PageId == request.PageId);
        if (page is null || page.PageIndex != request.PageIndex)
        {
            return false;
        }

        ApplyOcrResultUnchecked(result, request.PageIndex);
        return true;
    }

    /// <summary>
    /// A repeat call returns at once. The timer, activation and OCR work are stopped before the
    /// event handlers are removed, and only then is the view model disposed.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _zoomRenderTimer.Stop();
        _activationCancellation?.Cancel();
        _activationCancellation?.Dispose();
        _activationCancellation = null;
        _ocrRequestCancellation?.Cancel();
        _ocrRequestCancellation?.Dispose();
        _ocrRequestCancellation = null;
        if (_viewModel is not null)
        {
            _viewModel.StateChanged -= ViewModel_StateChanged;
            _viewModel.NavigateRequested -= ViewModel_NavigateRequested;
            _viewModel.PropertyChanged -= ViewModel_PropertyChanged;
            await _viewModel.DisposeAsync();
        }
        // With the view model cleared, public properties return their defaults and
        // RequireViewModel throws for later calls.
        _viewModel = null;
        DataContext = null;
    }

    /// <summary>
    /// async void because it is an event handler. Both catch blocks stop activation errors from
    /// reaching the dispatcher, while Initialization still lets an awaiting host see them.
    /// </summary>
    private async void PdfEditorView_Loaded(object sender, RoutedEventArgs e)
    {
        _loaded = true;
        if (_viewModel is not null)
        {
            _initialization = ActivateAttachedWorkspaceAsync();
            try
            {
                await _initialization;
            }
            catch (OperationCanceledException)
            {
                // The current activation owns the visible busy and ready state.
            }
            catch (Exception)
            {
                // The view model keeps a failure status for the attached workspace.
                // Swallowing this boundary exception prevents a rendering
                // failure from propagating through the dispatcher.
            }
        }
    }

    /// <summary>
    /// Commits open inline edits, then takes a new activation generation and cancels the activation
    /// token so in-flight activation counts as stale. The view model is told which generation
    /// deactivated it, and a later Loaded event activates again through rehydration.
    /// </summary>
    private void PdfEditorView_Unloaded(object sender, RoutedEventArgs e)
    {
        CommitActiveTextEditors();
        _loaded = false;
        _zoomRenderTimer.Stop();
        long generation = Interlocked.Increment(ref _activationGeneration);
        _activationCancellation?.Cancel();
        _activationCancellation?.Dispose();
        _activationCancellation = null;
        _viewModel?.Deactivate(generation);
    }

    private void PdfEditorView_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        UpdateResponsiveCommandBar(e.NewSize.Width);
    }

    /// <summary>
    /// Uses two breakpoints. Below 760 pixels the delete button, page and OCR menus and the find
    /// label give way to the compact menu; below 620 the add tool's label shortens. At 700, for
    /// example, the compact menu shows while the label still reads "Add text". EditTextButton is
    /// collapsed at every width.
    /// </summary>
    private void UpdateResponsiveCommandBar(double width)
    {
        bool compactMenu = width < 760;
        bool narrowAdd = width < 620;
        EditTextButton.Visibility = Visibility.Collapsed;
        DeleteTextButton.Visibility = compactMenu ? Visibility.Collapsed : Visibility.Visible;
        PageActionsMenu.Visibility = compactMenu ? Visibility.Collapsed : Visibility.Visible;
        OcrActionsMenu.Visibility = compactMenu ? Visibility.Collapsed : Visibility.Visible;
        CompactActionsMenu.Visibility = compactMenu ? Visibility.Visible : Visibility.Collapsed;
        FindButtonLabel.Visibility = compactMenu ? Visibility.Collapsed : Visibility.Visible;
        AddTextToolButton.Content = narrowAdd ? "Add" : "Add text";
    }

    /// <summary>
    /// Replaces the token source, takes a new generation, registers both with the view model, then
    /// shows busy status. The first activation loads with InitializeAsync and later ones rehydrate.
    /// Status changes only while this activation is still current, so a newer activation or an
    /// unload keeps control of the status text.
    /// </summary>
    private async Task ActivateAttachedWorkspaceAsync()
    {
        var viewModel = RequireViewModel();
        _activationCancellation?.Cancel();
        _activationCancellation?.Dispose();
        _activationCancellation = CancellationTokenSource.CreateLinkedTokenSource(viewModel.LifetimeToken);
        long generation = Interlocked.Increment(ref _activationGeneration);
        var cancellationToken = _activationCancellation.Token;
        viewModel.Activate(generation, cancellationToken);
        viewModel.SetBusy(true, "Opening PDF…");
        SynchronizeUi();

        try
        {
            if (_hasInitialized)
            {
                await viewModel.RehydrateActiveViewAsync();
            }
            else
            {
                await viewModel.InitializeAsync(cancellationToken, generation);
                _hasInitialized = true;
            }
            if (viewModel.IsActivationCurrent(generation, cancellationToken))
            {
                viewModel.SetBusy(false, "Ready");
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation rethrows without touching status, since whatever canceled it owns that
            // state.
            throw;
        }
        catch
        {
            // The failure message is shown only for the current activation. The rethrow leaves
            // handling to the Loaded handler or to a host awaiting Initialization.
            if (viewModel.IsActivationCurrent(generation, cancellationToken))
            {
                viewModel.SetBusy(false, "The PDF could not be displayed");
            }
            throw;
        }
        finally
        {
            SynchronizeUi();
        }
    }

    private void ConfigureCommandBindings()
    {
        CommandBindings.Add(new CommandBinding(ApplicationCommands.Find, (_, args) =>
        {
            OpenFind();
            args.Handled = true;
        }, (_, args) => args.CanExecute = _viewModel is not null));
        CommandBindings.Add(new CommandBinding(ApplicationCommands.Undo, (_, args) =>
        {
            Undo();
            args.Handled = true;
        }, (_, args) => args.CanExecute = CanUndo));
        CommandBindings.Add(new CommandBinding(ApplicationCommands.Redo, (_, args) =>
        {
            Redo();
            args.Handled = true;
        }, (_, args) => args.CanExecute = CanRedo));
        // Copy goes to the inline editor first. If that editor declines or is absent,
        // CopySelection copies the selected text range or the selected object's text.
        CommandBindings.Add(new CommandBinding(ApplicationCommands.Copy, (_, args) =>
        {
            if (GetActiveInlineSurface()?.CopyInline() != true)
            {
                CopySelection();
            }
            args.Handled = true;
        }, (_, args) => args.CanExecute = GetActiveInlineSurface()?.CanCopyInline == true ||
                                          _viewModel?.HasSelection == true));
        // Cut and Paste act only inside an active inline editor and are disabled outside one.
        CommandBindings.Add(new CommandBinding(ApplicationCommands.Cut, (_, args) =>
        {
            GetActiveInlineSurface()?.CutInline();
            args.Handled = true;
        }, (_, args) => args.CanExecute = GetActiveInlineSurface()?.CanCutInline == true));
        CommandBindings.Add(new CommandBinding(ApplicationCommands.Paste, (_, args) =>
        {
            GetActiveInlineSurface()?.PasteInline();
            args.Handled = true;
        }, (_, args) => args.CanExecute = GetActiveInlineSurface()?.CanPasteInline == true));
        // Outside an inline editor, Select All selects the whole text of the selected block, from
        // 0 to its length.
        CommandBindings.Add(new CommandBinding(ApplicationCommands.SelectAll, (_, args) =>
        {
            if (GetActiveInlineSurface()?.SelectAllInline() != true && _viewModel?.SelectedTextBlock is { } block)
            {
                _viewModel.UpdateTextSelection(new PdfEditorTextSelection(block.Id, 0, block.Text.Length));
            }
            args.Handled = true;
        }, (_, args) => args.CanExecute = GetActiveInlineSurface() is not null ||
                                          _viewModel?.SelectedTextBlock is not null));
    }

    /// <summary>
    /// An OCR request is canceled once the current page differs from the page it was recognizing,
    /// and its busy state becomes a canceled notice. The view then resyncs, forwards the event and
    /// asks WPF to requery command states.
    /// </summary>
    private void ViewModel_StateChanged(object? sender, PdfEditorStateChangedEventArgs e)
    {
        if (_activeOcrPageId is Guid requestPageId &&
            (_viewModel?.CurrentPageDescriptor?.PageId != requestPageId))
        {
            _ocrRequestCancellation?.Cancel();
            _activeOcrPageId = null;
            _viewModel?.SetBusy(false, "Text recognition canceled");
        }

        SynchronizeUi();
        StateChanged?.Invoke(this, e);
        CommandManager.InvalidateRequerySuggested();
    }

    private void ViewModel_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Only these properties affect toolbar or status UI. Of those, only the selection-related
        // ones change CanExecute results, so only they trigger a command requery.
        if (e.PropertyName is nameof(PdfEditorViewModel.SearchStatus) or
            nameof(PdfEditorViewModel.Selection) or
            nameof(PdfEditorViewModel.SelectedTextBlock) or
            nameof(PdfEditorViewModel.TextSelection) or
            nameof(PdfEditorViewModel.CanEditSelection) or
            nameof(PdfEditorViewModel.CanMoveSelection) or
            nameof(PdfEditorViewModel.CanDeleteSelection) or
            nameof(PdfEditorViewModel.SelectionActionHelp) or
            nameof(PdfEditorViewModel.IsBusy) or
            nameof(PdfEditorViewModel.StatusText) or
            nameof(PdfEditorViewModel.HasStatusNotice))
        {
            SynchronizeUi();
            if (e.PropertyName is nameof(PdfEditorViewModel.Selection) or
                nameof(PdfEditorViewModel.SelectedTextBlock) or
                nameof(PdfEditorViewModel.TextSelection) or
                nameof(PdfEditorViewModel.CanEditSelection) or
                nameof(PdfEditorViewModel.CanDeleteSelection))
            {
                CommandManager.InvalidateRequerySuggested();
            }
        }
    }

    /// <summary>
    /// Ignores indices outside the page range. The scroll is repeated once layout has run, guarded
    /// against disposal, unload or the page leaving the list.
    /// </summary>
    private void ViewModel_NavigateRequested(object? sender, int index)
    {
        if (_viewModel is null || index < 0 || index >= _viewModel.PageCount)
        {
            return;
        }

        var page = _viewModel.Pages[index];
        PdfPageList.ScrollIntoView(page);
        Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () =>
        {
            if (!_disposed && _loaded && _viewModel?.Pages.Contains(page) == true)
            {
                PdfPageList.ScrollIntoView(page);
            }
        });
    }

    /// <summary>
    /// Copies view model state onto the page box, tool buttons, edit and delete commands and the
    /// status strip. Repeated calls raise live-region events only when the text really changes.
    /// </summary>
    private void SynchronizeUi()
    {
        if (_viewModel is null)
        {
            return;
        }

        PageNumberBox.Text = _viewModel.CurrentPageNumber.ToString(CultureInfo.CurrentCulture);
        // The accessible name reads "Page 3 of 12" while the visible text reads "/ 12". The page
        // announcement fires only when the full string changes.
        var pageStatus = $"Page {_viewModel.CurrentPageNumber:N0} of {_viewModel.PageCount:N0}";
        AutomationProperties.SetName(PageCountText, pageStatus);
        SetLiveText(PageCountText, $"/ {_viewModel.PageCount:N0}", PageCountText);
        if (!string.Equals(_lastAnnouncedPageStatus, pageStatus, StringComparison.Ordinal))
        {
            _lastAnnouncedPageStatus = pageStatus;
            RaiseLiveRegionChanged(PageCountText);
        }
        SelectToolButton.IsChecked = _viewModel.Tool == PdfEditorTool.Select;
        AddTextToolButton.IsChecked = _viewModel.Tool == PdfEditorTool.AddText;
        EditTextButton.IsEnabled = _viewModel.CanEditSelection;
        CompactEditTextMenuItem.IsEnabled = _viewModel.CanEditSelection;
        DeleteTextButton.IsEnabled = _viewModel.CanDeleteSelection;
        CompactDeleteTextMenuItem.IsEnabled = _viewModel.CanDeleteSelection;
        EditTextButton.ToolTip = _viewModel.SelectionActionHelp;
        AutomationProperties.SetHelpText(EditTextButton, _viewModel.SelectionActionHelp);
        AutomationProperties.SetHelpText(CompactEditTextMenuItem, _viewModel.SelectionActionHelp);
        // The status strip also stays visible for a status notice when nothing is busy.
        BusyStatus.Visibility = _viewModel.IsBusy || _viewModel.HasStatusNotice
            ? Visibility.Visible
            : Visibility.Collapsed;
        AutomationProperties.SetName(BusyStatusText, _viewModel.StatusText);
        SetLiveText(BusyStatusText, _viewModel.StatusText, BusyStatusText);
    }

    /// <summary>
    /// Writes the text and raises a live-region change only when the value differs by ordinal
    /// comparison.
    /// </summary>
    private static void SetLiveText(TextBlock textBlock, string value, UIElement liveRegion)
    {
        if (string.Equals(textBlock.Text, value, StringComparison.Ordinal))
        {
            return;
        }

        textBlock.Text = value;
        RaiseLiveRegionChanged(liveRegion);
    }

    /// <summary>
    /// Reuses the element's existing automation peer, or creates one so the event can be raised.
    /// </summary>
    private static void RaiseLiveRegionChanged(UIElement liveRegion)
    {
        var peer = System.Windows.Automation.Peers.UIElementAutomationPeer.FromElement(liveRegion)
            ?? System.Windows.Automation.Peers.UIElementAutomationPeer.CreatePeerForElement(liveRegion);
        peer?.RaiseAutomationEvent(System.Windows.Automation.Peers.AutomationEvents.LiveRegionChanged);
    }

    private void PdfEditorView_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Keys typed in the page number box, including Ctrl shortcuts, are left to that box and
        // its own handler.
        if (_viewModel is null || PageNumberBox.IsKeyboardFocusWithin)
        {
            return;
        }

        // While an inline PDF editor is active, Escape cancels the uncommitted edit.
        // IME candidate selection uses the same key, so ignore it while composing.
        if (e.Key == Key.Escape &&
            e.OriginalSource is DependencyObject escapeSource &&
            FindVisualAncestor<PdfPageSurface>(escapeSource) is { IsInlineEditing: true } escapedEditor)
        {
            if (escapedEditor.IsImeComposing)
            {
                return;
            }

            escapedEditor.CancelInlineEditing();
            e.Handled = true;
            return;
        }

        // Inside an active inline editor, every key except Ctrl+F passes through to the editor.
        // Ctrl+F commits first, opens find only if the commit succeeds, and is consumed either
        // way.
        if (e.OriginalSource is DependencyObject source &&
            FindVisualAncestor<PdfPageSurface>(source) is { IsInlineEditing: true } activeEditor)
        {
            if (Keyboard.Modifiers == ModifierKeys.Control && e.Key == Key.F)
            {
                if (activeEditor.CommitInlineEditing())
                {
                    OpenFind();
                }
                e.Handled = true;
            }
            return;
        }

        // Modifiers must equal Control exactly, so Ctrl+Shift+Z or Ctrl+Alt+F do not match these
        // shortcuts.
        bool control = Keyboard.Modifiers == ModifierKeys.Control;
        if (control && e.Key == Key.F)
        {
            OpenFind();
            e.Handled = true;
            return;
        }

        if (control && e.Key == Key.Z)
        {
            Undo();
            e.Handled = true;
            return;
        }

        if (control && e.Key == Key.Y)
        {
            Redo();
            e.Handled = true;
            return;
        }

        // Both main-keyboard and numeric-keypad keys are accepted for zoom in, zoom out and reset.
        if (control && e.Key is Key.OemPlus or Key.Add)
        {
            ZoomIn();
            e.Handled = true;
            return;
        }

        if (control && e.Key is Key.OemMinus or Key.Subtract)
        {
            ZoomOut();
            e.Handled = true;
            return;
        }

        if (control && e.Key is Key.D0 or Key.NumPad0)
        {
            ResetZoom();
            e.Handled = true;
            return;
        }

        // Paging moves by one page number from the current one. Out-of-range numbers are left to
        // NavigateToPage and the view model.
        if (e.Key == Key.PageUp)
        {
            NavigateToPage(_viewModel.CurrentPageNumber - 1);
            e.Handled = true;
            return;
        }

        if (e.Key == Key.PageDown)
        {
            NavigateToPage(_viewModel.CurrentPageNumber + 1);
            e.Handled = true;
            return;
        }

        // Escape outside an editor returns to the Select tool and clears the selection.
        if (e.Key == Key.Escape)
        {
            _viewModel.Tool = PdfEditorTool.Select;
            _viewModel.Select(null);
            SynchronizeUi();
            e.Handled = true;
        }
    }

    /// <summary>
    /// Finds the realized pages that intersect the list's viewport and the one whose center is
    /// nearest the viewport's center. All visible indices go to the view model. The current page
    /// follows the centered one only on vertical scrolling, so other scroll changes do not move it.
    /// </summary>
    private void PdfPageList_ScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        if (_viewModel is null || _viewModel.PageCount == 0)
        {
            return;
        }

        int centeredPage = _viewModel.CurrentPageIndex;
        double nearestDistance = double.MaxValue;
        var visiblePages = new List<int>();
        // Without a realized VirtualizingStackPanel there are no containers to measure, so nothing
        // is updated.
        var itemsPanel = FindVisualChild<VirtualizingStackPanel>(PdfPageList);
        if (itemsPanel is null)
        {
            return;
        }

        foreach (UIElement child in itemsPanel.Children)
        {
            if (child is not ListBoxItem item || !item.IsVisible)
            {
                continue;
            }

            int index = PdfPageList.ItemContainerGenerator.IndexFromContainer(item);
            if (index < 0)
            {
                continue;
            }

            Rect bounds;
            // TransformToAncestor throws InvalidOperationException when the item is not a
            // descendant of the list, so such items are skipped.
            try
            {
                bounds = item.TransformToAncestor(PdfPageList).TransformBounds(
                    new Rect(0, 0, item.ActualWidth, item.ActualHeight));
            }
            catch (InvalidOperationException)
            {
                continue;
            }

            var viewport = new Rect(0, 0, PdfPageList.ActualWidth, PdfPageList.ActualHeight);
            if (bounds.Bottom <= viewport.Top || bounds.Top >= viewport.Bottom ||
                bounds.Right <= viewport.Left || bounds.Left >= viewport.Right)
            {
                continue;
            }

            visiblePages.Add(index);
            // For example, in a 600-high viewport a page spanning 100 to 500 has its center at 300
            // and distance 0. It beats a page spanning 450 to 850, whose distance is 350.
            double distance = Math.Abs(bounds.Top + (bounds.Height / 2) - (viewport.Height / 2));
            if (distance < nearestDistance)
            {
                nearestDistance = distance;
                centeredPage = index;
            }
        }

        if (visiblePages.Count > 0)
        {
            _viewModel.UpdateVisiblePages(visiblePages);
            if (e.VerticalChange != 0)
            {
                _viewModel.CurrentPageIndex = centeredPage;
            }
        }
    }

    private void SelectToolButton_Click(object sender, RoutedEventArgs e)
    {
        // A refused commit leaves the tool unchanged. After switching tools, focus returns to the
        // document so keyboard shortcuts reach it.
        if (!CommitActiveTextEditors())
        {
            return;
        }

        RequireViewModel().Tool = PdfEditorTool.Select;
        SynchronizeUi();
        FocusDocument();
    }

    private void AddTextToolButton_Click(object sender, RoutedEventArgs e)
    {
        if (!CommitActiveTextEditors())
        {
            return;
        }

        RequireViewModel().Tool = PdfEditorTool.AddText;
        SynchronizeUi();
        FocusDocument();
    }

    private void DeleteTextButton_Click(object sender, RoutedEventArgs e)
    {
        DeleteSelection();
    }

    private void EditTextButton_Click(object sender, RoutedEventArgs e)
    {
        EditSelection();
    }

    private void PreviousPageButton_Click(object sender, RoutedEventArgs e)
    {
        NavigateToPage(CurrentPageNumber - 1);
    }

    private void NextPageButton_Click(object sender, RoutedEventArgs e)
    {
        NavigateToPage(CurrentPageNumber + 1);
    }

    private void PageNumberBox_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Enter applies the typed number. Escape discards it, because SynchronizeUi rewrites the
        // box with the current page.
        if (e.Key == Key.Enter)
        {
            CommitPageNumber();
            FocusDocument();
            e.Handled = true;
            return;
        }

        if (e.Key == Key.Escape)
        {
            SynchronizeUi();
            FocusDocument();
            e.Handled = true;
        }
    }

    private void PageNumberBox_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        CommitPageNumber();
    }

    private void CommitPageNumber()
    {
        // Text that does not parse, such as "abc", causes no navigation. In every case the box is
        // then reset to the current page.
        if (int.TryParse(PageNumberBox.Text, out int pageNumber))
        {
            NavigateToPage(pageNumber);
        }
        SynchronizeUi();
    }

    private void FindButton_Click(object sender, RoutedEventArgs e)
    {
        OpenFind();
    }

    /// <summary>
    /// These async void handlers delegate to a guarded task that catches every exception, so none
    /// escapes into the dispatcher.
    /// </summary>
    private async void RunOcrMenuItem_Click(object sender, RoutedEventArgs e)
        => await RunOcrGuardedAsync(PdfOcrModel.Luna);

    private async void RunTerraOcrMenuItem_Click(object sender, RoutedEventArgs e)
        => await RunOcrGuardedAsync(PdfOcrModel.Terra);

    /// <summary>
    /// Cancellation is ignored because the code that canceled sets the status. Any other error is
    /// shown as a retry message.
    /// </summary>
    private async Task RunOcrGuardedAsync(PdfOcrModel model)
    {
        if (!CommitActiveTextEditors())
        {
            return;
        }

        try
        {
            await RequestOcrForCurrentPageAsync(model);
        }
        catch (OperationCanceledException)
        {
            // Navigation or document disposal cancels the request and owns its status.
        }
        catch (Exception)
        {
            _viewModel?.SetBusy(false, "Text recognition could not be completed. Please try again.");
            SynchronizeUi();
        }
    }

    private void RotateLeftMenuItem_Click(object sender, RoutedEventArgs e)
    {
        if (CommitActiveTextEditors())
        {
            // The sign chooses the direction for rotating or moving the current page.
            RequireViewModel().RotateCurrentPage(-1);
        }
    }

    private void RotateRightMenuItem_Click(object sender, RoutedEventArgs e)
    {
        if (CommitActiveTextEditors())
        {
            RequireViewModel().RotateCurrentPage(1);
        }
    }

    private void MovePageEarlierMenuItem_Click(object sender, RoutedEventArgs e)
    {
        if (CommitActiveTextEditors())
        {
            RequireViewModel().MoveCurrentPage(-1);
        }
    }

    private void MovePageLaterMenuItem_Click(object sender, RoutedEventArgs e)
    {
        if (CommitActiveTextEditors())
        {
            RequireViewModel().MoveCurrentPage(1);
        }
    }

    private void DeletePageMenuItem_Click(object sender, RoutedEventArgs e)
    {
        if (CommitActiveTextEditors())
        {
            RequireViewModel().DeleteCurrentPage();
        }
    }

    /// <summary>
    /// Stop followed by Start restarts the full 120 ms interval, so each zoom step postpones the
    /// pending render.
    /// </summary>
    private void ScheduleSharpRender()
    {
        _zoomRenderTimer.Stop();
        _zoomRenderTimer.Start();
    }

    /// <summary>
    /// Copies the character range selected in the selected block when that range belongs to that
    /// block. Otherwise it copies the selected object's text. Start and length are clamped: with
    /// text "Hello", start 3 and length 10 copy "lo".
    /// </summary>
    private void CopySelection()
    {
        var viewModel = _viewModel;
        string? selectedText;
        var selectedTextBlock = viewModel?.SelectedTextBlock;
        if (selectedTextBlock is not null && viewModel?.TextSelection is { } selection &&
            selection.BlockId == selectedTextBlock.Id)
        {
            int start = Math.Clamp(selection.Start, 0, selectedTextBlock.Text.Length);
            int length = Math.Clamp(selection.Length, 0, selectedTextBlock.Text.Length - start);
            selectedText = selectedTextBlock.Text[start..(start + length)];
        }
        else
        {
            selectedText = Selection?.Text;
        }
        if (string.IsNullOrEmpty(selectedText))
        {
            return;
        }

        // Clipboard.SetText can throw ExternalException when the clipboard cannot be opened, so
        // the copy is skipped.
        try
        {
            Clipboard.SetText(selectedText);
        }
        catch (System.Runtime.InteropServices.ExternalException)
        {
            // Another process owns the clipboard; the selection stays unchanged.
        }
    }

    /// <summary>
    /// Commits every surface in inline editing, stopping at the first that refuses and returning
    /// false. It returns true when none are editing. ToArray collects the candidates before any
    /// commit runs, so the lazy tree walk finishes first.
    /// </summary>
    private bool CommitActiveTextEditors()
    {
        foreach (var surface in FindVisualChildren<PdfPageSurface>(PdfPageList)
                     .Where(candidate => candidate.IsInlineEditing)
                     .ToArray())
        {
            if (!surface.CommitInlineEditing())
            {
                return false;
            }
        }

        return true;
    }

    private PdfPageSurface? GetActiveInlineSurface()
    {
        // Returns the first realized surface in inline editing, in visual-tree order, or null when
        // there is none.
        return FindVisualChildren<PdfPageSurface>(PdfPageList).FirstOrDefault(candidate => candidate.IsInlineEditing);
    }

    private PdfEditorViewModel RequireViewModel()
    {
        // Common guard that makes every editor operation throw until a workspace is attached, and
        // again after disposal.
        return _viewModel ?? throw new InvalidOperationException("Attach a PDF workspace before using the editor.");
    }

    /// <summary>
    /// Hashes the page id and the block's order, text and raw corners with SHA-256 and uses the
    /// first 16 bytes as a Guid. Identical input gives the same id, and a change in any field gives
    /// a different one.
    /// </summary>
    private static Guid CreateOcrObjectId(Guid pageId, PdfOcrBlock block)
    {
        string material = string.Join(
            "|",
            [
                pageId.ToString("N"),
                block.Order,
                block.Text,
                block.BoundingBox.X0,
                block.BoundingBox.Y0,
                block.BoundingBox.X1,
                block.BoundingBox.Y1
            ]);
        byte[] hash = System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(material));
        Span<byte> identity = stackalloc byte[16];
        hash.AsSpan(0, identity.Length).CopyTo(identity);
        return new Guid(identity);
    }

    /// <summary>
    /// Searches depth-first in pre-order and returns the first match. The parent itself is never
    /// tested.
    /// </summary>
    private static T? FindVisualChild<T>(DependencyObject parent) where T : DependencyObject
    {
        int count = VisualTreeHelper.GetChildrenCount(parent);
        for (int index = 0; index < count; index++)
        {
            var child = VisualTreeHelper.GetChild(parent, index);
            if (child is T match)
            {
                return match;
            }

            var descendant = FindVisualChild<T>(child);
            if (descendant is not null)
            {
                return descendant;
            }
        }

        return null;
    }

    /// <summary>
    /// Lazily yields every match depth-first, including matches nested inside other matches.
    /// </summary>
    private static IEnumerable<T> FindVisualChildren<T>(DependencyObject parent) where T : DependencyObject
    {
        int count = VisualTreeHelper.GetChildrenCount(parent);
        for (int index = 0; index < count; index++)
        {
            var child = VisualTreeHelper.GetChild(parent, index);
            if (child is T match)
            {
                yield return match;
            }
            foreach (var descendant in FindVisualChildren<T>(child))
            {
                yield return descendant;
            }
        }
    }

    /// <summary>
    /// Tests the starting element first. It falls back to the logical parent only when there is no
    /// visual parent, and returns null at the root.
    /// </summary>
    private static T? FindVisualAncestor<T>(DependencyObject child) where T : DependencyObject
    {
        DependencyObject? current = child;
        while (current is not null)
        {
            if (current is T match)
            {
                return match;
            }

            current = VisualTreeHelper.GetParent(current) ?? LogicalTreeHelper.GetParent(current);
        }

        return null;
    }
}
