/*
 * Drives the email composer through two objects. EmailDraftWorkspace holds the draft's state and
 * takes the edits. EmailComposerSession carries that state to an IEmailComposerHost when
 * FlushAsync, SendAsync or AddAttachmentsAsync is called. The workspace is always built first and
 * passed to the session. The private Host fake keeps the last saved snapshot, the sent MimeMessage
 * and a revision counter, which lets the tests check saving, validation before send, attachment
 * limits, the end of a draft after sending, revision conflicts and draft id parsing.
 */
using Ixberex.Editor.Email.Composer;
using MimeKit;

namespace CalleVia.Tests;

public sealed class EmailComposerTests
{
    /// <summary>
    /// Two attachments of this size are accepted together, and the test expects the workspace to
    /// refuse any further attachment after them, even one of a single byte.
    /// </summary>
    private const long GiB = 1024L * 1024 * 1024;

    [Fact]
    public async Task SeededDraftTakesFieldsAndSavesThroughHost()
    {
        var host = new Host();
        var workspace = new EmailDraftWorkspace(new EmailDraftSeed { SenderIdentityId = "me" });
        var session = new EmailComposerSession(workspace, host);

        workspace.AddRecipient(EmailRecipientToken.CreateRaw(EmailRecipientField.To, "ann@example.com"));
        workspace.SetSubject("Plans");
        workspace.SetPlainTextBody("See you at ten.");
        // Editing the workspace saves nothing by itself: the state stays NeverSaved until the
        // session flushes.
        Assert.Equal(EmailDraftPersistenceState.NeverSaved, workspace.PersistenceState);
        // The first flush expects a null revision, which matches the Host's initial null Revision,
        // so the save completes and the Host issues "rev1".
        await session.FlushAsync();

        Assert.Equal(("Plans", "See you at ten.", "ann@example.com"),
            (host.Saved!.Subject, host.Saved.PlainTextBody, Assert.Single(host.Saved.GetRecipients(EmailRecipientField.To)).RawText));
        Assert.Equal(EmailDraftPersistenceState.Saved, workspace.PersistenceState);
        // The workspace takes the revision from the save receipt and clears its
        // unacknowledged-changes flag.
        Assert.Equal(host.Revision, workspace.AcknowledgedHostRevision);
        Assert.False(workspace.HasUnacknowledgedChanges);
    }

    [Fact]
    public async Task ValidationReportsMissingRecipientAndAttachmentLimits()
    {
        var host = new Host();
        var workspace = new EmailDraftWorkspace(new EmailDraftSeed { SenderIdentityId = "me" });
        var session = new EmailComposerSession(workspace, host);

        // With no recipient, validation reports exactly one issue. An empty subject and an empty
        // body add none.
        var issue = Assert.Single(workspace.ValidateForDelivery().Issues);
        Assert.Equal("RecipientRequired", issue.Code);
        // A draft that fails validation comes back as a status instead of an exception, and the
        // Host's SendAsync is never called.
        var send = await session.SendAsync();
        Assert.Equal(EmailComposerActionStatus.ValidationFailed, send.Status);
        Assert.Null(host.Sent);

        // The EmailDraftAttachment constructor checks the single-attachment limit itself, so an
        // oversized attachment cannot even be built.
        Assert.Throws<ArgumentOutOfRangeException>(() => Attachment("big", EmailComposerSafetyLimits.MaximumSingleAttachmentBytes + 1));
        workspace.AddAttachments([Attachment("a", 2 * GiB), Attachment("b", 2 * GiB)]);
        Assert.Throws<ArgumentOutOfRangeException>(() => workspace.AddAttachments([Attachment("c", 1)]));

        // The session refuses the picked file before staging it, so StageCalls stays zero and the
        // draft keeps its two attachments.
        host.Picks = [new EmailAttachmentPick("pick", "c.txt", 1)];
        var add = await session.AddAttachmentsAsync(inline: false);
        Assert.Equal(EmailComposerActionStatus.ValidationFailed, add.Status);
        Assert.Equal(0, host.StageCalls);
        Assert.Equal(2, workspace.CreateSnapshot().Attachments.Count);
    }

