using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace CalleVia.Pdf;

/// <summary>
/// A background colour read from a rendered page; IsUniformOpaque says whether the sampled ring was
/// one opaque colour, so covering text with it hides the old text cleanly.
/// </summary>
public readonly record struct PdfBackgroundSample(uint Argb, bool IsUniformOpaque);

public static class PdfBackgroundSampler
{
    private const int ChannelTolerance = 12;

    /// <summary>
    /// Reads the pixels on the edge of a PDF region of a page render and returns their most common
    /// colour. The ring counts as uniform when nine in ten of its pixels are opaque and within a
    /// small tolerance of that colour.
    /// </summary>
    public static PdfBackgroundSample SampleWithConfidence(BitmapSource image, PdfEditorPageDescriptor descriptor, PdfEditorRect pdfRegion, double zoomScale)
    {
        ArgumentNullException.ThrowIfNull(image);
        ArgumentNullException.ThrowIfNull(descriptor);
        var transform = new PdfCoordinateTransform(descriptor, zoomScale);
        Rect display = transform.ToDisplay(pdfRegion);
        // The image covers the whole page, so display units convert to pixels by the width ratio.
        double pixelsPerUnit = image.PixelWidth / Math.Max(1e-9, descriptor.DisplayWidthPoints * 96d / 72d * zoomScale);
        int left = Math.Clamp((int)Math.Floor(display.Left * pixelsPerUnit), 0, image.PixelWidth - 1);
        int top = Math.Clamp((int)Math.Floor(display.Top * pixelsPerUnit), 0, image.PixelHeight - 1);
        int right = Math.Clamp((int)Math.Ceiling(display.Right * pixelsPerUnit), left + 1, image.PixelWidth);
        int bottom = Math.Clamp((int)Math.Ceiling(display.Bottom * pixelsPerUnit), top + 1, image.PixelHeight);
        int width = right - left, height = bottom - top;

        BitmapSource source = image.Format == PixelFormats.Bgra32 || image.Format == PixelFormats.Pbgra32
            ? image
            : new FormatConvertedBitmap(image, PixelFormats.Bgra32, null, 0);
        int stride = width * 4;
        var pixels = new byte[stride * height];
        source.CopyPixels(new Int32Rect(left, top, width, height), pixels, stride, 0);

        var ring = new List<uint>(2 * (width + height));
        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++)
            {
                if (y != 0 && y != height - 1 && x != 0 && x != width - 1) continue;
                int offset = y * stride + x * 4;
                ring.Add((uint)(pixels[offset + 3] << 24 | pixels[offset + 2] << 16 | pixels[offset + 1] << 8 | pixels[offset]));
            }
        }

        uint dominant = ring.GroupBy(value => value).MaxBy(group => group.Count())!.Key;
        int matching = ring.Count(value => value >> 24 == 0xFF && IsNear(value, dominant));
        return new PdfBackgroundSample(dominant, dominant >> 24 == 0xFF && matching * 10 >= ring.Count * 9);
    }

    private static bool IsNear(uint first, uint second)
    {
        for (int shift = 0; shift < 24; shift += 8)
        {
            if (Math.Abs((int)((first >> shift) & 0xFF) - (int)((second >> shift) & 0xFF)) > ChannelTolerance) return false;
        }

        return true;
    }
}
