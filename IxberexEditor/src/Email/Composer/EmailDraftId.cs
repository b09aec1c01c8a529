/*
 * Creates and checks draft identifiers made of a fixed prefix followed by 43 base64url characters.
 * Create fills 32 bytes from the platform cryptographic random generator and encodes them.
 * TryParse accepts only a string with that exact prefix, payload length and alphabet, and Parse
 * turns a failed TryParse into a FormatException. Equality and hashing are ordinal.
 */
using System.Security.Cryptography;

namespace Ixberex.Editor.Email.Composer;

/// <summary>Opaque, cryptographically random draft identity. Never derive from recipients or body.</summary>
public sealed class EmailDraftId : IEquatable<EmailDraftId>
{
    private const string Prefix = "draft_";
    private const int RandomByteCount = 32;

    private EmailDraftId(string value)
    {
        Value = value;
    }

    public string Value { get; }

    public static EmailDraftId Create()
    {
        // The 32-byte buffer lives on the stack, so creating an id allocates no heap buffer for
        // the random bytes.
        Span<byte> bytes = stackalloc byte[RandomByteCount];
        RandomNumberGenerator.Fill(bytes);
        return new EmailDraftId(Prefix + EmailComposerGuard.ToBase64Url(bytes));
    }

    public static EmailDraftId Parse(string value)
    {
        if (!TryParse(value, out var draftId))
            throw new FormatException("The draft identifier is not a canonical opaque Ixberex draft ID.");

        return draftId;
    }

    public static bool TryParse(string? value, out EmailDraftId? draftId)
    {
        draftId = null;
        if (value is null || !value.StartsWith(Prefix, StringComparison.Ordinal))
            return false;

        var payload = value.AsSpan(Prefix.Length);
        // 32 bytes hold 256 bits; at 6 bits per character that is 42.67, which rounds up to 43
        // characters.
        const int expectedBase64CharacterCount = 43; // 32 bytes without padding.
        if (payload.Length != expectedBase64CharacterCount
            || !payload.ToString().All(EmailComposerGuard.IsBase64UrlCharacter))
        {
            return false;
        }

        // Stores the whole input string, prefix included, as the value.
        draftId = new EmailDraftId(value);
        return true;
    }

    public bool Equals(EmailDraftId? other) => other is not null && string.Equals(Value, other.Value, StringComparison.Ordinal);
    public override bool Equals(object? obj) => Equals(obj as EmailDraftId);
    public override int GetHashCode() => StringComparer.Ordinal.GetHashCode(Value);
    public override string ToString() => Value;
}
