/*
 * Finds the text object at a point. It prefers objects whose bounds contain the point, smallest
 * area first. If none does and the slop is positive, it takes the nearest object within
 * slopPoints, breaking ties by smaller area.
 */
namespace CalleVia.Pdf;

internal static class PdfTextHitTester
{
    public static PdfEditorTextObject? HitTest(
        IEnumerable<PdfEditorTextObject> objects,
        PdfEditorPoint point,
        double slopPoints)
    {
        ArgumentNullException.ThrowIfNull(objects);
        if (!double.IsFinite(slopPoints) || slopPoints < 0d)
            throw new ArgumentOutOfRangeException(nameof(slopPoints));

        // The input is materialized because it is scanned up to twice.
        var candidates = objects.ToArray();
        var direct = candidates
            .Where(item => item.Bounds.Contains(point))
            .OrderBy(static item => item.Bounds.Width * item.Bounds.Height)
            .FirstOrDefault();
        // A zero slop allows only exact hits.
        if (direct is not null || slopPoints == 0d)
            return direct;

        return candidates
            .Select(item => (Item: item, Distance: DistanceSquared(item.Bounds, point)))
            .Where(candidate => candidate.Distance <= slopPoints * slopPoints)
            .OrderBy(static candidate => candidate.Distance)
            .ThenBy(static candidate => candidate.Item.Bounds.Width * candidate.Item.Bounds.Height)
            .Select(static candidate => candidate.Item)
            .FirstOrDefault();
    }

    /// <summary>
    /// Gives the squared distance from the point to the rectangle, zero inside it. A point 3 to the
    /// right and 4 above gives 25, which passes a slop of 5.
    /// </summary>
    private static double DistanceSquared(PdfEditorRect bounds, PdfEditorPoint point)
    {
        var dx = point.X < bounds.X ? bounds.X - point.X
            : point.X > bounds.Right ? point.X - bounds.Right
            : 0d;
        var dy = point.Y < bounds.Y ? bounds.Y - point.Y
            : point.Y > bounds.Top ? point.Y - bounds.Top
            : 0d;
        return dx * dx + dy * dy;
    }
}
