/*
 * Decides whether Word tables, table rows and table cells stay within a narrow whitelisted shape
 * of Open XML, and turns a paragraph's list numbering into a WordListInfo. The table, row and cell
 * checks are pure predicates: they return false at the first element, attribute or value outside
 * the accepted shape and record nothing. ParseListInfo walks from the paragraph's numbering
 * properties through the numbering instance and abstract definition to the level. It reports
 * problems to the shared IssueCollector as LossRisk entries. It returns null only when no usable
 * number format can be found.
 */
using System;
using System.IO.Compression;
using System.Linq;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using CalleVia.Models;
using InkPoint = System.Windows.Point;
using InkRect = System.Windows.Rect;

namespace CalleVia.Services;

public sealed partial class WordDocumentService
{
    /// <summary>
    /// Requires exactly one tblPr and one tblGrid and no attributes on the table itself. For
    /// example, a table without a tblGrid gives gridSet.Length 0 and is rejected.
    /// </summary>
    private static bool IsSupportedEditableTable(Table table)
    {
        TableProperties[] tablePropertiesSet = table.Elements<TableProperties>().ToArray();
        TableGrid[] gridSet = table.Elements<TableGrid>().ToArray();
        if (table.GetAttributes().Count > 0 || tablePropertiesSet.Length != 1 || gridSet.Length != 1)
        {
            return false;
        }

        TableProperties properties = tablePropertiesSet[0];
        TableGrid grid = gridSet[0];
        if (properties.GetAttributes().Count > 0 || grid.GetAttributes().Count > 0
            || grid.ChildElements.Any(child => child is not GridColumn))
        {
            return false;
        }

        TableWidth[] widthSet = properties.Elements<TableWidth>().ToArray();
        TableBorders[] bordersSet = properties.Elements<TableBorders>().ToArray();
        TableJustification[] justificationSet = properties.Elements<TableJustification>().ToArray();
        TableLayout[] layoutSet = properties.Elements<TableLayout>().ToArray();
        // The table width is mandatory (exactly one), while borders, justification and layout are
        // optional with at most one of each. Any other tblPr child fails the whole table.
        if (properties.ChildElements.Any(child => child is not (TableWidth or TableBorders or TableJustification or TableLayout))
            || widthSet.Length != 1 || bordersSet.Length > 1 || justificationSet.Length > 1 || layoutSet.Length > 1)
        {
            return false;
        }

        TableWidth width = widthSet[0];
        // Only an automatic width with w="0" passes. A table with w="5000" and type pct is
        // rejected.
        if (!HasOnlyAttributes(width, "w", "type") || width.Width?.Value != "0" ||
            width.Type?.Value != TableWidthUnitValues.Auto)
        {
            return false;
        }

        TableBorders? borders = bordersSet.FirstOrDefault();
        if (borders is not null)
        {
            BorderType?[] bordersToCheck = [borders.TopBorder, borders.LeftBorder, borders.BottomBorder, borders.RightBorder,
                borders.InsideHorizontalBorder, borders.InsideVerticalBorder];
            // All six border sides must be present, with no extra children, and each must pass
            // IsSupportedPresentationBorder; a partial border set is rejected.
            if (borders.GetAttributes().Count > 0 || borders.ChildElements.Count != 6 ||
                bordersToCheck.Any(border => border is null || !IsSupportedPresentationBorder(border)))
            {
                return false;
            }
        }

        TableJustification? justification = justificationSet.FirstOrDefault();
        TableRowAlignmentValues? alignment = justification?.Val?.Value;
        // Justification, when present, must carry only val, and val must be left, center or right.
        // A missing val or any other alignment rejects the table.
        if (justification is not null && (!HasOnlyAttributes(justification, "val") || alignment is null ||
            (alignment != TableRowAlignmentValues.Left && alignment != TableRowAlignmentValues.Center &&
             alignment != TableRowAlignmentValues.Right)))
        {
            return false;
        }

        TableLayout? layout = layoutSet.FirstOrDefault();
        TableLayoutValues? layoutType = layout?.Type?.Value;
        // Layout, when present, must carry only type, set to fixed or autofit.
        if (layout is not null && (!HasOnlyAttributes(layout, "type") || layoutType is null ||
            (layoutType != TableLayoutValues.Fixed && layoutType != TableLayoutValues.Autofit)))
        {
            return false;
        }

        // The expected grid size is the largest cell count in any row, or 1 when there are no
        // rows. Rows of 2 and 3 cells need exactly 3 gridCol elements. Cells are counted directly,
        // so the cell count is the only input.
        int columnCountFromRows = Math.Max(1, (table.Elements<TableRow>()
            .Select(row => row.Elements<TableCell>().Count()).DefaultIfEmpty(1)).Max());
        GridColumn[] columns = grid.Elements<GridColumn>().ToArray();
        // Each gridCol must be empty, carry only w, and have a width that parses to more than
        // zero.
        return columns.Length == Math.Max(1, columnCountFromRows) &&
               columns.All(column => column.ChildElements.Count == 0 && HasOnlyAttributes(column, "w") &&
                   ParseNonNegativeInt32(column.Width?.Value) is > 0);
    }

