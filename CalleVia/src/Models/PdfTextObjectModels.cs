/*
 * Two records describe text on a page. One carries a text object's text, placement, font, colour
 * and whether it may be edited. The other carries the same fields for one span of source text.
 */
namespace CalleVia.Models;

public sealed record PdfTextObjectDescriptor(
    Guid Id,
    Guid PageId,
    int SourceObjectIndex,
    string Text,
    PdfRectangle Bounds,
    PdfMatrix Matrix,
    string FontName,
    float FontSize,
    PdfColor FillColor,
    bool IsSafelyEditable,
    string EditRefusalReason,
    string Fingerprint,
    int TextRenderMode = 0);

/// <summary>
/// Along with those fields, each span stores its own index, its original text and an expected
/// object fingerprint.
/// </summary>
public sealed record PdfTextSourceSpan(
    int SourceSpanIndex,
    Guid ObjectId,
    int SourceObjectIndex,
    string ExpectedObjectFingerprint,
    string OriginalText,
    PdfRectangle Bounds,
    PdfMatrix Matrix,
    string FontName,
    float FontSize,
    PdfColor FillColor,
    bool IsSafelyEditable,
    string EditRefusalReason,
    int TextRenderMode = 0);
