/*
 * Connects a draft workspace to its host and reports every user action as an
 * EmailComposerActionResult. After Start, each semantic workspace change restarts a one-shot
 * timer. When the timer fires, the autosave is posted to the captured synchronization context and
 * runs FlushAsync, and its failures are raised through Notice. Saves and the creation of terminal
 * requests share a single-slot semaphore, so a send, schedule or discard request is never created
 * while a save is in flight. Host failures become failed receipts applied to the workspace, which
 * is how the workspace leaves its saving or pending state.
 */
namespace Ixberex.Editor.Email.Composer;

/// <summary>
/// Joins one draft workspace to the host: autosave after edits, explicit saves, and the send,
/// schedule, discard, pop-out and attachment operations, each reported as an action result.
/// </summary>
public sealed class EmailComposerSession : IAsyncDisposable
{
    private static readonly TimeSpan DefaultAutoSaveDelay = TimeSpan.FromSeconds(2);

    private readonly IEmailComposerHost _host;
    private readonly TimeSpan _autoSaveDelay;
    private readonly TimeProvider _timeProvider;
    // Saves run one at a time, and a terminal request is only made between saves.
    private readonly SemaphoreSlim _saveGate = new(1, 1);
    /// <summary>
    /// Captured in Start. When it is null, autosave starts directly from the timer callback.
    /// </summary>
    private SynchronizationContext? _context;
    /// <summary>
    /// Created lazily on the first edit and then reused. It always has an infinite period, so each
    /// arming fires once.
    /// </summary>
    private ITimer? _autoSaveTimer;
    private bool _started;
    private bool _disposed;

    public EmailComposerSession(
        EmailDraftWorkspace workspace,
        IEmailComposerHost host,
        TimeSpan? autoSaveDelay = null,
        TimeProvider? timeProvider = null)
    {
        Workspace = workspace ?? throw new ArgumentNullException(nameof(workspace));
        _host = host ?? throw new ArgumentNullException(nameof(host));
        _autoSaveDelay = autoSaveDelay ?? DefaultAutoSaveDelay;
        _timeProvider = timeProvider ?? TimeProvider.System;
    }

    /// <summary>Raised when background work, such as an autosave, did not succeed.</summary>
    public event EventHandler<EmailComposerSessionNoticeEventArgs>? Notice;

    public EmailDraftWorkspace Workspace { get; }
    public EmailComposerHostCapabilities Capabilities => _host.Capabilities;

    /// <summary>Starts autosave; it runs on the synchronization context current at this call.</summary>
    public void Start()
    {
        // Calling Start twice, or after disposal, has no effect, so the Changed handler is
        // attached at most once.
        if (_started || _disposed)
            return;
        _started = true;
        _context = SynchronizationContext.Current;
        Workspace.Changed += Workspace_Changed;
    }

    public async Task FlushAsync(CancellationToken cancellationToken = default)
    {
        // A host that cannot save drafts makes this a no-op rather than an error.
        if (!Capabilities.CanSaveDraft)
            return;
        // Waits behind any running save or any terminal request being created.
        await _saveGate.WaitAsync(cancellationToken);
        try
        {
            // A draft handed to a terminal operation, or one matching its acknowledged revision,
            // has nothing to save.
            if (Workspace.TerminalState != EmailDraftTerminalState.Active || !Workspace.HasUnacknowledgedChanges)
                return;
            var request = Workspace.CreateSaveRequest();
            EmailDraftSaveReceipt receipt;
            try
            {
                receipt = await _host.SaveDraftAsync(request, cancellationToken);
            }
            catch
            {
                // The workspace leaves its saving state only through a receipt.
                Workspace.ApplySaveReceipt(request, new EmailDraftSaveReceipt(Workspace.DraftId, EmailComposerOperationCompletion.Failed));
                throw;
            }
            // The receipt is applied before the outcome is checked, so the workspace records a
            // conflict or failure even when an exception follows.
            Workspace.ApplySaveReceipt(request, receipt);
            // Conflict and every other non-completed result both throw. Autosave turns the
            // exception into a Notice, and PopOutAsync turns it into a failed result.
            if (receipt.Completion == EmailComposerOperationCompletion.Conflict)
                throw new InvalidOperationException("The draft changed elsewhere; Ixberex Mail must resolve the draft revision.");
            if (receipt.Completion != EmailComposerOperationCompletion.Completed)
                throw new InvalidOperationException("Ixberex Mail did not save the draft.");
        }
        finally
        {
            _saveGate.Release();
        }
    }

