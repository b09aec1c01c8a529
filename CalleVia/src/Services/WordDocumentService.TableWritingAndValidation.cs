/*
 * Turns the owned Word table model into Open XML table elements and checks a document graph and
 * its saved package around a write. BuildTable walks rows, cells and blocks recursively and hands
 * paragraphs to BuildParagraph. It passes the numbering writer and the drawing counter by
 * reference, so ids assigned inside nested content carry back to the caller. Before saving,
 * duplicate Word 2010 paragraph ids either stop the save or are reported as a loss-risk issue.
 * After writing, the file is re-read and schema-validated. The source file's SHA-256 hash is
 * compared with the one recorded when the document was opened.
 */
using System.Buffers;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.IO.Packaging;
using System.Text;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Validation;
using DocumentFormat.OpenXml.Wordprocessing;
using CalleVia.Models;
using W = DocumentFormat.OpenXml.Wordprocessing;
using W15 = DocumentFormat.OpenXml.Office2013.Word;

namespace CalleVia.Services;

/// <summary>
/// Opens and saves a conservative, text-oriented subset of OOXML Word documents.
/// </summary>
public sealed partial class WordDocumentService
{
    // --- Model construction and validation ---

    private static Table BuildTable(
        MainDocumentPart mainPart,
        NumberingWriter numbering,
        WordTable source,
        ref uint drawingId)
    {
        Table table = new();
        // An auto table width of zero leaves the table's overall size to the column grid and cell
        // content.
        TableProperties properties = new(new TableWidth { Width = "0", Type = TableWidthUnitValues.Auto });
        if (source.Presentation is null)
        {
            // Tables without presentation settings get Word's conventional single borders.
            properties.Append(new TableBorders(
                CreateBorder<TopBorder>(),
                CreateBorder<LeftBorder>(),
                CreateBorder<BottomBorder>(),
                CreateBorder<RightBorder>(),
                CreateBorder<InsideHorizontalBorder>(),
                CreateBorder<InsideVerticalBorder>()));
        }
        else
        {
            // Visual settings are preserved from the owned table model.
            if (source.Presentation.Alignment is { } alignment)
            {
                // Any alignment value other than Center or Right is written as Left.
                properties.Append(new TableJustification
                {
                    Val = alignment switch
                    {
                        WordTableAlignment.Center => TableRowAlignmentValues.Center,
                        WordTableAlignment.Right => TableRowAlignmentValues.Right,
                        _ => TableRowAlignmentValues.Left
                    }
                });
            }

            // A layout other than Fixed becomes Autofit; a null layout writes no layout element at
            // all.
            if (source.Presentation.Layout is { } layout)
            {
                properties.Append(new TableLayout
                {
                    Type = layout == WordTableLayoutKind.Fixed
                        ? TableLayoutValues.Fixed
                        : TableLayoutValues.Autofit
                });
            }
        }

        table.Append(properties);

        TableGrid grid = new();
        // The grid takes the widest row's cell count; rows with 2, 3 and 1 cells give 3 columns.
        // No rows gives 1 through DefaultIfEmpty. Rows that all have zero cells give 0, which
        // Math.Max below raises to one column.
        int columnCount = source.Rows.Select(row => row.Cells.Count).DefaultIfEmpty(1).Max();
        IReadOnlyList<int>? gridColumnWidths = source.Presentation?.GridColumnWidthsTwips;
        // An empty width list means defaults are used, but a non-empty one must match the grid
        // exactly. For example, 3 columns with 2 widths throws here rather than reading past the
        // list.
        if (gridColumnWidths is not null && gridColumnWidths.Count > 0 && gridColumnWidths.Count != Math.Max(1, columnCount))
        {
            throw new InvalidDataException("A Word table grid must contain exactly one width for each table column.");
        }

        for (int columnIndex = 0; columnIndex < Math.Max(1, columnCount); columnIndex++)
        {
            // Without explicit widths every grid column gets 2400 twips.
            int width = gridColumnWidths is { Count: > 0 } ? gridColumnWidths[columnIndex] : 2400;
            if (width <= 0)
            {
                throw new InvalidDataException("A Word table grid width must be positive.");
            }

            grid.Append(new GridColumn { Width = width.ToString(CultureInfo.InvariantCulture) });
        }

        table.Append(grid);

        foreach (WordTableRow rowModel in source.Rows)
        {
            TableRow row = new();
            // A null, zero or negative height writes no row properties, so the row keeps Word's
            // own sizing. A positive int always fits the checked uint cast. An unrecognised height
            // rule leaves the height type unset.
            if (rowModel.Presentation?.HeightTwips is { } rowHeight && rowHeight > 0)
            {
                row.Append(new TableRowProperties(new TableRowHeight
                {
                    Val = checked((uint)rowHeight),
                    HeightType = rowModel.Presentation.HeightRule switch
                    {
                        WordTableRowHeightRule.Auto => HeightRuleValues.Auto,
                        WordTableRowHeightRule.AtLeast => HeightRuleValues.AtLeast,
                        WordTableRowHeightRule.Exact => HeightRuleValues.Exact,
                        _ => null
                    }
                }));
            }

            foreach (WordTableCell cellModel in rowModel.Cells)
            {
                TableCell cell = new();
                // A null result means the cell gets no cell properties element at all.
                TableCellProperties? cellProperties = BuildTableCellProperties(cellModel.Presentation);
                if (cellProperties is not null)
                {
                    cell.Append(cellProperties);
                }

                // Only paragraphs and nested tables are accepted. Any other block type aborts the
                // whole build with InvalidDataException instead of being dropped silently.
                foreach (WordBlock block in cellModel.Blocks)
                {
                    switch (block)
                    {
                        case WordParagraph paragraph:
                            cell.Append(BuildParagraph(mainPart, numbering, paragraph, ref drawingId));
                            break;
                        case WordTable nested:
                            cell.Append(BuildTable(mainPart, numbering, nested, ref drawingId));
                            break;
                        default:
                            throw new InvalidDataException($"Word graph block '{block.GetType().Name}' is outside the editable table subset.");
                    }
                }

                // Every table cell must close with a paragraph.
                if (cell.LastChild is not Paragraph)
                {
                    // This covers both a cell with no blocks and a cell whose last block is a
                    // nested table.
                    cell.Append(new Paragraph());
                }

                row.Append(cell);
            }

            table.Append(row);
        }

        return table;
    }

