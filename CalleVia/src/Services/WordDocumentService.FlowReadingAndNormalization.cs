/*
 * Converts between the Word document model and WPF flow content in both directions, and produces a
 * simplified copy of a model graph for saving. Building tables and styling runs stores the
 * originating model objects on the WPF elements with SetValue. The reading methods later fetch
 * those stored objects back so that presentation data, preserved attributes and list numbering
 * survive an edit when the user left them unchanged. Reading is lazy and throws
 * InvalidDataException as soon as it meets content outside the supported subset. Normalization
 * rebuilds the graph with source-only data removed and unusable hyperlinks unwrapped.
 */
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using CalleVia.Models;

namespace CalleVia.Services;

public sealed partial class WordDocumentService
{
    /// <summary>
    /// Works in two modes: with no source presentation it draws a plain light gray grid, otherwise
    /// it follows the imported margins, cell borders and column widths. The source table, row and
    /// cell objects are attached to their WPF elements so that reading the flow back can recover
    /// them.
    /// </summary>
    private static Table CreateFlowTable(WordTable source, WordTextStyle defaultStyle, Brush defaultForeground, double? availableWidthDips)
    {
        var presentation = source.Presentation;
        var table = new Table { CellSpacing = 0 };
        table.SetValue(SourceTableProperty, source);
        if (presentation is null)
        {
            table.BorderBrush = Brushes.LightGray;
            table.BorderThickness = new Thickness(1);
            table.Margin = new Thickness(0, 4, 0, 12);
        }
        else
        {
            table.BorderThickness = new Thickness(0);
            table.Margin = CreateImportedTableMargin(presentation, availableWidthDips);
            var columns = presentation.GridColumnWidthsTwips;
            if (columns is not null && columns.Count > 0)
            {
                // Widths of zero or less are left out of the total and get no column, so the WPF
                // table can have fewer columns than the source grid lists.
                var totalDips = columns.Where(width => width > 0).Sum(TwipsToDips);
                // The scale only ever shrinks. For example, columns totalling 600 DIPs with 480
                // available give a scale of 0.8, and every column is drawn at 80%. A null,
                // non-positive or larger available width keeps a scale of 1.
                var scale = availableWidthDips is { } availableDips && availableDips > 0 && totalDips > availableDips
                    ? availableDips / totalDips
                    : 1;
                foreach (var width in columns)
                {
                    if (width > 0)
                    {
                        table.Columns.Add(new TableColumn { Width = new GridLength(TwipsToDips(width) * scale) });
                    }
                }
            }
        }

        var rowGroup = new TableRowGroup();
        table.RowGroups.Add(rowGroup);
        foreach (var sourceRow in source.Rows)
        {
            var row = new TableRow();
            row.SetValue(SourceTableRowProperty, sourceRow);
            rowGroup.Rows.Add(row);
            foreach (var sourceCell in sourceRow.Cells)
            {
                var cell = new TableCell();
                cell.SetValue(SourceTableCellProperty, sourceCell);
                if (presentation is null)
                {
                    cell.BorderBrush = Brushes.LightGray;
                    cell.BorderThickness = new Thickness(0, 0, 1, 1);
                    cell.Padding = new Thickness(6, 4, 6, 4);
                }
                else
                {
                    ApplyImportedCellPresentation(cell, sourceCell.Presentation);
                }
                // Nested content gets the cell width minus its left and right padding, clamped at
                // 0 when the padding is larger. A cell with no positive width passes null instead.
                double? cellAvailableWidth = null;
                if (sourceCell.Presentation?.WidthTwips is > 0)
                {
                    cellAvailableWidth = Math.Max(0, TwipsToDips(sourceCell.Presentation.WidthTwips.Value) - cell.Padding.Left - cell.Padding.Right);
                }
                AppendFlowBlocks(cell.Blocks, sourceCell.Blocks, defaultStyle, defaultForeground, cellAvailableWidth);
                // Every cell holds at least one block, even when the source cell had no blocks or
                // none of them produced output.
                if (cell.Blocks.Count == 0)
                {
                    cell.Blocks.Add(new Paragraph());
                }

                row.Cells.Add(cell);
            }
        }

        return table;
    }

