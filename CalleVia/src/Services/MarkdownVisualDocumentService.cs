/*
 * Converts Markdown text into an editable WPF FlowDocument and converts the edited document back
 * into Markdown. Text is parsed once with the shared Markdig pipeline. Blocks and inlines the
 * converter understands become paragraphs, sections, lists, tables and runs tagged with
 * MarkdownVisualElementMetadata; anything else is kept as a raw source paragraph whose text is
 * written back verbatim. Serialization reads those tags, plus locally set bold, italic and
 * strikethrough, to rebuild Markdown. The document and each table keep their original source and
 * the Markdown they serialized to right after creation, so unedited content returns its exact
 * original text.
 */
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Documents;
using System.Windows.Media;
using Markdig;
using Markdig.Extensions.Footnotes;
using Markdig.Extensions.TaskLists;
using Markdig.Extensions.Yaml;
using Markdig.Syntax;
using Markdig.Syntax.Inlines;
using CalleVia.Models;
using Block = System.Windows.Documents.Block;
using Inline = System.Windows.Documents.Inline;

namespace CalleVia.Services;

public sealed class MarkdownVisualDocumentService
{
    /// <summary>
    /// Stored in FlowDocument.Tag by CreateDocumentCore. OriginalMarkdown is the exact input text.
    /// InitialCanonicalMarkdown is what SerializeDocumentCore produced right after the document was
    /// built, and ToMarkdown compares against it to tell whether anything changed. ZoomScale holds
    /// the clamped scale and is refreshed by ApplyZoom.
    /// </summary>
    private sealed record VisualDocumentState(
        string OriginalMarkdown,
        string InitialCanonicalMarkdown,
        double ZoomScale);

    /// <summary>
    /// Bounds applied by ClampZoom; for example, a requested zoom of 3 becomes 2 and 0.3 becomes
    /// 0.5.
    /// </summary>
    private const double MinimumZoomScale = 0.5d, MaximumZoomScale = 2d;

    /// <summary>
    /// One pipeline is shared by AnalyzeSupport, TryCreateDocument and CreateEditableMarkdownTable,
    /// so the support analysis and the document builder walk syntax trees of the same shape.
    /// </summary>
    private static readonly MarkdownPipeline Pipeline = new MarkdownPipelineBuilder()
        .UseAdvancedExtensions()
        .UseYamlFrontMatter()
        .Build();

    /// <summary>
    /// Matches a one-line brace group that begins with "." or "#" plus a letter, underscore or
    /// hyphen, or with a name followed by "=". For example "{.note}", "{#intro}" and "{width=50}"
    /// match, while "{x}" and "{ 1 }" do not. The pattern is used to report issues, to force a
    /// block into raw source, and to absorb attribute groups that trail a block.
    /// </summary>
    private static readonly Regex AttributeSyntax = new(
        @"\{\s*(?:[.#][A-Za-z_-]|[A-Za-z_-][\w-]*\s*=)[^}\r\n]*\}",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Returns null for an empty selection, when the start paragraph cannot be walked up to a block
    /// directly under the FlowDocument, when a partly selected top-level block is not a paragraph,
    /// or when nothing serializable was selected.
    /// </summary>
    internal static string? TryGetSelectionMarkdown(TextSelection selection, bool wordStyles = false)
    {
        if (selection.IsEmpty) return null;
        Block? current = selection.Start.Paragraph;
        // If the selection does not start inside a paragraph, current is null; the condition is
        // still true, and the null check in the loop body returns.
        while (current?.Parent is not FlowDocument)
        {
            if (current is null) return null;
            // Climbs past ancestors that are not blocks, such as ListItem and TableCell, until it
            // reaches the enclosing List, Table or Section, and repeats until that block's parent
            // is the document.
            var parent = current.Parent as FrameworkContentElement;
            while (parent is not null && parent is not Block) parent = parent.Parent as FrameworkContentElement;
            current = parent as Block;
        }
        var values = new List<string>();
        // Visits top-level blocks in order and stops at the first one whose content starts at or
        // after the selection end.
        while (current is not null && current.ContentStart.CompareTo(selection.End) < 0)
        {
            // Blocks that end at or before the selection start add nothing.
            if (current.ContentEnd.CompareTo(selection.Start) > 0)
            {
                // Insertion positions are the first and last caret positions inside the block.
                // Comparing against them lets a selection that runs from the block's first caret
                // position to its last count as covering the whole block.
                var start = current.ContentStart.GetInsertionPosition(LogicalDirection.Forward); var end = current.ContentEnd.GetInsertionPosition(LogicalDirection.Backward);
                if (selection.Start.CompareTo(start) <= 0 && selection.End.CompareTo(end) >= 0)
                {
                    // With wordStyles, a paragraph that WordDocumentService reports a heading
                    // level for is written as that many '#' characters plus its inline text, e.g.
                    // level 2 gives "## Title". Level 0 falls back to SerializeBlock.
                    int level = wordStyles && current is Paragraph heading ? WordDocumentService.GetFlowHeadingLevel(heading) : 0;
                    values.Add(level > 0 && current is Paragraph headingParagraph ? new string('#', level) + ' ' + SerializeInlines(headingParagraph.Inlines) : SerializeBlock(current));
                }
                else
                {
                    // A partial selection inside a list, table or quote aborts the whole copy
                    // rather than cutting that structure.
                    if (current is not Paragraph paragraph) return null;
                    // Copying the Tag lets the fragment keep its block kind, so a partly selected
                    // heading or code block serializes as a heading or a fence.
                    var partial = new Paragraph { Tag = paragraph.Tag };
                    CopySelectedInlines(paragraph.Inlines, partial.Inlines, selection);
                    if (partial.Inlines.Count > 0) values.Add(SerializeBlock(partial));
                }
            }
            current = current.NextBlock;
        }
        // Blocks are joined with a blank line so each stays a separate Markdown block.
        return values.Count > 0 ? string.Join("\n\n", values) : null;
    }
    /// <summary>
    /// Clips an inline tree to the selection. Inlines wholly before the selection are skipped, the
    /// loop stops at the first inline starting at or after its end, runs are cut to the overlap,
    /// spans are copied recursively, and any other inline type throws.
    /// </summary>
    internal static void CopySelectedInlines(InlineCollection source, InlineCollection destination, TextRange selection)
    {
        foreach (Inline inline in source)
        {
            if (inline.ElementStart.CompareTo(selection.End) >= 0) break;
            if (inline.ElementEnd.CompareTo(selection.Start) <= 0) continue;
            Inline item;
            switch (inline)
            {
                case Run run:
                    // Offset of the selection start inside the run, or 0 if the selection begins
                    // before it. For run "Hello world" with the selection starting after "Hello ",
                    // the offset is 6.
                    var start = selection.Start.CompareTo(run.ContentStart) <= 0 ? 0 : Math.Min(run.ContentStart.GetOffsetToPosition(selection.Start), run.Text.Length);
                    // Offset of the selection end, or the full length if the selection runs past
                    // the run. Continuing the example, an end after "Hello wo" gives 8, so the
                    // copy is "wo".
                    var end = selection.End.CompareTo(run.ContentEnd) >= 0 ? run.Text.Length : Math.Max(0, run.ContentStart.GetOffsetToPosition(selection.End));
                    // An empty overlap, such as a selection ending exactly where the run starts,
                    // produces no run.
                    if (end <= start) continue;
                    item = new Run(run.Text[start..end]);
                    break;
                case Span span:
                    // A hyperlink copy keeps only its NavigateUri here; its URL and title metadata
                    // arrive through the Tag copy below.
                    Span copy = span is Hyperlink hyperlink ? new Hyperlink { NavigateUri = hyperlink.NavigateUri } : new Span();
                    CopySelectedInlines(span.Inlines, copy.Inlines, selection);
                    // A span with no selected content is dropped rather than left as an empty
                    // wrapper.
                    if (copy.Inlines.Count == 0) continue;
                    item = copy;
                    break;
                case LineBreak:
                    item = new LineBreak();
                    break;
                default:
                    throw new NotSupportedException("Unexpected inline in a visual Markdown selection.");
            }
            // Only metadata tags are carried over; any other Tag value becomes null on the copy.
            item.Tag = inline.Tag as MarkdownVisualElementMetadata;
            // StyleInlineCode on a parentless element sizes it from the body font size, so the
            // source inline's current size is copied back afterwards to keep the zoomed size.
            if (item.Tag is MarkdownVisualElementMetadata { Kind: MarkdownVisualElementKind.InlineCode })
            {
                StyleInlineCode(item);
                item.FontSize = inline.FontSize;
            }
            // Only values set locally on the source are copied. Inherited weight or style is not
            // baked into the copy, where serialization would otherwise read it as "**" or "*".
            CopyLocalFormatting(inline, item, TextElement.FontWeightProperty);
            CopyLocalFormatting(inline, item, TextElement.FontStyleProperty);
            CopyLocalFormatting(inline, item, Inline.TextDecorationsProperty);
            destination.Add(item);
        }
    }
    private static void CopyLocalFormatting(Inline source, Inline destination, DependencyProperty property)
    { if (source.ReadLocalValue(property) != DependencyProperty.UnsetValue) destination.SetValue(property, source.GetValue(property)); }
    /// <summary>
    /// Delegates to AnalyzeSupport and reports its CanEdit value.
    /// </summary>
    public bool CanRoundTrip(string? markdown) =>
        AnalyzeSupport(markdown).CanEdit;

    /// <summary>
    /// A null argument is analyzed as empty text.
    /// </summary>
    public MarkdownVisualSupport AnalyzeSupport(string? markdown)
    {
        var source = markdown ?? string.Empty;
        var parsed = Markdown.Parse(source, Pipeline);
        return AnalyzeSupport(source, parsed);
    }

    /// <summary>
    /// Parses once and uses the same tree for both the support report and the document, so the two
    /// cannot disagree about the source.
    /// </summary>
    public FlowDocument? TryCreateDocument(
        string? markdown,
        out MarkdownVisualSupport support,
        string? baseDirectory = null,
        double zoomScale = 1)
    {
        var source = markdown ?? string.Empty;
        var parsed = Markdown.Parse(source, Pipeline);
        support = AnalyzeSupport(source, parsed);
        return CreateDocumentCore(source, parsed, zoomScale);
    }

    /// <summary>
    /// Combines three checks: a walk of the syntax tree, a regex search for reference-definition
    /// lines in the raw text, and one issue per attribute group found in the text. A result with no
    /// issues is MarkdownVisualSupport.Supported.
    /// </summary>
    private static MarkdownVisualSupport AnalyzeSupport(
        string source,
        MarkdownDocument parsed)
    {
        var issues = new List<MarkdownVisualSupportIssue>();
        AnalyzeBlocks(parsed, issues, source, allowEditableTables: true);
        // This issue has no line or column, so AddIssue keeps at most one such entry however many
        // definitions exist.
        if (ContainsReferenceDefinition(source)) AddIssue(issues, new MarkdownVisualSupportIssue("reference-style links", "Reference-style links remain editable as Markdown in a Visual source block."));
        foreach (Match match in AttributeSyntax.Matches(source))
        {
            // Converts the match's character index into a 1-based line and column for the message.
            var (line, column) = GetLineAndColumn(source, match.Index);
            AddIssue(issues, new MarkdownVisualSupportIssue("attributes", "Markdown attributes remain editable as Markdown in a Visual source block.", line, column));
        }
        return issues.Count == 0 ? MarkdownVisualSupport.Supported : new(true, issues);
    }

    public FlowDocument CreateDocument(
        string? markdown,
        string? baseDirectory = null,
        double zoomScale = 1)
    {
        return TryCreateDocument(markdown, out _, baseDirectory, zoomScale)!;
    }

    /// <summary>
    /// Builds blocks, adds a placeholder when there are none, applies zoom, and then records the
    /// canonical serialization in the document's Tag. The snapshot must be taken from the finished
    /// document so ToMarkdown can tell whether it was edited.
    /// </summary>
    private FlowDocument? CreateDocumentCore(
        string source,
        MarkdownDocument parsed,
        double zoomScale)
    {
        // Zero padding and an infinite column width give a single, full-width column.
        var document = new FlowDocument
        {
            PagePadding = new Thickness(0),
            ColumnWidth = double.PositiveInfinity,
            LineHeight = DocumentTypography.BodyLineHeight,
            Background = Brushes.Transparent
        };
        document.SetResourceReference(TextElement.FontFamilyProperty, "FontFamily.Body");
        document.SetResourceReference(TextElement.ForegroundProperty, "TextPrimaryBrush");

        AppendRootBlocks(document.Blocks, parsed, source);
        // Empty input still yields one empty paragraph for the caret; it serializes to an empty
        // string.
        if (document.Blocks.Count == 0) document.Blocks.Add(CreateParagraph(null));
        ApplyZoom(document, zoomScale);

        // The zoom stored in state is the clamped value, not the requested one.
        document.Tag = new VisualDocumentState(source, SerializeDocumentCore(document), ClampZoom(zoomScale));
        return document;
    }

    /// <summary>
    /// Fills in missing metadata first, which changes the document's tags, and then serializes. If
    /// the result equals the snapshot taken at creation, the original text is returned, so syntax
    /// the serializer would rewrite survives an unedited round trip; for example, "__bold__" would
    /// otherwise come back as "**bold**".
    /// </summary>
    public string ToMarkdown(FlowDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);
        NormalizeDocumentSemantics(document);
        var serializedMarkdown = SerializeDocumentCore(document);
        if (document.Tag is VisualDocumentState state && string.Equals(serializedMarkdown, state.InitialCanonicalMarkdown, StringComparison.Ordinal))
        {
            return state.OriginalMarkdown;
        }

        return serializedMarkdown;
    }

