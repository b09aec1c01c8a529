/*
 * Writes the paragraph layer of a WordprocessingML package with the Open XML SDK. BuildParagraph
 * turns one model paragraph into a paragraph element, appending properties in schema order, and
 * then hands the inline content to AppendWordInlines. It threads the drawing id counter through by
 * reference so ids keep one sequence across the document. EnsureBasicStyles makes sure the Heading
 * styles those paragraphs reference exist in the styles part, either in a fresh style sheet or
 * added to a cloned one.
 */
using System.Globalization;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using CalleVia.Models;

namespace CalleVia.Services;

public sealed partial class WordDocumentService
{
    /// <summary>
    /// Writes one paragraph with only the properties the parser reads back, in schema order, so a
    /// saved paragraph reopens as the same editable paragraph.
    /// </summary>
    private static Paragraph BuildParagraph(
        MainDocumentPart mainPart,
        NumberingWriter numbering,
        WordParagraph source,
        ref uint nextDrawingId)
    {
        var paragraph = new Paragraph();
        // Only attributes accepted by IsSupportedParagraphAttribute are copied back from the
        // source.
        ApplyPreservedAttributes(paragraph, source.PreservedAttributes, IsSupportedParagraphAttribute, "paragraph");
        var properties = new ParagraphProperties();
        var presentation = source.Presentation;
        // Levels outside 1 to 6 write no style id, so the paragraph uses the default paragraph
        // style. EnsureBasicStyles creates HeadingN for each level that is used.
        if (source.HeadingLevel is >= 1 and <= 6)
            properties.Append(new ParagraphStyleId { Val = $"Heading{source.HeadingLevel}" });
        if (presentation?.KeepWithNext is { } keepNext) properties.Append(new KeepNext { Val = keepNext });
        if (presentation?.KeepLines is { } keepLines) properties.Append(new KeepLines { Val = keepLines });
        if (presentation?.PageBreakBefore is { } pageBreak) properties.Append(new PageBreakBefore { Val = pageBreak });
        // The numbering writer supplies the numbering id for the list; the list level is written
        // as it is.
        if (source.List is { } list)
            properties.Append(new NumberingProperties(
                new NumberingLevelReference { Val = list.Level },
                new NumberingId { Val = numbering.GetNumberingId(list) }));
        if (presentation?.BottomBorder is { } border) properties.Append(new ParagraphBorders(BuildBorder<BottomBorder>(border)));
        // Exact line spacing is in twips; automatic spacing is in 240ths of a line.
        var line = source.LineSpacingPoints is { } exact ? PointsToTwips(exact)
            : presentation?.AutoLineSpacingUnits?.ToString(CultureInfo.InvariantCulture);
        // Absent values are left out rather than written as empty attributes.
        if (source.SpaceBeforePoints is not null || source.SpaceAfterPoints is not null || line is not null)
        {
            var spacing = new SpacingBetweenLines();
            if (source.SpaceBeforePoints is { } before) spacing.Before = PointsToTwips(before);
            if (source.SpaceAfterPoints is { } after) spacing.After = PointsToTwips(after);
            if (line is not null) spacing.Line = line;
            if (line is not null) spacing.LineRule = source.LineSpacingPoints is not null ? LineSpacingRuleValues.Exact : LineSpacingRuleValues.Auto;
            properties.Append(spacing);
        }
        // A negative first-line indent is written as a hanging indent.
        if (source.LeftIndentPoints is not null || source.RightIndentPoints is not null || source.FirstLineIndentPoints is not null)
        {
            var indentation = new Indentation();
            if (source.LeftIndentPoints is { } left) indentation.Left = PointsToTwips(left);
            if (source.RightIndentPoints is { } right) indentation.Right = PointsToTwips(right);
            // Example: a first-line indent of -18 points is written as a Hanging indent of 360
            // twips; a value of zero writes FirstLine 0.
            if (source.FirstLineIndentPoints is >= 0) indentation.FirstLine = PointsToTwips(source.FirstLineIndentPoints.Value);
            if (source.FirstLineIndentPoints is < 0) indentation.Hanging = PointsToTwips(-source.FirstLineIndentPoints.Value);
            properties.Append(indentation);
        }
        // Left and any unlisted alignment map to Left. Justify maps to Both, the schema's name for
        // full justification.
        if (source.Alignment is { } alignment)
            properties.Append(new Justification
            {
                Val = alignment switch
                {
                    WordParagraphAlignment.Center => JustificationValues.Center,
                    WordParagraphAlignment.Right => JustificationValues.Right,
                    WordParagraphAlignment.Justify => JustificationValues.Both,
                    _ => JustificationValues.Left
                }
            });
        // An empty properties element is left out entirely.
        if (properties.HasChildren) paragraph.Append(properties);
        // Inlines follow the properties, as the schema requires. nextDrawingId is passed on by
        // reference, so drawings inside the inlines continue the same id sequence.
        AppendWordInlines(mainPart, paragraph, source.Inlines, ref nextDrawingId);
        return paragraph;
    }

    /// <summary>
    /// Gives the package a default Normal paragraph style and a Heading1 to Heading6 style for
    /// each level the graph uses. A new package (replace) gets a fresh style sheet; a cloned
    /// package keeps its styles and gains only the missing ones.
    /// </summary>
    private static void EnsureBasicStyles(MainDocumentPart mainPart, WordDocumentGraph graph, bool replace)
    {
        // replace discards any existing styles; otherwise, a part without a Styles root also gets
        // a fresh one.
        var part = mainPart.StyleDefinitionsPart ?? mainPart.AddNewPart<StyleDefinitionsPart>();
        if (replace || part.Styles is null) part.Styles = new Styles();
        var styles = part.Styles;
        // The existing default paragraph style is used as the base, whatever its id. Only when
        // there is none is a Normal style added.
        var normal = styles.Elements<Style>().FirstOrDefault(style => style.Type?.Value == StyleValues.Paragraph && style.Default?.Value == true);
        if (normal is null)
        {
            normal = new Style(new StyleName { Val = "Normal" }, new PrimaryStyle())
            {
                Type = StyleValues.Paragraph, StyleId = "Normal", Default = true
            };
            styles.Append(normal);
        }
        // Document-wide text defaults are applied to Normal only for a fresh style sheet, so a
        // cloned package's own Normal keeps its formatting.
        if (replace && graph.Presentation?.DefaultTextStyle is { } defaults) ApplyDefaultTextStyle(normal, defaults);
        foreach (var level in EnumerateHeadingLevels(graph.Blocks).Distinct())
        {
            // A style that already carries the id is left as it is, so a cloned package keeps its
            // own heading look.
            if (styles.Elements<Style>().Any(style => style.StyleId?.Value == $"Heading{level}")) continue;
            styles.Append(new Style(
                new StyleName { Val = $"heading {level}" },
                new BasedOn { Val = normal.StyleId?.Value ?? "Normal" },
                new NextParagraphStyle { Val = normal.StyleId?.Value ?? "Normal" },
                new PrimaryStyle(),
                new StyleParagraphProperties(new KeepNext(), new OutlineLevel { Val = level - 1 }),
                new StyleRunProperties(new Bold(), new FontSize
                {
                    Val = (HeadingFontSize(level) * 2).ToString(CultureInfo.InvariantCulture)
                }))
            {
                Type = StyleValues.Paragraph, StyleId = $"Heading{level}"
            });
        }
    }
}