    /// <summary>
    /// Places the table horizontally by giving the unused width to the margins. For example, with
    /// 600 available and columns summing to 400, extra is 200. Center gives 100 on each side, Right
    /// puts 200 on the left, and any other alignment puts 200 on the right. A table wider than the
    /// space gets extra 0. With no available width or no columns, the margin is zero.
    /// </summary>
    private static Thickness CreateImportedTableMargin(WordTablePresentation presentation, double? availableWidthDips)
    {
        if (availableWidthDips is not { } available || available <= 0 || presentation.GridColumnWidthsTwips is not { Count: > 0 } columns)
        {
            return new Thickness(0);
        }

        var width = columns.Where(value => value > 0).Sum(TwipsToDips);
        var extra = Math.Max(0, available - width);
        return presentation.Alignment switch
        {
            WordTableAlignment.Center => new Thickness(extra / 2, 0, extra / 2, 0),
            WordTableAlignment.Right => new Thickness(extra, 0, 0, 0),
            _ => new Thickness(0, 0, extra, 0),
        };
    }

    /// <summary>
    /// Resets the border to zero first, so a cell without border data shows none. Padding comes
    /// from the cell margins, or is zero when there are none. A fill is set only when the hex value
    /// yields a brush.
    /// </summary>
    private static void ApplyImportedCellPresentation(TableCell cell, WordTableCellPresentation? presentation)
    {
        cell.BorderThickness = new Thickness(0);
        cell.Padding = presentation?.Margins is { } margins
            ? new Thickness(TwipsToDips(margins.LeftTwips), TwipsToDips(margins.TopTwips), TwipsToDips(margins.RightTwips), TwipsToDips(margins.BottomTwips))
            : new Thickness(0);
        if (TryCreateBrush(presentation?.FillHex, out var fill)) cell.Background = fill;

        if (presentation?.Borders is not { } borders)
        {
            return;
        }

        // Each side's thickness comes from its own eighth-point size, and a missing side counts as
        // 0.
        cell.BorderThickness = new Thickness(
            BorderEighthPointsToDips(borders.Left?.SizeEighthPoints ?? 0),
            BorderEighthPointsToDips(borders.Top?.SizeEighthPoints ?? 0),
            BorderEighthPointsToDips(borders.Right?.SizeEighthPoints ?? 0),
            BorderEighthPointsToDips(borders.Bottom?.SizeEighthPoints ?? 0));
        // A WPF TableCell has a single BorderBrush, so the colour comes from the first non-null
        // border, checked in the order left, top, right, bottom.
        var firstBorder = new[] { borders.Left, borders.Top, borders.Right, borders.Bottom }.FirstOrDefault(border => border is not null);
        if (TryCreateBrush(firstBorder?.ColorHex, out var border)) cell.BorderBrush = border;
    }

    /// <summary>
    /// Sets a property only when the style supplies a value, so absent values keep inheriting from
    /// the parent. The style itself is stored on the run so it can be read back later.
    /// </summary>
    private static void ApplyFlowStyle(Run run, WordTextStyle style)
    {
        run.SetValue(SourceTextStyleProperty, style);
        if (style.Bold is { } bold) run.FontWeight = bold ? FontWeights.Bold : FontWeights.Normal;
        if (style.Italic is { } italic) run.FontStyle = italic ? FontStyles.Italic : FontStyles.Normal;
        // When either decoration flag is set, the whole decoration collection is replaced. For
        // example, Underline false with Strike null yields an empty collection, which removes
        // inherited decorations.
        if (style.Underline is not null || style.Strike is not null)
        {
            var decorations = new TextDecorationCollection();
            if (style.Underline == true) decorations.Add(TextDecorations.Underline[0]);
            if (style.Strike == true) decorations.Add(TextDecorations.Strikethrough[0]);
            run.TextDecorations = decorations;
        }
        if (style.VerticalScript is { } script)
        {
            run.BaselineAlignment = script switch
            {
                WordVerticalScript.Superscript => BaselineAlignment.Superscript,
                WordVerticalScript.Subscript => BaselineAlignment.Subscript,
                _ => BaselineAlignment.Baseline,
            };
        }
        if (!string.IsNullOrWhiteSpace(style.FontFamily)) run.FontFamily = new FontFamily(style.FontFamily);
        if (style.FontSizePoints is > 0) run.FontSize = PointsToDips(style.FontSizePoints.Value);
        if (TryCreateBrush(style.ColorHex, out var color)) run.Foreground = color;
        if (TryCreateBrush(style.HighlightHex, out var highlight)) run.Background = highlight;
    }