    [Fact]
    public async Task SendPassesMimeMessageToHostAndEndsTheDraft()
    {
        var host = new Host();
        // The seed's High importance must appear as MimeKit's MessageImportance.High on the sent
        // message.
        var workspace = new EmailDraftWorkspace(new EmailDraftSeed { SenderIdentityId = "me", Importance = EmailDraftImportance.High });
        var session = new EmailComposerSession(workspace, host);
        // The raw display-name form is parsed into a mailbox, and only its address is checked.
        workspace.AddRecipient(EmailRecipientToken.CreateRaw(EmailRecipientField.To, "Ann <ann@example.com>"));
        workspace.AddRecipient(EmailRecipientToken.CreateRaw(EmailRecipientField.Bcc, "bob@example.com"));
        workspace.SetSubject("Plans");
        workspace.SetPlainTextBody("See you at ten.");

        var result = await session.SendAsync();

        Assert.True(result.Succeeded, result.Message);
        var message = host.Sent!;
        // The From address comes from the "me" identity that the Host's GetIdentitiesAsync
        // returns.
        Assert.Equal("me@example.com", Assert.Single(message.From.Mailboxes).Address);
        Assert.Equal("ann@example.com", Assert.Single(message.To.Mailboxes).Address);
        Assert.Equal("bob@example.com", Assert.Single(message.Bcc.Mailboxes).Address);
        Assert.Equal(("Plans", MessageImportance.High), (message.Subject, message.Importance));
        Assert.Equal("See you at ten.", message.TextBody);
        Assert.Equal(EmailDraftTerminalState.Sent, workspace.TerminalState);
        // Once the draft is Sent, any further edit throws InvalidOperationException.
        Assert.Throws<InvalidOperationException>(() => workspace.SetSubject("Later"));
    }

    [Fact]
    public async Task FailedSendReturnsDraftToActive()
    {
        // FailSend makes the Host throw IOException. The session turns that into a Failed status
        // and leaves the draft Active.
        var host = new Host { FailSend = true };
        var workspace = new EmailDraftWorkspace(new EmailDraftSeed { SenderIdentityId = "me" });
        workspace.AddRecipient(EmailRecipientToken.CreateRaw(EmailRecipientField.To, "ann@example.com"));

        var result = await new EmailComposerSession(workspace, host).SendAsync();

        Assert.Equal(EmailComposerActionStatus.Failed, result.Status);
        Assert.Equal(EmailDraftTerminalState.Active, workspace.TerminalState);
        // This edit would throw if the draft had ended, so it shows the draft is editable again.
        workspace.SetSubject("Retry");
    }

    [Fact]
    public async Task StaleRevisionMeetsConflict()
    {
        var host = new Host();
        var first = new EmailDraftWorkspace(new EmailDraftSeed { SenderIdentityId = "me" });
        first.SetSubject("One");
        // Trace: this flush expects null, matches, and saves as "rev1", which becomes opened. The
        // next flush expects "rev1", matches, and saves "Two" as "rev2".
        await new EmailComposerSession(first, host).FlushAsync();
        var opened = host.Revision!;
        first.SetSubject("Two");
        await new EmailComposerSession(first, host).FlushAsync();

        // This seed claims "rev1" while the Host holds "rev2", so its save receives a Conflict
        // receipt.
        var stale = new EmailDraftWorkspace(new EmailDraftSeed { DraftId = first.DraftId, Subject = "One", AcknowledgedHostRevision = opened });
        stale.SetSubject("Three");
        await Assert.ThrowsAsync<InvalidOperationException>(() => new EmailComposerSession(stale, host).FlushAsync());

        // On conflict the workspace keeps its old revision and the Host keeps the newer subject.
        Assert.Equal(EmailDraftPersistenceState.Conflict, stale.PersistenceState);
        Assert.Equal(opened, stale.AcknowledgedHostRevision);
        Assert.Equal("Two", host.Saved!.Subject);
    }

    [Fact]
    public void DraftIdParsesBackAndRefusesMalformed()
    {
        var id = EmailDraftId.Create();
        // A created id must parse back from its string form to an equal value.
        Assert.Equal(id, EmailDraftId.Parse(id.ToString()));
        Assert.False(EmailDraftId.TryParse("draft_" + new string('a', 42), out _));
        // An otherwise similar string with a trailing '+' is refused as well.
        Assert.False(EmailDraftId.TryParse("draft_" + new string('a', 42) + "+", out _));
        // Swapping the first six characters of a valid value for another prefix makes Parse throw
        // FormatException.
        Assert.Throws<FormatException>(() => EmailDraftId.Parse("note_" + id.Value[6..]));
    }

    /// <summary>
    /// Builds a generic attachment whose token and file name come from the id. The constructor
    /// checks the length.
    /// </summary>
    private static EmailDraftAttachment Attachment(string id, long length)
        => new(id, "token-" + id, id + ".bin", "application/octet-stream", length);

