/*
 * Applies Markdown-style structure to the FlowDocument of a WPF RichTextBox by editing its blocks
 * and inlines in place. It covers headings, inline code, links, block quotes, lists, tasks, code
 * blocks, raw Markdown blocks, tables and thematic breaks, and it also handles plain-text paste
 * and the Enter, Backspace and Delete keys at block edges. Each element it creates or restyles
 * carries a MarkdownVisualElementMetadata in its Tag, which is the shared state the rest of the
 * document model reads back. Most edits run inside BeginChange/EndChange or DeclareChangeBlock, so
 * each one is a single undo step. Multi-paragraph commands first pass SelectedSiblingParagraphs
 * and then MarkdownSelectionFormatting.Isolate before they move any blocks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using CalleVia.Models;

namespace CalleVia.Services;

/// <summary>
/// Holds no state of its own. Every method works on the editor, block or inlines it is given, and
/// sizes come from the document's current font size through GetZoomScale.
/// </summary>
public static class MarkdownVisualFormatting
{
    /// <summary>
    /// Inserts plain pasted text while preserving the formatting of the selected run.
    /// </summary>
    public static void InsertPlainText(RichTextBox editor, string text)
    {
        ArgumentNullException.ThrowIfNull(editor);
        // Converts CRLF and lone CR to LF first, so the split below sees each line ending once.
        // For example, "a\r\nb\rc" becomes "a\nb\nc", which gives three lines. Null text inserts
        // nothing, but a non-empty selection is still cleared.
        var plainText = (text ?? string.Empty)
            .Replace("\r\n", "\n", StringComparison.Ordinal)
            .Replace('\r', '\n');

        var selection = editor.Selection;
        // The selected paragraphs and their formatting are read before the selection is deleted,
        // because deleting can remove the wrappers whose bold, italic, strikethrough or code
        // formatting should carry over to the pasted text.
        var selectedStartParagraph = selection.Start.Paragraph;
        var selectedEndParagraph = selection.End.Paragraph;
        // Only inlines that cover the whole range from start to end count. A selection that is
        // only partly bold therefore does not make the paste bold.
        var originalFormatting = CaptureInlineFormatting(selection.Start, selection.End);

        // Groups the deletion, the inserted runs and breaks, and the optional wrapping span into
        // one undo unit. The finally block closes the unit even if a step throws.
        editor.BeginChange();
        try
        {
            if (!selection.IsEmpty)
                selection.Text = string.Empty;

            var insertionPoint = editor.Selection.Start.GetInsertionPosition(LogicalDirection.Forward);
            // A pointer with backward direction stays before content that is inserted at its
            // position, so insertionStart keeps marking the start of the paste while runs are
            // added after it.
            var insertionStart = insertionPoint.GetPositionAtOffset(0, LogicalDirection.Backward)!;
            var writePoint = insertionPoint;
            // Each non-empty line becomes a Run, and each line boundary becomes a LineBreak tagged
            // HardBreak. For example, "a\n\nb" splits into ["a", "", "b"] and produces Run a,
            // break, break, Run b. A trailing newline leaves a final empty piece, so the paste
            // ends with a break.
            var lines = plainText.Split('\n');
            for (var index = 0; index < lines.Length; index++)
            {
                if (lines[index].Length > 0)
                {
                    var run = new Run(lines[index], writePoint);
                    // Moves the write point past the new run so that the next run or break follows
                    // it rather than preceding it.
                    writePoint = run.ElementEnd.GetInsertionPosition(LogicalDirection.Forward);
                }

                if (index < lines.Length - 1)
                {
                    var lineBreak = new LineBreak(writePoint)
                    {
                        Tag = new MarkdownVisualElementMetadata(MarkdownVisualElementKind.HardBreak)
                    };
                    writePoint = lineBreak.ElementEnd.GetInsertionPosition(LogicalDirection.Forward);
                }
            }

            var insertionEnd = writePoint.GetPositionAtOffset(0, LogicalDirection.Backward)!;
            // Skipped when nothing was inserted, for example with empty text, because a Span needs
            // a non-empty range to wrap.
            if (insertionStart.CompareTo(insertionEnd) < 0)
            {
                // Reads the formatting that the insertion point already inherits from wrappers
                // that survived the deletion. Except keeps only what the original selection had
                // and the new text lacks. For example, if the selection was bold and italic and
                // the paste landed inside a surviving italic span, only bold is applied.
                var insertedFormatting = CaptureInlineFormatting(insertionStart, insertionStart);
                var requestedFormatting = originalFormatting.Except(insertedFormatting);
                if (!requestedFormatting.IsEmpty)
                {
                    var styledSpan = new Span(insertionStart, insertionEnd);
                    ApplyInlineFormatting(styledSpan, requestedFormatting);
                    // Moves the end past the new span, so the caret lands after the styled text
                    // and not inside it.
                    insertionEnd = styledSpan.ElementEnd.GetPositionAtOffset(0, LogicalDirection.Forward)!;
                }
            }

            // Deleting the selection can leave empty Spans and Runs behind in the affected
            // paragraphs. Paragraphs that were detached (null Parent) are skipped, and Distinct
            // stops a shared paragraph from being cleaned twice.
            foreach (var paragraph in new[] { selectedStartParagraph, selectedEndParagraph, insertionStart.Paragraph, insertionEnd.Paragraph }.Where(paragraph => paragraph?.Parent is not null).Distinct())
                RemoveEmptyInlineWrappers(paragraph!.Inlines);

            editor.CaretPosition = insertionEnd.GetInsertionPosition(LogicalDirection.Forward);
        }
        finally
        {
            editor.EndChange();
        }
    }

    /// <summary>
    /// Routes a non-empty selection to MarkdownSelectionFormatting.ApplyParagraphStyle. Otherwise
    /// it restyles only the paragraph that holds the caret, and it does nothing when the caret has
    /// no paragraph.
    /// </summary>
    public static void SetHeading(RichTextBox editor, int level)
    {
        ArgumentNullException.ThrowIfNull(editor);

        if (!editor.Selection.IsEmpty)
        {
            MarkdownSelectionFormatting.ApplyParagraphStyle(editor, level);
            return;
        }

        var paragraph = editor.CaretPosition.Paragraph;
        if (paragraph is not null)
            SetHeading(paragraph, level, editor.Document);
    }

    /// <summary>
    /// Any level outside 1 to 6, such as the 0 passed after a heading split, turns the paragraph
    /// back into a body paragraph. Levels 1 to 6 make it a heading of that level. Sizes are
    /// multiplied by the document's zoom scale.
    /// </summary>
    internal static void SetHeading(Paragraph paragraph, int level, FlowDocument document)
    {
        var zoomScale = GetZoomScale(document);
        if (level is < 1 or > 6)
        {
            // Inline code in a body paragraph is rescaled to the body size times the zoom. At a
            // zoom of 1.5, code is sized at 1.5 times BodyFontSize.
            var codeFontSize = DocumentTypography.BodyFontSize * zoomScale;
            paragraph.Tag = new MarkdownVisualElementMetadata(MarkdownVisualElementKind.Paragraph);
            // Clearing the local values, rather than setting body values, lets the paragraph
            // inherit the document's current font, weight and brush again.
            paragraph.ClearValue(TextElement.FontSizeProperty);
            paragraph.ClearValue(TextElement.FontWeightProperty);
            paragraph.ClearValue(TextElement.FontFamilyProperty);
            paragraph.ClearValue(TextElement.ForegroundProperty);
            paragraph.Margin = new Thickness(0, 0, 0, 13);
            paragraph.LineHeight = DocumentTypography.BodyLineHeight * zoomScale;
            MarkdownVisualDocumentService.RescaleInlineCode(paragraph.Inlines, codeFontSize);
            return;
        }

        paragraph.Tag = new MarkdownVisualElementMetadata(MarkdownVisualElementKind.Heading, Level: level);
        // The base size for the level is scaled by the zoom, so a heading keeps its proportion to
        // body text when the document font size changes.
        paragraph.FontSize = DocumentTypography.HeadingFontSize(level) * zoomScale;
        paragraph.LineHeight = DocumentTypography.HeadingLineHeight(level) * zoomScale;
        // Levels 1 and 2 are bold and levels 3 to 6 are semibold. The top margin is 10 for level 1
        // and 18 otherwise, and the bottom margin is 12 for levels 1 and 2 and 8 otherwise.
        paragraph.FontWeight = level <= 2 ? FontWeights.Bold : FontWeights.SemiBold;
        paragraph.Margin = new Thickness(0, level == 1 ? 10 : 18, 0, level <= 2 ? 12 : 8);
        // Resource references, not fixed values, let a theme change restyle existing headings
        // without walking the document.
        paragraph.SetResourceReference(TextElement.FontFamilyProperty, "FontFamily.Display");
        paragraph.SetResourceReference(TextElement.ForegroundProperty, "TextStrongBrush");
        // Code inside a heading is scaled to the heading's own font size, which was just set, so
        // it does not stay at body size.
        MarkdownVisualDocumentService.RescaleInlineCode(paragraph.Inlines, paragraph.FontSize);
    }

    /// <summary>
    /// Only adds inline code and never removes it. An empty selection inserts a code run with
    /// sample text and places the caret after it. A selection is wrapped in a tagged Span. Both
    /// paths are styled by MarkdownVisualDocumentService.StyleInlineCode.
    /// </summary>
    public static void ToggleInlineCode(RichTextBox editor)
    {
        ArgumentNullException.ThrowIfNull(editor);
        var selection = editor.Selection;
        if (selection.IsEmpty)
        {
            var insertion = selection.Start.GetInsertionPosition(LogicalDirection.Forward);
            // Returns without inserting when the caret position has no paragraph to hold a run.
            if (insertion.Paragraph is not { } paragraph)
                return;

            var run = new Run("code", insertion)
            {
                Tag = new MarkdownVisualElementMetadata(MarkdownVisualElementKind.InlineCode)
            };
            MarkdownVisualDocumentService.StyleInlineCode(run);
            editor.CaretPosition = run.ElementEnd;
            return;
        }

        var span = new Span(selection.Start, selection.End)
        {
            Tag = new MarkdownVisualElementMetadata(MarkdownVisualElementKind.InlineCode)
        };
        MarkdownVisualDocumentService.StyleInlineCode(span);
    }

    /// <summary>
    /// Returning false leaves Enter to the RichTextBox's default handling. Only headings, code
    /// blocks and paragraphs holding raw Markdown are handled here, and only when the selection
    /// stays within one paragraph.
    /// </summary>
    public static bool TryHandleParagraphBreak(RichTextBox editor)
    {
        ArgumentNullException.ThrowIfNull(editor);
        var paragraph = editor.CaretPosition.Paragraph;
        var metadata = paragraph?.Tag as MarkdownVisualElementMetadata;
        var rawMarkdownBlock = paragraph is not null && IsRawMarkdownBlock(paragraph);
        if (paragraph is null ||
            (!rawMarkdownBlock &&
             metadata?.Kind is not (MarkdownVisualElementKind.Heading or MarkdownVisualElementKind.CodeBlock)))
        {
            return false;
        }

        // A selection that spans several paragraphs is left to default handling, because deleting
        // it could merge block kinds.
        if (!editor.Selection.IsEmpty &&
            !ReferenceEquals(editor.Selection.Start.Paragraph, editor.Selection.End.Paragraph))
            return false;

        editor.BeginChange();
        try
        {
        if (!editor.Selection.IsEmpty)
            editor.Selection.Text = string.Empty;

        // The null-forgiving operator holds here because reaching this line without a raw block
        // means the metadata kind was Heading or CodeBlock. Raw blocks and code blocks keep Enter
        // within the same paragraph as a SoftBreak, so the block is not split in two.
        if (rawMarkdownBlock || metadata!.Kind == MarkdownVisualElementKind.CodeBlock)
        {
            var lineBreak = new LineBreak(editor.CaretPosition)
            {
                Tag = new MarkdownVisualElementMetadata(MarkdownVisualElementKind.SoftBreak)
            };
            editor.CaretPosition = lineBreak.ElementEnd.GetInsertionPosition(LogicalDirection.Forward);
            return true;
        }

        // A heading is split at the caret. The caret moves into the new paragraph, and the
        // selection is now empty, so SetHeading with 0 resets only that new paragraph to body
        // text.
        editor.CaretPosition = editor.CaretPosition.InsertParagraphBreak();
        SetHeading(editor, 0);
        return true;
        }
        finally
        {
            editor.EndChange();
        }
    }

    /// <summary>
    /// Handles Backspace at the very start of a paragraph, or Delete at its very end, when the two
    /// paragraphs joined by that key share a parent and at least one holds raw Markdown. Both are
    /// turned into Markdown source and merged into one raw source run, so the join happens in the
    /// text and not in the visual model.
    /// </summary>
    public static bool TryHandleRawSourceBoundaryDelete(RichTextBox editor, Key key)
    {
        ArgumentNullException.ThrowIfNull(editor);
        if (!editor.Selection.IsEmpty || key is not (Key.Back or Key.Delete))
            return false;

        var paragraph = editor.CaretPosition.Paragraph;
        if (paragraph is null)
            return false;

        // Both edges are compared as insertion positions, because the raw ContentStart and
        // ContentEnd may not be valid caret positions.
        var atStart = editor.CaretPosition.CompareTo(paragraph.ContentStart.GetInsertionPosition(LogicalDirection.Forward)) == 0;
        var atEnd = editor.CaretPosition.CompareTo(paragraph.ContentEnd.GetInsertionPosition(LogicalDirection.Backward)) == 0;
        if ((key == Key.Back && !atStart) || (key == Key.Delete && !atEnd))
            return false;

        // Backspace joins the previous block with this one, and Delete joins this one with the
        // next, so first is always the earlier block in the document.
        var adjacent = key == Key.Back ? paragraph.PreviousBlock : paragraph;
        var current = key == Key.Back ? paragraph : paragraph.NextBlock;
        if (adjacent is not Paragraph first ||
            current is not Paragraph second ||
            first.Parent != second.Parent ||
            !IsRawMarkdownBlock(first) && !IsRawMarkdownBlock(second))
        {
            return false;
        }

        var firstMarkdown = MarkdownVisualDocumentService.SerializeBlockForBoundaryEdit(first);
        var secondMarkdown = MarkdownVisualDocumentService.SerializeBlockForBoundaryEdit(second);
        // For example, "abc" and "def" combine to "abcdef", and the caret later lands at offset 3,
        // where the two blocks met.
        var combinedMarkdown = firstMarkdown + secondMarkdown;

        editor.BeginChange();
        try
        {
            editor.Selection.Select(first.ContentStart, second.ContentEnd);
            // Replacing the span of both paragraphs with a one-character text collapses them into
            // one paragraph that holds a Run. That Run then receives the combined Markdown.
            editor.Selection.Text = "\u2063";

            var replacement = editor.Selection.Start.Paragraph is { } paragraphForReplacement
                ? paragraphForReplacement.Inlines.OfType<Run>().FirstOrDefault()
                : null;
            // Throwing inside the try still runs EndChange. The change unit is closed even though
            // the merge was abandoned.
            if (replacement is null)
                throw new InvalidOperationException("The Markdown source boundary could not be merged safely.");

            replacement.Text = combinedMarkdown;
            MarkdownVisualDocumentService.MarkRawMarkdownSourceRun(replacement);
            // Within one plain Run, an offset counts characters, so the length of the first text
            // lands exactly at the join. The run's end is used when that offset is unavailable.
            editor.CaretPosition = replacement.ContentStart.GetPositionAtOffset(firstMarkdown.Length, LogicalDirection.Forward) ?? replacement.ContentEnd;
        }
        finally
        {
            editor.EndChange();
        }

        return true;
    }

    /// <summary>
    /// The URL is stored in the Tag and the tooltip in every case, but NavigateUri is set only when
    /// Uri.TryCreate accepts it as a relative or absolute URI. An empty selection inserts a
    /// hyperlink with sample text and places the caret after it. A selection is wrapped in place.
    /// </summary>
    public static void InsertLink(RichTextBox editor, string url)
    {
        ArgumentNullException.ThrowIfNull(editor);
        ArgumentException.ThrowIfNullOrWhiteSpace(url);

        var selection = editor.Selection;
        if (selection.IsEmpty)
        {
            var link = new Hyperlink(new Run("link text"), selection.Start)
            {
                Tag = new MarkdownVisualElementMetadata(MarkdownVisualElementKind.Link, Value: url),
                ToolTip = url
            };
            if (Uri.TryCreate(url, UriKind.RelativeOrAbsolute, out var uri))
                link.NavigateUri = uri;
            link.SetResourceReference(TextElement.ForegroundProperty, "AccentBrightBrush");
            editor.CaretPosition = link.ElementEnd;
            return;
        }

        var selectedLink = new Hyperlink(selection.Start, selection.End)
        {
            Tag = new MarkdownVisualElementMetadata(MarkdownVisualElementKind.Link, Value: url),
            ToolTip = url
        };
        if (Uri.TryCreate(url, UriKind.RelativeOrAbsolute, out var selectedUri))
            selectedLink.NavigateUri = selectedUri;
        selectedLink.SetResourceReference(TextElement.ForegroundProperty, "AccentBrightBrush");
    }

    /// <summary>
    /// With a selection, the selected sibling paragraphs are moved into or out of a quote Section.
    /// With only a caret, the enclosing quote Section is unwrapped, a paragraph-level quote is
    /// reverted, or the caret paragraph is wrapped in a new quote Section.
    /// </summary>
    public static void ToggleBlockQuote(RichTextBox editor)
    {
        ArgumentNullException.ThrowIfNull(editor);
        if (!editor.Selection.IsEmpty)
        {
            var selectedParagraphs = SelectedSiblingParagraphs(editor);
            if (selectedParagraphs.Count == 0)
                return;

            using var _ = editor.DeclareChangeBlock();
            var paragraphs = MarkdownSelectionFormatting.Isolate(editor, selectedParagraphs);
            var anchor = paragraphs[0];
            // Only the first paragraph's parent is tested. SelectedSiblingParagraphs has already
            // ensured that all selected paragraphs share that parent.
            if (anchor.Parent is Section existingQuote &&
                existingQuote.Tag is MarkdownVisualElementMetadata { Kind: MarkdownVisualElementKind.BlockQuote })
            {
                var quoteParent = GetParentBlocks(existingQuote)!;
                // Paragraphs after the selection inside the same quote move into a new trailing
                // quote, so the quote is split around the unquoted part. For example, a quote
                // holding A, B, C and D, with B and C selected, becomes quote A, then B, then C,
                // then quote D.
                var suffix = paragraphs[^1].NextBlock;
                if (suffix is not null)
                {
                    var trailingQuote = CreateQuoteSection();
                    quoteParent.InsertAfter(existingQuote, trailingQuote);
                    while (suffix is not null)
                    {
                        var following = suffix.NextBlock;
                        existingQuote.Blocks.Remove(suffix);
                        trailingQuote.Blocks.Add(suffix);
                        suffix = following;
                    }
                }

                // Each paragraph is inserted directly after the existing quote, so processing them
                // in reverse restores their original order. In the example, C is placed first and
                // B is then placed before it.
                foreach (var quotedParagraph in paragraphs.Reverse())
                {
                    existingQuote.Blocks.Remove(quotedParagraph);
                    quoteParent.InsertAfter(existingQuote, quotedParagraph);
                }

                // The existing quote is left empty when the selection began at its first
                // paragraph, and an empty quote is removed.
                if (existingQuote.Blocks.Count == 0)
                    quoteParent.Remove(existingQuote);
                MarkdownSelectionFormatting.SelectParagraphs(editor, paragraphs);
                return;
            }

            var anchorBlocks = anchor.SiblingBlocks;
            var quote = CreateQuoteSection();
            // The new quote takes the first paragraph's place. Because the selected paragraphs are
            // consecutive siblings, moving them in order keeps their sequence.
            anchorBlocks.InsertBefore(anchor, quote);
            foreach (var quotedParagraph in paragraphs)
            {
                anchorBlocks.Remove(quotedParagraph);
                quote.Blocks.Add(quotedParagraph);
            }
            MarkdownSelectionFormatting.SelectParagraphs(editor, paragraphs);
            return;
        }

        var paragraph = editor.CaretPosition.Paragraph;
        if (paragraph is null)
            return;
        // When the caret is inside any quote Section, the whole Section is unwrapped, including
        // paragraphs other than the caret's.
        if (FindQuoteSection(paragraph) is { } existing)
        {
            UnwrapQuote(existing);
            return;
        }

        if (paragraph.Tag is MarkdownVisualElementMetadata { Kind: MarkdownVisualElementKind.BlockQuote })
        {
            ToggleParagraphKind(editor, MarkdownVisualElementKind.BlockQuote);
            return;
        }

        var parentBlocks = GetParentBlocks(paragraph);
        if (parentBlocks is null)
            return;
        // The following block is read before the paragraph is removed, so the new quote can be
        // inserted at the same position. When there is no following block, the quote is appended.
        var next = paragraph.NextBlock;
        var singleQuote = CreateQuoteSection();
        parentBlocks.Remove(paragraph);
        singleQuote.Blocks.Add(paragraph);
        if (next is null)
            parentBlocks.Add(singleQuote);
        else
            parentBlocks.InsertBefore(next, singleQuote);
    }

    /// <summary>
    /// Returns an empty list whenever a structural edit would be unsafe for the selection. That
    /// includes zero or more than MaxParagraphs paragraphs, a parent that is not the document or a
    /// Section, anything inside a table or list item, paragraphs that are not consecutive siblings,
    /// raw Markdown, thematic breaks, and code blocks unless allowCode is set.
    /// </summary>
    private static IReadOnlyList<Paragraph> SelectedSiblingParagraphs(RichTextBox editor, bool allowCode = false)
    {
        var paragraphs = MarkdownSelectionFormatting.Paragraphs(editor.Selection);
        if (paragraphs.Count is > MarkdownSelectionFormatting.MaxParagraphs or 0)
            return Array.Empty<Paragraph>();

        var parent = paragraphs[0].Parent;
        // The ancestor checks also catch a Section nested inside a list item or table cell, which
        // the direct parent test would let through.
        if (parent is not (FlowDocument or Section) ||
            FindAncestor<Table>(paragraphs[0]) is not null ||
            FindAncestor<ListItem>(paragraphs[0]) is not null)
        {
            return Array.Empty<Paragraph>();
        }

        Block? expected = paragraphs[0];
        foreach (var paragraph in paragraphs)
        {
            // Each paragraph must be the NextBlock of the one before it. If an unselected block
            // sits between two selected ones, the whole selection is rejected.
            if (paragraph != expected || paragraph.Parent != parent || IsRawMarkdownBlock(paragraph) ||
                paragraph.Tag is MarkdownVisualElementMetadata { Kind: MarkdownVisualElementKind.ThematicBreak } ||
                (!allowCode && paragraph.Tag is MarkdownVisualElementMetadata { Kind: MarkdownVisualElementKind.CodeBlock }))
            {
                return Array.Empty<Paragraph>();
            }

            expected = paragraph.NextBlock;
        }

        return paragraphs;
    }

    /// <summary>
    /// An empty selection runs the WPF bullet or numbering command at the caret. A selection must
    /// pass Query(...).CanFormat, and then either be sibling paragraphs outside any list, or lie
    /// entirely in direct list items of one list with no task items. The command then runs inside
    /// one change block after the paragraphs are isolated.
    /// </summary>
    public static void ToggleList(RichTextBox editor, bool numbered)
    {
        var command = numbered ? EditingCommands.ToggleNumbering : EditingCommands.ToggleBullets;
        if (editor.Selection.IsEmpty)
        {
            command.Execute(null, editor);
            return;
        }
        if (!MarkdownSelectionFormatting.Query(editor).CanFormat)
            return;
        var paragraphs = MarkdownSelectionFormatting.Paragraphs(editor.Selection);
        var selectedList = FindAncestor<List>(paragraphs[0]);
        if (selectedList is null
            ? SelectedSiblingParagraphs(editor).Count == 0
            : paragraphs.Any(paragraph =>
                paragraph.Parent is not ListItem item ||
                !ReferenceEquals(item.Parent, selectedList) ||
                item.Tag is MarkdownVisualElementMetadata { Kind: MarkdownVisualElementKind.TaskItem }))
        {
            return;
        }

        using var _ = editor.DeclareChangeBlock();
        MarkdownSelectionFormatting.Isolate(editor, paragraphs);
        command.Execute(null, editor);
    }

    /// <summary>
    /// If every isolated paragraph is already a code block, all of them revert to plain paragraphs.
    /// Otherwise the selected text replaces them as one code block paragraph.
    /// </summary>
    public static void ToggleCodeBlock(RichTextBox editor)
    {
        if (editor.Selection.IsEmpty)
        {
            ToggleParagraphKind(editor, MarkdownVisualElementKind.CodeBlock);
            return;
        }

        var selectedParagraphs = SelectedSiblingParagraphs(editor, allowCode: true);
        if (selectedParagraphs.Count == 0)
            return;

        using var _ = editor.DeclareChangeBlock();
        var paragraphs = MarkdownSelectionFormatting.Isolate(editor, selectedParagraphs);
        if (paragraphs.All(paragraph => paragraph.Tag is MarkdownVisualElementMetadata { Kind: MarkdownVisualElementKind.CodeBlock }))
        {
            foreach (var paragraph in paragraphs)
                ToggleParagraphKind(editor, MarkdownVisualElementKind.CodeBlock, paragraph);
            MarkdownSelectionFormatting.SelectParagraphs(editor, paragraphs);
            return;
        }

        // Only the plain selection text is kept, so inline formatting in the selection is dropped.
        // Paragraph separators become \n inside the single run, which matches how code blocks hold
        // lines.
        var replacement = new Paragraph(new Run(editor.Selection.Text.ReplaceLineEndings("\n")));
        var siblingBlocks = paragraphs[0].SiblingBlocks;
        siblingBlocks.InsertBefore(paragraphs[0], replacement);
        foreach (var paragraph in paragraphs)
            siblingBlocks.Remove(paragraph);
        ToggleParagraphKind(editor, MarkdownVisualElementKind.CodeBlock, replacement);
        MarkdownSelectionFormatting.SelectParagraphs(editor, [replacement]);
    }

    /// <summary>
    /// Inserts a block-level Markdown construct as display-only content that is
    /// serialized back without reinterpretation or data loss.
    /// </summary>
    public static void InsertRawMarkdownBlock(RichTextBox editor, string markdown)
    {
        ArgumentNullException.ThrowIfNull(editor);
        ArgumentException.ThrowIfNullOrWhiteSpace(markdown);

        // Line endings are normalized to LF before the block is built, in the same way as the
        // paste path.
        var normalized = markdown.Replace("\r\n", "\n", StringComparison.Ordinal).Replace('\r', '\n');
        var block = MarkdownVisualDocumentService.CreateRawMarkdownBlock(normalized);
        InsertVisualBlock(editor, block, placeCaretInsideBlock: true);
    }

    public static void InsertMarkdownTable(RichTextBox editor, string markdown)
    {
        ArgumentNullException.ThrowIfNull(editor);
        ArgumentException.ThrowIfNullOrWhiteSpace(markdown);

        // The Markdown text is passed through unchanged, so parsing it into a table is left to
        // MarkdownVisualDocumentService.
        InsertVisualBlock(editor, MarkdownVisualDocumentService.CreateEditableMarkdownTable(markdown), placeCaretInsideBlock: true);
    }

    public static void InsertThematicBreak(RichTextBox editor)
    {
        ArgumentNullException.ThrowIfNull(editor);
        // The break is sized for the current zoom. The caret is placed after it, because a
        // thematic break holds no editable text.
        InsertVisualBlock(editor, MarkdownVisualDocumentService.CreateThematicBreak(GetZoomScale(editor.Document)), placeCaretInsideBlock: false);
    }

    /// <summary>
    /// With a selection, sibling paragraphs outside lists are bulleted and each resulting item
    /// becomes a task. With a caret, an enclosing list item is reused or a bulleted one is created
    /// first. The paragraphs are read again after the command, because ToggleBullets rebuilds the
    /// block structure.
    /// </summary>
    public static void ToggleTask(RichTextBox editor)
    {
        ArgumentNullException.ThrowIfNull(editor);
        if (!editor.Selection.IsEmpty)
        {
            var paragraphs = SelectedSiblingParagraphs(editor);
            if (paragraphs.Count == 0)
                return;
            using var _ = editor.DeclareChangeBlock();
            MarkdownSelectionFormatting.Isolate(editor, paragraphs);
            EditingCommands.ToggleBullets.Execute(null, editor);
            foreach (var paragraph in MarkdownSelectionFormatting.Paragraphs(editor.Selection))
            {
                if (paragraph.Parent is ListItem item)
                    ToggleTaskItem(item);
            }
            return;
        }

        var listItem = FindAncestor<ListItem>(editor.CaretPosition.Parent);
        if (listItem is null)
        {
            EditingCommands.ToggleBullets.Execute(null, editor);
            listItem = FindAncestor<ListItem>(editor.CaretPosition.Parent);
        }
        // The item can still be missing if ToggleBullets did not place the caret inside a list
        // item. In that case nothing more happens.
        if (listItem is null)
            return;
        ToggleTaskItem(listItem);
    }

    private static void ToggleTaskItem(ListItem listItem)
    {
        var metadata = listItem.Tag as MarkdownVisualElementMetadata;
        // A list item that is not yet a task becomes an unchecked task, and an existing task flips
        // its checked state. Repeated calls alternate between unchecked and checked and never
        // remove the task kind.
        var isChecked = metadata?.Kind == MarkdownVisualElementKind.TaskItem && !metadata.IsChecked;
        listItem.Tag = new MarkdownVisualElementMetadata(MarkdownVisualElementKind.TaskItem, IsChecked: isChecked);

        // Only a paragraph directly inside the ListItem receives the task marker.
        var firstParagraph = listItem.Blocks
            .OfType<Paragraph>()
            .FirstOrDefault();

        if (firstParagraph is null)
            return;

        var marker = firstParagraph.Inlines
            .OfType<Run>()
            .FirstOrDefault(run => (run.Tag as MarkdownVisualElementMetadata)?.Kind == MarkdownVisualElementKind.TaskMarker);

        // An existing marker run is restyled in place, so toggling never adds a second marker.
        if (marker is not null)
        {
            StyleTaskMarker(marker, isChecked);
            return;
        }

        // The new marker goes before the first inline, so the checkbox leads the item's text.
        var newMarker = new Run();
        StyleTaskMarker(newMarker, isChecked);

        var firstInline = firstParagraph.Inlines.FirstInline;

        if (firstInline is not null)
            firstParagraph.Inlines.InsertBefore(firstInline, newMarker);
        else
            firstParagraph.Inlines.Add(newMarker);
    }

    /// <summary>
    /// Adds metadata only where none exists and never replaces an existing Tag. It walks top-level
    /// blocks and recurses through sections, lists and table cells.
    /// </summary>
    public static void NormalizeSemantics(RichTextBox editor)
    {
        ArgumentNullException.ThrowIfNull(editor);
        foreach (var block in editor.Document.Blocks)
            NormalizeBlock(block);
    }

    /// <summary>
    /// Reverts the paragraph to a plain paragraph when it already has the given kind. Otherwise it
    /// applies that kind. The callers in this file pass CodeBlock or BlockQuote, and any kind other
    /// than CodeBlock receives quote styling.
    /// </summary>
    private static void ToggleParagraphKind(
        RichTextBox editor,
        MarkdownVisualElementKind kind,
        Paragraph? paragraph = null)
    {
        ArgumentNullException.ThrowIfNull(editor);
        paragraph ??= editor.CaretPosition.Paragraph;
        if (paragraph is null)
            return;

        if ((paragraph.Tag as MarkdownVisualElementMetadata)?.Kind == kind)
        {
            // Syntax colors and italics are set on inlines inside code, so they must be cleared
            // there. Clearing the paragraph alone would not remove them.
            if (kind == MarkdownVisualElementKind.CodeBlock)
                ClearCodeSyntaxPresentation(paragraph.Inlines);

            paragraph.Tag = new MarkdownVisualElementMetadata(MarkdownVisualElementKind.Paragraph);
            paragraph.ClearValue(TextElement.FontFamilyProperty);
            paragraph.ClearValue(TextElement.ForegroundProperty);
            paragraph.ClearValue(TextElement.BackgroundProperty);
            // Code blocks may own local size/weight; paragraph resets must restore document defaults.
            paragraph.ClearValue(TextElement.FontSizeProperty);
            paragraph.ClearValue(TextElement.FontWeightProperty);
            paragraph.ClearValue(Block.LineHeightProperty);
            paragraph.ClearValue(Block.BorderBrushProperty);
            paragraph.BorderThickness = new Thickness(0);
            paragraph.Padding = new Thickness(0);
            // The bottom margin of 13 matches the body paragraph margin used in SetHeading and
            // InsertVisualBlock.
            paragraph.Margin = new Thickness(0, 0, 0, 13);
            return;
        }

        paragraph.Tag = new MarkdownVisualElementMetadata(kind);
        if (kind == MarkdownVisualElementKind.CodeBlock)
        {
            var zoomScale = GetZoomScale(editor.Document);
            // Fenced code is both a font change and a block-surface change.
            paragraph.SetResourceReference(TextElement.FontFamilyProperty, "FontFamily.PresentedCode");
            // Code size and line height are multiplied by the zoom scale, just as heading and body
            // sizes are.
            paragraph.FontSize = DocumentTypography.PresentedCodeFontSize * zoomScale;
            paragraph.FontWeight = FontWeights.Normal;
            paragraph.LineHeight = 23.04 * zoomScale;
            paragraph.SetResourceReference(TextElement.ForegroundProperty, "CodeForegroundBrush");
            paragraph.SetResourceReference(TextElement.BackgroundProperty, "CodeSurfaceBrush");
            paragraph.SetResourceReference(Block.BorderBrushProperty, "CodeBorderBrush");
            paragraph.BorderThickness = new Thickness(1);
            paragraph.Padding = new Thickness(12, 8, 12, 8);
            paragraph.Margin = new Thickness(0, 4, 0, 18);
            return;
        }

        // These values match CreateQuoteSection, so a paragraph-level quote and a Section quote
        // look the same. Changing one without the other makes them differ.
        paragraph.SetResourceReference(TextElement.ForegroundProperty, "TextSecondaryBrush");
        paragraph.SetResourceReference(TextElement.BackgroundProperty, "SurfaceBrushAlt");
        paragraph.SetResourceReference(Block.BorderBrushProperty, "AccentBrush");
        paragraph.BorderThickness = new Thickness(3, 0, 0, 0);
        paragraph.Padding = new Thickness(14, 7, 12, 2);
        paragraph.Margin = new Thickness(0, 3, 0, 17);
    }

    /// <summary>
    /// Recurses into Spans, because syntax presentation can be nested. Clearing local values lets
    /// the text inherit the paragraph's brush and style again.
    /// </summary>
    private static void ClearCodeSyntaxPresentation(InlineCollection inlines)
    {
        foreach (var inline in inlines)
        {
            inline.ClearValue(TextElement.ForegroundProperty);
            inline.ClearValue(TextElement.FontStyleProperty);
            if (inline is Span span)
                ClearCodeSyntaxPresentation(span.Inlines);
        }
    }

    /// <summary>
    /// A paragraph counts as raw Markdown if it carries the RawMarkdownBlock tag itself, or if any
    /// inline does at any depth of Span nesting.
    /// </summary>
    private static bool IsRawMarkdownBlock(Paragraph paragraph) =>
        (paragraph.Tag as MarkdownVisualElementMetadata)?.Kind == MarkdownVisualElementKind.RawMarkdownBlock ||
        paragraph.Inlines.Any(IsRawMarkdownInline);

    private static bool IsRawMarkdownInline(Inline inline)
    {
        if ((inline.Tag as MarkdownVisualElementMetadata)?.Kind == MarkdownVisualElementKind.RawMarkdownBlock)
            return true;
        return inline is Span span && span.Inlines.Any(IsRawMarkdownInline);
    }

    private static Section CreateQuoteSection()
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
        return section;
    }

    /// <summary>
    /// Walks logical parents from the given item, including the item itself. It stops once it
    /// reaches an object that is not a FrameworkContentElement, such as a hosting control.
    /// </summary>
    private static Section? FindQuoteSection(DependencyObject? item)
    {
        while (item is not null)
        {
            if (item is Section section &&
                section.Tag is MarkdownVisualElementMetadata { Kind: MarkdownVisualElementKind.BlockQuote })
            {
                return section;
            }

            item = item is FrameworkContentElement element ? element.Parent : null;
        }
        return null;
    }

    private static void UnwrapQuote(Section quote)
    {
        var parent = GetParentBlocks(quote);
        if (parent is null)
            return;
        // Iterates over a snapshot because the loop removes blocks from the collection. Inserting
        // each block before the quote keeps the original order.
        foreach (var block in quote.Blocks.ToArray())
        {
            quote.Blocks.Remove(block);
            parent.InsertBefore(quote, block);
        }
        parent.Remove(quote);
    }

    /// <summary>
    /// Returns null for parents it does not handle, such as a table cell. Callers treat null as a
    /// reason to do nothing.
    /// </summary>
    private static BlockCollection? GetParentBlocks(Block block)
    {
        return block.Parent switch
        {
            FlowDocument document => document.Blocks,
            Section section => section.Blocks,
            ListItem item => item.Blocks,
            _ => null
        };
    }

    /// <summary>
    /// Inserts the block after the caret's paragraph in that paragraph's own block collection, or
    /// at the end of the document when there is no paragraph. When the parent collection is
    /// unsupported, it returns after the selection has been cleared and inserts nothing.
    /// </summary>
    private static void InsertVisualBlock(RichTextBox editor, Block insertedBlock, bool placeCaretInsideBlock)
    {
        editor.BeginChange();
        try
        {
            if (!editor.Selection.IsEmpty)
                editor.Selection.Text = string.Empty;

            var paragraph = editor.CaretPosition.Paragraph;
            var blocks = paragraph is not null ? GetParentBlocks(paragraph) : editor.Document.Blocks;
            if (blocks is null)
                return;
            if (paragraph is null)
                blocks.Add(insertedBlock);
            else
                blocks.InsertAfter(paragraph, insertedBlock);

            if (placeCaretInsideBlock)
            {
                // Raw blocks and tables place the caret at their last insertion position, so
                // typing continues inside the new content.
                editor.CaretPosition = insertedBlock.ContentEnd.GetInsertionPosition(LogicalDirection.Backward);
            }
            else
            {
                // Keep a real editing position after non-textual blocks. Create it only
                // when this insertion is the last block; existing following blocks are
                // deliberately preserved untouched.
                var following = insertedBlock.NextBlock;
                if (following is null)
                {
                    following = new Paragraph
                    {
                        Tag = new MarkdownVisualElementMetadata(MarkdownVisualElementKind.Paragraph),
                        Margin = new Thickness(0, 0, 0, 13),
                        LineHeight = DocumentTypography.BodyLineHeight * GetZoomScale(editor.Document)
                    };
                    blocks.InsertAfter(insertedBlock, following);
                }
                editor.CaretPosition = following.ContentStart.GetInsertionPosition(LogicalDirection.Forward);
            }
        }
        finally
        {
            editor.EndChange();
        }

        // Focus is restored after EndChange, because toolbar commands may have moved focus away
        // from the editor.
        editor.Focus();
    }

    private static void StyleTaskMarker(Run marker, bool isChecked)
    {
        // Shows a checked or unchecked box glyph followed by a space, and the metadata in the Tag
        // records the same state for serialization.
        marker.Text = isChecked ? "☑ " : "☐ ";
        marker.Tag = new MarkdownVisualElementMetadata(MarkdownVisualElementKind.TaskMarker, IsChecked: isChecked);
        marker.FontFamily = new FontFamily("Segoe UI Symbol");
        marker.SetResourceReference(TextElement.ForegroundProperty, isChecked ? "AccentBrightBrush" : "TextMutedBrush");
    }

    private static void NormalizeBlock(Block block)
    {
        // Paragraphs are tagged at every depth reached by the recursion, including inside lists
        // and table cells. Block types not matched below are left as they are.
        if (block is Paragraph paragraph && paragraph.Tag is not MarkdownVisualElementMetadata)
            paragraph.Tag = new MarkdownVisualElementMetadata(MarkdownVisualElementKind.Paragraph);

        switch (block)
        {
            case Section section:
                foreach (var child in section.Blocks) NormalizeBlock(child);
                break;
            case List list:
                if (list.Tag is not MarkdownVisualElementMetadata)
                {
                    // Only a decimal marker counts as numbered. Every other marker style is
                    // treated as a bulleted list.
                    var kind = list.MarkerStyle == TextMarkerStyle.Decimal
                        ? MarkdownVisualElementKind.NumberedList
                        : MarkdownVisualElementKind.BulletedList;
                    // The start number is kept at 1 or higher. For example, a StartIndex of 0 is
                    // stored as 1.
                    list.Tag = new MarkdownVisualElementMetadata(kind, StartNumber: Math.Max(1, list.StartIndex));
                }
                foreach (var item in list.ListItems)
                {
                    if (item.Tag is not MarkdownVisualElementMetadata)
                        item.Tag = new MarkdownVisualElementMetadata(MarkdownVisualElementKind.ListItem);
                    foreach (var child in item.Blocks) NormalizeBlock(child);
                }
                break;
            case Table table:
                foreach (var group in table.RowGroups)
                foreach (var row in group.Rows)
                foreach (var cell in row.Cells)
                foreach (var child in cell.Blocks) NormalizeBlock(child);
                break;
        }
    }

    /// <summary>
    /// Checks the item itself first and then its logical parents. It returns the nearest match, or
    /// null once the chain leaves content elements.
    /// </summary>
    private static T? FindAncestor<T>(DependencyObject? item) where T : DependencyObject
    {
        while (item is not null)
        {
            if (item is T typed)
                return typed;
            item = item is FrameworkContentElement element ? element.Parent : null;
        }
        return null;
    }


    /// <summary>
    /// Records which inline formats apply at a position. Except subtracts formats. For example,
    /// bold and italic minus italic leaves bold only.
    /// </summary>
    private readonly record struct InlineFormattingContext(
        bool Bold,
        bool Italic,
        bool Strikethrough,
        bool InlineCode)
    {
        public bool IsEmpty => !Bold && !Italic && !Strikethrough && !InlineCode;

        public InlineFormattingContext Except(InlineFormattingContext other) =>
            new(
                Bold && !other.Bold,
                Italic && !other.Italic,
                Strikethrough && !other.Strikethrough,
                InlineCode && !other.InlineCode);
    }

    /// <summary>
    /// Derives zoom from the document's font size relative to the body size and clamps it to
    /// between 0.5 and 2.0. A document at twice the body size gives 2.0, and three times the body
    /// size is also held at 2.0.
    /// </summary>
    private static double GetZoomScale(FlowDocument document) => Math.Clamp(document.FontSize / DocumentTypography.BodyFontSize, 0.5, 2.0);

    /// <summary>
    /// Walks from the start position's parent up through its logical ancestors and combines the
    /// formats of inlines that enclose the whole range. When start equals end, it reports the
    /// formatting at that point.
    /// </summary>
    private static InlineFormattingContext CaptureInlineFormatting(TextPointer start, TextPointer end)
    {
        var format = default(InlineFormattingContext);
        for (DependencyObject? current = start.Parent; current is not null; current = current is FrameworkContentElement element ? element.Parent : null)
        {
            if (current is not Inline inline ||
                inline.ContentStart.CompareTo(start) > 0 ||
                inline.ContentEnd.CompareTo(end) < 0)
            {
                continue;
            }

            var metadata = inline.Tag as MarkdownVisualElementMetadata;
            // Bold comes from a Strong tag or a local font weight of semibold or heavier. Italic
            // and strikethrough come from their tags or from local values. ReadLocalValue does not
            // see values set only through a style.
            format = format with
            {
                Bold = format.Bold || metadata?.Kind == MarkdownVisualElementKind.Strong || inline.ReadLocalValue(TextElement.FontWeightProperty) is FontWeight weight && weight.ToOpenTypeWeight() >= FontWeights.SemiBold.ToOpenTypeWeight(),
                Italic = format.Italic || metadata?.Kind == MarkdownVisualElementKind.Emphasis || inline.ReadLocalValue(TextElement.FontStyleProperty) is FontStyle style && style == FontStyles.Italic,
                Strikethrough = format.Strikethrough || metadata?.Kind == MarkdownVisualElementKind.Strikethrough || inline.ReadLocalValue(Inline.TextDecorationsProperty) is TextDecorationCollection decorations && decorations.Any(decoration => decoration.Location == TextDecorationLocation.Strikethrough),
                InlineCode = format.InlineCode || metadata?.Kind == MarkdownVisualElementKind.InlineCode
            };
        }

        return format;
    }

    private static void ApplyInlineFormatting(Span span, InlineFormattingContext formatting)
    {
        // Inline code takes precedence and the other formats are not applied, so the pasted span
        // is styled only as code.
        if (formatting.InlineCode)
        {
            span.Tag = new MarkdownVisualElementMetadata(MarkdownVisualElementKind.InlineCode);
            MarkdownVisualDocumentService.StyleInlineCode(span);
            return;
        }
        if (formatting.Bold)
            span.FontWeight = FontWeights.Bold;
        if (formatting.Italic)
            span.FontStyle = FontStyles.Italic;
        if (formatting.Strikethrough)
            span.TextDecorations = TextDecorations.Strikethrough;
    }

    /// <summary>
    /// Cleans depth-first, so a Span whose only children were empty runs is emptied first and then
    /// removed itself. Snapshots protect each loop from its own removals.
    /// </summary>
    private static void RemoveEmptyInlineWrappers(InlineCollection inlines)
    {
        foreach (var inline in inlines.ToArray())
        {
            if (inline is Span span)
            {
                RemoveEmptyInlineWrappers(span.Inlines);
                if (!span.Inlines.Any())
                    inlines.Remove(span);
            }
            else if (inline is Run { Text.Length: 0 } run)
            {
                // Task markers are kept even when empty, because they carry the task's metadata
                // for the list item.
                if ((run.Tag as MarkdownVisualElementMetadata)?.Kind != MarkdownVisualElementKind.TaskMarker)
                    inlines.Remove(run);
            }
        }
    }
}