    /// <summary>
    /// Returns the tallest single line among the paragraph's text runs, including runs inside
    /// hyperlinks. A run without its own size uses the heading size for heading paragraphs and the
    /// default size otherwise, with 11 points and Segoe UI as the last fallbacks. A paragraph with
    /// no text runs, such as one holding only breaks or images, uses the default family at the
    /// paragraph size.
    /// </summary>
    private static double ResolveAutoLineHeightDips(WordParagraph paragraph, WordTextStyle? defaultStyle)
    {
        var defaultSize = defaultStyle?.FontSizePoints is > 0 ? defaultStyle.FontSizePoints.Value : 11;
        var defaultFamily = string.IsNullOrWhiteSpace(defaultStyle?.FontFamily) ? "Segoe UI" : defaultStyle!.FontFamily!;
        var paragraphSize = paragraph.HeadingLevel is { } level ? HeadingFontSize(level) : defaultSize;
        var maximum = 0.0;
        foreach (var run in EnumerateTextRuns(paragraph.Inlines))
        {
            var family = string.IsNullOrWhiteSpace(run.Style.FontFamily) ? defaultFamily : run.Style.FontFamily!;
            var size = run.Style.FontSizePoints is > 0 ? run.Style.FontSizePoints.Value : paragraphSize;
            maximum = Math.Max(maximum, FontLineHeightDips(family, size));
        }

        return maximum > 0 ? maximum : FontLineHeightDips(defaultFamily, paragraphSize);
    }

    /// <summary>
    /// Flattens text runs out of hyperlinks recursively. Tabs, breaks and images are skipped
    /// because they carry no font.
    /// </summary>
    private static IEnumerable<WordTextRun> EnumerateTextRuns(IEnumerable<WordInline> inlines)
    {
        foreach (var inline in inlines)
        {
            switch (inline)
            {
                case WordTextRun run:
                    yield return run;
                    break;
                case WordHyperlink link:
                    foreach (var nested in EnumerateTextRuns(link.Inlines)) yield return nested;
                    break;
            }
        }
    }

    /// <summary>
    /// Multiplies the size by the family's line-spacing ratio, falling back to 1.2 when the name is
    /// blank, the value is not finite or positive, or the font lookup throws. Sizes below 1 point
    /// are raised to 1.
    /// </summary>
    private static double FontLineHeightDips(string familyName, double sizePoints)
    {
        var fontLineSpacing = 1.2;
        if (!string.IsNullOrWhiteSpace(familyName))
        {
            try
            {
                var spacing = new FontFamily(familyName).LineSpacing;
                if (double.IsFinite(spacing) && spacing > 0) fontLineSpacing = spacing;
            }
            catch (ArgumentException)
            {
            }
            catch (InvalidOperationException)
            {
            }
        }

        return PointsToDips(Math.Max(1, sizePoints)) * fontLineSpacing;
    }

    /// <summary>
    /// Walks the flow blocks in order and turns each list into a series of list paragraphs. Because
    /// this is an iterator, the exceptions for unsupported content only fire while the result is
    /// being enumerated.
    /// </summary>
    private static IEnumerable<WordBlock> ReadFlowBlocks(BlockCollection blocks, WordTextStyle defaultStyle)
    {
        foreach (var block in blocks)
        {
            switch (block)
            {
                case Paragraph paragraph:
                    yield return ReadFlowParagraph(paragraph, null, defaultStyle);
                    break;
                case List list:
                    // Circle and Square collapse into Bullet, so they are read back as ordinary
                    // bullets.
                    var markerKind = list.MarkerStyle switch
                    {
                        TextMarkerStyle.Decimal => WordListMarkerKind.Decimal,
                        TextMarkerStyle.Disc or TextMarkerStyle.Circle or TextMarkerStyle.Square => WordListMarkerKind.Bullet,
                        _ => throw new InvalidDataException($"List marker style '{list.MarkerStyle}' is outside the editable Word subset."),
                    };

                    // The rebuilt list info has level 0 and a start of at least 1. The stored
                    // source info replaces it only when the marker kind and start number still
                    // match, which keeps its other fields, such as level and numbering id.
                    // Changing a list from start 3 to start 1, for example, discards the stored
                    // info.
                    var projectedList = new WordListInfo(markerKind, 0, Math.Max(1, list.StartIndex));
                    if (list.GetValue(SourceListInfoProperty) is WordListInfo sourceList &&
                        sourceList.MarkerKind == markerKind &&
                        sourceList.StartNumber == projectedList.StartNumber)
                    {
                        projectedList = sourceList;
                    }

                    foreach (var listItem in list.ListItems)
                    {
                        // Each list item must hold exactly one paragraph and nothing else.
                        if (listItem.Blocks.Count != 1 || listItem.Blocks.FirstBlock is not Paragraph itemParagraph)
                        {
                            throw new InvalidDataException("Only one paragraph per list item is supported for Word editing.");
                        }

                        yield return ReadFlowParagraph(itemParagraph, projectedList, defaultStyle);
                    }
                    break;
                case Table table:
                    yield return ReadFlowTable(table, defaultStyle);
                    break;
                default:
                    throw new InvalidDataException($"FlowDocument block '{block.GetType().Name}' is outside the editable Word subset.");
            }
        }
    }

