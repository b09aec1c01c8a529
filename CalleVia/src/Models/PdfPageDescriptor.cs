/*
 * Holds a PDF page's boxes and rotation, and works out the page's shown size from them.
 */
namespace CalleVia.Models;

public sealed record PdfPageDescriptor(Guid Id, int SourceIndex, PdfRectangle MediaBox, PdfRectangle CropBox, int RotationQuarterTurns, PdfTextLayerKind TextLayer = PdfTextLayerKind.Unknown)
{
    /// <summary>
    /// Odd quarter turns swap the axes, so a 100 by 200 crop box turned once shows 200 wide.
    /// </summary>
    public double DisplayWidth => RotationQuarterTurns % 2 == 0 ? CropBox.Width : CropBox.Height;
    public double DisplayHeight => RotationQuarterTurns % 2 == 0 ? CropBox.Height : CropBox.Width;
}
