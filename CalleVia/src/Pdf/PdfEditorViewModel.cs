/*
 * Acts as the view model for a PDF editor. It holds the pages, zoom, selection, edit history,
 * query-bar search, document-wide search and the memory retention of rendered pages and native
 * text. Every edit goes through Apply into History, and History_Changed then clears the per-page
 * effective-text caches, rebuilds page order and rotation, refreshes the search index and
 * re-resolves the selection by id. Effective text is derived by replaying
 * History.CurrentOperations over each page's source text. Background work captures an activation
 * generation and stops once IsActivationCurrent fails. TrimPageRetention keeps images and text
 * only near the current and visible pages.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Text;
using System.Windows.Media.Imaging;
using CalleVia.Editor;
using CalleVia.Infrastructure;
using CalleVia.Models;
using CalleVia.Services;

namespace CalleVia.Pdf;

/// <summary>
/// Pages holds the current display order, while _originalPages keeps every page in source order and
/// is never changed after construction. Lookups by source PageIndex therefore go through
/// FindOriginalPage and still find pages that an edit has deleted.
/// </summary>
internal sealed class PdfEditorViewModel : ObservableObject, IAsyncDisposable
{
    /// <summary>
    /// Zoom is clamped to 25–400 percent, so ZoomOut at 30 asks for 20 and stores 25, and ZoomIn at
    /// 395 asks for 405 and stores 400.
    /// </summary>
    internal const int MinimumZoomPercent = 25;
    internal const int MaximumZoomPercent = 400;
    internal const int ZoomStepPercent = 10;
    /// <summary>
    /// This source is cancelled by DisposeAsync and linked into initialization, prefetch,
    /// visible-page renders and document search, so disposal stops all of them.
    /// </summary>
    private readonly CancellationTokenSource _lifetimeCancellation = new();
    /// <summary>
    /// The index backs the query-bar search only; document search scans pages on its own and does
    /// not read it.
    /// </summary>
    private readonly PdfSearchIndex _searchIndex = new();
    /// <summary>
    /// This records the character and object count last indexed for each source page.
    /// IndexPageIfWithinBudget subtracts a page's old size before adding its new one, so
    /// re-indexing an edited page does not count it twice.
    /// </summary>
    private readonly Dictionary<int, (long Characters, int Objects)> _indexedPageSizes = [];
    /// <summary>
    /// The block and object caches are keyed by source page index. They are cleared completely on
    /// every history change and per page when that page's text is loaded or released.
    /// </summary>
    private readonly Dictionary<int, IReadOnlyList<PdfEditorTextBlock>> _effectiveTextBlockCache = [];
    private readonly Dictionary<int, IReadOnlyList<PdfEditorTextObject>> _effectiveTextObjectCache = [];
    private readonly List<PdfEditorPageViewModel> _originalPages;
    /// <summary>
    /// When true, DisposeAsync also disposes the workspace; otherwise the caller keeps ownership of
    /// it.
    /// </summary>
    private readonly bool _ownsWorkspace;
    private PdfEditorTool _tool;
    private PdfEditorTextObject? _selection;
    private PdfEditorTextBlock? _selectedTextBlock;
    private PdfEditorTextSelection? _textSelection;
    /// <summary>
    /// The flag and the payload can differ: SetPendingBlockEdit(true) raises the flag without a
    /// payload, and IsDirty reads only the flag.
    /// </summary>
    private bool _hasPendingBlockEdit;
    private PdfPendingBlockEdit? _pendingBlockEdit;
    /// <summary>
    /// This set holds source page indexes, not display positions; UpdateVisiblePages converts
    /// positions before storing them.
    /// </summary>
    private IReadOnlySet<int> _visiblePageIndexes = new HashSet<int>();
    private int _currentPageIndex;
    private int _zoomPercent = 100;
    private string _searchQuery = string.Empty;
    private IReadOnlyList<PdfSearchResult> _searchResults = Array.Empty<PdfSearchResult>();
    /// <summary>
    /// -1 means no current result; SelectSearchResult and RefreshSearchResults keep the value
    /// within the current results.
    /// </summary>
    private int _currentSearchResultIndex = -1;
    private bool _isIndexing;
    private int _indexedPages;
    /// <summary>
    /// Set when adding a page would exceed the index budget. It stops IndexAllPagesAsync and is
    /// cleared by RemoveIndexedPage, which frees room and queues indexing again.
    /// </summary>
    private bool _searchIndexLimitReached;
    private bool _isBusy;
    private string _statusText = "Ready";
    private bool _hasStatusNotice;
    /// <summary>
    /// Document-search state is kept apart from the query-bar results: one navigated highlight plus
    /// every presented hit grouped by source page. GetSearchResults merges all three sources for
    /// drawing.
    /// </summary>
    private PdfSearchResult? _documentSearchHighlight;
    private Dictionary<int, PdfSearchResult[]> _documentSearchMatches = [];
    /// <summary>
    /// Counts document searches in progress. While it is above zero, OnPageTextLoaded leaves the
    /// persistent index alone, and the last search to finish trims or releases text.
    /// </summary>
    private int _documentSearchScanDepth;
    private bool _disposed;
    private bool _isActive;
    /// <summary>
    /// Async work captures this value when it starts and compares it through IsActivationCurrent
    /// before each step. Each Activate or Deactivate stores a new value, so work started under an
    /// older one stops.
    /// </summary>
    private long _activeGeneration;
    private CancellationToken _activationToken;
    /// <summary>
    /// Both sources are swapped with Interlocked so that exactly one party, the canceller or the
    /// finishing task, disposes each one.
    /// </summary>
    private CancellationTokenSource? _prefetchCancellation;
    private CancellationTokenSource? _visiblePagesCancellation;
    /// <summary>
    /// Incremented whenever visible-page work is restarted or deactivated; a running
    /// EnsureVisiblePagesAsync loop stops when its captured value no longer matches.
    /// </summary>
    private long _visiblePagesGeneration;
    private double _deviceScale = 1.0;

    public ObservableCollection<PdfEditorPageViewModel> Pages { get; } = [];
    public PdfEditHistory History { get; } = new(PdfEditHistory.DefaultMaximumEntries);
    public int MaximumRenderWidthPixels { get; init; } = 8192;

    /// <summary>
    /// Registers the workspace with the shared render cache, paired with ReleaseWorkspace in
    /// DisposeAsync. It then subscribes to history changes and builds one page view model per
    /// workspace page, sorted by source PageIndex, so the initial display order matches source
    /// order.
    /// </summary>
    public PdfEditorViewModel(IPdfEditorWorkspace workspace, bool ownsWorkspace)
    {
        ArgumentNullException.ThrowIfNull(workspace);
        Workspace = workspace;
        _ownsWorkspace = ownsWorkspace;
        PdfSharedRenderCache.RegisterWorkspace(workspace.CacheIdentity);
        History.Changed += History_Changed;
        _originalPages = workspace.Pages.OrderBy(page => page.PageIndex).Select(page => new PdfEditorPageViewModel(this, page)).ToList();
        foreach (var page in _originalPages)
            Pages.Add(page);
    }

    public event EventHandler<PdfEditorStateChangedEventArgs>? StateChanged;
    public event EventHandler<int>? NavigateRequested;
    public IPdfEditorWorkspace Workspace { get; }
    public int OriginalPageCount => _originalPages.Count;
    public int PageCount => Pages.Count;
    /// <summary>
    /// The retention figures scan _originalPages, so pages deleted by an edit still count while
    /// they hold an image or native text.
    /// </summary>
    internal int RetainedImageCount => _originalPages.Count(page => page.Image is not null);
    internal long RetainedImageBytes => _originalPages.Where(page => page.Image is not null).Sum(page => PdfSharedRenderCache.EstimateBitmapBytes(page.Image!));
    internal int RetainedNativeTextPageCount => _originalPages.Count(page => page.HasNativeTextObjects);
    public PdfEditorTool Tool { get => _tool; set => SetProperty(ref _tool, value); }
    /// <summary>
    /// Selection setter: the previous page index is read before SetProperty overwrites the field,
    /// so the overlays of both the old and the new page are invalidated. This lets the old
    /// highlight disappear and the new one draw even when the two objects sit on different pages.
    /// </summary>
    public PdfEditorTextObject? Selection
    {
        get => _selection;
        private set
        {
            var previousPageIndex = _selection?.PageIndex;
            if (!SetProperty(ref _selection, value)) return;
            if (previousPageIndex is { } oldPage) FindOriginalPage(oldPage)?.InvalidateOverlay();
            if (value is not null) FindOriginalPage(value.PageIndex)?.InvalidateOverlay();
            RaiseSelectionPropertiesChanged();
        }
    }

    /// <summary>
    /// Works like Selection: it redraws the overlays of the page that loses the block and the page
    /// that gains it, then refreshes every selection-dependent property.
    /// </summary>
    public PdfEditorTextBlock? SelectedTextBlock
    {
        get => _selectedTextBlock;
        private set
        {
            var previousPageIndex = _selectedTextBlock?.PageIndex;
            if (!SetProperty(ref _selectedTextBlock, value)) return;
            if (previousPageIndex is { } oldPage) FindOriginalPage(oldPage)?.InvalidateOverlay();
            if (value is not null) FindOriginalPage(value.PageIndex)?.InvalidateOverlay();
            RaiseSelectionPropertiesChanged();
        }
    }

    /// <summary>
    /// Only the selected block's page is redrawn, because a caret or range change never moves the
    /// block to another page.
    /// </summary>
    public PdfEditorTextSelection? TextSelection
    {
        get => _textSelection;
        private set
        {
            if (SetProperty(ref _textSelection, value))
            {
                if (SelectedTextBlock is { } selectedBlock) FindOriginalPage(selectedBlock.PageIndex)?.InvalidateOverlay();
                RaiseSelectionPropertiesChanged();
            }
        }
    }
    public bool HasSelection => Selection is not null || SelectedTextBlock is not null;
    /// <summary>
    /// A selected block takes precedence over a selected object. An object qualifies when it is
    /// directly editable or when it is recognized text that can be covered by an overlay.
    /// </summary>
    public bool CanEditSelection => SelectedTextBlock is { } selectedBlock ? selectedBlock.IsSafelyEditable : Selection is { } selected && (selected.IsSafelyEditable || selected.CanOverlayEdit);
    /// <summary>
    /// A native block qualifies for deletion only when its source block can be reconstructed; other
    /// blocks need IsSafelyEditable. For objects, recognized text also qualifies when it can be
    /// overlaid.
    /// </summary>
    public bool CanDeleteSelection => SelectedTextBlock is { } selectedBlock ? selectedBlock.Source == PdfEditorTextSource.Native ? selectedBlock.SourceBlock is { CanReconstruct: true } : selectedBlock.IsSafelyEditable : Selection is { } selected && (selected.IsSafelyEditable || (selected.Source == PdfEditorTextSource.Ocr && selected.CanOverlayEdit));
    /// <summary>
    /// Moving works only on objects, never while a block is selected. Recognized text is moved by
    /// re-drawing it as a new overlay, so its current text and style must also pass
    /// ValidateOverlayText.
    /// </summary>
    public bool CanMoveSelection => SelectedTextBlock is null && ((Selection?.IsSafelyEditable == true) || (Selection is { Source: PdfEditorTextSource.Ocr, CanOverlayEdit: true } recognized && ValidateOverlayText(recognized.Text, recognized.Style, out _)));

    /// <summary>
    /// The arms are tested in order, so the block cases win over the object cases. A native
    /// fragment group that is also IsSafelyEditable gets the word message because its arm comes
    /// first. The final arm is the hint shown when nothing is selected.
    /// </summary>
    public string SelectionActionHelp => SelectedTextBlock switch
    {
        { IsSafelyEditable: true } => "Edit this text naturally with the caret. Drag or hold Shift to select; press Ctrl+Enter to commit or Escape to cancel.",
        { } block when !string.IsNullOrWhiteSpace(block.EditRefusalReason) => "This PDF text can be selected and copied, but not changed. " + block.EditRefusalReason,
        { } => "This PDF text can be selected and copied, but its source structure is not safe to change.",
        _ => Selection switch
        {
            { IsNativeFragmentGroup: true } => "Selected PDF word can be edited, moved, deleted, or copied. Choose Edit text, double-click, or press F2 or Enter to edit.",
            { IsSafelyEditable: true } => "Selected native PDF text can be edited, moved, deleted, or copied. Choose Edit text, double-click, or press F2 or Enter to edit.",
            { Source: PdfEditorTextSource.Ocr, CanOverlayEdit: true } when CanMoveSelection => "Selected recognized text can be edited with an overlay, moved, covered, or copied. Choose Edit text, double-click, or press F2 or Enter to edit.",
            { Source: PdfEditorTextSource.Ocr, CanOverlayEdit: true } => "Selected recognized text can be copied or replaced, but its current characters cannot be moved into a saveable PDF overlay.",
            { EditRefusalReason: { } reason } when !string.IsNullOrWhiteSpace(reason) => "Selected text is view-only. " + reason,
            { } => "Selected text is view-only and can be copied.",
            _ => "Click PDF text to place the caret, then type, paste, or select across complete lines and paragraphs."
        }
    };

    /// <summary>
    /// The value is clamped to the current display positions and is 0 when there are no pages, so
    /// with 10 pages a request for 12 stores 9. A change trims retention around the new position
    /// and queues a delayed prefetch there.
    /// </summary>
    public int CurrentPageIndex
    {
        get => _currentPageIndex;
        set
        {
            var normalized = PageCount == 0 ? 0 : Math.Clamp(value, 0, PageCount - 1);
            if (!SetProperty(ref _currentPageIndex, normalized)) return;
            OnPropertyChanged(nameof(CurrentPageNumber));
            RaiseStateChanged();
            TrimPageRetention(normalized);
            QueueActivePrefetch(normalized);
        }
    }

    public int CurrentPageNumber => PageCount == 0 ? 0 : CurrentPageIndex + 1;
    /// <summary>
    /// After clamping, every page is told about the new zoom so its rendered size and overlay can
    /// update; an unchanged value raises nothing.
    /// </summary>
    public int ZoomPercent
    {
        get => _zoomPercent;
        private set
        {
            var normalized = Math.Clamp(value, MinimumZoomPercent, MaximumZoomPercent);
            if (!SetProperty(ref _zoomPercent, normalized)) return;
            OnPropertyChanged(nameof(ZoomScale));
            foreach (var page in _originalPages) page.NotifyZoomChanged();
            RaiseStateChanged();
        }
    }

    /// <summary>
    /// The percentage as a factor, so 150 percent gives 1.5; ReplaceDocumentSearchHit passes it to
    /// background sampling.
    /// </summary>
    public double ZoomScale => ZoomPercent / 100.0;
    public double DeviceScale => _deviceScale;
    /// <summary>
    /// A null query is stored as empty. Every change re-runs the index search and jumps to the
    /// first result, and background indexing starts only for a non-blank query while the editor is
    /// active.
    /// </summary>
    public string SearchQuery
    {
        get => _searchQuery;
        set
        {
            if (!SetProperty(ref _searchQuery, value ?? string.Empty)) return;
            RefreshSearchResults(resetSelection: true);
            if (!string.IsNullOrWhiteSpace(_searchQuery)) QueueActiveSearchIndex();
        }
    }
    public IReadOnlyList<PdfSearchResult> SearchResults => _searchResults;
    public int SearchResultCount => SearchResults.Count;
    /// <summary>
    /// The index, count and indexing properties each raise SearchStatus because that text is
    /// derived from them.
    /// </summary>
    public int CurrentSearchResultIndex { get => _currentSearchResultIndex; private set { if (SetProperty(ref _currentSearchResultIndex, value)) OnPropertyChanged(nameof(SearchStatus)); } }
    /// <summary>
    /// Precedence is blank query, then results, then indexing progress, then the index limit, then
    /// no matches. With CurrentSearchResultIndex 2 and 5 results it reads "3 of 5".
    /// </summary>
    public string SearchStatus => string.IsNullOrWhiteSpace(SearchQuery) ? string.Empty : SearchResultCount > 0 ? $"{CurrentSearchResultIndex + 1} of {SearchResultCount}" : IsIndexing ? $"Searching… {IndexedPages}/{OriginalPageCount} pages" : _searchIndexLimitReached ? "Search index limit reached" : "No matches";
    public bool IsIndexing { get => _isIndexing; private set { if (SetProperty(ref _isIndexing, value)) OnPropertyChanged(nameof(SearchStatus)); } }
    public int IndexedPages { get => _indexedPages; private set { if (SetProperty(ref _indexedPages, value)) OnPropertyChanged(nameof(SearchStatus)); } }

    public bool IsDirty => History.IsDirty || _hasPendingBlockEdit;
    public bool CanUndo => History.CanUndo;
    public bool CanRedo => History.CanRedo;
    public bool IsBusy { get => _isBusy; private set => SetProperty(ref _isBusy, value); }
    public string StatusText { get => _statusText; private set => SetProperty(ref _statusText, value); }
    public bool HasStatusNotice { get => _hasStatusNotice; private set => SetProperty(ref _hasStatusNotice, value); }
    public CancellationToken LifetimeToken => _lifetimeCancellation.Token;

    /// <summary>
    /// Only records the activation; RehydrateActiveViewAsync or later page changes start the actual
    /// rendering work.
    /// </summary>
    internal void Activate(long generation, CancellationToken activationToken)
    {
        _activeGeneration = generation;
        _activationToken = activationToken;
        _isActive = true;
    }

    /// <summary>
    /// Stores the new generation, cancels queued prefetch and visible renders, and bumps the
    /// visible-page generation so loops already running exit. It then forgets the visible set and
    /// releases every image, all native text and the search index.
    /// </summary>
    internal void Deactivate(long generation)
    {
        _activeGeneration = generation;
        _isActive = false;
        CancelQueuedPrefetch();
        CancelVisiblePageRequests();
        Interlocked.Increment(ref _visiblePagesGeneration);
        _visiblePageIndexes = new HashSet<int>();
        ReleaseAllTransient();
    }

    /// <summary>
    /// All four conditions must hold: still active, same generation, and neither the caller's token
    /// nor the activation token cancelled.
    /// </summary>
    internal bool IsActivationCurrent(long generation, CancellationToken token)
        => _isActive && generation == Volatile.Read(ref _activeGeneration) && !token.IsCancellationRequested && !_activationToken.IsCancellationRequested;

    /// <summary>
    /// Links the activation token with the viewport's token, so either one can stop the render and
    /// text load for this page under the generation that is current now.
    /// </summary>
    internal async Task EnsurePageForActiveViewAsync(PdfEditorPageViewModel page, CancellationToken viewportCancellationToken = default)
    {
        if (!_isActive) return;
        using var linkedCancellation = CancellationTokenSource.CreateLinkedTokenSource(_activationToken, viewportCancellationToken);
        await EnsurePageAsync(page, _activeGeneration, linkedCancellation.Token);
    }

    /// <summary>
    /// Captures the generation and token before awaiting, so an Activate or Deactivate during the
    /// prefetch makes the later check fail. Indexing is then started without waiting for it to
    /// finish.
    /// </summary>
    internal async Task RehydrateActiveViewAsync()
    {
        if (!_isActive) return;
        var generation = _activeGeneration;
        var token = _activationToken;
        await PrefetchAsync(CurrentPageIndex, token, generation);
        if (IsActivationCurrent(generation, token) && !string.IsNullOrWhiteSpace(SearchQuery))
            IndexAllPagesAsync(token, generation);
    }

    /// <summary>
    /// Uses the display position, so after a reorder this describes the page shown at
    /// CurrentPageIndex, with its effective rotation.
    /// </summary>
    public PdfEditorPageDescriptor? CurrentPageDescriptor => PageCount == 0 ? null : Pages[CurrentPageIndex].EffectiveDescriptor;

    /// <summary>
    /// Renders and loads text for the first displayed page, then prefetches around it. A text-load
    /// failure becomes a status notice, but a render failure or cancellation reaches the caller.
    /// With no pages it only raises StateChanged.
    /// </summary>
    public async Task InitializeAsync(CancellationToken cancellationToken = default, long activationGeneration = 0)
    {
        ThrowIfDisposed();
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _lifetimeCancellation.Token);
        if (Pages.Count == 0)
        {
            RaiseStateChanged();
            return;
        }

        await Pages[0].EnsureRenderedAsync(linked.Token, activationGeneration);
        try
        {
            await Pages[0].EnsureTextLoadedAsync(linked.Token, activationGeneration);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            ReportStatusNotice("Page 1 text selection is unavailable · " + exception.Message);
        }
        await PrefetchAsync(0, linked.Token, activationGeneration);
        RaiseStateChanged();
    }

    /// <summary>
    /// Ignores non-finite, zero or negative scales and changes under 0.001, so moving from 1.25 to
    /// 1.2505 does nothing. A real change resizes every page, trims retention and re-queues renders
    /// at the new pixel density.
    /// </summary>
    public void SetDeviceScale(double scale)
    {
        if (!double.IsFinite(scale) || scale <= 0 || Math.Abs(scale - _deviceScale) < 0.001) return;
        _deviceScale = scale;
        foreach (var page in _originalPages)
            page.NotifyZoomChanged();
        TrimPageRetention(CurrentPageIndex);
        RefreshCurrentRender();
    }

    /// <summary>
    /// Each zoom helper goes through the clamping ZoomPercent setter, so ZoomIn at 400 leaves the
    /// zoom at 400 and raises no change.
    /// </summary>
    public void SetZoom(int percent) => ZoomPercent = percent;
    public void ZoomIn() => SetZoom(ZoomPercent + ZoomStepPercent);
    public void ZoomOut() => SetZoom(ZoomPercent - ZoomStepPercent);
    public void ResetZoom() => SetZoom(100);
    /// <summary>
    /// Selecting an object clears a selected block first, with TextSelection cleared while the
    /// block is still set so that its page overlay is redrawn. The current page follows the object
    /// by display position; if its page was deleted, IndexOf gives -1 and the page stays. View-only
    /// objects show the help text as a notice, and otherwise any earlier notice is cleared.
    /// </summary>
    public void Select(PdfEditorTextObject? item)
    {
        if (SelectedTextBlock is not null)
        {
            TextSelection = null;
            SelectedTextBlock = null;
        }
        Selection = item;
        if (item is not null)
        {
            var pageIndex = Pages.IndexOf(FindOriginalPage(item.PageIndex)!);
            if (pageIndex >= 0) CurrentPageIndex = pageIndex;
        }
        if (item is not null && !CanEditSelection)
        {
            ReportStatusNotice(SelectionActionHelp);
            return;
        }
        if (HasStatusNotice)
        {
            HasStatusNotice = false;
            RaiseStateChanged();
        }
    }

    /// <summary>
    /// Clears any object selection. The caller's range is kept only when it belongs to this block,
    /// with both offsets clamped to the text length. For a 20-character block, anchor 3 and active
    /// 50 become 3 and 20; any other case selects the whole text from 0 to its length.
    /// </summary>
    public void SelectTextBlock(PdfEditorTextBlock? block, PdfEditorTextSelection? selection = null)
    {
        if (Selection is not null) Selection = null;
        SelectedTextBlock = block;
        TextSelection = block is null
            ? null
            : selection is { BlockId: var blockId } sourceSelection && blockId == block.Id
                ? new PdfEditorTextSelection(
                    blockId,
                    Math.Clamp(sourceSelection.AnchorOffset, 0, block.Text.Length),
                    Math.Clamp(sourceSelection.ActiveOffset, 0, block.Text.Length))
                : new PdfEditorTextSelection(block.Id, 0, block.Text.Length);
        if (block is not null)
        {
            var pageIndex = Pages.IndexOf(FindOriginalPage(block.PageIndex)!);
            if (pageIndex >= 0) CurrentPageIndex = pageIndex;
            if (!block.IsSafelyEditable)
            {
                ReportStatusNotice(SelectionActionHelp);
                return;
            }
            if (HasStatusNotice)
            {
                HasStatusNotice = false;
                RaiseStateChanged();
            }
        }
    }

    /// <summary>
    /// Updates for another block are ignored. Offsets are clamped to the pending edit's text when
    /// that edit is for this block, because the caret then moves through the edited text, not the
    /// original.
    /// </summary>
    public void UpdateTextSelection(PdfEditorTextSelection selection)
    {
        if (SelectedTextBlock?.Id != selection.BlockId) return;
        var length = _pendingBlockEdit?.Block.Id == selection.BlockId ? _pendingBlockEdit.Text.Length : SelectedTextBlock.Text.Length;
        TextSelection = new PdfEditorTextSelection(selection.BlockId, Math.Clamp(selection.AnchorOffset, 0, length), Math.Clamp(selection.ActiveOffset, 0, length));
    }

    /// <summary>
    /// Setting false also drops the pending payload. Setting true only raises the flag, so IsDirty
    /// turns true even before a payload exists; an unchanged value raises nothing.
    /// </summary>
    internal void SetPendingBlockEdit(bool hasPendingEdit)
    {
        if (_hasPendingBlockEdit == hasPendingEdit) return;
        _hasPendingBlockEdit = hasPendingEdit;
        if (!hasPendingEdit) _pendingBlockEdit = null;
        OnPropertyChanged(nameof(IsDirty));
        RaiseStateChanged();
    }

    /// <summary>
    /// The payload is replaced on every call, but IsDirty and StateChanged are raised only when the
    /// flag was previously off, so typing does not fire an event per keystroke.
    /// </summary>
    internal void SetPendingBlockEdit(PdfEditorTextBlock block, string text, PdfBackgroundSample background)
    {
        ArgumentNullException.ThrowIfNull(block);
        ArgumentNullException.ThrowIfNull(text);
        _pendingBlockEdit = new PdfPendingBlockEdit(block, text, background);
        if (!_hasPendingBlockEdit)
        {
            _hasPendingBlockEdit = true;
            OnPropertyChanged(nameof(IsDirty));
            RaiseStateChanged();
        }
    }

    internal PdfPendingBlockEdit? PendingBlockEdit => _pendingBlockEdit;

    /// <summary>
    /// Returns true when nothing is pending; otherwise the result of ReplaceTextBlock with the
    /// background sampled when the edit was recorded.
    /// </summary>
    internal bool CommitPendingBlockEdit()
        => _pendingBlockEdit is not { } pending || ReplaceTextBlock(pending.Block, pending.Text, pending.Background.Argb, pending.Background.IsUniformOpaque);

    /// <summary>
    /// Moving the caret within the same block keeps the edit pending; moving to any other block
    /// commits it first.
    /// </summary>
    internal bool CommitPendingBlockEditBefore(Guid nextBlockId)
        => _pendingBlockEdit is not { } pending || pending.Block.Id == nextBlockId || CommitPendingBlockEdit();

    /// <summary>
    /// Rejects a missing page, a non-finite origin, text that fails overlay validation, and an
    /// estimated box that leaves the page. On success it selects the new object by looking it up by
    /// id among the effective objects, and Select(null) clears the selection if it is not found.
    /// </summary>
    public bool AddText(int pageIndex, PdfEditorPoint origin, string text, PdfEditorTextStyle? style = null)
    {
        if (FindOriginalPage(pageIndex) is null)
        {
            ReportStatusNotice("The selected PDF page is no longer available.");
            return false;
        }
        if (!double.IsFinite(origin.X) || !double.IsFinite(origin.Y))
        {
            ReportStatusNotice("The PDF text position is invalid.");
            return false;
        }
        if (!ValidateOverlayText(text, style ?? PdfEditorTextStyle.Default, out var validationMessage))
        {
            ReportStatusNotice(validationMessage);
            return false;
        }
        var normalizedStyle = style ?? PdfEditorTextStyle.Default;
        // The width is a rough estimate at 0.58 em per character, clamped between one em and 360
        // points, or exactly one em when one em exceeds 360 points. For example, 10 characters at
        // 12 pt give 69.6 points, and the box height is 1.3 em starting a quarter em below the
        // baseline.
        var estimatedWidth = Math.Clamp(text.Length * normalizedStyle.FontSizePoints * 0.58, normalizedStyle.FontSizePoints, Math.Max(normalizedStyle.FontSizePoints, 360));
        var bounds = new PdfEditorRect(origin.X, origin.Y - normalizedStyle.FontSizePoints * 0.25, estimatedWidth, normalizedStyle.FontSizePoints * 1.3);
        if (!IsWithinPage(FindOriginalPage(pageIndex)!.EffectiveDescriptor, bounds))
        {
            ReportStatusNotice("Added text must remain inside the PDF page.");
            return false;
        }
        var addedId = Guid.NewGuid();
        // Two separate ids are created: one for the history operation and one for the added text
        // object, which later edits target.
        if (!Apply(new PdfAddTextOperation(Guid.NewGuid(), pageIndex, addedId, text, origin, bounds, normalizedStyle))) return false;
        Select(GetEffectiveTextObjects(pageIndex).FirstOrDefault(item => item.Id == addedId));
        return true;
    }

    /// <summary>
    /// Empty text is treated as a delete, and unchanged text succeeds without adding a history
    /// entry. Recognized text is checked with the overlay rules, covering size and scale, because
    /// it will be drawn as new text; native text only needs to be a valid single line.
    /// </summary>
    public bool ReplaceSelection(string replacement, uint backgroundArgb = 0xFFFFFFFF)
    {
        if (Selection is not { } selection || !CanEditSelection) return false;
        if (string.IsNullOrEmpty(replacement)) return DeleteSelection(backgroundArgb);
        if (string.Equals(replacement, selection.Text, StringComparison.Ordinal))
        {
            HasStatusNotice = false;
            return true;
        }
        if (!(selection.Source == PdfEditorTextSource.Ocr
                ? ValidateOverlayText(replacement, selection.Style, out var message)
                : ValidateReplacementText(replacement, out message)))
        {
            ReportStatusNotice(message);
            return false;
        }
        // The top byte of the ARGB value is alpha, so 0xFFFFFFFF passes and 0x80FFFFFF, at alpha
        // 128, is refused. The replacement overlay starts at the old bounds' corner and keeps them
        // as both covered and target area.
        if (selection.Source == PdfEditorTextSource.Ocr)
        {
            if (backgroundArgb >> 24 != 255u || !IsWithinPage(FindOriginalPage(selection.PageIndex)!.EffectiveDescriptor, selection.Bounds))
            {
                ReportStatusNotice("Replacing recognized text requires a solid background and an area within the page.");
                return false;
            }
            var addedId = Guid.NewGuid();
            if (!Apply(new PdfOverlayOcrTextOperation(
                    Guid.NewGuid(),
                    selection.PageIndex,
                    selection.Id,
                    Guid.NewGuid(),
                    addedId,
                    replacement,
                    new(selection.Bounds.X, selection.Bounds.Y),
                    selection.Bounds,
                    selection.Bounds,
                    selection.Style,
                    backgroundArgb)))
                return false;
            Select(GetEffectiveTextObjects(selection.PageIndex).FirstOrDefault(item => item.Id == addedId));
            return true;
        }
        // Multi-fragment words keep their native fragments when the replacement has one text
        // element per fragment. Otherwise the word becomes a standard-font overlay fitted into the
        // original word box, and the new object is selected instead of the original.
        if (selection is { IsNativeFragmentGroup: true, FragmentLocators: { Count: > 1 } fragments })
        {
            var keepsNativeFragments = PdfTextFragmentUtilities.HasOneTextElementPerFragment(replacement, fragments);
            var normalizedStyle = keepsNativeFragments ? selection.Style : CreateUnicodeOverlayStyle(selection);
            if (!keepsNativeFragments && !PdfTextLayoutFitter.TryFitToWordBox(replacement, normalizedStyle, selection.Bounds, out normalizedStyle, out var fitFailure))
            {
                ReportStatusNotice(fitFailure);
                return false;
            }
            if (!ValidateOverlayText(replacement, normalizedStyle, out var normalizedValidationMessage))
            {
                ReportStatusNotice(normalizedValidationMessage);
                return false;
            }
            var bounds = selection.Bounds;
            if (!IsWithinPage(FindOriginalPage(selection.PageIndex)!.EffectiveDescriptor, bounds))
            {
                ReportStatusNotice("The edited PDF word must remain inside the page.");
                return false;
            }
            var addOperationId = Guid.NewGuid();
            var addedObjectId = Guid.NewGuid();
            if (!Apply(new PdfReplaceTextGroupOperation(
                    Guid.NewGuid(),
                    selection.PageIndex,
                    selection.Id,
                    fragments,
                    addOperationId,
                    addedObjectId,
                    replacement,
                    selection.Style.Matrix is { } matrix ? new PdfEditorPoint(matrix.E, matrix.F) : new(bounds.X, bounds.Y),
                    selection.Bounds,
                    bounds,
                    normalizedStyle,
                    backgroundArgb)))
                return false;
            Select(GetEffectiveTextObjects(selection.PageIndex).FirstOrDefault(item => item.Id == (keepsNativeFragments ? selection.Id : addedObjectId)));
            return true;
        }
        // Text that was added earlier and carries a maximum width is refitted to that full width
        // at normal horizontal scale. The operation still records the current bounds with the
        // fitted style.
        if (selection is { Source: PdfEditorTextSource.Added, Locator: null, MaximumWidthPoints: { } maximumWidth })
        {
            var normalizedStyle = selection.Style with { HorizontalScale = 1 };
            var bounds = selection.Bounds with { Width = maximumWidth };
            if (!PdfTextLayoutFitter.TryFitToWordBox(replacement, normalizedStyle, bounds, out normalizedStyle, out var fitFailure))
            {
                ReportStatusNotice(fitFailure);
                return false;
            }
            if (!ValidateOverlayText(replacement, normalizedStyle, out var normalizedValidationMessage))
            {
                ReportStatusNotice(normalizedValidationMessage);
                return false;
            }
            if (!Apply(new PdfReplaceTextOperation(
                    Guid.NewGuid(),
                    selection.PageIndex,
                    selection.Id,
                    null,
                    replacement,
                    selection.Bounds,
                    normalizedStyle,
                    backgroundArgb)))
                return false;
            Select(GetEffectiveTextObjects(selection.PageIndex).FirstOrDefault(item => item.Id == selection.Id));
            return true;
        }
        // Any other editable object is replaced in place through its native locator, keeping its
        // bounds and style.
        if (!Apply(new PdfReplaceTextOperation(Guid.NewGuid(), selection.PageIndex, selection.Id, selection.Locator, replacement, selection.Bounds, selection.Style, backgroundArgb))) return false;
        Select(GetEffectiveTextObjects(selection.PageIndex).FirstOrDefault(item => item.Id == selection.Id));
        return true;
    }

    /// <summary>
    /// Recognized text is removed by painting an opaque cover over its bounds, so a translucent
    /// background is refused. Native text must be IsSafelyEditable; multi-fragment words are
    /// deleted as a group. A successful delete clears the selection.
    /// </summary>
    public bool DeleteSelection(uint backgroundArgb = 0xFFFFFFFF)
    {
        if (Selection is not { } selection) return false;
        if (selection.Source == PdfEditorTextSource.Ocr)
        {
            if (backgroundArgb >> 24 != 255u)
            {
                ReportStatusNotice("Removing recognized text requires a solid background.");
                return false;
            }
            if (!Apply(new PdfCoverOcrTextOperation(Guid.NewGuid(), selection.PageIndex, selection.Id, selection.Bounds, backgroundArgb))) return false;
            Selection = null;
            return true;
        }
        if (!selection.IsSafelyEditable)
        {
            ReportStatusNotice(SelectionActionHelp);
            return false;
        }
        if (selection is { IsNativeFragmentGroup: true, FragmentLocators: { Count: > 1 } fragments })
        {
            if (!Apply(new PdfDeleteTextGroupOperation(Guid.NewGuid(), selection.PageIndex, selection.Id, fragments, selection.Bounds, backgroundArgb))) return false;
            Selection = null;
            return true;
        }
        if (!Apply(new PdfDeleteTextOperation(Guid.NewGuid(), selection.PageIndex, selection.Id, selection.Locator, selection.Bounds, backgroundArgb))) return false;
        Selection = null;
        return true;
    }

    /// <summary>
    /// Deltas with a non-finite component, or with both components under 0.001 points, return false
    /// without any notice. The translated bounds must stay on the page, checked with the same
    /// tolerance as added text.
    /// </summary>
    public bool MoveSelection(PdfEditorPoint delta, uint backgroundArgb = 0xFFFFFFFF)
    {
        if (Selection is not { } selection || !double.IsFinite(delta.X) || !double.IsFinite(delta.Y) || (Math.Abs(delta.X) < 0.001 && Math.Abs(delta.Y) < 0.001)) return false;
        if (!CanMoveSelection)
        {
            ReportStatusNotice(SelectionActionHelp);
            return false;
        }
        var target = selection.Bounds.Translate(delta);
        if (!IsWithinPage(FindOriginalPage(selection.PageIndex)!.EffectiveDescriptor, target))
        {
            ReportStatusNotice("Moved text must remain inside the PDF page.");
            return false;
        }
        // Recognized text cannot be shifted in place. It is re-drawn as an overlay at the new
        // position while its old bounds are covered, which is why it needs valid overlay text and
        // an opaque background.
        if (selection.Source == PdfEditorTextSource.Ocr)
        {
            if (!ValidateOverlayText(selection.Text, selection.Style, out var recognizedMoveValidationMessage))
            {
                ReportStatusNotice(recognizedMoveValidationMessage);
                return false;
            }
            if (backgroundArgb >> 24 != 255u)
            {
                ReportStatusNotice("Moving recognized text requires a solid background.");
                return false;
            }
            var addedId = Guid.NewGuid();
            if (!Apply(new PdfOverlayOcrTextOperation(
                    Guid.NewGuid(),
                    selection.PageIndex,
                    selection.Id,
                    Guid.NewGuid(),
                    addedId,
                    selection.Text,
                    new(selection.Bounds.X + delta.X, selection.Bounds.Y + delta.Y),
                    selection.Bounds,
                    target,
                    selection.Style,
                    backgroundArgb)))
                return false;
            Select(GetEffectiveTextObjects(selection.PageIndex).FirstOrDefault(item => item.Id == addedId));
            return true;
        }
        // Multi-fragment words move as one group so that their fragments keep the same relative
        // spacing, and the same object id stays selected.
        if (selection is { IsNativeFragmentGroup: true, FragmentLocators: { Count: > 1 } fragments })
        {
            if (!Apply(new PdfMoveTextGroupOperation(Guid.NewGuid(), selection.PageIndex, selection.Id, fragments, selection.Bounds, delta, backgroundArgb))) return false;
            Select(GetEffectiveTextObjects(selection.PageIndex).FirstOrDefault(item => item.Id == selection.Id));
            return true;
        }
        if (!Apply(new PdfMoveTextOperation(Guid.NewGuid(), selection.PageIndex, selection.Id, selection.Locator, delta, backgroundArgb))) return false;
        Select(GetEffectiveTextObjects(selection.PageIndex).FirstOrDefault(item => item.Id == selection.Id));
        return true;
    }

    /// <summary>
    /// Page operations record the page's source index rather than its display position, so they
    /// still target the same page after reorders.
    /// </summary>
    public void RotateCurrentPage(int quarterTurnsClockwise)
    {
        if (PageCount == 0 || quarterTurnsClockwise == 0) return;
        var page = Pages[CurrentPageIndex];
        Apply(new PdfRotatePageOperation(Guid.NewGuid(), page.PageIndex, quarterTurnsClockwise));
    }

    /// <summary>
    /// The last remaining page cannot be deleted; with one page this does nothing.
    /// </summary>
    public void DeleteCurrentPage()
    {
        if (PageCount <= 1) return;
        var page = Pages[CurrentPageIndex];
        Apply(new PdfDeletePageOperation(Guid.NewGuid(), page.PageIndex));
    }

    /// <summary>
    /// The destination is a display position, clamped to the page list. At position 0 an offset of
    /// -1 lands on 0 again and nothing happens; at position 3 of 5 an offset of +5 moves the page
    /// to 4.
    /// </summary>
    public void MoveCurrentPage(int offset)
    {
        if (PageCount < 2 || offset == 0) return;
        var destination = Math.Clamp(CurrentPageIndex + offset, 0, PageCount - 1);
        if (destination == CurrentPageIndex) return;
        var page = Pages[CurrentPageIndex];
        Apply(new PdfReorderPageOperation(Guid.NewGuid(), page.PageIndex, destination));
    }

    public bool Undo() => History.Undo();
    public bool Redo() => History.Redo();
    public void MarkSaved() => History.MarkSaved();
    public void MarkSaved(PdfEditorEditSnapshot savedSnapshot) => History.MarkSaved(savedSnapshot);
    public PdfEditorEditSnapshot CreateEditSnapshot() => History.CreateSnapshot();

    /// <summary>
    /// Throws for an unknown source page. The status line is updated directly without raising
    /// StateChanged, and any earlier notice flag is cleared.
    /// </summary>
    public void ApplyOcrTextObjects(int sourcePageIndex, IReadOnlyList<PdfEditorTextObject> textObjects)
    {
        var page = FindOriginalPage(sourcePageIndex) ?? throw new ArgumentOutOfRangeException(nameof(sourcePageIndex));
        page.ApplyOcrTextObjects(textObjects);
        StatusText = textObjects.Count == 0 ? "No text was recognized" : $"Recognized text · {textObjects.Count:N0} regions";
        HasStatusNotice = false;
    }

    public void SetBusy(bool isBusy, string statusText)
    {
        IsBusy = isBusy;
        StatusText = statusText;
        HasStatusNotice = false;
        RaiseStateChanged();
    }

    /// <summary>
    /// The block must still exist among the effective blocks, unless a pending edit targets the
    /// same block on the same page. Line endings are normalized first, so "a\r\nb\rc" becomes
    /// "a\nb\nc". Unchanged text just clears the pending flag. The save path is then chosen by
    /// source: native source block, recognized text, legacy text object, or a refusal.
    /// </summary>
    public bool ReplaceTextBlock(PdfEditorTextBlock block, string replacement, uint backgroundArgb, bool backgroundIsUniform = true)
    {
        ArgumentNullException.ThrowIfNull(block);
        if (_pendingBlockEdit?.Block.Id != block.Id || _pendingBlockEdit.Block.PageIndex != block.PageIndex)
            if (!GetEffectiveTextBlocks(block.PageIndex).Any(item => item.Id == block.Id))
            {
                ReportStatusNotice("This PDF text region is no longer available.");
                return false;
            }
        var normalized = (replacement ?? string.Empty).Replace("\r\n", "\n", StringComparison.Ordinal).Replace('\r', '\n');
        if (!ValidateBlockText(normalized, out var validationMessage))
        {
            ReportStatusNotice(validationMessage);
            return false;
        }
        if (string.Equals(normalized, block.Text, StringComparison.Ordinal))
        {
            SetPendingBlockEdit(false);
            return true;
        }
        // The existing text is checked as well as the new text, since a block that already needs
        // complex shaping cannot be re-laid out.
        if (PdfTextShapingSafety.RequiresComplexShaping(block.Text, out var existingScalar))
        {
            ReportStatusNotice($"PDF text containing U+{existingScalar:X4} requires complex shaping that is not available yet.");
            return false;
        }
        if (!PdfTextBlockInteraction.TryPreflightReplacement(block, normalized, out var preflightFailure))
        {
            ReportStatusNotice(preflightFailure);
            return false;
        }
        // Native blocks whose new text needs reflow require CanReconstruct, and all native edits
        // need either in-place editability or reconstruction. After success, the caret is placed
        // at the end of the new text, so "abc" gives offsets 3 and 3.
        if (block.SourceBlock is { } sourceBlock)
        {
            if (PdfTextBlockInteraction.RequiresReconstruction(block, normalized) && !sourceBlock.CanReconstruct)
            {
                ReportStatusNotice(sourceBlock.ReconstructionRefusalReason ?? "This PDF text region can preserve its current character layout, but it cannot be safely reflowed.");
                return false;
            }
            if (!sourceBlock.IsSafelyEditable && !sourceBlock.CanReconstruct)
            {
                ReportStatusNotice(sourceBlock.EditRefusalReason ?? "This PDF text region is not structurally safe to edit.");
                return false;
            }
            if (!Apply(new PdfReplaceTextBlockOperation(
                    Guid.NewGuid(),
                    block.PageIndex,
                    block.Id,
                    sourceBlock,
                    normalized,
                    block.Bounds,
                    block.Style,
                    backgroundArgb,
                    backgroundIsUniform)))
                return false;
            SetPendingBlockEdit(false);
            var updated = GetEffectiveTextBlocks(block.PageIndex).FirstOrDefault(item => item.Id == block.Id);
            SelectTextBlock(updated, updated is null ? null : new(updated.Id, normalized.Length, normalized.Length));
            return true;
        }
        // Recognized text is covered and re-drawn, so it needs a uniform, fully opaque background.
        // The replacement layout is built here so the operation stores the exact lines that will
        // be drawn.
        if (block.OcrSourceObject is { } ocrSource)
        {
            if (!backgroundIsUniform || backgroundArgb >> 24 != 255u)
            {
                ReportStatusNotice("This recognized text sits on a textured or nonuniform background, so CalleVia will not cover it automatically.");
                return false;
            }
            var replacementBlock = PdfEditorTextLayoutFactory.WithText(block, normalized);
            if (!Apply(new PdfReplaceOcrTextBlockOperation(
                    Guid.NewGuid(),
                    block.PageIndex,
                    block.Id,
                    ocrSource,
                    normalized,
                    block.Bounds,
                    replacementBlock.Style,
                    backgroundArgb,
                    replacementBlock.Lines)))
                return false;
            SetPendingBlockEdit(false);
            var updated = GetEffectiveTextBlocks(block.PageIndex).FirstOrDefault(item => item.Id == block.Id);
            SelectTextBlock(updated, updated is null ? null : new(updated.Id, normalized.Length, normalized.Length));
            return true;
        }
        // Legacy blocks are edited through the single-object path. Select drops the block
        // selection, ReplaceSelection does the work, and the pending flag is cleared whether or
        // not it succeeded.
        if (block.SourceTextObject is { } legacySource)
        {
            if (!backgroundIsUniform || backgroundArgb >> 24 != 255u)
            {
                ReportStatusNotice("This legacy text edit requires a uniform opaque background preview.");
                return false;
            }
            Select(legacySource);
            var replaced = ReplaceSelection(normalized, backgroundArgb);
            SetPendingBlockEdit(false);
            return replaced;
        }
        ReportStatusNotice("This PDF text region has no safe save mapping.");
        return false;
    }

    internal static bool ValidateReplacementText(string text, out string message)
    {
        if (string.IsNullOrEmpty(text)) { message = "Enter replacement text."; return false; }
        if (text.Length > 16384) { message = "PDF text is limited to 16,384 characters per object."; return false; }
        if (text.Any(char.IsControl) || text.Contains('\u2028') || text.Contains('\u2029')) { message = "PDF text must be a single line and cannot contain control characters such as tabs."; return false; }
        for (var index = 0; index < text.Length; index++)
        {
            if (char.IsHighSurrogate(text[index]))
            {
                if (index + 1 >= text.Length || !char.IsLowSurrogate(text[index + 1])) { message = "PDF text must contain well-formed Unicode characters."; return false; }
                index++;
            }
            else if (char.IsLowSurrogate(text[index])) { message = "PDF text must contain well-formed Unicode characters."; return false; }
        }
        if (PdfTextShapingSafety.RequiresComplexShaping(text, out var complexScalar))
        {
            message = $"PDF text containing U+{complexScalar:X4} requires complex shaping that is not available yet.";
            return false;
        }
        message = string.Empty;
        return true;
    }

    /// <summary>
    /// Block text may contain "\n" but no other control character, so callers must turn "\r" into
    /// "\n" first, as ReplaceTextBlock does. Null is refused, but the loop places no minimum
    /// length, and the limit is 250,000 UTF-16 units.
    /// </summary>
    internal static bool ValidateBlockText(string text, out string message)
    {
        if (text is null) { message = "Enter PDF text."; return false; }
        if (text.Length > 250_000) { message = "A PDF text region is limited to 250,000 characters."; return false; }
        for (var index = 0; index < text.Length; index++)
        {
            var character = text[index];
            if (character is '\n') continue;
            if (char.IsControl(character) || character is '\u2028' or '\u2029')
            {
                message = "PDF text regions support normal line breaks, but not tabs or other control characters.";
                return false;
            }
            if (char.IsHighSurrogate(character))
            {
                if (index + 1 >= text.Length || !char.IsLowSurrogate(text[index + 1])) { message = "PDF text must contain well-formed Unicode characters."; return false; }
                index++;
            }
            else if (char.IsLowSurrogate(character))
            {
                message = "PDF text must contain well-formed Unicode characters.";
                return false;
            }
        }
        if (PdfTextShapingSafety.RequiresComplexShaping(text, out var complexScalar))
        {
            message = $"PDF text containing U+{complexScalar:X4} requires complex shaping that is not available yet.";
            return false;
        }
        message = string.Empty;
        return true;
    }

    /// <summary>
    /// Adds the overlay limits to the single-line rules: a finite font size from 1 to 500 points,
    /// so 0.5 points fails, and a finite horizontal scale from the fitter's readable minimum up to
    /// 4.
    /// </summary>
    internal static bool ValidateOverlayText(string text, PdfEditorTextStyle normalizedStyle, out string message)
    {
        if (!ValidateReplacementText(text, out message)) return false;
        if (!double.IsFinite(normalizedStyle.FontSizePoints) || normalizedStyle.FontSizePoints is < 1 or > 500)
        {
            message = "PDF text size must be between 1 and 500 points.";
            return false;
        }
        if (!double.IsFinite(normalizedStyle.HorizontalScale) || normalizedStyle.HorizontalScale is < PdfTextLayoutFitter.MinimumReadableHorizontalScale or > 4)
        {
            message = "PDF text horizontal scale must be between 55% and 400%.";
            return false;
        }
        message = string.Empty;
        return true;
    }

    /// <summary>
    /// Maps the word's standard font name to a system family by prefix: Times to Times New Roman,
    /// Courier to Courier New, and anything else to Arial. Bold and italic are read from the name,
    /// the matrix is dropped, the scale reset to 1, and the size taken from the effective size
    /// within the bounds.
    /// </summary>
    private static PdfEditorTextStyle CreateUnicodeOverlayStyle(PdfEditorTextObject selection)
    {
        var standard = PdfDocumentWorkspace.NormalizeStandardFont(selection.Style);
        var family = standard.StartsWith("Times", StringComparison.Ordinal) ? "Times New Roman" :
            standard.StartsWith("Courier", StringComparison.Ordinal) ? "Courier New" : "Arial";
        return selection.Style with
        {
            FontFamily = family,
            FontSizePoints = PdfTextFragmentUtilities.EffectiveFontSize(selection.Style, selection.Bounds),
            Matrix = null,
            IsBold = standard.Contains("Bold", StringComparison.Ordinal),
            IsItalic = standard.Contains("Italic", StringComparison.Ordinal) || standard.Contains("Oblique", StringComparison.Ordinal),
            HorizontalScale = 1
        };
    }

    /// <summary>
    /// Builds a page's current blocks by replaying, in history order, every operation for that
    /// source page over the page's source blocks keyed by id. The result is sorted from highest Y
    /// down, then left to right, and cached. An unknown page returns an empty list that is not
    /// cached.
    /// </summary>
    public IReadOnlyList<PdfEditorTextBlock> GetEffectiveTextBlocks(int pageIndex)
    {
        if (_effectiveTextBlockCache.TryGetValue(pageIndex, out var cached)) return cached;
        var original = FindOriginalPage(pageIndex);
        if (original is null) return Array.Empty<PdfEditorTextBlock>();
        var blocks = original.SourceTextBlocks.ToDictionary(item => item.Id);

        foreach (var operation in History.CurrentOperations.Where(item => item.PageIndex == pageIndex))
        {
            switch (operation)
            {
                // Replacement cases apply only when their target id is present; operations for ids
                // that are missing are skipped.
                case PdfReplaceTextBlockOperation replacement when blocks.TryGetValue(replacement.TargetBlockId, out var existing):
                    blocks[replacement.TargetBlockId] = PdfEditorTextLayoutFactory.WithText(existing, replacement.ReplacementText);
                    break;
                case PdfReplaceOcrTextBlockOperation replacement when blocks.TryGetValue(replacement.TargetBlockId, out var existing):
                    blocks[replacement.TargetBlockId] = existing with
                    {
                        Text = replacement.ReplacementText,
                        Lines = replacement.ReplacementLines,
                        Style = replacement.Style
                    };
                    break;
                // An overlay removes the recognized block and adds a one-block layout built from
                // the added effective object. The block lookup therefore depends on
                // GetEffectiveTextObjects for the same page.
                case PdfOverlayOcrTextOperation overlay:
                    blocks.Remove(overlay.TargetOcrObjectId);
                    if (GetEffectiveTextObjects(pageIndex).FirstOrDefault(item => item.Id == overlay.AddedObjectId) is { } overlayObject)
                    {
                        var overlayBlock = PdfEditorTextLayoutFactory.FromTextObjects(
                            original.EffectiveDescriptor,
                            [overlayObject]).Blocks[0];
                        blocks[overlayBlock.Id] = overlayBlock;
                    }
                    break;
                case PdfCoverOcrTextOperation cover:
                    blocks.Remove(cover.TargetOcrObjectId);
                    break;
                case PdfAddTextOperation add:
                    if (GetEffectiveTextObjects(pageIndex).FirstOrDefault(item => item.Id == add.AddedObjectId) is { } addedObject)
                    {
                        var addedBlock = PdfEditorTextLayoutFactory.FromTextObjects(
                            original.EffectiveDescriptor,
                            [addedObject]).Blocks[0];
                        blocks[addedBlock.Id] = addedBlock;
                    }
                    break;
            }
        }
        var effective = Array.AsReadOnly(blocks.Values
            .OrderByDescending(item => item.Bounds.Y)
            .ThenBy(item => item.Bounds.X)
            .ToArray());
        _effectiveTextBlockCache[pageIndex] = effective;
        return effective;
    }

    /// <summary>
    /// Replays the same history over the page's source text objects. Block replacements are applied
    /// here only when an object has the same id as the replaced block.
    /// </summary>
    public IReadOnlyList<PdfEditorTextObject> GetEffectiveTextObjects(int pageIndex)
    {
        if (_effectiveTextObjectCache.TryGetValue(pageIndex, out var cached)) return cached;
        var original = FindOriginalPage(pageIndex);
        if (original is null) return Array.Empty<PdfEditorTextObject>();
        var objects = original.SourceTextObjects.ToDictionary(item => item.Id);

        foreach (var operation in History.CurrentOperations.Where(item => item.PageIndex == pageIndex))
        {
            switch (operation)
            {
                case PdfReplaceTextBlockOperation replacement when objects.TryGetValue(replacement.TargetBlockId, out var existing):
                    objects[replacement.TargetBlockId] = existing with { Text = replacement.ReplacementText, Bounds = replacement.Bounds, Style = replacement.Style };
                    break;
                case PdfReplaceOcrTextBlockOperation replacement when objects.TryGetValue(replacement.TargetBlockId, out var existing):
                    objects[replacement.TargetBlockId] = existing with { Text = replacement.ReplacementText, Bounds = replacement.Bounds, Style = replacement.Style };
                    break;
                case PdfAddTextOperation add:
                    objects[add.AddedObjectId] = new PdfEditorTextObject(add.AddedObjectId, pageIndex, add.Text, add.Bounds, add.Style, PdfEditorTextSource.Added, true);
                    break;
                case PdfReplaceTextOperation replacement when objects.TryGetValue(replacement.TargetObjectId, out var existing):
                    objects[replacement.TargetObjectId] = existing with { Text = replacement.ReplacementText, Bounds = replacement.Bounds, Style = replacement.Style };
                    break;
                case PdfReplaceTextGroupOperation replacement when objects.TryGetValue(replacement.TargetObjectId, out var existing):
                    if (PdfTextFragmentUtilities.HasOneTextElementPerFragment(replacement.ReplacementText, replacement.FragmentLocators))
                    {
                        objects[replacement.TargetObjectId] = existing with
                        {
                            Text = replacement.ReplacementText,
                            // The new characters are laid out and clipped inside the preserved
                            // word cell. Keep every native fragment locator intact so a later
                            // delete or move can still edit the complete original fragment group.
                            Bounds = replacement.Bounds
                        };
                    }
                    else
                    {
                        // When the word no longer fits one element per fragment, it is swapped for
                        // a new added object whose maximum width is the old word box.
                        // ReplaceSelection later uses that width to refit it.
                        objects.Remove(replacement.TargetObjectId);
                        objects[replacement.AddedObjectId] = new PdfEditorTextObject(
                            replacement.AddedObjectId,
                            pageIndex,
                            replacement.ReplacementText,
                            replacement.Bounds,
                            replacement.Style,
                            PdfEditorTextSource.Added,
                            true,
                            MaximumWidthPoints: replacement.Bounds.Width);
                    }
                    break;
                // Deletes remove the object id; a delete for an id that is already gone changes
                // nothing.
                case PdfDeleteTextOperation delete:
                    objects.Remove(delete.TargetObjectId);
                    break;
                case PdfDeleteTextGroupOperation delete:
                    objects.Remove(delete.TargetObjectId);
                    break;
                case PdfMoveTextOperation move when objects.TryGetValue(move.TargetObjectId, out var existing):
                    objects[move.TargetObjectId] = existing with { Bounds = existing.Bounds.Translate(move.Delta) };
                    break;
                // Group moves shift the text matrix translation by the same delta as the bounds,
                // so drawing and hit-testing stay aligned. An object without a matrix keeps none.
                case PdfMoveTextGroupOperation move when objects.TryGetValue(move.TargetObjectId, out var existing):
                    objects[move.TargetObjectId] = existing with
                    {
                        Bounds = existing.Bounds.Translate(move.Delta),
                        Style = existing.Style with
                        {
                            Matrix = existing.Style.Matrix is { } matrix
                                ? matrix with { E = matrix.E + move.Delta.X, F = matrix.F + move.Delta.Y }
                                : null
                        }
                    };
                    break;
                case PdfOverlayOcrTextOperation overlay:
                    objects.Remove(overlay.TargetOcrObjectId);
                    objects[overlay.AddedObjectId] = new PdfEditorTextObject(overlay.AddedObjectId, pageIndex, overlay.Text, overlay.Bounds, overlay.Style, PdfEditorTextSource.Added, true);
                    break;
                case PdfCoverOcrTextOperation cover:
                    objects.Remove(cover.TargetOcrObjectId);
                    break;
            }
        }
        var effective = Array.AsReadOnly(objects.Values.OrderByDescending(item => item.Bounds.Y).ThenBy(item => item.Bounds.X).ToArray());
        _effectiveTextObjectCache[pageIndex] = effective;
        return effective;
    }

    /// <summary>
    /// Merges query-bar results, document-search matches and the navigated highlight for one source
    /// page; Distinct drops any that are equal.
    /// </summary>
    public IReadOnlyList<PdfSearchResult> GetSearchResults(int pageIndex)
    {
        IEnumerable<PdfSearchResult> results = SearchResults.Where(result => result.PageIndex == pageIndex);
        if (_documentSearchMatches.TryGetValue(pageIndex, out var documentMatches))
            results = results.Concat(documentMatches);
        if (_documentSearchHighlight is { } result && result.PageIndex == pageIndex) results = results.Append(result);
        return results.Distinct().ToArray();
    }

    /// <summary>
    /// Scans pages in display order against a shared character and object budget. It collects hits
    /// with context until the caller's maximum or the budget is reached, and returns notices
    /// explaining any early stop. The scan counter keeps page loads during the scan out of the
    /// persistent index.
    /// </summary>
    internal async ValueTask<DocumentSearchBatch> SearchDocumentAsync(
        DocumentSearchRequest request,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        ThrowIfDisposed();
        using var linkedCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _lifetimeCancellation.Token);
        var token = linkedCancellation.Token;
        token.ThrowIfCancellationRequested();
        Interlocked.Increment(ref _documentSearchScanDepth);
        try
        {
            var normalizedQuery = PdfSearchIndex.Normalize(request.Query);
            // A query that normalizes to nothing returns an empty batch, but the finally block
            // still runs and decrements the counter.
            if (normalizedQuery.Length == 0) return DocumentSearchBatch.Empty;

            var budget = PdfSharedRenderCache.CurrentBudget;
            var results = new List<DocumentSearchHit>(Math.Min(request.MaximumResults, 256));
            var notices = new List<string>();
            long scannedCharacters = 0;
            var scannedObjects = 0;
            var completedPages = 0;
            var incompletePages = 0;
            var limitReached = false;
            var nextSortOrder = 0L;
            // The page list is copied so that awaits can interleave with reorders or deletions;
            // pages removed meanwhile are skipped.
            var pages = Pages.ToArray();

            for (var pagePosition = 0; pagePosition < pages.Length; pagePosition++)
            {
                token.ThrowIfCancellationRequested();
                var page = pages[pagePosition];
                if (!Pages.Contains(page)) continue;

                IReadOnlyList<PdfEditorTextObject> objects;
                try
                {
                    // Generation 0 skips activation checks, so document search can load text while
                    // this editor is inactive.
                    await page.EnsureTextLoadedAsync(token, activationGeneration: 0).ConfigureAwait(true);
                    token.ThrowIfCancellationRequested();
                    objects = GetEffectiveTextObjects(page.PageIndex);
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception)
                {
                    // A page whose text fails to load is counted as incomplete and marks the batch
                    // as limited; the scan carries on with the next page.
                    incompletePages++;
                    limitReached = true;
                    continue;
                }

                var pageCharacters = objects.Sum(item => (long)item.Text.Length);
                var pageObjects = objects.Count;
                // The comparison subtracts from the budget instead of adding to the running total.
                // With a 1,000,000-character budget and 990,000 already scanned, a
                // 20,000-character page exceeds the remaining 10,000 and ends the scan.
                if (pageCharacters > budget.MaximumIndexedTextCharacters - scannedCharacters
                    || pageObjects > budget.MaximumIndexedTextObjects - scannedObjects)
                {
                    limitReached = true;
                    notices.Add($"PDF search reached the adaptive text-memory limit after {completedPages:N0} of {Pages.Count:N0} pages.");
                    // The page that did not fit already had its text loaded, so it is released
                    // here unless it is in the working set.
                    ReleaseSearchPageIfOutsideWorkingSet(page);
                    break;
                }

                scannedCharacters += pageCharacters;
                scannedObjects += pageObjects;
                completedPages++;

                // A short-lived worker owns the entire immutable page snapshot. Matching
                // neither blocks the UI nor extends the WPF visual's native-text lifetime;
                // the main actor then enumerates only the bounded result list.
                var remainingResults = request.MaximumResults - results.Count;
                var pageMatches = await Task.Run(
                        () => FindPdfPageMatches(objects, normalizedQuery, remainingResults, token),
                        token)
                    .ConfigureAwait(true);
                foreach (var objectMatch in pageMatches.Matches)
                {
                    token.ThrowIfCancellationRequested();
                    var textObject = objectMatch.Source;
                    var pdfMatch = objectMatch.Match;
                    // Context and matched text are cut from the original object text using
                    // original offsets, so accents and spacing appear as they are in the PDF.
                    var before = CreateSearchContext(textObject.Text, pdfMatch.Start, request.ContextCharacters, leading: true);
                    var after = CreateSearchContext(textObject.Text, pdfMatch.End, request.ContextCharacters, leading: false);
                    var matchedText = textObject.Text.Substring(pdfMatch.Start, pdfMatch.Length);
                    // The label uses the display position, while the locator keeps the page id and
                    // source index that navigation and replace check again later.
                    results.Add(new DocumentSearchHit(
                        locationLabel: $"Page {pagePosition + 1:N0}",
                        leadingContext: before,
                        matchedText: matchedText,
                        trailingContext: after,
                        locator: new PdfDocumentSearchLocator(
                            Workspace.CacheIdentity,
                            page.Descriptor.PageId,
                            page.PageIndex,
                            textObject.Id,
                            request.Query,
                            textObject.Text,
                            pdfMatch.Start,
                            pdfMatch.Length,
                            textObject.Bounds),
                        navigationMode: EditorMode.Visual,
                        sortOrder: nextSortOrder++));
                }
                // Stops at the result cap and releases the page's text unless it is in the working
                // set.
                if (pageMatches.LimitReached)
                {
                    limitReached = true;
                    notices.Add($"Showing the first {request.MaximumResults:N0} PDF matches.");
                    ReleaseSearchPageIfOutsideWorkingSet(page);
                    break;
                }
                ReleaseSearchPageIfOutsideWorkingSet(page);
            }
            if (incompletePages > 0)
                notices.Add($"{incompletePages:N0} PDF {(incompletePages == 1 ? "page was" : "pages were")} unavailable for text search.");
            // Identical notices are merged and joined with spaces; with no notices the message is
            // null.
            return new DocumentSearchBatch(
                results,
                limitReached,
                notices.Count == 0 ? null : string.Join(' ', notices.Distinct(StringComparer.Ordinal)));
        }
        finally
        {
            // Only the last search to finish cleans up. While active it trims around the current
            // page, and while inactive it releases all native text the scan loaded.
            if (Interlocked.Decrement(ref _documentSearchScanDepth) == 0)
            {
                if (_isActive) TrimPageRetention(CurrentPageIndex);
                else foreach (var page in _originalPages) page.ReleaseTransientNativeText();
            }
        }
    }

    /// <summary>
    /// Re-checks a hit before showing it. The page and object must still exist, the object's text
    /// must equal the text recorded at search time, and the same match must be found again at the
    /// same start and length. Only then does it select the object, highlight the match, change the
    /// page and request navigation.
    /// </summary>
    internal async ValueTask<DocumentSearchNavigationResult> NavigateToDocumentSearchHitAsync(
        DocumentSearchHit hit,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(hit);
        ThrowIfDisposed();
        if (hit.Locator is not PdfDocumentSearchLocator locator || locator.WorkspaceId != Workspace.CacheIdentity)
            return DocumentSearchNavigationResult.Unavailable("This search result belongs to a different PDF document.");

        var page = FindOriginalPage(locator.PageIndex);
        if (page is null || !Pages.Contains(page)) return DocumentSearchNavigationResult.NotFound("The matching PDF page is no longer in the working copy.");
        using var linkedCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _lifetimeCancellation.Token);
        await page.EnsureTextLoadedAsync(linkedCancellation.Token, activationGeneration: 0).ConfigureAwait(true);
        linkedCancellation.Token.ThrowIfCancellationRequested();
        var targetObject = GetEffectiveTextObjects(locator.PageIndex).FirstOrDefault(candidate => candidate.Id == locator.ObjectId);
        if (targetObject is null) return DocumentSearchNavigationResult.NotFound("The matching PDF text object is no longer available.");
        if (!string.Equals(targetObject.Text, locator.ExpectedObjectText, StringComparison.Ordinal))
            return DocumentSearchNavigationResult.Stale("The matching PDF text changed. Refresh the search results and try again.");

        var normalizedQuery = PdfSearchIndex.Normalize(locator.Query);
        var targetMatch = FindPdfTextMatches(targetObject.Text, normalizedQuery, linkedCancellation.Token)
            .FirstOrDefault(candidate => candidate.Start == locator.MatchStart && candidate.Length == locator.MatchLength);
        // FirstOrDefault on the struct gives a zero-length match when nothing lines up, so a
        // length of zero means the hit is stale.
        if (targetMatch.Length <= 0) return DocumentSearchNavigationResult.Stale("The matching PDF text changed. Refresh the search results and try again.");

        Select(targetObject);
        SetDocumentSearchHighlight(new PdfSearchResult(
            locator.PageIndex,
            locator.ObjectId,
            targetObject.Text,
            targetObject.Bounds,
            targetMatch.Start,
            targetMatch.Length));
        var pageIndex = Pages.IndexOf(page);
        if (pageIndex >= 0)
        {
            CurrentPageIndex = pageIndex;
            NavigateRequested?.Invoke(this, pageIndex);
        }
        return DocumentSearchNavigationResult.Success();
    }

    /// <summary>
    /// Keeps only locators from this workspace and groups them by source page, so each page overlay
    /// can look up its own highlights.
    /// </summary>
    internal void PresentDocumentSearchHighlights(IReadOnlyList<DocumentSearchHit> hits)
    {
        var grouped = hits
            .Select(hit => hit.Locator)
            .OfType<PdfDocumentSearchLocator>()
            .Where(hit => hit.WorkspaceId == Workspace.CacheIdentity)
            .GroupBy(hit => hit.PageIndex)
            .ToDictionary(
                group => group.Key,
                group => group.Select(hit => new PdfSearchResult(hit.PageIndex, hit.ObjectId, hit.ExpectedObjectText, hit.Bounds, hit.MatchStart, hit.MatchLength)).ToArray());
        ReplaceDocumentSearchMatches(grouped);
    }

    /// <summary>
    /// Clears the single highlight, and clears the grouped matches only when there are any, so
    /// overlays are not redrawn for nothing.
    /// </summary>
    internal void ClearDocumentSearch()
    {
        SetDocumentSearchHighlight(null);
        if (_documentSearchMatches.Count != 0) ReplaceDocumentSearchMatches(new Dictionary<int, PdfSearchResult[]>());
    }

    /// <summary>
    /// Redraws the union of the old and new pages, so highlights vanish from pages that no longer
    /// have matches.
    /// </summary>
    private void ReplaceDocumentSearchMatches(Dictionary<int, PdfSearchResult[]> matches)
    {
        var affectedPages = _documentSearchMatches.Keys.Union(matches.Keys).ToHashSet();
        _documentSearchMatches = matches;
        foreach (var page in _originalPages.Where(page => affectedPages.Contains(page.PageIndex)))
            page.InvalidateOverlay();
    }

    // Resolves exactly one native, safely replaceable text region for a search hit.
    internal string? ReplaceUnavailableReason(DocumentSearchHit hit) => ResolveReplaceBlock(hit, out _, out _);

    /// <summary>
    /// Returns null when the hit can be replaced, with the page and block set; otherwise it returns
    /// the reason, checking in order: no hit, busy or pending edit, another workspace, changed
    /// page, unloaded block, non-native or non-editable block, and a stale match.
    /// </summary>
    private string? ResolveReplaceBlock(
        DocumentSearchHit hit,
        out PdfEditorPageViewModel? page,
        out PdfEditorTextBlock? block)
    {
        page = null;
        block = null;
        if (hit is null) return "Replace one PDF match at a time to check the layout of each edit.";
        if (IsBusy || _hasPendingBlockEdit) return "Finish the current PDF operation before replacing text.";
        if (hit.Locator is not PdfDocumentSearchLocator locator || locator.WorkspaceId != Workspace.CacheIdentity)
            return "This result belongs to another PDF.";
        page = FindOriginalPage(locator.PageIndex);
        if (page is null || page.Descriptor.PageId != locator.PageId || !Pages.Contains(page))
            return "The matching PDF page changed. Search again.";
        block = GetEffectiveTextBlocks(page.PageIndex).FirstOrDefault(b => b.Id == locator.ObjectId);
        if (block is null) return "Open this result to load its PDF text region.";
        if (!block.IsNative || (!block.IsSafelyEditable && !block.CanReconstruct))
            return block.EditRefusalReason ?? "This PDF match has no editable native text region.";
        // The block must match the search snapshot exactly: same bounds, same text, and a match
        // range inside the text that still holds the hit's text. With 10 characters, a start of 8
        // and a length of 3 fail because 8 is past 7.
        if (block.Bounds != locator.Bounds
            || !string.Equals(block.Text, locator.ExpectedObjectText, StringComparison.Ordinal)
            || locator.MatchLength <= 0
            || locator.MatchStart < 0
            || locator.MatchStart > block.Text.Length - locator.MatchLength
            || !block.Text.AsSpan(locator.MatchStart, locator.MatchLength).SequenceEqual(hit.MatchedText))
            return "The PDF match has changed. Search again.";
        return null;
    }

    /// <summary>
    /// Applies one hit. The first number of the result is 1 when the text was replaced, the second
    /// is 1 when the hit was refused with a reason, and both are 0 when the replacement leaves the
    /// text unchanged.
    /// </summary>
    internal DocumentReplaceResult ReplaceDocumentSearchHit(string query, string replacement, DocumentSearchHit hit)
    {
        var reason = ResolveReplaceBlock(hit, out var page, out var block);
        if (reason is not null) return new(0, 1, reason);

        var locator = (PdfDocumentSearchLocator)hit.Locator!;
        if (!string.Equals(query, locator.Query, StringComparison.Ordinal)
            || !FindPdfTextMatches(block!.Text, PdfSearchIndex.Normalize(query), CancellationToken.None)
                .Any(match => match.Start == locator.MatchStart && match.Length == locator.MatchLength))
            return new(0, 1, "The PDF search query changed. Search again.");

        // The text is spliced around the original match range, so "Hello world" with start 6,
        // length 5 and replacement "there" gives "Hello there".
        var updated = string.Concat(
            block.Text.AsSpan(0, locator.MatchStart),
            replacement.AsSpan(),
            block.Text.AsSpan(locator.MatchStart + locator.MatchLength));
        if (string.Equals(updated, block.Text, StringComparison.Ordinal)) return new(0, 0, null);
        if (page!.Image is not { } image) return new(0, 1, "Open the matching PDF page and let it render before replacing this match.");
        // The inset is two rendered pixels expressed in points. A page 612 points wide rendered at
        // 1224 pixels gives 1 point, so the background is sampled from a border just outside the
        // block.
        var sampleInset = 2 * page.Descriptor.DisplayWidthPoints / image.PixelWidth;
        var blockBounds = block.Bounds;
        var sampleRegion = new PdfEditorRect(blockBounds.X - sampleInset, blockBounds.Y - sampleInset, blockBounds.Width + 2 * sampleInset, blockBounds.Height + 2 * sampleInset);
        var background = PdfBackgroundSampler.SampleWithConfidence(image, page.Descriptor, sampleRegion, ZoomScale);
        if (!background.IsUniformOpaque) return new(0, 1, "This PDF region requires a uniform background for a reliable replacement preview.");
        // ReplaceTextBlock reports its refusal through ReportStatusNotice, so StatusText holds the
        // reason returned here.
        if (!ReplaceTextBlock(block, updated, background.Argb, background.IsUniformOpaque))
            return new(0, 1, StatusText);
        return new(1, 0, null);
    }

    /// <summary>
    /// Both step through SelectSearchResult, which wraps around the ends of the result list.
    /// </summary>
    public void FindNext() => SelectSearchResult(CurrentSearchResultIndex + 1);
    public void FindPrevious() => SelectSearchResult(CurrentSearchResultIndex - 1);

    /// <summary>
    /// Takes a 1-based number clamped to the pages, so 0 goes to the first page and a number past
    /// the end goes to the last.
    /// </summary>
    public void NavigateToPage(int pageNumber)
    {
        if (PageCount == 0) return;
        var normalized = Math.Clamp(pageNumber - 1, 0, PageCount - 1);
        CurrentPageIndex = normalized;
        NavigateRequested?.Invoke(this, normalized);
    }

    /// <summary>
    /// Renders are shared through a cache keyed by workspace identity, page id and pixel width. On
    /// a miss the workspace renders the page's source index at that width.
    /// </summary>
    internal async Task<BitmapSource> GetRenderedPageAsync(PdfEditorPageDescriptor page, int pixelWidth, CancellationToken cancellationToken)
        => await PdfSharedRenderCache.GetOrCreateAsync(
            Workspace.CacheIdentity,
            page.PageId,
            pixelWidth,
            token => Workspace.RenderPageAsync(page.PageIndex, pixelWidth, token),
            cancellationToken);

    /// <summary>
    /// Drops the page's cached effective text so it is rebuilt from the new source text. The
    /// persistent index and the query results are updated only when no document search is running,
    /// and the first result is selected only when none was.
    /// </summary>
    internal void OnPageTextLoaded(PdfEditorPageViewModel page)
    {
        _effectiveTextBlockCache.Remove(page.PageIndex);
        _effectiveTextObjectCache.Remove(page.PageIndex);
        // Search traversal already owns one bounded native-text snapshot per page
        // and releases it immediately through ReleaseSearchPageIfOutsideWorkingSet.
        // Repopulating the persistent index here would duplicate that text for the
        // duration of a bounded gesture and contradicts the no-full-PDF-text invariant.
        if (Volatile.Read(ref _documentSearchScanDepth) == 0)
        {
            IndexPageIfWithinBudget(page);
            IndexedPages = _searchIndex.IndexedPageCount;
            if (!string.IsNullOrWhiteSpace(SearchQuery)) RefreshSearchResults(resetSelection: CurrentSearchResultIndex < 0);
        }
    }

    /// <summary>
    /// Re-queues the delayed prefetch around the current page and the renders of all visible pages.
    /// </summary>
    internal void RefreshCurrentRender()
    {
        QueueActivePrefetch(CurrentPageIndex);
        QueueVisiblePageRenders();
    }

    /// <summary>
    /// Drops the cached effective text so the next lookup rebuilds from whatever source text the
    /// page still holds.
    /// </summary>
    internal void OnPageTextReleased(PdfEditorPageViewModel page)
    {
        _effectiveTextBlockCache.Remove(page.PageIndex);
        _effectiveTextObjectCache.Remove(page.PageIndex);
    }

    /// <summary>
    /// Runs once. Lifetime cancellation comes first so in-flight work stops, then the page
    /// resources and the shared-cache registration are released. The workspace is awaited only when
    /// this instance owns it, and the lifetime source is disposed last.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (_disposed) return;
        _disposed = true;
        _lifetimeCancellation.Cancel();
        CancelQueuedPrefetch();
        CancelVisiblePageRequests();
        History.Changed -= History_Changed;
        foreach (var page in _originalPages)
        {
            page.ReleaseRenderedImage();
            page.ReleaseTransientNativeText();
        }
        PdfSharedRenderCache.ReleaseWorkspace(Workspace.CacheIdentity);
        if (_ownsWorkspace) await Workspace.DisposeAsync();
        _lifetimeCancellation.Dispose();
    }

    /// <summary>
    /// A refused operation is reported as the history transaction limit, and a successful one
    /// clears any earlier notice.
    /// </summary>
    private bool Apply(PdfEditorEditOperation operation)
    {
        if (History.TryApply(operation))
        {
            HasStatusNotice = false;
            return true;
        }
        ReportStatusNotice($"PDF edit limit reached · {History.MaximumEntries:N0} transactions");
        return false;
    }

    internal void ReportStatusNotice(string message)
    {
        StatusText = message;
        HasStatusNotice = true;
        RaiseStateChanged();
    }

    /// <summary>
    /// Order matters. Caches are cleared before anything reads effective text, and page order is
    /// rebuilt before indexing because indexing checks Pages membership. Pages with text are
    /// re-indexed and deleted pages are removed from the index. The selection is then re-resolved
    /// by id and dropped when its object or page is gone, and results are refreshed without jumping
    /// to the first match.
    /// </summary>
    private void History_Changed(object? sender, EventArgs e)
    {
        _effectiveTextBlockCache.Clear();
        _effectiveTextObjectCache.Clear();
        RebuildPageOrderAndRotation();
        foreach (var page in _originalPages)
        {
            page.InvalidateOverlay();
            page.NotifyPositionChanged();
            if (Pages.Contains(page) && GetEffectiveTextObjects(page.PageIndex).Count > 0)
                IndexPageIfWithinBudget(page);
            else if (!Pages.Contains(page))
                RemoveIndexedPage(page.PageIndex);
        }
        if (Selection is { } selected)
        {
            var page = FindOriginalPage(selected.PageIndex);
            Selection = page is not null && Pages.Contains(page) ? GetEffectiveTextObjects(selected.PageIndex).FirstOrDefault(item => item.Id == selected.Id) : null;
        }
        if (SelectedTextBlock is { } selectedBlock)
        {
            var page = FindOriginalPage(selectedBlock.PageIndex);
            SelectedTextBlock = page is not null && Pages.Contains(page)
                ? GetEffectiveTextBlocks(selectedBlock.PageIndex).FirstOrDefault(item => item.Id == selectedBlock.Id)
                : null;
            if (SelectedTextBlock is null) TextSelection = null;
        }
        RefreshSearchResults(resetSelection: false);
        OnPropertyChanged(nameof(IsDirty));
        OnPropertyChanged(nameof(CanUndo));
        OnPropertyChanged(nameof(CanRedo));
        RaiseStateChanged();
    }

    /// <summary>
    /// Every selection-dependent computed property is raised together, since each of them reads
    /// both Selection and SelectedTextBlock.
    /// </summary>
    private void RaiseSelectionPropertiesChanged()
    {
        OnPropertyChanged(nameof(HasSelection));
        OnPropertyChanged(nameof(CanEditSelection));
        OnPropertyChanged(nameof(CanDeleteSelection));
        OnPropertyChanged(nameof(CanMoveSelection));
        OnPropertyChanged(nameof(SelectionActionHelp));
    }

    /// <summary>
    /// Replays page operations from source order. Rotations are summed per page as raw quarter
    /// turns, so +1, +1 and -1 give 1. Deletes remove pages, and a reorder removes the page and
    /// inserts it at the destination clamped to the shortened list. Pages is rewritten only when
    /// the order really changed, and the current index is clamped after deletions.
    /// </summary>
    private void RebuildPageOrderAndRotation()
    {
        var ordered = _originalPages.ToList();
        var rotation = _originalPages.ToDictionary(page => page.PageIndex, _ => 0);
        foreach (var operation in History.CurrentOperations)
        {
            switch (operation)
            {
                case PdfRotatePageOperation rotate when rotation.ContainsKey(rotate.PageIndex):
                    rotation[rotate.PageIndex] += rotate.QuarterTurnsClockwise;
                    break;
                case PdfDeletePageOperation delete:
                    ordered.RemoveAll(page => page.PageIndex == delete.PageIndex);
                    break;
                case PdfReorderPageOperation reorder:
                    if (ordered.FirstOrDefault(item => item.PageIndex == reorder.PageIndex) is { } reordered)
                    {
                        ordered.Remove(reordered);
                        ordered.Insert(Math.Clamp(reorder.DestinationIndex, 0, ordered.Count), reordered);
                    }
                    break;
            }
        }
        foreach (var page in _originalPages) page.AdditionalQuarterTurns = rotation[page.PageIndex];
        if (!Pages.SequenceEqual(ordered))
        {
            Pages.Clear();
            foreach (var page in ordered) Pages.Add(page);
        }
        foreach (var page in _originalPages) page.NotifyPositionChanged();
        CurrentPageIndex = PageCount == 0 ? 0 : Math.Clamp(CurrentPageIndex, 0, PageCount - 1);
        OnPropertyChanged(nameof(PageCount));
        OnPropertyChanged(nameof(CurrentPageNumber));
        TrimPageRetention(CurrentPageIndex);
    }

    /// <summary>
    /// Replaces any earlier queued prefetch, so rapid page changes end with a single prefetch
    /// around the last page.
    /// </summary>
    private void QueueActivePrefetch(int centerIndex)
    {
        CancelQueuedPrefetch();
        if (!_isActive) return;
        var cancellation = CancellationTokenSource.CreateLinkedTokenSource(_activationToken, _lifetimeCancellation.Token);
        _prefetchCancellation = cancellation;
        _ = RunQueuedPrefetchAsync(centerIndex, cancellation, _activeGeneration);
    }

    private async Task RunQueuedPrefetchAsync(int centerIndex, CancellationTokenSource cancellation, long activationGeneration)
    {
        try
        {
            // The 70 ms delay lets a quick run of page changes cancel this prefetch before any
            // rendering starts.
            await Task.Delay(70, cancellation.Token);
            await PrefetchAsync(centerIndex, cancellation.Token, activationGeneration);
        }
        catch (OperationCanceledException) { }
        finally
        {
            // The source is disposed here only if it is still the current one; when it has been
            // replaced, CancelQueuedPrefetch has already disposed it.
            if (Interlocked.CompareExchange(ref _prefetchCancellation, null, cancellation) == cancellation)
                cancellation.Dispose();
        }
    }

    private void CancelQueuedPrefetch()
    {
        // Exchange hands the source to exactly one caller, so the same source is never disposed
        // twice.
        var cancellation = Interlocked.Exchange(ref _prefetchCancellation, null);
        if (cancellation is null) return;
        cancellation.Cancel();
        cancellation.Dispose();
    }

    private async Task EnsurePageAsync(PdfEditorPageViewModel page, long activationGeneration, CancellationToken cancellationToken)
    {
        // Checked once before starting; the page calls receive the same generation and token.
        if (!IsActivationCurrent(activationGeneration, cancellationToken)) return;
        await page.EnsureRenderedAsync(cancellationToken, activationGeneration);
        await page.EnsureTextLoadedAsync(cancellationToken, activationGeneration);
    }

    /// <summary>
    /// Prefetches up to five display positions centred on the given one, nearest first. Center 5 of
    /// 10 gives 5, 4, 6, 3, 7, and center 0 gives 0, 1, 2. Generation 0 skips the activation
    /// checks. Text failures become notices, cancellation ends quietly, and retention is trimmed
    /// after a complete pass.
    /// </summary>
    private async Task PrefetchAsync(int centerIndex, CancellationToken cancellationToken, long activationGeneration = 0)
    {
        if (PageCount == 0) return;
        if (activationGeneration > 0 && !IsActivationCurrent(activationGeneration, cancellationToken)) return;
        var indexes = Enumerable.Range(Math.Max(0, centerIndex - 2), Math.Min(PageCount - 1, centerIndex + 2) - Math.Max(0, centerIndex - 2) + 1).OrderBy(index => Math.Abs(index - centerIndex)).ToArray();
        try
        {
            foreach (var pageIndex in indexes)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (activationGeneration > 0 && !IsActivationCurrent(activationGeneration, cancellationToken)) return;
                var page = Pages[pageIndex];
                await page.EnsureRenderedAsync(cancellationToken, activationGeneration);
                try
                {
                    await page.EnsureTextLoadedAsync(cancellationToken, activationGeneration);
                }
                catch (Exception exception) when (exception is not OperationCanceledException)
                {
                    ReportStatusNotice($"Page {page.PageNumber:N0} text selection is unavailable · {exception.Message}");
                }
            }
            TrimPageRetention(CurrentPageIndex);
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>
    /// IsIndexing prevents a second run from starting. This loop loads text for every original page
    /// but does not write to the index itself; afterwards it releases text outside the working set,
    /// keeping the page of the current result. It stops on cancellation, deactivation or the index
    /// limit, and always refreshes the results at the end.
    /// </summary>
    private async Task IndexAllPagesAsync(CancellationToken cancellationToken, long activationGeneration = 0)
    {
        if (IsIndexing) return;
        if (activationGeneration > 0 && !IsActivationCurrent(activationGeneration, cancellationToken)) return;
        IsIndexing = true;
        try
        {
            foreach (var page in _originalPages)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (activationGeneration > 0 && !IsActivationCurrent(activationGeneration, cancellationToken)) break;
                if (_searchIndexLimitReached) break;
                try
                {
                    await page.EnsureTextLoadedAsync(cancellationToken, activationGeneration);
                }
                catch (Exception exception) when (exception is not OperationCanceledException)
                {
                    ReportStatusNotice($"Page {page.PageNumber:N0} text selection is unavailable · {exception.Message}");
                }
                var visiblePageIndex = Pages.IndexOf(page);
                var radius = PdfSharedRenderCache.CurrentBudget.TextPageRadius;
                var shouldRetain = _visiblePageIndexes.Contains(page.PageIndex)
                    || (visiblePageIndex >= 0 && Math.Abs(visiblePageIndex - CurrentPageIndex) <= radius);
                int? resultPageIndex = CurrentSearchResultIndex < 0 || CurrentSearchResultIndex >= SearchResults.Count
                    ? null
                    : SearchResults[CurrentSearchResultIndex].PageIndex;
                if (!shouldRetain && resultPageIndex != page.PageIndex) page.ReleaseTransientNativeText();
            }
        }
        catch (OperationCanceledException) { }
        finally
        {
            IsIndexing = false;
            RefreshSearchResults(resetSelection: CurrentSearchResultIndex < 0);
        }
    }

    /// <summary>
    /// Re-runs the index search and redraws all page overlays. When results exist, it selects the
    /// first one if asked to or if none is selected; otherwise it keeps the current index clamped
    /// to the new count.
    /// </summary>
    private void RefreshSearchResults(bool resetSelection)
    {
        _searchResults = _searchIndex.Search(SearchQuery);
        OnPropertyChanged(nameof(SearchResults));
        OnPropertyChanged(nameof(SearchResultCount));
        foreach (var page in _originalPages) page.InvalidateOverlay();
        if (_searchResults.Count == 0) CurrentSearchResultIndex = -1;
        else if (resetSelection || CurrentSearchResultIndex < 0) SelectSearchResult(0);
        else CurrentSearchResultIndex = Math.Clamp(CurrentSearchResultIndex, 0, _searchResults.Count - 1);
        OnPropertyChanged(nameof(SearchStatus));
    }

    /// <summary>
    /// Pages that are not displayed are removed from the index instead. The new total replaces this
    /// page's previous size: with pages of 400,000 and 300,000 characters and the second growing to
    /// 350,000, the total checked is 750,000. Exceeding either budget removes the page and sets the
    /// limit flag.
    /// </summary>
    private void IndexPageIfWithinBudget(PdfEditorPageViewModel page)
    {
        if (!Pages.Contains(page))
        {
            RemoveIndexedPage(page.PageIndex);
            return;
        }
        var objects = GetEffectiveTextObjects(page.PageIndex);
        var pageCharacters = objects.Sum(item => (long)item.Text.Length);
        var previous = _indexedPageSizes.GetValueOrDefault(page.PageIndex);
        var totalCharacters = _indexedPageSizes.Values.Sum(size => size.Characters) - previous.Characters + pageCharacters;
        var totalObjects = _indexedPageSizes.Values.Sum(size => size.Objects) - previous.Objects + objects.Count;
        var budget = PdfSharedRenderCache.CurrentBudget;
        if (totalCharacters > budget.MaximumIndexedTextCharacters || totalObjects > budget.MaximumIndexedTextObjects)
        {
            RemoveIndexedPage(page.PageIndex);
            _searchIndexLimitReached = true;
            OnPropertyChanged(nameof(SearchStatus));
            return;
        }
        _searchIndex.ReplacePage(page.PageIndex, objects);
        _indexedPageSizes[page.PageIndex] = (pageCharacters, objects.Count);
    }

    /// <summary>
    /// Removing a page frees budget, so the limit flag is cleared and indexing is queued again when
    /// a query is active.
    /// </summary>
    private void RemoveIndexedPage(int pageIndex)
    {
        _searchIndex.RemovePage(pageIndex);
        _indexedPageSizes.Remove(pageIndex);
        IndexedPages = _searchIndex.IndexedPageCount;
        if (_searchIndexLimitReached)
        {
            _searchIndexLimitReached = false;
            if (!string.IsNullOrWhiteSpace(SearchQuery)) QueueActiveSearchIndex();
        }
    }

    /// <summary>
    /// Does nothing while inactive; the run is not awaited.
    /// </summary>
    private void QueueActiveSearchIndex()
    {
        if (_isActive) _ = IndexAllPagesAsync(_activationToken, _activeGeneration);
    }

    private void SelectSearchResult(int index)
    {
        if (SearchResults.Count == 0)
        {
            CurrentSearchResultIndex = -1;
            return;
        }
        // The double modulo wraps in both directions: with 5 results, -1 becomes 4 and 5 becomes
        // 0.
        var normalized = ((index % SearchResults.Count) + SearchResults.Count) % SearchResults.Count;
        CurrentSearchResultIndex = normalized;
        var result = SearchResults[normalized];
        var pageIndex = Pages.IndexOf(FindOriginalPage(result.PageIndex)!);
        if (pageIndex >= 0)
        {
            CurrentPageIndex = pageIndex;
            NavigateRequested?.Invoke(this, pageIndex);
        }
        FindOriginalPage(result.PageIndex)?.InvalidateOverlay();
    }

    /// <summary>
    /// A linear lookup by source index over all original pages, including pages deleted by an edit.
    /// </summary>
    private PdfEditorPageViewModel? FindOriginalPage(int sourcePageIndex)
        => _originalPages.FirstOrDefault(page => page.PageIndex == sourcePageIndex);

    /// <summary>
    /// The old page is always redrawn, and the new page only when it differs, so a page holding
    /// both highlights is not redrawn twice.
    /// </summary>
    private void SetDocumentSearchHighlight(PdfSearchResult? result)
    {
        var oldPageIndex = _documentSearchHighlight?.PageIndex;
        _documentSearchHighlight = result;
        if (oldPageIndex is { } oldPage) FindOriginalPage(oldPage)?.InvalidateOverlay();
        if (result is not null && result.PageIndex != oldPageIndex)
            FindOriginalPage(result.PageIndex)?.InvalidateOverlay();
    }

    /// <summary>
    /// While inactive nothing is retained. Otherwise text is kept for visible pages and for pages
    /// within the text radius of the current position.
    /// </summary>
    internal void ReleaseSearchPageIfOutsideWorkingSet(PdfEditorPageViewModel page)
    {
        var visiblePageIndex = Pages.IndexOf(page);
        var radius = PdfSharedRenderCache.CurrentBudget.TextPageRadius;
        var shouldRetain = _isActive
            && (_visiblePageIndexes.Contains(page.PageIndex)
                || (visiblePageIndex >= 0 && Math.Abs(visiblePageIndex - CurrentPageIndex) <= radius));
        if (!shouldRetain) page.ReleaseTransientNativeText();
    }

    /// <summary>
    /// Holds normalized search text together with, for each of its characters, the start and end of
    /// the original text element it came from.
    /// </summary>
    private sealed record MappedPdfSearchText(string Text, IReadOnlyList<PdfSearchCharacterMap> Map);

    private readonly record struct PdfSearchCharacterMap(int Start, int End);

    private sealed record PdfPageSearchMatches(IReadOnlyList<PdfObjectSearchMatch> Matches, bool LimitReached);

    private sealed record PdfObjectSearchMatch(PdfEditorTextObject Source, PdfTextMatch Match);

    /// <summary>
    /// Finds non-overlapping matches of an already normalized query and maps each back to original
    /// offsets. For "Café  Bar" the normalized text is "CAFE BAR", and query "E BAR" found at index
    /// 3 maps from the start of "é" to the end of "r", giving start 3 and length 6.
    /// </summary>
    private static IReadOnlyList<PdfTextMatch> FindPdfTextMatches(string text, string normalizedQuery, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrEmpty(text) || normalizedQuery.Length == 0) return Array.Empty<PdfTextMatch>();
        var normalized = CreateMappedSearchText(text, cancellationToken);
        if (normalized.Text.Length == 0) return Array.Empty<PdfTextMatch>();
        var matches = new List<PdfTextMatch>();
        var searchFrom = 0;
        while (searchFrom <= normalized.Text.Length - normalizedQuery.Length)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var normalizedIndex = normalized.Text.IndexOf(normalizedQuery, searchFrom, StringComparison.Ordinal);
            if (normalizedIndex < 0) break;
            var normalizedEnd = normalizedIndex + normalizedQuery.Length - 1;
            var originalStart = normalized.Map[normalizedIndex].Start;
            var originalEnd = normalized.Map[normalizedEnd].End;
            if (originalEnd > originalStart) matches.Add(new(originalStart, originalEnd - originalStart));
            // Advancing by the query length keeps matches from overlapping, so "AA" in "AAAA" is
            // found at 0 and 2.
            searchFrom = normalizedIndex + Math.Max(1, normalizedQuery.Length);
        }
        return matches;
    }

    /// <summary>
    /// Collects matches in object order until the cap. LimitReached is true only when a further
    /// match exists beyond the cap; exactly filling the cap on the last object reports false.
    /// </summary>
    private static PdfPageSearchMatches FindPdfPageMatches(
        IReadOnlyList<PdfEditorTextObject> objects,
        string normalizedQuery,
        int maximumResults,
        CancellationToken cancellationToken)
    {
        var matches = new List<PdfObjectSearchMatch>(Math.Min(maximumResults, 128));
        foreach (var source in objects)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Matches must be snapshotted together (with their immutable source object)
            // before any caller awaits or yields. Enumerating this per-object lazily would
            // let an await suspend a normalization-map enumerator from another object and
            // corrupt unrelated result locators into zero-length highlights.
            foreach (var match in FindPdfTextMatches(source.Text, normalizedQuery, cancellationToken))
            {
                if (matches.Count >= maximumResults) return new(matches, true);
                matches.Add(new(source, match));
            }
        }
        return new(matches, false);
    }

    /// <summary>
    /// Walks text elements, decomposes each one and drops non-spacing marks, upper-cases the rest,
    /// and collapses each whitespace run into one space. Every output character maps to the whole
    /// element it came from, and leading and trailing spaces are trimmed together with their map
    /// entries; text made only of spaces gives an empty result.
    /// </summary>
    private static MappedPdfSearchText CreateMappedSearchText(string text, CancellationToken cancellationToken = default)
    {
        var builder = new StringBuilder(text.Length);
        var map = new List<PdfSearchCharacterMap>(text.Length);
        var enumerator = StringInfo.GetTextElementEnumerator(text);
        var pendingWhitespace = false;
        while (enumerator.MoveNext())
        {
            var elementStart = enumerator.ElementIndex;
            // Check cancellation at bounded intervals, independent of caller-provided
            // page/object batch sizes.
            if ((elementStart & 0xFFF) == 0) cancellationToken.ThrowIfCancellationRequested();
            var element = enumerator.GetTextElement();
            var elementEnd = elementStart + element.Length;
            var decomposed = element.Normalize(NormalizationForm.FormD);
            for (var index = 0; index < decomposed.Length; index++)
            {
                var character = decomposed[index];
                if (CharUnicodeInfo.GetUnicodeCategory(character) == UnicodeCategory.NonSpacingMark) continue;
                if (char.IsWhiteSpace(character))
                {
                    // For the second and later whitespace in a run, the existing space's map end
                    // is extended, so a match ending on that space covers the whole run.
                    if (pendingWhitespace)
                    {
                        if (map.Count > 0)
                            map[^1] = map[^1] with { End = elementEnd };
                        continue;
                    }
                    builder.Append(' ');
                    map.Add(new(elementStart, elementEnd));
                    pendingWhitespace = true;
                    continue;
                }
                builder.Append(char.ToUpperInvariant(character));
                map.Add(new(elementStart, elementEnd));
                pendingWhitespace = false;
            }
        }
        var firstCharacter = 0;
        while (firstCharacter < builder.Length && builder[firstCharacter] == ' ') firstCharacter++;
        var lastCharacter = builder.Length;
        while (lastCharacter > firstCharacter && builder[lastCharacter - 1] == ' ') lastCharacter--;
        // When nothing needs trimming, the builder and map are used as they are, without copying.
        if (firstCharacter == 0 && lastCharacter == builder.Length)
            return new(builder.ToString(), map);
        return firstCharacter == lastCharacter
            ? new(string.Empty, Array.Empty<PdfSearchCharacterMap>())
            : new(builder.ToString(firstCharacter, lastCharacter - firstCharacter), map.GetRange(firstCharacter, lastCharacter - firstCharacter));
    }

    /// <summary>
    /// Takes up to the given number of characters before or after the match boundary, moving inward
    /// instead of splitting a surrogate pair. For "the quick brown fox", boundary 10 and 6 leading
    /// characters, the slice "quick " becomes "quick" and then "…quick ", with the space restored
    /// because the match follows a space.
    /// </summary>
    private static string CreateSearchContext(string text, int boundary, int maximumCharacters, bool leading)
    {
        if (maximumCharacters <= 0 || text.Length == 0) return string.Empty;
        var anchor = Math.Clamp(boundary, 0, text.Length);
        var start = leading ? Math.Max(0, anchor - maximumCharacters) : anchor;
        var end = leading ? anchor : Math.Min(text.Length, anchor + maximumCharacters);
        if (start > 0 && start < text.Length && char.IsLowSurrogate(text[start])) start++;
        if (end < text.Length && end > 0 && char.IsHighSurrogate(text[end - 1])) end--;

        // Preserve meaning by collapsing source line breaks, but never rewrite interior
        // spaces: the surrounding punctuation and word spelling must remain exact.
        var compacted = string.Join(' ', text[start..end].Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        if (compacted.Length == 0) return string.Empty;
        // A single space is put back on the side facing the match, so the context does not run
        // into the matched word.
        if (leading && anchor > start && char.IsWhiteSpace(text[anchor - 1])) compacted += " ";
        else if (!leading && anchor < end && char.IsWhiteSpace(text[anchor])) compacted = " " + compacted;
        return leading
            ? (start > 0 ? "…" + compacted : compacted)
            : (end < text.Length ? compacted + "…" : compacted);
    }

    /// <summary>
    /// Raises a snapshot of the state the host displays; it is called after each change that
    /// affects one of these values.
    /// </summary>
    private void RaiseStateChanged()
        => StateChanged?.Invoke(this, new PdfEditorStateChangedEventArgs(IsDirty, CanUndo, CanRedo, CurrentPageNumber, PageCount, ZoomPercent, IsBusy, StatusText));

    private void ThrowIfDisposed()
        => ObjectDisposedException.ThrowIf(_disposed, this);

    /// <summary>
    /// The unloaded page itself is not used; retention is simply recalculated around the current
    /// page.
    /// </summary>
    internal void OnPageUnloaded(PdfEditorPageViewModel page)
    {
        TrimPageRetention(CurrentPageIndex);
    }

    /// <summary>
    /// Positions outside the page list are dropped and the rest converted to source indexes. An
    /// unchanged set only trims retention; a changed set trims and then queues renders for the new
    /// visible pages.
    /// </summary>
    internal void UpdateVisiblePages(IEnumerable<int> visibleIndexes)
    {
        ArgumentNullException.ThrowIfNull(visibleIndexes);
        var next = visibleIndexes
            .Where(index => index >= 0 && index < PageCount)
            .Select(index => Pages[index].PageIndex)
            .ToHashSet();
        if (_visiblePageIndexes.SetEquals(next))
        {
            TrimPageRetention(CurrentPageIndex);
            return;
        }
        _visiblePageIndexes = next;
        TrimPageRetention(CurrentPageIndex);
        QueueVisiblePageRenders();
    }

    private void QueueVisiblePageRenders()
    {
        // The generation is bumped before the old request is cancelled, so a loop still running
        // sees the mismatch even if it ignores cancellation.
        var generation = Interlocked.Increment(ref _visiblePagesGeneration);
        CancelVisiblePageRequests();
        var visible = _visiblePageIndexes;
        if (!_isActive || visible.Count == 0) return;
        var activationGeneration = _activeGeneration;
        var cancellation = CancellationTokenSource.CreateLinkedTokenSource(_activationToken, _lifetimeCancellation.Token);
        _visiblePagesCancellation = cancellation;
        // Visible pages are rendered nearest to the current position first.
        var pages = Pages
            .Where(page => visible.Contains(page.PageIndex))
            .OrderBy(page => Math.Abs(Pages.IndexOf(page) - CurrentPageIndex))
            .ToArray();
        _ = EnsureVisiblePagesAsync(pages, generation, activationGeneration, cancellation);
    }

    /// <summary>
    /// Renders visible pages one at a time and stops as soon as the activation or the visible-page
    /// generation changes. The source is disposed in the same way as for prefetch, only while it is
    /// still current.
    /// </summary>
    private async Task EnsureVisiblePagesAsync(IReadOnlyList<PdfEditorPageViewModel> pages, long visiblePagesGeneration, long activationGeneration, CancellationTokenSource cancellation)
    {
        var cancellationToken = cancellation.Token;
        try
        {
            foreach (var page in pages)
            {
                if (!IsActivationCurrent(activationGeneration, cancellationToken) || visiblePagesGeneration != Volatile.Read(ref _visiblePagesGeneration)) break;
                await page.EnsureRenderedAsync(cancellationToken, activationGeneration);
                if (page.Image is null && !page.HasRenderError && IsActivationCurrent(activationGeneration, cancellationToken) && visiblePagesGeneration == Volatile.Read(ref _visiblePagesGeneration))
                {
                    // A render that finished without an image and without an error is retried once.
                    await Task.Yield();
                    await page.EnsureRenderedAsync(cancellationToken, activationGeneration);
                }
            }
        }
        catch (OperationCanceledException) { }
        finally
        {
            if (Interlocked.CompareExchange(ref _visiblePagesCancellation, null, cancellation) == cancellation)
                cancellation.Dispose();
        }
    }

    /// <summary>
    /// Same ownership hand-off as CancelQueuedPrefetch.
    /// </summary>
    private void CancelVisiblePageRequests()
    {
        var cancellation = Interlocked.Exchange(ref _visiblePagesCancellation, null);
        if (cancellation is null) return;
        cancellation.Cancel();
        cancellation.Dispose();
    }

    /// <summary>
    /// Generation 0 bypasses the activation checks, so prefetch runs even while this editor is
    /// inactive.
    /// </summary>
    internal Task PrefetchForRetentionTestAsync(int centerIndex, CancellationToken cancellationToken = default)
        => PrefetchAsync(centerIndex, cancellationToken, 0);

    /// <summary>
    /// Runs prefetch under the current activation, or does nothing while inactive.
    /// </summary>
    internal Task PrefetchForActivationTestAsync(int centerIndex)
        => _isActive ? PrefetchAsync(centerIndex, _activationToken, _activeGeneration) : Task.CompletedTask;

    /// <summary>
    /// Drops every page's image and native text and resets the index, its budget accounting, the
    /// limit flag, the results and the current result.
    /// </summary>
    internal void ReleaseAllTransient()
    {
        foreach (var page in _originalPages)
        {
            page.ReleaseRenderedImage();
            page.ReleaseTransientNativeText();
        }
        _searchIndex.Clear();
        _indexedPageSizes.Clear();
        IsIndexing = false;
        _searchIndexLimitReached = false;
        IndexedPages = 0;
        _searchResults = Array.Empty<PdfSearchResult>();
        CurrentSearchResultIndex = -1;
        OnPropertyChanged(nameof(SearchResults));
        OnPropertyChanged(nameof(SearchResultCount));
        OnPropertyChanged(nameof(SearchStatus));
    }

    /// <summary>
    /// Images are kept for pages within RenderPageRadius display positions of the center plus all
    /// visible pages, limited further by the byte budget. Text is kept for pages within
    /// TextPageRadius, visible pages and the current result's page. With radius 1 and center 4,
    /// positions 3, 4 and 5 are kept. An index entry is dropped with its text only when no query is
    /// active.
    /// </summary>
    private void TrimPageRetention(int centerIndex)
    {
        var budget = PdfSharedRenderCache.CurrentBudget;
        var renderRetained = new HashSet<int>();
        for (var offset = Math.Max(0, centerIndex - budget.RenderPageRadius); offset <= Math.Min(PageCount - 1, centerIndex + budget.RenderPageRadius); offset++)
            renderRetained.Add(Pages[offset].PageIndex);
        renderRetained.UnionWith(_visiblePageIndexes);
        EnforceRetainedImageByteBudget(centerIndex, renderRetained, _visiblePageIndexes, budget.WorkspaceRenderRetentionBytes);
        var textRetained = new HashSet<int>(_visiblePageIndexes);
        for (var offset = Math.Max(0, centerIndex - budget.TextPageRadius); offset <= Math.Min(PageCount - 1, centerIndex + budget.TextPageRadius); offset++)
            textRetained.Add(Pages[offset].PageIndex);
        int? resultPageIndex = CurrentSearchResultIndex < 0 || CurrentSearchResultIndex >= SearchResults.Count
            ? null : SearchResults[CurrentSearchResultIndex].PageIndex;
        foreach (var page in _originalPages)
        {
            if (!renderRetained.Contains(page.PageIndex)) page.ReleaseRenderedImage();
            if (!textRetained.Contains(page.PageIndex) && resultPageIndex != page.PageIndex && page.HasNativeTextObjects)
            {
                page.ReleaseTransientNativeText();
                if (string.IsNullOrWhiteSpace(SearchQuery)) RemoveIndexedPage(page.PageIndex);
            }
        }
    }

    /// <summary>
    /// Keeps retained images in order, visible pages first, then by distance from the center. The
    /// first image counted is always kept, so a single oversized page still shows. With a 100 MB
    /// budget and 40 MB images, two are kept and the third is released because 120 exceeds 100;
    /// released pages are also removed from the retained set.
    /// </summary>
    private void EnforceRetainedImageByteBudget(
        int centerIndex,
        ISet<int> retainedPageIndexes,
        IReadOnlySet<int> mandatoryPageIndexes,
        long maximumRetainedBytes)
    {
        // Mandatory visible pages are never released, even when they exceed the budget.
        long retainedBytes = 0;
        foreach (var item in Pages
            .Select((item, index) => (Page: item, Index: index))
            .Where(item => retainedPageIndexes.Contains(item.Page.PageIndex) && item.Page.Image is not null)
            .OrderByDescending(item => mandatoryPageIndexes.Contains(item.Page.PageIndex))
            .ThenBy(item => Math.Abs(item.Index - centerIndex)))
        {
            var itemBytes = PdfSharedRenderCache.EstimateBitmapBytes(item.Page.Image!);
            if (!mandatoryPageIndexes.Contains(item.Page.PageIndex) && retainedBytes > 0 && retainedBytes + itemBytes > maximumRetainedBytes)
            {
                item.Page.ReleaseRenderedImage();
                retainedPageIndexes.Remove(item.Page.PageIndex);
            }
            else
            {
                retainedBytes += itemBytes;
            }
        }
    }

    /// <summary>
    /// Allows 0.01 points of tolerance on every edge and rejects empty or non-finite boxes, so X =
    /// -0.005 passes and X = -0.02 fails.
    /// </summary>
    private static bool IsWithinPage(PdfEditorPageDescriptor page, PdfEditorRect bounds)
        => !bounds.IsEmpty && double.IsFinite(bounds.X) && double.IsFinite(bounds.Y) && double.IsFinite(bounds.Width)
            && double.IsFinite(bounds.Height) && bounds.X >= -0.01 && bounds.Y >= -0.01
            && bounds.Right <= page.WidthPoints + 0.01 && bounds.Top <= page.HeightPoints + 0.01;

    /// <summary>
    /// End is computed with overflow checking, so an impossible range throws instead of wrapping to
    /// a negative offset.
    /// </summary>
    private readonly record struct PdfTextMatch(int Start, int Length)
    {
        public int End => checked(Start + Length);
    }
}
