// STAND-IN: a plain stand-in for the mail program that hosts the composer, and for its mail
// server. Identities and drafts are kept as JSON in a folder; Send and Schedule write the MIME
// message to <folder>/outbox (scheduled ones to <folder>/outbox/scheduled) instead of delivering
// it. It does nothing a real host would not, and nothing more.
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;
using Ixberex.Editor.Email.Composer;
using Microsoft.Win32;
using MimeKit;

/// <summary>
/// Every path is built under folder. The class has no locking, so calls that overlap on one
/// instance or one folder are not coordinated.
/// </summary>
internal sealed class FolderComposerHost(string folder) : IEmailComposerHost
{
    private sealed record Identity(string Id, string Name, string Address);
    private sealed record Recipient(EmailRecipientField Field, string Text);
    /// <summary>
    /// Only these fields reach disk. Attachments, document part, signature and requested send time
    /// are not stored, so a reopened draft comes back without them.
    /// </summary>
    private sealed record StoredDraft(string DraftId, string Revision, string? SenderIdentityId, Recipient[] Recipients,
        string Subject, string HtmlBody, string PlainTextBody, EmailDraftImportance Importance, EmailDraftSensitivity Sensitivity);

    /// <summary>
    /// Maps a pick token to its source path, in memory only. StageAttachmentsAsync can stage only
    /// tokens handed out earlier by this same instance, and entries are never removed.
    /// </summary>
    private readonly Dictionary<string, string> _picked = [];
    /// <summary>
    /// Creates the folder on each access. Directory.CreateDirectory does nothing when it already
    /// exists, so callers never see a missing directory.
    /// </summary>
    private string Drafts => Directory.CreateDirectory(Path.Combine(folder, "drafts")).FullName;
    private string Staging => Directory.CreateDirectory(Path.Combine(folder, "staging")).FullName;

    /// <summary>
    /// Signatures are off, which matches GetSignaturesAsync always returning an empty list.
    /// </summary>
    public EmailComposerHostCapabilities Capabilities { get; } = new(CanSaveDraft: true, CanSend: true, CanUseSignatures: false);

    /// <summary>The most recently saved draft, or a new one. Staged attachments are not restored.</summary>
    public EmailDraftWorkspace OpenLatestDraft()
    {
        // The newest file by last write time wins, and with no drafts a fresh workspace is
        // returned.
        var file = new DirectoryInfo(Drafts).GetFiles("*.json").OrderByDescending(info => info.LastWriteTimeUtc).FirstOrDefault();
        if (file is null)
            return new EmailDraftWorkspace();
        // Malformed JSON throws here. A file containing just null passes the null-forgiving
        // operator and fails later when its members are read.
        var draft = JsonSerializer.Deserialize<StoredDraft>(File.ReadAllText(file.FullName))!;
        return new EmailDraftWorkspace(new EmailDraftSeed
        {
            DraftId = EmailDraftId.Parse(draft.DraftId),
            SenderIdentityId = draft.SenderIdentityId,
            Recipients = draft.Recipients.Select(recipient => EmailRecipientToken.CreateRaw(recipient.Field, recipient.Text)).ToArray(),
            Subject = draft.Subject,
            HtmlBody = draft.HtmlBody,
            PlainTextBody = draft.PlainTextBody,
            Importance = draft.Importance,
            Sensitivity = draft.Sensitivity,
            AcknowledgedHostRevision = new EmailDraftHostRevision(draft.Revision)
        });
    }

    public ValueTask<IReadOnlyList<EmailComposerIdentity>> GetIdentitiesAsync(CancellationToken cancellationToken = default)
    {
        var path = Path.Combine(folder, "identities.json");
        if (!File.Exists(path))
            File.WriteAllText(path, JsonSerializer.Serialize(new[] { new Identity("me", Environment.UserName, "me@example.com") }));
        var identities = JsonSerializer.Deserialize<Identity[]>(File.ReadAllText(path))!;
        return ValueTask.FromResult<IReadOnlyList<EmailComposerIdentity>>(
            identities.Select((identity, index) => new EmailComposerIdentity(identity.Id, identity.Name, identity.Address, index == 0)).ToArray());
    }

    public ValueTask<IReadOnlyList<EmailComposerSignature>> GetSignaturesAsync(string identityId, CancellationToken cancellationToken = default)
        => ValueTask.FromResult<IReadOnlyList<EmailComposerSignature>>([]);

