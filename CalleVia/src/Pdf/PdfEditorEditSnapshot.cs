/*
 * Record pairing a list of edit operations with their UTC creation time.
 */
namespace CalleVia.Pdf;

public sealed record PdfEditorEditSnapshot(
    IReadOnlyList<PdfEditorEditOperation> Operations,
    DateTime CreatedAtUtc);
