using System;
using System.Collections.Generic;

namespace CalleVia.Models;

/// <summary>
/// Identifies a single painted glyph in the source PDF content stream.
/// </summary>
/// <param name="Start">The glyph start offset in the extracted PDF text.</param>
/// <param name="Length">The glyph length in extracted PDF text characters.</param>
/// <param name="Text">The visible text extracted for the glyph.</param>
/// <param name="Bounds">The glyph text-space bounding rectangle.</param>
/// <param name="BaselineOrigin">The glyph baseline origin in text-space points.</param>
/// <param name="SourceSpanIndex">The extracted text span index that produced the glyph, or -1 for laid-out text.</param>
/// <param name="SourceTextStart">The glyph start offset within the extracted span.</param>
/// <param name="SourceTextLength">The glyph length within the extracted span.</param>
/// <param name="IsGeneratedSeparator">Whether the glyph was inserted only to normalize line segmentation.</param>
public sealed record PdfTextGlyphDescriptor(
    int Start,
    int Length,
    string Text,
    PdfRectangle Bounds,
    PdfPoint BaselineOrigin,
    int SourceSpanIndex = -1,
    int SourceTextStart = 0,
    int SourceTextLength = 0,
    bool IsGeneratedSeparator = false);

/// <summary>
/// Identifies one whitespace-separated word inside a PDF text line.
/// </summary>
/// <param name="Start">The word start offset in the extracted PDF text.</param>
/// <param name="Length">The word length in extracted PDF text characters.</param>
/// <param name="Text">The word text.</param>
/// <param name="Bounds">The combined text-space bounding rectangle for the word.</param>
/// <param name="Glyphs">The painted glyphs that make up the word.</param>
public sealed record PdfTextWordDescriptor(
    int Start,
    int Length,
    string Text,
    PdfRectangle Bounds,
    IReadOnlyList<PdfTextGlyphDescriptor> Glyphs);

/// <summary>
/// Identifies one rendered text line in a PDF page.
/// </summary>
/// <param name="Id">The identifier of the source text item.</param>
/// <param name="Start">The line start offset in the extracted PDF text.</param>
/// <param name="Length">The line length in extracted PDF text characters.</param>
/// <param name="Text">The line text.</param>
/// <param name="Bounds">The combined text-space bounding rectangle of every painted glyph in the line.</param>
/// <param name="Baseline">The line baseline.</param>
/// <param name="Words">The whitespace-separated words painted in the line.</param>
/// <param name="Glyphs">The painted glyphs that make up the line.</param>
public sealed record PdfTextLineDescriptor(
    Guid Id,
    int Start,
    int Length,
    string Text,
    PdfRectangle Bounds,
    double Baseline,
    IReadOnlyList<PdfTextWordDescriptor> Words,
    IReadOnlyList<PdfTextGlyphDescriptor> Glyphs);

/// <summary>
/// Identifies the text-space font and color state that produced text glyphs.
/// </summary>
/// <param name="FontName">The font resource name selected by the text state when available.</param>
/// <param name="FontSize">The font size used by the text state.</param>
/// <param name="FillColor">The non-stroking color assigned during glyph painting.</param>
/// <param name="Matrix">The text-space transformation matrix active for glyph painting.</param>
public sealed record PdfTextStyleDescriptor(
    string FontName,
    float FontSize,
    PdfColor FillColor,
    PdfMatrix Matrix);