    public async Task<IReadOnlyList<EmailComposerIdentity>?> GetIdentitiesAsync(CancellationToken cancellationToken = default)
        => await _host.GetIdentitiesAsync(cancellationToken);

    public async Task<IReadOnlyList<EmailComposerSignature>?> GetSignaturesAsync(string identityId, CancellationToken cancellationToken = default)
        => await _host.GetSignaturesAsync(identityId, cancellationToken);

    public async Task<EmailComposerActionResult> SendAsync(CancellationToken cancellationToken = default)
    {
        if (!Capabilities.CanSend)
            return EmailComposerActionResult.Unavailable("This Ixberex Mail host cannot send messages.");
        // Validation issues come back as a result, not an exception, and nothing reaches the host.
        var validation = Workspace.ValidateForDelivery();
        if (!validation.CanDeliver)
            return EmailComposerActionResult.Validation(validation.Issues);
        // The sender is looked up again on the host, so an identity removed since the draft was
        // opened stops the send.
        var sender = await FindSenderAsync(cancellationToken);
        if (sender is null)
            return EmailComposerActionResult.Unavailable("The sending identity is no longer available.");
        // The MIME message is built inside the submit delegate, after the request has been created
        // under the gate, and it is stamped with the current UTC time.
        return await SubmitAsync(
            Workspace.CreateSendRequest,
            request => request.OperationId,
            EmailDraftTerminalState.Sent,
            request => _host.SendAsync(
                request with { Message = request.Snapshot.ToMimeMessage(sender, _timeProvider.GetUtcNow()) },
                cancellationToken),
            "Message sent.");
    }

    public async Task<EmailComposerActionResult> ScheduleAsync(DateTimeOffset sendAt, CancellationToken cancellationToken = default)
    {
        if (!Capabilities.CanSend)
            return EmailComposerActionResult.Unavailable("This Ixberex Mail host cannot send messages.");
        var validation = Workspace.ValidateForDelivery();
        if (!validation.CanDeliver)
            return EmailComposerActionResult.Validation(validation.Issues);
        var sender = await FindSenderAsync(cancellationToken);
        if (sender is null)
            return EmailComposerActionResult.Unavailable("The sending identity is no longer available.");
        // For scheduling, the message is dated with the requested send time instead of the current
        // time.
        return await SubmitAsync(
            () => Workspace.CreateScheduleRequest(sendAt),
            request => request.OperationId,
            EmailDraftTerminalState.Scheduled,
            request => _host.ScheduleAsync(
                request with { Message = request.Snapshot.ToMimeMessage(sender, request.SendAt) },
                cancellationToken),
            "Message scheduled.");
    }

    /// <summary>
    /// Discarding needs no validation or sender and is not gated by CanSend.
    /// </summary>
    public Task<EmailComposerActionResult> DiscardAsync(CancellationToken cancellationToken = default)
        => SubmitAsync(
            Workspace.CreateDiscardRequest,
            request => request.OperationId,
            EmailDraftTerminalState.Discarded,
            request => _host.DiscardAsync(request, cancellationToken),
            "Draft discarded.");

    public async Task<EmailComposerActionResult> PopOutAsync(CancellationToken cancellationToken = default)
    {
        // Only InvalidOperationException is turned into a result. Host exceptions and cancellation
        // propagate, and then no pop-out is requested.
        try
        {
            // The new window opens the saved draft, so the latest edits are saved first.
            await FlushAsync(cancellationToken);
        }
        catch (InvalidOperationException exception)
        {
            return EmailComposerActionResult.Failed(exception.Message);
        }
        await _host.PopOutAsync(new EmailComposerPopOutRequest(Workspace.DraftId, Workspace.Generation), cancellationToken);
        return EmailComposerActionResult.Completed("The draft continues in a separate window.");
    }

