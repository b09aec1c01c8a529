/*
 * Defines small value types for the email composer: a host revision string, an operation id,
 * recipient tokens and suggestions, sender identities and signatures. Their public constructors
 * and factories pass every text input through EmailComposerGuard, each with its own length cap, so
 * bad input fails when the object is built. Recipient tokens never change in place: edits return a
 * new token that keeps the same TokenId. An accepted EmailRecipientSuggestion becomes a token
 * through FromSuggestion.
 */
namespace Ixberex.Editor.Email.Composer;

/// <summary>
/// Equality and hashing are both ordinal, so revisions that differ only in letter case are
/// different revisions.
/// </summary>
public sealed class EmailDraftHostRevision : IEquatable<EmailDraftHostRevision>
{
    public EmailDraftHostRevision(string value)
    {
        Value = EmailComposerGuard.Opaque(value, nameof(value), maximumLength: 512);
    }

    public string Value { get; }
    public bool Equals(EmailDraftHostRevision? other) => other is not null && string.Equals(Value, other.Value, StringComparison.Ordinal);
    public override bool Equals(object? obj) => Equals(obj as EmailDraftHostRevision);
    public override int GetHashCode() => StringComparer.Ordinal.GetHashCode(Value);
    public override string ToString() => Value;
}

public sealed class EmailComposerOperationId : IEquatable<EmailComposerOperationId>
{
    /// <summary>
    /// The private constructor does no validation of its own. It is reached only through Create,
    /// which uses a generated id, and Restore, which validates with a 160-character cap.
    /// </summary>
    private EmailComposerOperationId(string value)
    {
        Value = value;
    }

    public string Value { get; }
    public static EmailComposerOperationId Create() => new(EmailComposerGuard.CreateOpaqueId("operation"));
    public static EmailComposerOperationId Restore(string value) => new(EmailComposerGuard.Opaque(value, nameof(value), maximumLength: 160));
    public bool Equals(EmailComposerOperationId? other) => other is not null && string.Equals(Value, other.Value, StringComparison.Ordinal);
    public override bool Equals(object? obj) => Equals(obj as EmailComposerOperationId);
    public override int GetHashCode() => StringComparer.Ordinal.GetHashCode(Value);
    public override string ToString() => Value;
}

public sealed class EmailRecipientToken
{
    private EmailRecipientToken(
        string tokenId,
        EmailRecipientField field,
        string rawText,
        EmailRecipientResolution resolution,
        string? suggestionId,
        string? canonicalAddress)
    {
        TokenId = EmailComposerGuard.Opaque(tokenId, nameof(tokenId), maximumLength: 160);
        // Enum.IsDefined rejects integer values cast to the enum that match no declared member;
        // the resolution is checked the same way below.
        if (!Enum.IsDefined(field))
            throw new ArgumentOutOfRangeException(nameof(field));

        if (!Enum.IsDefined(resolution))
            throw new ArgumentOutOfRangeException(nameof(resolution));

        Field = field;
        // RawText is checked without allowEmpty, while CanonicalAddress below passes allowEmpty:
        // true.
        RawText = EmailComposerGuard.HeaderText(rawText, nameof(rawText), 8192);
        Resolution = resolution;
        // Null stays null rather than going through the guard, so a missing suggestion id or
        // address stays distinct from a present value.
        SuggestionId = suggestionId is null ? null : EmailComposerGuard.Opaque(suggestionId, nameof(suggestionId), maximumLength: 256);
        CanonicalAddress = canonicalAddress is null ? null : EmailComposerGuard.HeaderText(canonicalAddress, nameof(canonicalAddress), 4096, allowEmpty: true);
    }

    public string TokenId { get; }
    public EmailRecipientField Field { get; }
    public string RawText { get; }
    public EmailRecipientResolution Resolution { get; }
    public string? SuggestionId { get; }
    public string? CanonicalAddress { get; }

    /// <summary>Manual/pasted input, left unresolved.</summary>
    public static EmailRecipientToken CreateRaw(EmailRecipientField field, string rawText)
        => new(EmailComposerGuard.CreateOpaqueId("recipient"), field, rawText, EmailRecipientResolution.Unresolved, null, null);

