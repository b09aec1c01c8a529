/*
 * Reads WordprocessingML markup into optional presentation records: the document's default text
 * style, page size and margins, and paragraph, table, row and cell formatting. It also adds
 * loss-risk issues for document-root and body shapes it treats as view-only. Each Parse method
 * returns null when it finds no usable value, so callers see null rather than an empty record. The
 * default text style is built by layering run properties from the document defaults and then from
 * the default paragraph style's basedOn chain, from ancestor to leaf, through
 * OverlayPresentationTextStyle. Border, margin and non-negative integer parsing are shared by
 * several of the parsers.
 */
using System.Globalization;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using CalleVia.Models;

namespace CalleVia.Services;

public sealed partial class WordDocumentService
{
    /// <summary>
    /// Adds one issue, with no other effect, when IsSupportedIgnorableAttribute rejects any root
    /// attribute, when more than one Ignorable attribute is present, or when the root has anything
    /// other than exactly one Body child. For example, a background element placed before the body
    /// gives two children and raises the issue.
    /// </summary>
    private static void InspectMainDocument(
        DocumentFormat.OpenXml.Wordprocessing.Document document,
        IssueCollector issues)
    {
        var attributes = document.GetAttributes();
        // Ignorable attributes are counted separately, so a second one is flagged even when each
        // one passes the per-attribute check on its own.
        var markupCompatibilityAttributes = attributes
            .Where(attribute =>
                attribute.LocalName == "Ignorable" &&
                string.Equals(
                    attribute.NamespaceUri,
                    MarkupCompatibilityNamespace,
                    StringComparison.Ordinal))
            .ToArray();
        if (attributes.Any(attribute => !IsSupportedIgnorableAttribute(document, attribute))
            || markupCompatibilityAttributes.Length > 1
            || document.ChildElements.Count != 1
            || document.ChildElements[0] is not DocumentFormat.OpenXml.Wordprocessing.Body)
        {
            issues.Add(
                "unsupported-document-root",
                "Document backgrounds, root metadata, and other content outside the main body are view-only.",
                WordCompatibilityIssueSeverity.LossRisk);
        }
    }

    /// <summary>
    /// Adds an issue for any attribute on the body, for more than one direct sectPr child, or for a
    /// single sectPr that is not the last child. For example, a body ordered paragraph, sectPr,
    /// paragraph has a paragraph as LastChild, so the issue is raised.
    /// </summary>
    private static void InspectBody(DocumentFormat.OpenXml.Wordprocessing.Body body, IssueCollector issues)
    {
        var sectionProperties = body.Elements<SectionProperties>().ToArray();
        if (body.GetAttributes().Count > 0 ||
            sectionProperties.Length > 1 ||
            sectionProperties.Length == 1 && !ReferenceEquals(body.LastChild, sectionProperties[0]))
        {
            issues.Add(
                "unsupported-body-structure",
                "Body metadata, multiple section-property records, and section properties before the end of the body are view-only.",
                WordCompatibilityIssueSeverity.LossRisk);
        }
    }

    /// <summary>
    /// Returns null only when both the default text style and the section are null; otherwise the
    /// one that is missing stays null inside the record.
    /// </summary>
    private static WordDocumentPresentation? ParseDocumentPresentation(
        MainDocumentPart mainPart,
        DocumentFormat.OpenXml.Wordprocessing.Body body)
    {
        var defaultStyle = ParseEffectiveDefaultTextStyle(mainPart);
        // When several direct sectPr children exist, the last one is read; InspectBody reports
        // that shape separately.
        var section = ParseSectionPresentation(body.Elements<SectionProperties>().LastOrDefault());
        return defaultStyle is null && section is null
            ? null
            : new WordDocumentPresentation(defaultStyle, section);
    }

