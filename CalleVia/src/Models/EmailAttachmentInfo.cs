/*
 * Immutable record describing one attachment part: file name, MIME type, content ID, encoded and
 * decoded sizes, and inline flag.
 */
namespace CalleVia.Models;

public sealed record EmailAttachmentInfo(
    string PartId,
    string FileName,
    string ContentType,
    string? ContentId,
    int EncodedSize,
    long? DecodedSize,
    bool IsInline);
