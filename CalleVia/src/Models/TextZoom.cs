/*
 * Keeps a text zoom percentage between 50 and 200 and moves it in steps of 10. Input is clamped
 * first, so a value of 250 increases to 200, not 260.
 */
namespace CalleVia.Models;

public static class TextZoom
{
    public const int DefaultPercent = 100;
    public const int MinimumPercent = 50;
    public const int MaximumPercent = 200;
    public const int StepPercent = 10;

    public static int Clamp(int percent) => Math.Clamp(percent, MinimumPercent, MaximumPercent);
    public static int Increase(int percent) => Math.Min(Clamp(percent) + StepPercent, MaximumPercent);
    public static int Decrease(int percent) => Math.Max(Clamp(percent) - StepPercent, MinimumPercent);
    /// <summary>
    /// Converts the clamped percentage to a scale factor; for example, 150 gives 1.5.
    /// </summary>
    public static double ToScale(int percent) => Clamp(percent) / 100d;
}