    /// <summary>
    /// Uses ReadLocalValue throughout, so only values set directly on the paragraph become explicit
    /// model properties. Inherited or default values stay null.
    /// </summary>
    private static WordParagraph ReadFlowParagraph(Paragraph paragraph, WordListInfo? list, WordTextStyle defaultStyle)
    {
        var headingLevel = (int)paragraph.GetValue(HeadingLevelProperty);
        var sourceParagraph = paragraph.GetValue(SourceParagraphProperty) as WordParagraph;
        WordParagraphAlignment? alignment = paragraph.ReadLocalValue(Block.TextAlignmentProperty) is TextAlignment textAlignment
            ? textAlignment switch
            {
                TextAlignment.Center => WordParagraphAlignment.Center,
                TextAlignment.Right => WordParagraphAlignment.Right,
                TextAlignment.Justify => WordParagraphAlignment.Justify,
                _ => WordParagraphAlignment.Left,
            }
            : null;
        double? spaceBefore = null, spaceAfter = null, leftIndent = null, rightIndent = null;
        // Once a local margin exists, all four sides are converted, each paired with the original
        // paragraph's stored value.
        if (paragraph.ReadLocalValue(Block.MarginProperty) is Thickness margin)
        {
            spaceBefore = PreserveNullablePointValue(margin.Top, sourceParagraph?.SpaceBeforePoints);
            spaceAfter = PreserveNullablePointValue(margin.Bottom, sourceParagraph?.SpaceAfterPoints);
            leftIndent = PreserveNullablePointValue(margin.Left, sourceParagraph?.LeftIndentPoints);
            rightIndent = PreserveNullablePointValue(margin.Right, sourceParagraph?.RightIndentPoints);
        }

        double? lineSpacing = null;
        // NaN is the WPF automatic line height, so it yields no spacing. Auto spacing units are
        // 240ths of a line. For example, an automatic line of 19.2 DIPs with 360 units gives 28.8,
        // and a local height within 0.001 of that is treated as the exported auto value and left
        // null. A height of 30 becomes explicit spacing.
        if (paragraph.ReadLocalValue(Block.LineHeightProperty) is double lineHeight && !double.IsNaN(lineHeight))
        {
            var exportedAutoLineHeight = sourceParagraph?.Presentation?.AutoLineSpacingUnits is > 0
                ? ResolveAutoLineHeightDips(sourceParagraph, defaultStyle) * sourceParagraph.Presentation.AutoLineSpacingUnits.Value / 240
                : (double?)null;
            if (exportedAutoLineHeight is not { } autoLineHeight || Math.Abs(lineHeight - autoLineHeight) >= 0.001)
            {
                lineSpacing = PreserveNullablePointValue(lineHeight, sourceParagraph?.LineSpacingPoints);
            }
        }

        double? firstLineIndent = paragraph.ReadLocalValue(Paragraph.TextIndentProperty) is double textIndent
            ? PreserveNullablePointValue(textIndent, sourceParagraph?.FirstLineIndentPoints)
            : null;
        // Keeps the source list info only when kind, level and start all still match, the same
        // rule used for whole lists above.
        var resolvedList = list;
        if (list is not null && sourceParagraph?.List is { } sourceList &&
            sourceList.MarkerKind == list.MarkerKind && sourceList.Level == list.Level && sourceList.StartNumber == list.StartNumber)
        {
            resolvedList = sourceList;
        }
        // Heading levels outside 1 to 6 become null. Preserved attributes and presentation pass
        // through from the source paragraph unchanged.
        return new WordParagraph(
            ReadFlowInlines(paragraph.Inlines).ToArray(),
            headingLevel is >= 1 and <= 6 ? headingLevel : null,
            alignment, spaceBefore, spaceAfter, lineSpacing, leftIndent, rightIndent, firstLineIndent,
            resolvedList, sourceParagraph?.PreservedAttributes, sourceParagraph?.Presentation);
    }

