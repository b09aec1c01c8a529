/*
 * Immutable description of one page edit; only OperationId and PageIndex go to the base record.
 */
using System;

namespace CalleVia.Pdf;

/// <summary>
/// BackgroundArgb defaults to 0xFFFFFFFFu when callers omit it.
/// </summary>
public sealed record PdfOverlayOcrTextOperation(
    Guid OperationId,
    int PageIndex,
    Guid TargetOcrObjectId,
    Guid AddOperationId,
    Guid AddedObjectId,
    string Text,
    PdfEditorPoint Origin,
    PdfEditorRect CoveredBounds,
    PdfEditorRect Bounds,
    PdfEditorTextStyle Style,
    uint BackgroundArgb = 0xFFFFFFFFu)
    : PdfEditorEditOperation(OperationId, PageIndex);
