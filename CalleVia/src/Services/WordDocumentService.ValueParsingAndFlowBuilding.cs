/*
 * Turns OpenXML paragraph, numbering and run values into the model's units and flags, and builds
 * WPF flow content from the model's blocks. The parsing helpers return null when a value is
 * missing or does not parse, so callers can tell "unset" apart from a real value. AppendFlowBlocks
 * walks the block list and merges consecutive matching list paragraphs into one List. It sends
 * every paragraph through CreateFlowParagraph, which sets layout and then calls AppendFlowInlines
 * for runs, tabs, breaks, hyperlinks and images. Source model objects are stored on the flow
 * elements through attached properties.
 */
using System.IO;
using System.Globalization;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Wordprocessing;
using CalleVia.Models;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using Hyperlink = System.Windows.Documents.Hyperlink;
using ListItem = System.Windows.Documents.ListItem;
using Paragraph = System.Windows.Documents.Paragraph;
using TextAlignment = System.Windows.TextAlignment;
using Wpf = System.Windows.Controls;

namespace CalleVia.Services;

public sealed partial class WordDocumentService
{
    /// <summary>
    /// Accepts numbering only in one exact single-level shape. The instance must hold just an
    /// abstractNumId. The abstract numbering must hold two children, one a singleLevel
    /// multiLevelType. The level must be index 0. No element may carry any attribute beyond the
    /// listed ones.
    /// </summary>
    private static bool IsCanonicalEditableNumbering(NumberingInstance instance, AbstractNum? abstractNumbering, Level level, NumberFormatValues format)
    {
        if (instance is not { ChildElements.Count: 1 } ||
            instance.GetFirstChild<AbstractNumId>() is not { } abstractReference ||
            !HasOnlyAttributes(instance, "numId") ||
            !HasOnlyAttributes(abstractReference, "val") ||
            abstractNumbering is not { ChildElements.Count: 2 } ||
            abstractNumbering.GetFirstChild<MultiLevelType>() is not { } multiLevel ||
            !HasOnlyAttributes(abstractNumbering, "abstractNumId") ||
            !HasOnlyAttributes(multiLevel, "val") ||
            multiLevel.Val?.Value != MultiLevelValues.SingleLevel ||
            level.LevelIndex?.Value != 0 ||
            !HasOnlyAttributes(level, "ilvl"))
        {
            return false;
        }

        // Bullet levels need one more child, the symbol run properties checked below, so a bullet
        // level has six children and a decimal level has five.
        var expectedCount = format == NumberFormatValues.Bullet ? 6 : 5;
        var start = level.GetFirstChild<StartNumberingValue>();
        var numberingFormat = level.GetFirstChild<NumberingFormat>();
        var text = level.GetFirstChild<LevelText>();
        var alignment = level.GetFirstChild<LevelJustification>();
        var paragraphProperties = level.GetFirstChild<PreviousParagraphProperties>();
        var indent = paragraphProperties?.GetFirstChild<Indentation>();
        // The start value must be positive and the text must be "•" or "%1.". Alignment must be
        // left, and the indentation must be exactly left 720 and hanging 360 twips, which is 36
        // and 18 points.
        if (level.ChildElements.Count != expectedCount ||
            start?.Val?.Value is not > 0 ||
            !HasOnlyAttributes(start, "val") ||
            numberingFormat?.Val?.Value != format ||
            !HasOnlyAttributes(numberingFormat, "val") ||
            text?.Val?.Value != (format == NumberFormatValues.Bullet ? "•" : "%1.") ||
            !HasOnlyAttributes(text, "val") ||
            alignment?.Val?.Value != LevelJustificationValues.Left ||
            !HasOnlyAttributes(alignment, "val") ||
            paragraphProperties is null ||
            paragraphProperties.ChildElements.Count != 1 ||
            paragraphProperties.GetAttributes().Count != 0 ||
            indent?.Left?.Value != "720" ||
            indent.Hanging?.Value != "360" ||
            !HasOnlyAttributes(indent, "left", "hanging"))
        {
            return false;
        }

        var symbol = level.GetFirstChild<NumberingSymbolRunProperties>();
        // A decimal level passes only without symbol run properties; a bullet level needs exactly
        // one RunFonts naming Symbol for ascii and hAnsi.
        if (format == NumberFormatValues.Decimal)
        {
            return symbol is null;
        }

        var fonts = symbol?.GetFirstChild<RunFonts>();
        return symbol is { ChildElements.Count: 1 } &&
               symbol.GetAttributes().Count == 0 &&
               fonts?.Ascii?.Value == "Symbol" &&
               fonts.HighAnsi?.Value == "Symbol" &&
               HasOnlyAttributes(fonts, "ascii", "hAnsi");
    }

