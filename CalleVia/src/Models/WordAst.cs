/*
 * Immutable records describing document content: table rows hold cells, cells hold blocks, and
 * inline content is text runs, hyperlinks that nest further inlines, breaks and tabs, all derived
 * from one abstract base.
 */
using System.Collections.Generic;
using System.Windows.Media;

namespace CalleVia.Models;

public sealed record WordTableRow(
    IReadOnlyList<WordTableCell> Cells,
    WordTableRowPresentation? Presentation = null);
public sealed record WordTableCell(
    IReadOnlyList<WordBlock> Blocks,
    WordTableCellPresentation? Presentation = null);

public abstract record WordInline;

/// <summary>
/// Each property is nullable and defaults to null; Default is one shared instance with every
/// property null.
/// </summary>
public sealed record WordTextStyle(
    bool? Bold = null,
    bool? Italic = null,
    bool? Underline = null,
    bool? Strike = null,
    WordVerticalScript? VerticalScript = null,
    string? FontFamily = null,
    double? FontSizePoints = null,
    string? ColorHex = null,
    string? HighlightHex = null)
{
    public static WordTextStyle Default { get; } = new();
}

public sealed record WordTextRun(
    string Text,
    WordTextStyle Style,
    IReadOnlyList<WordOpenXmlAttribute>? PreservedAttributes = null)
    : WordInline
{
    /// <summary>
    /// Builds a plain run that uses the shared default style and no preserved attributes.
    /// </summary>
    public WordTextRun(string text)
        : this(text, WordTextStyle.Default)
    {
    }
}

public sealed record WordHyperlink(
    string Target,
    IReadOnlyList<WordInline> Inlines)
    : WordInline;

public sealed record WordBreak(WordBreakKind Kind) : WordInline;
public sealed record WordTab : WordInline;