    public async Task<EmailComposerActionResult> AddAttachmentsAsync(bool inline, CancellationToken cancellationToken = default)
    {
        // A null or empty pick is reported as a cancellation, not an error.
        var picks = await _host.PickAttachmentsAsync(new EmailAttachmentPickRequest(Workspace.DraftId, inline), cancellationToken);
        if (picks is null || picks.Count == 0)
            return EmailComposerActionResult.Canceled("No file was chosen.");
        // The limits are checked on the picked sizes before the host copies anything.
        var current = Workspace.CreateSnapshot().Attachments;
        // Checks run in order and the first failure is reported: count, then any single file, then
        // the total including existing attachments. Example: with 3 attached and 2 picked, the
        // count test compares 5 with MaximumAttachmentCount.
        var limit =
            current.Count + picks.Count > EmailComposerSafetyLimits.MaximumAttachmentCount
                ? $"A message can carry at most {EmailComposerSafetyLimits.MaximumAttachmentCount:N0} attachments."
            : picks.Any(pick => pick.Length > EmailComposerSafetyLimits.MaximumSingleAttachmentBytes)
                ? "One of the files is larger than a single attachment may be."
            : current.Sum(attachment => attachment.Length) + picks.Sum(pick => pick.Length) > EmailComposerSafetyLimits.MaximumTotalAttachmentBytes
                ? "The attachments together would be larger than a message may carry."
            : null;
        if (limit is not null)
            return EmailComposerActionResult.Validation([new EmailDeliveryIssue("AttachmentLimit", limit)], limit);
        // The workspace gains the staged attachments the host returns, not the raw picks.
        var staged = await _host.StageAttachmentsAsync(new EmailAttachmentStageRequest(Workspace.DraftId, picks, inline), cancellationToken);
        Workspace.AddAttachments(staged);
        return EmailComposerActionResult.Completed(staged.Count == 1 ? "Attachment added." : $"{staged.Count} attachments added.");
    }

    public async Task<EmailComposerActionResult> RemoveAttachmentAsync(string attachmentId, CancellationToken cancellationToken = default)
    {
        // The attachment is looked up by ordinal id in a fresh snapshot, so a stale id gives a
        // failure result.
        var attachment = FindAttachment(attachmentId);
        if (attachment is null)
            return EmailComposerActionResult.Failed("That attachment is no longer in the draft.");
        // The host removes the attachment first. The workspace drops it only after a completed
        // receipt, so a failed removal leaves the draft unchanged.
        var receipt = await _host.RemoveAttachmentAsync(Workspace.DraftId, attachment, cancellationToken);
        if (receipt.Completion != EmailComposerOperationCompletion.Completed)
            return EmailComposerActionResult.Failed(receipt.Message ?? "Ixberex Mail did not remove the attachment.");
        Workspace.RemoveAttachment(attachment.AttachmentId);
        return EmailComposerActionResult.Completed("Attachment removed.");
    }

    public async Task<EmailComposerActionResult> OpenAttachmentAsync(
        string attachmentId,
        EmailAttachmentOpenDisposition disposition,
        CancellationToken cancellationToken = default)
    {
        var attachment = FindAttachment(attachmentId);
        if (attachment is null)
            return EmailComposerActionResult.Failed("That attachment is no longer in the draft.");
        var receipt = await _host.OpenAttachmentAsync(
            new EmailAttachmentOpenRequest(Workspace.DraftId, attachment, disposition),
            cancellationToken);
        return receipt.Completion == EmailComposerOperationCompletion.Completed
            ? EmailComposerActionResult.Completed(receipt.Message)
            : EmailComposerActionResult.Failed(receipt.Message ?? "Ixberex Mail could not open the attachment.");
    }

    public ValueTask DisposeAsync()
    {
        // Only the event subscription and the timer are released. An autosave that was already
        // posted may still run, and its exceptions are then no longer raised as notices.
        _disposed = true;
        Workspace.Changed -= Workspace_Changed;
        _autoSaveTimer?.Dispose();
        return ValueTask.CompletedTask;
    }