    /// <summary>
    /// Returns null both for a missing presentation and for one where every setting is absent or
    /// non-positive, so empty property elements are never emitted.
    /// </summary>
    private static TableCellProperties? BuildTableCellProperties(WordTableCellPresentation? presentation)
    {
        if (presentation is null)
        {
            return null;
        }

        TableCellProperties properties = new();
        // Widths are written as Dxa twips; a zero or negative width is skipped rather than
        // rejected.
        if (presentation.WidthTwips is { } width && width > 0)
        {
            properties.Append(new TableCellWidth
            {
                Width = width.ToString(CultureInfo.InvariantCulture),
                Type = TableWidthUnitValues.Dxa
            });
        }

        if (presentation.Borders is { } borders)
        {
            // Only sides that are present are built, but a present side with invalid values throws
            // inside BuildBorder rather than being skipped.
            OpenXmlElement?[] border =
            {
                borders.Top is { } top ? BuildBorder<W.TopBorder>(top) : null,
                borders.Left is { } left ? BuildBorder<W.LeftBorder>(left) : null,
                borders.Bottom is { } bottom ? BuildBorder<W.BottomBorder>(bottom) : null,
                borders.Right is { } right ? BuildBorder<W.RightBorder>(right) : null
            };

            // Null sides are removed; if no side survives, no cell borders element is added.
            OpenXmlElement[] borderElements = border.Where(static element => element is not null).Cast<OpenXmlElement>().ToArray();
            if (borderElements.Length > 0)
            {
                properties.Append(new TableCellBorders(borderElements));
            }
        }

        // The shading is written only when NormalizeHex yields a value, using the Clear pattern so
        // the fill color alone colours the cell.
        if (NormalizeHex(presentation.FillHex) is { } fill)
        {
            properties.Append(new Shading
            {
                Val = ShadingPatternValues.Clear,
                Color = "auto",
                Fill = fill
            });
        }

        if (presentation.Margins is { } margins)
        {
            // Whenever margins are present, all four sides are written, and each must be zero or
            // greater or BuildCellMargin throws.
            properties.Append(new TableCellMargin(
                BuildCellMargin<TopMargin>(margins.TopTwips),
                BuildCellMargin<LeftMargin>(margins.LeftTwips),
                BuildCellMargin<BottomMargin>(margins.BottomTwips),
                BuildCellMargin<RightMargin>(margins.RightTwips)));
        }

        // For example, a presentation with width 0 and no borders, fill or margins adds no
        // children and returns null.
        return properties.ChildElements.Count == 0 ? null : properties;
    }

    /// <summary>
    /// Zero is accepted and written as "0"; only negative values are rejected.
    /// </summary>
    private static TMargin BuildCellMargin<TMargin>(int twips)
        where TMargin : TableWidthType, new()
    {
        if (twips < 0)
        {
            throw new InvalidDataException("A Word table-cell margin cannot be negative.");
        }

        return new TMargin
        {
            Width = twips.ToString(CultureInfo.InvariantCulture),
            Type = TableWidthUnitValues.Dxa
        };
    }

