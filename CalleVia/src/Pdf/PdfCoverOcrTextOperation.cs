namespace CalleVia.Pdf;

/// <summary>
/// Removes one frozen renderer-derived OCR object by covering its original bounds with an opaque background.
/// </summary>
public sealed record PdfCoverOcrTextOperation(
    Guid OperationId,
    int PageIndex,
    Guid TargetOcrObjectId,
    PdfEditorRect Bounds,
    uint BackgroundArgb = 0xFFFFFFFF) : PdfEditorEditOperation(OperationId, PageIndex);
