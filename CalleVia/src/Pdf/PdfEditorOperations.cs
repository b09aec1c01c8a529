/*
 * Immutable records describing PDF text edits: a shared base holds the operation id and page
 * index, and sealed variants add, replace, delete or move text.
 */
using System;

namespace CalleVia.Pdf;

public abstract record PdfEditorEditOperation(Guid OperationId, int PageIndex);

/// <summary>
/// Adds new text, so it carries the id of the added object instead of a target id and locator.
/// </summary>
public sealed record PdfAddTextOperation(
    Guid OperationId,
    int PageIndex,
    Guid AddedObjectId,
    string Text,
    PdfEditorPoint Origin,
    PdfEditorRect Bounds,
    PdfEditorTextStyle Style)
    : PdfEditorEditOperation(OperationId, PageIndex);

public sealed record PdfReplaceTextOperation(
    Guid OperationId,
    int PageIndex,
    Guid TargetObjectId,
    PdfEditorObjectLocator Locator,
    string ReplacementText,
    PdfEditorRect Bounds,
    PdfEditorTextStyle Style,
    uint PreviewBackgroundArgb = 0xFFFFFFFF)
    : PdfEditorEditOperation(OperationId, PageIndex);

public sealed record PdfDeleteTextOperation(
    Guid OperationId,
    int PageIndex,
    Guid TargetObjectId,
    PdfEditorObjectLocator Locator,
    PdfEditorRect Bounds,
    uint PreviewBackgroundArgb = 0xFFFFFFFF)
    : PdfEditorEditOperation(OperationId, PageIndex);

/// <summary>
/// Stores an offset rather than a final position; the default preview background 0xFFFFFFFF is
/// opaque white in ARGB.
/// </summary>
public sealed record PdfMoveTextOperation(
    Guid OperationId,
    int PageIndex,
    Guid TargetObjectId,
    PdfEditorObjectLocator Locator,
    PdfEditorPoint Delta,
    uint PreviewBackgroundArgb = 0xFFFFFFFF)
    : PdfEditorEditOperation(OperationId, PageIndex);
