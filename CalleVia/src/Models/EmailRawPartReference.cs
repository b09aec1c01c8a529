/*
 * Records three byte spans of one MIME part inside a shared source blob: the whole part, its
 * header and its body. Each span is checked against the blob's length when the object is built.
 * SHA-256 digests of the whole span and of the body span are taken from the source only when first
 * requested, then cached. Array getters hand out copies, while the hex properties read the cached
 * arrays directly.
 */
using System.Security.Cryptography;

namespace CalleVia.Models;

public sealed class EmailRawPartReference
{
    private readonly EmailSourceBlob _source;
    /// <summary>
    /// Lazy defers hashing until first use, and its default thread-safe mode runs each factory at
    /// most once.
    /// </summary>
    private readonly Lazy<byte[]> _rawSha256;
    private readonly Lazy<byte[]> _bodySha256;

    internal EmailRawPartReference(
        EmailSourceBlob source,
        long sourceOffset,
        int sourceLength,
        long headerOffset,
        int headerLength,
        long bodyOffset,
        int bodyLength)
    {
        _source = source ?? throw new ArgumentNullException(nameof(source));
        ValidateSpan(source.Length, sourceOffset, sourceLength, nameof(sourceOffset));
        ValidateSpan(source.Length, headerOffset, headerLength, nameof(headerOffset));
        ValidateSpan(source.Length, bodyOffset, bodyLength, nameof(bodyOffset));

        SourceOffset = sourceOffset;
        SourceLength = sourceLength;
        HeaderOffset = headerOffset;
        HeaderLength = headerLength;
        BodyOffset = bodyOffset;
        BodyLength = bodyLength;
        _rawSha256 = new Lazy<byte[]>(() => _source.ComputeSha256(SourceOffset, SourceLength));
        _bodySha256 = new Lazy<byte[]>(() => _source.ComputeSha256(BodyOffset, BodyLength));
    }

    public long SourceOffset { get; }
    public int SourceLength { get; }
    public long HeaderOffset { get; }
    public int HeaderLength { get; }
    public long BodyOffset { get; }
    public int BodyLength { get; }

    /// <summary>
    /// Clone returns a copy, so a caller that changes the array cannot alter the cached digest or
    /// the hex strings.
    /// </summary>
    public byte[] GetRawSha256()
        => (byte[])_rawSha256.Value.Clone();

    public byte[] GetBodySha256()
        => (byte[])_bodySha256.Value.Clone();

    /// <summary>
    /// Convert.ToHexString gives uppercase hex with no separators.
    /// </summary>
    public string RawSha256Hex => Convert.ToHexString(_rawSha256.Value);
    public string BodySha256Hex => Convert.ToHexString(_bodySha256.Value);

    /// <summary>
    /// The returned memory comes from the source blob.
    /// </summary>
    internal ReadOnlyMemory<byte> GetBodyMemory()
        => _source.GetMemory(BodyOffset, BodyLength);

    private static void ValidateSpan(int sourceLength, long offset, int length, string parameterName)
    {
        // The check uses subtraction rather than offset + length, so large values cannot overflow.
        // For example, with length 100, offset 90 and length 20, 20 > 10 throws. An empty span at
        // offset 100 passes.
        if (offset < 0 || length < 0 || offset > sourceLength || length > sourceLength - offset)
        {
            throw new ArgumentOutOfRangeException(
                parameterName,
                "The MIME source span is outside the immutable source clone.");
        }
    }
}
