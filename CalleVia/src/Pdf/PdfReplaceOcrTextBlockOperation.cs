/*
 * Immutable edit record; OperationId and PageIndex go to the base, and every argument is required.
 */
using System;
using System.Collections.Generic;

namespace CalleVia.Pdf;

/// <summary>
/// Record equality compares ReplacementLines by list reference, not item by item.
/// </summary>
public sealed record PdfReplaceOcrTextBlockOperation(
    Guid OperationId,
    int PageIndex,
    Guid TargetBlockId,
    PdfEditorTextObject SourceObject,
    string ReplacementText,
    PdfEditorRect Bounds,
    PdfEditorTextStyle Style,
    uint BackgroundArgb,
    IReadOnlyList<PdfEditorTextLine> ReplacementLines)
    : PdfEditorEditOperation(OperationId, PageIndex);
