/*
 * Immutable value holding four integer margins, one per cell side, with no defaults.
 */
namespace CalleVia.Models;

public sealed record WordCellMargins(int TopTwips, int RightTwips, int BottomTwips, int LeftTwips);