    /// <summary>
    /// Makes the terminal request between saves, hands it to the host, and applies the host's
    /// receipt. When the host fails, a failed receipt returns the draft to Active.
    /// </summary>
    private async Task<EmailComposerActionResult> SubmitAsync<TRequest>(
        Func<TRequest> createRequest,
        Func<TRequest, EmailComposerOperationId> operationId,
        EmailDraftTerminalState terminalState,
        Func<TRequest, ValueTask<EmailDraftTerminalReceipt>> submit,
        string completedMessage)
    {
        TRequest request;
        // The gate is held only while the request is created, so a terminal request cannot start
        // in the middle of a save. Submission itself runs outside the gate.
        await _saveGate.WaitAsync();
        try
        {
            request = createRequest();
        }
        catch (Exception exception) when (exception is InvalidOperationException or ArgumentException)
        {
            // An invalid-state or argument error from the workspace becomes a failed result; other
            // exceptions propagate.
            return EmailComposerActionResult.Failed(exception.Message);
        }
        finally
        {
            _saveGate.Release();
        }
        // Any pending autosave is disarmed, so the timer does not try to save a draft already
        // handed to the host.
        _autoSaveTimer?.Change(Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
        // This fingerprint of the content at submission time is passed to ApplyTerminalReceipt
        // along with whichever receipt comes back.
        var fingerprint = Workspace.CreateSnapshot().Fingerprint;
        EmailDraftTerminalReceipt receipt;
        try
        {
            receipt = await submit(request);
        }
        catch (Exception exception)
        {
            // The exception message becomes the result, and the exception itself, including a
            // cancellation, is not rethrown.
            Workspace.ApplyTerminalReceipt(fingerprint, new EmailDraftTerminalReceipt(
                operationId(request), Workspace.DraftId, terminalState,
                EmailComposerOperationCompletion.Failed, _timeProvider.GetUtcNow()));
            return EmailComposerActionResult.Failed(exception.Message);
        }
        Workspace.ApplyTerminalReceipt(fingerprint, receipt);
        // A non-completed receipt is still applied, and the failure result carries it for the
        // caller.
        return receipt.Completion == EmailComposerOperationCompletion.Completed
            ? EmailComposerActionResult.Completed(receipt.Message ?? completedMessage, receipt)
            : EmailComposerActionResult.Failed(receipt.Message ?? "Ixberex Mail did not complete the request; the draft remains open.", receipt);
    }

    private async Task<EmailComposerIdentity?> FindSenderAsync(CancellationToken cancellationToken)
    {
        var senderId = Workspace.CreateSnapshot().SenderIdentityId;
        var identities = await _host.GetIdentitiesAsync(cancellationToken);
        // Identity ids are compared ordinally, and no match yields null.
        return identities.FirstOrDefault(identity => string.Equals(identity.IdentityId, senderId, StringComparison.Ordinal));
    }

    private EmailDraftAttachment? FindAttachment(string attachmentId)
        => Workspace.CreateSnapshot().Attachments.FirstOrDefault(attachment =>
            string.Equals(attachment.AttachmentId, attachmentId, StringComparison.Ordinal));

    private void Workspace_Changed(object? sender, EmailDraftWorkspaceChangedEventArgs args)
    {
        // Non-semantic changes, and drafts that have left Active, schedule nothing.
        if (!args.SemanticChange || args.TerminalState != EmailDraftTerminalState.Active || !Capabilities.CanSaveDraft)
            return;
        // Each edit restarts the delay, so a burst of typing is saved once, after it ends.
        _autoSaveTimer ??= _timeProvider.CreateTimer(_ => PostAutoSave(), null, Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
        _autoSaveTimer.Change(_autoSaveDelay, Timeout.InfiniteTimeSpan);
    }

    private void PostAutoSave()
    {
        // Without a captured context the autosave starts on the timer's thread; otherwise it is
        // posted so it runs where Start was called.
        if (_context is null)
            _ = AutoSaveAsync();
        else
            _context.Post(_ => _ = AutoSaveAsync(), null);
    }

    private async Task AutoSaveAsync()
    {
        try
        {
            // No cancellation token is passed, so a started autosave runs to completion.
            await FlushAsync();
        }
        catch (Exception exception) when (!_disposed)
        {
            Notice?.Invoke(this, new EmailComposerSessionNoticeEventArgs(
                Workspace.DraftId, Workspace.Generation, EmailComposerActionStatus.Failed, exception.Message));
        }
    }
}
