/*
 * Gives a draft its opening values and freezes each generation of it, so readers see one
 * consistent state while editing goes on. EmailDraftSeed supplies defaults for anything the caller
 * leaves out. EmailDraftSnapshot wraps an EmailDraftSemanticState and forwards every content
 * property to it. ToMimeMessage turns those properties into a MimeKit message. The event arguments
 * report a new generation, its fingerprint and its save and terminal states, and the delivery
 * result collects the reasons a draft cannot go out.
 */
using Ixberex.Documents;
using MimeKit;

namespace Ixberex.Editor.Email.Composer;

/// <summary>Opening values of a draft; everything left out starts empty, normal or unsent.</summary>
public sealed class EmailDraftSeed
{
    /// <summary>
    /// The initializer runs once for each seed built without a DraftId, so every such seed gets a
    /// new id.
    /// </summary>
    public EmailDraftId DraftId { get; init; } = EmailDraftId.Create();
    public string? SenderIdentityId { get; init; }
    public IEnumerable<EmailRecipientToken> Recipients { get; init; } = [];
    public string Subject { get; init; } = string.Empty;
    public string HtmlBody { get; init; } = string.Empty;
    public string PlainTextBody { get; init; } = string.Empty;
    public IEnumerable<EmailDraftAttachment> Attachments { get; init; } = [];
    public EmailDraftDocumentPart DocumentPart { get; init; } = EmailDraftDocumentPart.Empty;
    public string? SignatureId { get; init; }
    public EmailDraftImportance Importance { get; init; } = EmailDraftImportance.Normal;
    public EmailDraftSensitivity Sensitivity { get; init; } = EmailDraftSensitivity.Normal;
    public DateTimeOffset? RequestedSendAt { get; init; }
    /// <summary>The host revision the seed was loaded from; null for a draft never saved.</summary>
    public EmailDraftHostRevision? AcknowledgedHostRevision { get; init; }
}

/// <summary>One generation of a draft, unchanged by later edits.</summary>
public sealed class EmailDraftSnapshot
{
    /// <summary>
    /// Holds all of the draft's content. Every content property below, and Fingerprint, reads from
    /// it, so two snapshots that share a state also share a fingerprint.
    /// </summary>
    private readonly EmailDraftSemanticState _state;

    internal EmailDraftSnapshot(
        EmailDraftId draftId,
        long generation,
        EmailDraftSemanticState state,
        EmailDraftHostRevision? acknowledgedHostRevision,
        long acknowledgedGeneration)
    {
        DraftId = draftId;
        Generation = generation;
        _state = state;
        AcknowledgedHostRevision = acknowledgedHostRevision;
        AcknowledgedGeneration = acknowledgedGeneration;
    }

    public EmailDraftId DraftId { get; }
    public long Generation { get; }
    public EmailDraftHostRevision? AcknowledgedHostRevision { get; }
    public long AcknowledgedGeneration { get; }
    public string Fingerprint => _state.Fingerprint;
    public string? SenderIdentityId => _state.SenderIdentityId;
    public IReadOnlyList<EmailRecipientToken> Recipients => _state.Recipients;
    public string Subject => _state.Subject;
    public string HtmlBody => _state.HtmlBody;
    public string PlainTextBody => _state.PlainTextBody;
    public IReadOnlyList<EmailDraftAttachment> Attachments => _state.Attachments;
    public EmailDraftDocumentPart DocumentPart => _state.DocumentPart;
    public string? SignatureId => _state.SignatureId;
    public EmailDraftImportance Importance => _state.Importance;
    public EmailDraftSensitivity Sensitivity => _state.Sensitivity;
    public DateTimeOffset? RequestedSendAt => _state.RequestedSendAt;

    /// <summary>
    /// Keeps the order of Recipients and is evaluated lazily. A field with no recipients gives an
    /// empty sequence, not null.
    /// </summary>
    public IEnumerable<EmailRecipientToken> GetRecipients(EmailRecipientField field)
        => Recipients.Where(recipient => recipient.Field == field);

