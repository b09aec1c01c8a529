/*
 * Binds an email draft workspace to a composer view that hosts an HTML editor, keeping three body
 * copies aligned: the editor's own HTML workspace, the draft's HTML body and the draft's
 * plain-text body. Editor changes queue a debounced synchronization that copies the editor source
 * into the draft and, while the plain text is still automatic, regenerates it from the HTML. Save,
 * send, schedule, discard, pop-out, search and a switch to plain-text mode force that
 * synchronization first. View events become draft mutations or session actions, and draft change
 * events redraw the view on its dispatcher. InitializeAsync must run before the session is
 * started, and DisposeAsync unhooks events and releases the gates.
 */
namespace CalleVia.Email.Composer;

using System.Threading;
using System.Windows.Controls;
using AngleSharp.Html.Parser;
using Microsoft.Web.WebView2.Wpf;
using Ixberex.Editor.Email.Composer;
using CalleVia.Editor;
using CalleVia.Html;
using CalleVia.Models;
using CalleVia.Services;

public sealed class EmailComposerController :
    IDocumentSearchController, IDocumentFindRequestSource, IAsyncDisposable
{
    /// <summary>
    /// These markers wrap the signature block inside the HTML body. RemoveSignatureBlocks deletes
    /// everything from a start marker through its end marker, so a chosen signature may not contain
    /// either marker itself.
    /// </summary>
    private const string SignatureStartMarker = "<!--ixberex-signature:start-->";
    private const string SignatureEndMarker = "<!--ixberex-signature:end-->";
    /// <summary>
    /// Debounce window for editor changes. Each queued change cancels the previous delay, so edits
    /// at 0 ms and 300 ms produce a single sync at about 725 ms.
    /// </summary>
    private static readonly TimeSpan BodySyncDelay = TimeSpan.FromMilliseconds(425);

    private readonly EmailComposerView _view;
    private readonly HtmlEditorView _htmlBodyEditor;
    private readonly EmailComposerSession _session;
    private readonly HtmlDocumentWorkspace _htmlWorkspace;
    private readonly HtmlDocumentEditorController _htmlController;
    /// <summary>
    /// Serializes InitializeAsync. A caller that waits here while another initializes finds
    /// _initialized set and returns without loading again.
    /// </summary>
    private readonly SemaphoreSlim _initializeGate = new(1, 1);
    /// <summary>
    /// Serializes SynchronizeBodyAsync, so a debounced sync and a forced sync from save, send or
    /// search never write the draft bodies at the same time.
    /// </summary>
    private readonly SemaphoreSlim _bodySyncGate = new(1, 1);
    /// <summary>
    /// Cancelled first on dispose. It is linked into every sync and initialization, and actions
    /// started from view events run under its token.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// Token of the currently scheduled debounced sync. It is replaced on every queue, so only the
    /// most recent delayed sync reaches SynchronizeBodyAsync.
    /// </summary>
    private CancellationTokenSource? _bodySyncCancellation;
    /// <summary>
    /// Most recent debounced sync task, kept so dispose can attach failure observation to it.
    /// </summary>
    private Task _pendingBodySync = Task.CompletedTask;
    private IReadOnlyList<EmailComposerIdentity> _identities = [];
    private IReadOnlyList<EmailComposerSignature> _signatures = [];
    /// <summary>
    /// True when the draft arrived with an empty or whitespace plain body and the user has not
    /// typed into the plain-text box since. While true, syncs and signature changes overwrite the
    /// plain body with a projection of the HTML.
    /// </summary>
    private bool _plainTextIsAutomatic;
    /// <summary>
    /// Set when the editor changed but its source has not yet reached the draft. It is cleared only
    /// by a successful SynchronizeBodyAsync.
    /// </summary>
    private bool _surfaceSyncRequired;
    /// <summary>
    /// Raised while the controller itself replaces the editor source, so the resulting editor state
    /// change does not queue a sync that would write the same content back.
    /// </summary>
    private bool _suppressBodyState;
    /// <summary>
    /// The controller's own busy flag, written on the dispatcher. ApplyWorkspaceStateToView
    /// combines it with the draft's in-flight terminal states, so a redraw during an action keeps
    /// the busy indicator on.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Stored as int so it can be read through Volatile; 1 means initialization finished
    /// successfully.
    /// </summary>
    private int _initialized;
    /// <summary>
    /// Stored as int so Interlocked.Exchange can flip it exactly once; every public entry point
    /// checks it through ThrowIfDisposed.
    /// </summary>
    private int _disposed;

    public EmailComposerController(
        EmailDraftWorkspace workspace,
        IEmailComposerHost host,
        TimeSpan? autoSaveDelay = null,
        TimeProvider? timeProvider = null)
    {
        ArgumentNullException.ThrowIfNull(workspace);
        ArgumentNullException.ThrowIfNull(host);

        // Gives a draft without HTML a complete document with a head, a default typography style
        // and an empty body. The body-span lookup used when changing signatures needs that body
        // element.
        workspace.InitializeHtmlBodyIfEmpty("""
            <!DOCTYPE html>
            <html>
            <head>
              <meta charset="utf-8">
              <style id="ixberex-default-typography">body { font-family: "Segoe UI Variable Text", "Segoe UI", sans-serif; font-size: 16px; line-height: 1.6; }</style>
            </head>
            <body></body>
            </html>

            """);

        var snapshot = workspace.CreateSnapshot();
        // Only a draft with no plain text gets an automatic plain body. Plain text that came with
        // the draft is treated as authored and is never regenerated from HTML.
        _plainTextIsAutomatic = string.IsNullOrWhiteSpace(snapshot.PlainTextBody);
        _htmlBodyEditor = new HtmlEditorView();
        _view = new EmailComposerView(_htmlBodyEditor, null);

        var htmlService = new HtmlDocumentService(null);
        _htmlWorkspace = htmlService.CreateUntitledWorkspace();
        // The untitled editor workspace starts with its own source, so the draft HTML is copied in
        // only when the two differ by ordinal comparison.
        if (!string.Equals(
            _htmlWorkspace.GetEditableSource(),
            snapshot.HtmlBody,
            StringComparison.Ordinal))
        {
            _htmlWorkspace.ReplaceSource(snapshot.HtmlBody);
        }

        // The editor controller works over _htmlWorkspace. Edits therefore land there first and
        // are read back from GetEditableSource during synchronization.
        _htmlController = new HtmlDocumentEditorController(_htmlWorkspace, _htmlBodyEditor, null, null);
        _session = new EmailComposerSession(
            workspace,
            host,
            autoSaveDelay,
            timeProvider);

        // Events are wired before the first redraw. Identities and signatures are still empty here
        // and stay that way until InitializeAsync loads them.
        Subscribe();
        RefreshPresentation();
    }

    public event EventHandler? FindRequested;
    public event EventHandler<EmailComposerControllerStateChangedEventArgs>? StateChanged;

    public EmailDraftWorkspace Workspace => _session.Workspace;

    public EmailComposerView View => _view;

    public System.Windows.FrameworkElement Surface => _view;

    /// <summary>
    /// True from the first queued editor change until the next successful body sync.
    /// </summary>
    public bool HasUncommittedSurfaceInput => _surfaceSyncRequired;

    public bool HasUnpersistedChanges =>
        Workspace.HasUnacknowledgedChanges;

    /// <summary>
    /// Either history is enough, because Undo tries the text box or editor history first and then
    /// falls back to the draft's own history.
    /// </summary>
    public bool CanUndo =>
        _htmlController.CanUndo ||
        Workspace.CanUndo;

    public bool CanRedo =>
        _htmlController.CanRedo ||
        Workspace.CanRedo;

    public async Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();
        // A call from a background thread re-enters this method on the dispatcher and awaits that
        // inner run, so all view and editor work below happens on the UI thread.
        if (!_view.Dispatcher.CheckAccess())
        {
            await _view.Dispatcher.InvokeAsync(
                () => InitializeAsync(cancellationToken)).Task.Unwrap();
            return;
        }

        using var linked = CancellationTokenSource.CreateLinkedTokenSource(
            _lifetime.Token,
            cancellationToken);

        // The gate together with the _initialized check makes repeated or concurrent calls
        // harmless once one of them has succeeded.
        await _initializeGate.WaitAsync(linked.Token);
        try
        {
            if (Volatile.Read(ref _initialized) != 0)
            {
                return;
            }

            _view.SetBusy(true, "Preparing composer…");
            await _htmlController.EnsureInitializedAsync(linked.Token);
            _identities = await _session.GetIdentitiesAsync(linked.Token) ?? [];
            var snapshot = Workspace.CreateSnapshot();
            // Sender choice order: the identity already on the draft, then the one flagged
            // IsDefault, then the first listed. For example, a draft sender that matches no
            // identity falls to the default one, and an empty identity list yields null.
            var defaultIdentity =
                _identities.FirstOrDefault(identity => string.Equals(
                    identity.IdentityId,
                    snapshot.SenderIdentityId,
                    StringComparison.Ordinal)) ??
                _identities.FirstOrDefault(identity => identity.IsDefault) ??
                _identities.FirstOrDefault();
            // The draft is written only when the chosen identity differs, so opening a draft whose
            // sender is already valid records no change.
            if (defaultIdentity is not null &&
                !string.Equals(
                    defaultIdentity.IdentityId,
                    snapshot.SenderIdentityId,
                    StringComparison.Ordinal))
            {
                Workspace.SetSenderIdentity(
                    defaultIdentity.IdentityId,
                    "default-sender-identity");
            }

            // Signatures are loaded for the chosen identity. With no identity the menu keeps only
            // the "No signature" entry.
            await LoadSignaturesAsync(
                defaultIdentity?.IdentityId,
                linked.Token);
            // The flag is set only after every load succeeded. A failure leaves it at 0, so a
            // later call retries from the start.
            Volatile.Write(ref _initialized, 1);
            // The session is started only once the sender identity has been settled.
            _session.Start();
            RefreshPresentation();
            _view.SetBusy(false);
            _view.FocusSubject();
        }
        catch
        {
            // On any failure, including cancellation, the busy state is cleared and an advisory
            // status is shown before the exception is rethrown. The gate is still released in
            // finally.
            _view.SetBusy(false);
            _view.SetStatus(
                "Composer needs attention",
                "Ixberex Mail did not provide its composer context.",
                isAdvisory: true);
            throw;
        }
        finally
        {
            _initializeGate.Release();
        }
    }

    public async Task PrepareForHostTransitionAsync(
        CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();
        // Pending editor content is pushed into the draft before the flush, so the flush includes
        // the latest typing.
        await SynchronizeBodyAsync(cancellationToken);
        // Movement to another host window is lossless, but it is not a
        // request to close the composer or cancel delivery.
        await _session.FlushAsync(cancellationToken);
        RefreshPresentationOnDispatcher();
    }

    public async Task RefreshThemeAsync(CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();
        // The editor's theme refresh touches UI objects, so it is marshalled to the dispatcher.
        await RunOnDispatcherAsync(
            () => _htmlController.RefreshThemeAsync(cancellationToken));
    }

    public async Task<EmailComposerActionResult> SaveDraftAsync(
        CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();
        // A host without draft storage gets an Unavailable result through the normal status path
        // instead of an exception.
        if (!_session.Capabilities.CanSaveDraft)
        {
            var unavailable = EmailComposerActionResult.Unavailable(
                "This Ixberex Mail host does not provide durable draft storage.");
            await ApplyActionResultAsync(unavailable);
            return unavailable;
        }

        await SetBusyOnDispatcherAsync(true, "Saving draft…");
        try
        {
            // The sync runs outside the inner try, so its errors propagate to the caller after
            // showing their own status. Busy is still cleared by finally.
            await SynchronizeBodyAsync(cancellationToken);
            EmailComposerActionResult result;
            try
            {
                await _session.FlushAsync(cancellationToken);
                result = EmailComposerActionResult.Completed(
                    "Draft saved.");
            }
            catch (InvalidOperationException exception)
            {
                result = EmailComposerActionResult.Failed(
                    exception.Message);
            }

            await ApplyActionResultAsync(result);
            return result;
        }
        finally
        {
            await SetBusyOnDispatcherAsync(false);
        }
    }

    public async Task<EmailComposerActionResult> SendAsync(
        CancellationToken cancellationToken = default) =>
        await RunFinalActionAsync(
            "Sending…",
            () => _session.SendAsync(cancellationToken),
            cancellationToken);

    public async Task<EmailComposerActionResult> ScheduleAsync(
        DateTimeOffset sendAt,
        CancellationToken cancellationToken = default) =>
        await RunFinalActionAsync(
            "Scheduling…",
            () => _session.ScheduleAsync(sendAt, cancellationToken),
            cancellationToken);

    public async Task<EmailComposerActionResult> DiscardAsync(
        CancellationToken cancellationToken = default) =>
        await RunFinalActionAsync(
            "Discarding draft…",
            () => _session.DiscardAsync(cancellationToken),
            cancellationToken);

    public async Task<EmailComposerActionResult> PopOutAsync(
        CancellationToken cancellationToken = default) =>
        await RunFinalActionAsync(
            "Preparing a separate composer…",
            () => _session.PopOutAsync(cancellationToken),
            cancellationToken);

    public async Task<EmailComposerActionResult> AddAttachmentsAsync(
        bool inline = false,
        CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();
        // Attachment changes do not force a body sync. They only bracket the session call with the
        // busy indicator.
        await SetBusyOnDispatcherAsync(
            true,
            inline ? "Adding inline image…" : "Adding attachment…");
        try
        {
            var result = await _session.AddAttachmentsAsync(
                inline,
                cancellationToken);
            await ApplyActionResultAsync(result);
            return result;
        }
        finally
        {
            await SetBusyOnDispatcherAsync(false);
        }
    }

    public async Task<EmailComposerActionResult> RemoveAttachmentAsync(
        string attachmentId,
        CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();
        // Remove and open report their result but never set the busy indicator.
        var result = await _session
            .RemoveAttachmentAsync(attachmentId, cancellationToken);
        await ApplyActionResultAsync(result);
        return result;
    }

    public async Task<EmailComposerActionResult> OpenAttachmentAsync(
        string attachmentId,
        EmailAttachmentOpenDisposition disposition =
            EmailAttachmentOpenDisposition.DefaultApplication,
        CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();
        var result = await _session
            .OpenAttachmentAsync(attachmentId, disposition, cancellationToken);
        await ApplyActionResultAsync(result);
        return result;
    }

    public bool Undo()
    {
        ThrowIfDisposed();
        // Undo order: in plain-text mode the text box's own history; otherwise the editor history;
        // failing both, the draft's history. For example, undoing a subject change falls through
        // to Workspace.Undo.
        if (_view.BodyMode == EmailComposerBodyMode.PlainText && _view.UndoText())
        {
            return true;
        }

        if (_view.BodyMode != EmailComposerBodyMode.PlainText && _htmlController.Undo())
        {
            // An editor undo changes only _htmlWorkspace, so a sync is queued to carry the undone
            // content into the draft.
            QueueBodySynchronization();
            return true;
        }

        var changed = Workspace.Undo();
        if (changed)
        {
            // A draft-level undo may restore an older HTML body, which is pushed into the editor
            // without queuing a sync back.
            ApplyWorkspaceBodyToEditor();
            RefreshPresentation();
        }
        return changed;
    }

    public bool Redo()
    {
        ThrowIfDisposed();
        // Mirrors Undo, with the same order of text box, editor and draft history.
        if (_view.BodyMode == EmailComposerBodyMode.PlainText && _view.RedoText())
        {
            return true;
        }

        if (_view.BodyMode != EmailComposerBodyMode.PlainText && _htmlController.Redo())
        {
            QueueBodySynchronization();
            return true;
        }

        var changed = Workspace.Redo();
        if (changed)
        {
            ApplyWorkspaceBodyToEditor();
            RefreshPresentation();
        }
        return changed;
    }

    /// <summary>
    /// Clipboard commands go to the plain-text box in plain-text mode and to the HTML editor in the
    /// Visual and HTML modes.
    /// </summary>
    public bool Copy() => _view.BodyMode == EmailComposerBodyMode.PlainText
        ? _view.Copy()
        : _htmlController.Copy();

    public bool Cut() => _view.BodyMode == EmailComposerBodyMode.PlainText
        ? _view.Cut()
        : _htmlController.Cut();

    public bool Paste() => _view.BodyMode == EmailComposerBodyMode.PlainText
        ? _view.Paste()
        : _htmlController.Paste();

    public bool SelectAll() => _view.BodyMode == EmailComposerBodyMode.PlainText
        ? _view.SelectAllText()
        : _htmlController.SelectAll();

    public async ValueTask<DocumentSearchBatch> SearchAsync(
        DocumentSearchRequest request,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Synchronizing first makes the snapshot's plain body and the editor source agree with
        // what is on screen before matching.
        await SynchronizeBodyAsync(cancellationToken);
        var snapshot = Workspace.CreateSnapshot();

        // The segment keys route hits back in NavigateToAsync. The recipient key carries the token
        // id after the colon.
        var segments = new List<DocumentSearchTextSegment>
        {
            new(
                "composer-subject",
                snapshot.Subject,
                "Subject",
                EditorMode.Write,
                0,
                1,
                1),
            new(
                "composer-plain",
                snapshot.PlainTextBody,
                "Plain text body",
                EditorMode.Write,
                0,
                1,
                1)
        };
        foreach (var recipient in snapshot.Recipients)
        {
            segments.Add(new DocumentSearchTextSegment(
                "composer-recipient:" + recipient.TokenId,
                recipient.RawText,
                recipient.Field + " recipient",
                EditorMode.Write,
                0,
                1,
                1));
        }

        // The metadata matcher runs on the thread pool, while the HTML body search runs on the
        // dispatcher through the editor controller.
        var metadataBatch = await Task.Run(
            () => DocumentSearchMatcher.Search(request, segments, cancellationToken),
            cancellationToken);
        var htmlBatch = await RunOnDispatcherAsync(
            async () => await _htmlController.SearchAsync(request, cancellationToken));
        // Metadata hits come first, then HTML hits. The combined list is capped and renumbered
        // from 0. For example, 3 metadata hits, 4 HTML hits and a maximum of 5 give the 3 metadata
        // hits plus 2 HTML hits, indexed 0 to 4.
        var hits = metadataBatch.Hits
            .Concat(htmlBatch.Hits)
            .Take(request.MaximumResults)
            .Select((hit, index) => new DocumentSearchHit(
                hit.LocationLabel,
                hit.LeadingContext,
                hit.MatchedText,
                hit.TrailingContext,
                hit.Locator,
                hit.NavigationMode,
                index))
            .ToArray();
        // The metadata notice takes precedence; the HTML notice is used only when the metadata
        // search gave none.
        var notice = metadataBatch.Notice ?? htmlBatch.Notice;
        // The batch is partial if either search was partial or the cap dropped hits; in the
        // example above 7 > 5 marks it partial.
        var partial = metadataBatch.IsPartial ||
            htmlBatch.IsPartial ||
            metadataBatch.Hits.Count + htmlBatch.Hits.Count > hits.Length;
        return new DocumentSearchBatch(hits, partial, notice);
    }

    public async ValueTask<DocumentSearchNavigationResult> NavigateToAsync(
        DocumentSearchHit hit,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(hit);
        cancellationToken.ThrowIfCancellationRequested();
        if (hit.Locator is not DocumentTextSearchLocator locator)
        {
            return DocumentSearchNavigationResult.Unavailable(
                "This composer result has an unsupported location.");
        }

        // Hits in the HTML body belong to the editor, which is switched to Visual together with
        // the view before it navigates.
        if (locator.SegmentKey == "html-source")
        {
            return await RunOnDispatcherAsync(async () =>
            {
                _htmlController.SetMode(EditorMode.Visual);
                _view.ApplyBodyMode(EmailComposerBodyMode.Visual, allowLossy: false);
                return await _htmlController.NavigateToAsync(hit, cancellationToken);
            });
        }

        // Subject and plain-body hits select their text range, and recipient hits focus the token.
        // A false result from the view, or an unknown key, becomes a Stale result.
        var selected = await _view.Dispatcher.InvokeAsync(() => locator.SegmentKey switch
        {
            "composer-subject" => _view.SelectSubjectRange(
                locator.Offset,
                locator.Length,
                locator.ExpectedText),
            "composer-plain" => _view.SelectPlainTextRange(
                locator.Offset,
                locator.Length,
                locator.ExpectedText),
            var key when key.StartsWith(
                "composer-recipient:",
                StringComparison.Ordinal) => _view.FocusRecipient(
                key["composer-recipient:".Length..]),
            _ => false
        });

        return selected
            ? DocumentSearchNavigationResult.Success()
            : DocumentSearchNavigationResult.Stale(
                "The composer changed after this result was found.");
    }

    public void ClearSearch() => _htmlController.ClearSearch();

    public async ValueTask DisposeAsync()
    {
        // The exchange lets exactly one caller run the teardown; later calls return immediately.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        // The lifetime is cancelled before anything is disposed, so a delayed sync or a gate wait
        // stops instead of touching disposed objects.
        _lifetime.Cancel();
        Unsubscribe();
        // The editor controller and the view are UI objects, so they are disposed on the
        // dispatcher.
        await RunOnDispatcherAsync(async () => await _htmlController.DisposeAsync());
        await RunOnDispatcherAsync(async () => await _view.DisposeAsync());

        _bodySyncCancellation?.Dispose();
        // Attaches failure observation to the last delayed sync. Faults it raises after
        // cancellation are dropped, because ObserveFailures ignores faults once the lifetime is
        // cancelled.
        ObserveFailures(_pendingBodySync);
        await _htmlWorkspace.DisposeAsync();
        await _session.DisposeAsync();
        _initializeGate.Dispose();
        _bodySyncGate.Dispose();
        _lifetime.Dispose();
    }

    /// <summary>
    /// Every handler added here is removed in Unsubscribe, and the two lists must be kept in step.
    /// </summary>
    private void Subscribe()
    {
        Workspace.Changed += Workspace_Changed;
        _session.Notice += Session_Notice;
        _htmlController.StateChanged += HtmlController_StateChanged;
        _htmlController.FindRequested += HtmlController_FindRequested;
        _htmlController.SaveRequested += HtmlController_SaveRequested;
        _view.FindRequested += View_FindRequested;
        _view.SubjectChanged += View_SubjectChanged;
        _view.PlainTextBodyChanged += View_PlainTextBodyChanged;
        _view.RecipientEntryCommitted += View_RecipientEntryCommitted;
        _view.RecipientRemoved += View_RecipientRemoved;
        _view.IdentityChanged += View_IdentityChanged;
        _view.SignatureChanged += View_SignatureChanged;
        _view.ImportanceChanged += View_ImportanceChanged;
        _view.BodyModeChanged += View_BodyModeChanged;
        _view.FormattingRequested += View_FormattingRequested;
        _view.SaveDraftRequested += View_SaveDraftRequested;
        _view.SendRequested += View_SendRequested;
        _view.ScheduleRequested += View_ScheduleRequested;
        _view.PopOutRequested += View_PopOutRequested;
        _view.DiscardRequested += View_DiscardRequested;
        _view.AddAttachmentRequested += View_AddAttachmentRequested;
        _view.AddInlineImageRequested += View_AddInlineImageRequested;
        _view.RemoveAttachmentRequested += View_RemoveAttachmentRequested;
        _view.OpenAttachmentRequested += View_OpenAttachmentRequested;
        _view.SensitivityChanged += View_SensitivityChanged;
    }

    private void Unsubscribe()
    {
        Workspace.Changed -= Workspace_Changed;
        _session.Notice -= Session_Notice;
        _htmlController.StateChanged -= HtmlController_StateChanged;
        _htmlController.FindRequested -= HtmlController_FindRequested;
        _htmlController.SaveRequested -= HtmlController_SaveRequested;
        _view.FindRequested -= View_FindRequested;
        _view.SubjectChanged -= View_SubjectChanged;
        _view.PlainTextBodyChanged -= View_PlainTextBodyChanged;
        _view.RecipientEntryCommitted -= View_RecipientEntryCommitted;
        _view.RecipientRemoved -= View_RecipientRemoved;
        _view.IdentityChanged -= View_IdentityChanged;
        _view.SignatureChanged -= View_SignatureChanged;
        _view.ImportanceChanged -= View_ImportanceChanged;
        _view.BodyModeChanged -= View_BodyModeChanged;
        _view.FormattingRequested -= View_FormattingRequested;
        _view.SaveDraftRequested -= View_SaveDraftRequested;
        _view.SendRequested -= View_SendRequested;
        _view.ScheduleRequested -= View_ScheduleRequested;
        _view.PopOutRequested -= View_PopOutRequested;
        _view.DiscardRequested -= View_DiscardRequested;
        _view.AddAttachmentRequested -= View_AddAttachmentRequested;
        _view.AddInlineImageRequested -= View_AddInlineImageRequested;
        _view.RemoveAttachmentRequested -= View_RemoveAttachmentRequested;
        _view.OpenAttachmentRequested -= View_OpenAttachmentRequested;
        _view.SensitivityChanged -= View_SensitivityChanged;
    }

    /// <summary>
    /// Busy, sync, action, result display. Once the action moves the draft out of the Active state,
    /// busy is left on and the terminal state is shown by ApplyWorkspaceStateToView.
    /// </summary>
    private async Task<EmailComposerActionResult> RunFinalActionAsync(
        string busyMessage,
        Func<Task<EmailComposerActionResult>> action,
        CancellationToken cancellationToken)
    {
        ThrowIfDisposed();
        await SetBusyOnDispatcherAsync(true, busyMessage);
        try
        {
            await SynchronizeBodyAsync(cancellationToken);
            var result = await action();
            await ApplyActionResultAsync(result);
            return result;
        }
        finally
        {
            // Sending, scheduling, discarding and the completed terminal states all keep the view
            // locked. Only a draft that is still Active, such as after a failed send, becomes
            // editable again.
            if (Workspace.TerminalState is EmailDraftTerminalState.Active)
            {
                await SetBusyOnDispatcherAsync(false);
            }
        }
    }

    private async Task SynchronizeBodyAsync(CancellationToken cancellationToken = default)
    {
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(
            _lifetime.Token,
            cancellationToken);
        // The linked token lets either dispose or the caller abandon the wait for the gate.
        await _bodySyncGate.WaitAsync(linked.Token);
        try
        {
            // The whole sync runs on the dispatcher because it reads the editor source and writes
            // to the view.
            await RunOnDispatcherAsync(async () =>
            {
                // The editor is asked to prepare for saving before its source is read.
                await _htmlController.PrepareForSaveAsync(linked.Token);
                var html = _htmlWorkspace.GetEditableSource();
                // The HTML is written only when it changed, so an idle sync records no draft
                // change.
                if (!string.Equals(
                    Workspace.CreateSnapshot().HtmlBody,
                    html,
                    StringComparison.Ordinal))
                {
                    Workspace.SetHtmlBody(html, "html-body-typing");
                }

                // The automatic plain body is regenerated from the new HTML and shown in the view,
                // but only when the projection differs.
                if (_plainTextIsAutomatic)
                {
                    var projection = CreatePlainTextProjection(html);
                    if (!string.Equals(
                        Workspace.CreateSnapshot().PlainTextBody,
                        projection,
                        StringComparison.Ordinal))
                    {
                        Workspace.SetPlainTextBody(projection, "automatic-plain-body");
                        _view.SetPlainTextBody(projection);
                    }
                }

                // In plain-text mode, whatever the text box holds is copied into the draft when it
                // differs from the stored plain body.
                if (_view.BodyMode == EmailComposerBodyMode.PlainText &&
                    !string.Equals(
                        Workspace.CreateSnapshot().PlainTextBody,
                        _view.PlainTextBody,
                        StringComparison.Ordinal))
                {
                    Workspace.SetPlainTextBody(_view.PlainTextBody, "plain-body-typing");
                }

                // Reached only on success. After an exception the flag stays true and
                // HasUncommittedSurfaceInput keeps reporting pending input.
                _surfaceSyncRequired = false;
                RaiseStateChanged();
            });
        }
        catch (Exception exception) when (
            exception is InvalidOperationException or
            System.Xml.XmlException or
            ArgumentException)
        {
            // Parse and argument errors are shown in the view and then rethrown, so save and send
            // stop rather than act on a stale body.
            await _view.Dispatcher.InvokeAsync(() =>
            {
                _view.SetValidationMessage(exception.Message);
                _view.SetStatus(
                    "Body needs attention",
                    exception.Message,
                    isAdvisory: true);
            });
            throw;
        }
        finally
        {
            _bodySyncGate.Release();
        }
    }

    private void QueueBodySynchronization()
    {
        // Skipped while the controller is replacing the editor source itself, and after dispose.
        if (_suppressBodyState || Volatile.Read(ref _disposed) != 0)
        {
            return;
        }

        _surfaceSyncRequired = true;
        RaiseStateChanged();
        // Cancelling the previous source aborts its pending delay, which is how the debounce
        // restarts.
        _bodySyncCancellation?.Cancel();
        _bodySyncCancellation?.Dispose();
        _bodySyncCancellation = CancellationTokenSource.CreateLinkedTokenSource(
            _lifetime.Token);
        var token = _bodySyncCancellation.Token;
        // The delay and the sync share one token, so a superseded change ends during the delay
        // without syncing.
        _pendingBodySync = Task.Run(async () =>
        {
            await Task.Delay(BodySyncDelay, token);
            await SynchronizeBodyAsync(token);
        }, token);
        // A cancelled delay ends the task as canceled rather than faulted, so superseded syncs
        // produce no status message.
        ObserveFailures(_pendingBodySync);
    }

    private void ApplyWorkspaceBodyToEditor()
    {
        var snapshot = Workspace.CreateSnapshot();
        // Returns early when the editor already shows the draft's HTML, as after undoing a subject
        // change.
        if (string.Equals(
            _htmlWorkspace.GetEditableSource(),
            snapshot.HtmlBody,
            StringComparison.Ordinal))
        {
            return;
        }

        // Suppression keeps the editor change caused by ReplaceSource from queuing a sync back
        // into the draft.
        _suppressBodyState = true;
        try
        {
            _htmlWorkspace.ReplaceSource(snapshot.HtmlBody);
            // Re-applies the editor's current mode without changing it, after the source has been
            // swapped.
            _htmlController.SetMode(_htmlController.Mode);
        }
        finally
        {
            _suppressBodyState = false;
        }
    }

    private async Task LoadSignaturesAsync(
        string? identityId,
        CancellationToken cancellationToken)
    {
        // The list is empty when there is no identity or the host cannot use signatures; a null
        // answer from the session also becomes empty.
        _signatures = string.IsNullOrWhiteSpace(identityId) ||
                      !_session.Capabilities.CanUseSignatures
            ? []
            : await _session.GetSignaturesAsync(identityId, cancellationToken) ?? [];
    }

    private void RefreshPresentationOnDispatcher()
    {
        // On the UI thread the redraw runs immediately; from any other thread it is queued with
        // BeginInvoke, so the caller is not blocked.
        if (_view.Dispatcher.CheckAccess())
        {
            RefreshPresentation();
            return;
        }
        _view.Dispatcher.BeginInvoke(RefreshPresentation);
    }

    private void RefreshPresentation()
    {
        // Queued redraws can arrive after dispose, and they stop here.
        if (Volatile.Read(ref _disposed) != 0)
        {
            return;
        }

        var snapshot = Workspace.CreateSnapshot();
        // Subject and plain text are written only when they differ, so a redraw does not rewrite
        // text the user is editing when it already matches.
        if (!string.Equals(_view.Subject, snapshot.Subject, StringComparison.Ordinal))
        {
            _view.SetSubject(snapshot.Subject);
        }
        if (!string.Equals(
            _view.PlainTextBody,
            snapshot.PlainTextBody,
            StringComparison.Ordinal))
        {
            _view.SetPlainTextBody(snapshot.PlainTextBody);
        }
        // The label is "DisplayName, Address", or just the address when the display name is blank.
        _view.SetIdentities(
            _identities.Select(identity => new EmailComposerIdentityDisplayItem(
                identity.IdentityId,
                identity.DisplayName,
                identity.Address,
                string.IsNullOrWhiteSpace(identity.DisplayName)
                    ? identity.Address
                    : identity.DisplayName + ", " + identity.Address)),
            snapshot.SenderIdentityId);
        // Every recipient field is set, so a field emptied by undo is cleared in the view as well.
        foreach (var field in Enum.GetValues<EmailRecipientField>())
        {
            _view.SetRecipients(
                field,
                snapshot.GetRecipients(field).Select(CreateRecipientDisplay));
        }
        // The detail reads like "12.0 KB · image/png · inline", and the second string repeats
        // name, size and type separated by commas.
        _view.SetAttachments(snapshot.Attachments.Select(attachment =>
            new EmailComposerAttachmentDisplayItem(
                attachment.AttachmentId,
                attachment.FileName,
                FormatBytes(attachment.Length) +
                    " · " + attachment.ContentType +
                    (attachment.IsInline ? " · inline" : string.Empty),
                $"{attachment.FileName}, {FormatBytes(attachment.Length)}, {attachment.ContentType}",
                false)));
        // A "No signature" entry with an empty id is placed first. ApplySignatureSelectionAsync
        // treats a blank id as removal and skips the availability check for it.
        _view.SetSignatures(
            new[] { new EmailComposerChoiceDisplayItem(string.Empty, "No signature") }
            .Concat(_signatures.Select(signature =>
                new EmailComposerChoiceDisplayItem(
                    signature.SignatureId,
                    signature.DisplayName))),
            snapshot.SignatureId);
        // The choice ids are the lower-cased enum names, which View_ImportanceChanged maps back.
        _view.SetImportanceOptions(
            new[]
            {
                new EmailComposerChoiceDisplayItem("normal", "Normal"),
                new EmailComposerChoiceDisplayItem("high", "High"),
                new EmailComposerChoiceDisplayItem("low", "Low")
            },
            snapshot.Importance.ToString().ToLowerInvariant());
        _view.SetSensitivity(snapshot.Sensitivity);
        _view.SetScheduledTime(snapshot.RequestedSendAt);
        var validation = Workspace.ValidateForDelivery();
        // Sending is enabled only when the host can send and the draft validates. The first
        // validation issue, if any, is passed as the explanation.
        _view.SetSendEnabled(
            _session.Capabilities.CanSend && validation.CanDeliver,
            validation.Issues.FirstOrDefault()?.Message);
        ApplyWorkspaceStateToView();
        RaiseStateChanged();
    }

    private void ApplyWorkspaceStateToView()
    {
        // Persistence states not listed here leave the current status text unchanged.
        switch (Workspace.PersistenceState)
        {
            case EmailDraftPersistenceState.Saving:
                _view.SetStatus("Saving draft…");
                break;
            case EmailDraftPersistenceState.Saved:
                _view.SetStatus("Saved", "Your latest changes are durable.");
                break;
            case EmailDraftPersistenceState.Modified:
                _view.SetStatus("Draft changed", "Autosave is waiting quietly.");
                break;
            case EmailDraftPersistenceState.SaveFailed:
                _view.SetStatus(
                    "Draft not saved",
                    "Your changes remain open.",
                    isAdvisory: true);
                break;
            case EmailDraftPersistenceState.Conflict:
                _view.SetStatus(
                    "Draft changed elsewhere",
                    "Ixberex Mail must resolve the draft revision.",
                    isAdvisory: true);
                break;
        }

        switch (Workspace.TerminalState)
        {
            case EmailDraftTerminalState.Sent:
            case EmailDraftTerminalState.Scheduled:
            case EmailDraftTerminalState.Discarded:
                _view.SetTerminalState(Workspace.TerminalState);
                break;
            default:
                // Non-terminal states keep the view busy while the controller is busy or the draft
                // is sending, scheduling or discarding.
                _view.SetBusy(_busy || Workspace.TerminalState is
                    EmailDraftTerminalState.Sending or
                    EmailDraftTerminalState.Scheduling or
                    EmailDraftTerminalState.Discarding);
                break;
        }
    }

    private static EmailComposerRecipientDisplayItem CreateRecipientDisplay(
        EmailRecipientToken recipient)
    {
        // The canonical address is preferred over the typed text when the token has one.
        var raw = recipient.CanonicalAddress ?? recipient.RawText;
        var displayName = string.Empty;
        var address = raw;
        // Text with a display name and an address splits into both parts. Text that does not parse
        // keeps an empty name and uses the raw text as the address.
        if (MimeKit.MailboxAddress.TryParse(raw, out var parsed) && parsed is not null)
        {
            displayName = parsed.Name ?? string.Empty;
            address = parsed.Address;
        }

        // Validity uses a separate strict list parse that must yield at least one address, and it
        // caps group nesting at 32 levels.
        var parserOptions = new MimeKit.ParserOptions
        {
            AddressParserComplianceMode = MimeKit.RfcComplianceMode.Strict,
            MaxAddressGroupDepth = 32
        };
        var isValid = MimeKit.InternetAddressList.TryParse(
            parserOptions,
            raw,
            out var parsedAddresses) && parsedAddresses is { Count: > 0 };

        // Invalid tokens carry a hint telling the user to finish the recipient before delivery.
        return new EmailComposerRecipientDisplayItem(
            recipient.TokenId,
            displayName,
            address,
            string.IsNullOrWhiteSpace(displayName)
                ? address
                : displayName + ", " + address,
            isValid,
            isValid ? null : "Finish this recipient before delivery");
    }

    private async Task ApplyActionResultAsync(EmailComposerActionResult result)
    {
        await _view.Dispatcher.InvokeAsync(() =>
        {
            // The view is redrawn before the status, so terminal states and the send button
            // reflect the action's outcome first.
            RefreshPresentation();
            switch (result.Status)
            {
                case EmailComposerActionStatus.Completed:
                    _view.SetValidationMessage(null);
                    _view.SetStatus(result.Message ?? "Done");
                    break;
                case EmailComposerActionStatus.ConfirmationRequired:
                    _view.SetValidationMessage(result.Message);
                    _view.SetStatus("Confirmation needed", result.Message, isAdvisory: true);
                    break;
                case EmailComposerActionStatus.ValidationFailed:
                    // Without a message, the validation issue messages are joined with single
                    // spaces.
                    var message = result.Message ?? string.Join(
                        " ",
                        result.ValidationIssues.Select(issue => issue.Message));
                    _view.SetValidationMessage(message);
                    _view.SetStatus("Message needs attention", message, isAdvisory: true);
                    break;
                case EmailComposerActionStatus.Unavailable:
                case EmailComposerActionStatus.MovedOut:
                case EmailComposerActionStatus.Canceled:
                case EmailComposerActionStatus.Failed:
                    // Every non-success status shows the same advisory title with the result's
                    // message; only Failed also sets the validation message.
                    _view.SetStatus("Draft remains open", result.Message, isAdvisory: true);
                    if (result.Status == EmailComposerActionStatus.Failed)
                    {
                        _view.SetValidationMessage(result.Message);
                    }
                    break;
            }
        });
    }

    private Task SetBusyOnDispatcherAsync(bool busy, string? message = null)
    {
        return _view.Dispatcher.InvokeAsync(() =>
        {
            // _busy is written on the dispatcher, where ApplyWorkspaceStateToView reads it.
            _busy = busy;
            _view.SetBusy(busy, message);
        }).Task;
    }

    private Task RunOnDispatcherAsync(Func<Task> action)
    {
        // On the UI thread the action runs inline. Otherwise Unwrap makes the returned task finish
        // when the async work finishes, not when it was merely started.
        return _view.Dispatcher.CheckAccess()
            ? action()
            : _view.Dispatcher.InvokeAsync(action).Task.Unwrap();
    }

    private Task<T> RunOnDispatcherAsync<T>(Func<Task<T>> action)
    {
        return _view.Dispatcher.CheckAccess()
            ? action()
            : _view.Dispatcher.InvokeAsync(action).Task.Unwrap();
    }

    private void RaiseStateChanged()
    {
        // Each event carries a fresh snapshot of identity, generation and flags, so handlers do
        // not need to read the controller back.
        var snapshot = new EmailComposerControllerStateChangedEventArgs(
            Workspace.DraftId,
            Workspace.Generation,
            Workspace.PersistenceState,
            Workspace.TerminalState,
            _surfaceSyncRequired,
            Workspace.HasUnacknowledgedChanges);
        StateChanged?.Invoke(this, snapshot);
    }

    private void Workspace_Changed(object? sender, EmailDraftWorkspaceChangedEventArgs args)
    {
        // Draft changes can be raised from any thread, so the redraw goes through the dispatcher
        // helper.
        RefreshPresentationOnDispatcher();
    }

    private void Session_Notice(
        object? sender,
        EmailComposerSessionNoticeEventArgs args)
    {
        _view.Dispatcher.BeginInvoke(() =>
        {
            _view.SetStatus("Draft remains open", args.Message, isAdvisory: true);
        });
    }

    private void HtmlController_StateChanged(object? sender, EventArgs args)
    {
        QueueBodySynchronization();
    }

    private void HtmlController_FindRequested(object? sender, EventArgs args)
    {
        FindRequested?.Invoke(this, EventArgs.Empty);
    }

    private void HtmlController_SaveRequested(object? sender, EventArgs args)
    {
        // A save request from the editor takes the same path as the toolbar's save, under the
        // lifetime token.
        ObserveFailures(SaveDraftAsync(_lifetime.Token));
    }

    private void View_FindRequested(object? sender, EventArgs args)
    {
        FindRequested?.Invoke(this, EventArgs.Empty);
    }

    private void View_SubjectChanged(object? sender, EmailComposerTextChangedEventArgs args)
    {
        // A subject rejected by the draft shows its message in the view instead of throwing
        // through the event.
        try
        {
            Workspace.SetSubject(args.Value, "subject-typing");
            _view.SetValidationMessage(null);
        }
        catch (ArgumentException exception)
        {
            _view.SetValidationMessage(exception.Message);
        }
    }

    private void View_PlainTextBodyChanged(
        object? sender,
        EmailComposerTextChangedEventArgs args)
    {
        try
        {
            // The flag is cleared before the write, so even a rejected plain edit permanently
            // stops automatic regeneration.
            _plainTextIsAutomatic = false;
            Workspace.SetPlainTextBody(args.Value, "plain-body-typing");
            _view.SetValidationMessage(null);
        }
        catch (ArgumentException exception)
        {
            _view.SetValidationMessage(exception.Message);
        }
    }

    private void View_RecipientEntryCommitted(
        object? sender,
        EmailComposerRecipientEntryEventArgs args)
    {
        try
        {
            // The token stores the raw entry for its lane; CreateRecipientDisplay decides during
            // redraws whether it is a valid address.
            Workspace.AddRecipient(
                EmailRecipientToken.CreateRaw(args.Lane, args.Value),
                "recipient-add");
            _view.SetValidationMessage(null);
        }
        catch (ArgumentException exception)
        {
            _view.SetValidationMessage(exception.Message);
        }
    }

    private void View_RecipientRemoved(
        object? sender,
        EmailComposerRecipientRemovedEventArgs args)
    {
        // Unlike the other edit handlers, a failure here is not caught and reaches the view that
        // raised the event.
        Workspace.RemoveRecipient(args.TokenId, "recipient-remove");
    }

    private void View_IdentityChanged(
        object? sender,
        EmailComposerSelectionChangedEventArgs args)
    {
        ObserveFailures(ChangeIdentityAsync(args.Id));
    }

    private async Task ChangeIdentityAsync(string? identityId)
    {
        await SetBusyOnDispatcherAsync(true, "Changing sending identity…");
        try
        {
            // Signatures belong to an identity, so the current one is removed first. If removal
            // left a signature in place, the identity is not changed.
            if (Workspace.CreateSnapshot().SignatureId is not null)
            {
                await ApplySignatureSelectionAsync(null);
                if (Workspace.CreateSnapshot().SignatureId is not null)
                {
                    return;
                }
            }

            // The sender is written before signatures are fetched, which lets
            // ReloadSignaturesAsync detect that a newer selection has overtaken it.
            Workspace.SetSenderIdentity(identityId, "sender-identity");
            await ReloadSignaturesAsync(identityId);
            RefreshPresentationOnDispatcher();
        }
        finally
        {
            await SetBusyOnDispatcherAsync(false);
        }
    }

    private async Task ReloadSignaturesAsync(string? identityId)
    {
        // Uses the lifetime token, so dispose abandons a slow signature query.
        var signatures = string.IsNullOrWhiteSpace(identityId) ||
                         !_session.Capabilities.CanUseSignatures
            ? []
            : await _session.GetSignaturesAsync(identityId, _lifetime.Token) ?? [];
        if (!string.Equals(
            Workspace.CreateSnapshot().SenderIdentityId,
            identityId,
            StringComparison.Ordinal))
        {
            // An older signature query must not replace the menu for a newer
            // identity selection.
            return;
        }

        _signatures = signatures;
        RefreshPresentationOnDispatcher();
    }

    private void View_SignatureChanged(
        object? sender,
        EmailComposerSelectionChangedEventArgs args)
    {
        ObserveFailures(ApplySignatureSelectionAsync(args.Id));
    }

    private async Task ApplySignatureSelectionAsync(string? signatureId)
    {
        await SetBusyOnDispatcherAsync(true, "Applying signature…");
        try
        {
            // All editing runs synchronously on the dispatcher. Any exception rolls nothing into
            // the draft unless SetBodiesAndSignature succeeded.
            await RunOnDispatcherAsync(() =>
            {
                var before = Workspace.CreateSnapshot();
                // The previous signature's plain text is needed to strip it from a plain body the
                // user authored.
                var previous = _signatures.FirstOrDefault(
                    signature => string.Equals(
                        signature.SignatureId,
                        before.SignatureId,
                        StringComparison.Ordinal));
                var selected = _signatures.FirstOrDefault(signature =>
                    string.Equals(
                        signature.SignatureId,
                        signatureId,
                        StringComparison.Ordinal));
                // A blank id means remove the signature; any other id must still be in the current
                // identity's list.
                if (!string.IsNullOrWhiteSpace(signatureId) && selected is null)
                {
                    throw new InvalidOperationException(
                        "That signature is no longer available for this identity.");
                }

                var html = _htmlWorkspace.GetEditableSource();
                // Without an unambiguous body span there is no safe place to put the signature, so
                // the change is refused.
                if (!_htmlWorkspace.SourceMap.TryGetBodyContentSpan(out var body))
                {
                    throw new InvalidOperationException(
                        "The email body boundary is ambiguous. Switch to HTML and correct the document before changing its signature.");
                }

                var bodyContent = html.Substring(body.Start, body.Length);
                // Every marked block is removed, not only the first, so stray duplicate signatures
                // are cleared too.
                bodyContent = RemoveSignatureBlocks(bodyContent);
                if (selected is not null)
                {
                    if (selected.Html.Contains(SignatureStartMarker, StringComparison.Ordinal) ||
                        selected.Html.Contains(SignatureEndMarker, StringComparison.Ordinal))
                    {
                        throw new InvalidOperationException(
                            "The selected signature contains reserved composer markers.");
                    }
                    // Trailing whitespace is trimmed so repeated swaps do not pile up blank lines.
                    // For example, a body "Hi" followed by blank lines becomes "Hi", then newline,
                    // start marker, newline, signature, newline, end marker, newline.
                    var trimmedBodyContent = bodyContent.TrimEnd();
                    bodyContent = $"{trimmedBodyContent}{Environment.NewLine}{SignatureStartMarker}{Environment.NewLine}{selected.Html}{Environment.NewLine}{SignatureEndMarker}{Environment.NewLine}";
                }

                // Only the body content is spliced; the head and the text outside the body span
                // are kept as they were.
                var replacement = html[..body.Start] + bodyContent + html[body.End..];
                // The assembled document must pass the authoring policy before either copy is
                // touched.
                if (!EmailHtmlAuthoringPolicy.IsSafe(replacement, out var safetyMessage))
                {
                    throw new InvalidOperationException(safetyMessage);
                }

                _suppressBodyState = true;
                try
                {
                    _htmlWorkspace.ReplaceSource(replacement);
                    // An automatic plain body is projected from the new HTML. An authored one has
                    // its trailing signature swapped by ReplacePlainTextSignature.
                    var plainReplacement = _plainTextIsAutomatic
                        ? CreatePlainTextProjection(replacement)
                        : ReplacePlainTextSignature(
                            before.PlainTextBody,
                            previous?.PlainText,
                            selected?.PlainText);
                    try
                    {
                        // Both bodies and the signature id are written in one draft call.
                        Workspace.SetBodiesAndSignature(
                            replacement,
                            plainReplacement,
                            selected?.SignatureId,
                            "signature");
                    }
                    catch
                    {
                        // If the draft rejects the write, the editor source is restored, so the
                        // editor and the draft keep the same HTML.
                        _htmlWorkspace.ReplaceSource(html);
                        throw;
                    }
                    _view.SetPlainTextBody(plainReplacement);
                    _htmlController.SetMode(_htmlController.Mode);
                }
                finally
                {
                    _suppressBodyState = false;
                }
                // The lambda has no awaits, so it returns a completed task to fit
                // RunOnDispatcherAsync.
                return Task.CompletedTask;
            });
        }
        catch (Exception exception) when (
            exception is InvalidOperationException or
            System.Xml.XmlException or
            ArgumentException)
        {
            await _view.Dispatcher.InvokeAsync(() =>
            {
                RefreshPresentation();
                _view.SetValidationMessage(exception.Message);
                _view.SetStatus(
                    "Signature was not changed",
                    exception.Message,
                    isAdvisory: true);
            });
        }
        finally
        {
            await SetBusyOnDispatcherAsync(false);
        }
    }

    private void View_ImportanceChanged(
        object? sender,
        EmailComposerSelectionChangedEventArgs args)
    {
        // Matching is case-insensitive; null or unknown ids fall back to Normal.
        var importance = args.Id?.ToLowerInvariant() switch
        {
            "high" => EmailDraftImportance.High,
            "low" => EmailDraftImportance.Low,
            _ => EmailDraftImportance.Normal
        };
        Workspace.SetImportance(importance, "importance");
    }

    private void View_SensitivityChanged(
        object? sender,
        EmailComposerSelectionChangedEventArgs args)
    {
        // Same mapping scheme as importance: null or unknown ids fall back to Normal.
        var sensitivity = args.Id?.ToLowerInvariant() switch
        {
            "personal" => EmailDraftSensitivity.Personal,
            "private" => EmailDraftSensitivity.Private,
            "confidential" => EmailDraftSensitivity.Confidential,
            _ => EmailDraftSensitivity.Normal
        };
        Workspace.SetSensitivity(sensitivity, "sensitivity");
    }

    private void View_BodyModeChanged(
        object? sender,
        EmailComposerBodyModeChangedEventArgs args)
    {
        ObserveFailures(ChangeBodyModeAsync(args.Mode));
    }

    private async Task ChangeBodyModeAsync(EmailComposerBodyMode mode)
    {
        await SetBusyOnDispatcherAsync(true, "Switching body view…");
        try
        {
            // A switch to plain text syncs first, so the plain body in the view matches the latest
            // HTML before it is shown.
            if (mode == EmailComposerBodyMode.PlainText)
            {
                await SynchronizeBodyAsync(_lifetime.Token);
                _view.ApplyBodyMode(EmailComposerBodyMode.PlainText, allowLossy: true);
            }
            else
            {
                // HTML mode maps to the editor's Write mode, and Visual maps to Visual.
                _htmlController.SetMode(mode == EmailComposerBodyMode.Html
                    ? EditorMode.Write
                    : EditorMode.Visual);
                _view.ApplyBodyMode(mode, allowLossy: true);
            }
            _view.SetValidationMessage(null);
        }
        catch (Exception exception) when (exception is InvalidOperationException or
                                         System.IO.InvalidDataException or
                                         ArgumentException)
        {
            // On failure the view is put back to whatever mode the editor is actually in.
            var restoredMode = _htmlController.Mode == EditorMode.Visual
                ? EmailComposerBodyMode.Visual
                : EmailComposerBodyMode.Html;
            _view.ApplyBodyMode(restoredMode, allowLossy: false);
            _view.SetValidationMessage(exception.Message);
        }
        finally
        {
            await SetBusyOnDispatcherAsync(false);
        }
    }

    private void View_FormattingRequested(
        object? sender,
        EmailComposerFormattingEventArgs args)
    {
        // An unmapped command throws out of the event handler; it is not turned into a validation
        // message.
        var command = args.Command switch
        {
            EmailComposerFormattingCommand.Bold => HtmlVisualFormattingCommand.Bold,
            EmailComposerFormattingCommand.Italic => HtmlVisualFormattingCommand.Italic,
            EmailComposerFormattingCommand.Link => HtmlVisualFormattingCommand.Link,
            EmailComposerFormattingCommand.BulletedList => HtmlVisualFormattingCommand.BulletedList,
            EmailComposerFormattingCommand.NumberedList => HtmlVisualFormattingCommand.NumberedList,
            _ => throw new ArgumentOutOfRangeException(nameof(args))
        };
        if (!_htmlController.ExecuteVisualFormatting(command, args.Value))
        {
            // A rejected link gets the address-format hint; any other rejected command is blamed
            // on the body not being an active Visual body.
            _view.SetValidationMessage(command == HtmlVisualFormattingCommand.Link
                ? "Enter an absolute http, https, or mailto address."
                : "Formatting is available in an active Visual body.");
        }
    }

    private void View_SaveDraftRequested(object? sender, EventArgs args)
    {
        // The action handlers below start async work under the lifetime token and leave error
        // reporting to ObserveFailures.
        ObserveFailures(SaveDraftAsync(_lifetime.Token));
    }

    private void View_SendRequested(object? sender, EventArgs args)
    {
        ObserveFailures(SendAsync(_lifetime.Token));
    }

    private void View_ScheduleRequested(
        object? sender,
        EmailComposerScheduleRequestedEventArgs args)
    {
        ObserveFailures(ScheduleAsync(args.ScheduledAt, _lifetime.Token));
    }

    private void View_PopOutRequested(object? sender, EventArgs args)
    {
        ObserveFailures(PopOutAsync(_lifetime.Token));
    }

    private void View_DiscardRequested(object? sender, EventArgs args)
    {
        ObserveFailures(DiscardAsync(_lifetime.Token));
    }

    private void View_AddAttachmentRequested(object? sender, EventArgs args)
    {
        ObserveFailures(AddAttachmentsAsync(inline: false, _lifetime.Token));
    }

    private void View_AddInlineImageRequested(object? sender, EventArgs args)
    {
        ObserveFailures(AddAttachmentsAsync(inline: true, _lifetime.Token));
    }

    private void View_RemoveAttachmentRequested(
        object? sender,
        EmailComposerAttachmentEventArgs args)
    {
        ObserveFailures(RemoveAttachmentAsync(args.AttachmentId, _lifetime.Token));
    }

    private void View_OpenAttachmentRequested(
        object? sender,
        EmailComposerAttachmentEventArgs args)
    {
        ObserveFailures(OpenAttachmentAsync(
            args.AttachmentId,
            EmailAttachmentOpenDisposition.DefaultApplication,
            _lifetime.Token));
    }

    private void ObserveFailures(Task task)
    {
        // The continuation runs only for faulted tasks, on the default scheduler, so view updates
        // are posted back with BeginInvoke.
        task.ContinueWith(completed =>
        {
            // Once the lifetime is cancelled, faults from teardown are dropped instead of being
            // shown on a disposed view.
            if (completed.Exception is null || _lifetime.IsCancellationRequested)
            {
                return;
            }
            // The base exception is used, so an aggregate from Task.Run shows its innermost
            // message.
            var message = completed.Exception.GetBaseException().Message;
            _view.Dispatcher.BeginInvoke(() =>
            {
                // Clears busy, because the failed action's own finally may not have run on the
                // view.
                _view.SetBusy(false);
                _view.SetStatus("Draft remains open", message, isAdvisory: true);
                _view.SetValidationMessage(message);
            });
        }, CancellationToken.None, TaskContinuationOptions.OnlyOnFaulted, TaskScheduler.Default);
    }

    private static string CreatePlainTextProjection(string html)
    {
        // For example, "<p>Hi  there</p><p>Bye</p>" gives "Hi there", a newline, then "Bye". Runs
        // of spaces and tabs on each line collapse to one space.
        var document = new HtmlParser().ParseDocument(html);
        var builder = new System.Text.StringBuilder();
        // Falls back to the root element when the parsed document has no body.
        AppendPlainText(document.Body ?? document.DocumentElement, builder);
        var lines = builder.ToString()
            .Replace("\r\n", "\n", StringComparison.Ordinal)
            .Replace('\r', '\n')
            .Split('\n')
            .Select(line => string.Join(" ", line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)))
            .ToList();
        // Only trailing empty lines are dropped; leading and interior blank lines are kept.
        while (lines.Count > 0 && lines[^1].Length == 0)
        {
            lines.RemoveAt(lines.Count - 1);
        }
        return string.Join(Environment.NewLine, lines);
    }

    private static string RemoveSignatureBlocks(string body)
    {
        // Each pass removes one block from a start marker through its end marker, and the loop
        // repeats until no start marker remains.
        while (true)
        {
            var start = body.IndexOf(SignatureStartMarker, StringComparison.Ordinal);
            if (start < 0)
            {
                return body;
            }
            var end = body.IndexOf(
                SignatureEndMarker,
                start + SignatureStartMarker.Length,
                StringComparison.Ordinal);
            // A start marker without a following end marker stops the signature change. An end
            // marker with no start is left in place.
            if (end < 0)
            {
                throw new InvalidOperationException(
                    "The existing signature marker is incomplete. Correct it in HTML mode before changing signatures.");
            }
            body = body.Remove(start, end + SignatureEndMarker.Length - start);
        }
    }

    private static string ReplacePlainTextSignature(
        string body,
        string? previousSignature,
        string? selectedSignature)
    {
        var result = body;
        // The old signature is removed only if the body still ends with it exactly. If the user
        // edited it, it stays and the new one is appended after it.
        if (!string.IsNullOrEmpty(previousSignature) &&
            result.EndsWith(previousSignature, StringComparison.Ordinal))
        {
            result = result[..^previousSignature.Length].TrimEnd();
        }
        if (string.IsNullOrWhiteSpace(selectedSignature))
        {
            return result;
        }
        // The new signature follows one blank line, or stands alone when nothing else is left. For
        // example, body "Hi" plus signature "S" gives "Hi", a blank line, then "S".
        return string.IsNullOrWhiteSpace(result)
            ? selectedSignature
            : result + Environment.NewLine + Environment.NewLine + selectedSignature;
    }

    private static void AppendPlainText(
        AngleSharp.Dom.INode? node,
        System.Text.StringBuilder builder)
    {
        if (node is null)
        {
            return;
        }
        // Text is appended as it is. Whitespace is normalized later by CreatePlainTextProjection.
        if (node.NodeType == AngleSharp.Dom.NodeType.Text)
        {
            builder.Append(node.TextContent);
            return;
        }
        if (node is AngleSharp.Dom.IElement element && element.LocalName == "br")
        {
            builder.AppendLine();
            return;
        }

        // Comment nodes, including the signature markers, neither match here nor have children, so
        // they add nothing to the text.
        var blockBoundary = node is AngleSharp.Dom.IElement
        {
            LocalName: "p" or "div" or "li" or "h1" or "h2" or "h3" or "h4" or "h5" or "h6" or "tr" or "blockquote"
        };
        foreach (var child in node.ChildNodes)
        {
            AppendPlainText(child, builder);
        }
        // The newline is skipped when one was just written, so nested blocks such as a p inside a
        // div end with a single line break.
        if (blockBoundary && builder.Length > 0 && builder[^1] != '\n')
        {
            builder.AppendLine();
        }
    }

    private static string FormatBytes(long bytes)
    {
        // Uses binary units and the current culture: 1536 gives "1.5 KB", 5242880 gives "5.0 MB".
        if (bytes < 1024) return $"{bytes:N0} B";
        if (bytes < 1024 * 1024) return $"{bytes / 1024.0:N1} KB";
        if (bytes < 1024 * 1024 * 1024) return $"{bytes / (1024.0 * 1024.0):N1} MB";
        return $"{bytes / (1024.0 * 1024.0 * 1024.0):N1} GB";
    }

    private void ThrowIfDisposed()
    {
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
    }
}

/// <summary>
/// Immutable snapshot of the controller's draft identity, revision, persistence and terminal state
/// and its two pending-change flags, raised with StateChanged.
/// </summary>
public sealed class EmailComposerControllerStateChangedEventArgs(
    EmailDraftId draftId,
    long generation,
    EmailDraftPersistenceState persistenceState,
    EmailDraftTerminalState terminalState,
    bool hasUncommittedSurfaceInput,
    bool hasUnpersistedChanges) : EventArgs
{
    public EmailDraftId DraftId { get; } = draftId;
    public long Generation { get; } = generation;
    public EmailDraftPersistenceState PersistenceState { get; } = persistenceState;
    public EmailDraftTerminalState TerminalState { get; } = terminalState;
    public bool HasUncommittedSurfaceInput { get; } = hasUncommittedSurfaceInput;
    public bool HasUnpersistedChanges { get; } = hasUnpersistedChanges;
}
