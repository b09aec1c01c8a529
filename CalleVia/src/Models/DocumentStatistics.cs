/*
 * Holds word, character and line counts with a whole-minute reading estimate exposed through two
 * aliases.
 */
namespace CalleVia.Models;

public sealed record DocumentStatistics(int WordCount, int CharacterCount, int LineCount, int EstimatedReadingMinutes)
{
    /// <summary>
    /// Converts the whole-minute estimate, e.g. 3 gives a TimeSpan of 00:03:00.
    /// </summary>
    public TimeSpan EstimatedReadingTime => TimeSpan.FromMinutes(EstimatedReadingMinutes);

    public int ReadingTimeMinutes => EstimatedReadingMinutes;
}
