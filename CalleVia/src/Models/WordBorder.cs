/*
 * Immutable border line: unsigned size, hex color string, and spacing that defaults to zero.
 */
namespace CalleVia.Models;

public sealed record WordBorder(uint SizeEighthPoints, string ColorHex, int SpacePoints = 0);
