/*
 * Immutable records describe a reflowed text block: a plan holds shared font, colour, spacing,
 * alignment and left offsets plus its lines, and each line nests its runs and glyph descriptors.
 */
using System.Collections.Generic;
using CalleVia.Models;

namespace CalleVia.Services;

internal sealed record PdfTextBlockReflowRun(int Start, int Length, string Text, PdfPoint Origin, PdfRectangle Bounds, double HorizontalScale, double MaximumWidth);

internal sealed record PdfTextBlockReflowLine(int Start, int Length, string Text, double Baseline, PdfRectangle Bounds, IReadOnlyList<PdfTextBlockReflowRun> Runs, IReadOnlyList<PdfTextGlyphDescriptor> Glyphs);

internal sealed record PdfTextBlockReflowPlan(string ReplacementText, string FontName, float FontSize, PdfColor Color, double LineSpacing, PdfTextBlockAlignment Alignment, double FirstLineLeft, double BodyLeft, IReadOnlyList<PdfTextBlockReflowLine> Lines);

/// <summary>
/// Holds two separate flags and a reason string; the record itself enforces no link between them.
/// </summary>
internal sealed record PdfNativeTopologyPreflight(bool CanUseNativeLayout, bool RequiresReconstruction, string RefusalReason);
