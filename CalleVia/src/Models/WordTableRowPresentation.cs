/*
 * Row styling with an optional integer height and height rule, both null by default.
 */
namespace CalleVia.Models;

public sealed record WordTableRowPresentation(int? HeightTwips = null, WordTableRowHeightRule? HeightRule = null);
