/*
 * Builds an immutable, validated snapshot of an email draft and derives a SHA-256 fingerprint and
 * a character estimate from it. Create normalizes and bounds-checks every input, then the private
 * constructor stores the values and computes both derived values from the stored properties. Copy
 * produces a changed snapshot by routing back through Create, so every variant is revalidated and
 * refingerprinted. EmailDraftFingerprint writes the fields in a fixed order as length-prefixed
 * UTF-8 into an incremental hash, so states with equal hashed fields get equal fingerprints.
 */
namespace Ixberex.Editor.Email.Composer;

/// <summary>Host-neutral draft state whose fingerprint excludes transient UI/session data.</summary>
internal sealed class EmailDraftSemanticState
{
    /// <summary>
    /// Private so Create is the only way in; fingerprint and estimate are computed last because
    /// both read the properties assigned above, which would still hold defaults if computed first.
    /// </summary>
    private EmailDraftSemanticState(
        EmailDraftId draftId,
        string? senderIdentityId,
        IReadOnlyList<EmailRecipientToken> recipients,
        string subject,
        string htmlBody,
        string plainTextBody,
        IReadOnlyList<EmailDraftAttachment> attachments,
        EmailDraftDocumentPart documentPart,
        string? signatureId,
        EmailDraftImportance importance,
        EmailDraftSensitivity sensitivity,
        DateTimeOffset? requestedSendAt)
    {
        DraftId = draftId;
        SenderIdentityId = senderIdentityId;
        Recipients = recipients;
        Subject = subject;
        HtmlBody = htmlBody;
        PlainTextBody = plainTextBody;
        Attachments = attachments;
        DocumentPart = documentPart;
        SignatureId = signatureId;
        Importance = importance;
        Sensitivity = sensitivity;
        RequestedSendAt = requestedSendAt;
        Fingerprint = EmailDraftFingerprint.Compute(this);
        EstimatedCharacters = EstimateCharacters();
    }

    public EmailDraftId DraftId { get; }
    public string? SenderIdentityId { get; }
    public IReadOnlyList<EmailRecipientToken> Recipients { get; }
    public string Subject { get; }
    public string HtmlBody { get; }
    public string PlainTextBody { get; }
    public IReadOnlyList<EmailDraftAttachment> Attachments { get; }
    public EmailDraftDocumentPart DocumentPart { get; }
    public string? SignatureId { get; }
    public EmailDraftImportance Importance { get; }
    public EmailDraftSensitivity Sensitivity { get; }
    public DateTimeOffset? RequestedSendAt { get; }
    /// <summary>
    /// Uppercase 64-character hex SHA-256 from EmailDraftFingerprint, equal for any two states
    /// whose hashed fields match.
    /// </summary>
    public string Fingerprint { get; }
    /// <summary>
    /// Sum of UTF-16 string lengths from EstimateCharacters; attachment byte lengths do not count
    /// toward it.
    /// </summary>
    public long EstimatedCharacters { get; }

