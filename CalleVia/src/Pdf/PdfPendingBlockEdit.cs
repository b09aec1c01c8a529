/*
 * Pairs a text block with its pending text and background sample.
 */
namespace CalleVia.Pdf;

internal sealed record PdfPendingBlockEdit(
    PdfEditorTextBlock Block,
    string Text,
    PdfBackgroundSample Background);
