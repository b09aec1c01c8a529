namespace CalleVia.Services;

/// <summary>Fingerprint of a Word document graph, held as a SHA-256 hex string;
/// <see cref="ToString"/> returns that value.</summary>
public readonly record struct WordDocumentGraphFingerprint
{
    /// <summary>
    /// Expects a SHA-256 hex string; no format check is done here.
    /// </summary>
    internal WordDocumentGraphFingerprint(string sha256Hex) => Sha256Hex = sha256Hex;

    /// <summary>The SHA-256 hex string of the document graph.</summary>
    public string Sha256Hex { get; }

    /// <summary>
    /// A default instance has a null hash, so this returns an empty string instead of null.
    /// </summary>
    public override string ToString() => Sha256Hex ?? string.Empty;
}
