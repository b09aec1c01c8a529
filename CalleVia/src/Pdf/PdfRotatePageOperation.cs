/*
 * Edit operation record turning the page at PageIndex by a count of clockwise quarter turns.
 */
namespace CalleVia.Pdf;

public sealed record PdfRotatePageOperation(
    Guid OperationId,
    int PageIndex,
    int QuarterTurnsClockwise) : PdfEditorEditOperation(OperationId, PageIndex);
