/*
 * Immutable record holding one body part's text with its kind, charset, language and truncation
 * flag.
 */
namespace CalleVia.Models;

public sealed record EmailBodyCandidate(
    string PartId,
    EmailBodyKind Kind,
    string Text,
    string Charset,
    string? ContentLanguage,
    bool IsTruncated);
