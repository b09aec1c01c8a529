/*
 * Defines immutable records describing edits to PDF pages, each passing its operation id and page
 * id to the shared base record. Edits to existing text name their target by source object index
 * plus an expected fingerprint. Block replacement instead stores a snapshot of the source block,
 * whose line, word, glyph and span collections are copied into read-only arrays.
 */
namespace CalleVia.Models;

public sealed record PdfMoveTextOperation(
    Guid OperationId,
    Guid PageId,
    int SourceObjectIndex,
    string ExpectedObjectFingerprint,
    PdfMatrix Matrix) : PdfPageEditOperation(OperationId, PageId)
{
    /// <summary>
    /// Optional and init-only, so it stays null unless set in an object initializer.
    /// </summary>
    public IReadOnlyList<string>? SelectedFontNames { get; init; }
}

public sealed record PdfDeleteTextOperation(
    Guid OperationId,
    Guid PageId,
    int SourceObjectIndex,
    string ExpectedObjectFingerprint) : PdfPageEditOperation(OperationId, PageId);

public sealed record PdfReplaceTextBlockOperation : PdfPageEditOperation
{
    public PdfReplaceTextBlockOperation(
        Guid operationId,
        Guid pageId,
        PdfTextBlockDescriptor sourceBlock,
        string replacementText) : base(operationId, pageId)
    {
        ArgumentNullException.ThrowIfNull(sourceBlock);
        ArgumentNullException.ThrowIfNull(replacementText);

        // Storing the frozen copy rather than the argument means later changes to the caller's
        // lists do not alter this operation.
        SourceBlock = PdfTextBlockSnapshot.Freeze(sourceBlock);
        ReplacementText = replacementText;
    }

    public PdfTextBlockDescriptor SourceBlock { get; }

    public string ReplacementText { get; }
}

internal static class PdfTextBlockSnapshot
{
    public static PdfTextBlockDescriptor Freeze(PdfTextBlockDescriptor source)
    {
        ArgumentNullException.ThrowIfNull(source);

        // Each line goes through the private overload, so the nested word and glyph lists are
        // copied too, not just the outer list.
        var lines = source.Lines.Select(Freeze).ToArray();
        var spans = source.SourceSpans.ToArray();

        // The with expression keeps every other property of the descriptor and swaps in only the
        // copied collections.
        return source with
        {
            Lines = Array.AsReadOnly(lines),
            SourceSpans = Array.AsReadOnly(spans)
        };
    }

    private static PdfTextLineDescriptor Freeze(PdfTextLineDescriptor source)
    {
        var glyphs = source.Glyphs.ToArray();
        // Each word holds its own glyph list, so words are rebuilt separately from the line's
        // glyph list.
        var words = source.Words
            .Select(word => word with
            {
                Glyphs = Array.AsReadOnly(word.Glyphs.ToArray())
            })
            .ToArray();

        return source with
        {
            Words = Array.AsReadOnly(words),
            Glyphs = Array.AsReadOnly(glyphs)
        };
    }
}

/// <summary>
/// Only Text, Origin, FontSize and Color are required; the rest default, for example Helvetica at
/// horizontal scale 1 with no width limit.
/// </summary>
public sealed record PdfAddTextOperation(
    Guid OperationId,
    Guid PageId,
    string Text,
    PdfPoint Origin,
    float FontSize,
    PdfColor Color,
    string FontName = "Helvetica",
    double HorizontalScale = 1,
    double? MaximumWidthPoints = null,
    bool ForceEmbeddedFont = false,
    bool OpaqueRectangleMode = false) : PdfPageEditOperation(OperationId, PageId);

public sealed record PdfRotatePageOperation(
    Guid OperationId,
    Guid PageId,
    int RotationQuarterTurns) : PdfPageEditOperation(OperationId, PageId);

public sealed record PdfDeletePageOperation(
    Guid OperationId,
    Guid PageId) : PdfPageEditOperation(OperationId, PageId);