    /// <summary>
    /// Validates and normalizes every input and throws on the first rule that fails rather than
    /// clamping; both sequences are snapshotted into arrays so later changes to the caller's
    /// collections don't reach the state.
    /// </summary>
    public static EmailDraftSemanticState Create(
        EmailDraftId draftId,
        string? senderIdentityId,
        IEnumerable<EmailRecipientToken> recipients,
        string subject,
        string htmlBody,
        string plainTextBody,
        IEnumerable<EmailDraftAttachment> attachments,
        EmailDraftDocumentPart documentPart,
        string? signatureId,
        EmailDraftImportance importance,
        EmailDraftSensitivity sensitivity,
        DateTimeOffset? requestedSendAt)
    {
        ArgumentNullException.ThrowIfNull(draftId);
        // Blank or whitespace IDs become null so both mean none; non-blank sender and signature
        // IDs go through Opaque with a 256 limit.
        var normalizedSender = string.IsNullOrWhiteSpace(senderIdentityId) ? null : EmailComposerGuard.Opaque(senderIdentityId, nameof(senderIdentityId), 256);
        var normalizedSignature = string.IsNullOrWhiteSpace(signatureId) ? null : EmailComposerGuard.Opaque(signatureId, nameof(signatureId), 256);
        // ToArray enumerates once and copies, so the count and uniqueness checks below and the
        // stored list all see the same items.
        var recipientArray = recipients?.ToArray() ?? throw new ArgumentNullException(nameof(recipients));
        var attachmentArray = attachments?.ToArray() ?? throw new ArgumentNullException(nameof(attachments));
        ArgumentNullException.ThrowIfNull(documentPart);
        // Rejects more than 2,000 recipients and also any null entry, the latter before TokenId is
        // read in the next check.
        if (recipientArray.Length > EmailComposerSafetyLimits.MaximumRecipientCount ||
            recipientArray.Any(static recipient => recipient is null))
            throw new ArgumentOutOfRangeException(nameof(recipients), $"The draft exceeds the bounded recipient count.");
        // Ordinal comparison, so IDs differing only in case, such as "r1" and "R1", count as
        // distinct.
        if (recipientArray.Select(static recipient => recipient.TokenId).Distinct(StringComparer.Ordinal).Count() != recipientArray.Length)
            throw new ArgumentException("Recipient token IDs must be unique within a draft.", nameof(recipients));
        if (attachmentArray.Length > EmailComposerSafetyLimits.MaximumAttachmentCount ||
            attachmentArray.Any(static attachment => attachment is null))
            throw new ArgumentOutOfRangeException(nameof(attachments), $"The draft exceeds the bounded attachment count.");
        if (attachmentArray.Select(static attachment => attachment.AttachmentId).Distinct(StringComparer.Ordinal).Count() != attachmentArray.Length)
            throw new ArgumentException("Attachment IDs must be unique within a draft.", nameof(attachments));
        long totalAttachmentBytes = 0;
        // The total is checked per attachment so it throws as soon as the 4 GiB cap is passed:
        // lengths of 3 GiB and 2 GiB reach 5 GiB on the second item and throw there.
        foreach (var attachment in attachmentArray)
        {
            // checked turns a long overflow into an OverflowException instead of a wrapped
            // negative sum that would slip under the cap.
            totalAttachmentBytes = checked(totalAttachmentBytes + attachment.Length);
            if (totalAttachmentBytes > EmailComposerSafetyLimits.MaximumTotalAttachmentBytes)
                throw new ArgumentOutOfRangeException(nameof(attachments), "The draft exceeds the bounded attachment-size total.");
        }
        // Enum.IsDefined catches out-of-range casts such as (EmailDraftImportance)7, which the
        // type system alone allows.
        if (!Enum.IsDefined(importance)) throw new ArgumentOutOfRangeException(nameof(importance));
        if (!Enum.IsDefined(sensitivity)) throw new ArgumentOutOfRangeException(nameof(sensitivity));
        // Only the subject is passed allowEmpty: true; the subject limit is 65,536 and each body
        // limit 8,388,608, as counted by the guard methods.
        var normalizedSubject = EmailComposerGuard.HeaderText(subject, nameof(subject), 64 * 1024, allowEmpty: true);
        var normalizedHtml = EmailComposerGuard.HtmlBodyText(htmlBody, nameof(htmlBody), 8 * 1024 * 1024);
        var normalizedText = EmailComposerGuard.BodyText(plainTextBody, nameof(plainTextBody), 8 * 1024 * 1024);
        // Array.AsReadOnly wraps the private snapshots, so code holding Recipients or Attachments
        // can't write into them through the list.
        return new EmailDraftSemanticState(
            draftId,
            normalizedSender,
            Array.AsReadOnly(recipientArray),
            normalizedSubject,
            normalizedHtml,
            normalizedText,
            Array.AsReadOnly(attachmentArray),
            documentPart,
            normalizedSignature,
            importance,
            sensitivity,
            requestedSendAt);
    }

