/*
 * Edit operation record that deletes the page at PageIndex.
 */
namespace CalleVia.Pdf;

public sealed record PdfDeletePageOperation(
    Guid OperationId,
    int PageIndex) : PdfEditorEditOperation(OperationId, PageIndex);
