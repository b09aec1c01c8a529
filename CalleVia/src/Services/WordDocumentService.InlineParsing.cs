/*
 * Turns WordprocessingML run properties, hyperlinks and inline drawings into the model's text
 * style, hyperlink and image objects. Any construct that editing could lose, or that is blocked,
 * is recorded in the IssueCollector passed through every call. The checks only add issues. The
 * result is still built from what can be read, except where the methods return null.
 * ParseHyperlink hands each run child to ParseRun, so run formatting inside links goes through the
 * same checks. Hyperlinks whose target cannot be used come back with an empty URL but keep their
 * inline content.
 */
using System.IO;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using CalleVia.Models;

namespace CalleVia.Services;

public sealed partial class WordDocumentService
{
    /// <summary>
    /// A null property set yields the default style with no issues. Otherwise every check below
    /// runs before the style is built, so one run can add several issues.
    /// </summary>
    private static WordTextStyle ParseRunStyle(RunProperties? properties, IssueCollector issues)
    {
        if (properties is null) return WordTextStyle.Default;

        foreach (var child in properties.ChildElements)
        {
            // Each child outside the nine handled element kinds adds its own issue, so two unknown
            // children give two entries.
            if (child is not (Bold or Italic or Underline or Strike or VerticalTextAlignment or RunFonts or FontSize or Color or Highlight))
                issues.Add("unsupported-run-formatting", $"Run property '{child.LocalName}' cannot yet be preserved through editing.", WordCompatibilityIssueSeverity.LossRisk);
        }

        // Attributes on the run-properties element itself, or repeated supported children, are
        // flagged once together.
        if (properties.GetAttributes().Count != 0 || HasDuplicateSupportedRunProperties(properties))
            issues.Add("unsupported-run-formatting", "Duplicate or extended run formatting metadata is view-only.", WordCompatibilityIssueSeverity.LossRisk);
        InspectOnOffProperty(properties.Bold, "bold", issues);
        InspectOnOffProperty(properties.Italic, "italic", issues);
        InspectOnOffProperty(properties.Strike, "strike", issues);
        // Underline passes only with a lone val attribute that is absent, single or none. A double
        // underline is flagged, yet it still reads as underlined below.
        var underline = properties.Underline;
        if (underline is not null &&
            (!HasOnlyAttributes(underline, "val") ||
             (underline.Val?.Value is { } value && value != UnderlineValues.Single && value != UnderlineValues.None)))
            issues.Add("unsupported-underline", "Only single underline or explicit no-underline is editable.", WordCompatibilityIssueSeverity.LossRisk);

        var vertical = properties.VerticalTextAlignment;
        // Unlike underline, a missing val here is flagged too, because the pattern requires a
        // value.
        if (vertical is not null &&
            (!HasOnlyAttributes(vertical, "val") ||
             vertical.Val?.Value is not { } verticalValue ||
             (verticalValue != VerticalPositionValues.Baseline &&
              verticalValue != VerticalPositionValues.Superscript &&
              verticalValue != VerticalPositionValues.Subscript)))
            issues.Add("unsupported-vertical-script", "This vertical text alignment is view-only.", WordCompatibilityIssueSeverity.LossRisk);

        var fonts = properties.RunFonts;
        if (fonts is not null)
        {
            var ascii = fonts.Ascii?.Value;
            var highAnsi = fonts.HighAnsi?.Value;
            // Fonts are editable only when ascii is set and equals hAnsi exactly, with no theme or
            // script-specific attributes. For example, ascii "A" with hAnsi "B" is flagged.
            if (!HasOnlyAttributes(fonts, "ascii", "hAnsi") ||
                string.IsNullOrWhiteSpace(ascii) ||
                !string.Equals(ascii, highAnsi, StringComparison.Ordinal))
                issues.Add("unsupported-run-fonts", "Theme, script-specific, or mismatched run fonts are view-only.", WordCompatibilityIssueSeverity.LossRisk);
        }

        var size = properties.FontSize;
        if (size is not null &&
            (!HasOnlyAttributes(size, "val") ||
             HalfPointsToPoints(size.Val?.Value) is not > 0d))
            issues.Add("unsupported-font-size", "This run font size is not editable.", WordCompatibilityIssueSeverity.LossRisk);

        var color = properties.Color;
        if (color is not null &&
            (!HasOnlyAttributes(color, "val") ||
             NormalizeHex(color.Val?.Value) is not { Length: 6 }))
            issues.Add("unsupported-run-color", "Automatic, themed, tinted, or translucent run colors are view-only.", WordCompatibilityIssueSeverity.LossRisk);

        var highlight = properties.Highlight;
        if (highlight is not null &&
            (!HasOnlyAttributes(highlight, "val") ||
             HighlightToHex(highlight.Val?.Value) is null))
            issues.Add("unsupported-highlight", "This highlight color is view-only.", WordCompatibilityIssueSeverity.LossRisk);

        // Any present alignment element gives a value. Superscript and subscript map directly, and
        // baseline, a missing val or anything else maps to Normal.
        WordVerticalScript? verticalScript = null;
        var verticalAlignment = properties.VerticalTextAlignment;
        if (verticalAlignment is not null)
        {
            var verticalAlignmentValue = verticalAlignment.Val?.Value;
            verticalScript = verticalAlignmentValue == VerticalPositionValues.Superscript
                ? WordVerticalScript.Superscript
                : verticalAlignmentValue == VerticalPositionValues.Subscript
                    ? WordVerticalScript.Subscript
                    : WordVerticalScript.Normal;
        }
        // A missing underline element gives null, meaning unspecified. An element with no val
        // counts as underlined, because null differs from None, and only an explicit none gives
        // false.
        bool? underlined = properties.Underline is { } underlineElement
            ? underlineElement.Val?.Value != UnderlineValues.None
            : null;

        return new WordTextStyle(
            ParseOnOff(properties.Bold),
            ParseOnOff(properties.Italic),
            underlined,
            ParseOnOff(properties.Strike),
            verticalScript,
            properties.RunFonts?.Ascii?.Value ?? properties.RunFonts?.HighAnsi?.Value,
            HalfPointsToPoints(properties.FontSize?.Val?.Value),
            NormalizeHex(properties.Color?.Val?.Value),
            HighlightToHex(properties.Highlight?.Val?.Value));
    }

