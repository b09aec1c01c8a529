/*
 * Keeps an HTML workspace's source as the single record of truth while the user edits it in a
 * source pane or on a sanitized visual page shown by the view. The visual page is a projection
 * built from a snapshot of the source and tagged with that source's generation. Edits from the
 * page arrive as bridge messages, are sanitized again, and are spliced into the generation they
 * came from. Typing in the source pane replaces the source directly and records undo steps.
 * _initializeGate ensures that only one of building, releasing, re-theming or disposing the
 * projection runs at a time. The integer flags use Volatile and Interlocked because continuations
 * read them outside the UI thread.
 */
using System.Runtime.InteropServices;
using System.Windows;
using CalleVia.Html;
using CalleVia.Models;
using CalleVia.Services;

namespace CalleVia.Editor;

/// <summary>
/// Edits an HTML workspace through a sanitized visual projection in the protected web editor and
/// through the exact source in the source pane. Every accepted edit lands in the workspace source;
/// the projection is rebuilt from it.
/// </summary>
internal sealed class HtmlDocumentEditorController :
    DocumentEditorControllerBase<HtmlDocumentWorkspace>,
    IDocumentZoomController,
    IDocumentFindRequestSource,
    IDocumentSearchController,
    IDocumentReplaceController,
    IDocumentClipboardController,
    IDocumentSavePreflightController,
    IHtmlEditorSaveRequestSource
{
    /// <summary>
    /// This is the only search segment. NavigateToAsync rejects hits that carry any other key.
    /// </summary>
    private const string SourceSegmentKey = "html-source";
    private readonly HtmlEditorView _view;
    private readonly HtmlEditorSanitizer _sanitizer;
    private readonly HtmlWebViewSecuritySession _security;
    private readonly MarkdownReplacementHistory _history = new(100);
    /// <summary>
    /// Cancelled when the editor is disposed. Every async operation links to it, and Observe stops
    /// reporting faults once it is cancelled.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    private readonly SemaphoreSlim _initializeGate = new(1, 1);
    /// <summary>
    /// Maps each flush request id to its waiter. A FlushCompleted message completes the waiter, and
    /// disposal cancels any that remain.
    /// </summary>
    private readonly Dictionary<string, TaskCompletionSource> _flushRequests = new(StringComparer.Ordinal);
    private readonly TimeSpan _flushTimeout = TimeSpan.FromSeconds(5);
    private EditorMode _mode = EditorMode.Visual;
    private int _zoomPercent = 100;
    /// <summary>
    /// Holds the delay of the most recent source edit in Split mode. Each new edit cancels the
    /// previous delay.
    /// </summary>
    private CancellationTokenSource? _visualRefreshDelay;
    private HtmlSanitizedProjection? _projection;
    /// <summary>
    /// The source generation the current projection was built from. It is passed to
    /// ApplyVisualBodyEdit, and SetMode compares it to the current generation to decide whether the
    /// page is out of date.
    /// </summary>
    private long _projectionGeneration;
    /// <summary>
    /// Set when the projection was published for Read mode. Its page was published as non-editable
    /// even if _projection itself allows edits.
    /// </summary>
    private bool _projectionReadOnly;
    /// <summary>
    /// The newest body from a VisualDraftChanged message. It waits here until
    /// ApplyPendingVisualDraft commits it.
    /// </summary>
    private string? _pendingVisualBodyHtml;
    private string? _pendingVisualInputType;
    /// <summary>
    /// The page holds edits that the source does not. While set, it counts toward IsDirty and
    /// blocks mode changes and saving.
    /// </summary>
    private bool _visualPendingDirty;
    /// <summary>
    /// The page body went over the bridge limit. Its draft is discarded, and it stays dirty until
    /// it is undone.
    /// </summary>
    private bool _visualLimitExceeded;
    // Source typing between two other actions is one undo step.
    private bool _sourceRunOpen;
    private bool _lastFocusedVisual = true;
    private int _initialized;
    private int _rendererReady;
    /// <summary>
    /// Records a focus request made before the page was Ready. TryApplyPendingVisualFocus carries
    /// it out once.
    /// </summary>
    private int _focusRequested;
    /// <summary>
    /// Set when the renderer stopped, so that the next initialization recovers the web view first.
    /// </summary>
    private int _previewUnavailable;
    private int _disposed;

    public event EventHandler? StateChanged;
    public event EventHandler? FindRequested;
    public event EventHandler? ReplaceRequested;
    public event EventHandler? SaveRequested;

    public HtmlDocumentEditorController(
        HtmlDocumentWorkspace workspace,
        HtmlEditorView editor,
        HtmlEditorSanitizer? sanitizer = null,
        HtmlWebViewSecuritySession? security = null)
        : base(workspace)
    {
        _view = editor ?? throw new ArgumentNullException(nameof(editor));
        _sanitizer = sanitizer ?? new HtmlEditorSanitizer();
        _security = security ?? new HtmlWebViewSecuritySession();
        // The handlers are attached only after the source text is set, so this first text cannot
        // reach View_SourceTextChanged. No projection is built here. That first happens through
        // SetMode, Focus or an activation request.
        _view.SetSourceText(workspace.GetEditableSource());
        _view.SetMode(_mode);
        _view.SetZoom(_zoomPercent);
        _view.ActivationRequested += View_ActivationRequested;
        _view.ActiveStateChanged += View_ActiveStateChanged;
        _view.SourceTextChanged += View_SourceTextChanged;
        _view.WebMessageReceived += View_WebMessageReceived;
        _view.RendererUnavailable += View_RendererUnavailable;
        _view.UndoRequested += View_UndoRequested;
        _view.RedoRequested += View_RedoRequested;
        _view.PaneFocused += View_PaneFocused;
    }

    public override FrameworkElement Surface => _view;
    public override IInputElement EditingTarget => SourceActive ? _view.SourceInputTarget : _view.BrowserInputTarget;
    public override EditorMode Mode => _mode;
    public override bool IsDirty => TypedWorkspace.IsDirty || _visualPendingDirty;
    /// <summary>
    /// Undo can drop a pending draft only while the visual pane was the last one focused. Otherwise
    /// it falls back to the history.
    /// </summary>
    public override bool CanUndo => (_lastFocusedVisual && (_visualPendingDirty || _visualLimitExceeded)) || _history.CanUndo;
    public override bool CanRedo => _history.CanRedo;

    /// <summary>
    /// Read mode is excluded here, which matters because a projection built for Read can still hold
    /// CanPersistVisualEdits as true.
    /// </summary>
    public bool CanFormatVisualSelection => _mode is EditorMode.Visual or EditorMode.Split
        && Volatile.Read(ref _rendererReady) != 0
        && !_visualLimitExceeded
        && _projection is { CanPersistVisualEdits: true };

    /// <summary>
    /// Visual and Read always target the page. Split targets whichever pane was focused last.
    /// </summary>
    private bool SourceActive => _mode == EditorMode.Write || (_mode == EditorMode.Split && !_lastFocusedVisual);

    public override bool SupportsMode(EditorMode mode) =>
        mode is EditorMode.Visual or EditorMode.Write or EditorMode.Split or EditorMode.Read;

    /// <summary>
    /// Setting the current mode again reloads both panes from the workspace source. A pending
    /// Visual draft is committed first; one that cannot be committed keeps the mode.
    /// </summary>
    public override void SetMode(EditorMode mode)
    {
        if (!SupportsMode(mode))
        {
            throw new NotSupportedException("HTML documents support Visual, Source, Split and Read modes.");
        }
        ApplyPendingVisualDraft();
        // Choosing the current mode again is allowed even with an uncommitted draft, so a reload
        // can still happen.
        if (_visualPendingDirty && mode != _mode)
        {
            throw new InvalidOperationException("The Visual HTML edit could not be committed. Undo it or correct it before changing modes.");
        }

        _mode = mode;
        // Closing the typing run means the next source keystroke starts a new undo step.
        _sourceRunOpen = false;
        _view.SetSourceText(TypedWorkspace.GetEditableSource());
        _view.SetMode(mode);
        if (mode == EditorMode.Write)
        {
            Observe(SuspendAndReleaseProjectionAsync());
        }
        else if (_projectionGeneration != TypedWorkspace.SourceGeneration || _projectionReadOnly != (mode == EditorMode.Read))
        {
            Observe(ReinitializeVisualProjectionAsync());
        }
        else
        {
            Observe(EnsureInitializedAsync());
        }
        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    public override bool Undo()
    {
        // An uncommitted Visual draft is dropped by rebuilding the page from the source.
        if (_lastFocusedVisual && (_visualPendingDirty || _visualLimitExceeded))
        {
            ClearPendingVisualDraft();
            StateChanged?.Invoke(this, EventArgs.Empty);
            Observe(ReinitializeVisualProjectionAsync());
            return true;
        }
        if (!_history.CanUndo)
        {
            return false;
        }
        // The history receives the current source so it can be restored later by Redo, and returns
        // the earlier source.
        ApplyHistorySource(_history.Undo(TypedWorkspace.GetEditableSource()));
        return true;
    }

    public override bool Redo()
    {
        // Redo is refused while a draft is pending, so it cannot overwrite edits the source does
        // not yet hold.
        if (_visualPendingDirty || _visualLimitExceeded || !_history.CanRedo)
        {
            return false;
        }
        ApplyHistorySource(_history.Redo(TypedWorkspace.GetEditableSource()));
        return true;
    }

    public override void Focus()
    {
        // Focus asked for before the page reports Ready is applied on Ready.
        if (!SourceActive && Volatile.Read(ref _rendererReady) == 0)
        {
            Volatile.Write(ref _focusRequested, 1);
            Observe(EnsureInitializedAsync());
            return;
        }
        _view.FocusDocument(SourceActive ? EditorMode.Write : EditorMode.Visual);
    }

    public int ZoomPercent => _zoomPercent;
    public bool CanZoomIn => _zoomPercent < 400;
    public bool CanZoomOut => _zoomPercent > 25;
    public void ZoomIn() => SetZoom(_zoomPercent + 10);
    public void ZoomOut() => SetZoom(_zoomPercent - 10);
    public void ResetZoom() => SetZoom(100);

    public void SetZoom(int percent)
    {
        // Each step is 10 percent, and the result is clamped. For example, 395 zoomed in becomes
        // 405 and is clamped to 400.
        _zoomPercent = Math.Clamp(percent, 25, 400);
        _view.SetZoom(_zoomPercent);
    }

    public bool ExecuteVisualFormatting(HtmlVisualFormattingCommand command, string? value = null)
    {
        if (!CanFormatVisualSelection)
        {
            return false;
        }
        // These are the command names sent to the page in the "format" message.
        var name = command switch
        {
            HtmlVisualFormattingCommand.Bold => "bold",
            HtmlVisualFormattingCommand.Italic => "italic",
            HtmlVisualFormattingCommand.Link => "createLink",
            HtmlVisualFormattingCommand.BulletedList => "insertUnorderedList",
            HtmlVisualFormattingCommand.NumberedList => "insertOrderedList",
            _ => throw new ArgumentOutOfRangeException(nameof(command))
        };
        // The page accepts only absolute http, https and mailto links.
        if (command == HtmlVisualFormattingCommand.Link &&
            !(Uri.TryCreate(value, UriKind.Absolute, out var link) && link.Scheme is "http" or "https" or "mailto"))
        {
            return false;
        }
        Observe(PostHostCommandAsync("format", new { command = name, value }));
        return true;
    }

    public async ValueTask<DocumentSearchBatch> SearchAsync(DocumentSearchRequest request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Only the source text is searched, even in Visual mode. The results therefore point at
        // source offsets.
        List<DocumentSearchTextSegment> segments =
            [new(SourceSegmentKey, TypedWorkspace.GetEditableSource(), "HTML source", EditorMode.Write, 0)];
        // Matching runs on the thread pool. ConfigureAwait(true) brings the result back to the
        // caller's context.
        return await Task.Run(() => DocumentSearchMatcher.Search(request, segments, cancellationToken), cancellationToken)
            .ConfigureAwait(true);
    }

    public ValueTask<DocumentSearchNavigationResult> NavigateToAsync(DocumentSearchHit hit, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(hit);
        cancellationToken.ThrowIfCancellationRequested();
        if (hit.Locator is not DocumentTextSearchLocator { SegmentKey: SourceSegmentKey } locator)
        {
            return ValueTask.FromResult(DocumentSearchNavigationResult.Unavailable("This HTML result has an unsupported location."));
        }
        if (_mode is EditorMode.Visual or EditorMode.Read)
        {
            return ValueTask.FromResult(DocumentSearchNavigationResult.Unavailable("Open HTML Source to go to this result."));
        }
        // The view checks that the expected text still sits at that offset. If it does not, the
        // hit is reported as stale instead of selecting the wrong text.
        return ValueTask.FromResult(_view.NavigateToSourceRange(locator.Offset, locator.Length, locator.ExpectedText)
            ? DocumentSearchNavigationResult.Success()
            : DocumentSearchNavigationResult.Stale("The HTML source changed after this result was found."));
    }

    public void ClearSearch() => Observe(PostHostCommandAsync("findHighlights", new { query = string.Empty }));

    public DocumentReplaceResult Replace(string query, string replacement, DocumentSearchHit? hit)
    {
        // Replacing works only in Write mode, not in Split, so an open visual page never falls
        // behind the replaced source.
        if (_mode != EditorMode.Write)
        {
            return new DocumentReplaceResult(0, hit is null ? 0 : 1, "Open HTML Source to replace.");
        }
        var source = TypedWorkspace.GetEditableSource();
        var result = DocumentTextReplacer.ReplaceString(source, SourceSegmentKey, query, replacement, hit, out var replaced);
        if (result.Replaced == 0)
        {
            return result;
        }
        try
        {
            // The workspace can refuse the new text. In that case nothing is recorded and the
            // message is returned.
            TypedWorkspace.ReplaceSource(replaced);
        }
        catch (InvalidDataException exception)
        {
            return new DocumentReplaceResult(0, result.Replaced, exception.Message);
        }
        // The earlier source is recorded only after the workspace has accepted the replacement.
        _history.RecordReplacement(source);
        _sourceRunOpen = false;
        _view.SetSourceText(replaced);
        StateChanged?.Invoke(this, EventArgs.Empty);
        return result;
    }

    public bool Cut()
    {
        if (SourceActive)
        {
            var text = _view.SelectedSourceText;
            // The clipboard is filled before the selection is removed, so a clipboard failure
            // leaves the text where it was.
            if (string.IsNullOrEmpty(text) || !TrySetClipboardText(text))
            {
                return false;
            }
            _view.ReplaceSourceSelection(string.Empty);
            return true;
        }
        if (!CanFormatVisualSelection)
        {
            return false;
        }
        // The page answers with ClipboardWriteRequested, and the text is removed there only if the
        // clipboard accepts it.
        Observe(PostHostCommandAsync("requestClipboard", new { operation = "cut" }));
        return true;
    }

    public bool Copy()
    {
        if (SourceActive)
        {
            return TrySetClipboardText(_view.SelectedSourceText);
        }
        // Copying is not limited to editable pages. Before the page is initialized, the post does
        // nothing but true is still returned.
        Observe(PostHostCommandAsync("requestClipboard", new { operation = "copy" }));
        return true;
    }

    public bool Paste()
    {
        // preferRendered is used only for the page. The source pane asks for plain text.
        if (!VisualClipboardText.TryReadSystem(preferRendered: !SourceActive, out var text) || text.Length == 0)
        {
            return false;
        }
        if (SourceActive)
        {
            _view.ReplaceSourceSelection(text);
            return true;
        }
        if (!CanFormatVisualSelection)
        {
            return false;
        }
        Observe(PostHostCommandAsync("pasteText", new { text }));
        return true;
    }

    public bool SelectAll()
    {
        if (SourceActive)
        {
            _view.SelectAllSource();
        }
        else
        {
            Observe(PostHostCommandAsync("selectAll"));
        }
        return true;
    }

    /// <summary>
    /// Asks the page to send its pending Visual change and waits for the confirmation, so the
    /// saved source holds every edit the user made.
    /// </summary>
    public async Task PrepareForSaveAsync(CancellationToken cancellationToken = default)
    {
        // With no live page there is nothing to flush. A draft still pending at that point cannot
        // be committed, so the save is refused.
        if (Volatile.Read(ref _initialized) == 0 || _mode == EditorMode.Write)
        {
            if (_visualPendingDirty || _visualLimitExceeded)
            {
                throw new InvalidOperationException("An uncommitted Visual HTML edit remains after the renderer stopped. The document was not saved.");
            }
            return;
        }

        var requestId = Guid.NewGuid().ToString("N");
        // The waiter is registered before the flush is posted, so a fast reply still finds it.
        // RunContinuationsAsynchronously keeps the awaiting code from running inside the message
        // handler.
        var completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        _flushRequests.Add(requestId, completion);
        try
        {
            await PostHostCommandAsync("flush", new { requestId });
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _lifetime.Token);
            timeout.CancelAfter(_flushTimeout);
            try
            {
                await completion.Task.WaitAsync(timeout.Token);
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested && !_lifetime.IsCancellationRequested)
            {
                throw new TimeoutException("The HTML Visual editor did not confirm its pending changes. The document was not saved.");
            }
            // If the page confirmed but the draft is still dirty, for example after a conflict or
            // the size limit, the save is refused.
            if (_visualPendingDirty)
            {
                throw new InvalidOperationException("The Visual HTML edit could not be committed safely. Correct it in Source mode before saving.");
            }
        }
        finally
        {
            _flushRequests.Remove(requestId);
        }
    }

    /// <summary>
    /// Builds the sanitized projection of the current source and shows it. A source that changes
    /// while the projection is built is projected again, up to three times.
    /// </summary>
    public async Task EnsureInitializedAsync(CancellationToken cancellationToken = default)
    {
        if (_mode == EditorMode.Write || Volatile.Read(ref _disposed) != 0)
        {
            return;
        }
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _lifetime.Token);
        await _initializeGate.WaitAsync(linked.Token);
        HtmlSanitizedProjection? candidate = null;
        try
        {
            // A page that is already built only needs to be activated again, plus any focus that
            // is waiting.
            if (Volatile.Read(ref _initialized) != 0)
            {
                await _view.SetActiveAsync(true, linked.Token);
                TryApplyPendingVisualFocus();
                return;
            }

            _view.ShowLoading();
            // Focus and formatting stay unavailable until the new page sends Ready.
            Volatile.Write(ref _rendererReady, 0);
            // A renderer that stopped is replaced when the user returns to the visual pane.
            if (Interlocked.Exchange(ref _previewUnavailable, 0) != 0)
            {
                await _view.RecoverWebViewAsync(_security, linked.Token);
            }
            await _view.InitializeWebViewAsync(_security, linked.Token);
            // If every one of the three attempts finds the source changed, the method returns
            // without setting _initialized, and a later call tries again.
            for (var attempt = 0; attempt < 3; attempt++)
            {
                var readOnly = _mode == EditorMode.Read;
                // The snapshot records the generation it was taken from. That generation is
                // compared after navigation to detect edits made in the meantime.
                var snapshot = await TypedWorkspace.CreateProjectionSnapshotAsync(linked.Token);
                using (snapshot.Document)
                {
                    candidate = _sanitizer.ClassifyVisualEditSafety(
                        _sanitizer.Sanitize(snapshot.Document, snapshot.DocumentUri, _security.SessionToken, linked.Token),
                        snapshot.Source,
                        snapshot.SourceMap);
                }
                // In Read mode the page is published as non-editable, while _projection keeps the
                // candidate unchanged. ApplyVisualChange therefore also checks
                // _projectionReadOnly.
                var shell = _security.Publish(
                    readOnly ? candidate with { CanPersistVisualEdits = false } : candidate,
                    _view.ResolveTheme(),
                    "HTML document");
                await _view.NavigateAsync(shell, linked.Token);
                // The source changed while the page was being built. The published shell and the
                // candidate's resources are discarded, and the loop projects again.
                if (snapshot.SourceGeneration != TypedWorkspace.SourceGeneration)
                {
                    _security.ClearPublishedShell();
                    candidate.Resources.Dispose();
                    candidate = null;
                    continue;
                }

                _projection = candidate;
                // Clearing candidate hands ownership to _projection, so the finally block does not
                // dispose resources that are now in use.
                candidate = null;
                _projectionGeneration = snapshot.SourceGeneration;
                _projectionReadOnly = readOnly;
                if (_projection.CanPersistVisualEdits)
                {
                    _view.HideVisualReadOnlyNotice();
                }
                else
                {
                    _view.ShowVisualReadOnlyNotice(_projection.VisualEditRefusalReason ?? "Visual editing is read-only for this document.");
                }
                Volatile.Write(ref _initialized, 1);
                await _view.SetActiveAsync(true, linked.Token);
                TryApplyPendingVisualFocus();
                return;
            }
        }
        catch (OperationCanceledException) when (linked.IsCancellationRequested)
        {
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            // Source mode stays available; a later mode change or edit tries again.
            _view.ShowError(exception.Message);
        }
        finally
        {
            // A candidate left here was never adopted, because an exception ended the attempt. Its
            // shell and resources are released.
            if (candidate is not null)
            {
                _security.ClearPublishedShell();
                candidate.Resources.Dispose();
            }
            _initializeGate.Release();
        }
    }

    public async Task RefreshThemeAsync(CancellationToken cancellationToken = default)
    {
        if (Volatile.Read(ref _initialized) == 0)
        {
            return;
        }
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _lifetime.Token);
        await _initializeGate.WaitAsync(linked.Token);
        try
        {
            if (_projection is null)
            {
                return;
            }
            // The same projection is published again with the current theme. The page counts as
            // not ready until it sends Ready again.
            Volatile.Write(ref _rendererReady, 0);
            var shell = _security.Publish(
                _projectionReadOnly ? _projection with { CanPersistVisualEdits = false } : _projection,
                _view.ResolveTheme(),
                "HTML document");
            await _view.NavigateAsync(shell, linked.Token);
        }
        finally
        {
            _initializeGate.Release();
        }
    }

    protected override async ValueTask DisposeEditorAsync()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }
        // Unsubscribing first means no view event or web message can reach this controller while
        // it is being torn down.
        _view.ActivationRequested -= View_ActivationRequested;
        _view.ActiveStateChanged -= View_ActiveStateChanged;
        _view.SourceTextChanged -= View_SourceTextChanged;
        _view.WebMessageReceived -= View_WebMessageReceived;
        _view.RendererUnavailable -= View_RendererUnavailable;
        _view.UndoRequested -= View_UndoRequested;
        _view.RedoRequested -= View_RedoRequested;
        _view.PaneFocused -= View_PaneFocused;
        _visualRefreshDelay?.Cancel();
        // Cancelling before waiting on the gate makes any operation that holds the gate end early,
        // and releases every flush waiter.
        _lifetime.Cancel();
        foreach (var completion in _flushRequests.Values)
        {
            completion.TrySetCanceled();
        }
        _flushRequests.Clear();
        // The wait uses no token, so the projection is released only after the last holder of the
        // gate has finished.
        await _initializeGate.WaitAsync(CancellationToken.None);
        try
        {
            _projection?.Resources.Dispose();
            _projection = null;
        }
        finally
        {
            _initializeGate.Release();
        }
        await _view.DisposeAsync();
        _initializeGate.Dispose();
        _lifetime.Dispose();
    }

    private async Task SuspendAndReleaseProjectionAsync()
    {
        if (Volatile.Read(ref _initialized) == 0 || Volatile.Read(ref _disposed) != 0)
        {
            return;
        }
        await _initializeGate.WaitAsync(_lifetime.Token);
        try
        {
            // Checked again under the gate, because another caller may have released the
            // projection while this call was waiting.
            if (Volatile.Read(ref _initialized) == 0)
            {
                return;
            }
            await _view.SetActiveAsync(false, _lifetime.Token);
            _security.ClearPublishedShell();
            _projection?.Resources.Dispose();
            _projection = null;
            Volatile.Write(ref _initialized, 0);
            Volatile.Write(ref _rendererReady, 0);
        }
        finally
        {
            _initializeGate.Release();
        }
    }

    private async Task ReinitializeVisualProjectionAsync()
    {
        await SuspendAndReleaseProjectionAsync();
        // The mode may have changed to Write while the projection was being released. In that case
        // no new page is built.
        if (_mode != EditorMode.Write)
        {
            await EnsureInitializedAsync(_lifetime.Token);
        }
    }

    private void View_ActivationRequested(object? sender, EventArgs args)
    {
        if (_mode != EditorMode.Write)
        {
            Observe(EnsureInitializedAsync());
        }
    }

    private void View_ActiveStateChanged(object? sender, bool active)
        => Observe(active && _mode != EditorMode.Write ? EnsureInitializedAsync() : SuspendAndReleaseProjectionAsync());

    private void View_SourceTextChanged(object? sender, EventArgs args)
    {
        // Text equal to the workspace source is ignored. This stops the view's own SetSourceText
        // calls from being treated as typing.
        var before = TypedWorkspace.GetEditableSource();
        var source = _view.SourceText;
        if (string.Equals(before, source, StringComparison.Ordinal))
        {
            return;
        }
        try
        {
            TypedWorkspace.ReplaceSource(source);
        }
        catch (InvalidDataException exception)
        {
            // The refused text leaves the pane, which shows the workspace source again.
            _view.SetSourceText(before);
            _view.ShowVisualReadOnlyNotice(exception.Message);
            return;
        }
        // Only the first change in a run records an undo step. The run ends on a mode change, a
        // replacement, history steps or a focus move to the page.
        if (!_sourceRunOpen)
        {
            _history.RecordReplacement(before);
            _sourceRunOpen = true;
        }
        if (_mode == EditorMode.Split)
        {
            Observe(RefreshVisualAfterSourceEditAsync());
        }
        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>The Split view's page follows the source once typing pauses.</summary>
    private async Task RefreshVisualAfterSourceEditAsync()
    {
        // Example: edits at 0, 300 and 600 ms cancel each earlier delay, so a single rebuild
        // starts at 1000 ms.
        _visualRefreshDelay?.Cancel();
        var delay = _visualRefreshDelay = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        try
        {
            await Task.Delay(400, delay.Token);
        }
        catch (OperationCanceledException)
        {
            return;
        }
        await ReinitializeVisualProjectionAsync();
    }

    private void View_WebMessageReceived(object? sender, HtmlWebMessageReceivedEventArgs args)
    {
        // Messages whose source and session the security session does not accept are dropped
        // without any further action.
        if (!_security.TryAcceptMessage(args.Source, args.Json, out var command) || command is null)
        {
            return;
        }
        switch (command.Kind)
        {
            case HtmlEditorBridgeCommandKind.Ready:
                _view.HideState();
                Volatile.Write(ref _rendererReady, 1);
                TryApplyPendingVisualFocus();
                StateChanged?.Invoke(this, EventArgs.Empty);
                break;
            case HtmlEditorBridgeCommandKind.ContentChanged:
                ApplyVisualChange(command);
                break;
            case HtmlEditorBridgeCommandKind.VisualDraftChanged:
                // A draft is kept only for an editable projection. A new draft clears an earlier
                // limit error.
                if (command.BodyHtml is not null && _projection is { CanPersistVisualEdits: true })
                {
                    _pendingVisualBodyHtml = command.BodyHtml;
                    _pendingVisualInputType = command.InputType;
                    _visualLimitExceeded = false;
                    _visualPendingDirty = true;
                    StateChanged?.Invoke(this, EventArgs.Empty);
                }
                break;
            case HtmlEditorBridgeCommandKind.VisualLimitExceeded:
                _visualLimitExceeded = true;
                _visualPendingDirty = true;
                _pendingVisualBodyHtml = null;
                // The limit is 512 × 1024, which is 524,288 characters. The page's count is shown
                // when it sends one.
                _view.ShowVisualReadOnlyNotice(
                    $"The Visual body{(command.BodyCharacters is { } count ? $" ({count:N0} characters)" : string.Empty)} exceeds the " +
                    $"{512 * 1024:N0}-character editing bridge. Undo or shorten it; saving and mode changes stay blocked.");
                StateChanged?.Invoke(this, EventArgs.Empty);
                break;
            case HtmlEditorBridgeCommandKind.VisualCommitRequested:
                ApplyPendingVisualDraft();
                break;
            case HtmlEditorBridgeCommandKind.UndoRequested:
                Undo();
                break;
            case HtmlEditorBridgeCommandKind.RedoRequested:
                Redo();
                break;
            case HtmlEditorBridgeCommandKind.FindRequested:
                FindRequested?.Invoke(this, EventArgs.Empty);
                break;
            case HtmlEditorBridgeCommandKind.ReplaceRequested:
                ReplaceRequested?.Invoke(this, EventArgs.Empty);
                break;
            case HtmlEditorBridgeCommandKind.SaveRequested:
                SaveRequested?.Invoke(this, EventArgs.Empty);
                break;
            case HtmlEditorBridgeCommandKind.DirtyChanged:
                // An oversized draft stays dirty whatever the page reports.
                _visualPendingDirty = _visualLimitExceeded || command.IsDirty == true;
                StateChanged?.Invoke(this, EventArgs.Empty);
                break;
            case HtmlEditorBridgeCommandKind.FlushCompleted:
                if (command.RequestId is not null && _flushRequests.TryGetValue(command.RequestId, out var completion))
                {
                    completion.TrySetResult();
                }
                break;
            case HtmlEditorBridgeCommandKind.ClipboardWriteRequested:
                // A cut removes the page selection only after the clipboard accepted its text.
                if (command.RequestId is not null && command.ClipboardOperation is "copy" or "cut")
                {
                    // A copy is always allowed. A cut needs an editable page, because the page
                    // removes the selection after success.
                    var success = (command.ClipboardOperation == "copy" || CanFormatVisualSelection)
                        && TrySetClipboardText(command.ClipboardText);
                    // The result is posted back whether it succeeded or not, so the page never
                    // waits without an answer.
                    Observe(PostHostCommandAsync("clipboardResult", new { requestId = command.RequestId, success }));
                }
                break;
            case HtmlEditorBridgeCommandKind.FocusChanged:
                // Only gaining focus is handled here. Focus moving to the source pane arrives
                // through View_PaneFocused.
                if (command.HasFocus == true)
                {
                    _lastFocusedVisual = true;
                    _sourceRunOpen = false;
                    StateChanged?.Invoke(this, EventArgs.Empty);
                }
                break;
        }
    }

    private void ApplyPendingVisualDraft()
    {
        // Without a draft to commit, the page stays dirty only if it is over the limit.
        if (_visualLimitExceeded || _pendingVisualBodyHtml is null)
        {
            _visualPendingDirty = _visualLimitExceeded;
            StateChanged?.Invoke(this, EventArgs.Empty);
            return;
        }
        ApplyVisualChange(new HtmlEditorBridgeCommand(
            HtmlEditorBridgeCommandKind.ContentChanged, _pendingVisualBodyHtml, _pendingVisualInputType));
    }

    /// <summary>
    /// Sanitizes the edited body and splices it into the source generation the projection was
    /// built from. A refused edit rebuilds the page from the source.
    /// </summary>
    private void ApplyVisualChange(HtmlEditorBridgeCommand command)
    {
        var projection = _projection;
        // Any refusal drops the draft and rebuilds the page from the source, so the page shows the
        // source again.
        if (projection is not { CanPersistVisualEdits: true } || _projectionReadOnly || command.BodyHtml is null
            || !_sanitizer.TrySanitizeVisualEdit(command.BodyHtml, projection.Resources, out var sanitized))
        {
            ClearPendingVisualDraft();
            Observe(ReinitializeVisualProjectionAsync());
            return;
        }

        var before = TypedWorkspace.GetEditableSource();
        try
        {
            TypedWorkspace.ApplyVisualBodyEdit(_projectionGeneration, sanitized);
        }
        catch (Exception exception) when (exception is HtmlVisualEditConflictException or HtmlVisualEditNotSupportedException or InvalidDataException)
        {
            // After a conflict or an unsupported edit, the page keeps the user's change but it
            // stays dirty. Saving and mode changes stay blocked until Undo or Source mode resolves
            // it.
            _visualPendingDirty = true;
            _view.ShowVisualReadOnlyNotice(exception.Message);
            StateChanged?.Invoke(this, EventArgs.Empty);
            return;
        }
        _history.RecordReplacement(before);
        _sourceRunOpen = false;
        // The page already shows this edit, so it is not rebuilt. Moving the generation forward
        // lets the next edit from the same page splice into the new source.
        _projectionGeneration = TypedWorkspace.SourceGeneration;
        ClearPendingVisualDraft();
        _view.SetSourceText(TypedWorkspace.GetEditableSource());
        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    private void ClearPendingVisualDraft()
    {
        _visualPendingDirty = false;
        _visualLimitExceeded = false;
        _pendingVisualBodyHtml = null;
        _pendingVisualInputType = null;
    }

    private void ApplyHistorySource(string source)
    {
        TypedWorkspace.ReplaceSource(source);
        _sourceRunOpen = false;
        _view.SetSourceText(source);
        // In Write mode the projection was already released, so there is nothing to rebuild.
        if (_mode != EditorMode.Write)
        {
            Observe(ReinitializeVisualProjectionAsync());
        }
        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    private void View_RendererUnavailable(object? sender, string message)
    {
        // The draft is committed while the projection still exists. A draft that cannot be
        // committed stays dirty and is reported below.
        ApplyPendingVisualDraft();
        Volatile.Write(ref _previewUnavailable, 1);
        Volatile.Write(ref _initialized, 0);
        Volatile.Write(ref _rendererReady, 0);
        _security.ClearPublishedShell();
        _projection?.Resources.Dispose();
        _projection = null;
        _view.ShowError(_visualPendingDirty
            ? $"The protected HTML renderer is unavailable. {message} An uncommitted visual edit remains unsaved; use Source mode to correct it."
            : $"The protected HTML renderer is unavailable. {message}");
    }

    private void View_UndoRequested(object? sender, EventArgs args) => Undo();

    private void View_RedoRequested(object? sender, EventArgs args) => Redo();

    private void View_PaneFocused(object? sender, HtmlEditorPaneFocusedEventArgs args)
    {
        _lastFocusedVisual = args.IsVisual;
        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    private void TryApplyPendingVisualFocus()
    {
        // Exchange clears the request, so a single request focuses the page only once.
        if (Volatile.Read(ref _rendererReady) != 0 && Interlocked.Exchange(ref _focusRequested, 0) != 0)
        {
            _view.FocusDocument(EditorMode.Visual);
        }
    }

    private static bool TrySetClipboardText(string? text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return false;
        }
        try
        {
            // Passing true asks for the data to stay on the clipboard after the application exits.
            // Failures such as the clipboard being locked return false.
            Clipboard.SetDataObject(new DataObject(DataFormats.UnicodeText, text), true);
            return true;
        }
        catch (Exception exception) when (exception is ExternalException or InvalidOperationException)
        {
            return false;
        }
    }

    /// <summary>
    /// Commands sent before the page is initialized are dropped. Each message carries the session
    /// token and generation, which tie it to the current page.
    /// </summary>
    private Task PostHostCommandAsync(string type, object? payload = null)
        => Volatile.Read(ref _initialized) == 0
            ? Task.CompletedTask
            : _view.PostMessageAsync(
                HtmlEditorBridgeProtocol.CreateHostMessage(_security.SessionToken, _security.Generation, type, payload),
                _lifetime.Token);

    /// <summary>Faults show on the visual pane unless the editor is shutting down.</summary>
    private void Observe(Task task) => task.ContinueWith(completed =>
    {
        // With OnlyOnFaulted, cancelled tasks never reach this code. A fault after disposal is
        // ignored. Other faults are shown on the UI thread.
        if (completed.Exception is null || _lifetime.IsCancellationRequested)
        {
            return;
        }
        _view.Dispatcher.BeginInvoke(() => _view.ShowError(completed.Exception.GetBaseException().Message));
    }, CancellationToken.None, TaskContinuationOptions.OnlyOnFaulted, TaskScheduler.Default);
}
