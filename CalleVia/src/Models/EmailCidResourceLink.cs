/*
 * Immutable record linking a content ID to a part, with flags for whether HTML references it and
 * whether the link is ambiguous.
 */
namespace CalleVia.Models;

public sealed record EmailCidResourceLink(
    string ContentId,
    string PartId,
    string ContentType,
    int EncodedSize,
    bool IsReferencedByHtml,
    bool IsAmbiguous);