    public ValueTask<IReadOnlyList<EmailRecipientSuggestion>> SuggestRecipientsAsync(EmailRecipientSuggestionRequest request, CancellationToken cancellationToken = default)
        => ValueTask.FromResult<IReadOnlyList<EmailRecipientSuggestion>>([]);

    public ValueTask<IReadOnlyList<EmailAttachmentPick>> PickAttachmentsAsync(EmailAttachmentPickRequest request, CancellationToken cancellationToken = default)
    {
        // Inline picks are limited to image files, and all other picks allow any file.
        var dialog = new OpenFileDialog { Multiselect = true, Filter = request.Inline ? "Images|*.png;*.jpg;*.jpeg;*.gif" : "All files|*.*" };
        var picks = new List<EmailAttachmentPick>();
        // A cancelled dialog yields an empty list, not an error.
        if (dialog.ShowDialog() == true)
        {
            foreach (var path in dialog.FileNames)
            {
                // A random 32 hex digit token; it later names the staged copy as well.
                var token = Guid.NewGuid().ToString("N");
                _picked[token] = path;
                // The size is read at pick time, and staging re-reads the length from the copy.
                picks.Add(new EmailAttachmentPick(token, Path.GetFileName(path), new FileInfo(path).Length));
            }
        }
        return ValueTask.FromResult<IReadOnlyList<EmailAttachmentPick>>(picks);
    }

    public async ValueTask<IReadOnlyList<EmailDraftAttachment>> StageAttachmentsAsync(EmailAttachmentStageRequest request, CancellationToken cancellationToken = default)
    {
        var staged = new List<EmailDraftAttachment>();
        foreach (var pick in request.Picks)
        {
            var target = Path.Combine(Staging, pick.PickToken);
            // Overwriting lets the same pick be staged again, replacing the earlier copy.
            File.Copy(_picked[pick.PickToken], target, overwrite: true);
            await using var stream = File.OpenRead(target);
            // The hash is taken over the staged copy. Reading to the end leaves stream.Length
            // available for the size below.
            var hash = Convert.ToHexString(await SHA256.HashDataAsync(stream, cancellationToken));
            staged.Add(new EmailDraftAttachment(pick.PickToken, pick.PickToken, pick.FileName, MimeTypes.GetMimeType(pick.FileName),
                stream.Length, request.Inline, request.Inline ? pick.PickToken + "@composer.invalid" : null, hash));
        }
        return staged;
    }

    public ValueTask<EmailAttachmentMutationReceipt> RemoveAttachmentAsync(EmailDraftId draftId, EmailDraftAttachment attachment, CancellationToken cancellationToken = default)
    {
        // File.Delete does not throw for a missing file, and Staging creates the directory, so
        // removing twice still reports Completed.
        File.Delete(Path.Combine(Staging, attachment.HostToken));
        return ValueTask.FromResult(new EmailAttachmentMutationReceipt(EmailComposerOperationCompletion.Completed));
    }

    public ValueTask<EmailAttachmentOpenReceipt> OpenAttachmentAsync(EmailAttachmentOpenRequest request, CancellationToken cancellationToken = default)
    {
        // The staged copy keeps no extension, so it opens under its own name in a temporary folder.
        var copy = Path.Combine(Directory.CreateTempSubdirectory("composer-").FullName, request.Attachment.FileName);
        // Each open gets a new temporary folder, so two attachments with the same name do not
        // collide.
        File.Copy(Path.Combine(Staging, request.Attachment.HostToken), copy);
        // Shell execute opens the copy with whatever program the system associates with its
        // extension.
        Process.Start(new ProcessStartInfo(copy) { UseShellExecute = true });
        return ValueTask.FromResult(new EmailAttachmentOpenReceipt(EmailComposerOperationCompletion.Completed));
    }

