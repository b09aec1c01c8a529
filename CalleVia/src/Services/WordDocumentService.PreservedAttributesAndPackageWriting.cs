/*
 * Converts between the word graph and WordprocessingML at the edges of import and export.
 * Flow-document runs and tables are read back into graph styles and tables, taking presentation
 * data from source graph objects attached to the WPF elements. A narrow whitelist of revision and
 * paragraph-id attributes is captured from Open XML elements into the graph on import and checked
 * again, with the matching predicate, before it is written back. New packages and cloned packages
 * both end in WriteGraph, which builds a fresh body, swaps it into the main document part and
 * saves the document, numbering and style parts.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using CalleVia.Models;
using Text = DocumentFormat.OpenXml.Wordprocessing.Text;
using TextElement = System.Windows.Documents.TextElement;
using Inline = System.Windows.Documents.Inline;

namespace CalleVia.Services;

/// <summary>
/// Imports and exports the native WordprocessingML subset supported by the graph.
/// </summary>
public sealed partial class WordDocumentService
{
    /// <summary>
    /// Each paragraph or table is rebuilt by its own normalizer in the same order, and any other
    /// block type throws. An empty list becomes one empty paragraph, because WordprocessingML does
    /// not allow a table cell with no block content.
    /// </summary>
    private static IReadOnlyList<WordBlock> NormalizeTableCellBlocks(IReadOnlyList<WordBlock> blocks)
    {
        var normalized = new List<WordBlock>(blocks.Count);
        foreach (var block in blocks)
        {
            switch (block)
            {
                case WordParagraph paragraph:
                    normalized.Add(NormalizeParagraph(paragraph));
                    break;
                case WordTable table:
                    normalized.Add(NormalizeTable(table));
                    break;
                default:
                    throw new InvalidDataException(
                        $"Word graph block '{block.GetType().Name}' cannot be exported to a compatible copy.");
            }
        }
        if (normalized.Count == 0)
        {
            normalized.Add(new WordParagraph(Array.Empty<WordInline>()));
        }
        return normalized;
    }

    /// <summary>
    /// ReadLocalValue returns only values set directly on the run. Inherited or default values come
    /// back as UnsetValue, fail the pattern checks and become null, meaning "not specified" rather
    /// than "off".
    /// </summary>
    private static WordTextStyle ReadFlowStyle(System.Windows.Documents.Run run)
    {
        var source = run.GetValue(SourceTextStyleProperty) as WordTextStyle;
        // A weight of SemiBold (600) or heavier counts as bold, so Medium (500) reads as false.
        bool? bold = run.ReadLocalValue(TextElement.FontWeightProperty) is FontWeight weight
            ? weight >= FontWeights.SemiBold
            : null;
        bool? italic = run.ReadLocalValue(TextElement.FontStyleProperty) is FontStyle style
            ? style == FontStyles.Italic || style == FontStyles.Oblique
            : null;
        bool? underline = null;
        bool? strike = null;
        // Underline and strike fall back to false only when the source style had set them, and
        // stay null otherwise. For example, decorations holding only an underline give underline
        // true and strike false if the source had Strike set, or null if it did not.
        if (run.ReadLocalValue(Inline.TextDecorationsProperty) is TextDecorationCollection decorations)
        {
            underline = HasTextDecoration(decorations, TextDecorationLocation.Underline)
                ? true
                : source?.Underline is not null ? false : null;
            strike = HasTextDecoration(decorations, TextDecorationLocation.Strikethrough)
                ? true
                : source?.Strike is not null ? false : null;
        }
        else
        {
            underline = source?.Underline is not null ? false : null;
            strike = source?.Strike is not null ? false : null;
        }

        WordVerticalScript? vertical = null;
        // Any alignment other than subscript or superscript, such as Center or Top, maps to
        // Normal. An unset alignment leaves the value null.
        if (run.ReadLocalValue(Inline.BaselineAlignmentProperty) is BaselineAlignment alignment)
        {
            vertical = alignment switch
            {
                BaselineAlignment.Subscript => WordVerticalScript.Subscript,
                BaselineAlignment.Superscript => WordVerticalScript.Superscript,
                _ => WordVerticalScript.Normal,
            };
        }

        string? fontFamily = (run.ReadLocalValue(TextElement.FontFamilyProperty) as System.Windows.Media.FontFamily)?.Source;
        // WPF font sizes are in device-independent pixels, so a local size is converted to points.
        // A size of zero or below is treated as unset.
        double? fontSize = run.ReadLocalValue(TextElement.FontSizeProperty) is double local && local > 0
            ? DipsToPoints(local)
            : null;
        // Only solid colour brushes convert to a hex colour; any other brush type leaves the
        // colour null.
        string? foreground = run.ReadLocalValue(TextElement.ForegroundProperty)
            is System.Windows.Media.SolidColorBrush foregroundBrush
            ? ColorToHex(foregroundBrush.Color)
            : null;
        string? background = run.ReadLocalValue(TextElement.BackgroundProperty)
            is System.Windows.Media.SolidColorBrush backgroundBrush
            ? ColorToHex(backgroundBrush.Color)
            : null;
        return new WordTextStyle(
            bold,
            italic,
            underline,
            strike,
            vertical,
            fontFamily,
            fontSize,
            foreground,
            background);
    }

    /// <summary>
    /// Rows from every row group are flattened into one row list in document order, so row group
    /// boundaries are not kept. Cell content is read with ReadFlowBlocks. Table, row and cell
    /// presentation is copied from the source graph objects attached to the flow elements, and
    /// elements without one get null presentation.
    /// </summary>
    private static WordTable ReadFlowTable(System.Windows.Documents.Table table, WordTextStyle defaultStyle)
    {
        var source = table.GetValue(SourceTableProperty) as WordTable;
        var rows = new List<WordTableRow>();
        foreach (System.Windows.Documents.TableRowGroup group in table.RowGroups)
        {
            foreach (System.Windows.Documents.TableRow row in group.Rows)
            {
                var sourceRow = row.GetValue(SourceTableRowProperty) as WordTableRow;
                var cells = row.Cells.Select(cell =>
                {
                    var sourceCell = cell.GetValue(SourceTableCellProperty) as WordTableCell;
                    return new WordTableCell(ReadFlowBlocks(cell.Blocks, defaultStyle).ToArray(), sourceCell?.Presentation);
                }).ToArray();
                rows.Add(new WordTableRow(cells, sourceRow?.Presentation));
            }
        }
        return new WordTable(rows, source?.Presentation);
    }

    private static bool HasTextDecoration(
        TextDecorationCollection decorations,
        TextDecorationLocation location)
    {
        return decorations.Any(decoration => decoration.Location == location);
    }

    /// <summary>
    /// Returns true when every attribute's local name is in the allowed list, so an element with no
    /// attributes also passes. Attributes on a WordprocessingML element must share its namespace,
    /// as w:val does. On any other element they must be unqualified, except an allowed id or embed
    /// in the relationships namespace.
    /// </summary>
    private static bool HasOnlyAttributes(OpenXmlElement element, params string[] allowedLocalNames)
    {
        var allowed = new HashSet<string>(allowedLocalNames, StringComparer.Ordinal);
        return element.GetAttributes().All(attribute =>
        {
            if (!allowed.Contains(attribute.LocalName))
            {
                return false;
            }
            if (string.Equals(element.NamespaceUri, WordprocessingNamespace, StringComparison.Ordinal))
            {
                return string.Equals(attribute.NamespaceUri, element.NamespaceUri, StringComparison.Ordinal);
            }
            return string.IsNullOrEmpty(attribute.NamespaceUri) ||
                ((attribute.LocalName == "id" || attribute.LocalName == "embed")
                    && string.Equals(attribute.NamespaceUri, RelationshipsNamespace, StringComparison.Ordinal));
        });
    }

    /// <summary>
    /// Accepts only an mc:Ignorable attribute in the markup-compatibility namespace whose value
    /// lists at least one prefix.
    /// </summary>
    private static bool IsSupportedIgnorableAttribute(Document document, OpenXmlAttribute attribute)
    {
        if (attribute.Prefix != "mc" ||
            attribute.LocalName != "Ignorable" ||
            !string.Equals(attribute.NamespaceUri, MarkupCompatibilityNamespace, StringComparison.Ordinal) ||
            string.IsNullOrWhiteSpace(attribute.Value))
        {
            return false;
        }

        var prefixes = attribute.Value.Split(
            new[] { ' ', '\t', '\r', '\n' },
            StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // A repeated prefix, as in "w14 w14", rejects the whole attribute.
        if (prefixes.Length == 0 || prefixes.Distinct(StringComparer.Ordinal).Count() != prefixes.Length)
        {
            return false;
        }

        // Namespace declarations are serializer-owned, but preserving the markup-
        // compatibility IDs is safe only when the document actually declares
        // every listed namespace.
        var declarations = document.NamespaceDeclarations.ToArray();
        // Each listed prefix must match, by exact key, a document namespace declaration with a
        // nonblank URI.
        return prefixes.All(prefix => declarations.Any(declaration =>
            string.Equals(declaration.Key, prefix, StringComparison.Ordinal) &&
            !string.IsNullOrWhiteSpace(declaration.Value)));
    }

    /// <summary>
    /// Supported attributes are copied, with a null value stored as an empty string, and
    /// unsupported ones are dropped. Returns null rather than an empty array when nothing is kept,
    /// which ApplyPreservedAttributes treats as nothing to write.
    /// </summary>
    private static IReadOnlyList<WordOpenXmlAttribute>? CapturePreservedAttributes(
        OpenXmlElement element,
        Func<OpenXmlAttribute, bool> isSupported,
        string issueCode,
        string issueMessage,
        IssueCollector issues)
    {
        var preserved = new List<WordOpenXmlAttribute>();
        foreach (var attribute in element.GetAttributes())
        {
            if (isSupported(attribute))
            {
                preserved.Add(new WordOpenXmlAttribute(
                    attribute.Prefix,
                    attribute.LocalName,
                    attribute.NamespaceUri,
                    attribute.Value ?? string.Empty));
            }
            else
            {
                // Each unsupported attribute is reported; IssueCollector keeps only the first issue
                // of each code.
                issues.Add(issueCode, issueMessage, WordCompatibilityIssueSeverity.LossRisk);
            }
        }
        return preserved.Count == 0 ? null : preserved.ToArray();
    }

    private static bool IsSupportedParagraphAttribute(OpenXmlAttribute attribute)
    {
        return IsSupportedParagraphAttribute(attribute.LocalName, attribute.NamespaceUri, attribute.Value);
    }

    private static bool IsSupportedParagraphAttribute(WordOpenXmlAttribute attribute)
    {
        return IsSupportedParagraphAttribute(attribute.LocalName, attribute.NamespaceUri, attribute.Value);
    }

    /// <summary>
    /// The value must be exactly eight hex digits in either case. For example, "00A1B2C3" passes
    /// and "A1B2C3" fails. It must also be w14 paraId or textId, or one of the listed w rsid
    /// attributes.
    /// </summary>
    private static bool IsSupportedParagraphAttribute(string localName, string namespaceUri, string? value)
    {
        return IsEightHex(value) &&
            ((string.Equals(namespaceUri, Word2010Namespace, StringComparison.Ordinal) &&
                (localName == "paraId" || localName == "textId")) ||
            (string.Equals(namespaceUri, WordprocessingNamespace, StringComparison.Ordinal) &&
                (localName == "rsidR" || localName == "rsidRDefault" ||
                    localName == "rsidP" || localName == "rsidRPr" || localName == "rsidDel")));
    }

    private static bool IsSupportedRunAttribute(OpenXmlAttribute attribute)
    {
        return IsSupportedRunAttribute(attribute.LocalName, attribute.NamespaceUri, attribute.Value);
    }

    private static bool IsSupportedRunAttribute(WordOpenXmlAttribute attribute)
    {
        return IsSupportedRunAttribute(attribute.LocalName, attribute.NamespaceUri, attribute.Value);
    }

    /// <summary>
    /// A narrower set than for paragraphs: only w rsidR, rsidRPr and rsidDel, with the same
    /// eight-hex-digit value rule.
    /// </summary>
    private static bool IsSupportedRunAttribute(string localName, string namespaceUri, string? value)
    {
        return IsEightHex(value) && string.Equals(namespaceUri, WordprocessingNamespace, StringComparison.Ordinal) &&
            (localName == "rsidR" || localName == "rsidRPr" || localName == "rsidDel");
    }

    private static bool IsEightHex(string? value)
    {
        return value is not null && value.Length == 8 && value.All(Uri.IsHexDigit);
    }

    /// <summary>
    /// Each attribute is checked again with the predicate for its element kind. It must have a
    /// nonblank prefix and a (namespace, local name) pair not seen earlier in the list. The first
    /// failure throws InvalidDataException, after any earlier attributes in the list have already
    /// been set on the element.
    /// </summary>
    private static void ApplyPreservedAttributes(
        OpenXmlElement element,
        IReadOnlyList<WordOpenXmlAttribute>? attributes,
        Func<WordOpenXmlAttribute, bool> isSupported,
        string elementName)
    {
        if (attributes is null)
        {
            return;
        }
        var seen = new HashSet<(string NamespaceUri, string LocalName)>();
        foreach (var attribute in attributes)
        {
            if (!isSupported(attribute) ||
                string.IsNullOrWhiteSpace(attribute.Prefix) ||
                !seen.Add((attribute.NamespaceUri, attribute.LocalName)))
            {
                throw new InvalidDataException(
                    $"The Word graph contains invalid or duplicate preserved {elementName} metadata.");
            }
            element.SetAttribute(new OpenXmlAttribute(
                attribute.Prefix,
                attribute.LocalName,
                attribute.NamespaceUri,
                attribute.Value));
        }
    }

    /// <summary>
    /// Null means absent and counts as valid. NumberStyles.Number with the invariant culture allows
    /// a sign, a decimal point and comma thousands separators, but no exponent. For example,
    /// "1,000.5" passes and "1e3" fails.
    /// </summary>
    private static bool IsOptionalNumber(string? value)
    {
        return value is null || double.TryParse(
            value,
            NumberStyles.Number,
            CultureInfo.InvariantCulture,
            out _);
    }

    /// <summary>
    /// Same parsing rules as IsOptionalNumber, with the extra condition that the parsed value is
    /// zero or greater.
    /// </summary>
    private static bool IsOptionalNonNegativeNumber(string? value)
    {
        return value is null || (double.TryParse(
                value,
                NumberStyles.Number,
                CultureInfo.InvariantCulture,
                out var number) && number >= 0);
    }

    /// <summary>
    /// Only the formatting elements the editor supports are compared, grouped by local name. Two
    /// w:b children, for example, return true, while repeated unsupported children are ignored
    /// here.
    /// </summary>
    private static bool HasDuplicateSupportedRunProperties(RunProperties properties)
    {
        return properties.ChildElements
            .Where(child => child is Bold or Italic or Underline or Strike
                or VerticalTextAlignment or RunFonts or FontSize or Color or Highlight)
            .GroupBy(child => child.LocalName, StringComparer.Ordinal)
            .Any(group => group.Skip(1).Any());
    }

    /// <summary>
    /// A null property passes. An on/off element that carries any attribute other than w:val
    /// records a loss-risk issue.
    /// </summary>
    private static void InspectOnOffProperty(OnOffType? property, string name, IssueCollector issues)
    {
        if (property is not null && !HasOnlyAttributes(property, "val"))
        {
            issues.Add(
                "unsupported-run-formatting",
                $"The {name} property contains metadata outside the editable subset.",
                WordCompatibilityIssueSeverity.LossRisk);
        }
    }

    /// <summary>
    /// The package is written to the path and flushed when it is disposed at the end of the method.
    /// </summary>
    private static void CreateNewPackage(string path, WordDocumentGraph graph)
    {
        using var package = WordprocessingDocument.Create(path, WordprocessingDocumentType.Document);
        InitializeNewPackage(package, graph);
    }

    /// <summary>
    /// The package must be disposed before ToArray, because its contents are flushed to the stream
    /// only then. Reading the stream inside the inner block would return incomplete bytes.
    /// </summary>
    internal static byte[] CreateNewPackageBytes(WordDocumentGraph graph)
    {
        using var stream = new MemoryStream();
        using (var package = WordprocessingDocument.Create(stream, WordprocessingDocumentType.Document))
        {
            InitializeNewPackage(package, graph);
        }
        return stream.ToArray();
    }

    /// <summary>
    /// The main part starts with an empty body and its styles are replaced. No preserved section
    /// properties are passed, so the section comes from the graph's presentation, if it has one.
    /// </summary>
    private static void InitializeNewPackage(WordprocessingDocument package, WordDocumentGraph graph)
    {
        var main = package.AddMainDocumentPart();
        main.Document = new Document(new Body());
        EnsureBasicStyles(main, graph, replace: true);
        WriteGraph(main, graph, preservedSectionProperties: null);
    }

    /// <summary>
    /// Opens the cloned file for editing with AutoSave, so changes are written when the package is
    /// disposed.
    /// </summary>
    private static void UpdateClonedPackage(string path, WordDocumentGraph graph)
    {
        var settings = CreateOpenSettings();
        settings.AutoSave = true;
        using var package = WordprocessingDocument.Open(path, isEditable: true, settings);
        var main = package.MainDocumentPart
            ?? throw new InvalidDataException("The cloned Word package has no main document part.");
        var body = main.Document?.Body
            ?? throw new InvalidDataException("The cloned Word package has no document body.");
        // The last body-level section properties are deep-cloned before the body is replaced. The
        // copy must be detached from the old body to be appended to the new one.
        var preservedSectionProperties = body.Elements<SectionProperties>().LastOrDefault()?
            .CloneNode(true) as SectionProperties;

        // Every hyperlink relationship and image part of the main part is removed, so only those
        // created while writing the new body remain.
        foreach (var hyperlink in main.HyperlinkRelationships.ToArray())
        {
            main.DeleteReferenceRelationship(hyperlink);
        }
        foreach (var image in main.ImageParts.ToArray())
        {
            main.DeletePart(image);
        }

        // Existing styles are kept rather than replaced, unlike the new-package path.
        EnsureBasicStyles(main, graph, replace: false);
        WriteGraph(main, graph, preservedSectionProperties);
    }

    private static void WriteGraph(
        MainDocumentPart mainPart,
        WordDocumentGraph graph,
        SectionProperties? preservedSectionProperties)
    {
        // Duplicate paragraph identifiers throw here, before the document is touched.
        ValidateUniqueParagraphIdentifiers(graph);
        var body = new Body();
        var numbering = new NumberingWriter(mainPart);
        // One id counter, passed by ref to every paragraph and table builder, keeps ids unique
        // across the whole body.
        uint nextId = 1;
        foreach (var block in graph.Blocks)
        {
            switch (block)
            {
                case WordParagraph paragraph:
                    body.Append(BuildParagraph(mainPart, numbering, paragraph, ref nextId));
                    break;
                case WordTable table:
                    body.Append(BuildTable(mainPart, numbering, table, ref nextId));
                    break;
                default:
                    throw new InvalidDataException(
                        $"Word graph block '{block.GetType().Name}' is outside the editable subset.");
            }
        }

        // Section properties preserved from a cloned package take precedence over the graph's
        // section presentation. If neither exists, no section properties are written.
        var sectionProperties = preservedSectionProperties
            ?? BuildSectionProperties(graph.Presentation?.Section);
        if (sectionProperties is not null)
        {
            body.Append(sectionProperties);
        }
        var document = mainPart.Document;
        if (document is null)
        {
            document = new Document();
            mainPart.Document = document;
        }
        // Any old body is removed before the new one is appended, so the document holds exactly
        // one body.
        document.RemoveAllChildren<Body>();
        document.Append(body);
        document.Save();
        // Numbering and style parts are saved separately, since saving the document does not save
        // other parts.
        mainPart.NumberingDefinitionsPart?.Numbering?.Save();
        mainPart.StyleDefinitionsPart?.Styles?.Save();
    }

    /// <summary>
    /// Returns null when there is no presentation. Page width and height must be positive and all
    /// margins nonnegative, otherwise it throws. For example, a US Letter page is 12240 by 15840
    /// twips (8.5 by 11 inches at 1440 twips per inch).
    /// </summary>
    private static SectionProperties? BuildSectionProperties(WordSectionPresentation? presentation)
    {
        if (presentation is null)
        {
            return null;
        }
        if (presentation.PageWidthTwips <= 0 ||
            presentation.PageHeightTwips <= 0 ||
            presentation.MarginTopTwips < 0 ||
            presentation.MarginRightTwips < 0 ||
            presentation.MarginBottomTwips < 0 ||
            presentation.MarginLeftTwips < 0)
        {
            throw new InvalidDataException("Word page dimensions and margins must be valid nonnegative twip values.");
        }

        // In the Open XML SDK, the top and bottom page margins are signed values, while left,
        // right, header, footer and gutter are unsigned. That is why only the left and right
        // margins go through a checked cast. Header, footer and gutter are always written as zero.
        return new SectionProperties(
            new PageSize
            {
                Width = checked((uint)presentation.PageWidthTwips),
                Height = checked((uint)presentation.PageHeightTwips),
            },
            new PageMargin
            {
                Top = presentation.MarginTopTwips,
                Right = checked((uint)presentation.MarginRightTwips),
                Bottom = presentation.MarginBottomTwips,
                Left = checked((uint)presentation.MarginLeftTwips),
                Header = 0U,
                Footer = 0U,
                Gutter = 0U,
            });
    }
}
