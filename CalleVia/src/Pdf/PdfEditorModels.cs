/*
 * Holds immutable records for an editor's page geometry, located text objects and text styles;
 * page display sizes swap width and height for quarter-turn rotations.
 */
namespace CalleVia.Pdf;

public sealed record PdfEditorPageDescriptor(
    int PageIndex,
    Guid PageId,
    double WidthPoints,
    double HeightPoints,
    int Rotation)
{
    public int PageNumber => PageIndex + 1;

    public int NormalizedRotation => PdfCoordinateTransform.NormalizeRotation(Rotation);

    /// <summary>
    /// For example, a 612 by 792 page whose normalized rotation is 90 displays 792 points wide.
    /// </summary>
    public double DisplayWidthPoints => NormalizedRotation is 90 or 270 ? HeightPoints : WidthPoints;

    public double DisplayHeightPoints => NormalizedRotation is 90 or 270 ? WidthPoints : HeightPoints;
}

public sealed record PdfEditorObjectLocator(
    Guid PageId,
    Guid ObjectId,
    int PageIndex,
    int ObjectIndex,
    string Fingerprint,
    string OriginalText,
    PdfEditorRect OriginalBounds,
    PdfEditorMatrix OriginalMatrix);

public sealed record PdfEditorTextStyle(
    string FontFamily,
    double FontSizePoints,
    uint Argb = 0xFF000000,
    PdfEditorMatrix? Matrix = null,
    bool IsBold = false,
    bool IsItalic = false,
    double HorizontalScale = 1.0)
{
    /// <summary>
    /// Opaque black 12-point Helvetica with no matrix, regular style and unscaled width.
    /// </summary>
    public static PdfEditorTextStyle Default { get; } = new(
        FontFamily: "Helvetica",
        FontSizePoints: 12,
        Argb: 0xFF000000);
}