    /// <summary>
    /// Builds the outgoing message: sender, recipients, subject, importance, sensitivity, the
    /// plain and HTML bodies as alternatives, and the generated document as an attachment.
    /// </summary>
    internal MimeMessage ToMimeMessage(EmailComposerIdentity sender, DateTimeOffset date)
    {
        // Only Low and High map to their MimeKit values. Normal, and any value outside the enum,
        // map to MessageImportance.Normal.
        var message = new MimeMessage
        {
            Date = date,
            Subject = Subject,
            Importance = Importance switch
            {
                EmailDraftImportance.Low => MessageImportance.Low,
                EmailDraftImportance.High => MessageImportance.High,
                _ => MessageImportance.Normal
            }
        };
        message.From.Add(new MailboxAddress(sender.DisplayName, sender.Address));
        foreach (var recipient in Recipients)
        {
            // Any field other than To, Cc or Bcc lands in Reply-To.
            var list = recipient.Field switch
            {
                EmailRecipientField.To => message.To,
                EmailRecipientField.Cc => message.Cc,
                EmailRecipientField.Bcc => message.Bcc,
                _ => message.ReplyTo
            };
            list.AddRange(InternetAddressList.Parse(recipient.CanonicalAddress ?? recipient.RawText));
        }
        // The Sensitivity header takes the RFC 2156 values.
        if (Sensitivity != EmailDraftSensitivity.Normal)
            message.Headers.Add("Sensitivity", Sensitivity == EmailDraftSensitivity.Confidential ? "Company-Confidential" : Sensitivity.ToString());
        var body = new BodyBuilder { TextBody = PlainTextBody, HtmlBody = HtmlBody };
        // The document is attached only when an export format is set. Rendering is synchronous and
        // happens again on every call.
        if (DocumentPart.ExportFormat is { } format)
        {
            var bytes = IxberexDocumentExportService.Render(
                new IxberexDocumentExportRequest(DocumentPart.Document, format, DocumentPart.AttachmentBaseName)).CopyBytes();
            // Name and content type come from the document part, and ContentType.Parse throws if
            // the content type string is malformed.
            body.Attachments.Add(DocumentPart.GeneratedFileName, bytes, ContentType.Parse(DocumentPart.GeneratedContentType));
        }
        // With an attachment, BodyBuilder wraps the text and HTML alternatives in a
        // multipart/mixed body.
        message.Body = body.ToMessageBody();
        return message;
    }
}

public sealed class EmailDraftWorkspaceChangedEventArgs(
    long generation,
    string fingerprint,
    EmailDraftPersistenceState persistenceState,
    EmailDraftTerminalState terminalState,
    bool semanticChange) : EventArgs
{
    public long Generation { get; } = generation;
    public string Fingerprint { get; } = fingerprint;
    public EmailDraftPersistenceState PersistenceState { get; } = persistenceState;
    public EmailDraftTerminalState TerminalState { get; } = terminalState;
    /// <summary>False when only the save or terminal state moved.</summary>
    public bool SemanticChange { get; } = semanticChange;
}

/// <summary>One reason a draft cannot be delivered; field and token point at a recipient.</summary>
public sealed class EmailDeliveryIssue(string code, string message, EmailRecipientField? field = null, string? tokenId = null)
{
    public string Code { get; } = code;
    public string Message { get; } = message;
    public EmailRecipientField? Field { get; } = field;
    public string? TokenId { get; } = tokenId;
}

public sealed class EmailDeliveryValidationResult(IReadOnlyList<EmailDeliveryIssue> issues)
{
    public IReadOnlyList<EmailDeliveryIssue> Issues { get; } = issues;
    /// <summary>
    /// Issues is the only input, and an empty list means the draft can be delivered.
    /// </summary>
    public bool CanDeliver => Issues.Count == 0;
}