    private static IEnumerable<WordInline> ReadFlowInlines(InlineCollection inlines)
    {
        foreach (var inline in inlines)
        {
            switch (inline)
            {
                case Run run:
                    var preservedAttributes = run.GetValue(SourceRunAttributesProperty) as IReadOnlyList<WordOpenXmlAttribute>;
                    // Tabs split the text into segments, and empty segments are dropped. For
                    // example, "a\t\tb" gives "a", tab, tab, "b", and "\tx" gives tab, "x". Every
                    // segment shares the run's style and preserved attributes.
                    if (run.Text.Contains('\t', StringComparison.Ordinal))
                    {
                        var segments = run.Text.Split('\t');
                        for (var index = 0; index < segments.Length; index++)
                        {
                            if (segments[index].Length > 0)
                            {
                                yield return new WordTextRun(segments[index], ReadFlowStyle(run), preservedAttributes);
                            }

                            if (index < segments.Length - 1)
                            {
                                yield return new WordTab();
                            }
                        }
                    }
                    else
                    {
                        yield return new WordTextRun(run.Text, ReadFlowStyle(run), preservedAttributes);
                    }
                    break;
                case LineBreak lineBreak:
                    yield return new WordBreak((WordBreakKind)lineBreak.GetValue(BreakKindProperty));
                    break;
                case Hyperlink hyperlink:
                    // A link whose NavigateUri is missing or fails IsSafeHyperlink gets an empty
                    // target, but its child inlines are still kept.
                    var target = hyperlink.NavigateUri is { } linkTarget && IsSafeHyperlink(linkTarget)
                        ? linkTarget.AbsoluteUri
                        : string.Empty;
                    yield return new WordHyperlink(target, ReadFlowInlines(hyperlink.Inlines).ToArray());
                    break;
                // Only an InlineUIContainer whose Image carries a WordImage in its Tag counts as
                // an image, and that model object is returned as it is.
                case InlineUIContainer { Child: Image { Tag: WordImage image } }:
                    yield return image;
                    break;
                default:
                    throw new InvalidDataException($"FlowDocument inline '{inline.GetType().Name}' is outside the editable Word subset.");
            }
        }
    }

    /// <summary>
    /// The copy keeps the document presentation and every block's content. Source-bound data is
    /// removed: preserved attributes, list levels and numbering ids.
    /// </summary>
    internal static WordDocumentGraph NormalizeForSaveCopy(WordDocumentGraph source)
        => new(source.Blocks.Select(NormalizeTopLevelBlock).ToArray(), source.Presentation);

    private static WordBlock NormalizeTopLevelBlock(WordBlock block)
        => block switch
        {
            WordParagraph paragraph => NormalizeParagraph(paragraph),
            WordTable table => NormalizeTable(table),
            _ => throw new InvalidDataException($"Word graph block '{block.GetType().Name}' cannot be exported to a compatible copy."),
        };

    /// <summary>
    /// List info is kept but flattened to level 0 with no source numbering id. The paragraph
    /// presentation stays.
    /// </summary>
    private static WordParagraph NormalizeParagraph(WordParagraph paragraph)
        => paragraph with
        {
            Inlines = NormalizeInlines(paragraph.Inlines),
            List = paragraph.List is null ? null : paragraph.List with { Level = 0, SourceNumberingId = null },
            PreservedAttributes = null,
        };

    private static IReadOnlyList<WordInline> NormalizeInlines(IReadOnlyList<WordInline> inlines)
    {
        var normalized = new List<WordInline>(inlines.Count);
        foreach (var inline in inlines)
        {
            switch (inline)
            {
                case WordTextRun run:
                    normalized.Add(run with { PreservedAttributes = null });
                    break;
                case WordHyperlink hyperlink:
                    var normalizedChildren = NormalizeInlines(hyperlink.Inlines);
                    // Only an absolute URI that passes the safety check survives, rewritten to its
                    // AbsoluteUri form. Any other hyperlink is removed and its normalized children
                    // take its place, so the link text still remains.
                    if (Uri.TryCreate(hyperlink.Target, UriKind.Absolute, out var safeUri) && IsSafeHyperlink(safeUri))
                        normalized.Add(hyperlink with { Target = safeUri.AbsoluteUri, Inlines = normalizedChildren });
                    else normalized.AddRange(normalizedChildren);
                    break;
                case WordBreak or WordTab or WordImage:
                    normalized.Add(inline);
                    break;
                default:
                    throw new InvalidDataException($"Word graph inline '{inline.GetType().Name}' cannot be exported to a compatible copy.");
            }
        }

        return normalized;
    }

    /// <summary>
    /// Rebuilds the table row by row, keeping the presentation of the table, each row and each
    /// cell. Cell contents go through NormalizeTableCellBlocks.
    /// </summary>
    private static WordTable NormalizeTable(WordTable table)
        => new(table.Rows.Select(row => new WordTableRow(row.Cells.Select(cell => new WordTableCell(NormalizeTableCellBlocks(cell.Blocks), cell.Presentation)).ToArray(), row.Presentation)).ToArray(), table.Presentation);
}
