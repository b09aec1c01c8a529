/*
 * Converts WordprocessingML tables into the WordTable model and tests whether an inline image
 * matches one exact, minimal picture layout. ParseTable walks table properties, rows and cells,
 * sends paragraphs to ParseParagraph, and calls itself for nested tables, passing the same
 * IssueCollector down so every level reports into one list. Anything outside the accepted subset
 * is recorded as a LossRisk issue, but the model is still built. IsCanonicalEditableInlineImage is
 * a side-effect-free predicate over a Drawing and its Inline.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Drawing;
using DocumentFormat.OpenXml.Drawing.Wordprocessing;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using CalleVia.Models;
using Paragraph = DocumentFormat.OpenXml.Wordprocessing.Paragraph;
using TableProperties = DocumentFormat.OpenXml.Wordprocessing.TableProperties;
using TableGrid = DocumentFormat.OpenXml.Wordprocessing.TableGrid;
using TableBorders = DocumentFormat.OpenXml.Wordprocessing.TableBorders;
using TableCellProperties = DocumentFormat.OpenXml.Wordprocessing.TableCellProperties;
using NonVisualGraphicFrameDrawingProperties = DocumentFormat.OpenXml.Drawing.Wordprocessing.NonVisualGraphicFrameDrawingProperties;

namespace CalleVia.Services;

public sealed partial class WordDocumentService
{
    /// <summary>
    /// Returns true only when the inline picture has exactly the expected children, attribute names
    /// and values at every level, so any extra or missing element or attribute makes it false.
    /// </summary>
    private static bool IsCanonicalEditableInlineImage(Drawing drawing, DocumentFormat.OpenXml.Drawing.Wordprocessing.Inline inline)
    {
        // A missing dist attribute yields null, and null != 0U is true, so an inline that omits a
        // distance is rejected rather than read as zero.
        if (drawing.GetAttributes().Count != 0
            || inline.ChildElements.Count != 5
            || !HasOnlyAttributes(inline, "distT", "distB", "distL", "distR")
            || inline.DistanceFromTop?.Value != 0U || inline.DistanceFromBottom?.Value != 0U
            || inline.DistanceFromLeft?.Value != 0U || inline.DistanceFromRight?.Value != 0U)
        {
            return false;
        }

        // Each lookup may be null. The checks below reject a null for all five of these, so
        // together with the child count of five each kind must appear exactly once.
        Extent? extent = inline.GetFirstChild<Extent>();
        EffectExtent? effectExtent = inline.GetFirstChild<EffectExtent>();
        DocProperties? docProperties = inline.GetFirstChild<DocProperties>();
        NonVisualGraphicFrameDrawingProperties? graphicProperties = inline.GetFirstChild<NonVisualGraphicFrameDrawingProperties>();
        Graphic? graphic = inline.GetFirstChild<Graphic>();
        GraphicData? graphicData = graphic?.GetFirstChild<GraphicData>();
        var picture = graphicData?.GetFirstChild<DocumentFormat.OpenXml.Drawing.Pictures.Picture>();

        // "is not > 0" rejects a null, zero or negative size in one test. The graphic data URI
        // must equal DrawingNamespace, and the picture must have exactly three children:
        // non-visual properties, blip fill and shape properties.
        if (extent?.Cx?.Value is not > 0 || extent.Cy?.Value is not > 0
            || extent.ChildElements.Count != 0 || !HasOnlyAttributes(extent, "cx", "cy")
            || effectExtent is null || effectExtent.ChildElements.Count != 0
            || !HasOnlyAttributes(effectExtent, "l", "t", "r", "b")
            || effectExtent.LeftEdge?.Value != 0L || effectExtent.TopEdge?.Value != 0L
            || effectExtent.RightEdge?.Value != 0L || effectExtent.BottomEdge?.Value != 0L
            || docProperties is null || docProperties.ChildElements.Count != 0
            || !HasOnlyAttributes(docProperties, "id", "name", "descr")
            || graphicProperties?.ChildElements.Count is not 1 || graphicProperties.GetAttributes().Count != 0
            || graphicProperties.GetFirstChild<GraphicFrameLocks>() is not { } locks
            || locks.ChildElements.Count != 0 || !HasOnlyAttributes(locks, "noChangeAspect")
            || locks.NoChangeAspect?.Value != true
            || graphic?.ChildElements.Count != 1 || graphic.GetAttributes().Count != 0
            || graphicData?.ChildElements.Count != 1 || !HasOnlyAttributes(graphicData, "uri")
            || graphicData.Uri?.Value != DrawingNamespace
            || picture is null || picture.ChildElements.Count != 3 || picture.GetAttributes().Count != 0)
        {
            return false;
        }

        var nonVisualPicture = picture.GetFirstChild<DocumentFormat.OpenXml.Drawing.Pictures.NonVisualPictureProperties>();
        var blipFill = picture.GetFirstChild<DocumentFormat.OpenXml.Drawing.Pictures.BlipFill>();
        var pictureProperties = picture.GetFirstChild<DocumentFormat.OpenXml.Drawing.Pictures.ShapeProperties>();
        var nonVisualProperties = nonVisualPicture?.GetFirstChild<DocumentFormat.OpenXml.Drawing.Pictures.NonVisualDrawingProperties>();
        var nonVisualPictureProperties = nonVisualPicture?.GetFirstChild<DocumentFormat.OpenXml.Drawing.Pictures.NonVisualPictureDrawingProperties>();
        var blip = blipFill?.GetFirstChild<Blip>();
        var stretch = blipFill?.GetFirstChild<Stretch>();
        var transform = pictureProperties?.GetFirstChild<Transform2D>();
        var geometry = pictureProperties?.GetFirstChild<PresetGeometry>();
        var offset = transform?.GetFirstChild<Offset>();
        var size = transform?.GetFirstChild<Extents>();
        // The picture's own description may be empty; otherwise it must match the docPr
        // description exactly by ordinal comparison, so "Logo" against "logo" fails while "Logo"
        // against "" passes.
        string? docPropertiesDescription = docProperties.Description?.Value;
        string? pictureDescription = nonVisualProperties?.Description?.Value;

        // The transform offset must be (0,0), and its size must equal the inline extent. For
        // example, an extent of 914400 x 457200 requires a:ext cx=914400 cy=457200. The geometry
        // must be a rectangle preset with an empty adjust list, and the blip needs a non-blank
        // embed id.
        return nonVisualPicture is not null && nonVisualPicture.ChildElements.Count == 2
            && nonVisualPicture.GetAttributes().Count == 0 && nonVisualProperties is not null
            && nonVisualProperties.ChildElements.Count == 0
            && HasOnlyAttributes(nonVisualProperties, "id", "name", "descr")
            && (string.IsNullOrEmpty(pictureDescription)
                || string.Equals(docPropertiesDescription, pictureDescription, StringComparison.Ordinal))
            && nonVisualPictureProperties is not null
            && nonVisualPictureProperties.ChildElements.Count == 0
            && nonVisualPictureProperties.GetAttributes().Count == 0
            && blipFill is not null && blipFill.ChildElements.Count == 2
            && blipFill.GetAttributes().Count == 0 && blip is not null
            && blip.ChildElements.Count == 0 && HasOnlyAttributes(blip, "embed")
            && !string.IsNullOrWhiteSpace(blip.Embed?.Value)
            && stretch is not null && stretch.ChildElements.Count == 1
            && stretch.GetAttributes().Count == 0
            && stretch.GetFirstChild<FillRectangle>() is { ChildElements.Count: 0 } fillRectangle
            && fillRectangle.GetAttributes().Count == 0
            && pictureProperties is not null && pictureProperties.ChildElements.Count == 2
            && pictureProperties.GetAttributes().Count == 0 && transform is not null
            && transform.ChildElements.Count == 2 && transform.GetAttributes().Count == 0
            && offset?.X?.Value == 0L && offset.Y?.Value == 0L
            && size?.Cx?.Value == extent.Cx.Value && size.Cy?.Value == extent.Cy.Value
            && geometry?.Preset?.Value == ShapeTypeValues.Rectangle
            && geometry.ChildElements.Count == 1
            && geometry.GetFirstChild<AdjustValueList>() is { ChildElements.Count: 0 } adjustValues
            && adjustValues.GetAttributes().Count == 0;
    }

    /// <summary>
    /// Issues never stop parsing. Unsupported parts are reported and then either read into the
    /// model or dropped, and nested tables recurse through the same collector.
    /// </summary>
    private static WordTable ParseTable(MainDocumentPart mainPart, DocumentFormat.OpenXml.Wordprocessing.Table table, IssueCollector issues)
    {
        WordTablePresentation presentation = ParseTablePresentation(table);
        // This whole-table check and the per-property loop below can both add
        // "unsupported-table-formatting" for the same table.
        if (!IsSupportedEditableTable(table))
        {
            issues.Add("unsupported-table-formatting", "This table contains layout metadata outside CalleVia's safely preserved table subset.", WordCompatibilityIssueSeverity.LossRisk);
        }

        foreach (OpenXmlElement child in table.ChildElements)
        {
            if (child is TableProperties propertyElement)
            {
                foreach (OpenXmlElement propertyChild in propertyElement.ChildElements)
                {
                    // Only width, borders, justification and layout are accepted. Any other
                    // property, such as a table style, is reported by its XML local name.
                    if (propertyChild is not (TableWidth or TableBorders or TableJustification or TableLayout))
                    {
                        issues.Add("unsupported-table-formatting", $"Table property '{propertyChild.LocalName}' cannot yet be preserved through editing.", WordCompatibilityIssueSeverity.LossRisk);
                    }
                }
            }
            else if (child is not (TableGrid or DocumentFormat.OpenXml.Wordprocessing.TableRow))
            {
                // Children other than the grid and rows are reported and also left out of the
                // model, because only direct TableRow children are read below.
                issues.Add("unsupported-table-content", $"Table element '{child.LocalName}' is unsupported.", WordCompatibilityIssueSeverity.LossRisk);
            }
        }

        var rows = new List<WordTableRow>();
        foreach (DocumentFormat.OpenXml.Wordprocessing.TableRow row in table.Elements<DocumentFormat.OpenXml.Wordprocessing.TableRow>())
        {
            // Presentation comes from the first trPr only; a second one is flagged by the Length
            // check below instead.
            TableRowProperties[] rowProperties = row.Elements<TableRowProperties>().ToArray();
            WordTableRowPresentation rowPresentation = ParseTableRowPresentation(rowProperties.FirstOrDefault());
            if (row.GetAttributes().Count != 0
                || rowProperties.Length > 1
                || rowProperties.Any(properties => !IsSupportedEditableRowProperties(properties)))
            {
                issues.Add("unsupported-table-row-formatting", "Formatted or repeating table rows are read-only.", WordCompatibilityIssueSeverity.LossRisk);
            }

            // Cells wrapped in another element are reported here and skipped, because
            // Elements<TableCell> reads direct children only.
            if (row.ChildElements.Any(child => child is not (TableRowProperties or DocumentFormat.OpenXml.Wordprocessing.TableCell)))
            {
                issues.Add("unsupported-table-row-content", "Unsupported table-row content is read-only.", WordCompatibilityIssueSeverity.LossRisk);
            }

            var cells = new List<WordTableCell>();
            foreach (DocumentFormat.OpenXml.Wordprocessing.TableCell cell in row.Elements<DocumentFormat.OpenXml.Wordprocessing.TableCell>())
            {
                // As with rows, only the first tcPr feeds the presentation, and duplicates are
                // reported as formatting issues.
                TableCellProperties[] cellProperties = cell.Elements<TableCellProperties>().ToArray();
                WordTableCellPresentation cellPresentation = ParseTableCellPresentation(cellProperties.FirstOrDefault());
                if (cell.GetAttributes().Count != 0
                    || cellProperties.Length > 1
                    || cellProperties.Any(properties => !IsSupportedEditableCellProperties(properties)))
                {
                    issues.Add("unsupported-table-cell-formatting", "Merged or specially formatted table cells are read-only.", WordCompatibilityIssueSeverity.LossRisk);
                }

                var blocks = new List<WordBlock>();
                foreach (OpenXmlElement child in cell.ChildElements)
                {
                    switch (child)
                    {
                        // Paragraphs and nested tables become blocks in document order.
                        case Paragraph paragraph: blocks.Add(ParseParagraph(mainPart, paragraph, issues)); break;
                        case DocumentFormat.OpenXml.Wordprocessing.Table nested: blocks.Add(ParseTable(mainPart, nested, issues)); break;
                        // Cell properties are skipped here because they were already read into
                        // cellPresentation above.
                        case TableCellProperties: break;
                        // Other cell children, such as content controls, are reported and produce
                        // no block.
                        default: issues.Add("unsupported-table-cell-content", $"Table-cell element '{child.LocalName}' is unsupported.", WordCompatibilityIssueSeverity.LossRisk); break;
                    }
                }
                // An empty cell, or one whose children were all skipped, gets one empty paragraph,
                // so every WordTableCell holds at least one block.
                if (blocks.Count == 0)
                {
                    blocks.Add(new WordParagraph([]));
                }
                cells.Add(new WordTableCell(blocks, cellPresentation));
            }

            rows.Add(new WordTableRow(cells, rowPresentation));
        }

        // Presentation was parsed before any validation, so even a table that raised issues keeps
        // its parsed layout values.
        return new WordTable(rows, presentation);
    }
}