    /// <summary>
    /// Returns null when no layer supplied a font, a positive size or a colour, even though current
    /// always starts from WordTextStyle.Default.
    /// </summary>
    private static WordTextStyle? ParseEffectiveDefaultTextStyle(MainDocumentPart mainPart)
    {
        var styles = mainPart.StyleDefinitionsPart?.Styles;
        var current = WordTextStyle.Default;
        var foundText = false;
        current = OverlayPresentationTextStyle(
            current,
            styles?.GetFirstChild<DocDefaults>()?.GetFirstChild<RunPropertiesDefault>()?.GetFirstChild<RunPropertiesBaseStyle>(),
            ref foundText);

        // A paragraph style marked default is preferred. Failing that, the style whose id is
        // exactly "Normal" is used, whatever its type.
        var paragraphStyle = styles?.Elements<Style>()
                                 .FirstOrDefault(style =>
                                     style.Type?.Value == StyleValues.Paragraph &&
                                     style.Default?.Value == true)
                             ?? styles?.Elements<Style>()
                                 .FirstOrDefault(style =>
                                     string.Equals(
                                         style.StyleId?.Value,
                                         "Normal",
                                         StringComparison.Ordinal));
        if (paragraphStyle is not null && styles is not null)
        {
            // The chain is gathered leaf first. The visited set ends it on a repeated id, so a
            // cycle such as Normal based on A and A based on Normal yields the chain [Normal, A].
            var chain = new List<Style>();
            var visited = new HashSet<string>(StringComparer.Ordinal);
            Style? nextBasedOnStyle;
            for (var candidate = paragraphStyle; candidate is not null; candidate = nextBasedOnStyle)
            {
                var styleId = candidate.StyleId?.Value;
                if (!string.IsNullOrWhiteSpace(styleId) && !visited.Add(styleId))
                {
                    break;
                }
                chain.Add(candidate);
                var basedOnId = candidate.GetFirstChild<BasedOn>()?.Val?.Value;
                // A blank basedOn or an id that matches no style ends the chain. Each lookup is a
                // linear scan of all styles.
                nextBasedOnStyle = string.IsNullOrWhiteSpace(basedOnId)
                    ? null
                    : styles.Elements<Style>()
                        .FirstOrDefault(style =>
                            string.Equals(
                                style.StyleId?.Value,
                                basedOnId,
                                StringComparison.Ordinal));
            }

            // Layers are applied from the root ancestor to the leaf, so the derived style's values
            // win. For the chain [Normal, Base], Base is applied first and Normal overrides it.
            for (var index = chain.Count - 1; index >= 0; index--)
            {
                current = OverlayPresentationTextStyle(
                    current,
                    chain[index].GetFirstChild<StyleRunProperties>(),
                    ref foundText);
            }
        }

        return foundText ? current : null;
    }

    /// <summary>
    /// Each attribute replaces the current value only when it is present and usable. The font comes
    /// from ascii and falls back to hAnsi, and the size is kept only when it is positive. hasValue
    /// is OR-ed, so once any layer sets it, later layers never clear it.
    /// </summary>
    private static WordTextStyle OverlayPresentationTextStyle(
        WordTextStyle current,
        OpenXmlCompositeElement? properties,
        ref bool hasValue)
    {
        if (properties is null)
        {
            return current;
        }
        var fonts = properties.GetFirstChild<RunFonts>();
        var fontFamily = fonts?.Ascii?.Value ?? fonts?.HighAnsi?.Value;
        var fontSize = HalfPointsToPoints(properties.GetFirstChild<FontSize>()?.Val?.Value);
        var colorHex = NormalizeHex(properties.GetFirstChild<Color>()?.Val?.Value);
        hasValue |=
            !string.IsNullOrWhiteSpace(fontFamily) ||
            fontSize is > 0 ||
            colorHex is not null;
        return current with
        {
            FontFamily = string.IsNullOrWhiteSpace(fontFamily) ? current.FontFamily : fontFamily,
            FontSizePoints = fontSize is > 0 ? fontSize : current.FontSizePoints,
            ColorHex = colorHex ?? current.ColorHex
        };
    }

    /// <summary>
    /// Returns null unless the width and height are positive and all four margins are non-negative,
    /// so one missing margin drops the whole section. Top and bottom are read directly as signed
    /// values, and a negative one fails the check.
    /// </summary>
    private static WordSectionPresentation? ParseSectionPresentation(SectionProperties? properties)
    {
        var pageSize = properties?.GetFirstChild<PageSize>();
        var margin = properties?.GetFirstChild<PageMargin>();
        var width = ToInt32(pageSize?.Width?.Value);
        var height = ToInt32(pageSize?.Height?.Value);
        var top = margin?.Top?.Value;
        var right = ToInt32(margin?.Right?.Value);
        var bottom = margin?.Bottom?.Value;
        var left = ToInt32(margin?.Left?.Value);
        return width is > 0 &&
            height is > 0 &&
            top is >= 0 &&
            right is >= 0 &&
            bottom is >= 0 &&
            left is >= 0
            ? new WordSectionPresentation(width.Value, height.Value, top.Value, right.Value, bottom.Value, left.Value)
            : null;
    }

