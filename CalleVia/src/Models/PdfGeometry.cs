/*
 * Immutable value types for PDF geometry and colour: a user-space rectangle with derived size, a
 * point, a six-number transform matrix and an RGBA colour.
 */
namespace CalleVia.Models;

/// <summary>
/// A rectangle in PDF user space: Y grows upward, so Top is above Bottom.
/// </summary>
public readonly record struct PdfRectangle(double Left, double Bottom, double Right, double Top)
{
    public double Width => Right - Left;
    /// <summary>
    /// Not clamped: Bottom above Top gives a negative height.
    /// </summary>
    public double Height => Top - Bottom;
    public bool IsFinite => double.IsFinite(Left) && double.IsFinite(Bottom) && double.IsFinite(Right) && double.IsFinite(Top);
}

public readonly record struct PdfPoint(double X, double Y);

public readonly record struct PdfMatrix(double A, double B, double C, double D, double E, double F)
{
    /// <summary>
    /// A and D of 1 with the other entries 0 leave every point unchanged.
    /// </summary>
    public static PdfMatrix Identity { get; } = new(1, 0, 0, 1, 0, 0);
    public bool IsFinite => double.IsFinite(A) && double.IsFinite(B) && double.IsFinite(C) && double.IsFinite(D) && double.IsFinite(E) && double.IsFinite(F);
}

public readonly record struct PdfColor(byte Red, byte Green, byte Blue, byte Alpha)
{
    /// <summary>
    /// Alpha 255 is fully opaque.
    /// </summary>
    public static PdfColor Black { get; } = new(0, 0, 0, 255);
}
