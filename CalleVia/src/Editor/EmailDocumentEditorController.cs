/*
 * Edits an email message held in an EmlDocumentWorkspace through an EmailMessageView. Header and
 * source-body typing is held in pending draft dictionaries and committed to the working copy after
 * a 450 ms pause, on demand, or before a save or mode change, with each commit recorded in the
 * undo history. In Visual mode the HTML body is parsed, stripped of image sources and sanitized,
 * then published to a WebView2 page; edits come back as bridge messages that are sanitized again
 * and applied against the working-copy generation the projection was built from. Two semaphores
 * serialize renderer setup and teardown and raw-MIME source loading, and a lifetime token cancels
 * all of this work on disposal. PrepareForSaveAsync must run before a save so that drafts are
 * committed and the page confirms its flush.
 */
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using AngleSharp.Dom;
using AngleSharp.Html.Dom;
using AngleSharp.Html.Parser;
using Microsoft.Web.WebView2.Core;
using MimeKit;
using CalleVia.Email;
using CalleVia.Html;
using CalleVia.Models;
using CalleVia.Services;

namespace CalleVia.Editor;

/// <summary>
/// Adds zoom, find and replace, clipboard, save preflight and save-request contracts to the base
/// controller. Event handlers that can arrive off the UI thread marshal back to the view's
/// dispatcher before they touch controller state.
/// </summary>
internal sealed class EmailDocumentEditorController :
    DocumentEditorControllerBase<EmlDocumentWorkspace>,
    IDocumentZoomController,
    IDocumentFindRequestSource,
    IDocumentSearchController,
    IDocumentReplaceController,
    IDocumentClipboardController,
    IDocumentSavePreflightController,
    IHtmlEditorSaveRequestSource
{
    private readonly EmailMessageView _view;
    private readonly EmailMessagePresentation _presentation;
    /// <summary>
    /// Supplies the session token and generation stamped on every host message, and validates every
    /// incoming web message before it is acted on.
    /// </summary>
    private readonly HtmlWebViewSecuritySession _security = new();
    private readonly HtmlEditorSanitizer _sanitizer;
    /// <summary>
    /// Holds before/after working-copy states, one entry per committed header, body, Visual or
    /// replace edit.
    /// </summary>
    private readonly EmailEditHistory _history = new();
    /// <summary>
    /// Cancelled by DisposeEditorAsync and linked into every renderer, source-loading, flush and
    /// debounce operation, so that this work stops when the editor is disposed.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// Lets only one of EnsureInitializedAsync, RefreshThemeAsync, SuspendAndReleaseProjectionAsync
    /// and disposal publish, replace or dispose _projection at a time.
    /// </summary>
    private readonly SemaphoreSlim _initializeGate = new(1, 1);
    /// <summary>
    /// Ensures that only one raw-MIME source projection is built at a time.
    /// </summary>
    private readonly SemaphoreSlim _sourceGate = new(1, 1);
    /// <summary>
    /// Header text that has been typed but not yet committed. An entry is removed when its commit
    /// succeeds, when the text matches the working copy again, or when drafts are discarded.
    /// </summary>
    private readonly Dictionary<EmailMutableHeader, string> _pendingHeaderDrafts = new();
    /// <summary>
    /// Uncommitted HTML or plain-text source edits, keyed by body kind, with the same lifecycle as
    /// the header drafts.
    /// </summary>
    private readonly Dictionary<EmailBodyKind, string> _pendingBodyDrafts = new();
    /// <summary>
    /// Flush round-trips that are waiting for the page's FlushCompleted message, keyed by a GUID in
    /// "N" format.
    /// </summary>
    private readonly Dictionary<string, TaskCompletionSource> _flushRequests = new(StringComparer.Ordinal);
    /// <summary>
    /// Upper bound on how long PrepareForSaveAsync waits for the Visual page to confirm a flush.
    /// </summary>
    private readonly TimeSpan _flushTimeout = TimeSpan.FromSeconds(5);
    private EditorMode _mode = EditorMode.Visual;
    /// <summary>
    /// Kept within 25 to 400 by SetZoom.
    /// </summary>
    private int _zoomPercent = 100;
    /// <summary>
    /// Debounce token for draft commits. Each new keystroke cancels the previous delay and replaces
    /// it.
    /// </summary>
    private CancellationTokenSource? _draftCommitDelay;
    /// <summary>
    /// Sanitized projection currently published to the renderer. It owns Resources, which must be
    /// disposed whenever the projection is replaced or dropped.
    /// </summary>
    private HtmlSanitizedProjection? _projection;
    /// <summary>
    /// Working-copy generation the published projection reflects. ApplyVisualHtmlBodyEdit receives
    /// it so that a Visual edit based on an older body is rejected. It is 0 when no projection is
    /// adopted.
    /// </summary>
    private long _projectionWorkingGeneration;
    /// <summary>
    /// True while the page holds Visual changes that are not yet in the working copy. It blocks
    /// leaving Visual mode and makes IsDirty true.
    /// </summary>
    private bool _visualPendingDirty;
    /// <summary>
    /// Set when the page reports a body larger than the bridge limit. It keeps the editor dirty and
    /// blocks saving until undo or a smaller draft clears it.
    /// </summary>
    private bool _visualLimitExceeded;
    /// <summary>
    /// The latest Visual draft HTML, its input type and the projection generation it was based on.
    /// ApplyPendingVisualDraft uses these three together.
    /// </summary>
    private string? _pendingVisualBodyHtml;
    private string? _pendingVisualInputType;
    private long _pendingVisualGeneration;
    /// <summary>
    /// True only while this controller applies its own Visual edit, so that WorkingCopy_Changed
    /// does not treat the resulting body change as an external one and rebuild the page.
    /// </summary>
    private bool _applyingVisualEdit;
    /// <summary>
    /// The int flags below act as booleans. They are accessed with Volatile or Interlocked because
    /// background continuations also read them.
    /// </summary>
    private int _initialized;
    /// <summary>
    /// Once set, EnsureInitializedAsync stops trying to render. Only
    /// RecoverAuthoritativeVisualAsync clears it again.
    /// </summary>
    private int _previewUnavailable;
    private int _rendererReady;
    /// <summary>
    /// Records a Focus call made before the renderer was ready. It is consumed exactly once, by
    /// TryApplyPendingVisualFocus or ShowPlainTextOrError.
    /// </summary>
    private int _focusRequested;
    private int _sourceLoaded;
    private int _disposed;
    /// <summary>
    /// Whether the Visual body, rather than a header or a source subview, last had focus. Undo and
    /// CanUndo use it to decide which pending edit is discarded first.
    /// </summary>
    private bool _lastFocusedVisual = true;

    public event EventHandler? SaveRequested;
    public event EventHandler? FindRequested;
    public event EventHandler? ReplaceRequested;
    public event EventHandler? StateChanged;
    /// <summary>
    /// Builds the read-only presentation from the parsed graph, fills the editable fields and
    /// chooses the default source subview, then subscribes to view and working-copy events. The
    /// renderer is not started here. Visual initialization waits for activation, Focus or SetMode.
    /// </summary>
    public EmailDocumentEditorController(EmlDocumentWorkspace workspace, EmailMessageView view, HtmlEditorSanitizer? sanitizer = null)
        : base(workspace)
    {
        _view = view ?? throw new ArgumentNullException(nameof(view));
        _sanitizer = sanitizer ?? new HtmlEditorSanitizer();
        _presentation = CreatePresentation(workspace.Graph);
        _view.SetPresentation(_presentation);
        RefreshAuthoringUi(resetDraftText: true);
        // The default subview is an editable source view only when saving is not refused and
        // either the HTML source or the plain text can be edited.
        _view.SetDefaultSourceSubview(workspace.EditCapabilities.SaveDisposition
            != EmailSaveDisposition.Refused
            && (workspace.EditCapabilities.CanEditHtmlSource || workspace.EditCapabilities.CanEditPlainText));
        _view.ShowSourceLoading();
        _view.SetMode(_mode);
        _view.SetZoom(_zoomPercent);
        _view.ActivationRequested += View_ActivationRequested;
        _view.ActiveStateChanged += View_ActiveStateChanged;
        _view.WebMessageReceived += View_WebMessageReceived;
        _view.RendererUnavailable += View_RendererUnavailable;
        _view.HeaderChanged += View_HeaderChanged;
        _view.BodySourceChanged += View_BodySourceChanged;
        _view.SourceSubviewChanged += View_SourceSubviewChanged;
        _view.UndoRequested += View_UndoRequested;
        _view.RedoRequested += View_RedoRequested;
        _view.DraftCommitRequested += View_DraftCommitRequested;
        _view.PaneFocused += View_PaneFocused;
        workspace.WorkingCopy.Changed += WorkingCopy_Changed;
        // With no HTML body, EnsureInitializedAsync always returns early, so the plain-text body
        // or the empty-body message is shown immediately.
        if (workspace.WorkingCopy.State.HtmlBody is null)
        {
            ShowPlainTextOrEmpty();
        }
    }

    public override FrameworkElement Surface => _view;
    internal bool IsSourceLoaded => Volatile.Read(ref _sourceLoaded) != 0;

    internal void FocusInitialComposeField() => _view.FocusSubject();
    public override IInputElement EditingTarget => _view.ResolveEditingTarget(_mode);
    public override EditorMode Mode => _mode;
    /// <summary>
    /// Counts uncommitted drafts and Visual changes as dirty, so a close prompt also covers typing
    /// that the debounce has not yet committed.
    /// </summary>
    public override bool IsDirty => TypedWorkspace.WorkingCopy.IsDirty
        || _pendingHeaderDrafts.Count > 0
        || _pendingBodyDrafts.Count > 0
        || _visualPendingDirty;

    /// <summary>
    /// A pending Visual change makes undo available only when the Visual body was focused last.
    /// This matches the branch order in Undo.
    /// </summary>
    public override bool CanUndo => (_pendingHeaderDrafts.Count > 0
        || _pendingBodyDrafts.Count > 0
        || (_lastFocusedVisual && (_visualPendingDirty || _visualLimitExceeded)))
        || _history.CanUndo;

    public override bool CanRedo => _history.CanRedo;

    /// <summary>
    /// Write is the mode the user-facing messages call Source.
    /// </summary>
    public override bool SupportsMode(EditorMode mode) => mode == EditorMode.Write || mode == EditorMode.Visual;

    public override void SetMode(EditorMode mode)
    {
        // Callers must await PrepareForSaveAsync before leaving Visual mode with a pending Visual
        // change, otherwise this throws.
        if (!SupportsMode(mode)) { throw new NotSupportedException("Email messages support Visual and Source modes."); }
        if (_visualPendingDirty && mode != _mode) { throw new InvalidOperationException("Await the email editor save preflight before leaving Visual mode."); }
        // Commits drafts with throwOnFailure, so an invalid draft blocks the switch before _mode
        // changes.
        CommitPendingDrafts(throwOnFailure: true);
        _mode = mode;
        _view.SetMode(mode);
        if (mode == EditorMode.Visual)
        {
            Observe(EnsureInitializedAsync());
        }
        else
        {
            // Leaving Visual releases the renderer's projection and starts building the raw-MIME
            // source in the background.
            Observe(SuspendAndReleaseProjectionAsync());
            Observe(EnsureSourceLoadedAsync());
        }
        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Undo picks its target in this order: source and header drafts when the source side had
    /// focus, then a pending Visual change, then any remaining drafts, then the history. For
    /// example, after typing in Subject and pressing Ctrl+Z, only the uncommitted Subject text is
    /// discarded and the history is left untouched.
    /// </summary>
    public override bool Undo()
    {
        if (!_lastFocusedVisual && DiscardPendingDrafts())
        {
            return true;
        }
        if (_lastFocusedVisual && (_visualPendingDirty || _visualLimitExceeded))
        {
            ClearPendingVisualDraft();
            _view.SetSourceValidationError(EmailSourceSubview.Html, null);
            StateChanged?.Invoke(this, EventArgs.Empty);
            // The page still shows the discarded edit, so the projection is rebuilt from the
            // working copy's body.
            Observe(RecoverAuthoritativeVisualAsync());
            return true;
        }

        if (DiscardPendingDrafts())
        {
            return true;
        }

        var current = TypedWorkspace.WorkingCopy.State;
        if (!_history.TryUndo(current, out var target))
        {
            return false;
        }
        ApplyHistoryState(target);
        return true;
    }

    /// <summary>
    /// Recovers the WebView only if it had been marked unavailable, then reloads the projection
    /// from the current working state.
    /// </summary>
    private async Task RecoverAuthoritativeVisualAsync()
    {
        if (Interlocked.Exchange(ref _previewUnavailable, 0) != 0)
        {
            await _view.RecoverWebViewAsync(_security, _lifetime.Token);
        }
        await ReinitializeVisualProjectionAsync();
    }

    /// <summary>
    /// Redo is refused while any header or body draft is pending, because the history only knows
    /// committed states.
    /// </summary>
    public override bool Redo()
    {
        if (_pendingHeaderDrafts.Count > 0 || _pendingBodyDrafts.Count > 0)
        {
            return false;
        }

        var current = TypedWorkspace.WorkingCopy.State;
        if (!_history.TryRedo(current, out var target))
        {
            return false;
        }
        ApplyHistoryState(target);
        return true;
    }

    /// <summary>
    /// If the renderer is not ready, the request is recorded and initialization is started. The
    /// focus is applied later, when the page sends Ready.
    /// </summary>
    public override void Focus()
    {
        if (_mode == EditorMode.Visual
            && TypedWorkspace.WorkingCopy.State.HtmlBody is not null
            && Volatile.Read(ref _rendererReady) == 0
            && Volatile.Read(ref _previewUnavailable) == 0)
        {
            Volatile.Write(ref _focusRequested, 1);
            Observe(EnsureInitializedAsync());
            return;
        }
        _view.FocusDocument(_mode);
    }

    public int ZoomPercent => _zoomPercent;
    /// <summary>
    /// Zoom in and out move in steps of 10 within the 25 to 400 range.
    /// </summary>
    public bool CanZoomIn => _zoomPercent < 400;
    public bool CanZoomOut => _zoomPercent > 25;

    public void ZoomIn() => SetZoom(_zoomPercent + 10);

    public void ZoomOut() => SetZoom(_zoomPercent - 10);

    public void ResetZoom() => SetZoom(100);

    public void SetZoom(int percent)
    {
        // For example, 395 + 10 gives 405, which is clamped to 400, and 30 - 10 gives 20, which is
        // clamped to 25.
        _zoomPercent = Math.Clamp(percent, 25, 400);
        _view.SetZoom(_zoomPercent);
    }

    /// <summary>
    /// Searches the effective state, which includes pending drafts. The matcher runs on the thread
    /// pool and ConfigureAwait(true) returns to the dispatcher before _visualLimitExceeded is read.
    /// </summary>
    public async ValueTask<DocumentSearchBatch> SearchAsync(
        DocumentSearchRequest request,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        var effectiveState = CreateEffectiveSearchState();
        var segments = SearchableFields(effectiveState);
        var batch = await Task.Run(
            () => DocumentSearchMatcher.Search(request, segments, cancellationToken),
            cancellationToken).ConfigureAwait(true);
        // When the limit flag is set there is no stored draft, so the committed body was searched.
        // The batch is flagged and the notice is extended to say so.
        return _visualLimitExceeded
            ? new DocumentSearchBatch(batch.Hits, true,
                batch.Notice is null
                    ? "The oversized pending Visual HTML draft is not included in search results."
                    : batch.Notice + " The oversized pending Visual HTML draft is not included in search results.")
            : batch;
    }

    /// <summary>
    /// Header segments are located in Visual mode and body segments in Write mode, ordered 0 to 7.
    /// A body segment is added only when that body exists.
    /// </summary>
    private static List<DocumentSearchTextSegment> SearchableFields(EmailDocumentWorkingCopyState state)
    {
        var segments = new List<DocumentSearchTextSegment>
        {
            new("email-header-subject", state.Subject, "Subject", EditorMode.Visual, 0),
            new("email-header-from", state.From, "From", EditorMode.Visual, 1),
            new("email-header-to", state.To, "To", EditorMode.Visual, 2),
            new("email-header-cc", state.Cc, "Cc", EditorMode.Visual, 3),
            new("email-header-bcc", state.Bcc, "Bcc", EditorMode.Visual, 4),
            new("email-header-reply-to", state.ReplyTo, "Reply-To", EditorMode.Visual, 5)
        };
        if (state.HtmlBody is not null)
        {
            segments.Add(new("email-body-html", state.HtmlBody, "HTML body", EditorMode.Write, 6));
        }
        if (state.PlainTextBody is not null)
        {
            segments.Add(new("email-body-plain", state.PlainTextBody, "Plain-text body", EditorMode.Write, 7));
        }
        return segments;
    }

    /// <summary>
    /// Replaces text in a save snapshot. When a hit is given, only its segment is considered.
    /// Fields that cannot be replaced count their matches as skipped. All changes are combined into
    /// one state, applied once with the snapshot generation, and recorded as a single "replace"
    /// history entry.
    /// </summary>
    public DocumentReplaceResult Replace(string query, string? replacement, DocumentSearchHit? hit)
    {
        var unavailable = ReplaceUnavailableReason(hit);
        if (unavailable is not null)
        {
            // For a single hit the refused match is reported as one skip. For replace-all the skip
            // count is 0.
            return new DocumentReplaceResult(0, hit is null ? 0 : 1, unavailable);
        }

        var snapshot = TypedWorkspace.CreateSaveSnapshot();
        var changed = snapshot.State;
        var replaced = 0;
        var skipped = 0;
        if (hit is not null && hit.Locator is not DocumentTextSearchLocator)
        {
            return new DocumentReplaceResult(0, 1, "This match is no longer available.");
        }

        var targetKey = (hit?.Locator as DocumentTextSearchLocator)?.SegmentKey;

        try
        {
            foreach (var segment in SearchableFields(snapshot.State))
            {
                if (targetKey is not null && segment.SegmentKey != targetKey)
                {
                    continue;
                }
                var header = MutableHeaderFor(segment.SegmentKey);
                if (!CanReplaceField(segment.SegmentKey, snapshot.Capabilities))
                {
                    // For example, with an editable Subject "aa", an HTML body "a" and Visual mode
                    // active, replacing "a" replaces 2 matches and skips 1, because HTML is
                    // replaceable only in Write mode with the Html subview showing.
                    skipped += DocumentTextReplacer.Offsets(segment.Text, segment.SegmentKey, query, hit).Count();
                    continue;
                }
                var result = DocumentTextReplacer.ReplaceString(segment.Text, segment.SegmentKey, query, replacement, hit, out var replacedText);
                // A notice from the replacer stops the whole operation with nothing applied,
                // because the working copy is only changed after the loop.
                if (result.Notice is not null)
                {
                    return new DocumentReplaceResult(0, result.Skipped, result.Notice);
                }
                if (result.Replaced == 0)
                {
                    continue;
                }
                changed = header is not null
                    ? changed.WithHeader(header.Value, replacedText)
                    : changed.WithBody(segment.SegmentKey == "email-body-html" ? EmailBodyKind.Html : EmailBodyKind.PlainText, replacedText);
                replaced += result.Replaced;
            }

            if (replaced > 0)
            {
                // Passing the snapshot generation makes a change that happened in between raise
                // EmlLiveEditConflictException, which is caught below.
                TypedWorkspace.WorkingCopy.ReplaceState(snapshot.Generation, changed);
            }
        }
        catch (Exception exception) when (exception is EmlValidationException or EmlMutationNotSupportedException or EmlLiveEditConflictException or ArgumentException)
        {
            return new DocumentReplaceResult(0, skipped, "The message could not accept these changes. Check the header values and message limits.");
        }

        // History and UI are updated outside the try, so a rejected replacement records nothing.
        if (replaced > 0)
        {
            _history.Record(snapshot.State, changed, "replace");
            RefreshAuthoringUi(resetDraftText: true);
            if (changed.HtmlBody is null)
            {
                ShowPlainTextOrEmpty();
            }
            StateChanged?.Invoke(this, EventArgs.Empty);
        }
        return new DocumentReplaceResult(
            replaced,
            skipped,
            skipped > 0 ? "Some message fields were skipped. Open the HTML Source tab to replace editable HTML." : null);
    }

    /// <summary>
    /// Returns null for body keys, which lets Replace choose between WithHeader and WithBody.
    /// </summary>
    private static EmailMutableHeader? MutableHeaderFor(string key) => key switch
    {
        "email-header-subject" => EmailMutableHeader.Subject,
        "email-header-from" => EmailMutableHeader.From,
        "email-header-to" => EmailMutableHeader.To,
        "email-header-cc" => EmailMutableHeader.Cc,
        "email-header-bcc" => EmailMutableHeader.Bcc,
        "email-header-reply-to" => EmailMutableHeader.ReplyTo,
        _ => null
    };

    /// <summary>
    /// Checks in order: pending edits, read-only state, a replace-all request, a stale locator,
    /// field permission, and finally a hint pointing to the HTML Source tab.
    /// </summary>
    internal string? ReplaceUnavailableReason(DocumentSearchHit? hit)
    {
        if (_pendingHeaderDrafts.Count > 0 || _pendingBodyDrafts.Count > 0 || _visualPendingDirty || _visualLimitExceeded)
        {
            return "Finish the current message edit before replacing text.";
        }
        var capabilities = TypedWorkspace.WorkingCopy.Capabilities;
        if (Volatile.Read(ref _disposed) != 0 || _mode == EditorMode.Read || capabilities.SaveDisposition == EmailSaveDisposition.Refused)
        {
            return "This message is read-only.";
        }
        if (hit is null)
        {
            return null;
        }
        if (hit.Locator is not DocumentTextSearchLocator locator)
        {
            return "This message match is no longer available.";
        }
        if (CanReplaceField(locator.SegmentKey, capabilities))
        {
            return null;
        }
        if (locator.SegmentKey == "email-body-html" && capabilities.CanEditHtmlSource)
        {
            return "Open the message's HTML Source tab to replace HTML.";
        }
        return "This message field is protected.";
    }

    /// <summary>
    /// The HTML body is replaceable only from the HTML Source subview in Write mode. Visual HTML
    /// changes must go through the bridge instead.
    /// </summary>
    private bool CanReplaceField(string key, EmailEditCapabilities capabilities) => key switch
    {
        "email-body-html" => _mode == EditorMode.Write && _view.SourceSubview == EmailSourceSubview.Html && capabilities.CanEditHtmlSource,
        "email-body-plain" => capabilities.CanEditPlainText,
        _ => MutableHeaderFor(key) is { } header && capabilities.GetHeader(header).CanEdit
    };

    /// <summary>
    /// Header hits select a range in a header field. Body hits wait for the source projection and
    /// then select the range in the matching source subview. The result is Stale when the view
    /// reports it could not select the expected text.
    /// </summary>
    public async ValueTask<DocumentSearchNavigationResult> NavigateToAsync(
        DocumentSearchHit hit,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(hit);
        cancellationToken.ThrowIfCancellationRequested();

        if (hit.Locator is not DocumentTextSearchLocator locator)
        {
            return DocumentSearchNavigationResult.Unavailable("This email result has an unsupported location.");
        }

        EmailEditableHeader? header = locator.SegmentKey switch
        {
            "email-header-subject" => EmailEditableHeader.Subject,
            "email-header-from" => EmailEditableHeader.From,
            "email-header-to" => EmailEditableHeader.To,
            "email-header-cc" => EmailEditableHeader.Cc,
            "email-header-bcc" => EmailEditableHeader.Bcc,
            "email-header-reply-to" => EmailEditableHeader.ReplyTo,
            _ => null
        };
        if (header is not null)
        {
            return _view.NavigateToHeaderRange(header.Value, locator.Offset, locator.Length, locator.ExpectedText)
                ? DocumentSearchNavigationResult.Success()
                : DocumentSearchNavigationResult.Stale("The email header changed after this result was found.");
        }

        EmailSourceSubview? subview = locator.SegmentKey switch
        {
            "email-body-html" => EmailSourceSubview.Html,
            "email-body-plain" => EmailSourceSubview.PlainText,
            _ => null
        };
        if (subview is null)
        {
            return DocumentSearchNavigationResult.Unavailable("This email result has an unsupported location.");
        }

        await EnsureSourceLoadedAsync(cancellationToken);
        return _view.NavigateToSourceRange(subview.Value, locator.Offset, locator.Length, locator.ExpectedText)
            ? DocumentSearchNavigationResult.Success()
            : DocumentSearchNavigationResult.Stale("The email body changed after this result was found.");
    }

    /// <summary>
    /// In Visual mode the query is also sent to the page. PostHostCommandAsync does nothing when
    /// the renderer is not initialized.
    /// </summary>
    internal IEnumerable<IDisposable> PresentFindHighlights(string? query)
    {
        if (_mode == EditorMode.Visual)
        {
            Observe(PostHostCommandAsync("findHighlights", new { query }));
        }
        return _view.PresentFindHighlights(query);
    }

    /// <summary>
    /// An empty query clears the highlights in the page.
    /// </summary>
    public void ClearSearch() => Observe(PostHostCommandAsync("findHighlights", new { query = string.Empty }));

    /// <summary>
    /// Layers the drafts over the committed state in a fixed order. The Visual draft is applied
    /// last, so it takes precedence over a pending HTML source draft.
    /// </summary>
    private EmailDocumentWorkingCopyState CreateEffectiveSearchState()
    {
        var state = TypedWorkspace.WorkingCopy.State;
        foreach (var (header, value) in _pendingHeaderDrafts)
        {
            state = state.WithHeader(header, value);
        }
        foreach (var (kind, value) in _pendingBodyDrafts)
        {
            state = state.WithBody(kind, value);
        }
        if (_visualPendingDirty && _pendingVisualBodyHtml is not null)
        {
            state = state.WithBody(EmailBodyKind.Html, _pendingVisualBodyHtml);
        }
        return state;
    }

    /// <summary>
    /// Chooses the target in order: focused header, Write-mode source, Visual HTML, Visual plain
    /// text. The clipboard is written before the selection is removed, so a failed clipboard write
    /// leaves the text in place.
    /// </summary>
    public bool Cut()
    {
        if (_view.IsHeaderInputFocused)
        {
            var text = _view.SelectedHeaderText;
            return !string.IsNullOrEmpty(text) && TrySetClipboardText(text) && _view.ReplaceFocusedHeaderSelection(string.Empty);
        }

        if (_mode == EditorMode.Write)
        {
            var text = _view.SelectedActiveSourceText;
            if (_view.IsActiveSourceReadOnly || string.IsNullOrEmpty(text) || !TrySetClipboardText(text))
            {
                return false;
            }
            _view.ReplaceActiveSourceSelection(string.Empty);
            return true;
        }

        if (_view.IsShowingHtml)
        {
            if (!TypedWorkspace.WorkingCopy.Capabilities.CanEditVisualHtml)
            {
                return false;
            }
            // The page performs the cut and sends its text back as ClipboardWriteRequested. True
            // only means the request was posted.
            Observe(PostHostCommandAsync("requestClipboard", new { operation = "cut" }));
            return true;
        }

        var plainText = _view.SelectedPlainText;
        if (_view.IsVisualPlainTextReadOnly || string.IsNullOrEmpty(plainText) || !TrySetClipboardText(plainText))
        {
            return false;
        }
        _view.ReplacePlainTextSelection(string.Empty);
        return true;
    }

    /// <summary>
    /// Reads the system clipboard once. Rendered text is preferred except when pasting into a
    /// source subview. An empty clipboard returns false.
    /// </summary>
    public bool Paste()
    {
        if (!VisualClipboardText.TryReadSystem(
                preferRendered: _mode != EditorMode.Write || _view.IsHeaderInputFocused,
                out var text)
            || text.Length == 0)
        {
            return false;
        }

        if (_view.IsHeaderInputFocused)
        {
            return _view.ReplaceFocusedHeaderSelection(text);
        }

        if (_mode == EditorMode.Write)
        {
            if (_view.IsActiveSourceReadOnly)
            {
                return false;
            }
            _view.ReplaceActiveSourceSelection(text);
            return true;
        }

        if (_view.IsShowingHtml)
        {
            if (!TypedWorkspace.WorkingCopy.Capabilities.CanEditVisualHtml)
            {
                return false;
            }
            // Visual HTML receives the paste as plain text, which the page inserts.
            Observe(PostHostCommandAsync("pasteText", new { text }));
            return true;
        }

        if (_view.IsVisualPlainTextReadOnly)
        {
            return false;
        }
        _view.ReplacePlainTextSelection(text);
        return true;
    }

    /// <summary>
    /// Copies from the same targets as Cut. Visual HTML copy is asynchronous through the page.
    /// </summary>
    public bool Copy()
    {
        if (_view.IsHeaderInputFocused)
        {
            return TrySetClipboardText(_view.SelectedHeaderText);
        }

        if (_mode == EditorMode.Write)
        {
            return TrySetClipboardText(_view.SelectedActiveSourceText);
        }

        if (_view.IsShowingHtml)
        {
            Observe(PostHostCommandAsync("requestClipboard", new { operation = "copy" }));
            return true;
        }

        return TrySetClipboardText(_view.SelectedPlainText);
    }

    /// <summary>
    /// Always reports success once it has dispatched to the focused header, the source view, the
    /// page or the plain-text view.
    /// </summary>
    public bool SelectAll()
    {
        if (_view.SelectAllFocusedHeader())
        {
            return true;
        }

        if (_mode == EditorMode.Write)
        {
            _view.SelectAllSource();
        }
        else if (_view.IsShowingHtml)
        {
            Observe(PostHostCommandAsync("selectAll"));
        }
        else
        {
            _view.SelectAllPlainText();
        }
        return true;
    }

    /// <summary>
    /// Commits drafts, and throws if any draft is invalid. If a Visual renderer is live, it asks
    /// the page to flush, waits up to 5 s for confirmation, and then requires that no Visual change
    /// is still pending.
    /// </summary>
    public async Task PrepareForSaveAsync(CancellationToken cancellationToken = default)
    {
        CommitPendingDrafts(throwOnFailure: true);
        // With the renderer stopped, the page cannot be flushed, so a pending Visual change cannot
        // be saved.
        if ((_visualPendingDirty || _visualLimitExceeded) && Volatile.Read(ref _initialized) == 0)
        {
            throw new InvalidOperationException("An uncommitted Visual email edit remains after the renderer stopped. The message was not saved.");
        }
        // Nothing needs flushing when no renderer is initialized or when Write mode is active.
        if (Volatile.Read(ref _initialized) == 0 || _mode == EditorMode.Write)
        {
            return;
        }

        var requestId = Guid.NewGuid().ToString("N");
        // Continuations run asynchronously, so completing the task inside the web-message handler
        // does not run the rest of the save inline.
        var completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // Registered before the flush is posted, so an immediate FlushCompleted still finds its
        // waiter.
        _flushRequests.Add(requestId, completion);
        try
        {
            await PostHostCommandAsync("flush", new { requestId });
            // The wait ends on caller cancellation, on disposal, or after _flushTimeout.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _lifetime.Token);
            timeout.CancelAfter(_flushTimeout);
            try
            {
                await completion.Task.WaitAsync(timeout.Token);
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested && !_lifetime.IsCancellationRequested)
            {
                throw new TimeoutException("The email Visual editor did not confirm its pending changes. The message was not saved.");
            }
            // If the flag is still set after the page confirmed, the Visual draft did not reach
            // the working copy.
            if (_visualPendingDirty)
            {
                throw new InvalidOperationException("The Visual email edit could not be committed safely. Correct the body in Source mode before saving.");
            }
        }
        finally
        {
            // Removed on every path, so a late FlushCompleted for this id is ignored.
            _flushRequests.Remove(requestId);
        }
    }

    /// <summary>
    /// Runs under _initializeGate. If a projection is already adopted, it only reactivates the
    /// view. Otherwise it initializes the WebView and makes up to three attempts to build, publish
    /// and navigate a projection whose body still matches the working copy. The page later reports
    /// Ready through a web message.
    /// </summary>
    internal async Task EnsureInitializedAsync(CancellationToken cancellationToken = default)
    {
        // Returns early when there is no HTML body, after disposal, or once the preview has been
        // marked unavailable.
        if (TypedWorkspace.WorkingCopy.State.HtmlBody is null
            || Volatile.Read(ref _disposed) != 0
            || Volatile.Read(ref _previewUnavailable) != 0)
        {
            return;
        }
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _lifetime.Token);
        await _initializeGate.WaitAsync(linked.Token);
        HtmlSanitizedProjection? candidateProjection = null;
        var candidateAdopted = false;
        try
        {
            if (Volatile.Read(ref _initialized) != 0)
            {
                await _view.SetActiveAsync(true, linked.Token);
                TryApplyPendingVisualFocus();
                return;
            }

            _view.ShowBodyLoading();
            Volatile.Write(ref _rendererReady, 0);
            await _view.InitializeWebViewAsync(_security, linked.Token);
            // A truncated decoded body is refused rather than rendered as if it were complete.
            if (TypedWorkspace.Graph.HtmlBody is { IsTruncated: true })
            {
                throw new InvalidDataException("The decoded HTML body was truncated and will not be rendered as a complete document.");
            }
            var attempt = 0;
            while (attempt < 3)
            {
                var snapshot = TypedWorkspace.CreateSaveSnapshot();
                if (snapshot.State.HtmlBody is not { } html)
                {
                    return;
                }
                // Sanitizing runs on the thread pool, because parsing can take up to 2 MiB of
                // HTML.
                candidateProjection = await Task.Run(() => CreateProjection(html, linked.Token), linked.Token);
                // If the generation or the body changed during the build, the candidate is
                // discarded and the attempt repeats. After three such races the method returns
                // without adopting a projection.
                if (TypedWorkspace.Generation != snapshot.Generation
                    || !string.Equals(TypedWorkspace.State.HtmlBody, html, StringComparison.Ordinal))
                {
                    candidateProjection.Resources.Dispose();
                    candidateProjection = null;
                    attempt++;
                    continue;
                }

                _view.AppendWarnings(candidateProjection.Warnings);
                var shell = _security.Publish(
                    candidateProjection,
                    _view.ResolveTheme(),
                    "Email message body",
                    allowDataImages: false,
                    forceAutoColorsForDescendants: true,
                    allowStyledPaste: false);
                await _view.NavigateAsync(shell, linked.Token);
                // The same check is repeated after navigation, because edits can also land while
                // the page loads.
                if (TypedWorkspace.Generation != snapshot.Generation
                    || !string.Equals(TypedWorkspace.State.HtmlBody, html, StringComparison.Ordinal))
                {
                    _security.ClearPublishedShell();
                    candidateProjection.Resources.Dispose();
                    candidateProjection = null;
                    attempt++;
                    continue;
                }

                _projection = candidateProjection;
                _projectionWorkingGeneration = snapshot.Generation;
                candidateAdopted = true;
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
            Volatile.Write(ref _previewUnavailable, 1);
            ShowPlainTextOrError("The protected HTML body could not be displayed. " + exception.Message);
        }
        finally
        {
            // A candidate that was built but not adopted has its shell cleared and its resources
            // released here.
            if (!candidateAdopted && candidateProjection is not null)
            {
                _security.ClearPublishedShell();
                candidateProjection.Resources.Dispose();
            }
            _initializeGate.Release();
        }
    }

    /// <summary>
    /// Republishes the already adopted projection with the current theme and navigates to it again.
    /// It does nothing outside an initialized Visual renderer.
    /// </summary>
    internal async Task RefreshThemeAsync(CancellationToken cancellationToken = default)
    {
        if (_mode != EditorMode.Visual || Volatile.Read(ref _initialized) == 0 || Volatile.Read(ref _previewUnavailable) != 0)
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
            var shell = _security.Publish(
                _projection,
                _view.ResolveTheme(),
                "Email message body",
                allowDataImages: false,
                forceAutoColorsForDescendants: true,
                allowStyledPaste: false);
            await _view.NavigateAsync(shell, linked.Token);
        }
        finally
        {
            _initializeGate.Release();
        }
    }

    /// <summary>
    /// Builds a bounded, display-safe raw-MIME text on the thread pool under _sourceGate,
    /// rechecking the loaded flag after acquiring it. If the workspace changed during the build,
    /// the result is dropped and a fresh load is started.
    /// </summary>
    internal async Task EnsureSourceLoadedAsync(CancellationToken cancellationToken = default)
    {
        if (Volatile.Read(ref _sourceLoaded) != 0 || Volatile.Read(ref _disposed) != 0) { return; }
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _lifetime.Token);
        await _sourceGate.WaitAsync(linked.Token);
        try
        {
            if (Volatile.Read(ref _sourceLoaded) != 0 || Volatile.Read(ref _disposed) != 0) { return; }
            var sourceGeneration = TypedWorkspace.Generation;
            var rendered = await Task.Run(() =>
            {
                linked.Token.ThrowIfCancellationRequested();
                var candidate = TypedWorkspace.CreateCurrentCandidatePreview();
                // The display is capped at 8,388,608 bytes of source. The workspace keeps the full
                // message.
                var bounded = candidate.GetSourceTextProjection(8 * 1024 * 1024);
                var safeText = EmailMessageView.CreateSafeRawSourceProjection(bounded.Text);
                if (bounded.IsTruncated)
                {
                    safeText += $"\r\n\r\n[Source display stopped after {bounded.BytesProjected:N0} bytes ({bounded.EncodingName}). " +
                                "The workspace retains the complete MIME working state.]";
                }
                // Duplicate diagnostic messages appear once, in their first-seen order.
                var warnings = candidate.Diagnostics.Select(static diagnostic => diagnostic.Message).Distinct(StringComparer.Ordinal).ToArray();
                if (warnings.Length > 0)
                {
                    safeText += "\r\n\r\n[Prospective Raw MIME notice: " + string.Join(" ", warnings) + "]";
                }
                return (safeText, warnings);
            }, linked.Token);
            if (linked.IsCancellationRequested || Volatile.Read(ref _disposed) != 0) { return; }
            if (sourceGeneration != TypedWorkspace.Generation)
            {
                // The restart is observed rather than awaited, so it waits on _sourceGate until
                // the finally block below releases it.
                Observe(EnsureSourceLoadedAsync(linked.Token));
                return;
            }
            await _view.Dispatcher.InvokeAsync(() =>
            {
                _view.SetSafeSourceProjection(rendered.safeText);
                _view.AppendWarnings(rendered.warnings);
            });
            Volatile.Write(ref _sourceLoaded, 1);
        }
        finally
        {
            _sourceGate.Release();
        }
    }

    /// <summary>
    /// Runs only once. It unsubscribes, cancels debounce, lifetime and flush waiters, then waits on
    /// both gates so that running operations finish before the projection, the view and the gates
    /// are disposed.
    /// </summary>
    protected override async ValueTask DisposeEditorAsync()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        _view.ActivationRequested -= View_ActivationRequested;
        _view.ActiveStateChanged -= View_ActiveStateChanged;
        _view.WebMessageReceived -= View_WebMessageReceived;
        _view.RendererUnavailable -= View_RendererUnavailable;
        _view.HeaderChanged -= View_HeaderChanged;
        _view.BodySourceChanged -= View_BodySourceChanged;
        _view.SourceSubviewChanged -= View_SourceSubviewChanged;
        _view.UndoRequested -= View_UndoRequested;
        _view.RedoRequested -= View_RedoRequested;
        _view.DraftCommitRequested -= View_DraftCommitRequested;
        _view.PaneFocused -= View_PaneFocused;
        TypedWorkspace.WorkingCopy.Changed -= WorkingCopy_Changed;
        _draftCommitDelay?.Cancel();
        _draftCommitDelay?.Dispose();
        _lifetime.Cancel();
        foreach (var completion in _flushRequests.Values)
        {
            completion.TrySetCanceled();
        }
        _flushRequests.Clear();
        // Acquiring and releasing the gate waits for any source load in progress to leave.
        await _sourceGate.WaitAsync(CancellationToken.None);
        _sourceGate.Release();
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
        _sourceGate.Dispose();
        _lifetime.Dispose();
    }

    /// <summary>
    /// Refuses bodies over 2,097,152 UTF-16 characters or with more than 100,000 '&lt;' characters.
    /// It then parses the HTML, strips img src and srcset, sanitizes, and decides whether Visual
    /// edits may persist.
    /// </summary>
    private HtmlSanitizedProjection CreateProjection(string html, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (html.Length > 2 * 1024 * 1024)
        {
            throw new InvalidDataException("The HTML body exceeds the 2 MiB protected-preview limit. Source mode provides a bounded display-safe projection; the workspace retains the complete immutable message.");
        }
        var tagCount = 0;
        for (var index = 0; index < html.Length; index++)
        {
            // Cancellation is checked every 4096 characters. For example, index 4096 gives 4096 &
            // 4095 = 0.
            if ((index & 0x0fff) == 0)
            {
                cancellationToken.ThrowIfCancellationRequested();
            }
            if (html[index] == '<' && ++tagCount > 100_000)
            {
                throw new InvalidDataException("The HTML body is too structurally complex for a protected preview. Source mode provides a bounded display-safe projection; the workspace retains the complete immutable message.");
            }
        }

        var parser = new HtmlParser(new HtmlParserOptions
        {
            IsEmbedded = false,
            IsKeepingSourceReferences = false,
            IsStrictMode = false
        });
        using IHtmlDocument document = parser.ParseDocument(html);
        // An img with both src and srcset counts once.
        var blockedImageSources = 0;
        foreach (var element in document.QuerySelectorAll("img").ToArray())
        {
            if (element.HasAttribute("src") || element.HasAttribute("srcset"))
            {
                blockedImageSources++;
            }
            element.RemoveAttribute("src");
            element.RemoveAttribute("srcset");
        }
        var projection = _sanitizer.Sanitize(
            document,
            documentUri: null,
            sessionToken: _security.SessionToken,
            cancellationToken: cancellationToken);
        var capability = TypedWorkspace.WorkingCopy.Capabilities.VisualHtml;
        // Visual edits persist only when the capability allows them and the body has at most
        // 524,288 characters, the same bridge limit shown in MarkVisualLimitExceeded.
        var persist = capability.CanEdit
            && html.Length <= 512 * 1024;
        var reason = capability.Message
            ?? (html.Length > 512 * 1024
                ? "The HTML body exceeds the bounded Visual editing bridge; HTML Source remains available."
                : "This email body cannot be edited safely in Visual mode. Remote, file, data, and inline CID resources remain blocked.");
        // The projection must not expose any resource. It is disposed before throwing because the
        // caller never receives it.
        if (projection.Resources.Resources.Count > 0)
        {
            projection.Resources.Dispose();
            throw new InvalidDataException("The email body attempted to expose a resource outside the read-only projection policy.");
        }
        return projection with
        {
            CanPersistVisualEdits = persist,
            VisualEditRefusalReason = persist ? null : reason,
            Warnings = projection.Warnings
                .Concat(persist ? [] : [reason])
                .Concat(blockedImageSources == 0 ? [] : [$"{blockedImageSources:N0} image source(s) were blocked before rendering."])
                .Distinct(StringComparer.Ordinal).ToArray()
        };
    }

    private void View_ActivationRequested(object? sender, EventArgs args)
    {
        if (_mode == EditorMode.Visual)
        {
            Observe(EnsureInitializedAsync());
        }
    }

    /// <summary>
    /// Initializes the renderer when the view becomes active in Visual mode. Otherwise it releases
    /// the projection.
    /// </summary>
    private void View_ActiveStateChanged(object? sender, bool active)
        => Observe(active && _mode == EditorMode.Visual ? EnsureInitializedAsync() : SuspendAndReleaseProjectionAsync());

    /// <summary>
    /// Deactivates the view and disposes the projection under the gate, rechecking _initialized
    /// after waiting. It resets the generation and ready flags so that the next
    /// EnsureInitializedAsync builds from scratch.
    /// </summary>
    private async Task SuspendAndReleaseProjectionAsync()
    {
        if (Volatile.Read(ref _initialized) == 0 || Volatile.Read(ref _disposed) != 0)
        {
            return;
        }
        await _initializeGate.WaitAsync(_lifetime.Token);
        try
        {
            if (Volatile.Read(ref _initialized) == 0)
            {
                return;
            }
            await _view.SetActiveAsync(false, _lifetime.Token);
            _security.ClearPublishedShell();
            _projection?.Resources.Dispose();
            _projection = null;
            _projectionWorkingGeneration = 0;
            Volatile.Write(ref _initialized, 0);
            Volatile.Write(ref _rendererReady, 0);
        }
        finally
        {
            _initializeGate.Release();
        }
    }

    /// <summary>
    /// Ignores any message that the security session does not accept. Accepted commands are
    /// dispatched by kind, and an unknown kind throws.
    /// </summary>
    private void View_WebMessageReceived(object? sender, HtmlWebMessageReceivedEventArgs args)
    {
        if (!_security.TryAcceptMessage(args.Source, args.Json, out var command))
        {
            return;
        }
        switch (command.Kind)
        {
            case HtmlEditorBridgeCommandKind.Ready:
                _view.ShowHtmlBody();
                Volatile.Write(ref _rendererReady, 1);
                // A read-only projection still renders, but the reader is told why Visual edits
                // will not persist.
                if (_projection is { CanPersistVisualEdits: false })
                {
                    _view.AppendWarnings([_projection.VisualEditRefusalReason ?? "Use an available Source subview to edit this message body safely."]);
                }
                TryApplyPendingVisualFocus();
                break;
            case HtmlEditorBridgeCommandKind.ContentChanged:
                ApplyVisualChange(command);
                break;
            case HtmlEditorBridgeCommandKind.VisualDraftChanged:
                StoreVisualDraft(command);
                break;
            case HtmlEditorBridgeCommandKind.VisualLimitExceeded:
                MarkVisualLimitExceeded(command);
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
            case HtmlEditorBridgeCommandKind.ClipboardWriteRequested:
                HandleClipboardWrite(command);
                break;
            case HtmlEditorBridgeCommandKind.FocusChanged:
                if (command.HasFocus == true)
                {
                    _lastFocusedVisual = true;
                    StateChanged?.Invoke(this, EventArgs.Empty);
                }
                break;
            case HtmlEditorBridgeCommandKind.DirtyChanged:
                // An exceeded limit keeps the editor dirty whatever the page reports.
                _visualPendingDirty = _visualLimitExceeded || command.IsDirty == true;
                StateChanged?.Invoke(this, EventArgs.Empty);
                break;
            case HtmlEditorBridgeCommandKind.FlushCompleted:
                // Unknown or already finished request ids are ignored.
                if (command.RequestId is not null && _flushRequests.TryGetValue(command.RequestId, out var completion))
                {
                    completion.TrySetResult();
                }
                break;
            default:
                throw new ArgumentOutOfRangeException();
        }
    }

    private void View_RendererUnavailable(object? sender, string message) => MarkRendererUnavailable(message);

    /// <summary>
    /// Applies sanitized Visual HTML against _projectionWorkingGeneration. If the projection is not
    /// editable, the body is missing, or sanitizing fails, the page is reloaded from the working
    /// copy instead, which drops the edit.
    /// </summary>
    private void ApplyVisualChange(HtmlEditorBridgeCommand command)
    {
        var projection = _projection;
        if (projection is not { CanPersistVisualEdits: true }
            || command.BodyHtml is null
            || !_sanitizer.TrySanitizeVisualEdit(command.BodyHtml, projection.Resources, out var sanitized))
        {
            Observe(ReinitializeVisualProjectionAsync());
            return;
        }

        var before = TypedWorkspace.WorkingCopy.State;
        try
        {
            // Read by WorkingCopy_Changed, which runs during this call if the working copy raises
            // Changed synchronously.
            _applyingVisualEdit = true;
            TypedWorkspace.WorkingCopy.ApplyVisualHtmlBodyEdit(_projectionWorkingGeneration, sanitized);
        }
        catch (EmlLiveEditConflictException)
        {
            // A conflicting edit stays pending and visible in the page, and the error explains how
            // to reapply it.
            _visualPendingDirty = true;
            _view.SetSourceValidationError(EmailSourceSubview.Html,
                "The Visual draft is based on an older email revision. It remains unsaved; return to the current body and reapply the edit.");
            return;
        }
        catch (Exception exception) when (exception is EmlValidationException or EmlMutationNotSupportedException)
        {
            _view.SetSourceValidationError(EmailSourceSubview.Html, exception.Message);
            return;
        }
        finally
        {
            _applyingVisualEdit = false;
        }
        var after = TypedWorkspace.WorkingCopy.State;
        // Advancing the generation lets the next Visual edit build on this one without a conflict.
        _projectionWorkingGeneration = TypedWorkspace.WorkingCopy.Generation;
        _history.Record(before, after, $"visual:{command.InputType ?? "edit"}");
        ClearPendingVisualDraft();
        _view.SetSourceValidationError(EmailSourceSubview.Html, null);
        _view.SetEditableBodySources(after.HtmlBody, after.PlainTextBody);
        InvalidateRawSourceProjection();
        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Stores the page's latest draft together with the generation it was based on. A new draft
    /// clears any earlier limit error. Drafts from a read-only projection are ignored.
    /// </summary>
    private void StoreVisualDraft(HtmlEditorBridgeCommand command)
    {
        if (command.BodyHtml is null || _projection is not { CanPersistVisualEdits: true })
        {
            return;
        }
        _pendingVisualBodyHtml = command.BodyHtml;
        _pendingVisualInputType = command.InputType;
        _pendingVisualGeneration = _projectionWorkingGeneration;
        _visualLimitExceeded = false;
        _view.SetSourceValidationError(EmailSourceSubview.Html, null);
        _visualPendingDirty = true;
        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Commits the stored draft as a ContentChanged edit. It stays dirty over the limit or when the
    /// draft is older than the projection, and becomes clean when no draft exists.
    /// </summary>
    private void ApplyPendingVisualDraft()
    {
        if (_visualLimitExceeded)
        {
            _visualPendingDirty = true;
            StateChanged?.Invoke(this, EventArgs.Empty);
            return;
        }
        if (_pendingVisualBodyHtml is null)
        {
            _visualPendingDirty = false;
            StateChanged?.Invoke(this, EventArgs.Empty);
            return;
        }
        if (_pendingVisualGeneration != _projectionWorkingGeneration)
        {
            _visualPendingDirty = true;
            _view.SetSourceValidationError(EmailSourceSubview.Html,
                "The Visual draft is based on an older email revision and cannot be committed automatically.");
            StateChanged?.Invoke(this, EventArgs.Empty);
            return;
        }
        ApplyVisualChange(new HtmlEditorBridgeCommand(
            HtmlEditorBridgeCommandKind.ContentChanged,
            _pendingVisualBodyHtml,
            _pendingVisualInputType));
    }

    /// <summary>
    /// Resets all Visual draft state together, so the flags and the stored draft cannot disagree.
    /// </summary>
    private void ClearPendingVisualDraft()
    {
        _visualPendingDirty = false;
        _visualLimitExceeded = false;
        _pendingVisualBodyHtml = null;
        _pendingVisualInputType = null;
        _pendingVisualGeneration = 0;
    }

    /// <summary>
    /// Drops any stored draft, because the page sent only a size. 512 * 1024 is shown as 524,288
    /// characters.
    /// </summary>
    private void MarkVisualLimitExceeded(HtmlEditorBridgeCommand command)
    {
        _visualLimitExceeded = true;
        _visualPendingDirty = true;
        _pendingVisualBodyHtml = null;
        _pendingVisualInputType = null;
        _pendingVisualGeneration = 0;
        var characters = command.BodyCharacters is { } value ? $" ({value:N0} characters)" : string.Empty;
        _view.SetSourceValidationError(EmailSourceSubview.Html,
            $"The Visual body{characters} exceeds the {512 * 1024:N0}-character crash-recovery bridge. " +
            "Undo or reduce it below the limit in Visual mode; saving and mode changes remain blocked.");
        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Releases the current projection and builds a new one, but only if Visual mode is still
    /// active afterwards.
    /// </summary>
    private async Task ReinitializeVisualProjectionAsync()
    {
        await SuspendAndReleaseProjectionAsync();
        if (_mode == EditorMode.Visual)
        {
            await EnsureInitializedAsync(_lifetime.Token);
        }
    }

    /// <summary>
    /// Tries to commit the pending draft first, while _projection still exists for
    /// ApplyVisualChange to use. It then disables the preview and releases the projection.
    /// </summary>
    private void MarkRendererUnavailable(string message)
    {
        ApplyPendingVisualDraft();
        Volatile.Write(ref _previewUnavailable, 1);
        Volatile.Write(ref _initialized, 0);
        Volatile.Write(ref _rendererReady, 0);
        _security.ClearPublishedShell();
        _projection?.Resources.Dispose();
        _projection = null;
        ShowPlainTextOrError(_visualPendingDirty
            ? $"The protected HTML renderer is unavailable. {message} An uncommitted visual edit remains unsaved; use Source mode to correct it."
            : $"The protected HTML renderer is unavailable. {message}");
    }

    /// <summary>
    /// Outside Visual mode the request is dropped. Otherwise it is consumed only when the renderer
    /// is ready and the pane is visible.
    /// </summary>
    private void TryApplyPendingVisualFocus()
    {
        if (_mode != EditorMode.Visual)
        {
            Interlocked.Exchange(ref _focusRequested, 0);
            return;
        }
        if (Volatile.Read(ref _rendererReady) != 0
            && _view.IsVisualPaneVisible
            && Interlocked.Exchange(ref _focusRequested, 0) != 0)
        {
            _view.FocusDocument(EditorMode.Visual);
        }
    }

    /// <summary>
    /// Typing back to the committed value drops the draft. Subject commits at once without
    /// throwing. Other headers wait for the debounce.
    /// </summary>
    private void View_HeaderChanged(object? sender, EmailHeaderChangedEventArgs args)
    {
        var header = ToMutableHeader(args.Header);
        if (string.Equals(GetHeaderValue(TypedWorkspace.WorkingCopy.State, header), args.Value, StringComparison.Ordinal))
        {
            _pendingHeaderDrafts.Remove(header);
            _view.SetHeaderValidationError(args.Header, null);
            StateChanged?.Invoke(this, EventArgs.Empty);
            return;
        }
        _pendingHeaderDrafts[header] = args.Value;
        if (header == EmailMutableHeader.Subject)
        {
            TryCommitPendingDrafts(throwOnFailure: false);
        }
        else
        {
            ScheduleDraftCommit();
        }
        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// The same rule applies for source bodies: matching text drops the draft, and any other text
    /// is committed after the debounce.
    /// </summary>
    private void View_BodySourceChanged(object? sender, EmailBodySourceChangedEventArgs args)
    {
        var kind = args.Subview == EmailSourceSubview.Html ? EmailBodyKind.Html : EmailBodyKind.PlainText;
        var current = kind == EmailBodyKind.Html ? TypedWorkspace.WorkingCopy.State.HtmlBody : TypedWorkspace.WorkingCopy.State.PlainTextBody;
        if (string.Equals(current, args.Value, StringComparison.Ordinal))
        {
            _pendingBodyDrafts.Remove(kind);
            _view.SetSourceValidationError(args.Subview, null);
            StateChanged?.Invoke(this, EventArgs.Empty);
            return;
        }
        _pendingBodyDrafts[kind] = args.Value;
        ScheduleDraftCommit();
        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Switching subviews marks the source side as focused. Raw MIME is built only when that
    /// subview is opened.
    /// </summary>
    private void View_SourceSubviewChanged(object? sender, EmailSourceSubviewChangedEventArgs args)
    {
        _lastFocusedVisual = false;
        if (args.Subview == EmailSourceSubview.RawMime)
        {
            Observe(EnsureSourceLoadedAsync());
        }
    }

    private void View_UndoRequested(object? sender, EventArgs args) => Undo();

    private void View_RedoRequested(object? sender, EventArgs args) => Redo();

    private void View_DraftCommitRequested(object? sender, EventArgs args)
        => TryCommitPendingDrafts(throwOnFailure: false);

    private void View_PaneFocused(object? sender, EmailEditorPaneFocusedEventArgs args)
    {
        // Only the Visual body pane counts as Visual focus. A header inside it does not.
        _lastFocusedVisual = args.IsVisual && args.Header is null;
        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Runs on the dispatcher. A header-only or plain-text change keeps the projection and updates
    /// its generation. A body change with a pending Visual draft only warns. Any other body change
    /// in Visual mode reloads the page.
    /// </summary>
    private void WorkingCopy_Changed(object? sender, EmailWorkingCopyChangedEventArgs args)
    {
        if (Volatile.Read(ref _disposed) != 0)
        {
            return;
        }
        if (!_view.Dispatcher.CheckAccess())
        {
            _view.Dispatcher.BeginInvoke(() => WorkingCopy_Changed(sender, args));
            return;
        }
        var previousProjectionGeneration = _projectionWorkingGeneration;
        if (string.Equals(args.PreviousState.HtmlBody, args.CurrentState.HtmlBody, StringComparison.Ordinal))
        {
            // Header and plain-text edits do not replace the sanitized DOM.  Keep its
            // precise content generation current while the host reloads only the
            // source subviews, so an intentionally stale Visual draft remains stale.
            _projectionWorkingGeneration = args.Generation;
            // For example, with projection generation 5, a draft at 5 and a header edit producing
            // 6, both move to 6. A draft at 4 stays at 4 and will be refused.
            if (_pendingVisualGeneration == previousProjectionGeneration)
            {
                _pendingVisualGeneration = args.Generation;
            }
        }
        else if (_mode == EditorMode.Visual && !_applyingVisualEdit && _visualPendingDirty)
        {
            _view.SetSourceValidationError(EmailSourceSubview.Html,
                "The email body changed while a Visual draft was pending. The draft remains unsaved and must be resolved before saving.");
        }
        else if (_mode == EditorMode.Visual && !_applyingVisualEdit)
        {
            Observe(ReinitializeVisualProjectionAsync());
        }
        // resetDraftText is false, so text the user is currently typing in the fields is not
        // overwritten.
        RefreshAuthoringUi(resetDraftText: false);
        InvalidateRawSourceProjection();
        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Commits drafts 450 ms after the last change, on the dispatcher at Background priority. A
    /// cancelled delay ends the task as canceled, which Observe ignores.
    /// </summary>
    private void ScheduleDraftCommit()
    {
        _draftCommitDelay?.Cancel();
        _draftCommitDelay?.Dispose();
        _draftCommitDelay = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        var cancellationToken = _draftCommitDelay.Token;
        Observe(Task.Run(async () =>
        {
            await Task.Delay(TimeSpan.FromMilliseconds(450), cancellationToken);
            await _view.Dispatcher.InvokeAsync(() => TryCommitPendingDrafts(throwOnFailure: false), DispatcherPriority.Background, cancellationToken);
        }, cancellationToken));
    }

    private void CommitPendingDrafts(bool throwOnFailure)
    {
        TryCommitPendingDrafts(throwOnFailure);
    }

    /// <summary>
    /// Commits each draft separately, each as its own history step. Iterating over copies allows
    /// entries to be removed inside the loops. A failed draft stays pending with its error shown,
    /// and throwOnFailure turns any remaining draft into an exception.
    /// </summary>
    private void TryCommitPendingDrafts(bool throwOnFailure)
    {
        foreach (var (header, value) in _pendingHeaderDrafts.ToArray())
        {
            var before = TypedWorkspace.WorkingCopy.State;
            try
            {
                TypedWorkspace.SetHeader(header, value);
                var after = TypedWorkspace.WorkingCopy.State;
                _history.Record(before, after, $"header-{header}-typing");
                _pendingHeaderDrafts.Remove(header);
                _view.SetHeaderValidationError(ToEditableHeader(header), null);
                if (header == EmailMutableHeader.From)
                {
                    // The ASCII cue is refreshed from the committed From value.
                    _view.SetFromAsciiCue(GetAsciiAddressCue(after.From));
                }
            }
            catch (Exception exception) when (exception is EmlValidationException or EmlMutationNotSupportedException)
            {
                _view.SetHeaderValidationError(ToEditableHeader(header), exception.Message);
            }
        }

        foreach (var (kind, value) in _pendingBodyDrafts.ToArray())
        {
            var before = TypedWorkspace.WorkingCopy.State;
            try
            {
                TypedWorkspace.SetBody(kind, value);
                var after = TypedWorkspace.WorkingCopy.State;
                _history.Record(before, after, kind == EmailBodyKind.Html ? "html-source-typing" : "plain-source-typing");
                _pendingBodyDrafts.Remove(kind);
                _view.SetSourceValidationError(kind == EmailBodyKind.Html ? EmailSourceSubview.Html : EmailSourceSubview.PlainText, null);
                // When the Visual pane shows plain text, it is refreshed with the committed text.
                if (kind == EmailBodyKind.PlainText && !_view.IsShowingHtml)
                {
                    _view.SetEditableBodySources(after.HtmlBody, after.PlainTextBody);
                    _view.ShowPlainTextBody(after.PlainTextBody ?? string.Empty);
                }
            }
            catch (Exception exception) when (exception is EmlValidationException or EmlMutationNotSupportedException)
            {
                _view.SetSourceValidationError(kind == EmailBodyKind.Html ? EmailSourceSubview.Html : EmailSourceSubview.PlainText, exception.Message);
            }
        }

        StateChanged?.Invoke(this, EventArgs.Empty);
        if (throwOnFailure && (_pendingHeaderDrafts.Count > 0 || _pendingBodyDrafts.Count > 0))
        {
            throw new InvalidOperationException("Correct the highlighted email header or body draft before saving or leaving this editor.");
        }
    }

    /// <summary>
    /// Returns false when there is nothing to discard. Otherwise it clears errors and drafts and
    /// restores the fields from the working copy.
    /// </summary>
    private bool DiscardPendingDrafts()
    {
        if (_pendingHeaderDrafts.Count == 0 && _pendingBodyDrafts.Count == 0)
        {
            return false;
        }
        foreach (var header in _pendingHeaderDrafts.Keys)
        {
            _view.SetHeaderValidationError(ToEditableHeader(header), null);
        }
        foreach (var kind in _pendingBodyDrafts.Keys)
        {
            _view.SetSourceValidationError(kind == EmailBodyKind.Html ? EmailSourceSubview.Html : EmailSourceSubview.PlainText, null);
        }
        _pendingHeaderDrafts.Clear();
        _pendingBodyDrafts.Clear();
        RefreshAuthoringUi(resetDraftText: true);
        StateChanged?.Invoke(this, EventArgs.Empty);
        return true;
    }

    /// <summary>
    /// Replaces the state without a generation check, refreshes the fields and raw source, then
    /// reloads Visual HTML or shows the plain-text fallback.
    /// </summary>
    private void ApplyHistoryState(EmailDocumentWorkingCopyState state)
    {
        TypedWorkspace.WorkingCopy.ReplaceState(state);
        RefreshAuthoringUi(resetDraftText: true);
        InvalidateRawSourceProjection();
        if (_mode == EditorMode.Visual && state.HtmlBody is not null)
        {
            Observe(ReinitializeVisualProjectionAsync());
        }
        else if (state.HtmlBody is null)
        {
            ShowPlainTextOrEmpty();
        }
        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Honors only "copy" requests that carry a request id, and reports back to the page whether
    /// the clipboard write succeeded.
    /// </summary>
    private void HandleClipboardWrite(HtmlEditorBridgeCommand command)
    {
        if (command.RequestId is null || command.ClipboardOperation != "copy")
        {
            return;
        }
        var written = TrySetClipboardText(command.ClipboardText);
        Observe(PostHostCommandAsync("clipboardResult", new { requestId = command.RequestId, written }));
    }

    /// <summary>
    /// Shows the plain-text body when there is one, otherwise the graph's explanation of why no
    /// body can be shown.
    /// </summary>
    private void ShowPlainTextOrEmpty()
    {
        if (TypedWorkspace.WorkingCopy.State.PlainTextBody is { } text)
        {
            _view.ShowPlainTextBody(text);
        }
        else
        {
            _view.ShowEmptyBody(GetUnavailableBodyMessage(TypedWorkspace.Graph));
        }
    }

    private void ShowPlainTextOrError(string error)
    {
        if (TypedWorkspace.WorkingCopy.State.PlainTextBody is { } text)
        {
            _view.ShowPlainTextBody(text);
        }
        else
        {
            _view.ShowBodyError(error);
        }
        // A pending focus request is applied to the fallback view so it is not lost.
        if (Interlocked.Exchange(ref _focusRequested, 0) != 0)
        {
            _view.FocusDocument(EditorMode.Visual);
        }
    }

    /// <summary>
    /// Pushes capabilities, per-header permissions and body availability to the view. Field text is
    /// rewritten only when resetDraftText is set.
    /// </summary>
    private void RefreshAuthoringUi(bool resetDraftText)
    {
        var state = TypedWorkspace.WorkingCopy.State;
        var capabilities = TypedWorkspace.WorkingCopy.Capabilities;
        // A locked header shows the presentation's value, limited to 4096 characters by
        // SafeHeader, instead of the working-copy text.
        string HeaderValue(EmailMutableHeader header, string editableValue, string lockedValue)
            => capabilities.GetHeader(header).CanEdit
                ? editableValue
                : EmailMessageView.SafeHeader(lockedValue, string.Empty, 4096);

        _view.SetAuthoringCapabilities(
            capabilities.CanEditHeaders,
            capabilities.CanEditHtmlSource,
            capabilities.CanEditPlainText,
            state.HtmlBody is null && capabilities.CanEditPlainText,
            capabilities.Message);
        foreach (var header in Enum.GetValues<EmailMutableHeader>())
        {
            var capability = capabilities.GetHeader(header);
            _view.SetHeaderCapability(ToEditableHeader(header), capability.CanEdit, capability.Message);
        }
        // A body's message is shown when the body is absent or not editable, and is null when it
        // can be edited.
        _view.SetBodySourceAvailability(
            state.HtmlBody is not null,
            state.PlainTextBody is not null,
            state.HtmlBody is null ? capabilities.HtmlSource.Message : capabilities.HtmlSource.CanEdit ? null : capabilities.HtmlSource.Message,
            state.PlainTextBody is null ? capabilities.PlainText.Message : capabilities.PlainText.CanEdit ? null : capabilities.PlainText.Message);
        if (resetDraftText)
        {
            _view.SetEditableHeaders(
                HeaderValue(EmailMutableHeader.Subject, state.Subject, _presentation.Subject),
                HeaderValue(EmailMutableHeader.From, state.From, _presentation.From),
                HeaderValue(EmailMutableHeader.To, state.To, _presentation.To),
                HeaderValue(EmailMutableHeader.Cc, state.Cc, _presentation.Cc),
                HeaderValue(EmailMutableHeader.Bcc, state.Bcc, _presentation.Bcc),
                HeaderValue(EmailMutableHeader.ReplyTo, state.ReplyTo, _presentation.ReplyTo));
            _view.SetEditableBodySources(state.HtmlBody, state.PlainTextBody);
        }
        _view.SetFromAsciiCue(GetAsciiAddressCue(state.From));
    }

    /// <summary>
    /// Marks the raw source as stale. It is rebuilt immediately only when the raw MIME subview is
    /// open in Write mode, otherwise on its next display.
    /// </summary>
    private void InvalidateRawSourceProjection()
    {
        Volatile.Write(ref _sourceLoaded, 0);
        if (_view.SourceSubview == EmailSourceSubview.RawMime)
        {
            _view.ShowSourceLoading();
            if (_mode == EditorMode.Write)
            {
                Observe(EnsureSourceLoadedAsync());
            }
        }
    }

    /// <summary>
    /// Maps the view's header enum to the model's. Unknown values throw.
    /// </summary>
    private static EmailMutableHeader ToMutableHeader(EmailEditableHeader header) => header switch
    {
        EmailEditableHeader.Subject => EmailMutableHeader.Subject,
        EmailEditableHeader.From => EmailMutableHeader.From,
        EmailEditableHeader.To => EmailMutableHeader.To,
        EmailEditableHeader.Cc => EmailMutableHeader.Cc,
        EmailEditableHeader.Bcc => EmailMutableHeader.Bcc,
        EmailEditableHeader.ReplyTo => EmailMutableHeader.ReplyTo,
        _ => throw new ArgumentOutOfRangeException(nameof(header))
    };

    private static EmailEditableHeader ToEditableHeader(EmailMutableHeader header) => header switch
    {
        EmailMutableHeader.Subject => EmailEditableHeader.Subject,
        EmailMutableHeader.From => EmailEditableHeader.From,
        EmailMutableHeader.To => EmailEditableHeader.To,
        EmailMutableHeader.Cc => EmailEditableHeader.Cc,
        EmailMutableHeader.Bcc => EmailEditableHeader.Bcc,
        EmailMutableHeader.ReplyTo => EmailEditableHeader.ReplyTo,
        _ => throw new ArgumentOutOfRangeException(nameof(header))
    };

    private static string GetHeaderValue(EmailDocumentWorkingCopyState state, EmailMutableHeader header) => header switch
    {
        EmailMutableHeader.Subject => state.Subject,
        EmailMutableHeader.From => state.From,
        EmailMutableHeader.To => state.To,
        EmailMutableHeader.Cc => state.Cc,
        EmailMutableHeader.Bcc => state.Bcc,
        EmailMutableHeader.ReplyTo => state.ReplyTo,
        _ => throw new ArgumentOutOfRangeException(nameof(header))
    };

    private static string? GetAsciiAddressCue(string? from)
    {
        if (string.IsNullOrWhiteSpace(from) || !InternetAddressList.TryParse(from, out InternetAddressList? addresses)
            || addresses is not { Count: 1 } || addresses[0] is not MailboxAddress mailbox)
        {
            return null;
        }
        var atIndex = mailbox.Address.LastIndexOf('@');
        // No '@', a leading '@' or a trailing '@' gives no cue.
        if (atIndex <= 0 || atIndex == mailbox.Address.Length - 1)
        {
            return null;
        }
        try
        {
            var domain = mailbox.Address[(atIndex + 1)..];
            var ascii = new IdnMapping().GetAscii(domain);
            return string.Equals(domain, ascii, StringComparison.OrdinalIgnoreCase)
                ? null
                : mailbox.Address[..(atIndex + 1)] + ascii;
        }
        catch (ArgumentException)
        {
            return null;
        }
    }

    /// <summary>
    /// Builds the read-only summary. Warnings come from non-informational diagnostics,
    /// BodyNotExpanded notices, duplicated singleton headers and CID counts, and at most 16 of them
    /// are joined.
    /// </summary>
    private static EmailMessagePresentation CreatePresentation(EmailDocumentGraph graph)
    {
        ArgumentNullException.ThrowIfNull(graph);
        var securityWarnings = graph.Diagnostics
            .Where(diagnostic => diagnostic.Severity != EmailDiagnosticSeverity.Information
                || diagnostic.Code.EndsWith("BodyNotExpanded", StringComparison.Ordinal))
            .Select(FormatDiagnosticForReader)
            .ToList();
        foreach (var singletonName in new[] { "From", "Subject", "Date", "Message-ID" })
        {
            var count = graph.Headers.Count(header => string.Equals(header.Name, singletonName, StringComparison.OrdinalIgnoreCase));
            if (count > 1)
            {
                securityWarnings.Add($"{count:N0} {singletonName} headers were found. The normalized summary may be ambiguous; Source mode shows every field.");
            }
        }
        if (graph.CidResources.Count > 0)
        {
            securityWarnings.Add($"{graph.CidResources.Count:N0} inline CID resource(s) remain blocked and preservation-only in this authoring phase.");
            var ambiguous = graph.CidResources.Count(resource => resource.IsAmbiguous);
            if (ambiguous > 0)
            {
                securityWarnings.Add($"{ambiguous:N0} inline CID reference(s) are duplicate or ambiguous and cannot be resolved safely.");
            }
        }
        var attachments = graph.Attachments.Select(static attachment =>
        {
            var name = string.IsNullOrWhiteSpace(attachment.FileName) ? "Unnamed attachment" : attachment.FileName;
            // The decoded size is shown when known, otherwise the encoded size with an "encoded"
            // suffix.
            var size = attachment.DecodedSize is { } decoded ? FormatByteSize(decoded) : FormatByteSize(attachment.EncodedSize) + " encoded";
            var inline = attachment.IsInline ? " · inline" : string.Empty;
            var summary = attachment.ContentType + " · " + size + inline;
            return new EmailAttachmentDisplayItem(name, summary, "Attachment " + name + ", " + summary);
        }).ToArray();
        return new EmailMessagePresentation(
            graph.Subject,
            JoinAddresses(graph.From),
            JoinAddresses(graph.To),
            JoinAddresses(graph.Cc),
            graph.Date is { } date ? $"{date.ToString("f", CultureInfo.CurrentCulture)} {date:zzz}" : string.Empty,
            graph.Sender is null ? string.Empty : FormatAddress(graph.Sender, 0),
            JoinAddresses(graph.ReplyTo),
            JoinAddresses(graph.Bcc),
            graph.MessageId ?? string.Empty,
            FormatSecurity(graph.Security),
            securityWarnings.Count == 0 ? "None" : string.Join(" ", securityWarnings.Take(16)),
            attachments);
    }

    /// <summary>
    /// Lists at most 256 addresses. Each address is cut to the space left under 4096 characters.
    /// The omission note is added only when another address follows once a limit is reached.
    /// </summary>
    private static string JoinAddresses(IEnumerable<EmailAddress> addresses, int depth = 0)
    {
        ArgumentNullException.ThrowIfNull(addresses);
        const int limit = 256;
        const int charLimit = 4096;
        var text = new StringBuilder();
        var count = 0;
        foreach (var address in addresses)
        {
            count++;
            if (count > limit || text.Length >= charLimit)
            {
                text.Append(" … additional addresses omitted from the summary; Source retains all fields");
                break;
            }
            if (text.Length > 0)
            {
                text.Append(", ");
            }
            var formatted = FormatAddress(address, depth);
            var remaining = Math.Max(0, charLimit - text.Length);
            text.Append(formatted.AsSpan(0, Math.Min(formatted.Length, remaining)));
        }
        return text.ToString();
    }

    /// <summary>
    /// Groups recurse through JoinAddresses. Nesting eight levels deep is replaced with a
    /// placeholder.
    /// </summary>
    private static string FormatAddress(EmailAddress address, int depth)
    {
        if (depth >= 8)
        {
            return "[nested address group omitted]";
        }
        if (address.Kind == EmailAddressKind.Group)
        {
            return (string.IsNullOrWhiteSpace(address.DisplayName) ? "Unnamed group" : address.DisplayName)
                + ": " + JoinAddresses(address.Members, depth + 1) + ";";
        }
        var formatted = string.IsNullOrWhiteSpace(address.DisplayName)
            ? address.Address
            : string.IsNullOrWhiteSpace(address.Address) ? address.DisplayName : address.DisplayName + " <" + address.Address + ">";
        // The ASCII form is appended only when it differs from the address, ignoring case.
        return string.IsNullOrWhiteSpace(address.AsciiAddress)
            || string.Equals(address.AsciiAddress, address.Address, StringComparison.OrdinalIgnoreCase)
            ? formatted
            : formatted + " [ASCII: " + address.AsciiAddress + "]";
    }

    /// <summary>
    /// Reports only which signature or encryption parts are present. Nothing is verified or
    /// decrypted.
    /// </summary>
    private static string FormatSecurity(EmailSecurityState security)
    {
        var properties = new List<string>();
        if (security.HasAnySignature) properties.Add("Signature present — not verified");
        if (security.HasAnyEncryption) properties.Add("Encrypted content present — not decrypted");
        if (security.HasUnknownCryptographicContent) properties.Add("Cryptographic content present — type unknown / not processed");
        return properties.Count == 0 ? "Unsigned / unencrypted" : string.Join(" · ", properties);
    }

    internal static string GetUnavailableBodyMessage(EmailDocumentGraph graph)
    {
        ArgumentNullException.ThrowIfNull(graph);
        var notExpanded = graph.Diagnostics.FirstOrDefault(static item => item.Code.EndsWith("BodyNotExpanded", StringComparison.Ordinal));
        return notExpanded is not null
            ? FormatDiagnosticForReader(notExpanded)
            : "This message has no displayable body. Source mode provides a bounded display-safe projection of the immutable EML bytes.";
    }

    /// <summary>
    /// Rewrites two fixed phrases, ignoring case, so diagnostics describe Source as a bounded
    /// projection.
    /// </summary>
    private static string FormatDiagnosticForReader(EmailDiagnostic diagnostic) =>
        diagnostic.Message
            .Replace("preserved and visible in Source mode", "preserved in the immutable workspace; Source mode provides a bounded display-safe projection", StringComparison.OrdinalIgnoreCase)
            .Replace("preserved and visible in Source", "preserved in the immutable workspace; Source provides a bounded display-safe projection", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Negative sizes show as 0 B. Each unit uses 1024. For example, 1536 gives 1.5 KB.
    /// </summary>
    private static string FormatByteSize(long bytes)
    {
        var value = Math.Max(0, bytes);
        return value switch
        {
            < 1024 => $"{value:N0} B",
            < 1024L * 1024 => $"{value / 1024d:N1} KB",
            < 1024L * 1024 * 1024 => $"{value / (1024d * 1024):N1} MB",
            _ => $"{value / (1024d * 1024 * 1024):N1} GB"
        };
    }

    private static bool TrySetClipboardText(string? text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return false;
        }

        try
        {
            // The second argument keeps the text on the clipboard after the application exits. A
            // busy clipboard fails with ExternalException, which returns false.
            Clipboard.SetDataObject(new DataObject(DataFormats.UnicodeText, text), true);
            return true;
        }
        catch (Exception exception) when (exception is ExternalException or InvalidOperationException)
        {
            return false;
        }
    }

    /// <summary>
    /// Does nothing when no renderer is initialized. Each message carries the current session token
    /// and generation.
    /// </summary>
    private Task PostHostCommandAsync(string type, object? payload = null)
        => Volatile.Read(ref _initialized) == 0
            ? Task.CompletedTask
            : _view.PostMessageAsync(
                HtmlEditorBridgeProtocol.CreateHostMessage(
                    _security.SessionToken,
                    _security.Generation,
                    type,
                    payload),
                _lifetime.Token);

    /// <summary>
    /// Runs only for faulted tasks and ignores them after disposal. The base error message is shown
    /// on the dispatcher through the plain-text or error fallback.
    /// </summary>
    private void Observe(Task task) => task.ContinueWith(completed =>
    {
        if (completed.Exception is null || _lifetime.IsCancellationRequested)
        {
            return;
        }
        _view.Dispatcher.BeginInvoke(() => ShowPlainTextOrError(completed.Exception.GetBaseException().Message));
    }, CancellationToken.None, TaskContinuationOptions.OnlyOnFaulted, TaskScheduler.Default);
}
