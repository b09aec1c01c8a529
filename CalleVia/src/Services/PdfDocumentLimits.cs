namespace CalleVia.Services;

/// <summary>
/// Safety ceilings for opening, rendering, inspecting and saving PDFs; the defaults match the
/// ones PdfDocumentService and PdfTextLayoutService pass in full.
/// </summary>
public sealed record PdfDocumentLimits(
    long MaxSourceBytes = 128L * 1024 * 1024,
    int MaxPageCount = 2_500,
    double MaxPageDimensionPoints = 20_000d,
    long MaxRenderedPixels = 40_000_000L,
    int MaxTextObjectsPerPage = 100_000,
    int MaxTextBlocksPerPage = 10_000,
    long MaxOutputBytes = 512L * 1024 * 1024,
    int MaxEditOperations = 1_000_000,
    int MaxTextCharactersPerBlock = 20_000,
    int MaxTextGlyphsPerPage = 250_000);
