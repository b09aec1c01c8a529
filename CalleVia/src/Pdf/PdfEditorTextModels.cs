/*
 * Records describing a page's editable text: a layout holds one page's blocks, each block holds
 * lines, and each line holds words, glyphs and optional runs. Blocks come from native content or
 * OCR, and a selection marks an offset range inside one block.
 */
using System.Text.Json.Serialization;
using CalleVia.Models;

namespace CalleVia.Pdf;
public sealed record PdfEditorTextLine(
    Guid Id,
    int Start,
    int Length,
    string Text,
    PdfEditorRect Bounds,
    double Baseline,
    IReadOnlyList<PdfEditorTextWord> Words,
    IReadOnlyList<PdfEditorTextGlyph> Glyphs,
    IReadOnlyList<PdfEditorTextRun>? Runs = null);

public sealed record PdfEditorTextBlock(
    Guid Id,
    int PageIndex,
    string Text,
    PdfEditorRect Bounds,
    IReadOnlyList<PdfEditorTextLine> Lines,
    PdfEditorTextSource Source,
    bool IsSafelyEditable,
    PdfEditorTextStyle Style,
    PdfTextBlockDescriptor? SourceBlock = null,
    PdfEditorTextObject? OcrSourceObject = null,
    string? EditRefusalReason = null,
    PdfEditorTextObject? SourceTextObject = null)
{
    /// <summary>
    /// The derived flags below are left out of JSON output because they are computed from Source
    /// and the attached source objects.
    /// </summary>
    [JsonIgnore]
    public bool IsNative => Source == PdfEditorTextSource.Native && SourceBlock is not null;

    [JsonIgnore]
    public bool IsOcr => Source == PdfEditorTextSource.Ocr && OcrSourceObject is not null;

    /// <summary>
    /// Defers to SourceBlock when present; without it, any non-native source counts as
    /// reconstructable, so a Native block lacking SourceBlock reports false.
    /// </summary>
    [JsonIgnore]
    public bool CanReconstruct => SourceBlock?.CanReconstruct ?? Source != PdfEditorTextSource.Native;
}

public sealed record PdfEditorTextLayout(Guid PageId, int PageIndex, IReadOnlyList<PdfEditorTextBlock> Blocks);

/// <summary>
/// The anchor and active offsets may come in either order; for example, anchor 7 and active 3 give
/// Start 3, End 7 and Length 4.
/// </summary>
public readonly record struct PdfEditorTextSelection(Guid BlockId, int AnchorOffset, int ActiveOffset)
{
    public int Start => Math.Min(AnchorOffset, ActiveOffset);
    public int End => Math.Max(AnchorOffset, ActiveOffset);
    public int Length => End - Start;
    public bool IsEmpty => AnchorOffset == ActiveOffset;
}
