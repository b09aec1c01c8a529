/*
 * Converts a Word paragraph element and its runs into the WordParagraph and inline models, and
 * reports constructs that cannot survive editing to an IssueCollector. ParseParagraph captures
 * unsupported attributes, checks the paragraph properties and derives the heading level and style
 * warnings. It then walks the children, passing runs to ParseRun and hyperlinks to ParseHyperlink.
 * ParseRun does the same for run metadata and turns text, tabs, breaks, carriage returns and
 * drawings into inlines. Unknown elements are flagged but keep their inner text as plain text so
 * the content still shows.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using CalleVia.Models;
using D = DocumentFormat.OpenXml.Drawing;
using DW = DocumentFormat.OpenXml.Drawing.Wordprocessing;
using WP = DocumentFormat.OpenXml.Wordprocessing;

namespace CalleVia.Services;

public sealed partial class WordDocumentService
{
    /// <summary>
    /// Narrows a nullable uint without wrapping: 12 gives 12, but 3000000000 exceeds int.MaxValue
    /// and gives null.
    /// </summary>
    private static int? ToInt32(uint? value) =>
        value is not null && value.Value <= int.MaxValue ? (int)value.Value : null;

    private static WordParagraph ParseParagraph(MainDocumentPart mainPart, WP.Paragraph paragraph, IssueCollector issues)
    {
        // Attributes on the paragraph element that IsSupportedParagraphAttribute rejects are kept
        // for preservation and reported under the given code.
        var preservedParagraphAttributes = CapturePreservedAttributes(
            paragraph,
            IsSupportedParagraphAttribute,
            "unsupported-paragraph-metadata",
            "Paragraph identity or revision metadata outside the supported Word subset is view-only.",
            issues);
        // Only the first property container is read below, so the formatting in any second
        // container would be silently ignored; that is why duplicates are flagged.
        var propertyGroups = paragraph.Elements<ParagraphProperties>().ToArray();
        if (propertyGroups.Length > 1)
        {
            issues.Add("unsupported-paragraph-formatting", "Duplicate paragraph-property containers cannot be preserved safely through editing.", WordCompatibilityIssueSeverity.LossRisk);
        }

        var properties = propertyGroups.FirstOrDefault();
        // This call only reports issues; parsing continues with whatever values are readable, so a
        // flagged paragraph still renders.
        InspectParagraphProperties(properties, issues);
        var styleId = properties?.ParagraphStyleId?.Val?.Value;
        var headingLevel = GetHeadingLevel(styleId);
        // The comparison ignores case, so "normal" is treated the same as "Normal".
        if (styleId?.Equals("Normal", StringComparison.OrdinalIgnoreCase) == true)
        {
            issues.Add("explicit-normal-style", "Explicit Normal paragraph-style references are view-only because their inheritance can differ from the package default.", WordCompatibilityIssueSeverity.LossRisk);
        }
        // A level derived from an identifier that is not exactly "Heading{n}" under ordinal
        // comparison still counts as a heading, but it is flagged because editing writes only the
        // canonical form.
        if (headingLevel is { } parsedLevel && !string.Equals(styleId, $"Heading{parsedLevel}", StringComparison.Ordinal))
        {
            issues.Add("noncanonical-heading-style", $"Heading style '{styleId}' is view-only; editable headings use the canonical Heading1 through Heading6 identifiers.", WordCompatibilityIssueSeverity.LossRisk);
        }
        // This catches the remaining named styles: non-blank, not a heading and not Normal, so
        // each style identifier raises at most one of the three style issues.
        if (!string.IsNullOrWhiteSpace(styleId)
            && headingLevel is null
            && !styleId.Equals("Normal", StringComparison.OrdinalIgnoreCase))
        {
            issues.Add("named-paragraph-style", $"Paragraph style '{styleId}' is preserved for viewing but is not editable yet.", WordCompatibilityIssueSeverity.LossRisk);
        }

        var inlines = new List<WordInline>();
        foreach (var child in paragraph.ChildElements)
        {
            switch (child)
            {
                case ParagraphProperties:
                    break;
                // One run can produce several inlines, for example text, a tab and more text, so
                // its results are appended as a list.
                case WP.Run run:
                    inlines.AddRange(ParseRun(mainPart, run, issues));
                    break;
                case WP.Hyperlink hyperlink:
                    inlines.Add(ParseHyperlink(mainPart, hyperlink, issues));
                    break;
                // Unknown children such as field or bookmark elements are flattened into an
                // unstyled text run; the words stay visible but their structure is lost.
                default:
                    issues.Add("unsupported-inline-content", $"Unsupported paragraph element '{child.LocalName}' is present.", WordCompatibilityIssueSeverity.LossRisk);
                    if (!string.IsNullOrEmpty(child.InnerText)) inlines.Add(new WordTextRun(child.InnerText));
                    break;
            }
        }

        var spacing = properties?.SpacingBetweenLines;
        var indentation = properties?.Indentation;
        return new WordParagraph(
            inlines,
            headingLevel,
            ParseAlignment(properties?.Justification?.Val?.Value),
            TwipsToPoints(spacing?.Before?.Value),
            TwipsToPoints(spacing?.After?.Value),
            ParseLineSpacing(spacing),
            TwipsToPoints(indentation?.Left?.Value ?? indentation?.Start?.Value),
            TwipsToPoints(indentation?.Right?.Value ?? indentation?.End?.Value),
            ParseFirstLineIndent(indentation),
            ParseListInfo(mainPart, properties?.NumberingProperties, issues),
            preservedParagraphAttributes,
            ParseParagraphPresentation(properties));
    }

    /// <summary>
    /// Only reports issues and changes nothing; several checks share a code, so only the first
    /// message of each code is kept.
    /// </summary>
    private static void InspectParagraphProperties(ParagraphProperties? properties, IssueCollector issues)
    {
        if (properties is null) return;
        // Groups the supported children by local name; any group with a second member, such as two
        // spacing elements, means a duplicate property.
        if (properties.ChildElements
            .Where(static child => child is ParagraphStyleId or NumberingProperties or SpacingBetweenLines
                or Justification or Indentation or KeepNext or KeepLines or PageBreakBefore or ParagraphBorders)
            .GroupBy(static child => child.LocalName, StringComparer.Ordinal)
            .Any(static group => group.Skip(1).Any()))
        {
            issues.Add("unsupported-paragraph-formatting", "Duplicate paragraph properties cannot be preserved safely through editing.", WordCompatibilityIssueSeverity.LossRisk);
        }
        // Every child outside the supported set is reported one by one; IssueCollector keeps only
        // the first issue of each code.
        foreach (var child in properties.ChildElements)
        {
            if (child is not ParagraphStyleId and not NumberingProperties and not SpacingBetweenLines
                and not Justification and not Indentation and not KeepNext and not KeepLines
                and not PageBreakBefore and not ParagraphBorders)
            {
                issues.Add("unsupported-paragraph-formatting", $"Paragraph property '{child.LocalName}' cannot yet be preserved through editing.", WordCompatibilityIssueSeverity.LossRisk);
            }
        }
        // Attributes on the property container itself, rather than on its children, are outside
        // the editable subset.
        if (properties.GetAttributes().Count > 0)
            issues.Add("unsupported-paragraph-formatting", "Paragraph-property metadata outside the editable subset is present.", WordCompatibilityIssueSeverity.LossRisk);
        if (properties.ParagraphStyleId is { } style && !HasOnlyAttributes(style, "val"))
            issues.Add("unsupported-paragraph-formatting", "Paragraph style metadata outside the editable subset is present.", WordCompatibilityIssueSeverity.LossRisk);
        if (properties.SpacingBetweenLines is { } spacing)
        {
            var hasValidSpacing = HasOnlyAttributes(spacing, "before", "after", "line", "lineRule")
                && IsOptionalNonNegativeNumber(spacing.Before?.Value)
                && IsOptionalNonNegativeNumber(spacing.After?.Value)
                && IsOptionalNonNegativeNumber(spacing.Line?.Value)
                && ((spacing.Line is not null && (spacing.LineRule?.Value is not { } rule
                    || rule == LineSpacingRuleValues.Exact || rule == LineSpacingRuleValues.Auto))
                    || (spacing.Line is null && spacing.LineRule is null));
            if (!hasValidSpacing)
                issues.Add("unsupported-paragraph-spacing", "Contextual or noncanonical paragraph spacing is view-only.", WordCompatibilityIssueSeverity.LossRisk);
        }
        // Left and right may be negative, but hanging may not, and firstLine together with hanging
        // is a conflict. Start and end attributes fail here even though ParseParagraph uses them
        // as fallbacks for display.
        if (properties.Indentation is { } indentation
            && (!HasOnlyAttributes(indentation, "left", "right", "firstLine", "hanging")
                || !IsOptionalNumber(indentation.Left?.Value) || !IsOptionalNumber(indentation.Right?.Value)
                || !IsOptionalNumber(indentation.FirstLine?.Value) || !IsOptionalNonNegativeNumber(indentation.Hanging?.Value)
                || indentation.FirstLine is not null && indentation.Hanging is not null))
        {
            issues.Add("unsupported-paragraph-indentation", "Mirrored, logical, conflicting, or nonnumeric paragraph indentation is view-only.", WordCompatibilityIssueSeverity.LossRisk);
        }
        if (properties.Justification is { } justification)
        {
            var mode = justification.Val?.Value;
            // Only left, center, right and both can be edited; values such as start or distribute,
            // or a missing value, are flagged.
            if (!HasOnlyAttributes(justification, "val")
                || (mode != JustificationValues.Left && mode != JustificationValues.Center
                    && mode != JustificationValues.Right && mode != JustificationValues.Both))
            {
                issues.Add("unsupported-paragraph-alignment", "This paragraph alignment mode is view-only.", WordCompatibilityIssueSeverity.LossRisk);
            }
        }
        if (properties.NumberingProperties is { } numbering)
        {
            if (numbering.GetAttributes().Count > 0)
                issues.Add("unsupported-numbering-property", "Numbering metadata outside the editable subset is present.", WordCompatibilityIssueSeverity.LossRisk);
            if (numbering.ChildElements
                .Where(static child => child is NumberingLevelReference or NumberingId)
                .GroupBy(static child => child.LocalName, StringComparer.Ordinal)
                .Any(static group => group.Skip(1).Any()))
            {
                issues.Add("unsupported-numbering-property", "Duplicate numbering level or identifier properties cannot be preserved safely.", WordCompatibilityIssueSeverity.LossRisk);
            }
            // Each numbering child is checked twice, once for its element type and once for extra
            // attributes, so one child can raise both messages.
            foreach (var child in numbering.ChildElements)
            {
                if (child is not NumberingLevelReference and not NumberingId)
                    issues.Add("unsupported-numbering-property", $"Numbering property '{child.LocalName}' is unsupported.", WordCompatibilityIssueSeverity.LossRisk);
                if (!HasOnlyAttributes(child, "val"))
                    issues.Add("unsupported-numbering-property", $"Numbering property '{child.LocalName}' has unsupported metadata.", WordCompatibilityIssueSeverity.LossRisk);
            }
        }
        // The three on/off flags share one check that differs only by issue code.
        InspectOnOffProperty(properties.GetFirstChild<KeepNext>(), "keep-with-next", issues);
        InspectOnOffProperty(properties.GetFirstChild<KeepLines>(), "keep-lines", issues);
        InspectOnOffProperty(properties.GetFirstChild<PageBreakBefore>(), "page-break-before", issues);
        // Exactly one child is allowed, and it must be a bottom border that
        // IsSupportedPresentationBorder accepts; a top plus a bottom border has two children and
        // is flagged.
        if (properties.GetFirstChild<ParagraphBorders>() is { } borders
            && (borders.GetAttributes().Count > 0 || borders.ChildElements.Count != 1
                || borders.GetFirstChild<BottomBorder>() is not { } bottom || !IsSupportedPresentationBorder(bottom)))
        {
            issues.Add("unsupported-paragraph-border", "Only one simple solid bottom paragraph border can be preserved safely.", WordCompatibilityIssueSeverity.LossRisk);
        }
    }

    private static IReadOnlyList<WordInline> ParseRun(MainDocumentPart mainPart, Run run, IssueCollector issues)
    {
        var preservedRunAttributes = CapturePreservedAttributes(
            run,
            IsSupportedRunAttribute,
            "unsupported-run-metadata",
            "Run identity or revision metadata outside the supported Word subset is view-only.",
            issues);
        var propertyGroups = run.Elements<RunProperties>().ToArray();
        if (propertyGroups.Length > 1)
            issues.Add("unsupported-run-formatting", "Duplicate run-property containers cannot be preserved safely through editing.", WordCompatibilityIssueSeverity.LossRisk);
        var properties = propertyGroups.FirstOrDefault();
        var style = ParseRunStyle(properties, issues);
        // Without properties the null-conditional count makes this comparison false, so plain
        // unformatted runs with tabs or breaks raise no issue.
        if (properties?.ChildElements.Count > 0 && run.ChildElements.Any(child => child is not RunProperties and not Text))
        {
            issues.Add("unsupported-nontext-run-formatting", "Direct formatting on breaks, tabs, drawings, or other non-text run content is view-only.", WordCompatibilityIssueSeverity.LossRisk);
        }
        // Preserved identity attributes stay editable only when the run holds exactly one text
        // element and nothing besides its properties; two text elements or an added tab both fail.
        if (preservedRunAttributes is { Count: > 0 }
            && (run.ChildElements.Count(child => child is Text) != 1
                || run.ChildElements.Any(child => child is not RunProperties and not Text)))
        {
            issues.Add("unsupported-nontext-run-metadata", "Word run identity and revision metadata is editable only on a single plain text run.", WordCompatibilityIssueSeverity.LossRisk);
        }
        var inlines = new List<WordInline>();
        foreach (var child in run.ChildElements)
        {
            switch (child)
            {
                case RunProperties:
                    break;
                case Text text:
                    // Every text element in the run shares the same style and attribute set, so a
                    // run with two text elements yields two text inlines carrying identical
                    // metadata.
                    inlines.Add(new WordTextRun(text.Text, style, preservedRunAttributes));
                    break;
                case TabChar:
                    inlines.Add(new WordTab());
                    break;
                case Break breakElement:
                    var breakType = breakElement.Type?.Value;
                    // The attribute check is separate from the type check, so a break with a clear
                    // attribute is flagged but still becomes an inline when its type is supported.
                    if (!HasOnlyAttributes(breakElement, "type"))
                        issues.Add("unsupported-break", "Break clearing and extended break metadata are view-only.", WordCompatibilityIssueSeverity.LossRisk);
                    // A missing type or textWrapping becomes a line break and page becomes a page
                    // break; any other type, such as column, is reported and no inline is added.
                    if (breakType is null || breakType == BreakValues.TextWrapping || breakType == BreakValues.Page)
                    {
                        inlines.Add(new WordBreak(breakType == BreakValues.Page ? WordBreakKind.Page : WordBreakKind.Line));
                        break;
                    }
                    issues.Add("unsupported-break", $"Break type '{breakElement.Type?.Value}' is unsupported.", WordCompatibilityIssueSeverity.LossRisk);
                    break;
                // A carriage-return element is shown as the same line break as a text-wrapping
                // break.
                case CarriageReturn:
                    inlines.Add(new WordBreak(WordBreakKind.Line));
                    break;
                case Drawing drawing:
                    // A drawing that ParseInlineImage does not turn into an image adds no inline;
                    // any reporting for it is left to that method.
                    if (ParseInlineImage(mainPart, drawing, issues) is { } image)
                        inlines.Add(image);
                    break;
                default:
                    issues.Add("unsupported-run-content", $"Run element '{child.LocalName}' cannot yet be preserved through editing.", WordCompatibilityIssueSeverity.LossRisk);
                    // Unknown run content keeps its text, and unlike the paragraph-level fallback
                    // it also keeps the run's style and preserved attributes.
                    if (!string.IsNullOrEmpty(child.InnerText)) inlines.Add(new WordTextRun(child.InnerText, style, preservedRunAttributes));
                    break;
            }
        }
        return inlines;
    }
}
