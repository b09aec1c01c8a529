/*
 * Holds a shell page's address, security policy, raw bytes and sanitized projection.
 */
using System;

namespace CalleVia.Html
{
internal sealed record HtmlTrustedShellDocument(
    Uri Uri,
    string ContentSecurityPolicy,
    ReadOnlyMemory<byte> Content,
    HtmlSanitizedProjection Projection);
}