    /// <summary>
    /// A missing value stays null instead of becoming Left. Both and Distribute become Justify, and
    /// any other value, such as start, becomes Left.
    /// </summary>
    private static WordParagraphAlignment? ParseAlignment(JustificationValues? alignment)
    {
        if (!alignment.HasValue) return null;
        if (alignment == JustificationValues.Center) return WordParagraphAlignment.Center;
        if (alignment == JustificationValues.Right) return WordParagraphAlignment.Right;
        return alignment == JustificationValues.Both || alignment == JustificationValues.Distribute
            ? WordParagraphAlignment.Justify
            : WordParagraphAlignment.Left;
    }

    /// <summary>
    /// Spaces are removed first, so "Heading 2" gives 2. "heading7" gives null because it is out of
    /// range. A bare "Heading" gives null because the empty rest does not parse. NumberStyles.None
    /// also rejects signs and whitespace.
    /// </summary>
    private static int? GetHeadingLevel(string? styleId)
    {
        if (string.IsNullOrWhiteSpace(styleId)) return null;
        var normalized = styleId.Replace(" ", string.Empty, StringComparison.Ordinal);
        return normalized.StartsWith("Heading", StringComparison.OrdinalIgnoreCase) &&
               int.TryParse(normalized.AsSpan("Heading".Length), NumberStyles.None, CultureInfo.InvariantCulture, out var level) &&
               level is >= 1 and <= 6
            ? level
            : null;
    }

    private static double? ParseLineSpacing(SpacingBetweenLines? spacing)
    {
        if (spacing?.Line?.Value is not { } value ||
            !double.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out var twips))
        {
            return null;
        }

