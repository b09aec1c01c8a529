/*
 * Small value types for editor geometry: points with component-wise addition and subtraction,
 * axis-aligned rectangles stored as an origin plus a size, and a six-coefficient matrix whose
 * Identity is (1,0,0,1,0,0). Record-struct equality compares all the doubles exactly.
 */
namespace CalleVia.Pdf;
public readonly record struct PdfEditorPoint(double X, double Y)
{
    public static PdfEditorPoint operator +(PdfEditorPoint point, PdfEditorPoint delta) => new(point.X + delta.X, point.Y + delta.Y);
    public static PdfEditorPoint operator -(PdfEditorPoint point, PdfEditorPoint delta) => new(point.X - delta.X, point.Y - delta.Y);
}
public readonly record struct PdfEditorRect(double X, double Y, double Width, double Height)
{
    public double Right => X + Width;
    /// <summary>
    /// Top is Y plus Height, so Y is the lower edge.
    /// </summary>
    public double Top => Y + Height;
    /// <summary>
    /// A zero or negative width or height counts as empty.
    /// </summary>
    public bool IsEmpty => Width <= 0 || Height <= 0;
    public PdfEditorPoint Center => new(X + Width / 2, Y + Height / 2);
    /// <summary>
    /// All edges are inclusive, so points on the border are contained.
    /// </summary>
    public bool Contains(PdfEditorPoint point) => point.X >= X && point.X <= Right && point.Y >= Y && point.Y <= Top;
    public PdfEditorRect Translate(PdfEditorPoint delta) => new(X + delta.X, Y + delta.Y, Width, Height);
    /// <summary>
    /// The corners may come in any order; (5,1) and (2,4) give X 2, Y 1, Width 3 and Height 3.
    /// </summary>
    public static PdfEditorRect FromPoints(PdfEditorPoint first, PdfEditorPoint second) => new(Math.Min(first.X, second.X), Math.Min(first.Y, second.Y), Math.Abs(second.X - first.X), Math.Abs(second.Y - first.Y));
}
public readonly record struct PdfEditorMatrix(double A, double B, double C, double D, double E, double F)
{
    public static PdfEditorMatrix Identity { get; } = new(1, 0, 0, 1, 0, 0);
}
