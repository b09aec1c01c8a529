/*
 * Records for replace, delete and move edits on a group of text fragments. Each passes its
 * operation id and page index to PdfEditorEditOperation and names the group by TargetObjectId and
 * FragmentLocators. Each defaults its preview background to 0xFFFFFFFF, opaque white in ARGB.
 */
namespace CalleVia.Pdf;

/// <summary>
/// Carries a separate AddOperationId and AddedObjectId for the replacement text, and keeps
/// OriginalBounds alongside the new Bounds.
/// </summary>
public sealed record PdfReplaceTextGroupOperation(
    Guid OperationId,
    int PageIndex,
    Guid TargetObjectId,
    IReadOnlyList<PdfEditorObjectLocator> FragmentLocators,
    Guid AddOperationId,
    Guid AddedObjectId,
    string ReplacementText,
    PdfEditorPoint Origin,
    PdfEditorRect OriginalBounds,
    PdfEditorRect Bounds,
    PdfEditorTextStyle Style,
    uint PreviewBackgroundArgb = 0xFFFFFFFF)
    : PdfEditorEditOperation(OperationId, PageIndex);

public sealed record PdfDeleteTextGroupOperation(
    Guid OperationId,
    int PageIndex,
    Guid TargetObjectId,
    IReadOnlyList<PdfEditorObjectLocator> FragmentLocators,
    PdfEditorRect Bounds,
    uint PreviewBackgroundArgb = 0xFFFFFFFF)
    : PdfEditorEditOperation(OperationId, PageIndex);

/// <summary>
/// The move is held as a Delta point offset rather than as a destination.
/// </summary>
public sealed record PdfMoveTextGroupOperation(
    Guid OperationId,
    int PageIndex,
    Guid TargetObjectId,
    IReadOnlyList<PdfEditorObjectLocator> FragmentLocators,
    PdfEditorRect Bounds,
    PdfEditorPoint Delta,
    uint PreviewBackgroundArgb = 0xFFFFFFFF)
    : PdfEditorEditOperation(OperationId, PageIndex);
