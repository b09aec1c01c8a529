using System.Windows;

namespace CalleVia.Pdf;

/// <summary>
/// Maps one page between PDF user space (points, Y up, unrotated) and display space (device
/// independent units, Y down, page turned clockwise by its rotation). One point is 96/72 display
/// units at scale 1, so a scale of 0.75 makes display units equal points.
/// </summary>
public sealed class PdfCoordinateTransform
{
    private readonly double _unit;

    public PdfCoordinateTransform(PdfEditorPageDescriptor page, double scale)
    {
        Page = page ?? throw new ArgumentNullException(nameof(page));
        Scale = scale;
        _unit = scale * 96d / 72d;
    }

    public PdfEditorPageDescriptor Page { get; }

    public double Scale { get; }

    /// <summary>Brings any angle into 0–359 degrees, so -90 becomes 270 and 450 becomes 90.</summary>
    public static int NormalizeRotation(int rotation) => ((rotation % 360) + 360) % 360;

    public Point ToDisplay(PdfEditorPoint point)
    {
        double width = Page.WidthPoints, height = Page.HeightPoints;
        // Unrotated top-down coordinates first, then the page turned clockwise.
        double u = point.X, v = height - point.Y;
        (double x, double y) = Page.NormalizedRotation switch
        {
            90 => (height - v, u),
            180 => (width - u, height - v),
            270 => (v, width - u),
            _ => (u, v),
        };
        return new Point(x * _unit, y * _unit);
    }

    public Rect ToDisplay(PdfEditorRect bounds) =>
        new(ToDisplay(new PdfEditorPoint(bounds.X, bounds.Y)), ToDisplay(new PdfEditorPoint(bounds.Right, bounds.Top)));

    public PdfEditorPoint ToPdf(Point displayPoint)
    {
        double width = Page.WidthPoints, height = Page.HeightPoints;
        double x = displayPoint.X / _unit, y = displayPoint.Y / _unit;
        (double u, double v) = Page.NormalizedRotation switch
        {
            90 => (y, height - x),
            180 => (width - x, height - y),
            270 => (width - y, x),
            _ => (x, y),
        };
        return new PdfEditorPoint(u, height - v);
    }

    public PdfEditorRect ToPdf(Rect displayRectangle) =>
        PdfEditorRect.FromPoints(ToPdf(displayRectangle.TopLeft), ToPdf(displayRectangle.BottomRight));

    /// <summary>A display movement as a PDF movement, without the page offset.</summary>
    public PdfEditorPoint DisplayDeltaToPdf(Vector displayDelta) =>
        ToPdf(new Point(displayDelta.X, displayDelta.Y)) - ToPdf(new Point(0, 0));
}
