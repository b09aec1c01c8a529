/*
 * Defines the boundary through which the composer asks its host for identities, signatures,
 * recipient suggestions, attachment handling, draft saving and send, schedule or discard. It also
 * holds fixed size caps and the public enums that describe draft status and operation outcomes.
 */
using System.Runtime.CompilerServices;

namespace Ixberex.Editor.Email.Composer;

/// <summary>Explicit provider for all host-owned capabilities; the composer never ambiently discovers services.</summary>
public interface IEmailComposerHost
{
    EmailComposerHostCapabilities Capabilities { get; }
    ValueTask<IReadOnlyList<EmailComposerIdentity>> GetIdentitiesAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// Signatures are requested per identity ID, so the list depends on which sender is chosen.
    /// </summary>
    ValueTask<IReadOnlyList<EmailComposerSignature>> GetSignaturesAsync(string identityId, CancellationToken cancellationToken = default);
    ValueTask<IReadOnlyList<EmailRecipientSuggestion>> SuggestRecipientsAsync(EmailRecipientSuggestionRequest request, CancellationToken cancellationToken = default);
    ValueTask<IReadOnlyList<EmailAttachmentPick>> PickAttachmentsAsync(EmailAttachmentPickRequest request, CancellationToken cancellationToken = default);
    ValueTask<IReadOnlyList<EmailDraftAttachment>> StageAttachmentsAsync(EmailAttachmentStageRequest request, CancellationToken cancellationToken = default);
    /// <summary>
    /// Removal is scoped by draft ID and answered with a receipt instead of an updated attachment
    /// list.
    /// </summary>
    ValueTask<EmailAttachmentMutationReceipt> RemoveAttachmentAsync(EmailDraftId draftId, EmailDraftAttachment attachment, CancellationToken cancellationToken = default);
    ValueTask<EmailAttachmentOpenReceipt> OpenAttachmentAsync(EmailAttachmentOpenRequest request, CancellationToken cancellationToken = default);
    ValueTask<EmailDraftSaveReceipt> SaveDraftAsync(EmailDraftSaveRequest request, CancellationToken cancellationToken = default);
    /// <summary>
    /// Send, schedule and discard all end in the same terminal receipt type.
    /// </summary>
    ValueTask<EmailDraftTerminalReceipt> SendAsync(EmailDraftSendRequest request, CancellationToken cancellationToken = default);
    ValueTask<EmailDraftTerminalReceipt> ScheduleAsync(EmailDraftScheduleRequest request, CancellationToken cancellationToken = default);
    ValueTask<EmailDraftTerminalReceipt> DiscardAsync(EmailDraftDiscardRequest request, CancellationToken cancellationToken = default);
    /// <summary>
    /// Pop-out is the only member that returns no receipt or list.
    /// </summary>
    ValueTask PopOutAsync(EmailComposerPopOutRequest request, CancellationToken cancellationToken = default);
}

/// <summary>Hard product and retained-memory limits enforced before writers, host calls, MIME, or SMTP work.</summary>
public static class EmailComposerSafetyLimits
{
    public const int MaximumRecipientCount = 2_000;
    public const int MaximumAttachmentCount = 1_000;
    /// <summary>
    /// 2 GiB, which is 2,147,483,648 bytes; the L suffix makes the product long, since as int it
    /// would pass int.MaxValue (2,147,483,647).
    /// </summary>
    public const long MaximumSingleAttachmentBytes = 2L * 1024 * 1024 * 1024;
    /// <summary>
    /// 4 GiB across a draft; EmailDraftSemanticState.Create checks its running attachment total
    /// against this.
    /// </summary>
    public const long MaximumTotalAttachmentBytes = 4L * 1024 * 1024 * 1024;
}

public enum EmailDraftDocumentOutputFormat
{
    /// <summary>
    /// None has value 0, so an uninitialized format is None.
    /// </summary>
    None, Pdf, WordOpenXml, Markdown, Html, PlainText
}

/// <summary>
/// Low has value 0, so default(EmailDraftImportance) is Low, not Normal.
/// </summary>
public enum EmailDraftImportance { Low, Normal, High }
public enum EmailDraftSensitivity { Normal, Personal, Private, Confidential }
public enum EmailDraftPersistenceState { NeverSaved, Modified, Saving, Saved, SaveFailed, Conflict }
public enum EmailDraftTerminalState { Active, Sending, Sent, Scheduling, Scheduled, Discarding, Discarded }
public enum EmailComposerOperationCompletion { Completed, Rejected, Conflict, Canceled, Failed }
public enum EmailComposerActionStatus { Completed, ConfirmationRequired, ValidationFailed, Busy, Unavailable, Canceled, Failed, MovedOut }
public enum EmailRecipientField { To, Cc, Bcc, ReplyTo }
public enum EmailRecipientResolution { Unresolved, Suggested, Resolved }
public enum EmailAttachmentOpenDisposition { Preview, DefaultApplication }