    private static TBorder BuildBorder<TBorder>(WordBorder source)
        where TBorder : BorderType, new()
    {
        // Size is in eighths of a point, so 0 is rejected. The color must pass NormalizeHex.
        // Nonnegative spacing always fits the checked uint cast below.
        if (source.SizeEighthPoints == 0 || source.SpacePoints < 0 || NormalizeHex(source.ColorHex) is not { } color)
        {
            throw new InvalidDataException("A Word border must have a positive size, nonnegative spacing, and six-digit color.");
        }

        return new TBorder
        {
            Val = BorderValues.Single,
            Size = source.SizeEighthPoints,
            Space = checked((uint)source.SpacePoints),
            Color = color
        };
    }

    /// <summary>
    /// Builds the fixed single-line border used for every edge and inside line of tables that have
    /// no presentation settings; the size of 4 eighths equals half a point.
    /// </summary>
    private static TBorder CreateBorder<TBorder>()
        where TBorder : BorderType, new() => new()
        {
            Val = BorderValues.Single,
            Size = 4,
            Color = "D9D9D9"
        };

    /// <summary>
    /// Reuses the style's existing run properties or appends a new element. Each property is
    /// replaced only when the presentation supplies it, so unspecified fonts, colors and sizes keep
    /// their existing values. AddChild with throwOnError places each child in schema order and
    /// throws if it cannot.
    /// </summary>
    private static void ApplyDefaultTextStyle(Style style, WordTextStyle presentation)
    {
        StyleRunProperties runProperties = style.GetFirstChild<StyleRunProperties>() ?? new StyleRunProperties();
        if (style.GetFirstChild<StyleRunProperties>() is null)
        {
            style.Append(runProperties);
        }

        if (!string.IsNullOrWhiteSpace(presentation.FontFamily))
        {
            // The same family is set for ASCII, high ANSI, East Asian and complex-script text.
            runProperties.RemoveAllChildren<RunFonts>();
            runProperties.AddChild(new RunFonts
            {
                Ascii = presentation.FontFamily,
                HighAnsi = presentation.FontFamily,
                EastAsia = presentation.FontFamily,
                ComplexScript = presentation.FontFamily
            }, throwOnError: true);
        }

        if (NormalizeHex(presentation.ColorHex) is { } color)
        {
            runProperties.RemoveAllChildren<W.Color>();
            runProperties.AddChild(new W.Color { Val = color }, throwOnError: true);
        }

        // Null, zero or negative sizes leave the existing size alone. A size of 10.25 points
        // doubles to 20.5 and rounds away from zero to 21 half points.
        if (presentation.FontSizePoints is > 0)
        {
            runProperties.RemoveAllChildren<FontSize>();
            runProperties.AddChild(new FontSize
            {
                // Word stores sizes in half points.
                Val = (Math.Round(presentation.FontSizePoints.Value * 2, MidpointRounding.AwayFromZero))
                    .ToString(CultureInfo.InvariantCulture)
            }, throwOnError: true);
        }
    }

    /// <summary>
    /// Lazily yields heading levels 1 to 6 in document order, descending into every cell of nested
    /// tables. Paragraphs with levels outside that range are skipped.
    /// </summary>
    private static IEnumerable<int> EnumerateHeadingLevels(IEnumerable<WordBlock> blocks)
    {
        foreach (WordBlock block in blocks)
        {
            switch (block)
            {
                case WordParagraph { HeadingLevel: >= 1 and <= 6 } paragraph:
                    yield return paragraph.HeadingLevel!.Value;
                    break;
                case WordTable table:
                    foreach (int level in table.Rows.SelectMany(row => row.Cells).SelectMany(cell => EnumerateHeadingLevels(cell.Blocks)))
                    {
                        yield return level;
                    }
                    break;
            }
        }
    }

    // Duplicate Word paragraph identifiers are ambiguous, so the graph is rejected before writing.
    private static void ValidateUniqueParagraphIdentifiers(WordDocumentGraph graph)
    {
        // Ids differing only in letter case are treated as duplicates.
        HashSet<string> identifiers = new(StringComparer.OrdinalIgnoreCase);
        foreach (WordParagraph paragraph in EnumerateParagraphs(graph.Blocks))
        {
            // Only a preserved paraId attribute in the Word 2010 namespace counts; paragraphs
            // without one are never compared.
            string? identifier = paragraph.PreservedAttributes?
                .FirstOrDefault(attribute => attribute.LocalName == "paraId" && string.Equals(attribute.NamespaceUri, Word2010Namespace, StringComparison.Ordinal))
                ?.Value;
            if (identifier is not null && !identifiers.Add(identifier))
            {
                throw new InvalidDataException("The Word graph contains duplicate paragraph identifiers and cannot be saved safely.");
            }
        }
    }

