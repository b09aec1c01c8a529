/*
 * Table-wide styling: an optional list of column widths, plus layout and alignment, each null by
 * default.
 */
using System.Collections.Generic;

namespace CalleVia.Models;

public sealed record WordTablePresentation(IReadOnlyList<int>? GridColumnWidthsTwips = null, WordTableLayoutKind? Layout = null, WordTableAlignment? Alignment = null);
