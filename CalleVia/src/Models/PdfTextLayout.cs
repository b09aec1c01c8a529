namespace CalleVia.Models;

/// <summary>
/// Describes one logical text block derived from attributable PDF text objects.
/// A block is not necessarily a paragraph and not necessarily one source object.
/// It is an application-level region containing one or more source PDF text objects
/// whose text shares a reading order and safe editing context.
/// </summary>
public sealed record PdfTextBlockDescriptor(
    Guid Id,
    Guid PageId,
    int ReadingOrder,
    int ColumnIndex,
    PdfTextBlockKind Kind,
    PdfTextWritingMode WritingMode,
    string Text,
    PdfRectangle Bounds,
    IReadOnlyList<PdfTextLineDescriptor> Lines,
    IReadOnlyList<PdfTextSourceSpan> SourceSpans,
    PdfTextStyleDescriptor DominantStyle,
    bool HasUniformStyle,
    bool IsSafelyEditable,
    string EditRefusalReason,
    string Fingerprint,
    bool CanReconstruct = false,
    string ReconstructionRefusalReason = null);

/// <summary>
/// Complete derived text structure for one rendered document page.
/// </summary>
public sealed record PdfPageTextLayoutDescriptor(
    Guid PageId,
    int PageIndex,
    IReadOnlyList<PdfTextBlockDescriptor> Blocks);
