/*
 * Derives deterministic SHA-256 identities for PDF pages, text objects and whole edit graphs, so
 * equal inputs always give equal ids or fingerprints. Each public method feeds a fresh
 * IncrementalHash with a leading schema tag or parent id, then appends its fields in a fixed
 * order. The private Append helpers write length-prefixed UTF-8 strings, little-endian integers
 * and the raw IEEE bits of floating values. A page id seeds the object fingerprint, and the page
 * id plus that fingerprint seed the object id. Guid results keep 16 digest bytes with version bits
 * stamped; string results hex-encode the full digest, and nothing is shared between calls.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using CalleVia.Models;

namespace CalleVia.Services;

/// <summary>
/// Produces deterministic structural identities for PDF pages, source text objects, and edit graphs.
/// </summary>
public sealed class PdfDocumentFingerprintService
{
    /// <summary>
    /// Each of these tags is hashed first in its own digest, so editing one changes every value
    /// that method produces, and the three digests never share input bytes.
    /// </summary>
    private const string GraphSchema = "CalleVia.PdfEditGraph/v4";
    private const string ObjectSchema = "CalleVia.PdfTextObject/v1";
    private const string PageSchema = "CalleVia.PdfPageId/v1";

    /// <summary>
    /// Creates a stable page identifier from the original source byte hash and original page index.
    /// </summary>
    public Guid CreatePageId(ReadOnlySpan<byte> sourceSha256, int sourceIndex)
    {
        // SHA256.HashSizeInBytes is 32, so a hex string or a truncated digest passed as raw bytes
        // is rejected before hashing.
        if (sourceSha256.Length != SHA256.HashSizeInBytes) throw new ArgumentException("The source hash must contain 32 SHA-256 bytes.", nameof(sourceSha256));
        if (sourceIndex < 0) throw new ArgumentOutOfRangeException(nameof(sourceIndex));

        // The using disposes the hash even when a later append throws.
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        AppendString(hash, PageSchema);
        hash.AppendData(sourceSha256);
        // Index 2 is appended as 02 00 00 00, so each page of one source gets different input and
        // a different id.
        AppendInt32(hash, sourceIndex);
        // Only the first 16 of the 32 digest bytes survive into the Guid.
        return GuidFromHash(hash.GetHashAndReset());
    }

    /// <summary>
    /// Creates a stable object identifier from page identity and complete geometric/style/content fingerprint.
    /// </summary>
    public Guid CreateTextObjectId(Guid pageId, int sourceObjectIndex, string objectFingerprint)
    {
        // Null, empty and whitespace-only fingerprints are rejected; sourceObjectIndex is hashed
        // as given.
        ArgumentException.ThrowIfNullOrWhiteSpace(objectFingerprint);
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        // Guid.ToByteArray has a fixed 16-byte layout, and putting the page id first ties the
        // object id to its page.
        hash.AppendData(pageId.ToByteArray());
        AppendInt32(hash, sourceObjectIndex);
        AppendString(hash, objectFingerprint);
        return GuidFromHash(hash.GetHashAndReset());
    }

    /// <summary>
    /// Returns 64 uppercase hex characters of SHA-256 over the page id, object index, text, bounds,
    /// matrix, font, size, fill colour and render mode, so a change to any of them gives a
    /// different string; omitting textRenderMode hashes the same as passing 0.
    /// </summary>
    public string ComputeTextObjectFingerprint(
        Guid pageId,
        int sourceObjectIndex,
        string text,
        PdfRectangle bounds,
        PdfMatrix matrix,
        string? fontName,
        float fontSize,
        PdfColor fillColor,
        int textRenderMode = 0)
    {
        ArgumentNullException.ThrowIfNull(text);
        if (sourceObjectIndex < 0) throw new ArgumentOutOfRangeException(nameof(sourceObjectIndex));

        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        AppendString(hash, ObjectSchema);
        hash.AppendData(pageId.ToByteArray());
        AppendInt32(hash, sourceObjectIndex);
        AppendString(hash, text);
        AppendRectangle(hash, bounds);
        AppendMatrix(hash, matrix);
        // The presence byte keeps a null font name distinct from an empty one.
        AppendNullableString(hash, fontName);
        // The float's bit pattern is hashed, so sizes that compare equal but differ in bits, such
        // as 0f and -0f, give different fingerprints.
        AppendInt32(hash, BitConverter.SingleToInt32Bits(fontSize));
        // The four colour bytes have a fixed length and need no length prefix.
        hash.AppendData(new[] { fillColor.Red, fillColor.Green, fillColor.Blue, fillColor.Alpha });
        AppendInt32(hash, textRenderMode);
        return Convert.ToHexString(hash.GetHashAndReset());
    }

    /// <summary>
    /// Hashes the schema, the operation count and then every operation in list order, so reordering
    /// the same operations changes the fingerprint.
    /// </summary>
    public PdfDocumentFingerprint Compute(PdfEditGraph graph)
    {
        ArgumentNullException.ThrowIfNull(graph);
        ArgumentNullException.ThrowIfNull(graph.Operations);
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        AppendString(hash, GraphSchema);
        // The count prefix keeps a graph from matching another whose operation bytes happen to
        // continue the same stream.
        AppendInt32(hash, graph.Operations.Count);

        foreach (PdfEditOperation operation in graph.Operations)
        {
            ArgumentNullException.ThrowIfNull(operation);
            // The operation id comes before the type tag, so two otherwise identical operations
            // with different ids fingerprint differently.
            hash.AppendData(operation.OperationId.ToByteArray());
            // Each case writes a distinct tag byte, 1 through 9, so operations whose remaining
            // fields coincide, such as a delete and the start of a move on the same target, still
            // diverge.
            switch (operation)
            {
                case PdfReplaceTextOperation replace:
                    hash.AppendData(new byte[] { 1 });
                    // The expected object fingerprint is included, so the graph fingerprint
                    // changes whenever the targeted object's captured state changes.
                    AppendObjectTarget(hash, replace.PageId, replace.SourceObjectIndex, replace.ExpectedObjectFingerprint);
                    AppendString(hash, replace.ReplacementText);
                    break;
                case PdfMoveTextOperation move:
                    hash.AppendData(new byte[] { 2 });
                    AppendObjectTarget(hash, move.PageId, move.SourceObjectIndex, move.ExpectedObjectFingerprint);
                    AppendMatrix(hash, move.Matrix);
                    break;
                case PdfDeleteTextOperation delete:
                    hash.AppendData(new byte[] { 3 });
                    AppendObjectTarget(hash, delete.PageId, delete.SourceObjectIndex, delete.ExpectedObjectFingerprint);
                    break;
                case PdfAddTextOperation add:
                    hash.AppendData(new byte[] { 4 });
                    hash.AppendData(add.PageId.ToByteArray());
                    AppendString(hash, add.Text);
                    AppendDouble(hash, add.Origin.X);
                    AppendDouble(hash, add.Origin.Y);
                    AppendInt32(hash, BitConverter.SingleToInt32Bits(add.FontSize));
                    hash.AppendData(new[] { add.Color.Red, add.Color.Green, add.Color.Blue, add.Color.Alpha });
                    AppendString(hash, add.FontName);
                    AppendDouble(hash, add.HorizontalScale);
                    // A flag byte precedes the optional width: null hashes as 00 only, while 200.0
                    // hashes as 01 followed by eight bytes.
                    byte hasMaximumWidth = add.MaximumWidthPoints.HasValue ? (byte)1 : (byte)0;
                    hash.AppendData(new ReadOnlySpan<byte>(in hasMaximumWidth));
                    if (add.MaximumWidthPoints is { } maximumWidthPoints)
                        AppendDouble(hash, maximumWidthPoints);
                    byte forceEmbeddedFont = add.ForceEmbeddedFont ? (byte)1 : (byte)0;
                    hash.AppendData(new ReadOnlySpan<byte>(in forceEmbeddedFont));
                    break;
                case PdfRotatePageOperation rotate:
                    hash.AppendData(new byte[] { 5 });
                    hash.AppendData(rotate.PageId.ToByteArray());
                    // Quarter turns are hashed as given, not normalized, so 1 and 5 produce
                    // different fingerprints.
                    AppendInt32(hash, rotate.RotationQuarterTurns);
                    break;
                case PdfDeletePageOperation deletePage:
                    hash.AppendData(new byte[] { 6 });
                    hash.AppendData(deletePage.PageId.ToByteArray());
                    break;
                case PdfReorderPagesOperation reorder:
                    hash.AppendData(new byte[] { 7 });
                    // A null page order throws here, after the tag byte is appended and before
                    // anything else is hashed.
                    ArgumentNullException.ThrowIfNull(reorder.PageOrder);
                    AppendInt32(hash, reorder.PageOrder.Count);
                    // Page ids are hashed in list order, so swapping two entries changes the
                    // fingerprint.
                    foreach (Guid pageId in reorder.PageOrder)
                        hash.AppendData(pageId.ToByteArray());
                    break;
                case PdfCoverRectangleOperation cover:
                    hash.AppendData(new byte[] { 8 });
                    hash.AppendData(cover.PageId.ToByteArray());
                    AppendRectangle(hash, cover.Bounds);
                    hash.AppendData(new[] { cover.Color.Red, cover.Color.Green, cover.Color.Blue, cover.Color.Alpha });
                    break;
                case PdfReplaceTextBlockOperation replaceBlock:
                    hash.AppendData(new byte[] { 9 });
                    // The whole source block descriptor, including its spans, lines and glyphs, is
                    // hashed with the page id.
                    AppendBlock(hash, replaceBlock.PageId, replaceBlock.SourceBlock);
                    AppendString(hash, replaceBlock.ReplacementText);
                    break;
                default:
                    // An operation type without a case aborts the whole computation and no
                    // fingerprint is returned.
                    throw new NotSupportedException($"Unsupported PDF edit operation '{operation.GetType().Name}'.");
            }
        }

        // The full digest is hex-encoded into the returned fingerprint.
        return new PdfDocumentFingerprint(Convert.ToHexString(hash.GetHashAndReset()));
    }

    /// <summary>
    /// Appends every field of a block descriptor, then its source spans, then its lines with their
    /// glyphs, each list preceded by its count.
    /// </summary>
    private static void AppendBlock(
        IncrementalHash hash,
        Guid pageId,
        PdfTextBlockDescriptor block)
    {
        hash.AppendData(pageId.ToByteArray());
        hash.AppendData(block.Id.ToByteArray());
        AppendString(hash, block.Fingerprint);
        AppendString(hash, block.Text);
        AppendRectangle(hash, block.Bounds);
        // Enums are hashed through their int values, so renumbering an enum member changes
        // fingerprints.
        AppendInt32(hash, (int)block.Kind);
        AppendInt32(hash, (int)block.WritingMode);
        AppendNullableString(hash, block.DominantStyle.FontName);
        AppendInt32(hash, BitConverter.SingleToInt32Bits(block.DominantStyle.FontSize));
        // Four colour bytes plus three flag bytes make a fixed seven-byte group.
        hash.AppendData(new[]
        {
            block.DominantStyle.FillColor.Red,
            block.DominantStyle.FillColor.Green,
            block.DominantStyle.FillColor.Blue,
            block.DominantStyle.FillColor.Alpha,
            block.HasUniformStyle ? (byte)1 : (byte)0,
            block.IsSafelyEditable ? (byte)1 : (byte)0,
            block.CanReconstruct ? (byte)1 : (byte)0
        });
        AppendMatrix(hash, block.DominantStyle.Matrix);
        // Count prefixes keep nested lists unambiguous: a block with two spans and no lines cannot
        // hash like one with one span and one line.
        AppendInt32(hash, block.SourceSpans.Count);
        foreach (PdfTextSourceSpan span in block.SourceSpans)
        {
            AppendInt32(hash, span.SourceSpanIndex);
            hash.AppendData(span.ObjectId.ToByteArray());
            AppendInt32(hash, span.SourceObjectIndex);
            AppendString(hash, span.ExpectedObjectFingerprint);
            AppendString(hash, span.OriginalText);
            AppendRectangle(hash, span.Bounds);
            AppendMatrix(hash, span.Matrix);
            AppendNullableString(hash, span.FontName);
            AppendInt32(hash, BitConverter.SingleToInt32Bits(span.FontSize));
            hash.AppendData(new[]
            {
                span.FillColor.Red,
                span.FillColor.Green,
                span.FillColor.Blue,
                span.FillColor.Alpha,
                span.IsSafelyEditable ? (byte)1 : (byte)0
            });
            AppendInt32(hash, span.TextRenderMode);
        }

        AppendInt32(hash, block.Lines.Count);
        foreach (PdfTextLineDescriptor line in block.Lines)
        {
            hash.AppendData(line.Id.ToByteArray());
            AppendInt32(hash, line.Start);
            AppendInt32(hash, line.Length);
            AppendString(hash, line.Text);
            AppendRectangle(hash, line.Bounds);
            AppendDouble(hash, line.Baseline);
            AppendInt32(hash, line.Glyphs.Count);
            // Glyph lists are count-prefixed per line, so glyphs moving between adjacent lines
            // change the digest.
            foreach (PdfTextGlyphDescriptor glyph in line.Glyphs)
            {
                AppendInt32(hash, glyph.Start);
                AppendInt32(hash, glyph.Length);
                AppendString(hash, glyph.Text);
                AppendRectangle(hash, glyph.Bounds);
                AppendDouble(hash, glyph.BaselineOrigin.X);
                AppendDouble(hash, glyph.BaselineOrigin.Y);
                AppendInt32(hash, glyph.SourceSpanIndex);
                AppendInt32(hash, glyph.SourceTextStart);
                AppendInt32(hash, glyph.SourceTextLength);
                byte generatedSeparator = glyph.IsGeneratedSeparator ? (byte)1 : (byte)0;
                // Only the separator flag is hashed for this glyph field, as a single byte 00 or
                // 01.
                hash.AppendData(new ReadOnlySpan<byte>(in generatedSeparator));
            }
        }
    }

    /// <summary>
    /// Shared by the replace, move and delete cases, so all three encode their target identically.
    /// </summary>
    private static void AppendObjectTarget(IncrementalHash hash, Guid pageId, int sourceObjectIndex, string expectedFingerprint)
    {
        hash.AppendData(pageId.ToByteArray());
        AppendInt32(hash, sourceObjectIndex);
        AppendString(hash, expectedFingerprint);
    }

    /// <summary>
    /// Always writes 32 bytes in the order Left, Bottom, Right, Top.
    /// </summary>
    private static void AppendRectangle(IncrementalHash hash, PdfRectangle rectangle)
    {
        AppendDouble(hash, rectangle.Left);
        AppendDouble(hash, rectangle.Bottom);
        AppendDouble(hash, rectangle.Right);
        AppendDouble(hash, rectangle.Top);
    }

    /// <summary>
    /// Always writes 48 bytes: the six matrix entries A through F as raw double bits.
    /// </summary>
    private static void AppendMatrix(IncrementalHash hash, PdfMatrix matrix)
    {
        AppendDouble(hash, matrix.A);
        AppendDouble(hash, matrix.B);
        AppendDouble(hash, matrix.C);
        AppendDouble(hash, matrix.D);
        AppendDouble(hash, matrix.E);
        AppendDouble(hash, matrix.F);
    }

    private static void AppendNullableString(IncrementalHash hash, string? value)
    {
        // One byte 00 for null, or 01 followed by the length-prefixed string.
        byte present = value is null ? (byte)0 : (byte)1;
        hash.AppendData(new ReadOnlySpan<byte>(in present));
        if (value is not null)
            AppendString(hash, value);
    }

    /// <summary>
    /// "ab" becomes 02 00 00 00 61 62; the length prefix keeps ("ab","c") and ("a","bc") from
    /// hashing alike.
    /// </summary>
    private static void AppendString(IncrementalHash hash, string value)
    {
        ArgumentNullException.ThrowIfNull(value);
        // UTF-8 byte count, not character count, forms the prefix, so "é" gets length 2.
        byte[] bytes = Encoding.UTF8.GetBytes(value);
        AppendInt32(hash, bytes.Length);
        hash.AppendData(bytes);
    }

    private static void AppendInt32(IncrementalHash hash, int value)
    {
        Span<byte> bytes = stackalloc byte[sizeof(int)];
        // Little-endian is written explicitly, so results match across platforms of either byte
        // order.
        BinaryPrimitives.WriteInt32LittleEndian(bytes, value);
        hash.AppendData(bytes);
    }

    private static void AppendDouble(IncrementalHash hash, double value)
    {
        Span<byte> bytes = stackalloc byte[sizeof(double)];
        // Raw IEEE bits are hashed, so -0.0 and 0.0 differ, as do NaNs with different payloads.
        BinaryPrimitives.WriteInt64LittleEndian(bytes, BitConverter.DoubleToInt64Bits(value));
        hash.AppendData(bytes);
    }

    /// <summary>
    /// Keeps the first 16 digest bytes, then overwrites the version and variant bits, leaving 122
    /// bits from the hash.
    /// </summary>
    private static Guid GuidFromHash(ReadOnlySpan<byte> hash)
    {
        Span<byte> guidBytes = stackalloc byte[16];
        hash[..guidBytes.Length].CopyTo(guidBytes);
        // RFC 4122 version 5 bits are set for a deterministic name-based value.
        guidBytes[7] = (byte)((guidBytes[7] & 0x0F) | 0x50);
        // The top two bits of byte 8 become 10, the RFC 4122 variant, and with the Guid
        // constructor's little-endian first fields, byte 7 carries the version nibble shown in the
        // string form.
        guidBytes[8] = (byte)((guidBytes[8] & 0x3F) | 0x80);
        return new Guid(guidBytes);
    }
}