    private static WordHyperlink? ParseHyperlink(
        MainDocumentPart mainPart,
        Hyperlink hyperlink,
        IssueCollector issues)
    {
        var inlines = new List<WordInline>();
        // Runs keep full parsing. Any other child is flagged, and its text is kept as an
        // unformatted run so the words still appear.
        foreach (var child in hyperlink.ChildElements)
        {
            if (child is Run run)
                inlines.AddRange(ParseRun(mainPart, run, issues));
            else
            {
                issues.Add(
                    "unsupported-hyperlink-content",
                    $"Hyperlink child '{child.LocalName}' cannot yet be preserved through editing.",
                    WordCompatibilityIssueSeverity.LossRisk);
                if (!string.IsNullOrEmpty(child.InnerText)) inlines.Add(new WordTextRun(child.InnerText));
            }
        }

        // Only a relationship-namespace id attribute is allowed. An anchor attribute also trips
        // this check, so bookmark links get both this issue and the one below.
        if (hyperlink.GetAttributes().Any(attribute =>
                attribute.LocalName != "id" ||
                !string.Equals(attribute.NamespaceUri, RelationshipsNamespace, StringComparison.Ordinal)))
            issues.Add(
                "unsupported-hyperlink-metadata",
                "Hyperlink tooltip, target-frame, history, location, or other metadata is view-only.",
                WordCompatibilityIssueSeverity.LossRisk);

        // Bookmark links are checked before the relationship lookup and get an empty URL, even if
        // they also carry an id.
        if (!string.IsNullOrWhiteSpace(hyperlink.Anchor?.Value))
        {
            issues.Add(
                "internal-hyperlink",
                "Internal bookmark hyperlinks are not yet editable.",
                WordCompatibilityIssueSeverity.LossRisk);
            return new WordHyperlink(string.Empty, inlines);
        }

        var relationshipId = hyperlink.Id?.Value;
        // A blank id skips the lookup. An id with no matching hyperlink relationship ends up null
        // and is reported as broken.
        var relationship = string.IsNullOrWhiteSpace(relationshipId)
            ? null
            : mainPart.HyperlinkRelationships.FirstOrDefault(item => item.Id == relationshipId);
        if (relationship is null)
        {
            issues.Add(
                "broken-hyperlink",
                "A hyperlink has no valid package relationship.",
                WordCompatibilityIssueSeverity.LossRisk);
            return new WordHyperlink(string.Empty, inlines);
        }

        // A rejected target is reported with Security severity. The scheme appears in the message
        // only for absolute URIs and is left empty otherwise.
        if (!IsSafeHyperlink(relationship.Uri))
        {
            issues.Add(
                "unsafe-hyperlink",
                $"Hyperlink scheme '{(relationship.Uri.IsAbsoluteUri ? relationship.Uri.Scheme : string.Empty)}' is not allowed.",
                WordCompatibilityIssueSeverity.Security);
            return new WordHyperlink(string.Empty, inlines);
        }

        return new WordHyperlink(relationship.Uri.AbsoluteUri, inlines);
    }