    /// <summary>
    /// Null for an argument means keep the current value; because sender, signature and send time
    /// may legitimately be null, each has a replace flag, so Copy(signatureId: null,
    /// replaceSignatureId: true) clears the signature while Copy() keeps it. The result goes
    /// through Create, so it is revalidated and fingerprinted again, and DraftId is always carried
    /// over.
    /// </summary>
    public EmailDraftSemanticState Copy(
        string? senderIdentityId = null,
        bool replaceSenderIdentityId = false,
        IReadOnlyList<EmailRecipientToken>? recipients = null,
        string? subject = null,
        string? htmlBody = null,
        string? plainTextBody = null,
        IReadOnlyList<EmailDraftAttachment>? attachments = null,
        EmailDraftDocumentPart? documentPart = null,
        string? signatureId = null,
        bool replaceSignatureId = false,
        EmailDraftImportance? importance = null,
        EmailDraftSensitivity? sensitivity = null,
        DateTimeOffset? requestedSendAt = null,
        bool replaceRequestedSendAt = false) =>
        Create(
            DraftId,
            replaceSenderIdentityId ? senderIdentityId : SenderIdentityId,
            recipients ?? Recipients,
            subject ?? Subject,
            htmlBody ?? HtmlBody,
            plainTextBody ?? PlainTextBody,
            attachments ?? Attachments,
            documentPart ?? DocumentPart,
            replaceSignatureId ? signatureId : SignatureId,
            importance ?? Importance,
            sensitivity ?? Sensitivity,
            replaceRequestedSendAt ? requestedSendAt : RequestedSendAt);

    /// <summary>
    /// Adds string lengths plus the document's CharacterCount, with null optional strings adding 0;
    /// for example subject "Hi" (2), HTML "&lt;p&gt;Hi&lt;/p&gt;" (9) and text "Hi" (2) contribute
    /// 13 before names, IDs and recipients are added.
    /// </summary>
    private long EstimateCharacters()
    {
        long total = Subject.Length + HtmlBody.Length + PlainTextBody.Length +
            DocumentPart.AttachmentBaseName.Length + DocumentPart.Document.CharacterCount +
            (SenderIdentityId?.Length ?? 0) + (SignatureId?.Length ?? 0);
        foreach (var recipient in Recipients)
            total += recipient.TokenId.Length + recipient.RawText.Length + (recipient.SuggestionId?.Length ?? 0) + (recipient.CanonicalAddress?.Length ?? 0);
        foreach (var attachment in Attachments)
            total += attachment.AttachmentId.Length + attachment.HostToken.Length + attachment.FileName.Length + attachment.ContentType.Length + (attachment.ContentId?.Length ?? 0) + (attachment.Sha256Hex?.Length ?? 0);
        return total;
    }
}

/// <summary>Length-delimited UTF-8 semantic fingerprint, including the adjacent generated document.</summary>
internal static class EmailDraftFingerprint
{
    /// <summary>
    /// Shared encoder set to throw on unpaired surrogates instead of substituting U+FFFD, so two
    /// different malformed strings cannot encode to the same bytes and collide.
    /// </summary>
    private static readonly System.Text.UTF8Encoding StrictUtf8 = new(
        encoderShouldEmitUTF8Identifier: false,
        throwOnInvalidBytes: true);