    private static void NormalizeDocumentSemantics(FlowDocument document)
    {
        foreach (var block in document.Blocks) NormalizeBlockSemantics(block);
    }

    /// <summary>
    /// Gives tags to blocks that lack MarkdownVisualElementMetadata so that serialization can
    /// classify them. A paragraph whose Tag holds anything other than metadata, null included,
    /// becomes a plain Paragraph kind. Tables are only recursed into; they do not receive a tag
    /// here.
    /// </summary>
    private static void NormalizeBlockSemantics(Block block)
    {
        if (block is Paragraph { Tag: not MarkdownVisualElementMetadata } unstructuredParagraph)
        {
            unstructuredParagraph.Tag = new MarkdownVisualElementMetadata(
                MarkdownVisualElementKind.Paragraph);
        }

        switch (block)
        {
            case Section quote:
                foreach (var child in quote.Blocks) NormalizeBlockSemantics(child);
                break;
            case List list:
                if (list.Tag is not MarkdownVisualElementMetadata)
                {
                    // An untagged list is numbered only when its marker style is Decimal; every
                    // other style counts as bulleted. Its start comes from StartIndex with a floor
                    // of 1, so a StartIndex of 0 is recorded as 1.
                    var kind = list.MarkerStyle == TextMarkerStyle.Decimal
                        ? MarkdownVisualElementKind.NumberedList
                        : MarkdownVisualElementKind.BulletedList;
                    list.Tag = new MarkdownVisualElementMetadata(kind, StartNumber: Math.Max(1, list.StartIndex));
                }

                foreach (var item in list.ListItems)
                {
                    if (item.Tag is not MarkdownVisualElementMetadata)
                    {
                        item.Tag = new MarkdownVisualElementMetadata(MarkdownVisualElementKind.ListItem);
                    }

                    foreach (var child in item.Blocks) NormalizeBlockSemantics(child);
                }

                break;
            case Table table:
                foreach (var rowGroup in table.RowGroups)
                {
                    foreach (var row in rowGroup.Rows)
                    {
                        foreach (var cell in row.Cells)
                        {
                            foreach (var child in cell.Blocks) NormalizeBlockSemantics(child);
                        }
                    }
                }

                break;
        }
    }

    /// <summary>
    /// Scale is clamped first, so 5 becomes 2 and NaN or infinity becomes 1. Document-level size
    /// and line height are set, then each block gets the size for its kind, and finally the stored
    /// state records the scale actually applied.
    /// </summary>
    public void ApplyZoom(FlowDocument document, double zoomScale)
    {
        ArgumentNullException.ThrowIfNull(document);
        var scale = ClampZoom(zoomScale);
        document.FontSize = DocumentTypography.BodyFontSize * scale;
        document.LineHeight = DocumentTypography.BodyLineHeight * scale;
        ApplyZoomToBlocks(document.Blocks, scale);
        if (document.Tag is VisualDocumentState state)
        {
            document.Tag = state with { ZoomScale = scale };
        }
    }

    /// <summary>
    /// Records an issue for every construct that will be rendered as raw source.
    /// allowEditableTables is true only for top-level blocks, so a table inside a quote or list is
    /// always reported as a complex table, matching RequiresRawSourceBlock, which forces nested
    /// tables to raw source.
    /// </summary>
    private static void AnalyzeBlocks(
        ContainerBlock container,
        List<MarkdownVisualSupportIssue> issues,
        string originalSource,
        bool allowEditableTables)
    {
        foreach (var block in container)
        {
            switch (block)
            {
                    case HtmlBlock: AddUnsupported(issues, block, "raw HTML"); break;
                    case Markdig.Extensions.Tables.Table table:
                        // A top-level table is also reported when CanRenderEditableTable rejects
                        // its exact source text.
                        if (!allowEditableTables || !CanRenderEditableTable(table, SliceSource(originalSource, table)))
                        {
                            AddUnsupported(issues, block, "complex tables");
                        }

                        break;
                    case HeadingBlock heading: AnalyzeInlines(heading.Inline, issues); break;
                    case ParagraphBlock paragraph: AnalyzeInlines(paragraph.Inline, issues); break;
                    case YamlFrontMatterBlock: AddUnsupported(issues, block, "YAML front matter"); break;
                    case ThematicBreakBlock:
                    case CodeBlock:
                        break;
                    case LinkReferenceDefinitionGroup definitions:
                        // Only definition groups with a valid span produce an issue, since the
                        // issue needs a position.
                        if (definitions.Span.Start >= 0 && definitions.Span.End >= definitions.Span.Start)
                        {
                            AddUnsupported(issues, block, "reference-style links");
                        }
                        break;
                    case FootnoteGroup: AddUnsupported(issues, block, "footnotes"); break;
                    case QuoteBlock quote: AnalyzeBlocks(quote, issues, originalSource, false); break;
                    case ListBlock list: AnalyzeBlocks(list, issues, originalSource, false); break;
                    case ListItemBlock item: AnalyzeBlocks(item, issues, originalSource, false); break;
                    // Block types with no case of their own are reported by a readable form of
                    // their type name, e.g. a type named "CustomContainer" is reported as "custom
                    // container".
                    default: AddUnsupported(issues, block, FriendlyConstructName(block.GetType().Name)); break;
            }
        }
    }

    /// <summary>
    /// Uses the same inline rules as ContainsUnsupportedInline, but records each unsupported inline
    /// with its position instead of stopping at the first one. Supported links and emphasis are
    /// searched for unsupported children.
    /// </summary>
    private static void AnalyzeInlines(
        ContainerInline? container,
        List<MarkdownVisualSupportIssue> issues)
    {
        if (container is null) return;
        for (var inline = container.FirstChild; inline is not null; inline = inline.NextSibling)
        {
            switch (inline)
            {
                case LiteralInline:
                case CodeInline:
                case HtmlEntityInline:
                case LineBreakInline:
                case TaskList:
                case AutolinkInline:
                    break;
                case FootnoteLink: AddUnsupported(issues, inline, "footnotes"); break;
                case HtmlInline: AddUnsupported(issues, inline, "raw HTML"); break;
                case LinkInline link when link.IsImage: AddUnsupported(issues, inline, "images"); break;
                case LinkInline link when link.Reference is not null: AddUnsupported(issues, inline, "reference-style links"); break;
                case LinkInline link: AnalyzeInlines(link, issues); break;
                case EmphasisInline emphasis when IsSupportedEmphasis(emphasis):
                    AnalyzeInlines(emphasis, issues); break;
                case EmphasisInline: AddUnsupported(issues, inline, "extended emphasis"); break;
                default: AddUnsupported(issues, inline, FriendlyConstructName(inline.GetType().Name)); break;
            }
        }
    }

    /// <summary>
    /// Accepts italic or bold written with '*' or '_' (one or two delimiters) and strikethrough
    /// written with exactly two '~'. A single '~' or any other delimiter character falls to the
    /// unsupported branch.
    /// </summary>
    private static bool IsSupportedEmphasis(EmphasisInline emphasis) =>
        emphasis.DelimiterChar is '*' or '_' && emphasis.DelimiterCount is >= 1 and <= 2 ||
        emphasis.DelimiterChar == '~' && emphasis.DelimiterCount == 2;

    /// <summary>
    /// Markdig lines and columns are zero-based; they become 1-based, and a negative value becomes
    /// null. The message capitalizes the construct, e.g. "raw HTML" gives "Raw HTML remain
    /// editable…".
    /// </summary>
    private static void AddUnsupported(
        List<MarkdownVisualSupportIssue> issues,
        MarkdownObject item,
        string construct)
    {
        AddIssue(
            issues,
            new MarkdownVisualSupportIssue(
                construct,
                UppercaseFirst(construct) + " remain editable as Markdown in a Visual source block.",
                item.Line < 0 ? null : item.Line + 1,
                item.Column < 0 ? null : item.Column + 1));
    }

    /// <summary>
    /// Skips an issue whose construct, line and column all equal an existing one, so repeated
    /// reports of the same place appear once.
    /// </summary>
    private static void AddIssue(
        List<MarkdownVisualSupportIssue> issues,
        MarkdownVisualSupportIssue issue)
    {
        if (!issues.Any(existing =>
                existing.Construct == issue.Construct &&
                existing.Line == issue.Line &&
                existing.Column == issue.Column))
        {
            issues.Add(issue);
        }
    }

    /// <summary>
    /// Walks top-level blocks in source order with a cursor that marks the first character not yet
    /// consumed. Any text between blocks that no block accounts for is emitted as a raw block.
    /// Reference-definition groups and footnote groups are left out of the walk, so their text
    /// lands in those gaps and stays visible as raw source.
    /// </summary>
    private static void AppendRootBlocks(
        BlockCollection destination,
        MarkdownDocument document,
        string originalSource)
    {
        var cursor = 0;
        var topLevel = document
            .Where(block => block is not LinkReferenceDefinitionGroup and not FootnoteGroup)
            .Where(block => HasUsableSpan(block, originalSource))
            .OrderBy(block => block.Span.Start);

        foreach (var block in topLevel)
        {
            // Skips a block that starts inside text already consumed, for example when a previous
            // block was extended over trailing attribute groups.
            if (block.Span.Start < cursor)
            {
                continue;
            }

            if (block.Span.Start > cursor)
            {
                // For "a\n\n[x]: /u\n\nb", paragraph "a" ends at index 0 and "b" starts at 12, so
                // the gap is source[1..12], which trims to the raw block "[x]: /u".
                AppendRawGap(
                    destination,
                    originalSource[cursor..block.Span.Start]);
            }

            // Code blocks keep their own span, capped at the last index so Substring stays in
            // range. Other blocks are extended over attribute groups that follow them.
            var blockEnd = block is CodeBlock
                ? Math.Min(block.Span.End, originalSource.Length - 1)
                : ExtendThroughTrailingAttributes(originalSource, block.Span.End);
            var blockSource = originalSource.Substring(
                block.Span.Start,
                blockEnd - block.Span.Start + 1);
            AppendBlock(
                destination,
                block,
                originalSource,
                blockSource,
                tableIsNested: false);

            // Max keeps the cursor from moving backwards.
            cursor = Math.Max(cursor, blockEnd + 1);
        }

        // Text after the last block, such as trailing definitions or footnotes, becomes a final
        // raw block.
        if (cursor < originalSource.Length)
        {
            AppendRawGap(destination, originalSource[cursor..]);
        }
    }

