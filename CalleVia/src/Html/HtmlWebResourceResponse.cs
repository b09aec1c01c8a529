/*
 * Immutable record bundling status, reason, content type, headers and body bytes.
 */
namespace CalleVia.Html;

internal sealed record HtmlWebResourceResponse(
    int StatusCode,
    string ReasonPhrase,
    string ContentType,
    string Headers,
    ReadOnlyMemory<byte> Content);