    /// <summary>
    /// Feeds fields in a fixed order into an incremental SHA-256 and returns 64 uppercase hex
    /// characters; any change to this order, to the tag or to a number format changes every
    /// fingerprint.
    /// </summary>
    public static string Compute(EmailDraftSemanticState state)
    {
        using var hash = System.Security.Cryptography.IncrementalHash.CreateHash(System.Security.Cryptography.HashAlgorithmName.SHA256);
        // The leading tag separates these hashes from other data hashed the same way, and its
        // version suffix is part of the input, so changing it changes every result.
        Append(hash, "Ixberex.EmailDraft.Semantic.v2");
        Append(hash, state.DraftId.Value);
        AppendNullable(hash, state.SenderIdentityId);
        Append(hash, state.Subject);
        Append(hash, state.HtmlBody);
        Append(hash, state.PlainTextBody);
        // Recipients are hashed grouped by field in enum order To, Cc, Bcc, ReplyTo, keeping list
        // order within a field; so [To a, Cc b] and [Cc b, To a] hash alike, but swapping two To
        // tokens does not.
        foreach (var field in Enum.GetValues<EmailRecipientField>())
        {
            Append(hash, ((int)field).ToString(System.Globalization.CultureInfo.InvariantCulture));
            var fieldRecipients = state.Recipients.Where(recipient => recipient.Field == field).ToArray();
            // Each group's count precedes its tokens, so an empty field still contributes its
            // number and a zero, and a token cannot move from one field into the next without
            // changing the input.
            Append(hash, fieldRecipients.Length.ToString(System.Globalization.CultureInfo.InvariantCulture));
            foreach (var recipient in fieldRecipients)
            {
                Append(hash, recipient.TokenId);
                Append(hash, recipient.RawText);
                Append(hash, ((int)recipient.Resolution).ToString(System.Globalization.CultureInfo.InvariantCulture));
                AppendNullable(hash, recipient.SuggestionId);
                AppendNullable(hash, recipient.CanonicalAddress);
            }
        }
        // Attachments keep their list order; the count prefix marks where the list ends and the
        // document fields begin.
        Append(hash, state.Attachments.Count.ToString(System.Globalization.CultureInfo.InvariantCulture));
        foreach (var attachment in state.Attachments)
        {
            Append(hash, attachment.AttachmentId);
            Append(hash, attachment.HostToken);
            Append(hash, attachment.FileName);
            Append(hash, attachment.ContentType);
            Append(hash, attachment.Length.ToString(System.Globalization.CultureInfo.InvariantCulture));
            Append(hash, attachment.IsInline ? "1" : "0");
            AppendNullable(hash, attachment.ContentId);
            AppendNullable(hash, attachment.Sha256Hex);
        }
        Append(hash, ((int)state.DocumentPart.OutputFormat).ToString(System.Globalization.CultureInfo.InvariantCulture));
        Append(hash, state.DocumentPart.AttachmentBaseName);
        // The generated document contributes only its own fingerprint, not its content.
        Append(hash, state.DocumentPart.Document.Fingerprint);
        AppendNullable(hash, state.SignatureId);
        Append(hash, ((int)state.Importance).ToString(System.Globalization.CultureInfo.InvariantCulture));
        Append(hash, ((int)state.Sensitivity).ToString(System.Globalization.CultureInfo.InvariantCulture));
        // The round-trip "O" format keeps the offset, so the same instant written with +00:00 and
        // +02:00 hashes differently.
        AppendNullable(hash, state.RequestedSendAt?.ToString("O", System.Globalization.CultureInfo.InvariantCulture));
        return Convert.ToHexString(hash.GetHashAndReset());
    }

    /// <summary>
    /// Null writes a length of -1 with no bytes, while an empty string writes length 0, so an
    /// absent value and "" give different fingerprints.
    /// </summary>
    private static void AppendNullable(
        System.Security.Cryptography.IncrementalHash hash,
        string? value)
    {
        if (value is null)
        {
            Span<byte> marker = stackalloc byte[4];
            System.Buffers.Binary.BinaryPrimitives.WriteInt32LittleEndian(marker, -1);
            hash.AppendData(marker);
        }
        else Append(hash, value);
    }

    /// <summary>
    /// Each value is written as a 4-byte little-endian byte count followed by its UTF-8 bytes, so
    /// "ab","c" and "a","bc" feed different input: 02 00 00 00 'a' 'b' 01 00 00 00 'c' versus 01 00
    /// 00 00 'a' 02 00 00 00 'b' 'c'.
    /// </summary>
    private static void Append(System.Security.Cryptography.IncrementalHash hash, string value)
    {
        EmailComposerGuard.EnsureUnicode(value, nameof(value));
        var bytes = StrictUtf8.GetBytes(value);
        Span<byte> length = stackalloc byte[4];
        System.Buffers.Binary.BinaryPrimitives.WriteInt32LittleEndian(length, bytes.Length);
        hash.AppendData(length);
        hash.AppendData(bytes);
    }
}
