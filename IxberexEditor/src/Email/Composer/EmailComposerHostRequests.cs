using MimeKit;

namespace Ixberex.Editor.Email.Composer;

/// <summary>What the host provides; the composer asks for nothing the host has not offered.</summary>
public sealed record EmailComposerHostCapabilities(bool CanSaveDraft, bool CanSend, bool CanUseSignatures);

public sealed record EmailRecipientSuggestionRequest(EmailDraftId DraftId, EmailRecipientField Field, string Query);

/// <summary>A file chosen in the host's picker, before the host stages a copy for the draft.</summary>
public sealed record EmailAttachmentPick(string PickToken, string FileName, long Length);

public sealed record EmailAttachmentPickRequest(EmailDraftId DraftId, bool Inline);

public sealed record EmailAttachmentStageRequest(EmailDraftId DraftId, IReadOnlyList<EmailAttachmentPick> Picks, bool Inline);

public sealed record EmailAttachmentMutationReceipt(EmailComposerOperationCompletion Completion, string? Message = null);

public sealed record EmailAttachmentOpenRequest(
    EmailDraftId DraftId,
    EmailDraftAttachment Attachment,
    EmailAttachmentOpenDisposition Disposition);

public sealed record EmailAttachmentOpenReceipt(EmailComposerOperationCompletion Completion, string? Message = null);

/// <summary>An attachment the host has staged; the composer holds only its description and host token.</summary>
public sealed class EmailDraftAttachment
{
    public EmailDraftAttachment(
        string attachmentId,
        string hostToken,
        string fileName,
        string contentType,
        long length,
        bool isInline = false,
        string? contentId = null,
        string? sha256Hex = null)
    {
        AttachmentId = EmailComposerGuard.Opaque(attachmentId, nameof(attachmentId), 160);
        HostToken = EmailComposerGuard.Opaque(hostToken, nameof(hostToken), 512);
        FileName = EmailComposerGuard.FileName(fileName, nameof(fileName));
        ContentType = EmailComposerGuard.ContentType(contentType, nameof(contentType));
        // One file is held to the single-attachment cap here; the count and the total are checked
        // when the draft state is built.
        if (length < 0 || length > EmailComposerSafetyLimits.MaximumSingleAttachmentBytes)
            throw new ArgumentOutOfRangeException(nameof(length), "The attachment exceeds the single-attachment size limit.");
        Length = length;
        IsInline = isInline;
        ContentId = contentId is null ? null : EmailComposerGuard.HeaderText(contentId, nameof(contentId), 256);
        Sha256Hex = EmailComposerGuard.OptionalSha256(sha256Hex, nameof(sha256Hex));
    }

    public string AttachmentId { get; }
    public string HostToken { get; }
    public string FileName { get; }
    public string ContentType { get; }
    public long Length { get; }
    public bool IsInline { get; }
    public string? ContentId { get; }
    public string? Sha256Hex { get; }
}

public sealed record EmailDraftSaveRequest(EmailDraftSnapshot Snapshot, EmailDraftHostRevision? ExpectedHostRevision);

public sealed class EmailDraftSaveReceipt
{
    public EmailDraftSaveReceipt(
        EmailDraftId draftId,
        EmailComposerOperationCompletion completion,
        string? persistedFingerprint = null,
        EmailDraftHostRevision? hostRevision = null)
    {
        DraftId = draftId ?? throw new ArgumentNullException(nameof(draftId));
        if (!Enum.IsDefined(completion))
            throw new ArgumentOutOfRangeException(nameof(completion));
        // A completed save names the content it stored and the revision it gave it; a conflict or
        // failure names neither.
        if (completion == EmailComposerOperationCompletion.Completed && (persistedFingerprint is null || hostRevision is null))
            throw new ArgumentException("A completed draft save requires the persisted fingerprint and host revision.");
        Completion = completion;
        PersistedFingerprint = EmailComposerGuard.OptionalSha256(persistedFingerprint, nameof(persistedFingerprint));
        HostRevision = hostRevision;
    }

    public EmailDraftId DraftId { get; }
    public EmailComposerOperationCompletion Completion { get; }
    public string? PersistedFingerprint { get; }
    public EmailDraftHostRevision? HostRevision { get; }
}

public sealed record EmailDraftSendRequest(
    EmailComposerOperationId OperationId,
    EmailDraftSnapshot Snapshot,
    EmailDraftHostRevision? ExpectedHostRevision)
{
    /// <summary>
    /// The message the session builds from the snapshot: headers, bodies and the generated
    /// document. Staged attachments stay with the host, which adds them by their host token.
    /// </summary>
    public MimeMessage? Message { get; init; }
}

public sealed record EmailDraftScheduleRequest(
    EmailComposerOperationId OperationId,
    EmailDraftSnapshot Snapshot,
    EmailDraftHostRevision? ExpectedHostRevision,
    DateTimeOffset SendAt)
{
    /// <summary>Built as for <see cref="EmailDraftSendRequest.Message"/>.</summary>
    public MimeMessage? Message { get; init; }
}