    /// <summary>
    /// An in-memory host that saves only when the expected revision matches and records whatever it
    /// is sent.
    /// </summary>
    private sealed class Host : IEmailComposerHost
    {
        /// <summary>
        /// Counts completed saves to number the revisions "rev1", "rev2" and so on.
        /// </summary>
        private int _saves;
        public EmailDraftHostRevision? Revision { get; private set; }
        public EmailDraftSnapshot? Saved { get; private set; }
        public MimeMessage? Sent { get; private set; }
        public bool FailSend { get; init; }
        public IReadOnlyList<EmailAttachmentPick> Picks { get; set; } = [];
        public int StageCalls { get; private set; }
        public EmailComposerHostCapabilities Capabilities { get; } = new(true, true, false);

        public ValueTask<IReadOnlyList<EmailComposerIdentity>> GetIdentitiesAsync(CancellationToken cancellationToken = default)
            => ValueTask.FromResult<IReadOnlyList<EmailComposerIdentity>>([new("me", "Me", "me@example.com", isDefault: true)]);

        public ValueTask<EmailDraftSaveReceipt> SaveDraftAsync(EmailDraftSaveRequest request, CancellationToken cancellationToken = default)
        {
            // The static Equals also compares nulls, so the first save, which expects null,
            // matches the initial null Revision. A mismatch returns Conflict and leaves Revision
            // and Saved unchanged.
            if (!Equals(request.ExpectedHostRevision, Revision))
                return ValueTask.FromResult(new EmailDraftSaveReceipt(request.Snapshot.DraftId, EmailComposerOperationCompletion.Conflict));
            // The pre-increment makes the first revision "rev1".
            Revision = new EmailDraftHostRevision("rev" + ++_saves);
            Saved = request.Snapshot;
            return ValueTask.FromResult(new EmailDraftSaveReceipt(request.Snapshot.DraftId, EmailComposerOperationCompletion.Completed, request.Snapshot.Fingerprint, Revision));
        }

        public ValueTask<EmailDraftTerminalReceipt> SendAsync(EmailDraftSendRequest request, CancellationToken cancellationToken = default)
        {
            // The fake throws here instead of returning a receipt, so the test sees how the
            // session handles an exception from the host.
            if (FailSend)
                throw new IOException("The outbox is unavailable.");
            Sent = request.Message;
            return ValueTask.FromResult(new EmailDraftTerminalReceipt(request.OperationId, request.Snapshot.DraftId,
                EmailDraftTerminalState.Sent, EmailComposerOperationCompletion.Completed, DateTimeOffset.UtcNow, "sent-1"));
        }

        public ValueTask<IReadOnlyList<EmailAttachmentPick>> PickAttachmentsAsync(EmailAttachmentPickRequest request, CancellationToken cancellationToken = default)
            => ValueTask.FromResult(Picks);

        /// <summary>
        /// Counts calls and stages nothing, so a test can prove staging was skipped.
        /// </summary>
        public ValueTask<IReadOnlyList<EmailDraftAttachment>> StageAttachmentsAsync(EmailAttachmentStageRequest request, CancellationToken cancellationToken = default)
        {
            StageCalls++;
            return ValueTask.FromResult<IReadOnlyList<EmailDraftAttachment>>([]);
        }

        /// <summary>
        /// Members no test reaches throw NotSupportedException, so any unexpected call fails the
        /// test.
        /// </summary>
        public ValueTask<IReadOnlyList<EmailComposerSignature>> GetSignaturesAsync(string identityId, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public ValueTask<IReadOnlyList<EmailRecipientSuggestion>> SuggestRecipientsAsync(EmailRecipientSuggestionRequest request, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public ValueTask<EmailAttachmentMutationReceipt> RemoveAttachmentAsync(EmailDraftId draftId, EmailDraftAttachment attachment, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public ValueTask<EmailAttachmentOpenReceipt> OpenAttachmentAsync(EmailAttachmentOpenRequest request, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public ValueTask<EmailDraftTerminalReceipt> ScheduleAsync(EmailDraftScheduleRequest request, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public ValueTask<EmailDraftTerminalReceipt> DiscardAsync(EmailDraftDiscardRequest request, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public ValueTask PopOutAsync(EmailComposerPopOutRequest request, CancellationToken cancellationToken = default) => throw new NotSupportedException();
    }
}