    /// <summary>
    /// Returns null when no border, break, keep flag or usable line spacing is found.
    /// </summary>
    private static WordParagraphPresentation? ParseParagraphPresentation(ParagraphProperties? properties)
    {
        var border = ParseBorder(properties?.GetFirstChild<ParagraphBorders>()?.GetFirstChild<BottomBorder>());
        var pageBreakBefore = ParseOnOff(properties?.GetFirstChild<PageBreakBefore>());
        var keepWithNext = ParseOnOff(properties?.GetFirstChild<KeepNext>());
        var keepLinesTogether = ParseOnOff(properties?.GetFirstChild<KeepLines>());
        var spacing = properties?.GetFirstChild<SpacingBetweenLines>();
        var lineValue = ParseNonNegativeInt32(spacing?.Line?.Value);
        var lineRule = spacing?.LineRule?.Value;
        var autoLineSpacingUnits = lineValue is > 0 && (lineRule is null || lineRule == LineSpacingRuleValues.Auto)
            ? lineValue
            : null;
        return border is not null ||
            pageBreakBefore is not null ||
            keepWithNext is not null ||
            keepLinesTogether is not null ||
            autoLineSpacingUnits is not null
            ? new WordParagraphPresentation(
                border,
                pageBreakBefore,
                keepWithNext,
                keepLinesTogether,
                autoLineSpacingUnits)
            : null;
    }

    /// <summary>
    /// Column widths are all or nothing. A grid of 2000, 0 and 3000 gives null widths because one
    /// entry is not positive, while the layout and alignment are still read.
    /// </summary>
    private static WordTablePresentation? ParseTablePresentation(DocumentFormat.OpenXml.Wordprocessing.Table table)
    {
        var properties = table.GetFirstChild<TableProperties>();
        var grid = table.GetFirstChild<TableGrid>();
        var columns = grid?.Elements<GridColumn>().ToArray();
        var widths = columns?
            .Select(column => ParseNonNegativeInt32(column.Width?.Value))
            .ToArray();
        int[]? columnWidthsTwips = widths is { Length: > 0 } &&
            widths.All(width => width is > 0)
                ? widths.Select(width => width!.Value).ToArray()
                : null;
        // Only fixed and autofit map to a layout kind; any other value leaves the layout null.
        var layoutKind = properties?.GetFirstChild<TableLayout>()?.Type?.Value is { } layout
            ? layout == TableLayoutValues.Fixed
                ? WordTableLayoutKind.Fixed
                : layout == TableLayoutValues.Autofit
                    ? WordTableLayoutKind.Auto
                    : (WordTableLayoutKind?)null
            : null;
        var alignment = properties?.GetFirstChild<TableJustification>()?.Val?.Value is { } justification
            ? justification == TableRowAlignmentValues.Center
                ? WordTableAlignment.Center
                : justification == TableRowAlignmentValues.Right
                    ? WordTableAlignment.Right
                    : justification == TableRowAlignmentValues.Left
                        ? WordTableAlignment.Left
                        : (WordTableAlignment?)null
            : null;
        return columnWidthsTwips is null && layoutKind is null && alignment is null
            ? null
            : new WordTablePresentation(columnWidthsTwips, layoutKind, alignment);
    }

    /// <summary>
    /// The cell width is used only when its type is dxa, so a pct or auto width gives null. The
    /// record is null when the width, shading, margins and borders are all absent.
    /// </summary>
    private static WordTableCellPresentation? ParseTableCellPresentation(TableCellProperties? properties)
    {
        if (properties is null)
        {
            return null;
        }
        var width = properties.GetFirstChild<TableCellWidth>();
        var widthTwips = width?.Type?.Value == TableWidthUnitValues.Dxa
            ? ParseNonNegativeInt32(width.Width?.Value)
            : null;
        var shading = NormalizeHex(properties.GetFirstChild<Shading>()?.Fill?.Value);
        var margins = ParseCellMargins(properties.GetFirstChild<TableCellMargin>());
        var borders = ParseCellBorders(properties.GetFirstChild<TableCellBorders>());
        return widthTwips is null && shading is null && margins is null && borders is null
            ? null
            : new WordTableCellPresentation(widthTwips, shading, margins, borders);
    }

