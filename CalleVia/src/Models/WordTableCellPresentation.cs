/*
 * Per-cell styling where all four settings are optional and default to null.
 */
namespace CalleVia.Models;

public sealed record WordTableCellPresentation(int? WidthTwips = null, string? FillHex = null, WordCellMargins? Margins = null, WordBoxBorders? Borders = null);