    public async ValueTask<EmailDraftSaveReceipt> SaveDraftAsync(EmailDraftSaveRequest request, CancellationToken cancellationToken = default)
    {
        var snapshot = request.Snapshot;
        var path = Path.Combine(Drafts, snapshot.DraftId + ".json");
        // Null when no file exists yet for this draft.
        var stored = File.Exists(path) ? JsonSerializer.Deserialize<StoredDraft>(await File.ReadAllTextAsync(path, cancellationToken))!.Revision : null;
        // A save made against another revision than the stored one would overwrite a change made elsewhere.
        if (stored != request.ExpectedHostRevision?.Value)
            return new EmailDraftSaveReceipt(snapshot.DraftId, EmailComposerOperationCompletion.Conflict);
        // Every successful save gets a new revision. It is returned together with the snapshot's
        // fingerprint, which tells the caller exactly which content was saved.
        var revision = new EmailDraftHostRevision(Guid.NewGuid().ToString("N"));
        await File.WriteAllTextAsync(path, JsonSerializer.Serialize(new StoredDraft(snapshot.DraftId.Value, revision.Value,
            snapshot.SenderIdentityId, snapshot.Recipients.Select(recipient => new Recipient(recipient.Field, recipient.CanonicalAddress ?? recipient.RawText)).ToArray(),
            snapshot.Subject, snapshot.HtmlBody, snapshot.PlainTextBody, snapshot.Importance, snapshot.Sensitivity)), cancellationToken);
        return new EmailDraftSaveReceipt(snapshot.DraftId, EmailComposerOperationCompletion.Completed, snapshot.Fingerprint, revision);
    }

    public async ValueTask<EmailDraftTerminalReceipt> SendAsync(EmailDraftSendRequest request, CancellationToken cancellationToken = default)
        => await WriteToOutboxAsync(request.OperationId, request.Snapshot, request.Message!, "outbox", EmailDraftTerminalState.Sent, null, cancellationToken);

    public async ValueTask<EmailDraftTerminalReceipt> ScheduleAsync(EmailDraftScheduleRequest request, CancellationToken cancellationToken = default)
        => await WriteToOutboxAsync(request.OperationId, request.Snapshot, request.Message!, Path.Combine("outbox", "scheduled"), EmailDraftTerminalState.Scheduled, request.SendAt, cancellationToken);

    public ValueTask<EmailDraftTerminalReceipt> DiscardAsync(EmailDraftDiscardRequest request, CancellationToken cancellationToken = default)
    {
        // Only the draft JSON is deleted, and staged attachment copies stay in the staging folder.
        File.Delete(Path.Combine(Drafts, request.DraftId + ".json"));
        return ValueTask.FromResult(new EmailDraftTerminalReceipt(request.OperationId, request.DraftId, EmailDraftTerminalState.Discarded,
            EmailComposerOperationCompletion.Completed, DateTimeOffset.UtcNow, request.OperationId.Value));
    }

    public ValueTask PopOutAsync(EmailComposerPopOutRequest request, CancellationToken cancellationToken = default)
        => throw new NotSupportedException("This example has a single window.");

    /// <summary>Adds the staged files to the composer's message and writes it as an .eml file.</summary>
    private async Task<EmailDraftTerminalReceipt> WriteToOutboxAsync(EmailComposerOperationId operationId, EmailDraftSnapshot snapshot,
        MimeMessage message, string outbox, EmailDraftTerminalState state, DateTimeOffset? sendAt, CancellationToken cancellationToken)
    {
        if (snapshot.Attachments.Count > 0)
        {
            // The composer's body becomes the first part, and staged files follow it in snapshot
            // order.
            var mixed = new Multipart("mixed") { message.Body };
            foreach (var attachment in snapshot.Attachments)
            {
                mixed.Add(new MimePart(attachment.ContentType)
                {
                    Content = new MimeContent(new MemoryStream(await File.ReadAllBytesAsync(Path.Combine(Staging, attachment.HostToken), cancellationToken))),
                    ContentDisposition = new ContentDisposition(attachment.IsInline ? ContentDisposition.Inline : ContentDisposition.Attachment),
                    ContentTransferEncoding = ContentEncoding.Base64,
                    FileName = attachment.FileName,
                    ContentId = attachment.ContentId
                });
            }
            message.Body = mixed;
        }
        var target = Directory.CreateDirectory(Path.Combine(folder, outbox)).FullName;
        await message.WriteToAsync(Path.Combine(target, operationId.Value + ".eml"), cancellationToken);
        // The draft is deleted only after the .eml is written, so a failed write leaves the draft
        // in place.
        File.Delete(Path.Combine(Drafts, snapshot.DraftId + ".json"));
        return new EmailDraftTerminalReceipt(operationId, snapshot.DraftId, state, EmailComposerOperationCompletion.Completed,
            DateTimeOffset.UtcNow, operationId.Value, scheduledFor: sendAt);
    }
}
