/*
 * Holds an opened EML message as an immutable byte blob paired with a parsed graph of headers,
 * addresses, MIME parts, body candidates, attachments, security flags and diagnostics.
 * EmlDocumentOpenResult wraps an internal EmailSourceBlob and hands out byte copies, read-only
 * streams, SHA-256 hashes and text projections. A projection is labelled UTF-8 when strict
 * decoding round-trips every byte, and falls back to a Latin-1 projection otherwise.
 * EmailDocumentGraph copies every input sequence into read-only arrays at construction and
 * flattens the MIME tree into Parts. EmailSecurityState records signature and encryption states as
 * given and performs no verification.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace CalleVia.Models;

/// <summary>
/// Immutable result of opening an EML file: the exact source bytes and the parsed message graph.
/// </summary>
public sealed class EmlDocumentOpenResult
{
    private readonly EmailSourceBlob _source;
    /// <summary>
    /// Caches the full-source text. ExecutionAndPublication makes concurrent first readers share
    /// one decode instead of racing to create several.
    /// </summary>
    private readonly Lazy<SourceTextProjection> _sourceText;

    internal EmlDocumentOpenResult(
        string? sourcePath,
        DateTime? lastWriteTimeUtc,
        EmailSourceBlob source,
        EmailDocumentGraph graph)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(graph);
        // A blank or whitespace path becomes null. Any other path is resolved to an absolute path,
        // so a relative path depends on the current directory at construction time.
        SourcePath = string.IsNullOrWhiteSpace(sourcePath) ? null : Path.GetFullPath(sourcePath);
        LastWriteTimeUtc = lastWriteTimeUtc;
        _source = source;
        Graph = graph;
        // Nothing is decoded here. The whole blob is decoded on the first read of SourceText or
        // SourceTextEncodingName, and both read the same cached result.
        _sourceText = new Lazy<SourceTextProjection>(
            () => CreateSourceTextProjection(_source.GetMemory(0, _source.Length).Span),
            LazyThreadSafetyMode.ExecutionAndPublication);
    }

    public string? SourcePath { get; }
    public DateTime? LastWriteTimeUtc { get; }
    /// <summary>
    /// Counts bytes, not characters of the projected text.
    /// </summary>
    public int SourceLength => _source.Length;

    /// <summary>
    /// Lazy text projection of the complete exact source. It is produced only when first requested.
    /// </summary>
    public string SourceText => _sourceText.Value.Text;

    public string SourceTextEncodingName => _sourceText.Value.EncodingName;
    public EmailDocumentGraph Graph { get; }

    /// <summary>
    /// Returns a fresh clone, so callers cannot change the blob through the returned array.
    /// </summary>
    public byte[] GetSourceBytes() => _source.GetBytes();
    public byte[] GetSourceBytes(int offset, int count) => _source.GetBytes(offset, count);
    /// <summary>
    /// The stream is read-only and reads the blob's own buffer without copying it.
    /// </summary>
    public Stream OpenSourceRead() => _source.OpenRead();

    /// <summary>
    /// Projects only a finite prefix of the immutable exact source as text, reporting how many bytes
    /// were used and whether the source was truncated.
    /// </summary>
    public EmlSourceTextProjection GetSourceTextProjection(int maxBytes)
    {
        // A zero or negative limit is rejected. A limit larger than the source is clamped on the
        // next line.
        if (maxBytes <= 0) throw new ArgumentOutOfRangeException(nameof(maxBytes));
        var count = Math.Min(maxBytes, _source.Length);
        var projection = CreateSourceTextProjection(_source.GetMemory(0, count).Span);

        // A prefix of a UTF-8 source may end inside a multi-byte character. Back off by at most
        // three bytes to the character boundary so truncation alone does not mislabel the text as ISO-8859-1.
        if (projection.EncodingName.StartsWith("ISO-8859-1", StringComparison.Ordinal) && count < _source.Length)
        {
            // Example: the source is four ASCII bytes followed by a three-byte UTF-8 character,
            // and maxBytes is 5. Byte 5 is a lone lead byte, so strict decoding throws and the
            // prefix gets the Latin-1 label. With backoff 1 the four ASCII bytes decode as UTF-8,
            // and count becomes 4. If no shorter prefix decodes as UTF-8, the Latin-1 projection
            // and the original count stand. Capping at count keeps count - backoff non-negative.
            for (var backoff = 1; backoff <= Math.Min(3, count); backoff++)
            {
                var candidate = CreateSourceTextProjection(_source.GetMemory(0, count - backoff).Span);
                if (candidate.EncodingName.StartsWith("UTF-8", StringComparison.Ordinal))
                {
                    projection = candidate;
                    count -= backoff;
                    break;
                }
            }
        }

        // Truncated is judged from the final count, so a prefix that was shortened by backoff is
        // reported as truncated.
        return new EmlSourceTextProjection(projection.Text, projection.EncodingName, count, count < _source.Length);
    }
    /// <summary>
    /// Hands out a clone of the cached hash, so the cached value cannot be altered by callers.
    /// </summary>
    public byte[] GetSourceSha256() => _source.GetSha256();
    /// <summary>
    /// Convert.ToHexString produces uppercase hex with no separators.
    /// </summary>
    public string SourceSha256Hex => _source.Sha256Hex;

    /// <summary>Preserves the already-decoded immutable blob/graph and binds them to a new file identity.</summary>
    internal EmlDocumentOpenResult Reidentify(string sourcePath, DateTime lastWriteTimeUtc)
        => new(sourcePath, lastWriteTimeUtc, _source, Graph);

    private static SourceTextProjection CreateSourceTextProjection(ReadOnlySpan<byte> bytes)
    {
        try
        {
            // throwOnInvalidBytes is true, so malformed UTF-8 throws DecoderFallbackException
            // instead of being replaced with U+FFFD.
            var utf8 = new UTF8Encoding(false, true);
            var text = utf8.GetString(bytes);
            // The UTF-8 label is given only when re-encoding the decoded text reproduces every
            // input byte. Any difference falls through to the Latin-1 projection.
            if (utf8.GetBytes(text).AsSpan().SequenceEqual(bytes))
                return new SourceTextProjection(text, "UTF-8 exact round-trip");
        }
        catch (DecoderFallbackException)
        {
            // Fall through to the byte-preserving projection below.
        }

        // Latin-1 maps each byte to exactly one char in U+0000–U+00FF. The text therefore has one
        // character per byte, and every byte value can be recovered from it.
        return new SourceTextProjection(
            Encoding.Latin1.GetString(bytes),
            "ISO-8859-1 byte projection");
    }

    private sealed record SourceTextProjection(string Text, string EncodingName);
}

/// <summary>Read-only exact representation of the memory-backed immutable source blob.</summary>
internal sealed class EmailSourceBlob
{
    /// <summary>
    /// The constructor stores the caller's array itself, so the caller must not modify that array
    /// afterward or the blob's contents and cached hash will disagree.
    /// </summary>
    private readonly byte[] _bytes;
    private readonly Lazy<byte[]> _sha256;

    public EmailSourceBlob(byte[] bytes)
    {
        ArgumentNullException.ThrowIfNull(bytes);
        _bytes = bytes;
        // The hash is computed at most once, on first request, over the whole array.
        _sha256 = new Lazy<byte[]>(() => SHA256.HashData(_bytes), LazyThreadSafetyMode.ExecutionAndPublication);
    }

    public int Length => _bytes.Length;
    public string Sha256Hex => Convert.ToHexString(_sha256.Value);
    public byte[] GetBytes() => (byte[])_bytes.Clone();

    public byte[] GetBytes(int offset, int count)
    {
        // The comparison count > Length - offset avoids the overflow that offset + count could
        // hit. Example: Length 10, offset 8, count 3 gives 3 > 2, which throws. The exception
        // names offset even when count is the bad value.
        if (offset < 0 || count < 0 || offset > _bytes.Length || count > _bytes.Length - offset)
            throw new ArgumentOutOfRangeException(nameof(offset));
        return _bytes.AsSpan(offset, count).ToArray();
    }

    public byte[] GetSha256() => (byte[])_sha256.Value.Clone();
    /// <summary>
    /// The checked cast throws OverflowException when offset exceeds int.MaxValue. A range outside
    /// the array throws ArgumentOutOfRangeException from the ReadOnlyMemory constructor.
    /// </summary>
    public ReadOnlyMemory<byte> GetMemory(long offset, int length) => new(_bytes, checked((int)offset), length);
    /// <summary>
    /// With publiclyVisible set to false, GetBuffer and TryGetBuffer do not expose the backing
    /// array to stream consumers.
    /// </summary>
    public Stream OpenRead() => new MemoryStream(_bytes, 0, _bytes.Length, writable: false, publiclyVisible: false);

    /// <summary>
    /// Hashes only the requested slice, read in place without copying it. The same range rules as
    /// GetMemory apply.
    /// </summary>
    public byte[] ComputeSha256(long offset, int length)
        => SHA256.HashData(new ReadOnlySpan<byte>(_bytes, checked((int)offset), length));
}

public sealed class EmailDocumentGraph
{
    internal EmailDocumentGraph(
        IEnumerable<EmailHeaderField> headers,
        IEnumerable<EmailAddress> from,
        EmailAddress? sender,
        IEnumerable<EmailAddress> replyTo,
        IEnumerable<EmailAddress> to,
        IEnumerable<EmailAddress> cc,
        IEnumerable<EmailAddress> bcc,
        string subject,
        DateTimeOffset? date,
        string? messageId,
        string? inReplyTo,
        IEnumerable<string> references,
        EmailMimePart? rootPart,
        EmailBodyCandidate? plainTextBody,
        EmailBodyCandidate? htmlBody,
        IEnumerable<EmailCidResourceLink> cidResources,
        IEnumerable<EmailAttachmentInfo> attachments,
        EmailSecurityState security,
        IEnumerable<EmailDiagnostic> diagnostics)
    {
        // Freeze materializes each sequence with ToArray, so later changes to the caller's
        // collections do not show through. A null sequence throws here.
        Headers = Freeze(headers);
        From = Freeze(from);
        Sender = sender;
        ReplyTo = Freeze(replyTo);
        To = Freeze(to);
        Cc = Freeze(cc);
        Bcc = Freeze(bcc);
        // A null subject is stored as an empty string, so Subject is never null.
        Subject = subject ?? string.Empty;
        Date = date;
        MessageId = messageId;
        InReplyTo = inReplyTo;
        References = Freeze(references);
        RootPart = rootPart;
        // Parts is a depth-first pre-order walk. Example: a root with children A and B, where A
        // has child A1, gives root, A, A1, B. A null root gives an empty list.
        Parts = Array.AsReadOnly(Flatten(rootPart).ToArray());
        PlainTextBody = plainTextBody;
        HtmlBody = htmlBody;
        CidResources = Freeze(cidResources);
        Attachments = Freeze(attachments);
        Security = security;
        Diagnostics = Freeze(diagnostics);
    }

    public IReadOnlyList<EmailHeaderField> Headers { get; }
    public IReadOnlyList<EmailAddress> From { get; }
    public EmailAddress? Sender { get; }
    public IReadOnlyList<EmailAddress> ReplyTo { get; }
    public IReadOnlyList<EmailAddress> To { get; }
    public IReadOnlyList<EmailAddress> Cc { get; }
    public IReadOnlyList<EmailAddress> Bcc { get; }
    public string Subject { get; }
    public DateTimeOffset? Date { get; }
    public string? MessageId { get; }
    public string? InReplyTo { get; }
    public IReadOnlyList<string> References { get; }
    public EmailMimePart? RootPart { get; }
    public IReadOnlyList<EmailMimePart> Parts { get; }
    public EmailBodyCandidate? PlainTextBody { get; }
    public EmailBodyCandidate? HtmlBody { get; }
    public IReadOnlyList<EmailCidResourceLink> CidResources { get; }
    public IReadOnlyList<EmailAttachmentInfo> Attachments { get; }
    public EmailSecurityState Security { get; }
    public IReadOnlyList<EmailDiagnostic> Diagnostics { get; }

    // A message-rfc822 part is retained as a nested graph only. It is not
    // flattened into the outer Parts collection, which would duplicate ordinary MIME paths.
    private static IEnumerable<EmailMimePart> Flatten(EmailMimePart? part)
    {
        if (part is null) yield break;
        yield return part;
        // Each level of recursion re-yields its items through the level above, so the cost of
        // enumeration grows with tree depth. This is paid once here because the result is stored
        // as an array.
        foreach (var child in part.Children)
            foreach (var item in Flatten(child)) yield return item;
    }

    private static IReadOnlyList<T> Freeze<T>(IEnumerable<T> values) => Array.AsReadOnly(values.ToArray());
}

/// <summary>
/// The explicit constructor and the Deconstruct method below use the same parameter order, so
/// positional construction and deconstruction line up field for field.
/// </summary>
public sealed record EmailSecurityState
{
    public EmailSecurityState(
        EmailSignatureState Dkim,
        EmailSignatureState Arc,
        EmailSignatureState SmimeSignature,
        EmailEncryptionState SmimeEncryption,
        EmailSignatureState OpenPgpSignature,
        EmailEncryptionState OpenPgpEncryption,
        EmailSignatureState OtherSignature,
        EmailEncryptionState OtherEncryption,
        bool HasUnknownCryptographicContent)
    {
        this.Dkim = Dkim;
        this.Arc = Arc;
        this.SmimeSignature = SmimeSignature;
        this.SmimeEncryption = SmimeEncryption;
        this.OpenPgpSignature = OpenPgpSignature;
        this.OpenPgpEncryption = OpenPgpEncryption;
        this.OtherSignature = OtherSignature;
        this.OtherEncryption = OtherEncryption;
        this.HasUnknownCryptographicContent = HasUnknownCryptographicContent;
    }

    public EmailSignatureState Dkim { get; init; }
    public EmailSignatureState Arc { get; init; }
    public EmailSignatureState SmimeSignature { get; init; }
    public EmailEncryptionState SmimeEncryption { get; init; }
    public EmailSignatureState OpenPgpSignature { get; init; }
    public EmailEncryptionState OpenPgpEncryption { get; init; }
    public EmailSignatureState OtherSignature { get; init; }
    public EmailEncryptionState OtherEncryption { get; init; }
    public bool HasUnknownCryptographicContent { get; init; }
    /// <summary>
    /// Any state other than None counts, so this is true when a signature exists even if it
    /// was never verified.
    /// </summary>
    public bool HasAnySignature => Dkim != EmailSignatureState.None
        || Arc != EmailSignatureState.None
        || SmimeSignature != EmailSignatureState.None
        || OpenPgpSignature != EmailSignatureState.None
        || OtherSignature != EmailSignatureState.None;
    /// <summary>
    /// As with signatures, any non-None encryption state counts, even though nothing is decrypted.
    /// </summary>
    public bool HasAnyEncryption => SmimeEncryption != EmailEncryptionState.None
        || OpenPgpEncryption != EmailEncryptionState.None
        || OtherEncryption != EmailEncryptionState.None;

    // No cryptographic verification or decryption is performed; these always report false.
    public bool WasCryptographicallyVerified => false;
    public bool WasDecrypted => false;

    /// <summary>
    /// Out parameters follow the constructor order, so deconstruction can be used to copy one state
    /// into a new EmailSecurityState.
    /// </summary>
    public void Deconstruct(
        out EmailSignatureState Dkim,
        out EmailSignatureState Arc,
        out EmailSignatureState SmimeSignature,
        out EmailEncryptionState SmimeEncryption,
        out EmailSignatureState OpenPgpSignature,
        out EmailEncryptionState OpenPgpEncryption,
        out EmailSignatureState OtherSignature,
        out EmailEncryptionState OtherEncryption,
        out bool HasUnknownCryptographicContent)
    {
        Dkim = this.Dkim;
        Arc = this.Arc;
        SmimeSignature = this.SmimeSignature;
        SmimeEncryption = this.SmimeEncryption;
        OpenPgpSignature = this.OpenPgpSignature;
        OpenPgpEncryption = this.OpenPgpEncryption;
        OtherSignature = this.OtherSignature;
        OtherEncryption = this.OtherEncryption;
        HasUnknownCryptographicContent = this.HasUnknownCryptographicContent;
    }
}

public sealed class EmailMimePart
{
    internal EmailMimePart(
        string partId,
        string? parentPartId,
        int depth,
        string contentType,
        string mediaType,
        string mediaSubtype,
        string? charset,
        string? fileName,
        string? contentId,
        string? contentLocation,
        string? contentDisposition,
        string contentTransferEncoding,
        bool isAttachment,
        bool isInline,
        IEnumerable<EmailHeaderField> headers,
        IEnumerable<EmailMimePart> children,
        EmailDocumentGraph? nestedMessage,
        EmailRawPartReference rawReference)
    {
        // Only these identifying strings and rawReference are validated. Depth, parentPartId and
        // the optional descriptors are stored exactly as given.
        ArgumentException.ThrowIfNullOrWhiteSpace(partId);
        ArgumentException.ThrowIfNullOrWhiteSpace(contentType);
        ArgumentException.ThrowIfNullOrWhiteSpace(mediaType);
        ArgumentException.ThrowIfNullOrWhiteSpace(mediaSubtype);
        ArgumentException.ThrowIfNullOrWhiteSpace(contentTransferEncoding);
        ArgumentNullException.ThrowIfNull(rawReference);
        PartId = partId;
        ParentPartId = parentPartId;
        Depth = depth;
        ContentType = contentType;
        MediaType = mediaType;
        MediaSubtype = mediaSubtype;
        Charset = charset;
        FileName = fileName;
        ContentId = contentId;
        ContentLocation = contentLocation;
        ContentDisposition = contentDisposition;
        ContentTransferEncoding = contentTransferEncoding;
        IsAttachment = isAttachment;
        IsInline = isInline;
        // Headers and children are copied into read-only arrays, so the part cannot be changed
        // later through the caller's collections.
        Headers = Array.AsReadOnly(headers.ToArray());
        Children = Array.AsReadOnly(children.ToArray());
        NestedMessage = nestedMessage;
        RawReference = rawReference;
    }

    public string PartId { get; }
    public string? ParentPartId { get; }
    public int Depth { get; }
    public string ContentType { get; }
    public string MediaType { get; }
    public string MediaSubtype { get; }
    public string? Charset { get; }
    public string? FileName { get; }
    public string? ContentId { get; }
    public string? ContentLocation { get; }
    public string? ContentDisposition { get; }
    public string ContentTransferEncoding { get; }
    public bool IsAttachment { get; }
    public bool IsInline { get; }
    /// <summary>
    /// Derived from having child parts rather than from MediaType, so a part declared as multipart
    /// but with no parsed children reports false.
    /// </summary>
    public bool IsMultipart => Children.Count > 0;
    /// <summary>
    /// A part that holds a nested message reports true here, and that message's parts stay inside
    /// NestedMessage instead of appearing in the outer Parts list.
    /// </summary>
    public bool IsNestedMessage => NestedMessage is not null;
    public IReadOnlyList<EmailHeaderField> Headers { get; }
    public IReadOnlyList<EmailMimePart> Children { get; }
    public EmailDocumentGraph? NestedMessage { get; }
    public EmailRawPartReference RawReference { get; }
}
