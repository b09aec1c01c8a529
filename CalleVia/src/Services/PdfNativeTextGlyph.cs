/*
 * Describes one positioned glyph with its source text span, bounds, baseline origin and matrix;
 * the page text index defaults to -1.
 */
using CalleVia.Models;

namespace CalleVia.Services;

internal sealed record PdfNativeTextGlyph(
    int SourceObjectIndex,
    string Text,
    int SourceTextStart,
    int SourceTextLength,
    PdfRectangle Bounds,
    PdfPoint BaselineOrigin,
    PdfMatrix Matrix,
    bool HasReliableSourceMapping,
    int PageTextIndex = -1,
    bool IsProducerDiscretionaryHyphen = false);
