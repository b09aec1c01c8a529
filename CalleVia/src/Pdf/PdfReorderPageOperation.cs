/*
 * Edit operation record that moves the page at PageIndex to DestinationIndex.
 */
namespace CalleVia.Pdf;

public sealed record PdfReorderPageOperation(
    Guid OperationId,
    int PageIndex,
    int DestinationIndex) : PdfEditorEditOperation(OperationId, PageIndex);