    /// <summary>
    /// A rule with no height still produces a record. For example, hRule exact with no val gives a
    /// null height and the Exact rule.
    /// </summary>
    private static WordTableRowPresentation? ParseTableRowPresentation(TableRowProperties? properties)
    {
        var height = properties?.GetFirstChild<TableRowHeight>();
        var heightTwips = ToInt32(height?.Val?.Value);
        var heightRule = height?.HeightType?.Value is { } rule
            ? rule == HeightRuleValues.Auto
                ? WordTableRowHeightRule.Auto
                : rule == HeightRuleValues.AtLeast
                    ? WordTableRowHeightRule.AtLeast
                    : rule == HeightRuleValues.Exact
                        ? WordTableRowHeightRule.Exact
                        : (WordTableRowHeightRule?)null
            : null;
        // A height of zero with a rule is passed through as zero, because a recognised rule alone
        // is enough to build the record.
        return heightTwips is > 0 || heightRule is not null
            ? new WordTableRowPresentation(heightTwips, heightRule)
            : null;
    }

    /// <summary>
    /// All four sides must be dxa widths that parse; if one is missing or in another unit, the
    /// whole margins record is null.
    /// </summary>
    private static WordCellMargins? ParseCellMargins(TableCellMargin? margins)
    {
        if (margins is null)
        {
            return null;
        }
        var top = ParseDxaMargin(margins.GetFirstChild<TopMargin>());
        var right = ParseDxaMargin(margins.GetFirstChild<RightMargin>());
        var bottom = ParseDxaMargin(margins.GetFirstChild<BottomMargin>());
        var left = ParseDxaMargin(margins.GetFirstChild<LeftMargin>());
        return top is null || right is null || bottom is null || left is null
            ? null
            : new WordCellMargins(top.Value, right.Value, bottom.Value, left.Value);
    }

    private static int? ParseDxaMargin(TableWidthType? margin)
    {
        return margin?.Type?.Value == TableWidthUnitValues.Dxa
            ? ParseNonNegativeInt32(margin.Width?.Value)
            : null;
    }

    /// <summary>
    /// Unlike the margins, partial borders are kept. The result is null only when all four sides
    /// fail ParseBorder.
    /// </summary>
    private static WordBoxBorders? ParseCellBorders(TableCellBorders? borders)
    {
        if (borders is null)
        {
            return null;
        }
        var parsed = new WordBoxBorders(
            ParseBorder(borders.GetFirstChild<TopBorder>()),
            ParseBorder(borders.GetFirstChild<RightBorder>()),
            ParseBorder(borders.GetFirstChild<BottomBorder>()),
            ParseBorder(borders.GetFirstChild<LeftBorder>()));
        return parsed.Top is null && parsed.Right is null && parsed.Bottom is null && parsed.Left is null
            ? null
            : parsed;
    }

    /// <summary>
    /// Only single-line borders with a positive size and a colour that NormalizeHex accepts are
    /// kept. The size is passed through unconverted. A missing spacing value, or one above
    /// int.MaxValue, becomes 0.
    /// </summary>
    private static WordBorder? ParseBorder(BorderType? border)
    {
        var color = NormalizeHex(border?.Color?.Value);
        return border?.Val?.Value == BorderValues.Single &&
            border.Size?.Value is > 0 &&
            color is not null
                ? new WordBorder(
                    border.Size.Value,
                    color,
                    border.Space?.Value is { } space && space <= int.MaxValue ? (int)space : 0)
                : null;
    }

    /// <summary>
    /// Passes the four attribute names to HasOnlyAttributes and also requires ParseBorder to
    /// succeed, so for example a double-line border fails even when its attribute names match.
    /// </summary>
    private static bool IsSupportedPresentationBorder(BorderType border)
    {
        return HasOnlyAttributes(border, "val", "sz", "space", "color") &&
            ParseBorder(border) is not null;
    }

    /// <summary>
    /// NumberStyles.None allows digits only. "42" gives 42, while " 42", "+42", "-1", "4.0" and
    /// null all give null, and so does a value beyond int.MaxValue.
    /// </summary>
    private static int? ParseNonNegativeInt32(string? value)
    {
        return int.TryParse(
            value,
            NumberStyles.None,
            CultureInfo.InvariantCulture,
            out var parsed) && parsed >= 0
                ? parsed
                : null;
    }
}
