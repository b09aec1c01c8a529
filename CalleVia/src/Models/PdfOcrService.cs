/*
 * Defines the data passed to and returned from OCR: a request carries PNG bytes and a model that
 * defaults to Luna. A result holds text blocks with bounding boxes, review flags and token usage.
 * Two IOException subtypes separate invalid results from transport failures, and only the
 * transport failure carries an optional HTTP status code.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;

namespace CalleVia.Models;

public sealed record PdfOcrRequest(
    ReadOnlyMemory<byte> PngBytes,
    PdfOcrModel Model = PdfOcrModel.Luna);

public sealed record PdfOcrBoundingBox(double X0, double Y0, double X1, double Y1);

public sealed record PdfOcrBlock(
    int Order,
    PdfOcrBlockKind Kind,
    string Text,
    PdfOcrBoundingBox BoundingBox);

public sealed record PdfOcrUsage(long InputTokens, long OutputTokens, long TotalTokens);

public sealed record PdfOcrResult(
    PdfOcrModel RequestedModel,
    string ReturnedModel,
    IReadOnlyList<PdfOcrBlock> Blocks,
    bool ReviewNeeded,
    IReadOnlyList<string> ReviewNotes,
    PdfOcrUsage Usage)
{
    /// <summary>
    /// Joins block texts in list order, not by Order, and rebuilds the string on each access;
    /// blocks "A" and "B" give "A" and "B" on separate lines, and an empty list gives an empty
    /// string.
    /// </summary>
    public string Text => string.Join(Environment.NewLine, Blocks.Select(block => block.Text));
}

public sealed class PdfOcrValidationException : IOException
{
    public PdfOcrValidationException(string message)
        : base(message)
    {
    }

    public PdfOcrValidationException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}

public sealed class PdfOcrTransportException : IOException
{
    public PdfOcrTransportException(string message, HttpStatusCode? statusCode = null)
        : base(message)
    {
        // Stays null when the caller passes no status code.
        StatusCode = statusCode;
    }

    public HttpStatusCode? StatusCode { get; }
}
