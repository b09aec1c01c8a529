/*
 * Converts an in-memory model of paragraph content into Open XML Wordprocessing elements.
 * AppendWordInlines walks the inline list and hands each kind to a builder, recursing into
 * hyperlink content. Text goes through BuildTextRun and BuildRunProperties. Images go through
 * BuildImageRun, which also adds an image part to the package. One drawing id counter, passed by
 * ref, is shared across the whole walk, including nested hyperlink content, so successive images
 * get successive ids.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Drawing.Pictures;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using CalleVia.Models;
using A = DocumentFormat.OpenXml.Drawing;

namespace CalleVia.Services;

public sealed partial class WordDocumentService
{
    /// <summary>
    /// Throws InvalidDataException on an inline kind it does not handle; elements appended to
    /// destination before that point stay there.
    /// </summary>
    private static void AppendWordInlines(
        MainDocumentPart mainPart,
        OpenXmlCompositeElement destination,
        IEnumerable<WordInline> inlines,
        ref uint drawingId)
    {
        foreach (var inline in inlines)
        {
            switch (inline)
            {
                case WordTextRun text:
                    destination.Append(BuildTextRun(text));
                    break;
                case WordTab:
                    destination.Append(new Run(new TabChar()));
                    break;
                case WordBreak lineBreak:
                    destination.Append(new Run(new Break
                    {
                        Type = lineBreak.Kind == WordBreakKind.Page
                            ? BreakValues.Page
                            : BreakValues.TextWrapping,
                    }));
                    break;
                // Only targets that parse as absolute URIs and pass IsSafeHyperlink become
                // Hyperlink elements; the external relationship is added to the main part first so
                // its id can be set on the element.
                case WordHyperlink link
                    when Uri.TryCreate(link.Target, UriKind.Absolute, out var uri)
                        && IsSafeHyperlink(uri):
                    var hyperlinkRelationship = mainPart.AddHyperlinkRelationship(uri, isExternal: true);
                    var hyperlink = new Hyperlink { Id = hyperlinkRelationship.Id };
                    AppendWordInlines(mainPart, hyperlink, link.Inlines, ref drawingId);
                    destination.Append(hyperlink);
                    break;
                // A link that fails those checks keeps its content: its children are written
                // straight into destination without a Hyperlink wrapper, so no text is lost.
                case WordHyperlink link:
                    AppendWordInlines(mainPart, destination, link.Inlines, ref drawingId);
                    break;
                case WordImage image:
                    // Post-increment: the image uses the current id and the shared counter
                    // advances, e.g. a counter at 3 gives this image id 3 and the next image id 4.
                    destination.Append(BuildImageRun(mainPart, image, drawingId++));
                    break;
                default:
                    throw new InvalidDataException(
                        $"Word graph inline '{inline.GetType().Name}' is outside the editable subset.");
            }
        }
    }

    private static Run BuildTextRun(WordTextRun source)
    {
        var run = new Run();
        // Carries over the preserved attributes that IsSupportedRunAttribute accepts onto the new
        // run.
        ApplyPreservedAttributes(
            run,
            source.PreservedAttributes,
            IsSupportedRunAttribute,
            "run");
        var properties = BuildRunProperties(source.Style);
        // An empty properties element is left out rather than written as a bare rPr.
        if (properties.ChildElements.Count > 0)
        {
            run.Append(properties);
        }

        var textElement = new Text(source.Text);
        // Without xml:space="preserve", leading or trailing spaces in w:t may be dropped by
        // readers, so " total" would lose its space; the length check also keeps the index lookups
        // off an empty string.
        if (source.Text.Length > 0
            && (char.IsWhiteSpace(source.Text[0]) || char.IsWhiteSpace(source.Text[^1])))
        {
            textElement.Space = SpaceProcessingModeValues.Preserve;
        }

        run.Append(textElement);
        return run;
    }

    private static RunProperties BuildRunProperties(WordTextStyle style)
    {
        var properties = new RunProperties();
        // The font is set only for the ASCII and high-ANSI slots.
        if (!string.IsNullOrWhiteSpace(style.FontFamily))
        {
            properties.Append(new RunFonts
            {
                Ascii = style.FontFamily,
                HighAnsi = style.FontFamily,
            });
        }

        // These flags are nullable: null writes nothing so the value is inherited, while false is
        // written explicitly to switch the effect off.
        if (style.Bold is { } bold)
        {
            properties.Append(new Bold { Val = bold });
        }

        if (style.Italic is { } italic)
        {
            properties.Append(new Italic { Val = italic });
        }

        if (style.Strike is { } strike)
        {
            properties.Append(new Strike { Val = strike });
        }

        // Colour is written only when NormalizeHex returns a value.
        if (NormalizeHex(style.ColorHex) is { } colorHex)
        {
            properties.Append(new DocumentFormat.OpenXml.Wordprocessing.Color
            {
                Val = colorHex,
            });
        }

        // Word stores sizes in half-points: 10.5 pt becomes 21, and 10.25 pt gives 20.5, which
        // rounds away from zero to 21; null or non-positive sizes are skipped.
        if (style.FontSizePoints is > 0)
        {
            var halfPoints = Math.Round(
                style.FontSizePoints.Value * 2,
                MidpointRounding.AwayFromZero);
            properties.Append(new FontSize
            {
                Val = halfPoints.ToString(CultureInfo.InvariantCulture),
            });
        }

        if (HexToHighlight(style.HighlightHex) is { } highlight)
        {
            properties.Append(new Highlight { Val = highlight });
        }

        // False writes an explicit "none" underline rather than omitting the element, so inherited
        // underlining is cleared.
        if (style.Underline is { } underline)
        {
            properties.Append(new DocumentFormat.OpenXml.Wordprocessing.Underline
            {
                Val = underline
                    ? UnderlineValues.Single
                    : UnderlineValues.None,
            });
        }

        // Any enum value other than superscript or subscript falls back to baseline.
        if (style.VerticalScript is { } vertical)
        {
            properties.Append(new VerticalTextAlignment
            {
                Val = vertical switch
                {
                    WordVerticalScript.Superscript => VerticalPositionValues.Superscript,
                    WordVerticalScript.Subscript => VerticalPositionValues.Subscript,
                    _ => VerticalPositionValues.Baseline,
                },
            });
        }

        return properties;
    }

    private static Run BuildImageRun(
        MainDocumentPart mainPart,
        WordImage source,
        uint drawingId)
    {
        // The content type is checked before any part is created, so a rejected image adds nothing
        // to the package.
        if (!RasterContentTypes.Contains(source.ContentType))
        {
            throw new InvalidDataException(
                $"Unsupported image content type '{source.ContentType}'.");
        }

        var imagePart = mainPart.AddImagePart(source.ContentType);
        // The image bytes are copied into a read-only stream and fed into the new part.
        using (var stream = new MemoryStream(source.Content.ToArray(), writable: false))
        {
            imagePart.FeedData(stream);
        }

        var relationshipId = mainPart.GetIdOfPart(imagePart);
        // Width and height are converted to EMUs, with a floor of 1 so that a zero or tiny size
        // still gives a positive extent.
        var cx = Math.Max(1L, (long)Math.Round(source.Width * EmusPerDip));
        var cy = Math.Max(1L, (long)Math.Round(source.Height * EmusPerDip));
        var name = $"Picture {drawingId}";

        // The picture's own non-visual Id is fixed at 0; the unique drawing id is carried by
        // DocProperties below, and both use the same name and description.
        var picture = new DocumentFormat.OpenXml.Drawing.Pictures.Picture(
            new NonVisualPictureProperties(
                new NonVisualDrawingProperties
                {
                    Id = 0U,
                    Name = name,
                    Description = source.Description,
                },
                new NonVisualPictureDrawingProperties()),
            new BlipFill(
                new A.Blip { Embed = relationshipId },
                new A.Stretch(new A.FillRectangle())),
            new ShapeProperties(
                new A.Transform2D(
                    new A.Offset { X = 0L, Y = 0L },
                    new A.Extents { Cx = cx, Cy = cy }),
                new A.PresetGeometry(new A.AdjustValueList())
                {
                    Preset = A.ShapeTypeValues.Rectangle,
                }));

        // The inline extent repeats the cx/cy from the picture transform; both must change
        // together or the frame and picture sizes disagree.
        var drawing = new DocumentFormat.OpenXml.Drawing.Wordprocessing.Inline(
            new DocumentFormat.OpenXml.Drawing.Wordprocessing.Extent { Cx = cx, Cy = cy },
            new DocumentFormat.OpenXml.Drawing.Wordprocessing.EffectExtent
            {
                LeftEdge = 0L,
                TopEdge = 0L,
                RightEdge = 0L,
                BottomEdge = 0L,
            },
            new DocumentFormat.OpenXml.Drawing.Wordprocessing.DocProperties
            {
                Id = drawingId,
                Name = name,
                Description = source.Description,
            },
            new DocumentFormat.OpenXml.Drawing.Wordprocessing.NonVisualGraphicFrameDrawingProperties(
                new A.GraphicFrameLocks { NoChangeAspect = true }),
            new A.Graphic(
                new A.GraphicData(picture) { Uri = DrawingNamespace })
        )
        {
            DistanceFromTop = 0U,
            DistanceFromBottom = 0U,
            DistanceFromLeft = 0U,
            DistanceFromRight = 0U,
        };

        return new Run(new Drawing(drawing));
    }
}