        var rule = spacing.LineRule?.Value;
        return rule is null || rule == LineSpacingRuleValues.Auto
            ? null
            : twips / 20.0;
    }

    /// <summary>
    /// FirstLine wins over Hanging; a hanging of 360 twips becomes -18 points, a negative
    /// first-line indent.
    /// </summary>
    private static double? ParseFirstLineIndent(Indentation? indentation) =>
        TwipsToPoints(indentation?.FirstLine?.Value) is { } firstLine
            ? firstLine
            : TwipsToPoints(indentation?.Hanging?.Value) is { } hanging
                ? -hanging
                : null;

    /// <summary>
    /// Twips are twentieths of a point, so "720" gives 36; text that does not parse gives null.
    /// </summary>
    private static double? TwipsToPoints(string? value) =>
        double.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out var twips)
            ? twips / 20.0
            : null;

    /// <summary>
    /// Sizes in half-points, such as "24", become 12 points.
    /// </summary>
    private static double? HalfPointsToPoints(string? value) =>
        double.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out var halfPoints)
            ? halfPoints / 2.0
            : null;

    /// <summary>
    /// An element without val, such as an empty bold element, means on; an absent element gives
    /// null, meaning unset.
    /// </summary>
    private static bool? ParseOnOff(OnOffType? value) => value is null ? null : value.Val?.Value ?? true;

    /// <summary>
    /// Only absolute http, https and mailto URIs pass; relative URIs and other schemes give false.
    /// </summary>
    private static bool IsSafeHyperlink(Uri? uri)
    {
        return uri is not null &&
               uri.IsAbsoluteUri &&
               (uri.Scheme.Equals(Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase) ||
                uri.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) ||
                uri.Scheme.Equals(Uri.UriSchemeMailto, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// "#ff00aa" gives "FF00AA". Blank, "auto", and text that is not 6 or 8 hex digits give null.
    /// </summary>
    private static string? NormalizeHex(string? value)
    {
        if (string.IsNullOrWhiteSpace(value) || value.Equals("auto", StringComparison.OrdinalIgnoreCase)) return null;
        var text = value.Trim().TrimStart('#');
        return text.Length is 6 or 8 && text.All(Uri.IsHexDigit)
            ? text.ToUpperInvariant()
            : null;
    }

    /// <summary>
    /// Maps named highlight colors to RRGGBB hex; none, null and unlisted values give null.
    /// </summary>
    private static string? HighlightToHex(HighlightColorValues? color)
    {
        if (color == HighlightColorValues.Black) return "000000";
        if (color == HighlightColorValues.Blue) return "0000FF";
        if (color == HighlightColorValues.Cyan) return "00FFFF";
        if (color == HighlightColorValues.Green) return "00FF00";
        if (color == HighlightColorValues.Magenta) return "FF00FF";
        if (color == HighlightColorValues.Red) return "FF0000";
        if (color == HighlightColorValues.Yellow) return "FFFF00";
        if (color == HighlightColorValues.White) return "FFFFFF";
        if (color == HighlightColorValues.DarkBlue) return "000080";
        if (color == HighlightColorValues.DarkCyan) return "008080";
        if (color == HighlightColorValues.DarkGreen) return "008000";
        if (color == HighlightColorValues.DarkMagenta) return "800080";
        if (color == HighlightColorValues.DarkRed) return "800000";
        if (color == HighlightColorValues.DarkYellow) return "808000";
        if (color == HighlightColorValues.DarkGray) return "808080";
        return color == HighlightColorValues.LightGray ? "C0C0C0" : null;
    }

    /// <summary>
    /// Consumes blocks in order. The index is moved by the inner list loop as well as by the for
    /// loop.
    /// </summary>
    private static void AppendFlowBlocks(BlockCollection destination, IReadOnlyList<WordBlock> blocks, WordTextStyle defaultStyle, Brush defaultForeground, double? availableWidthDips)
    {
        for (var index = 0; index < blocks.Count; index++)
        {
            // A list paragraph opens a new List. StartIndex is clamped to at least 1, and the
            // list's own info is taken from its first item.
            if (blocks[index] is WordParagraph { List: { } listInfo } graphParagraph)
            {
                var list = new System.Windows.Documents.List
                {
                    MarkerStyle = listInfo.MarkerKind == WordListMarkerKind.Bullet
                        ? TextMarkerStyle.Disc
                        : TextMarkerStyle.Decimal,
                    StartIndex = System.Math.Max(1, listInfo.StartNumber),
                    Margin = new Thickness(0, 0, 0, 8)
                };
                list.SetValue(SourceListInfoProperty, listInfo);
                // Gathers the run of consecutive paragraphs sharing marker kind, level, start
                // number and numbering id. For example, three bullets followed by a decimal item
                // give a three-item bullet List, then a new List. The first block always matches
                // itself, so each List has at least one item.
                while (index < blocks.Count &&
                       blocks[index] is WordParagraph { List: { } itemListInfo } item &&
                       itemListInfo.MarkerKind == listInfo.MarkerKind &&
                       itemListInfo.Level == listInfo.Level &&
                       itemListInfo.StartNumber == listInfo.StartNumber &&
                       itemListInfo.SourceNumberingId == listInfo.SourceNumberingId)
                {
                    var itemBlock = new ListItem();
                    itemBlock.Blocks.Add(CreateFlowParagraph(item, defaultStyle, defaultForeground));
                    list.ListItems.Add(itemBlock);
                    index++;
                }

                // The inner loop stops on the first block that does not match. Stepping back keeps
                // the for loop's increment from skipping that block.
                index--;
                destination.Add(list);
                continue;
            }

            if (blocks[index] is WordParagraph paragraph)
            {
                destination.Add(CreateFlowParagraph(paragraph, defaultStyle, defaultForeground));
                continue;
            }

            if (blocks[index] is WordTable table)
            {
                destination.Add(CreateFlowTable(table, defaultStyle, defaultForeground, availableWidthDips));
                continue;
            }

            // Only paragraphs and tables are supported; any other block type throws.
            throw new InvalidDataException($"Word graph block '{blocks[index].GetType().Name}' is outside the editable subset.");
        }
    }

    /// <summary>
    /// Builds one WPF Paragraph and keeps the source paragraph on it.
    /// </summary>
    private static Paragraph CreateFlowParagraph(WordParagraph source, WordTextStyle defaultStyle, Brush defaultForeground)
    {
        var paragraph = new Paragraph();
        paragraph.SetValue(SourceParagraphProperty, source);
        if (source.Alignment is { } alignment)
        {
            paragraph.TextAlignment = alignment switch
            {
                WordParagraphAlignment.Center => TextAlignment.Center,
                WordParagraphAlignment.Right => TextAlignment.Right,
                WordParagraphAlignment.Justify => TextAlignment.Justify,
                _ => TextAlignment.Left
            };
        }

        // The margin is replaced only when some spacing is given; missing sides become 0,
        // otherwise WPF's default paragraph margin stays.
        if (source.LeftIndentPoints is not null || source.SpaceBeforePoints is not null ||
            source.RightIndentPoints is not null || source.SpaceAfterPoints is not null)
        {
            paragraph.Margin = new Thickness(
                PointsToDips(source.LeftIndentPoints ?? 0),
                PointsToDips(source.SpaceBeforePoints ?? 0),
                PointsToDips(source.RightIndentPoints ?? 0),
                PointsToDips(source.SpaceAfterPoints ?? 0));
        }

        if (source.FirstLineIndentPoints is { } firstLine)
        {
            paragraph.TextIndent = PointsToDips(firstLine);
        }
        // Explicit line spacing wins over auto spacing.
        if (source.LineSpacingPoints is { } lineSpacing)
        {
            paragraph.LineHeight = PointsToDips(lineSpacing);
        }
        else if (source.Presentation?.AutoLineSpacingUnits is > 0)
        {
            // Auto units count 240ths of a line, so 360 gives 1.5 times the resolved auto line
            // height. BlockLineHeight makes every line use exactly that height.
            paragraph.LineHeight = ResolveAutoLineHeightDips(source, defaultStyle) *
                source.Presentation.AutoLineSpacingUnits.Value / 240.0;
            paragraph.LineStackingStrategy = LineStackingStrategy.BlockLineHeight;
        }

        if (source.HeadingLevel is { } headingLevel)
        {
            SetFlowHeadingLevel(paragraph, headingLevel);
        }
        // The border is applied only when its color yields a brush. The bottom padding takes the
        // border spacing, and the other padding sides are kept.
        if (source.Presentation?.BottomBorder is { } bottomBorder && TryCreateBrush(bottomBorder.ColorHex, out var borderBrush))
        {
            paragraph.BorderBrush = borderBrush;
            paragraph.BorderThickness = new Thickness(0, 0, 0, BorderEighthPointsToDips(bottomBorder.SizeEighthPoints));
            paragraph.Padding = new Thickness(paragraph.Padding.Left, paragraph.Padding.Top, paragraph.Padding.Right, PointsToDips(bottomBorder.SpacePoints));
        }
        if (source.Presentation?.PageBreakBefore is { } pageBreakBefore)
        {
            paragraph.BreakPageBefore = pageBreakBefore;
        }
        if (source.Presentation?.KeepWithNext is { } keepWithNext)
        {
            paragraph.KeepWithNext = keepWithNext;
        }
        if (source.Presentation?.KeepLines is { } keepLines)
        {
            paragraph.KeepTogether = keepLines;
        }
        // Inline content is added last, after all paragraph-level properties are set.
        AppendFlowInlines(paragraph.Inlines, source.Inlines, defaultStyle, defaultForeground);
        return paragraph;
    }

    /// <summary>
    /// Recurses for hyperlink content; inline types not listed here add nothing.
    /// </summary>
    private static void AppendFlowInlines(InlineCollection destination, IEnumerable<WordInline> inlines, WordTextStyle defaultStyle, Brush defaultForeground)
    {
        foreach (var inline in inlines)
        {
            if (inline is WordTextRun textRun)
            {
                var run = new System.Windows.Documents.Run(textRun.Text);
                ApplyFlowStyle(run, textRun.Style);
                // The run's preserved attributes are stored on it alongside the applied style.
                run.SetValue(SourceRunAttributesProperty, textRun.PreservedAttributes);
                destination.Add(run);
            }
            else if (inline is WordTab)
            {
                // Tabs become a plain tab-character run with no style applied.
                destination.Add(new System.Windows.Documents.Run("\t"));
            }
            else if (inline is WordBreak lineBreak)
            {
                var element = new LineBreak();
                element.SetValue(BreakKindProperty, lineBreak.Kind);
                destination.Add(element);
            }
            else if (inline is WordHyperlink linkGraph)
            {
                // An empty, frozen decoration collection removes the default hyperlink underline.
                // With the default foreground, the link looks like body text.
                var decorations = new TextDecorationCollection();
                decorations.Freeze();
                var link = new Hyperlink { Foreground = defaultForeground, TextDecorations = decorations };
                // A target that does not parse or fails IsSafeHyperlink leaves NavigateUri unset,
                // but the link's text is still added.
                if (Uri.TryCreate(linkGraph.Target, UriKind.Absolute, out var target) && IsSafeHyperlink(target))
                {
                    link.NavigateUri = target;
                }
                AppendFlowInlines(link.Inlines, linkGraph.Inlines, defaultStyle, defaultForeground);
                destination.Add(link);
            }
            else if (inline is WordImage imageGraph)
            {
                destination.Add(CreateFlowImage(imageGraph));
            }
        }
    }

    /// <summary>
    /// Decodes the image into a frozen bitmap and wraps it inline, keeping the model image in Tag.
    /// </summary>
    private static InlineUIContainer CreateFlowImage(WordImage image)
    {
        var bitmap = new System.Windows.Media.Imaging.BitmapImage();
        using (var stream = new MemoryStream(image.Content.ToArray(), writable: false))
        {
            bitmap.BeginInit();
            // OnLoad reads the whole stream during EndInit, so the bitmap stays usable after the
            // using block disposes the stream.
            bitmap.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            bitmap.StreamSource = stream;
            bitmap.EndInit();
            bitmap.Freeze();
        }
        // The size is clamped to at least 1 on each side, and Uniform keeps the aspect ratio
        // inside that box.
        var element = new Wpf.Image
        {
            Source = bitmap,
            Width = Math.Max(1, image.Width),
            Height = Math.Max(1, image.Height),
            Stretch = Stretch.Uniform,
            Tag = image
        };
        var container = new InlineUIContainer(element);
        container.BaselineAlignment = BaselineAlignment.Center;
        return container;
    }
}