    /// <summary>
    /// Allows only tcW, tcBorders, shd and tcMar, each at most once, with no attributes on tcPr. An
    /// empty tcPr passes and returns true.
    /// </summary>
    private static bool IsSupportedEditableCellProperties(TableCellProperties properties)
    {
        if (properties.GetAttributes().Count > 0 || properties.ChildElements.Any(child => child is not (
                TableCellWidth or TableCellBorders or Shading or TableCellMargin)) ||
            properties.Elements<TableCellWidth>().Skip(1).Any() ||
            properties.Elements<TableCellBorders>().Skip(1).Any() ||
            properties.Elements<Shading>().Skip(1).Any() ||
            properties.Elements<TableCellMargin>().Skip(1).Any())
        {
            return false;
        }

        TableCellWidth? width = properties.GetFirstChild<TableCellWidth>();
        // Cell width must be in dxa (twentieths of a point) and greater than zero. A zero or
        // percentage width is rejected.
        if (width is not null && (!HasOnlyAttributes(width, "w", "type") ||
            width.Type?.Value != TableWidthUnitValues.Dxa ||
            ParseNonNegativeInt32(width.Width?.Value) is not > 0))
        {
            return false;
        }

        Shading? shading = properties.GetFirstChild<Shading>();
        // Shading must use the clear pattern and an auto colour, compared case-insensitively. The
        // fill must be accepted by NormalizeHex.
        if (shading is not null && (!HasOnlyAttributes(shading, "val", "color", "fill") ||
            shading.Val?.Value != ShadingPatternValues.Clear ||
            !string.Equals(shading.Color?.Value, "auto", StringComparison.OrdinalIgnoreCase) ||
            NormalizeHex(shading.Fill?.Value) is null))
        {
            return false;
        }

        TableCellBorders? borders = properties.GetFirstChild<TableCellBorders>();
        // Cell borders may be any subset of top, right, bottom and left, including none, but no
        // side may repeat. Duplicates are found by grouping on local name. This differs from table
        // borders, where all six sides are required.
        if (borders is not null && (borders.GetAttributes().Count > 0 ||
            borders.ChildElements.Any(child => child is not (TopBorder or RightBorder or BottomBorder or LeftBorder)) ||
            borders.ChildElements.GroupBy(child => child.LocalName, StringComparer.Ordinal).Any(group => group.Skip(1).Any()) ||
            borders.ChildElements.Cast<BorderType>().Any(border => !IsSupportedPresentationBorder(border))))
        {
            return false;
        }

        TableCellMargin? margin = properties.GetFirstChild<TableCellMargin>();
        if (margin is not null)
        {
            TableWidthType?[] sides = [margin.GetFirstChild<TopMargin>(), margin.GetFirstChild<RightMargin>(),
                margin.GetFirstChild<BottomMargin>(), margin.GetFirstChild<LeftMargin>()];
            // Margins need all four sides and nothing else, each in dxa. Here zero is allowed,
            // because only a failed parse (null) rejects the margin.
            if (margin.GetAttributes().Count > 0 || margin.ChildElements.Count != 4 || sides.Any(side =>
                side is null || !HasOnlyAttributes(side, "w", "type") || side.Type?.Value != TableWidthUnitValues.Dxa ||
                ParseNonNegativeInt32(side.Width?.Value) is null))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Row properties may hold nothing except a single trHeight. A row with no height passes.
    /// </summary>
    private static bool IsSupportedEditableRowProperties(TableRowProperties properties)
    {
        if (properties.GetAttributes().Count > 0 || properties.ChildElements.Any(child => child is not TableRowHeight) ||
            properties.Elements<TableRowHeight>().Skip(1).Any())
        {
            return false;
        }

        TableRowHeight? height = properties.GetFirstChild<TableRowHeight>();
        if (height is null)
        {
            return true;
        }

        HeightRuleValues? rule = height.HeightType?.Value;
        // Height must be positive. hRule may be absent, auto, atLeast or exact.
        return HasOnlyAttributes(height, "val", "hRule") &&
               ToInt32(height.Val?.Value) is > 0 &&
               (rule is null || rule == HeightRuleValues.Auto || rule == HeightRuleValues.AtLeast ||
                rule == HeightRuleValues.Exact);
    }

    /// <summary>
    /// Returns null when there are no numbering properties, no numId, or no format resolves. A
    /// non-zero level, a format other than bullet or decimal, and a non-canonical definition are
    /// only logged, and a WordListInfo is still returned.
    /// </summary>
    private static WordListInfo? ParseListInfo(
        MainDocumentPart mainPart,
        NumberingProperties? properties,
        IssueCollector issues)
    {
        if (properties is null)
        {
            return null;
        }

        int? numberId = properties.NumberingId?.Val?.Value;
        // A missing ilvl is treated as level 0.
        int levelIndex = properties.NumberingLevelReference?.Val?.Value ?? 0;
        if (numberId is null)
        {
            issues.Add("broken-numbering", "A list paragraph has no numbering identifier.", WordCompatibilityIssueSeverity.LossRisk);
            return null;
        }
        // Processing continues after this issue, and the level lookup below uses the non-zero
        // index.
        if (levelIndex != 0)
        { issues.Add("multilevel-list", "Only simple, single-level lists are editable in this release.", WordCompatibilityIssueSeverity.LossRisk); }

        Numbering? numbering = mainPart.NumberingDefinitionsPart?.Numbering;
        // Each lookup takes the first match. A missing numbering part, instance, abstract
        // definition or level leaves format null, which is reported as broken numbering.
        NumberingInstance? instance = numbering?.Elements<NumberingInstance>()
            .FirstOrDefault(item => item.NumberID?.Value == numberId);
        int? abstractId = instance?.AbstractNumId?.Val?.Value;
        AbstractNum? abstractNum = numbering?.Elements<AbstractNum>()
            .FirstOrDefault(item => item.AbstractNumberId?.Value == abstractId);
        Level? level = abstractNum?.Elements<Level>().FirstOrDefault(item => item.LevelIndex?.Value == levelIndex);
        NumberFormatValues? format = level?.NumberingFormat?.Val?.Value;
        if (format is null)
        {
            issues.Add("broken-numbering", "A list refers to missing numbering definitions.", WordCompatibilityIssueSeverity.LossRisk);
            return null;
        }
        // Every format except bullet maps to a Decimal marker. For example, lowerRoman becomes
        // Decimal, with an unsupported-number-format issue logged.
        var kind = format == NumberFormatValues.Bullet ? WordListMarkerKind.Bullet : WordListMarkerKind.Decimal;
        if (format != NumberFormatValues.Bullet && format != NumberFormatValues.Decimal)
        { issues.Add("unsupported-number-format", $"Number format '{format}' is not editable.", WordCompatibilityIssueSeverity.LossRisk); }

        if (!IsCanonicalEditableNumbering(instance, abstractNum, level, format.Value))
        {
            issues.Add("unsupported-numbering-definition",
                "Only CalleVia's canonical single-level bullet and decimal numbering definitions are editable; custom list definitions remain view-only.",
                WordCompatibilityIssueSeverity.LossRisk);
        }

        // The start value defaults to 1 when the level has no start element.
        return new WordListInfo(kind, levelIndex, level?.StartNumberingValue?.Val?.Value ?? 1, numberId);
    }
}