    /// <summary>
    /// Builds children of a quote or list item. Each child is sliced from the full source by its
    /// absolute span. Tables reached this way are nested, which sends them to raw source.
    /// </summary>
    private static void AppendBlocks(
        BlockCollection destination,
        ContainerBlock source,
        string originalSource)
    {
        foreach (var block in source)
        {
            var blockSource = SliceSource(originalSource, block);
            if (block is LinkReferenceDefinitionGroup) continue;
            AppendBlock(destination, block, originalSource, blockSource, tableIsNested: true);
        }
    }

    /// <summary>
    /// Checks for raw source before anything else, so a container with any unsupported descendant
    /// becomes a single raw block rather than a partial structure. A list item's children are added
    /// directly to the destination, and unknown block types become raw blocks.
    /// </summary>
    private static void AppendBlock(
        BlockCollection destination,
        Markdig.Syntax.Block block,
        string originalSource,
        string blockSource,
        bool tableIsNested)
    {
        if (RequiresRawSourceBlock(block, blockSource, tableIsNested))
        {
            destination.Add(CreateRawMarkdownBlock(blockSource));
            return;
        }

        switch (block)
        {
            case HeadingBlock heading:
                destination.Add(CreateHeading(heading));
                break;
            case ParagraphBlock paragraph:
                destination.Add(CreateParagraph(paragraph));
                break;
            case ThematicBreakBlock:
                destination.Add(CreateThematicBreak());
                break;
            case CodeBlock code:
                destination.Add(CreateCodeBlock(code));
                break;
            case Markdig.Extensions.Tables.Table table:
                destination.Add(CreateTable(table, blockSource));
                break;
            case QuoteBlock quote:
                destination.Add(CreateQuote(quote, originalSource));
                break;
            case ListBlock list:
                destination.Add(CreateList(list, originalSource));
                break;
            case ListItemBlock item:
                AppendBlocks(destination, item, originalSource);
                break;
            default:
                destination.Add(CreateRawMarkdownBlock(blockSource));
                break;
        }
    }

    /// <summary>
    /// Rejects negative or inverted spans and spans that start beyond the text, so the slicing in
    /// AppendRootBlocks stays in range.
    /// </summary>
    private static bool HasUsableSpan(MarkdownObject item, string source) =>
        item.Span.Start >= 0 &&
        item.Span.End >= item.Span.Start &&
        item.Span.Start < source.Length;

    /// <summary>
    /// Starting at the block's last character, repeatedly absorbs the next attribute group if only
    /// whitespace with at most one newline separates it. For "# Title\n{#intro}", the heading ends
    /// at 6, the group spans 8..15, the gap is "\n", so 15 is returned. With a blank line between
    /// them, the group is not absorbed.
    /// </summary>
    private static int ExtendThroughTrailingAttributes(
        string source,
        int blockEnd)
    {
        var position = Math.Min(blockEnd, source.Length - 1);
        while (position + 1 < source.Length)
        {
            // Regex.Match searches forward from this point, so the first match may lie well ahead;
            // the gap check below rejects it when other text comes first.
            var match = AttributeSyntax.Match(source, position + 1);
            if (!match.Success)
            {
                break;
            }

            var gap = source[(position + 1)..match.Index];
            if (gap.Any(character => !char.IsWhiteSpace(character)))
            {
                break;
            }

            // A gap containing a blank line separates the group from the block.
            if (NormalizeNewLines(gap).Count(character => character == '\n') > 1)
            {
                break;
            }

            position = match.Index + match.Length - 1;
        }

        return position;
    }

    /// <summary>
    /// Only line breaks are trimmed, so leading spaces of the first line, which can matter in
    /// Markdown, are kept. Gaps that are only whitespace are dropped.
    /// </summary>
    private static void AppendRawGap(BlockCollection destination, string gap)
    {
        var trimmed = gap.Trim('\r', '\n');
        if (!string.IsNullOrWhiteSpace(trimmed)) destination.Add(CreateRawMarkdownBlock(trimmed));
    }

    /// <summary>
    /// Decides whether a block must be shown as raw source. Any block other than a code block whose
    /// text contains attribute syntax or a reference-definition line goes raw as a whole.
    /// Containers go raw when any child does, and types without a case of their own go raw.
    /// </summary>
    private static bool RequiresRawSourceBlock(
        Markdig.Syntax.Block block,
        string source,
        bool tableIsNested)
    {
        if (block is not CodeBlock && (AttributeSyntax.IsMatch(source) ||
                                       ContainsReferenceDefinition(source)))
        {
            return true;
        }

        return block switch
        {
            HtmlBlock or YamlFrontMatterBlock => true,
            Markdig.Extensions.Tables.Table table => tableIsNested ||
                                                     !CanRenderEditableTable(table, source),
            LinkReferenceDefinitionGroup => ContainsReferenceDefinition(source),
            HeadingBlock heading => ContainsUnsupportedInline(heading.Inline),
            ParagraphBlock paragraph => ContainsUnsupportedInline(paragraph.Inline),
            ThematicBreakBlock or CodeBlock => false,
            QuoteBlock quote => quote.Any(child => RequiresRawSourceBlock(
                child,
                SliceSource(source, child, quote.Span.Start),
                tableIsNested: true)),
            ListBlock list => list.Any(child => RequiresRawSourceBlock(
                child,
                SliceSource(source, child, list.Span.Start),
                tableIsNested: true)),
            ListItemBlock item => item.Any(child => RequiresRawSourceBlock(
                child,
                SliceSource(source, child, item.Span.Start),
                tableIsNested: true)),
            _ => true
        };
    }

    /// <summary>
    /// Returns true at the first inline that visual mode cannot represent, searching inside links
    /// and supported emphasis. The accepted set matches AnalyzeInlines.
    /// </summary>
    private static bool ContainsUnsupportedInline(ContainerInline? container)
    {
        if (container is null) return false;
        for (var inline = container.FirstChild; inline is not null; inline = inline.NextSibling)
        {
            switch (inline)
            {
                case LiteralInline:
                case CodeInline:
                case HtmlEntityInline:
                case LineBreakInline:
                case TaskList:
                case AutolinkInline:
                    break;
                case FootnoteLink:
                case HtmlInline:
                    return true;
                case LinkInline { IsImage: true }:
                case LinkInline { Reference: not null }:
                    return true;
                case LinkInline link when ContainsUnsupportedInline(link):
                    return true;
                case LinkInline:
                    break;
                case EmphasisInline emphasis when !IsSupportedEmphasis(emphasis):
                    return true;
                case EmphasisInline emphasis when ContainsUnsupportedInline(emphasis):
                    return true;
                case EmphasisInline:
                    break;
                default:
                    return true;
            }
        }

        return false;
    }

    /// <summary>
    /// An editable table needs a delimiter row with at least two dash groups separated by '|' (a
    /// single-column "| --- |" fails the pattern), exactly one header row in first position, column
    /// definitions for every column, rows that hold only cells, no spanning cells, and cells
    /// holding only paragraphs with table-safe inlines.
    /// </summary>
    private static bool CanRenderEditableTable(
        Markdig.Extensions.Tables.Table table,
        string source)
    {
        if (!Regex.IsMatch(NormalizeNewLines(source), @"(?m)^[ \t]*\|?[ \t]*:?-+:?[ \t]*(?:\|[ \t]*:?-+:?[ \t]*)+\|?[ \t]*$", RegexOptions.CultureInvariant))
        {
            return false;
        }

        var rows = table.OfType<Markdig.Extensions.Tables.TableRow>().ToArray();
        // A table without rows, with a non-header first row, or with a second header row is not
        // editable.
        if (rows.Length == 0 || !rows[0].IsHeader || rows.Skip(1).Any(row => row.IsHeader)) return false;
        var columnCount = GetEditableTableColumnCount(table);
        // Every column needs a definition, because CreateTable reads its alignment from there.
        if (columnCount == 0 || table.ColumnDefinitions.Count < columnCount) return false;
        foreach (var row in rows)
        {
            var cells = row.OfType<Markdig.Extensions.Tables.TableCell>().ToArray();
            // A row child that is not a cell, or a row wider than the column count, makes the
            // table non-editable.
            if (cells.Length != row.Count || cells.Length > columnCount) return false;
            foreach (var cell in cells)
            {
                if (cell.ColumnSpan != 1 || cell.RowSpan != 1 ||
                    cell.Any(block => block is not ParagraphBlock paragraph ||
                                      ContainsUnsupportedTableInline(paragraph.Inline)))
                {
                    return false;
                }
            }
        }
        return true;
    }

    /// <summary>
    /// The widest row decides the column count, with each cell counting at least 1. Rows of 3 and 2
    /// cells give 3, and a table with no rows gives 0.
    /// </summary>
    private static int GetEditableTableColumnCount(
        Markdig.Extensions.Tables.Table table) => table
        .OfType<Markdig.Extensions.Tables.TableRow>()
        .Select(row => row.OfType<Markdig.Extensions.Tables.TableCell>()
            .Sum(cell => Math.Max(1, cell.ColumnSpan)))
        .DefaultIfEmpty(0)
        .Max();

