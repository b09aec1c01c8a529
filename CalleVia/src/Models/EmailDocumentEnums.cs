using System.Buffers;
using System.Security.Cryptography;
using System.Text.Json;
namespace CalleVia.Models;

/// <summary>Mutable MIME addressing headers exposed by the native email editor.</summary>
public enum EmailMutableHeader
{
    Subject,
    From,
    To,
    Cc,
    Bcc,
    ReplyTo
}

/// <summary>
/// Upper bound on characters for one editable header value; longer input should be refused rather
/// than cut short.
/// </summary>
public static class EmailAuthoringLimits
{
    /// <summary>
    /// 65536 characters, which is 64 × 1024.
    /// </summary>
    public const int MaxEditableHeaderCharacters = 65536;
}

/// <summary>Primary body representation of an email message.</summary>
public enum EmailBodyKind
{
    PlainText,
    Html
}

/// <summary>Severity of a diagnostic reported for an email message.</summary>
public enum EmailDiagnosticSeverity
{
    Information,
    Warning,
    Error
}

/// <summary>Save disposition for a parsed email document.</summary>
public enum EmailSaveDisposition
{
    NativeSave,
    /// <summary>
    /// The file can only be written to a new path, because an in-place save would lose content.
    /// </summary>
    SaveAsOnly,
    Refused
}

/// <summary>Existing encryption state reported by inspection.</summary>
public enum EmailEncryptionState
{
    None,
    /// <summary>
    /// Encrypted content is reported but left undecrypted, so its body is not available for
    /// editing.
    /// </summary>
    PresentNotDecrypted
}

/// <summary>Existing signature state reported by inspection.</summary>
public enum EmailSignatureState
{
    None,
    /// <summary>
    /// A signature is present but was not checked; editing the message would invalidate it.
    /// </summary>
    PresentUnverified
}
