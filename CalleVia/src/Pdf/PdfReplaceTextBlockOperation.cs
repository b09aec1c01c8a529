/*
 * Immutable edit record; OperationId and PageIndex go to the base, and the two preview settings
 * are optional.
 */
using System;

namespace CalleVia.Pdf;

/// <summary>
/// When omitted, PreviewBackgroundArgb is 0xFFFFFFFFu and HasUniformPreviewBackground is true.
/// </summary>
public sealed record PdfReplaceTextBlockOperation(
    Guid OperationId,
    int PageIndex,
    Guid TargetBlockId,
    Models.PdfTextBlockDescriptor SourceBlock,
    string ReplacementText,
    PdfEditorRect Bounds,
    PdfEditorTextStyle Style,
    uint PreviewBackgroundArgb = 0xFFFFFFFFu,
    bool HasUniformPreviewBackground = true)
    : PdfEditorEditOperation(OperationId, PageIndex);