    /// <summary>
    /// Table cells accept fewer inlines than paragraphs: code spans without '|', literals,
    /// entities, line breaks, autolinks, "&lt;br&gt;" tags, and links and supported emphasis whose
    /// contents also qualify. Task markers, images and other HTML make the cell unsupported.
    /// </summary>
    private static bool ContainsUnsupportedTableInline(ContainerInline? container)
    {
        if (container is null) return false;

        for (var inline = container.FirstChild; inline is not null; inline = inline.NextSibling)
        {
            switch (inline)
            {
                case CodeInline code when !code.Content.Contains('|'):
                case LiteralInline:
                case HtmlEntityInline:
                case LineBreakInline:
                case AutolinkInline:
                    break;
                case HtmlInline html when IsTableLineBreak(html.Tag):
                    break;
                case LinkInline link when !link.IsImage && link.Reference is null &&
                                          !ContainsUnsupportedTableInline(link):
                case EmphasisInline emphasis when IsSupportedEmphasis(emphasis) &&
                                                  !ContainsUnsupportedTableInline(emphasis):
                    break;
                default:
                    return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Accepts "&lt;br&gt;", "&lt;br/&gt;" and "&lt;BR /&gt;" in any case; a tag with attributes,
    /// such as "&lt;br class=x&gt;", does not match.
    /// </summary>
    private static bool IsTableLineBreak(string? tag) => tag is not null &&
        Regex.IsMatch(tag, @"^<br\s*/?>$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Returns the item's text from a string that begins at sourceOffset in the original document.
    /// It gives an empty string when the text is empty, the span is invalid, or the item starts
    /// before the offset or past the end, and clips an overrunning end. For span 10..14, offset 8
    /// and a 5-character source, it returns characters 2..4.
    /// </summary>
    private static string SliceSource(
        string source,
        MarkdownObject item,
        int sourceOffset = 0)
    {
        if (string.IsNullOrEmpty(source) ||
            item.Span.Start < sourceOffset ||
            item.Span.End < item.Span.Start)
        {
            return string.Empty;
        }

        var localStart = item.Span.Start - sourceOffset;
        if (localStart < 0 || localStart >= source.Length) return string.Empty;

        var localEnd = Math.Min(item.Span.End - sourceOffset, source.Length - 1);
        return localEnd < localStart
            ? string.Empty
            : source.Substring(localStart, localEnd - localStart + 1);
    }

    /// <summary>
    /// Levels 1 and 2 are bold and deeper levels semibold. The top margin is 10 for level 1 and 18
    /// otherwise, and the bottom margin is 12 for levels 1–2 and 8 otherwise. Font size is not set
    /// here; ApplyZoomToBlocks sets it from the heading level.
    /// </summary>
    private static Paragraph CreateHeading(HeadingBlock heading)
    {
        var paragraph = new Paragraph
        {
            Tag = new MarkdownVisualElementMetadata(
                MarkdownVisualElementKind.Heading,
                heading.Level),
            FontWeight = heading.Level <= 2 ? FontWeights.Bold : FontWeights.SemiBold,
            Margin = new Thickness(0, heading.Level == 1 ? 10 : 18, 0, heading.Level <= 2 ? 12 : 8)
        };
        paragraph.SetResourceReference(TextElement.FontFamilyProperty, "FontFamily.Display");
        paragraph.SetResourceReference(TextElement.ForegroundProperty, "TextStrongBrush");
        AppendInlines(paragraph.Inlines, heading.Inline);
        return paragraph;
    }

    /// <summary>
    /// With a null source this yields the empty placeholder paragraph used by documents, list items
    /// and table cells.
    /// </summary>
    private static Paragraph CreateParagraph(LeafBlock? source)
    {
        var paragraph = new Paragraph
        {
            Tag = new MarkdownVisualElementMetadata(MarkdownVisualElementKind.Paragraph),
            Margin = new Thickness(0, 0, 0, 13),
            LineHeight = DocumentTypography.BodyLineHeight
        };
        AppendInlines(paragraph.Inlines, source?.Inline);
        return paragraph;
    }

    /// <summary>
    /// A thematic break is an empty paragraph drawn as a top border. Block line stacking makes the
    /// line height set by ApplyThematicBreakZoom control its vertical space, and any text typed
    /// into it is serialized as a paragraph after "---".
    /// </summary>
    internal static Paragraph CreateThematicBreak(double zoomScale = 1)
    {
        var paragraph = new Paragraph
        {
            Tag = new MarkdownVisualElementMetadata(MarkdownVisualElementKind.ThematicBreak),
            LineStackingStrategy = LineStackingStrategy.BlockLineHeight
        };
        paragraph.SetResourceReference(Block.BorderBrushProperty, "BorderBrush");
        ApplyThematicBreakZoom(paragraph, zoomScale);
        return paragraph;
    }

    /// <summary>
    /// Border thickness, top margin and line height all scale with zoom so the rule keeps its
    /// proportions.
    /// </summary>
    private static void ApplyThematicBreakZoom(Block block, double scale)
    {
        var baseline = DocumentTypography.ThematicBreakSpacing * scale;
        block.BorderThickness = new Thickness(0, DocumentTypography.ThematicBreakThickness * scale, 0, 0);
        block.Margin = new Thickness(0, baseline, 0, 0);
        block.LineHeight = baseline;
    }

    /// <summary>
    /// The fence info string is stored as the metadata Value so SerializeCodeBlock can rewrite the
    /// same fence. Highlighted runs come from CodeSyntaxPresenter, but serialization reads them
    /// back as plain concatenated text, so highlighting never reaches the output. The 23.04 line
    /// height matches the value ApplyZoomToBlocks uses at scale 1.
    /// </summary>
    private static Paragraph CreateCodeBlock(CodeBlock code)
    {
        var info = CodeSyntaxPresenter.GetFenceInfo(code);
        var paragraph = new Paragraph
        {
            Tag = new MarkdownVisualElementMetadata(MarkdownVisualElementKind.CodeBlock, Value: info),
            Margin = new Thickness(0, 4, 0, 18),
            Padding = new Thickness(12, 8, 12, 8),
            BorderThickness = new Thickness(1),
            FontSize = DocumentTypography.PresentedCodeFontSize,
            FontWeight = FontWeights.Normal,
            LineHeight = 23.04d
        };
        CodeSyntaxPresenter.AppendRuns(paragraph.Inlines, code.Lines.ToString(), info);
        paragraph.SetResourceReference(TextElement.FontFamilyProperty, "FontFamily.PresentedCode");
        paragraph.SetResourceReference(TextElement.ForegroundProperty, "CodeForegroundBrush");
        paragraph.SetResourceReference(TextElement.BackgroundProperty, "CodeSurfaceBrush");
        paragraph.SetResourceReference(Block.BorderBrushProperty, "CodeBorderBrush");
        return paragraph;
    }

    /// <summary>
    /// Builds a table whose column count is that of the widest row. Alignment is encoded as one
    /// character per column: 'L', 'C' or 'R', or 'N' when none is given. The table's original
    /// source is kept alongside, and every row is padded to the full width with empty cells.
    /// </summary>
    private static Table CreateTable(
        Markdig.Extensions.Tables.Table tableBlock,
        string originalSource)
    {
        var columnCount = GetEditableTableColumnCount(tableBlock);
        // For example, a delimiter row "| :-- | :-: | --: | --- |" yields "LCRN".
        var alignments = new string(tableBlock.ColumnDefinitions.Take(columnCount).Select(definition =>
            definition.Alignment switch
            {
                Markdig.Extensions.Tables.TableColumnAlign.Left => 'L',
                Markdig.Extensions.Tables.TableColumnAlign.Center => 'C',
                Markdig.Extensions.Tables.TableColumnAlign.Right => 'R',
                _ => 'N'
            }).ToArray());
        var tableMetadata = new MarkdownVisualElementMetadata(
            MarkdownVisualElementKind.Table,
            Value: alignments,
            OriginalSource: originalSource);
        var table = new Table
        {
            Tag = tableMetadata,
            CellSpacing = 0,
            BorderThickness = new Thickness(1),
            Margin = new Thickness(0, 5, 0, 20)
        };
        table.SetResourceReference(Block.BorderBrushProperty, "BorderBrush");
        AutomationProperties.SetName(table, "Markdown table");
        AutomationProperties.SetHelpText(table, "Editable Markdown table. Use Tab to move between cells.");
        for (var i = 0; i < columnCount; i++) table.Columns.Add(new TableColumn());

        var rows = new TableRowGroup();
        foreach (var sourceRow in tableBlock.OfType<Markdig.Extensions.Tables.TableRow>())
        {
            var row = new TableRow
            {
                Tag = new MarkdownVisualElementMetadata(sourceRow.IsHeader
                    ? MarkdownVisualElementKind.TableHeaderRow
                    : MarkdownVisualElementKind.TableRow)
            };
            var cells = sourceRow.OfType<Markdig.Extensions.Tables.TableCell>().ToArray();
            for (var c = 0; c < columnCount; c++)
            {
                row.Cells.Add(CreateTableCell(cells.ElementAtOrDefault(c), sourceRow.IsHeader, GetTableAlignment(tableBlock, c)));
            }
            rows.Rows.Add(row);
        }
        table.RowGroups.Add(rows);
        // The canonical Markdown is captured after the rows exist, letting SerializeTable return
        // the original source while the cells are unchanged.
        table.Tag = tableMetadata with
        {
            InitialCanonicalMarkdown = SerializeTableCanonical(table, tableMetadata)
        };
        return table;
    }

    /// <summary>
    /// Each source paragraph becomes a zero-margin paragraph aligned like its column, with
    /// "&lt;br&gt;" turned into hard breaks. A missing cell from a short row, or a cell without
    /// paragraphs, gets one empty paragraph, so every cell has a caret position and serializes to
    /// an empty string.
    /// </summary>
    private static TableCell CreateTableCell(
        Markdig.Extensions.Tables.TableCell? sourceCell,
        bool isHeader,
        TextAlignment alignment)
    {
        var tableCell = new TableCell
        {
            Tag = new MarkdownVisualElementMetadata(MarkdownVisualElementKind.TableCell),
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0, 0, 1, 1),
            FontWeight = isHeader ? FontWeights.SemiBold : FontWeights.Normal,
            Padding = new Thickness(10, 7, 10, 7)
        };
        tableCell.SetResourceReference(TableCell.BorderBrushProperty, "BorderBrush");
        if (isHeader) tableCell.SetResourceReference(TextElement.BackgroundProperty, "SurfaceBrushStrong");

        if (sourceCell is not null)
        {
            foreach (var block in sourceCell.OfType<ParagraphBlock>())
            {
                var paragraph = CreateParagraph(null);
                paragraph.Margin = new Thickness(0);
                paragraph.TextAlignment = alignment;
                AppendInlines(paragraph.Inlines, block.Inline, allowTableLineBreaks: true);
                tableCell.Blocks.Add(paragraph);
            }
        }
        if (tableCell.Blocks.Count == 0)
        {
            var paragraph = CreateParagraph(null);
            paragraph.Margin = new Thickness(0);
            paragraph.TextAlignment = alignment;
            tableCell.Blocks.Add(paragraph);
        }
        return tableCell;
    }

    private static TextAlignment GetTableAlignment(
        Markdig.Extensions.Tables.Table table,
        int columnIndex)
    {
        // Out-of-range columns and columns without alignment are left-aligned.
        if (columnIndex < 0 || columnIndex >= table.ColumnDefinitions.Count) return TextAlignment.Left;
        return table.ColumnDefinitions[columnIndex].Alignment switch
        {
            Markdig.Extensions.Tables.TableColumnAlign.Center => TextAlignment.Center,
            Markdig.Extensions.Tables.TableColumnAlign.Right => TextAlignment.Right,
            _ => TextAlignment.Left
        };
    }

    /// <summary>
    /// Puts the source text verbatim in a single run. Both the paragraph and the run are tagged as
    /// raw Markdown, so the text is written back unescaped, and a paragraph that ends up holding
    /// the run after an edit is still routed through SerializeRawMarkdownInlines.
    /// </summary>
    internal static Paragraph CreateRawMarkdownBlock(string source)
    {
        var sourceRun = new Run(source);
        MarkRawMarkdownSourceRun(sourceRun);
        var paragraph = new Paragraph(sourceRun)
        {
            Tag = new MarkdownVisualElementMetadata(MarkdownVisualElementKind.RawMarkdownBlock),
            ToolTip = "Editable Markdown source block",
            Margin = new Thickness(0, 4, 0, 18),
            Padding = new Thickness(14, 10, 14, 10),
            BorderThickness = new Thickness(2, 0, 0, 0),
            LineHeight = DocumentTypography.BodyLineHeight
        };
        paragraph.SetResourceReference(TextElement.FontFamilyProperty, "FontFamily.Code");
        paragraph.SetResourceReference(TextElement.ForegroundProperty, "CodeForegroundBrush");
        paragraph.SetResourceReference(TextElement.BackgroundProperty, "SurfaceBrushStrong");
        paragraph.SetResourceReference(Block.BorderBrushProperty, "AccentBrush");
        AutomationProperties.SetHelpText(
            paragraph,
            "This construct is shown as editable Markdown source so its exact syntax stays preserved.");
        return paragraph;
    }

    /// <summary>
    /// Accepts Markdown that parses, ignoring reference definitions, into exactly one pipe table.
    /// Line endings are normalized and blank lines trimmed first. Input with an extra block, e.g. a
    /// table followed by a paragraph, throws ArgumentException; a table that is not editable throws
    /// NotSupportedException.
    /// </summary>
    internal static Table CreateEditableMarkdownTable(string markdown)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(markdown);
        var source = NormalizeNewLines(markdown).Trim('\n');
        var blocks = Markdown.Parse(source, Pipeline)
            .Where(block => block is not LinkReferenceDefinitionGroup)
            .ToArray();
        if (blocks.Length != 1 || blocks[0] is not Markdig.Extensions.Tables.Table tableBlock)
        {
            throw new ArgumentException("The supplied Markdown must contain exactly one pipe table.", nameof(markdown));
        }

        var tableMarkdown = SliceSource(source, tableBlock);
        if (!CanRenderEditableTable(tableBlock, tableMarkdown))
        {
            throw new NotSupportedException("This table uses Markdown features that must remain source-shaped in Visual mode.");
        }

        return CreateTable(tableBlock, tableMarkdown);
    }

    /// <summary>
    /// Tagging a run makes ContainsRawMarkdownInline true for any paragraph that holds it, so that
    /// paragraph serializes as raw source.
    /// </summary>
    internal static void MarkRawMarkdownSourceRun(Run sourceRun)
    {
        ArgumentNullException.ThrowIfNull(sourceRun);
        sourceRun.Tag = new MarkdownVisualElementMetadata(MarkdownVisualElementKind.RawMarkdownBlock);
        sourceRun.ToolTip = "Editable Markdown source";
        AutomationProperties.SetHelpText(
            sourceRun,
            "This text is editable Markdown source so its exact syntax stays preserved.");
        sourceRun.SetResourceReference(TextElement.FontFamilyProperty, "FontFamily.Code");
    }

    /// <summary>
    /// Children are built through AppendBlocks, so any nested table inside the quote is a raw
    /// block. The BlockQuote tag makes serialization prefix every line with "&gt;".
    /// </summary>
    private static Section CreateQuote(
        QuoteBlock quote,
        string originalSource)
    {
        var section = new Section
        {
            Tag = new MarkdownVisualElementMetadata(MarkdownVisualElementKind.BlockQuote),
            BorderThickness = new Thickness(3, 0, 0, 0),
            Padding = new Thickness(14, 7, 12, 2),
            Margin = new Thickness(0, 3, 0, 17)
        };
        section.SetResourceReference(TextElement.ForegroundProperty, "TextSecondaryBrush");
        section.SetResourceReference(TextElement.BackgroundProperty, "SurfaceBrushAlt");
        section.SetResourceReference(Block.BorderBrushProperty, "AccentBrush");
        AppendBlocks(section.Blocks, quote, originalSource);
        return section;
    }

    /// <summary>
    /// The start number comes from the ordered marker with a floor of 1, so "7." starts at 7 and
    /// "0." at 1. Loose lists get 6 units of space under each item and tight lists 2, and an item
    /// without blocks gets an empty placeholder paragraph.
    /// </summary>
    private static List CreateList(
        ListBlock source,
        string originalSource)
    {
        var semanticKind = source.IsOrdered
            ? MarkdownVisualElementKind.NumberedList
            : MarkdownVisualElementKind.BulletedList;
        var startNumber = source.IsOrdered && int.TryParse(source.OrderedStart, out var parsedStart)
            ? Math.Max(1, parsedStart)
            : 1;
        var list = new List
        {
            Tag = new MarkdownVisualElementMetadata(
                semanticKind,
                StartNumber: startNumber),
            MarkerStyle = source.IsOrdered ? TextMarkerStyle.Decimal : TextMarkerStyle.Disc,
            StartIndex = startNumber,
            MarkerOffset = 12,
            Margin = new Thickness(0, 0, 0, 13)
        };

        foreach (var sourceItem in source.OfType<ListItemBlock>())
        {
            var taskState = FindTaskState(sourceItem);
            var item = new ListItem
            {
                Tag = taskState is null
                    ? new MarkdownVisualElementMetadata(MarkdownVisualElementKind.ListItem)
                    : new MarkdownVisualElementMetadata(
                        MarkdownVisualElementKind.TaskItem,
                        IsChecked: taskState.Value),
                Margin = new Thickness(0, 0, 0, source.IsLoose ? 6 : 2)
            };
            AppendBlocks(item.Blocks, sourceItem, originalSource);
            if (item.Blocks.Count == 0) item.Blocks.Add(CreateParagraph(null));
            list.ListItems.Add(item);
        }
        return list;
    }

    /// <summary>
    /// Looks only at the first paragraph of the item, skipping empty literals. It returns the first
    /// task marker's checked state and gives up at any other inline, so a marker later in the text
    /// does not make the item a task.
    /// </summary>
    private static bool? FindTaskState(ListItemBlock item)
    {
        for (var inline = item.OfType<ParagraphBlock>().FirstOrDefault()?.Inline?.FirstChild;
             inline is not null;
             inline = inline.NextSibling)
        {
            if (inline is TaskList task) return task.Checked;
            if (inline is not LiteralInline { Content.Length: 0 }) break;
        }
        return null;
    }

    /// <summary>
    /// Converts a Markdig inline tree into WPF inlines. Any inline without a case throws, so
    /// callers rely on the raw-source check having excluded such paragraphs. allowTableLineBreaks
    /// is passed through links and emphasis so a "&lt;br&gt;" nested inside them also becomes a
    /// break.
    /// </summary>
    private static void AppendInlines(
        InlineCollection destination,
        ContainerInline? source,
        bool allowTableLineBreaks = false)
    {
        if (source is null) return;
        for (var inline = source.FirstChild; inline is not null; inline = inline.NextSibling)
        {
            switch (inline)
            {
                case LiteralInline literal:
                    var text = literal.Content.ToString();
                    // The marker run already ends in a space, so one leading space of the
                    // following text is dropped. For "- [ ] buy", the literal " buy" becomes "buy"
                    // after the "☐ " run.
                    if (destination.LastInline is Run { Tag: MarkdownVisualElementMetadata
                            { Kind: MarkdownVisualElementKind.TaskMarker } } &&
                        text.StartsWith(' '))
                    {
                        text = text[1..];
                    }
                    destination.Add(new Run(text));
                    break;
                case HtmlEntityInline entity:
                    var decoded = entity.Transcoded.ToString();
                    // In table cells, a non-breaking space from "&nbsp;" becomes a plain space;
                    // EncodeTableEdgeSpaces turns edge spaces back into "&nbsp;" on output.
                    if (allowTableLineBreaks) decoded = decoded.Replace('\u00A0', ' ');
                    destination.Add(new Run(decoded));
                    break;
                case CodeInline code:
                    var codeRun = new Run(code.Content) { Tag = new MarkdownVisualElementMetadata(MarkdownVisualElementKind.InlineCode) };
                    StyleInlineCode(codeRun);
                    destination.Add(codeRun);
                    break;
                case LineBreakInline lineBreak:
                    destination.Add(new LineBreak
                    {
                        Tag = new MarkdownVisualElementMetadata(lineBreak.IsHard
                            ? MarkdownVisualElementKind.HardBreak
                            : MarkdownVisualElementKind.SoftBreak)
                    });
                    break;
                // Outside table cells, an HTML inline falls through to the default case, which
                // throws.
                case HtmlInline htmlInline when allowTableLineBreaks && IsTableLineBreak(htmlInline.Tag):
                    destination.Add(new LineBreak
                    {
                        Tag = new MarkdownVisualElementMetadata(MarkdownVisualElementKind.HardBreak)
                    });
                    break;
                case TaskList task:
                    // The glyph run is tagged TaskMarker with the checked state; SerializeInline
                    // strips the glyph prefix again, and SerializeList writes "[x] " or "[ ] "
                    // from the list item's metadata.
                    var box = new Run(task.Checked ? "☑ " : "☐ ")
                    {
                        Tag = new MarkdownVisualElementMetadata(
                            MarkdownVisualElementKind.TaskMarker,
                            IsChecked: task.Checked),
                        FontFamily = new FontFamily("Segoe UI Symbol")
                    };
                    box.SetResourceReference(TextElement.ForegroundProperty, task.Checked
                        ? "AccentBrightBrush"
                        : "TextMutedBrush");
                    destination.Add(box);
                    break;
                case AutolinkInline autolink:
                    var destinationUrl = autolink.IsEmail && !autolink.Url.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase)
                        ? "mailto:" + autolink.Url
                        : autolink.Url;
                    destination.Add(CreateLink(destinationUrl, null, new Run(autolink.Url)));
                    break;
                case LinkInline link:
                    var hyperlink = CreateLink(link.Url ?? string.Empty, link.Title, null);
                    AppendInlines(hyperlink.Inlines, link, allowTableLineBreaks);
                    destination.Add(hyperlink);
                    break;
                case EmphasisInline emphasis:
                    // '~' gives strikethrough, and otherwise two or more delimiters give strong;
                    // so "_x_" is emphasis and "__x__" is strong.
                    var kind = emphasis.DelimiterChar == '~'
                        ? MarkdownVisualElementKind.Strikethrough
                        : emphasis.DelimiterCount >= 2
                            ? MarkdownVisualElementKind.Strong
                            : MarkdownVisualElementKind.Emphasis;
                    var span = new Span
                    {
                        Tag = new MarkdownVisualElementMetadata(kind)
                    };
                    StyleEmphasis(span, kind);
                    AppendInlines(span.Inlines, emphasis, allowTableLineBreaks);
                    destination.Add(span);
                    break;
                default: throw new NotSupportedException("Visual mode cannot create a " + inline.GetType().Name + " inline.");
            }
        }
    }

    /// <summary>
    /// The metadata holds the URL and title used for serialization. The tooltip shows the title, or
    /// the URL when the title is blank.
    /// </summary>
    private static Hyperlink CreateLink(string url, string? title, Inline? child)
    {
        Hyperlink link = child is null
            ? new() { Tag = new MarkdownVisualElementMetadata(MarkdownVisualElementKind.Link, Value: url, Title: title), ToolTip = string.IsNullOrWhiteSpace(title) ? url : title }
            : new(child) { Tag = new MarkdownVisualElementMetadata(MarkdownVisualElementKind.Link, Value: url, Title: title), ToolTip = string.IsNullOrWhiteSpace(title) ? url : title };
        if (child is null)
        {
            link.Tag = new MarkdownVisualElementMetadata(MarkdownVisualElementKind.Link, Value: url, Title: title);
            link.ToolTip = string.IsNullOrWhiteSpace(title) ? url : title;
        }
        // A URL that Uri cannot parse leaves NavigateUri unset; serialization still uses the URL
        // from the metadata.
        if (Uri.TryCreate(url, UriKind.RelativeOrAbsolute, out var uri)) link.NavigateUri = uri;
        link.SetResourceReference(TextElement.ForegroundProperty, "AccentBrightBrush");
        return link;
    }

    /// <summary>
    /// An element not yet in a tree is sized from the body font size; otherwise from its current
    /// size. Either way it is multiplied by PresentedCodeFontScale, and RescaleInlineCode
    /// recomputes the size on zoom.
    /// </summary>
    internal static void StyleInlineCode(TextElement element)
    {
        var baseSize = element.Parent is null ? DocumentTypography.BodyFontSize : element.FontSize;
        element.SetResourceReference(TextElement.FontFamilyProperty, "FontFamily.PresentedCode");
        element.FontSize = baseSize * DocumentTypography.PresentedCodeFontScale;
        element.SetResourceReference(TextElement.ForegroundProperty, "CodeForegroundBrush");
        element.SetResourceReference(TextElement.BackgroundProperty, "CodeSurfaceBrush");
    }

    /// <summary>
    /// Kinds other than strong, emphasis and strikethrough leave the element unchanged.
    /// </summary>
    internal static void StyleEmphasis(Inline element, MarkdownVisualElementKind kind)
    {
        switch (kind)
        {
            case MarkdownVisualElementKind.Strong:
                element.FontWeight = FontWeights.Bold;
                break;
            case MarkdownVisualElementKind.Emphasis:
                element.FontStyle = FontStyles.Italic;
                break;
            case MarkdownVisualElementKind.Strikethrough:
                element.TextDecorations = TextDecorations.Strikethrough;
                break;
        }
    }

    private static string SerializeDocumentCore(FlowDocument document)
    {
        return SerializeBlocks(document.Blocks);
    }

    /// <summary>
    /// Blocks are separated by a blank line. Trailing whitespace is trimmed unless the last block
    /// is raw source, whose text, including trailing spaces, must stay exact.
    /// </summary>
    private static string SerializeBlocks(IEnumerable<Block> blocks)
    {
        var sourceBlocks = blocks.ToArray();
        var values = sourceBlocks.Select(SerializeBlock).ToArray();
        var markdown = string.Join("\n\n", values);
        return IsRawMarkdownSerializationBlock(sourceBlocks.LastOrDefault())
            ? markdown
            : markdown.TrimEnd();
    }

    private static bool IsRawMarkdownSerializationBlock(Block? block) =>
        block?.Tag is MarkdownVisualElementMetadata
        {
            Kind: MarkdownVisualElementKind.RawMarkdownBlock
        } ||
        (block is Paragraph paragraph &&
         ContainsRawMarkdownInline(paragraph.Inlines));

    /// <summary>
    /// Normalizes the block's tags before serializing, so untagged paragraphs and lists produced by
    /// editing serialize as plain paragraphs and lists instead of failing.
    /// </summary>
    internal static string SerializeBlockForBoundaryEdit(Block block)
    {
        ArgumentNullException.ThrowIfNull(block);
        NormalizeBlockSemantics(block);
        return SerializeBlock(block);
    }

    /// <summary>
    /// Chooses output by block type and metadata kind. For paragraphs, raw source anywhere in the
    /// inlines takes precedence over the paragraph's own kind. Untagged sections serialize as their
    /// children, and tables serialize only when tagged as a Table; anything else throws.
    /// </summary>
    private static string SerializeBlock(Block block)
    {
        var metadata = block.Tag as MarkdownVisualElementMetadata;
        switch (block)
        {
            case Paragraph paragraph:
                if (ContainsRawMarkdownInline(paragraph.Inlines))
                {
                    return SerializeRawMarkdownInlines(paragraph.Inlines);
                }

                if (metadata?.Kind == MarkdownVisualElementKind.ThematicBreak)
                {
                    // Text typed into a thematic-break paragraph becomes a paragraph after the
                    // rule, e.g. "---\n\nnote".
                    var calloutContent = SerializeInlines(paragraph.Inlines);
                    return calloutContent.Length > 0
                        ? "---\n\n" + EscapeBlockStarts(calloutContent)
                        : "---";
                }

                if (metadata?.Kind == MarkdownVisualElementKind.CodeBlock)
                {
                    return SerializeCodeBlock(SerializeInlinePlainText(paragraph.Inlines), metadata.Value);
                }

                if (metadata?.Kind == MarkdownVisualElementKind.RawMarkdownBlock)
                {
                    return SerializeRawMarkdownInlines(paragraph.Inlines);
                }

                if (metadata?.Kind == MarkdownVisualElementKind.BlockQuote)
                {
                    return PrefixQuote(EscapeBlockStarts(SerializeInlines(paragraph.Inlines)));
                }

                if (metadata?.Kind == MarkdownVisualElementKind.Heading)
                {
                    // The level is clamped to 1..6, so a level of 9 writes "######". TrimEnd turns
                    // an empty heading "# " into "#".
                    return
                        (new string('#', Math.Clamp(metadata.Level, 1, 6)) +
                         " " + SerializeInlines(paragraph.Inlines)).TrimEnd();
                }

                // Escaping line starts keeps paragraph text like "# x" from being read back as a
                // heading.
                return EscapeBlockStarts(SerializeInlines(paragraph.Inlines));
            case Section quote:
                if (metadata?.Kind == MarkdownVisualElementKind.BlockQuote)
                {
                    return PrefixQuote(SerializeBlocks(quote.Blocks));
                }
                return SerializeBlocks(quote.Blocks);
            case List list:
                return SerializeList(list, metadata);
            case Table table when metadata?.Kind == MarkdownVisualElementKind.Table:
                return SerializeTable(table, metadata);
            default:
                throw new NotSupportedException("Visual mode cannot serialize an unexpected " + block.GetType().Name + " block. Undo the unsupported edit; the document remains open and unsaved.");
        }
    }

    /// <summary>
    /// Builds one Markdown item per ListItem and joins them with single newlines. Continuation
    /// lines are indented by the width of the marker plus task prefix so they stay inside the item;
    /// for "10. [x] " that is 8 spaces.
    /// </summary>
    private static string SerializeList(
        List list,
        MarkdownVisualElementMetadata? metadata)
    {
        var ordered = metadata?.Kind is MarkdownVisualElementKind.NumberedList &&
                      list.MarkerStyle is not (TextMarkerStyle.Disc or TextMarkerStyle.Circle or
                          TextMarkerStyle.Square or TextMarkerStyle.Box);
        // A list is ordered if its metadata says so and no bullet marker style was applied, or its
        // marker style is any numbered or lettered style; letters and roman numerals are written
        // as decimal numbers.
        ordered = ordered || (list.MarkerStyle is TextMarkerStyle.Decimal or TextMarkerStyle.LowerLatin or
                   TextMarkerStyle.UpperLatin or TextMarkerStyle.LowerRoman or
                   TextMarkerStyle.UpperRoman);
        // Metadata start numbers above 0 win; otherwise StartIndex is used with a floor of 1.
        // Numbers count up per item, so a start of 9 gives "9. ", "10. ", "11. ".
        var number = metadata?.StartNumber > 0
            ? metadata.StartNumber
            : Math.Max(1, list.StartIndex);
        var values = new List<string>();
        foreach (var item in list.ListItems)
        {
            var itemMetadata = item.Tag as MarkdownVisualElementMetadata;
            var marker = ordered ? $"{number++}. " : "- ";
            var taskPrefix = itemMetadata?.Kind == MarkdownVisualElementKind.TaskItem
                ? itemMetadata.IsChecked ? "[x] " : "[ ] "
                : string.Empty;
            var body = NormalizeNewLines(SerializeBlocks(item.Blocks)).Split('\n');
            var indent = new string(' ', marker.Length + taskPrefix.Length);
            var builder = new StringBuilder(marker).Append(taskPrefix).Append(body[0]);
            for (var i = 1; i < body.Length; i++) builder.Append('\n').Append(indent).Append(body[i]);
            values.Add(builder.ToString().TrimEnd());
        }
        return string.Join("\n", values);
    }

    /// <summary>
    /// Returns the table's original source while its canonical serialization still equals the
    /// snapshot taken when the table was built, so alignment padding and escapes in the source
    /// survive unedited tables.
    /// </summary>
    private static string SerializeTable(
        Table table,
        MarkdownVisualElementMetadata metadata)
    {
        var canonical = SerializeTableCanonical(table, metadata);
        return metadata.OriginalSource is not null && metadata.InitialCanonicalMarkdown is not null &&
               string.Equals(canonical, metadata.InitialCanonicalMarkdown, StringComparison.Ordinal)
            ? metadata.OriginalSource
            : canonical;
    }

    /// <summary>
    /// Takes the first row tagged as a header, or row 0, writes it first, then the delimiter row,
    /// then the other rows in order. The width comes from table.Columns, and a table with no rows
    /// or no columns throws.
    /// </summary>
    private static string SerializeTableCanonical(
        Table table,
        MarkdownVisualElementMetadata metadata)
    {
        var rows = table.RowGroups.SelectMany(group => group.Rows).ToArray();
        var columnCount = table.Columns.Count;
        if (rows.Length == 0 || columnCount == 0)
        {
            throw new NotSupportedException("A Markdown table must retain at least one header row and one column.");
        }

        var headerIndex = Array.FindIndex(
            rows,
            row => row.Tag is MarkdownVisualElementMetadata
            {
                Kind: MarkdownVisualElementKind.TableHeaderRow
            });
        if (headerIndex < 0) headerIndex = 0;

        var values = new List<string>
        {
            SerializeTableRow(rows[headerIndex], columnCount),
            SerializeTableDelimiter(metadata.Value, columnCount)
        };
        for (var i = 0; i < rows.Length; i++)
        {
            if (i != headerIndex) values.Add(SerializeTableRow(rows[i], columnCount));
        }
        return string.Join("\n", values);
    }

    /// <summary>
    /// Short rows are padded with empty cells, e.g. cells "a" and "b" in three columns give "| a |
    /// b |  |". Wider rows and merged cells throw.
    /// </summary>
    private static string SerializeTableRow(TableRow row, int columnCount)
    {
        var cells = row.Cells.ToArray();
        if (cells.Length > columnCount || cells.Any(cell => cell.ColumnSpan != 1 || cell.RowSpan != 1))
        {
            throw new NotSupportedException("Merged or structurally expanded table cells cannot be converted to pipe-table Markdown safely.");
        }

        var values = new string[columnCount];
        for (var i = 0; i < columnCount; i++)
        {
            values[i] = i < cells.Length ? SerializeTableCell(cells[i]) : string.Empty;
        }
        return "| " + string.Join(" | ", values) + " |";
    }

    /// <summary>
    /// Paragraphs are serialized as inline Markdown and joined by a blank line, and every newline
    /// becomes "&lt;br&gt;" so the cell stays on one line; two paragraphs "a" and "b" give
    /// "a&lt;br&gt;&lt;br&gt;b". Pipes are escaped next, then edge spaces are encoded.
    /// </summary>
    private static string SerializeTableCell(TableCell cell)
    {
        var paragraphs = new List<string>();
        foreach (var block in cell.Blocks)
        {
            if (block is not Paragraph paragraph)
            {
                throw new NotSupportedException("A " + block.GetType().Name + " inside a table cell cannot be converted to pipe-table Markdown safely.");
            }
            // Pipes in code spans are rejected here because the pipe escaping below would insert
            // backslashes into the code text.
            if (ContainsInlineCodePipe(paragraph.Inlines))
            {
                throw new NotSupportedException("An inline-code pipe inside a Visual table cell cannot be converted safely. Undo that edit or use Source mode for this table.");
            }
            paragraphs.Add(SerializeInlines(paragraph.Inlines));
        }

        var content = EscapeUnescapedTablePipes(
            NormalizeNewLines(string.Join("\n\n", paragraphs))
                .Replace("\n", "<br>", StringComparison.Ordinal));
        return EncodeTableEdgeSpaces(content);
    }

    /// <summary>
    /// Replaces each leading and trailing space with "&amp;nbsp;" so the spaces survive the
    /// trimming of pipe-table cells; "  x " becomes "&amp;nbsp;&amp;nbsp;x&amp;nbsp;", and
    /// all-space text becomes only entities. AppendInlines turns those entities back into spaces
    /// inside cells.
    /// </summary>
    private static string EncodeTableEdgeSpaces(string value)
    {
        var start = 0;
        while (start < value.Length && value[start] == ' ') start++;
        var end = value.Length;
        while (end > start && value[end - 1] == ' ') end--;
        if (start == 0 && end == value.Length) return value;

        return string.Concat(
            string.Concat(Enumerable.Repeat("&nbsp;", start)),
            value.Substring(start, end - start),
            string.Concat(Enumerable.Repeat("&nbsp;", value.Length - end)));
    }

    /// <summary>
    /// Searches spans recursively for inline-code runs or spans whose text contains '|'.
    /// </summary>
    private static bool ContainsInlineCodePipe(IEnumerable<Inline> inlines)
    {
        foreach (var inline in inlines)
        {
            if (inline.Tag is MarkdownVisualElementMetadata { Kind: MarkdownVisualElementKind.InlineCode })
            {
                var text = inline is Run run
                    ? run.Text
                    : inline is Span span
                        ? SerializeInlinePlainText(span.Inlines)
                        : string.Empty;
                if (text.Contains('|')) return true;
            }

            if (inline is Span childSpan && ContainsInlineCodePipe(childSpan.Inlines)) return true;
        }
        return false;
    }

    /// <summary>
    /// Alignment codes come from the table's metadata; missing or extra columns get "---". Codes
    /// "LR" over three columns give "| :--- | ---: | --- |".
    /// </summary>
    private static string SerializeTableDelimiter(string alignments, int columnCount)
    {
        var values = new string[columnCount];
        for (var i = 0; i < columnCount; i++)
        {
            values[i] = i < alignments?.Length
                ? alignments[i] switch { 'L' => ":---", 'C' => ":---:", 'R' => "---:", _ => "---" }
                : "---";
        }
        return "| " + string.Join(" | ", values) + " |";
    }

    /// <summary>
    /// Counts the backslashes immediately before each pipe; a pipe after an even count, zero
    /// included, is unescaped and gets a backslash. "a|b" becomes "a\|b", "a\|b" is unchanged, and
    /// "a\\|b" becomes "a\\\|b".
    /// </summary>
    private static string EscapeUnescapedTablePipes(string value)
    {
        var builder = new StringBuilder(value.Length);
        var backslashes = 0;
        foreach (var character in value)
        {
            if (character == '|' && backslashes % 2 == 0) builder.Append('\\');
            builder.Append(character);
            backslashes = character == '\\' ? backslashes + 1 : 0;
        }
        return builder.ToString();
    }

    /// <summary>
    /// Merges neighbouring inlines that use the same emphasis delimiter into one delimited run, so
    /// two adjacent bold runs "a" and "b" give "**ab**" rather than "**a****b**". A delimiter equal
    /// to the enclosing one is dropped, so locally bold text inside a strong span does not reopen
    /// "**".
    /// </summary>
    private static string SerializeInlines(
        IEnumerable<Inline> inlines,
        string? enclosingDelimiter = null)
    {
        var result = new StringBuilder();
        string? active = null;
        foreach (var inline in inlines)
        {
            string? delimiter = EmphasisDelimiter(inline);
            var serialized = delimiter is null
                ? SerializeInline(inline)
                : inline is Span span
                    ? SerializeInlines(span.Inlines, delimiter)
                    : EscapeInlineText(((Run)inline).Text);
            // Empty pieces are skipped so they neither open nor close a delimiter.
            if (serialized.Length == 0) continue;

            if (delimiter == enclosingDelimiter) delimiter = null;

            // When the delimiter changes, the previous one is closed and the new one opened;
            // Equals treats two nulls as equal.
            if (!Equals(active, delimiter))
            {
                result.Append(active);
                result.Append(delimiter);
                active = delimiter;
            }
            result.Append(serialized);
        }
        result.Append(active);
        return result.ToString();
    }

    /// <summary>
    /// Metadata decides first; a tagged inline of any other kind gets no delimiter, even if it has
    /// local formatting. Untagged runs and spans other than hyperlinks are read by local weight
    /// (600 or more is bold) and italic style. Text with decorations, or both bold and italic,
    /// returns null, so SerializeInline nests the delimiters through ApplyLocalFormatting instead.
    /// </summary>
    private static string? EmphasisDelimiter(Inline inline)
    {
        if (inline.Tag is MarkdownVisualElementMetadata metadata)
        {
            return metadata.Kind switch
            {
                MarkdownVisualElementKind.Strong => "**",
                MarkdownVisualElementKind.Emphasis => "*",
                MarkdownVisualElementKind.Strikethrough => "~~",
                _ => null
            };
        }

        if (inline is not (Span or Run) || inline is Hyperlink) return null;

        var bold = inline.ReadLocalValue(TextElement.FontWeightProperty) is FontWeight weight &&
                   weight.ToOpenTypeWeight() >= 600;
        var italic = inline.ReadLocalValue(TextElement.FontStyleProperty) is FontStyle style &&
                     style == FontStyles.Italic;
        if (inline.ReadLocalValue(Inline.TextDecorationsProperty) is TextDecorationCollection
            {
                Count: > 0
            } ||
            (bold && italic)) return null;
        if (bold) return "**";
        if (italic) return "*";
        return null;
    }

    /// <summary>
    /// Task-marker runs lose their glyph prefix, inline code is fenced, and plain runs are escaped
    /// before local formatting is applied. Hyperlinks take the URL from metadata before
    /// NavigateUri. Hard breaks become two spaces plus newline; soft or untagged breaks become a
    /// bare newline, which Markdown reads as a space.
    /// </summary>
    private static string SerializeInline(Inline inline)
    {
        var metadata = inline.Tag as MarkdownVisualElementMetadata;
        switch (inline)
        {
            case Run run:
                if (metadata?.Kind == MarkdownVisualElementKind.TaskMarker)
                {
                    var prefix = metadata.IsChecked ? "☑ " : "☐ ";
                    return EscapeInlineText(run.Text.StartsWith(prefix, StringComparison.Ordinal)
                        ? run.Text[prefix.Length..]
                        : run.Text);
                }
                if (metadata?.Kind == MarkdownVisualElementKind.InlineCode)
                {
                    return WrapInlineCode(run.Text);
                }
                return ApplyLocalFormatting(run, EscapeInlineText(run.Text));
            case Hyperlink hyperlink:
                var content = SerializeInlines(hyperlink.Inlines);
                var url = metadata?.Value ?? hyperlink.NavigateUri?.OriginalString ?? string.Empty;
                var title = string.IsNullOrEmpty(metadata?.Title)
                    ? string.Empty
                    : " \"" + EscapeLinkTitle(metadata.Title) + "\"";
                return $"[{content}]({EscapeLinkDestination(url)}{title})";
            case Span span:
                if (metadata?.Kind == MarkdownVisualElementKind.Strong)
                    return "**" + SerializeInlines(span.Inlines) + "**";
                if (metadata?.Kind == MarkdownVisualElementKind.Emphasis)
                    return "*" + SerializeInlines(span.Inlines) + "*";
                if (metadata?.Kind == MarkdownVisualElementKind.Strikethrough)
                    return "~~" + SerializeInlines(span.Inlines) + "~~";
                if (metadata?.Kind == MarkdownVisualElementKind.InlineCode)
                    return WrapInlineCode(SerializeInlinePlainText(span.Inlines));
                return ApplyLocalFormatting(span, SerializeInlines(span.Inlines));
            case LineBreak lineBreak:
                return metadata?.Kind == MarkdownVisualElementKind.HardBreak ? "  \n" : "\n";
            case InlineUIContainer or AnchoredBlock:
                throw new NotSupportedException("Embedded visual content cannot be converted to Markdown safely.");
            default:
                throw new NotSupportedException("Visual mode cannot serialize a " + inline.GetType().Name + " inline.");
        }
    }

    /// <summary>
    /// Concatenates text without escaping, for code blocks and code spans whose content must be
    /// literal; line breaks become "\n".
    /// </summary>
    private static string SerializeInlinePlainText(IEnumerable<Inline> inlines)
    {
        var result = new StringBuilder();
        foreach (var inline in inlines)
        {
            switch (inline)
            {
                case Run run:
                    result.Append(run.Text);
                    break;
                case Span span:
                    result.Append(SerializeInlinePlainText(span.Inlines));
                    break;
                case LineBreak:
                    result.Append('\n');
                    break;
                case InlineUIContainer or AnchoredBlock:
                    throw new NotSupportedException("Embedded visual content cannot be converted to Markdown safely.");
                default:
                    throw new NotSupportedException("Visual mode cannot serialize a " + inline.GetType().Name + " inline as plain text.");
            }
        }

        return result.ToString();
    }


    /// <summary>
    /// Writes run text as it stands, without escaping, so source syntax typed in a raw block stays
    /// syntax. Formatting applied inside the block is still wrapped in delimiters, link text goes
    /// through the escaping serializer, and every line break becomes a plain newline regardless of
    /// kind.
    /// </summary>
    private static string SerializeRawMarkdownInlines(IEnumerable<Inline> inlines)
    {
        var result = new StringBuilder();
        foreach (var inline in inlines)
        {
            var metadata = inline.Tag as MarkdownVisualElementMetadata;
            switch (inline)
            {
                case Run run:
                    if (metadata?.Kind == MarkdownVisualElementKind.InlineCode)
                    {
                        result.Append(WrapInlineCode(run.Text));
                    }
                    else
                    {
                        result.Append(ApplyLocalFormatting(run, run.Text));
                    }
                    break;
                case Hyperlink hyperlink:
                    var rawContent = SerializeInlines(hyperlink.Inlines);
                    var rawUrl = metadata?.Value ?? hyperlink.NavigateUri?.OriginalString ?? string.Empty;
                    var rawTitle = string.IsNullOrEmpty(metadata?.Title)
                        ? string.Empty
                        : " \"" + EscapeLinkTitle(metadata.Title) + "\"";
                    result.Append('[').Append(rawContent).Append("](")
                        .Append(EscapeLinkDestination(rawUrl)).Append(rawTitle).Append(')');
                    break;
                case Span span:
                    if (metadata?.Kind == MarkdownVisualElementKind.Strong)
                        result.Append("**").Append(SerializeRawMarkdownInlines(span.Inlines)).Append("**");
                    else if (metadata?.Kind == MarkdownVisualElementKind.Emphasis)
                        result.Append('*').Append(SerializeRawMarkdownInlines(span.Inlines)).Append('*');
                    else if (metadata?.Kind == MarkdownVisualElementKind.Strikethrough)
                        result.Append("~~").Append(SerializeRawMarkdownInlines(span.Inlines)).Append("~~");
                    else if (metadata?.Kind == MarkdownVisualElementKind.InlineCode)
                        result.Append(WrapInlineCode(SerializeInlinePlainText(span.Inlines)));
                    else
                        result.Append(ApplyLocalFormatting(span, SerializeRawMarkdownInlines(span.Inlines)));
                    break;
                case LineBreak:
                    result.Append('\n');
                    break;
                case InlineUIContainer or AnchoredBlock:
                    throw new NotSupportedException("Embedded visual content cannot be converted to Markdown safely.");
                default:
                    throw new NotSupportedException("Visual mode cannot serialize a " + inline.GetType().Name + " inline inside a Markdown source block.");
            }
        }

        return result.ToString();
    }

    /// <summary>
    /// Searches spans recursively for a run or span tagged as raw Markdown.
    /// </summary>
    private static bool ContainsRawMarkdownInline(IEnumerable<Inline> inlines)
    {
        foreach (var inline in inlines)
        {
            if (inline.Tag is MarkdownVisualElementMetadata
                {
                    Kind: MarkdownVisualElementKind.RawMarkdownBlock
                }) return true;
            if (inline is Span && ContainsRawMarkdownInline(((Span)inline).Inlines)) return true;
        }
        return false;
    }

    /// <summary>
    /// Strikethrough is innermost, then italic, then bold, so a bold, italic, struck "x" gives
    /// "***~~x~~***". Only local values count, and a semibold weight (600) counts as bold.
    /// </summary>
    private static string ApplyLocalFormatting(TextElement element, string text)
    {
        if (element.ReadLocalValue(Inline.TextDecorationsProperty) is TextDecorationCollection decorations &&
            decorations.Any(decoration => decoration.Location == TextDecorationLocation.Strikethrough))
        {
            text = "~~" + text + "~~";
        }

        if (element.ReadLocalValue(TextElement.FontStyleProperty) is FontStyle style && style == FontStyles.Italic)
            text = "*" + text + "*";
        if (element.ReadLocalValue(TextElement.FontWeightProperty) is FontWeight weight && weight.ToOpenTypeWeight() >= 600)
            text = "**" + text + "**";
        return text;
    }

    /// <summary>
    /// Uses backtick fences unless the info string contains a backtick, in which case it uses '~',
    /// since a backtick fence cannot carry backticks in its info string. The fence is one longer
    /// than the longest run of its character in the content, minimum 3, so content holding "````"
    /// gets a five-backtick fence.
    /// </summary>
    internal static string SerializeCodeBlock(string content, string? info)
    {
        var normalized = NormalizeNewLines(content);
        var fence = new string(info?.Trim().Contains('`') == true ? '~' : '`', Math.Max(3, LongestRun(normalized, info?.Trim().Contains('`') == true ? '~' : '`') + 1));
        return $"{fence}{info?.Trim()}\n{normalized}\n{fence}";
    }

    /// <summary>
    /// The fence is one backtick longer than the longest backtick run, minimum 1, so "a`b" becomes
    /// "``a`b``".
    /// </summary>
    internal static string WrapInlineCode(string content)
    {
        var normalized = NormalizeNewLines(content).Replace('\n', ' ');
        // Markdig folds line endings to spaces while parsing a code span.  A
        // line break therefore cannot survive Visual mode's raw Markdown serializer.
        var fence = new string('`', Math.Max(1, LongestRun(normalized, '`') + 1));
        // Padding is added when the content starts or ends with a backtick, or has a space at both
        // ends with other text inside, because the parser strips one space from each side of such
        // a span. "`x" becomes "`` `x ``", while all-space content is left unpadded.
        var spacing = normalized.StartsWith('`') || normalized.EndsWith('`') ||
                      (normalized.StartsWith(' ') && normalized.EndsWith(' ') && normalized.Any(c => c != ' '));
        return spacing ? $"{fence} {normalized} {fence}" : fence + normalized + fence;
    }

    internal static string EscapeInlineText(string text)
    {
        var result = new StringBuilder(text.Length);
        foreach (var character in text)
        {
            // Ampersands become "&amp;" so text like "&copy;" is not read back as an entity.
            if (character == '&') result.Append("&amp;");
            else
            {
                // These characters are backslash-escaped wherever they appear, e.g. "a*b" becomes
                // "a\*b"; markers that matter only at line start are handled by EscapeBlockStarts.
                if (character is '\\' or '`' or '*' or '_' or '[' or ']' or '<' or '>' or '|' or '~') result.Append('\\');
                result.Append(character);
            }
        }
        return result.ToString();
    }

    /// <summary>
    /// Inserts a backslash after the indentation of any line that looks like a heading, quote, list
    /// item, fence or dash rule. "# x" becomes "\# x" and "  - x" becomes "  \- x".
    /// </summary>
    private static string EscapeBlockStarts(string text)
    {
        var lines = NormalizeNewLines(text).Split('\n');
        for (var i = 0; i < lines.Length; i++)
        {
            var line = lines[i];
            var trimmed = line.TrimStart();
            var indentation = line.Length - trimmed.Length;
            if (Regex.IsMatch(trimmed, @"^(?:#{1,6}\s|>\s?|[-+*]\s|\d+[.)]\s|`{3,}|~{3,}|-{3,}\s*$)"))
                lines[i] = line.Insert(indentation, "\\");
        }
        return string.Join("\n", lines);
    }

    /// <summary>
    /// Destinations with whitespace or parentheses are wrapped in angle brackets with '&gt;'
    /// percent-encoded, e.g. "my file.md" becomes "&lt;my file.md&gt;". Others get backslashes
    /// doubled.
    /// </summary>
    internal static string EscapeLinkDestination(string value) => value.Any(
            character => char.IsWhiteSpace(character) || character is '(' or ')')
        ? "<" + value.Replace(">", "%3E", StringComparison.Ordinal) + ">"
        : value.Replace("\\", "\\\\", StringComparison.Ordinal)
            .Replace("(", "\\(", StringComparison.Ordinal).Replace(")", "\\)", StringComparison.Ordinal);

    /// <summary>
    /// Escapes backslashes and double quotes for use inside a double-quoted link title.
    /// </summary>
    private static string EscapeLinkTitle(string value) => value.Replace("\\", "\\\\", StringComparison.Ordinal)
        .Replace("\"", "\\\"", StringComparison.Ordinal);

    /// <summary>
    /// Empty lines become a bare "&gt;" so the quote is not broken; "a\n\nb" gives "&gt;
    /// a\n&gt;\n&gt; b".
    /// </summary>
    private static string PrefixQuote(string value) => string.Join(
        "\n",
        NormalizeNewLines(value).Split('\n').Select(line => line.Length == 0 ? ">" : "> " + line));

    /// <summary>
    /// Sets sizes by block kind: headings from their level, thematic breaks through their border
    /// geometry, code and raw blocks from their own base sizes. Other blocks get only a line height
    /// and inherit the document font size. Inline code in each paragraph is then rescaled, and the
    /// method recurses into sections, list items and table cells.
    /// </summary>
    private static void ApplyZoomToBlocks(IEnumerable<Block> blocks, double scale)
    {
        foreach (var block in blocks)
        {
            if (block.Tag is MarkdownVisualElementMetadata { Kind: MarkdownVisualElementKind.Heading } heading)
            {
                block.FontSize = DocumentTypography.HeadingFontSize(heading.Level) * scale;
                block.LineHeight = DocumentTypography.HeadingLineHeight(heading.Level) * scale;
            }
            else if (block.Tag is MarkdownVisualElementMetadata
                     {
                         Kind: MarkdownVisualElementKind.ThematicBreak
                     })
            {
                ApplyThematicBreakZoom(block, scale);
            }
            else if (block.Tag is MarkdownVisualElementMetadata { Kind: MarkdownVisualElementKind.CodeBlock })
            {
                block.FontSize = DocumentTypography.PresentedCodeFontSize * scale;
                block.LineHeight = 23.04d * scale;
            }
            else if (block.Tag is MarkdownVisualElementMetadata
                     { Kind: MarkdownVisualElementKind.RawMarkdownBlock })
            {
                block.FontSize = DocumentTypography.BodyFontSize * scale;
                block.LineHeight = DocumentTypography.BodyLineHeight * scale;
            }
            else
            {
                block.LineHeight = DocumentTypography.BodyLineHeight * scale;
            }

            // FontSize here is the paragraph's effective value, inherited or local, so inline code
            // follows the size just set on this paragraph or the document.
            if (block is Paragraph paragraph)
                RescaleInlineCode(paragraph.Inlines, paragraph.FontSize);

            switch (block)
            {
                case Section section:
                    ApplyZoomToBlocks(section.Blocks, scale);
                    break;
                case List list:
                    foreach (var item in list.ListItems) ApplyZoomToBlocks(item.Blocks, scale);
                    break;
                case Table table:
                    foreach (var rowGroup in table.RowGroups)
                    foreach (var row in rowGroup.Rows)
                    foreach (var cell in row.Cells) ApplyZoomToBlocks(cell.Blocks, scale);
                    break;
            }
        }
    }

    /// <summary>
    /// Sets code inlines to the containing size times PresentedCodeFontScale. Inlines nested inside
    /// a code span use that reduced size as their own base.
    /// </summary>
    internal static void RescaleInlineCode(IEnumerable<Inline> inlines, double containingFontSize)
    {
        foreach (var inline in inlines)
        {
            var resolvedFontSize = containingFontSize;
            if (inline.Tag is MarkdownVisualElementMetadata { Kind: MarkdownVisualElementKind.InlineCode })
            {
                resolvedFontSize = containingFontSize * DocumentTypography.PresentedCodeFontScale;
                inline.FontSize = resolvedFontSize;
            }

            if (inline is Span childSpan)
                RescaleInlineCode(childSpan.Inlines, resolvedFontSize);
        }
    }

    /// <summary>
    /// Finite values are clamped to 0.5..2; NaN and infinities become 1.
    /// </summary>
    private static double ClampZoom(double scale) =>
        double.IsFinite(scale) ? Math.Clamp(scale, MinimumZoomScale, MaximumZoomScale) : 1d;

    /// <summary>
    /// Length of the longest unbroken run of the character; "a``b```" with '`' gives 3.
    /// </summary>
    private static int LongestRun(string value, char character)
    {
        var longest = 0; var current = 0;
        foreach (var candidate in value) { current = candidate == character ? current + 1 : 0; longest = Math.Max(longest, current); }
        return longest;
    }

    /// <summary>
    /// "\r\n" is replaced first so a Windows line ending becomes a single "\n" before any lone "\r"
    /// is converted.
    /// </summary>
    private static string NormalizeNewLines(string value) =>
        value.Replace("\r\n", "\n", StringComparison.Ordinal).Replace('\r', '\n');

    private static (int Line, int Column) GetLineAndColumn(string source, int position)
    {
        var line = 1; var column = 1;
        for (var i = 0; i < Math.Min(position, source.Length); i++)
            if (source[i] == '\n') { line++; column = 1; }
            else column++;
        return (line, column);
    }

    /// <summary>
    /// Strips "Block" and "Inline" from a type name, splits camel case and lowercases it;
    /// "CustomContainerInline" gives "custom container".
    /// </summary>
    private static string FriendlyConstructName(string typeName) =>
        Regex.Replace(typeName.Replace("Block", string.Empty, StringComparison.Ordinal)
            .Replace("Inline", string.Empty, StringComparison.Ordinal), "([a-z])([A-Z])", "$1 $2").ToLowerInvariant();
    private static string UppercaseFirst(string value) =>
        value.Length == 0 ? value : char.ToUpperInvariant(value[0]) + value[1..];
    /// <summary>
    /// Matches a whole line with up to three leading spaces, "[label]:", a bare or angle-bracketed
    /// destination, and an optional title in double quotes, single quotes or parentheses. "[docs]:
    /// /guide \"Guide\"" matches, but "[docs]: /guide extra" does not.
    /// </summary>
    private static bool ContainsReferenceDefinition(string source) =>
        Regex.IsMatch(source, @"(?m)^[ ]{0,3}\[[^\]\r\n]+\]:[ \t]*(?:\S+|<[^>]+>)(?:[ \t]+(?:\""[^\""\r\n]*\""|'[^'\r\n]*'|\([^\)\r\n]*\)))?[ \t]*$", RegexOptions.CultureInvariant);
}