    private static WordImage? ParseInlineImage(
        MainDocumentPart mainPart,
        Drawing drawing,
        IssueCollector issues)
    {
        var inline = drawing.GetFirstChild<DocumentFormat.OpenXml.Drawing.Wordprocessing.Inline>();
        // The drawing must hold exactly one child and that child must be an inline. A drawing
        // holding an inline plus anything else is rejected too.
        if (inline is null || drawing.ChildElements.Count != 1)
        {
            issues.Add(
                "unsupported-drawing",
                "Only inline raster images are editable; floating or complex drawings are read-only.",
                WordCompatibilityIssueSeverity.LossRisk);
            return null;
        }

        // Non-canonical images are only flagged and still parsed, unlike the cases that return
        // null.
        if (!IsCanonicalEditableInlineImage(drawing, inline))
            issues.Add(
                "unsupported-image-formatting",
                "Cropped, rotated, effected, externally sized, or otherwise noncanonical inline images are view-only.",
                WordCompatibilityIssueSeverity.LossRisk);
        // Only the first blip is used. A blank embed id, including a blip that links externally,
        // stops parsing.
        var blip = inline.Descendants<DocumentFormat.OpenXml.Drawing.Blip>().FirstOrDefault();
        var relationshipId = blip?.Embed?.Value;
        if (string.IsNullOrWhiteSpace(relationshipId))
        {
            issues.Add(
                "external-or-broken-image",
                "An image is external or has a broken package relationship.",
                WordCompatibilityIssueSeverity.Security);
            return null;
        }

        ImagePart? imagePart;
        // An id that resolves to no part is caught and treated the same as a part that is not an
        // image.
        try { imagePart = mainPart.GetPartById(relationshipId) as ImagePart; }
        catch (ArgumentOutOfRangeException) { imagePart = null; }

        // Content types outside the raster set, such as vector formats, are rejected here.
        if (imagePart is null || !RasterContentTypes.Contains(imagePart.ContentType))
        {
            issues.Add(
                "unsupported-image",
                "Only internal PNG, JPEG, GIF, and BMP images are editable.",
                WordCompatibilityIssueSeverity.LossRisk);
            return null;
        }

        // The bytes are copied into a memory array so the returned image owns them after both
        // streams are disposed.
        using var source = imagePart.GetStream(FileMode.Open, FileAccess.Read);
        using var copy = new MemoryStream();
        source.CopyTo(copy);
        var extent = inline.Extent;
        // Size is the extent in EMUs divided by EmusPerDip. A missing or non-positive extent falls
        // back to 160 by 120.
        var width = extent?.Cx?.Value is > 0 ? extent.Cx.Value / (double)EmusPerDip : 160d;
        var height = extent?.Cy?.Value is > 0 ? extent.Cy.Value / (double)EmusPerDip : 120d;
        return new WordImage(
            copy.ToArray(),
            imagePart.ContentType,
            width,
            height,
            inline.DocProperties?.Description?.Value);
    }
}
