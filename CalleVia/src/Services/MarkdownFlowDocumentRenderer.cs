/*
 * Turns Markdown text into a WPF FlowDocument. It parses the text with one shared Markdig
 * pipeline, then walks the block tree and each block's inline tree recursively, building matching
 * Paragraphs, Sections, Lists, Tables, Runs, Spans and Hyperlinks. Colors and paddings are
 * attached as resource references keyed by theme names, so they follow the application's resources
 * after rendering, while fonts are looked up once with a fallback family. Links become clickable
 * only for http, https and mailto schemes and open through the shell. Images load only from files
 * that exist on disk, and any failure shows a bracketed placeholder.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Markdig;
using Markdig.Extensions.TaskLists;
using Markdig.Extensions.Tables;
using Markdig.Syntax;
using Markdig.Syntax.Inlines;
using CalleVia.Models;
using Block = System.Windows.Documents.Block;
using Table = Markdig.Extensions.Tables.Table;
using TableRow = Markdig.Extensions.Tables.TableRow;
using TableCell = Markdig.Extensions.Tables.TableCell;

namespace CalleVia.Services;

/// <summary>
/// Renders a bounded, AST-backed Markdown dialect into a native WPF FlowDocument without parsing HTML.
/// </summary>
public sealed class MarkdownFlowDocumentRenderer
{
    /// <summary>
    /// Built once and shared by every render. UseAdvancedExtensions supplies the tables, task lists
    /// and strikethrough handled below. DisableHtml keeps raw HTML from being parsed into HTML
    /// nodes, and the HtmlBlock and HtmlInline cases drop any that do appear.
    /// </summary>
    private static readonly MarkdownPipeline Pipeline = new MarkdownPipelineBuilder()
        .UseAdvancedExtensions()
        .DisableHtml()
        .Build();
    /// <summary>
    /// Cap on the decode width of preview images. An image 4000 pixels wide is decoded at 1600,
    /// while one 800 pixels wide keeps its native size.
    /// </summary>
    private const int PreviewImageDecodePixelWidth = 1600;

    /// <summary>
    /// Parses Markdown and projects its AST into WPF blocks and inlines.
    /// </summary>
    /// <param name="markdown">The editor-owned Markdown text.</param>
    /// <param name="baseDirectory">The directory used to resolve relative image paths.</param>
    public FlowDocument Render(string? markdown, string? baseDirectory = null)
    {
        // A null input is parsed as empty text, which yields a document with no blocks.
        var ast = Markdown.Parse(markdown ?? string.Empty, Pipeline);
        // An infinite ColumnWidth keeps a viewer from splitting the content into several page
        // columns, so it flows as one column.
        var document = new FlowDocument
        {
            Background = Brushes.Transparent,
            FontFamily = ThemeFont("FontFamily.Body", "Segoe UI Variable Text"),
            FontSize = DocumentTypography.BodyFontSize,
            LineHeight = DocumentTypography.BodyLineHeight,
            ColumnWidth = double.PositiveInfinity
        };
        // These are resource references rather than fixed values, so a theme change after
        // rendering still recolors the document and its padding.
        SetThemeResource(document, TextElement.ForegroundProperty, "TextPrimaryBrush");
        SetThemeResource(document, FlowDocument.PagePaddingProperty, "Padding.Preview");
        // The base directory is normalized once here, so every nested image under this document
        // resolves against the same absolute folder.
        AppendBlocks(document.Blocks, ast, NormalizeBaseDirectory(baseDirectory));
        return document;
    }

    /// <summary>
    /// Parses and renders Markdown using a transient renderer instance.
    /// </summary>
    /// <param name="markdown">The editor-owned Markdown text.</param>
    /// <param name="baseDirectory">The directory used to resolve relative image paths.</param>
    public static FlowDocument Create(string? markdown, string? baseDirectory = null)
    {
        // A fresh instance is enough because Render keeps no instance state.
        return new MarkdownFlowDocumentRenderer().Render(markdown, baseDirectory);
    }

    /// <summary>
    /// Visits child blocks in source order. Together with AppendBlock this forms the recursive
    /// block walk, which quotes, list items and table cells reuse for their contents.
    /// </summary>
    private static void AppendBlocks(BlockCollection destination, ContainerBlock container, string? baseDirectory)
    {
        foreach (var block in container)
        {
            AppendBlock(destination, block, baseDirectory);
        }
    }

    private static void AppendBlock(BlockCollection destination, Markdig.Syntax.Block block, string? baseDirectory)
    {
        // Case order matters. Quotes, lists and tables are ContainerBlocks, and headings and
        // paragraphs are LeafBlocks, so the specific cases must come before the ContainerBlock and
        // LeafBlock catch-alls or they would be flattened or rendered as plain text.
        switch (block)
        {
            case HtmlBlock:
                break;
            case HeadingBlock heading:
                destination.Add(CreateHeading(heading, baseDirectory));
                break;
            case ParagraphBlock paragraph:
                destination.Add(CreateParagraph(paragraph, baseDirectory));
                break;
            case ThematicBreakBlock:
                destination.Add(CreateThematicBreak());
                break;
            case CodeBlock code:
                destination.Add(CreateCodeBlock(code));
                break;
            case QuoteBlock quote:
                destination.Add(CreateQuote(quote, baseDirectory));
                break;
            case ListBlock list:
                destination.Add(CreateList(list, baseDirectory));
                break;
            case Table table:
                destination.Add(CreateTable(table, baseDirectory));
                break;
            // Any other container adds its children directly to the destination with no wrapper,
            // so the content survives even though the container is not styled.
            case ContainerBlock nestedContainer:
                AppendBlocks(destination, nestedContainer, baseDirectory);
                break;
            // Any remaining leaf that carries inline content renders as an ordinary paragraph.
            // Leaves without inlines fall to the default case and are dropped.
            case LeafBlock leaf when leaf.Inline is not null:
                destination.Add(CreateParagraph(leaf, baseDirectory));
                break;
            default:
                break;
        }
    }

    /// <summary>
    /// Spacing depends on the level. Level 1 gets a top margin of 10 and the other levels 18.
    /// Levels 1 and 2 are bold with a bottom margin of 12, and deeper levels are semibold with 8. A
    /// level 3 heading therefore gets a margin of (0,18,0,8).
    /// </summary>
    private static Paragraph CreateHeading(HeadingBlock heading, string? baseDirectory)
    {
        var paragraph = new Paragraph
        {
            FontFamily = ThemeFont("FontFamily.Display", "Segoe UI Variable Display"),
            FontSize = DocumentTypography.HeadingFontSize(heading.Level),
            FontWeight = heading.Level <= 2 ? FontWeights.Bold : FontWeights.SemiBold,
            LineHeight = DocumentTypography.HeadingLineHeight(heading.Level),
            Margin = new Thickness(0, heading.Level == 1 ? 10 : 18, 0, heading.Level <= 2 ? 12 : 8)
        };
        SetThemeResource(paragraph, TextElement.ForegroundProperty, "TextStrongBrush");
        // The heading's own font size is passed down, so inline code inside a heading scales from
        // the heading size and not from the body size.
        AppendInlines(paragraph.Inlines, heading.Inline, baseDirectory, paragraph.FontSize);
        return paragraph;
    }

    /// <summary>
    /// Takes any LeafBlock, because AppendBlock also sends unrecognized leaves with inlines here.
    /// </summary>
    private static Paragraph CreateParagraph(LeafBlock paragraphBlock, string? baseDirectory)
    {
        var paragraph = new Paragraph
        {
            Margin = new Thickness(0, 0, 0, 13),
            LineHeight = DocumentTypography.BodyLineHeight
        };
        AppendInlines(paragraph.Inlines, paragraphBlock.Inline, baseDirectory, DocumentTypography.BodyFontSize);
        return paragraph;
    }

    /// <summary>
    /// Creates a themed, non-data horizontal rule block.
    /// </summary>
    private static BlockUIContainer CreateThematicBreak()
    {
        // A thin Border hosted in a BlockUIContainer draws the rule. Its color comes from the
        // theme's BorderBrush, and its margins come from the shared typography spacing.
        var line = new Border { Height = DocumentTypography.ThematicBreakThickness, SnapsToDevicePixels = true };
        SetThemeResource(line, Border.BackgroundProperty, "BorderBrush");
        return new BlockUIContainer(line)
        {
            Margin = new Thickness(0, DocumentTypography.ThematicBreakSpacing, 0, DocumentTypography.ThematicBreakSpacing)
        };
    }

    private static Section CreateCodeBlock(CodeBlock codeBlock)
    {
        // The fence info is read before building the section and is passed with the raw code text
        // to AppendRuns, which produces the colored runs.
        var languageHint = CodeSyntaxPresenter.GetFenceInfo(codeBlock);
        var section = new Section
        {
            BorderThickness = new Thickness(1),
            Padding = new Thickness(12, 8, 12, 8),
            Margin = new Thickness(0, 4, 0, 18)
        };
        SetThemeResource(section, TextElement.BackgroundProperty, "CodeSurfaceBrush");
        SetThemeResource(section, Block.BorderBrushProperty, "CodeBorderBrush");
        var paragraph = new Paragraph
        {
            FontFamily = ThemeFont("FontFamily.PresentedCode", "Lucida Console, Consolas, Courier New"),
            FontSize = DocumentTypography.CodeFontSize,
            FontWeight = FontWeights.Normal,
            LineHeight = DocumentTypography.CodeLineHeight,
            Margin = new Thickness(0)
        };
        // The block's raw source lines are used instead of inlines, so Markdown inside a code
        // block stays literal text.
        CodeSyntaxPresenter.AppendRuns(paragraph.Inlines, codeBlock.Lines.ToString(), languageHint);
        SetThemeResource(paragraph, TextElement.ForegroundProperty, "CodeForegroundBrush");
        section.Blocks.Add(paragraph);
        return section;
    }

    private static Section CreateQuote(QuoteBlock quote, string? baseDirectory)
    {
        var section = new Section
        {
            BorderThickness = new Thickness(3, 0, 0, 0),
            FontStyle = FontStyles.Italic,
            Padding = new Thickness(14, 7, 12, 2),
            Margin = new Thickness(0, 3, 0, 17)
        };
        SetThemeResource(section, TextElement.BackgroundProperty, "SurfaceBrushAlt");
        SetThemeResource(section, Block.BorderBrushProperty, "AccentBrush");
        SetThemeResource(section, TextElement.ForegroundProperty, "TextSecondaryBrush");
        AppendBlocks(section.Blocks, quote, baseDirectory);
        // A quote with no renderable content gets an empty paragraph, so the section still has a
        // block to show its accent bar and background.
        if (section.Blocks.Count == 0)
        {
            section.Blocks.Add(new Paragraph());
        }

        return section;
    }

    private static List CreateList(ListBlock listBlock, string? baseDirectory)
    {
        var list = new List
        {
            MarkerStyle = listBlock.IsOrdered ? TextMarkerStyle.Decimal : TextMarkerStyle.Disc,
            MarkerOffset = 12,
            Margin = new Thickness(0, 0, 0, 13)
        };
        // OrderedStart is text. If it does not parse, StartIndex keeps its default. Values below 1
        // are raised to 1, so a list written as "0." starts at 1.
        if (listBlock.IsOrdered && int.TryParse(listBlock.OrderedStart, out var start))
        {
            list.StartIndex = Math.Max(1, start);
        }

        // Only ListItemBlock children become list items. Anything else is skipped.
        foreach (var block in listBlock)
        {
            if (block is not ListItemBlock itemBlock)
            {
                continue;
            }

            // Loose lists, whose items are separated by blank lines, get 6 units below each item
            // instead of 2.
            var item = new ListItem
            {
                Margin = new Thickness(0, 0, 0, listBlock.IsLoose ? 6 : 2)
            };
            AppendBlocks(item.Blocks, itemBlock, baseDirectory);
            // An empty item such as a bare "- " gets an empty paragraph, so its marker still has a
            // line to sit on.
            if (item.Blocks.Count == 0)
            {
                item.Blocks.Add(new Paragraph());
            }

            list.ListItems.Add(item);
        }

        return list;
    }

    private static System.Windows.Documents.Table CreateTable(Table tableBlock, string? baseDirectory)
    {
        var table = new System.Windows.Documents.Table
        {
            BorderThickness = new Thickness(1),
            CellSpacing = 0,
            Margin = new Thickness(0, 5, 0, 20)
        };
        SetThemeResource(table, Block.BorderBrushProperty, "BorderBrush");
        // Uses the count of column definitions when there are any. Otherwise it takes the widest
        // row, never fewer than 1. For example, with no definitions and rows of 2 and 3 cells, the
        // table gets 3 columns.
        var columnCount = Math.Max(1, tableBlock.ColumnDefinitions.Count);
        if (tableBlock.ColumnDefinitions.Count == 0)
        {
            foreach (var block in tableBlock)
            {
                if (block is TableRow row)
                {
                    columnCount = Math.Max(columnCount, row.Count);
                }
            }
        }

        for (var columnIndex = 0; columnIndex < columnCount; columnIndex++)
        {
            table.Columns.Add(new TableColumn());
        }

        // All rows, header included, go into one row group. Header rows differ only in weight and
        // background.
        var rowGroup = new TableRowGroup();
        foreach (var block in tableBlock)
        {
            if (block is not TableRow markdownRow)
            {
                continue;
            }

            var row = new System.Windows.Documents.TableRow();
            foreach (var cellBlock in markdownRow)
            {
                if (cellBlock is not TableCell markdownCell)
                {
                    continue;
                }

                // Each cell draws only its right and bottom borders, and the table's own 1-unit
                // border closes the outer edges. Spans below 1 are raised to 1.
                var cell = new System.Windows.Documents.TableCell
                {
                    Background = Brushes.Transparent,
                    BorderThickness = new Thickness(0, 0, 1, 1),
                    FontWeight = markdownRow.IsHeader ? FontWeights.SemiBold : FontWeights.Normal,
                    Padding = new Thickness(10, 7, 10, 7),
                    ColumnSpan = Math.Max(1, markdownCell.ColumnSpan),
                    RowSpan = Math.Max(1, markdownCell.RowSpan)
                };
                if (markdownRow.IsHeader)
                {
                    SetThemeResource(cell, TextElement.BackgroundProperty, "SurfaceBrushStrong");
                }
                SetThemeResource(cell, System.Windows.Documents.TableCell.BorderBrushProperty, "BorderBrush");
                AppendBlocks(cell.Blocks, markdownCell, baseDirectory);
                if (cell.Blocks.Count == 0)
                {
                    cell.Blocks.Add(new Paragraph());
                }

                // Alignment comes from the cell's column definition and is applied to every block
                // in the cell. Margins are zeroed so the cell padding alone sets the spacing,
                // instead of the 13-unit paragraph bottom margin.
                var alignment = GetTableAlignment(tableBlock, markdownCell.ColumnIndex);
                foreach (var cellContent in cell.Blocks)
                {
                    cellContent.TextAlignment = alignment;
                    cellContent.Margin = new Thickness(0);
                }

                row.Cells.Add(cell);
            }

            rowGroup.Rows.Add(row);
        }

        table.RowGroups.Add(rowGroup);
        return table;
    }

    /// <summary>
    /// An index outside the definitions falls back to Left. The default arm also maps Left and an
    /// unset alignment to Left.
    /// </summary>
    private static TextAlignment GetTableAlignment(Table table, int columnIndex)
    {
        if (columnIndex < 0 || columnIndex >= table.ColumnDefinitions.Count)
        {
            return TextAlignment.Left;
        }

        return table.ColumnDefinitions[columnIndex].Alignment switch
        {
            TableColumnAlign.Center => TextAlignment.Center,
            TableColumnAlign.Right => TextAlignment.Right,
            _ => TextAlignment.Left
        };
    }

    /// <summary>
    /// Walks the inline sibling chain and maps each node to WPF inlines. containingFontSize travels
    /// through the recursion so inline code scales with its block. Inline kinds that no case
    /// matches are dropped.
    /// </summary>
    private static void AppendInlines(InlineCollection destination, ContainerInline? container, string? baseDirectory, double containingFontSize)
    {
        if (container is null)
        {
            return;
        }

        for (var inline = container.FirstChild; inline is not null; inline = inline.NextSibling)
        {
            switch (inline)
            {
                case LiteralInline literal:
                    // Content is a slice of the source, and ToString yields just that slice's
                    // text.
                    destination.Add(new Run(literal.Content.ToString()));
                    break;
                case CodeInline code:
                    {
                        // Inline code is sized relative to its block. Body text gives BodyFontSize
                        // times PresentedCodeFontScale, and a heading gives its own size times the
                        // same scale.
                        var run = new Run(code.Content)
                        {
                            FontFamily = ThemeFont("FontFamily.PresentedCode", "Lucida Console, Consolas, Courier New"),
                            FontSize = containingFontSize * DocumentTypography.PresentedCodeFontScale
                        };
                        SetThemeResource(run, TextElement.BackgroundProperty, "CodeSurfaceBrush");
                        SetThemeResource(run, TextElement.ForegroundProperty, "CodeForegroundBrush");
                        destination.Add(run);
                        break;
                    }
                case HtmlEntityInline entity:
                    // Transcoded holds the decoded character text of the entity rather than its
                    // source spelling.
                    destination.Add(new Run(entity.Transcoded.ToString()));
                    break;
                // Every LineBreakInline becomes a visible line break here, without checking
                // whether it is hard or soft.
                case LineBreakInline _:
                    destination.Add(new LineBreak());
                    break;
                case TaskList taskList:
                    {
                        // The checkbox is drawn as a symbol glyph followed by a space. Checked
                        // boxes use the accent color and unchecked ones the muted color.
                        var check = new Run(taskList.Checked ? "☑ " : "☐ ")
                        {
                            FontFamily = new FontFamily("Segoe UI Symbol")
                        };
                        SetThemeResource(check, TextElement.ForegroundProperty, taskList.Checked ? "AccentBrightBrush" : "TextMutedBrush");
                        destination.Add(check);
                        break;
                    }
                // Images are also LinkInlines, so this property pattern must come before the
                // general link case.
                case LinkInline { IsImage: true } image:
                    AppendImage(destination, image, baseDirectory);
                    break;
                case LinkInline link:
                    AppendLink(destination, link, baseDirectory, containingFontSize);
                    break;
                case AutolinkInline autoLink:
                    AppendAutoLink(destination, autoLink);
                    break;
                // EmphasisInline is a ContainerInline, so this case must come before the generic
                // container case, or the emphasis styling would be lost.
                case EmphasisInline emphasis:
                    {
                        var span = new Span();
                        ApplyEmphasis(span, emphasis);
                        AppendInlines(span.Inlines, emphasis, baseDirectory, containingFontSize);
                        destination.Add(span);
                        break;
                    }
                case HtmlInline:
                    // Direct source HTML is outside the approved dialect and is never rendered.
                    break;
                // Other containers are wrapped in an unstyled Span so their children still render.
                case ContainerInline nestedContainer:
                    {
                        var span = new Span();
                        AppendInlines(span.Inlines, nestedContainer, baseDirectory, containingFontSize);
                        destination.Add(span);
                        break;
                    }
            }
        }
    }

    /// <summary>
    /// A '~' delimiter always means strikethrough, whatever the count. Otherwise two or more
    /// delimiters, as in ** or __, mean bold, and a single one means italic.
    /// </summary>
    private static void ApplyEmphasis(Span span, EmphasisInline emphasis)
    {
        if (emphasis.DelimiterChar == '~')
        {
            span.TextDecorations = TextDecorations.Strikethrough;
            SetThemeResource(span, TextElement.ForegroundProperty, "TextSecondaryBrush");
        }
        else if (emphasis.DelimiterCount >= 2)
        {
            span.FontWeight = FontWeights.Bold;
            SetThemeResource(span, TextElement.ForegroundProperty, "TextStrongBrush");
        }
        else
        {
            span.FontStyle = FontStyles.Italic;
        }
    }

    /// <summary>
    /// A link whose URL is not absolute or whose scheme is not allowed is rendered as plain text:
    /// its inner content, or the raw URL when that content is empty. Otherwise it becomes a
    /// Hyperlink whose tooltip is the link title, or the absolute URI when there is no title.
    /// </summary>
    private static void AppendLink(InlineCollection destination, LinkInline link, string? baseDirectory, double containingFontSize)
    {
        if (!TryCreateSafeLink(link.Url, out var target))
        {
            var textSpan = new Span();
            AppendInlines(textSpan.Inlines, link, baseDirectory, containingFontSize);
            // For example, a link written with empty text to the relative URL "notes.md" is shown
            // as the text "notes.md".
            if (textSpan.Inlines.Count == 0 && !string.IsNullOrWhiteSpace(link.Url))
            {
                textSpan.Inlines.Add(new Run(link.Url));
            }

            destination.Add(textSpan);
            return;
        }

        var hyperlink = new Hyperlink { NavigateUri = target, ToolTip = string.IsNullOrWhiteSpace(link.Title) ? target.AbsoluteUri : link.Title };
        SetThemeResource(hyperlink, TextElement.ForegroundProperty, "AccentBrightBrush");
        // Each hyperlink routes clicks to NavigateToSafeLink, which checks the scheme again before
        // launching anything.
        hyperlink.RequestNavigate += NavigateToSafeLink;
        AppendInlines(hyperlink.Inlines, link, baseDirectory, containingFontSize);
        if (hyperlink.Inlines.Count == 0)
        {
            // When the link text renders to nothing, the URL itself is shown so the hyperlink
            // still has something to click.
            hyperlink.Inlines.Add(new Run(link.Url ?? string.Empty));
        }

        destination.Add(hyperlink);
    }

    private static void AppendAutoLink(InlineCollection destination, AutolinkInline autoLink)
    {
        // An email autolink gets a "mailto:" prefix unless it already has one in any letter case.
        // The displayed text keeps the original Url.
        var target = autoLink.IsEmail && !autoLink.Url.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase)
            ? $"mailto:{autoLink.Url}"
            : autoLink.Url;
        // An autolink that fails the scheme check stays visible as plain text.
        if (!TryCreateSafeLink(target, out var uri))
        {
            destination.Add(new Run(autoLink.Url));
            return;
        }

        var hyperlink = new Hyperlink(new Run(autoLink.Url)) { NavigateUri = uri, ToolTip = uri.AbsoluteUri };
        SetThemeResource(hyperlink, TextElement.ForegroundProperty, "AccentBrightBrush");
        hyperlink.RequestNavigate += NavigateToSafeLink;
        destination.Add(hyperlink);
    }

    /// <summary>
    /// Alt text is collected from the image's inline children before resolving the path. Either an
    /// unresolvable path or a load failure produces the same bracketed placeholder.
    /// </summary>
    private static void AppendImage(InlineCollection destination, LinkInline imageLink, string? baseDirectory)
    {
        var alternativeText = GetInlineText(imageLink);
        var imageUri = ResolveImageUri(imageLink.Url, baseDirectory);
        if (imageUri is null)
        {
            AppendImageFallback(destination, alternativeText);
            return;
        }

        try
        {
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            bitmap.UriSource = imageUri;
            // OnLoad reads the whole image during EndInit, so the file is not held open afterwards
            // and read errors surface inside this try. Freezing the bitmap then makes it
            // immutable.
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            // The width is probed before EndInit because DecodePixelWidth only takes effect
            // between BeginInit and EndInit. Setting only the width keeps the aspect ratio.
            var decodePixelWidth = GetPreviewDecodePixelWidth(imageUri);
            if (decodePixelWidth > 0)
            {
                bitmap.DecodePixelWidth = decodePixelWidth;
            }
            bitmap.EndInit();
            if (bitmap.CanFreeze)
            {
                bitmap.Freeze();
            }

            // Images are capped at 720 by 520. Uniform stretch with DownOnly shrinks large images
            // to fit and never enlarges small ones.
            var image = new Image
            {
                Source = bitmap,
                MaxWidth = 720,
                MaxHeight = 520,
                Stretch = Stretch.Uniform,
                StretchDirection = StretchDirection.DownOnly,
                Margin = new Thickness(2, 6, 2, 6),
                ToolTip = string.IsNullOrWhiteSpace(imageLink.Title) ? alternativeText : imageLink.Title,
                SnapsToDevicePixels = true
            };
            RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.HighQuality);
            destination.Add(new InlineUIContainer(image) { BaselineAlignment = BaselineAlignment.Center });
        }
        catch (Exception ex) when (
            ex is IOException or UnauthorizedAccessException or NotSupportedException or UriFormatException or FileFormatException)
        {
            // The caught exception types cover missing or locked files, unsupported formats and
            // malformed URIs. These include errors thrown by the width probe.
            AppendImageFallback(destination, alternativeText);
        }
    }

    /// <summary>
    /// Opens the file separately and reads only the first frame's pixel width. It returns 1600 when
    /// the image is wider than that, and 0 otherwise, which tells the caller to decode at native
    /// size. The sharing flags let other programs keep writing to or deleting the file while it is
    /// read.
    /// </summary>
    private static int GetPreviewDecodePixelWidth(Uri uri)
    {
        using var stream = new FileStream(uri.LocalPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        var decoder = BitmapDecoder.Create(stream, BitmapCreateOptions.DelayCreation, BitmapCacheOption.None);
        return decoder.Frames.Count > 0 && decoder.Frames[0].PixelWidth > PreviewImageDecodePixelWidth
            ? PreviewImageDecodePixelWidth
            : 0;
    }

    /// <summary>
    /// Flattens the inline tree to text and trims the ends. It serves as the image's alt text and
    /// tooltip.
    /// </summary>
    private static string GetInlineText(ContainerInline? container)
    {
        var text = new StringBuilder();
        AppendInlinePlainText(container, text);
        return text.ToString().Trim();
    }

    /// <summary>
    /// Only literals, code spans, entities and nested containers add text. Line breaks and task
    /// markers add nothing.
    /// </summary>
    private static void AppendInlinePlainText(ContainerInline? container, StringBuilder destination)
    {
        if (container is null)
        {
            return;
        }

        for (var inline = container.FirstChild; inline is not null; inline = inline.NextSibling)
        {
            switch (inline)
            {
                case LiteralInline literal:
                    destination.Append(literal.Content.ToString());
                    break;
                case CodeInline code:
                    destination.Append(code.Content);
                    break;
                case HtmlEntityInline entity:
                    destination.Append(entity.Transcoded.ToString());
                    break;
                case ContainerInline nested:
                    AppendInlinePlainText(nested, destination);
                    break;
            }
        }
    }

    private static void AppendImageFallback(InlineCollection destination, string alternativeText)
    {
        // Empty alt text becomes a generic label. Otherwise the alt text is wrapped in brackets,
        // so alt text "Logo" shows as "[Logo]".
        var text = string.IsNullOrWhiteSpace(alternativeText) ? "[Image unavailable]" : $"[{alternativeText}]";
        var run = new Run(text)
        {
            FontStyle = FontStyles.Italic
        };
        SetThemeResource(run, TextElement.ForegroundProperty, "TextMutedBrush");
        destination.Add(run);
    }

    /// <summary>
    /// Succeeds only for absolute URIs with an allowed scheme, so relative targets such as
    /// "docs/a.md" fail. On failure, uri is set to null to satisfy the out contract, and callers
    /// read it only after a true result.
    /// </summary>
    private static bool TryCreateSafeLink(string? value, out Uri uri)
    {
        if (Uri.TryCreate(value, UriKind.Absolute, out var parsed) && IsSafeLink(parsed))
        {
            uri = parsed;
            return true;
        }

        uri = null!;
        return false;
    }

    private static bool IsSafeLink(Uri uri)
    {
        // The allowed schemes are http, https and mailto, compared without regard to letter case.
        return uri.Scheme.Equals(Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase)
            || uri.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)
            || uri.Scheme.Equals(Uri.UriSchemeMailto, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The event is marked handled first so the host does not attempt its own navigation. The
    /// scheme is checked again at click time, and the URI is opened with the shell's default
    /// handler. Launch failures are swallowed, so a click never throws.
    /// </summary>
    private static void NavigateToSafeLink(object sender, System.Windows.Navigation.RequestNavigateEventArgs eventArgs)
    {
        eventArgs.Handled = true;
        if (!IsSafeLink(eventArgs.Uri))
        {
            return;
        }

        try
        {
            Process.Start(new ProcessStartInfo(eventArgs.Uri.AbsoluteUri) { UseShellExecute = true });
        }
        catch (Exception ex) when (ex is InvalidOperationException or Win32Exception)
        {
        }
    }

    /// <summary>
    /// Resolves an image reference by one of three routes: a fully qualified path, an absolute URI,
    /// or a path relative to the base directory. Each route returns a file URI only when the file
    /// exists, and null sends the caller to the fallback placeholder.
    /// </summary>
    private static Uri? ResolveImageUri(string? value, string? baseDirectory)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        var candidate = value.Trim();
        try
        {
            // Handles values that are already full paths, for example "C:\img\a.png". UNC paths
            // are refused before any file-system check.
            if (Path.IsPathFullyQualified(candidate))
            {
                if (IsNetworkPath(candidate))
                {
                    return null;
                }

                var fullPath = Path.GetFullPath(candidate);
                return File.Exists(fullPath) ? new Uri(fullPath, UriKind.Absolute) : null;
            }

            // Absolute URIs are accepted only when they are file URIs pointing to an existing,
            // non-UNC file. http and https images return null, so remote images are never fetched.
            if (Uri.TryCreate(candidate, UriKind.Absolute, out var absoluteUri))
            {
                return absoluteUri.IsFile && !IsNetworkPath(absoluteUri.LocalPath) && File.Exists(absoluteUri.LocalPath) ? absoluteUri : null;
            }

            var relativePath = candidate;
            // Drops a query string or fragment, so "img/a.png?v=2" is looked up as "img/a.png".
            var suffixIndex = relativePath.IndexOfAny(['?', '#']);
            if (suffixIndex >= 0)
            {
                relativePath = relativePath.Substring(0, suffixIndex);
            }

            // Percent-escapes are decoded, so "%20" becomes a space, and forward slashes become
            // the platform separator.
            relativePath = Uri.UnescapeDataString(relativePath)
                .Replace('/', Path.DirectorySeparatorChar);
            // IsNetworkPath is true only for fully qualified paths, so this refuses a value that
            // became a UNC path after decoding and separator conversion.
            if (IsNetworkPath(relativePath))
            {
                return null;
            }
            // Without a base directory, the process's current directory is used. GetFullPath
            // collapses "." and ".." segments before the existence check.
            var resolvedPath = Path.GetFullPath(Path.Combine(baseDirectory ?? Environment.CurrentDirectory, relativePath));
            return File.Exists(resolvedPath) ? new Uri(resolvedPath, UriKind.Absolute) : null;
        }
        catch (Exception ex) when (
            ex is ArgumentException or IOException or NotSupportedException or UnauthorizedAccessException or UriFormatException)
        {
            // Malformed paths or URIs, and any access error, make the image unresolvable instead
            // of throwing.
            return null;
        }
    }

    /// <summary>
    /// Relative paths always return false. For a fully qualified path, the answer comes from the
    /// file URI's IsUnc, so a path in the "\\server\share\a.png" form is true and "C:\a.png" is
    /// false.
    /// </summary>
    private static bool IsNetworkPath(string path)
    {
        return Path.IsPathFullyQualified(path) && new Uri(Path.GetFullPath(path), UriKind.Absolute).IsUnc;
    }

    /// <summary>
    /// Accepts either a folder or a file path. If the full path names an existing file, its
    /// containing folder is used; otherwise the full path is returned as given, even if it does not
    /// exist. Blank input or a path error returns null, which image resolution treats as the
    /// current directory.
    /// </summary>
    private static string? NormalizeBaseDirectory(string? baseDirectory)
    {
        if (string.IsNullOrWhiteSpace(baseDirectory))
        {
            return null;
        }

        try
        {
            var fullPath = Path.GetFullPath(baseDirectory);
            return File.Exists(fullPath)
                ? Path.GetDirectoryName(fullPath)
                : fullPath;
        }
        catch (Exception ex) when (ex is ArgumentException or IOException or NotSupportedException)
        {
            return null;
        }
    }

    /// <summary>
    /// FrameworkElement and FrameworkContentElement each define SetResourceReference without a
    /// shared base, hence the two branches. Every caller in this class passes one of these two
    /// kinds, and any other type throws.
    /// </summary>
    private static void SetThemeResource(DependencyObject target, DependencyProperty property, string key)
    {
        if (target is FrameworkElement element)
        {
            element.SetResourceReference(property, key);
        }
        else if (target is FrameworkContentElement contentElement)
        {
            contentElement.SetResourceReference(property, key);
        }
        else
        {
            throw new ArgumentException("Theme resources require a WPF framework element.", nameof(target));
        }
    }

    /// <summary>
    /// The font is looked up once, at render time, rather than as a resource reference, so a later
    /// font change needs a new render. If there is no application, or the key is missing or not a
    /// FontFamily, the fallback is used, and a comma-separated fallback acts as a family chain.
    /// </summary>
    private static FontFamily ThemeFont(string key, string fallback)
    {
        return Application.Current?.TryFindResource(key) as FontFamily ?? new FontFamily(fallback);
    }
}
