/*
 * Caps on EML source size, headers, MIME structure, addresses, decoded text and diagnostics, with
 * defaults such as 64 MiB of source and 32 MIME levels. Validate throws on a setting that is
 * non-positive or inconsistent.
 */
using System.Buffers;
using System.Text.Json;
using MimeKit;

namespace CalleVia.Services;

public sealed record EmlDocumentLimits(
    int MaxSourceBytes = 64 * 1024 * 1024,
    int MaxTotalHeaderBytes = 4 * 1024 * 1024,
    int MaxHeaderCount = 4096,
    int MaxHeaderLineBytes = 128 * 1024,
    int MaxPartCount = 1024,
    int MaxMimeDepth = 32,
    int MaxAddressGroupDepth = 16,
    int MaxAddressCount = 2048,
    int MaxAddressDisplayCharacters = 1024 * 1024,
    int MaxDecodedTextPartBytes = 8 * 1024 * 1024,
    int MaxTotalDecodedTextBytes = 32 * 1024 * 1024,
    int MaxDecodedTextCharacters = 8 * 1024 * 1024,
    int MaxDiagnostics = 512)
{
    internal void Validate()
    {
        // Every cap must be at least 1, and MaxDiagnostics at least 2.
        if (MaxSourceBytes <= 0 || MaxTotalHeaderBytes <= 0 || MaxHeaderCount <= 0 || MaxHeaderLineBytes <= 0 || MaxPartCount <= 0 || MaxMimeDepth <= 0
            || MaxAddressGroupDepth <= 0 || MaxAddressCount <= 0 || MaxAddressDisplayCharacters <= 0 || MaxDecodedTextPartBytes <= 0
            || MaxTotalDecodedTextBytes <= 0 || MaxDecodedTextCharacters <= 0 || MaxDiagnostics <= 1)
            throw new ArgumentOutOfRangeException(nameof(EmlDocumentLimits), "All EML safety limits must be positive.");
        // The defaults pass with 32 MiB total against 8 MiB per part, while a 4 MiB total with the
        // default per-part cap would throw.
        if (MaxTotalDecodedTextBytes < MaxDecodedTextPartBytes)
            throw new ArgumentException("The cumulative decoded-text limit cannot be smaller than the per-part limit.", nameof(EmlDocumentLimits));
    }
}
