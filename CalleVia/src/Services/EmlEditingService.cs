using System.IO;
using System.Text;
using CalleVia.Models;

namespace CalleVia.Services;

public sealed record EmailSaveDiagnostic(string Code, string Message, string? PartId = null);

public sealed  record EmlSaveOptions(
    EmlUnsignedCopyConsent?    UnsignedCopyConsent    = null,
    EmlDestinationPrecondition? DestinationPrecondition = null);

/// <summary>
/// Snapshot of the destination state the user confirmed when a conflict notice was shown.
/// </summary>
public sealed class EmlDestinationPrecondition
{
    /// <summary>
    /// Copied on construction and on every read, so neither the caller's array nor a returned array
    /// can change the stored hash.
    /// </summary>
    private readonly byte[]? _sha256;

    internal EmlDestinationPrecondition(
        string path,
        bool exists,
        byte[]? sha256,
        DateTime? lastWriteTimeUtc,
        long length,
        FileAttributes attributes)
    {
        // Normalised to a full path so later comparisons with the destination are not affected by
        // relative forms.
        Path = System.IO.Path.GetFullPath(path);
        Exists = exists;
        _sha256 = sha256 is null ? null : (byte[])sha256.Clone();
        LastWriteTimeUtc = lastWriteTimeUtc;
        Length = length;
        Attributes = attributes;
    }

    public string Path { get; }
    public bool Exists { get; }
    public DateTime? LastWriteTimeUtc { get; }
    public long Length { get; }

    public FileAttributes Attributes { get; }

    /// <summary>SHA-256 of the destination contents, formatted as hex.</summary>
    public string? Sha256Hex => _sha256 is null ? null : Convert.ToHexString(_sha256);

    internal byte[]? GetSha256() => _sha256 is null ? null : (byte[])_sha256.Clone();
}

/// <summary>
/// Candidate bytes and merged diagnostics produced before destination side effects.
/// </summary>
public sealed class EmlCandidateDocument
{
    private readonly byte[] _bytes;

    internal EmlCandidateDocument(
        byte[] bytes,
        IEnumerable<EmailSaveDiagnostic> diagnostics,
        IReadOnlyDictionary<EmailMutableHeader, string> expectedHeaders,
        bool removedTransportAuthentication,
        IReadOnlySet<string> changedPartIds)
    {
        // Bytes, diagnostics, headers and part IDs are all copied here, so later changes to the
        // caller's collections do not alter the candidate.
        _bytes = (byte[])(bytes ?? throw new ArgumentNullException(nameof(bytes))).Clone();
        Diagnostics = Array.AsReadOnly(diagnostics.ToArray());
        ExpectedHeaders = new Dictionary<EmailMutableHeader, string>(expectedHeaders);
        RemovedTransportAuthentication = removedTransportAuthentication;
        // Part IDs compare ordinally, so IDs differing only in case are distinct.
        ChangedPartIds = new HashSet<string>(changedPartIds, StringComparer.Ordinal);
    }

    public int Length => _bytes.Length;
    public IReadOnlyList<EmailSaveDiagnostic> Diagnostics { get; }

    /// <summary>Returns a candidate copy; callers cannot mutate the cached bytes.</summary>
    public byte[] GetBytes() => (byte[])_bytes.Clone();

    /// <summary>
    /// Projects candidate bytes with at most <paramref name="maxBytes"/> source bytes without UTF-16 expansion before the limit is applied.
    /// Valid UTF-8 prefixes are displayed exactly; malformed byte sequences use a visible, non-round-trip byte projection.
    /// </summary>
    public EmlSourceTextProjection GetSourceTextProjection(int maxBytes)
    {
        // Zero or negative budgets are rejected; a budget larger than the message is clamped to
        // its length.
        if (maxBytes <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(maxBytes));
        }

        var projectedByteCount = Math.Min(maxBytes, _bytes.Length);
        const string byteProjectionMode = "ISO-8859-1 byte projection";
        var projectionMode = byteProjectionMode;
        string decoded;
        try
        {
            var utf8 = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);
            decoded = utf8.GetString(_bytes, 0, projectedByteCount);
            // A decode that does not encode back to exactly the same bytes is treated like invalid
            // UTF-8 and falls to the catch path.
            if (!utf8.GetBytes(decoded).AsSpan().SequenceEqual(_bytes.AsSpan(0, projectedByteCount)))
            {
                throw new DecoderFallbackException();
            }

            projectionMode = "UTF-8 exact round-trip";
        }
        catch (DecoderFallbackException)
        {
            // A prefix cut may split a trailing valid multi-byte sequence. Back off to the largest valid UTF-8
            // prefix within the same byte budget instead of replacing an otherwise assigned character.
            while (projectedByteCount > 0 && projectedByteCount < _bytes.Length && projectedByteCount + 3 >= maxBytes)
            {
                try
                {
                    var lastValid = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true).GetString(_bytes, 0, projectedByteCount);
                    return new EmlSourceTextProjection(lastValid, "UTF-8 exact round-trip", projectedByteCount, projectedByteCount < _bytes.Length);
                }
                catch (DecoderFallbackException)
                {
                    projectedByteCount--;
                }
            }

            // Raw MIME is a byte stream. Use latin-1 as an explicit byte projection for malformed byte sequences.
            projectedByteCount = Math.Min(maxBytes, _bytes.Length);
            decoded = Encoding.Latin1.GetString(_bytes, 0, projectedByteCount);
        }

        // The final flag reports truncation whenever fewer bytes were shown than the message
        // holds.
        return new EmlSourceTextProjection(decoded, projectionMode, projectedByteCount, projectedByteCount < _bytes.Length);
    }
    internal ReadOnlyMemory<byte> BytesMemory => _bytes;
    internal IReadOnlyDictionary<EmailMutableHeader, string> ExpectedHeaders { get; }
    internal bool RemovedTransportAuthentication { get; }
    internal IReadOnlySet<string> ChangedPartIds { get; }
}