    /// <summary>
    /// Performs the same duplicate check as ValidateUniqueParagraphIdentifiers, but records a
    /// loss-risk issue instead of throwing. Any stops at the first repeat, so at most one issue is
    /// added.
    /// </summary>
    private static void InspectUniqueParagraphIdentifiers(WordDocumentGraph graph, IssueCollector issues)
    {
        HashSet<string> paragraphIds = new(StringComparer.OrdinalIgnoreCase);
        if (EnumerateParagraphs(graph.Blocks)
            .Select(paragraph => paragraph.PreservedAttributes?.FirstOrDefault(attribute => attribute.LocalName == "paraId" && string.Equals(attribute.NamespaceUri, Word2010Namespace, StringComparison.Ordinal))?.Value)
            .Where(identifier => identifier is not null)
            .Any(identifier => !paragraphIds.Add(identifier!)))
        {
            issues.Add("duplicate-paragraph-identifier", "Duplicate Word paragraph identifiers are view-only because editing could create ambiguous identity metadata.", WordCompatibilityIssueSeverity.LossRisk);
        }
    }

    /// <summary>
    /// Depth-first and lazy: paragraphs inside table cells are yielded in row and cell order where
    /// the table appears.
    /// </summary>
    private static IEnumerable<WordParagraph> EnumerateParagraphs(IEnumerable<WordBlock> blocks)
    {
        foreach (WordBlock block in blocks)
        {
            switch (block)
            {
                case WordParagraph paragraph:
                    yield return paragraph;
                    break;
                case WordTable table:
                    foreach (WordParagraph nested in table.Rows.SelectMany(row => row.Cells).SelectMany(cell => EnumerateParagraphs(cell.Blocks)))
                    {
                        yield return nested;
                    }
                    break;
            }
        }
    }

    /// <summary>
    /// Reads the saved file fully into memory and runs PreflightPackage on those bytes before
    /// opening them read-only. The document is then validated and checked from the same bytes
    /// rather than from the file again.
    /// </summary>
    private void ValidateSavedPackage(string path, CancellationToken cancellationToken)
    {
        byte[] bytes = File.ReadAllBytes(path);
        PreflightPackage(bytes, cancellationToken);
        using MemoryStream stream = new(bytes, writable: false);
        using WordprocessingDocument document = WordprocessingDocument.Open(stream, false, CreateOpenSettings());
        // Validation targets the Office 2013 format and stops after 20 errors, though only the
        // first error is reported.
        OpenXmlValidator validator = new(FileFormatVersions.Office2013) { MaxNumberOfErrors = 20 };
        ValidationErrorInfo? validationError = validator.Validate(document, cancellationToken).FirstOrDefault();
        if (validationError is not null)
        {
            throw new InvalidDataException("The generated Word document failed Open XML validation: " + validationError.Description);
        }

        // This runs only after validation passes, so a package with no document body still fails
        // even when the schema check finds nothing.
        if (document.MainDocumentPart?.Document?.Body is null)
        {
            throw new InvalidDataException("The generated Word document has no readable body.");
        }
    }

    /// <summary>
    /// Checks existence first so a deleted source gets its own message. It then hashes the whole
    /// current file and compares it with the hash recorded at open. FixedTimeEquals also returns
    /// false when the lengths differ. Cancellation is checked only once, before hashing starts.
    /// </summary>
    private static void VerifySourceHasNotChanged(WordDocumentOpenResult openedDocument, CancellationToken cancellationToken)
    {
        if (!File.Exists(openedDocument.SourcePath))
        {
            throw new IOException("The source Word document was removed after it was opened.");
        }

        cancellationToken.ThrowIfCancellationRequested();
        using FileStream source = new(openedDocument.SourcePath, FileMode.Open, FileAccess.Read, FileShare.Read, CopyBufferSize, FileOptions.SequentialScan);
        byte[] currentHash = System.Security.Cryptography.SHA256.HashData(source);
        if (!System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(currentHash, openedDocument.SourceSha256))
        {
            throw new IOException("The source Word document changed on disk after it was opened. Save to a new file or reopen it first.");
        }
    }

    /// <summary>
    /// Both paths are resolved to full form first, so a relative name and its absolute equivalent
    /// compare equal regardless of letter case.
    /// </summary>
    private static bool PathsEqual(string first, string second) =>
        string.Equals(Path.GetFullPath(first), Path.GetFullPath(second), StringComparison.OrdinalIgnoreCase);
}