    /// <summary>Accepted typeahead item. This does not contact any server or provider.</summary>
    public static EmailRecipientToken FromSuggestion(EmailRecipientField field, EmailRecipientSuggestion suggestion)
    {
        ArgumentNullException.ThrowIfNull(suggestion);
        // The display text becomes the raw text. For example, a suggestion with a display name and
        // an address yields raw text in the form Name <address>.
        return new EmailRecipientToken(
            EmailComposerGuard.CreateOpaqueId("recipient"),
            field,
            suggestion.DisplayText,
            EmailRecipientResolution.Suggested,
            suggestion.SuggestionId,
            suggestion.Address);
    }

    /// <summary>
    /// Rebuilds a token from stored values, keeping the given TokenId and running the same checks
    /// as the other factories.
    /// </summary>
    public static EmailRecipientToken Restore(
        string tokenId,
        EmailRecipientField field,
        string rawText,
        EmailRecipientResolution resolution,
        string? suggestionId = null,
        string? canonicalAddress = null) => new(tokenId, field, rawText, resolution, suggestionId, canonicalAddress);

    /// <summary>
    /// Changing the text clears the resolution, the suggestion id and the address, because those
    /// described the old text. TokenId is kept, so the token's identity survives the edit.
    /// </summary>
    public EmailRecipientToken WithRawText(string rawText)
        => new(TokenId, Field, rawText, EmailRecipientResolution.Unresolved, null, null);

    /// <summary>
    /// Keeps RawText and any SuggestionId and sets the state to Resolved. The address goes through
    /// the HeaderText guard with allowEmpty set to true.
    /// </summary>
    public EmailRecipientToken MarkResolved(string canonicalAddress)
        => new(TokenId, Field, RawText, EmailRecipientResolution.Resolved, SuggestionId, canonicalAddress);
}

public sealed class EmailRecipientSuggestion
{
    public EmailRecipientSuggestion(string suggestionId, string displayName, string address, string? secondaryText = null)
    {
        SuggestionId = EmailComposerGuard.Opaque(suggestionId, nameof(suggestionId), maximumLength: 256);
        DisplayName = EmailComposerGuard.HeaderText(displayName, nameof(displayName), 2048);
        Address = EmailComposerGuard.MailboxAddress(address, nameof(address));
        SecondaryText = secondaryText is null ? null : EmailComposerGuard.HeaderText(secondaryText, nameof(secondaryText), 2048);
    }

    public string SuggestionId { get; }
    public string DisplayName { get; }
    public string Address { get; }
    public string? SecondaryText { get; }
    /// <summary>
    /// A blank or whitespace display name shows only the address; otherwise the address is wrapped
    /// in angle brackets after the name.
    /// </summary>
    public string DisplayText => string.IsNullOrWhiteSpace(DisplayName) ? Address : DisplayName + " <" + Address + ">";
}

public sealed class EmailComposerIdentity
{
    public EmailComposerIdentity(string identityId, string displayName, string address, bool isDefault = false)
    {
        IdentityId = EmailComposerGuard.Opaque(identityId, nameof(identityId), maximumLength: 256);
        DisplayName = EmailComposerGuard.HeaderText(displayName, nameof(displayName), 2048);
        Address = EmailComposerGuard.MailboxAddress(address, nameof(address));
        IsDefault = isDefault;
    }

    public string IdentityId { get; }
    public string DisplayName { get; }
    public string Address { get; }
    public bool IsDefault { get; }
}

public sealed class EmailComposerSignature
{
    public EmailComposerSignature(string signatureId, string displayName, string? html, string? plainText, bool isDefault = false)
    {
        SignatureId = EmailComposerGuard.Opaque(signatureId, nameof(signatureId), maximumLength: 256);
        // Unlike the identity's display name, a signature's display name may be empty.
        DisplayName = EmailComposerGuard.HeaderText(displayName, nameof(displayName), 2048, allowEmpty: true);
        Html = EmailComposerGuard.HtmlBodyText(html, nameof(html), 4194304);
        PlainText = EmailComposerGuard.BodyText(plainText, nameof(plainText), 4194304);
        IsDefault = isDefault;
    }

    public string SignatureId { get; }
    public string DisplayName { get; }
    public string Html { get; }
    public string PlainText { get; }
    public bool IsDefault { get; }
}
