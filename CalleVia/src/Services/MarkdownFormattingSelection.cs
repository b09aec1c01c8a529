using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using CalleVia.Models;

namespace CalleVia.Services;

/// <summary>Three-valued formatting state read back from a selection: everything selected shares the
/// value, nothing does, or the selected paragraphs disagree.</summary>
internal sealed record MarkdownFormattingSelection(
    bool CanFormat, bool CanStyle, int? Heading, bool? Bold, bool? Italic,
    bool? Bullets, bool? Numbering, bool? Quote);

/// <summary>Selection-aware surface for the Markdown visual editor's formatting bar: it reports what
/// the selected paragraphs have in common, and edits them as a unit, so each gesture stays one
/// undoable step.</summary>
internal static class MarkdownSelectionFormatting
{
    /// <summary>Past this many selected paragraphs, formatting is disabled.</summary>
    internal const int MaxParagraphs = 256;

    /// <summary>Paragraphs overlapping the selection, walking forward from the character containing
    /// its start past each paragraph's full element range — trailing structural tokens included — so
    /// an adjacent paragraph boundary is never skipped. Horizontal-rule paragraphs join the result and
    /// disable paragraph styling in <see cref="Query"/>.</summary>
    public static IReadOnlyList<Paragraph> Paragraphs(TextSelection selection)
    {
        List<Paragraph> paragraphs = [];
        // A non-empty selection ending just past a paragraph boundary is pulled back, so the next
        // paragraph is not counted as selected.
        TextPointer end = selection.IsEmpty
            ? selection.End
            : selection.End.GetInsertionPosition(LogicalDirection.Backward);
        TextPointer? pointer = selection.Start.GetInsertionPosition(LogicalDirection.Forward);
        while (pointer is not null && pointer.CompareTo(end) <= 0)
        {
            if (pointer.Paragraph is { } paragraph)
            {
                // A paragraph whose first character sits at or after the selection end is only
                // touched by the boundary, so the walk stops there.
                if (!selection.IsEmpty &&
                    paragraph.ContentStart.GetInsertionPosition(LogicalDirection.Forward).CompareTo(selection.End) >= 0)
                {
                    break;
                }

                TextPointer contentEnd = paragraph.ContentEnd.GetInsertionPosition(LogicalDirection.Backward);
                // The selection must begin before this paragraph's last character. A selection
                // starting at a paragraph's very end does not count that paragraph.
                if (selection.IsEmpty || selection.Start.CompareTo(contentEnd) < 0)
                {
                    paragraphs.Add(paragraph);
                }

                // The walk stops one paragraph past the limit, which is enough for callers to see
                // the count exceed MaxParagraphs without walking a huge document.
                if (paragraphs.Count > MaxParagraphs)
                {
                    break;
                }

                // The walk jumps past the paragraph's element end, skipping list and section
                // tokens, so each paragraph is visited once.
                pointer = paragraph.ElementEnd.GetNextInsertionPosition(LogicalDirection.Forward);
            }
            else
            {
                pointer = pointer.GetNextInsertionPosition(LogicalDirection.Forward);
            }
        }

        return paragraphs;
    }

    /// <summary>Current three-valued state for <paramref name="editor"/>'s selection.</summary>
    public static MarkdownFormattingSelection Query(RichTextBox editor)
    {
        IReadOnlyList<Paragraph> paragraphs = Paragraphs(editor.Selection);
        // Raw Markdown and code blocks anywhere among the ancestors disable all formatting.
        bool writable = paragraphs.Count is > 0 and <= MaxParagraphs &&
                        paragraphs.All(p =>
                            !HasKind(p, MarkdownVisualElementKind.RawMarkdownBlock) &&
                            !HasKind(p, MarkdownVisualElementKind.CodeBlock));
        // Paragraph styling needs every paragraph to sit directly in the document or a section, so
        // list items, table cells and rules are excluded.
        bool styleable = writable && paragraphs.All(p =>
            p.Parent is FlowDocument or Section &&
            !HasKind(p, MarkdownVisualElementKind.ThematicBreak));
        int? heading = paragraphs.Count == 0 ? null : Heading(paragraphs[0]);
        // If any paragraph differs from the first, the heading is reported as mixed with null, the
        // same as a heading of zero would not be.
        if (paragraphs.Any(p => Heading(p) != heading))
        {
            heading = null;
        }

        return new MarkdownFormattingSelection(
            writable,
            styleable,
            heading,
            Property(editor.Selection, TextElement.FontWeightProperty, FontWeights.Bold),
            Property(editor.Selection, TextElement.FontStyleProperty, FontStyles.Italic),
            Aggregate(paragraphs, p => FindList(p)?.MarkerStyle is
                TextMarkerStyle.Disc or TextMarkerStyle.Circle or TextMarkerStyle.Square),
            Aggregate(paragraphs, p => FindList(p)?.MarkerStyle is
                TextMarkerStyle.Decimal or TextMarkerStyle.LowerLatin or
                TextMarkerStyle.UpperLatin or TextMarkerStyle.LowerRoman or TextMarkerStyle.UpperRoman),
            Aggregate(paragraphs, p => HasKind(p, MarkdownVisualElementKind.BlockQuote)));
    }

    /// <summary>Applies heading <paramref name="level"/> (0 clears it) to every selected paragraph. A
    /// partial-paragraph selection is isolated first: the intersection becomes a paragraph of its own
    /// and the split-off remainders keep the original level. Also reachable while collapsed, which
    /// re-levels the caret's own paragraph.</summary>
    public static void ApplyParagraphStyle(RichTextBox editor, int level)
    {
        // The query is run again here, so a stale button state cannot apply a heading to code,
        // lists or an oversized selection.
        if (level is < 0 or > 6 || !Query(editor).CanStyle)
        {
            return;
        }

        IReadOnlyList<Paragraph> original = Paragraphs(editor.Selection);
        // If every paragraph already has the level, nothing changes, so no empty undo step is
        // recorded.
        if (original.All(paragraph => Heading(paragraph) == level))
        {
            return;
        }

        bool expanded = !editor.Selection.IsEmpty;
        using IDisposable _ = editor.DeclareChangeBlock();
        IReadOnlyList<Paragraph> paragraphs = Isolate(editor, original);
        // Each soft line break in an expanded selection becomes a paragraph of its own, so every
        // selected line is promoted separately instead of the whole span becoming one heading.
        if (expanded && level > 0)
        {
            paragraphs = SplitHeadingLines(paragraphs);
        }

        foreach (Paragraph paragraph in paragraphs)
        {
            MarkdownVisualFormatting.SetHeading(paragraph, level, editor.Document);
        }

        // A collapsed caret is left where it was. An expanded selection is widened to cover
        // exactly the re-leveled paragraphs.
        if (expanded)
        {
            SelectParagraphs(editor, paragraphs);
        }
    }

    /// <summary>Replaces each soft line break under <paramref name="paragraphs"/> with a real paragraph
    /// split, returning the lines in reading order. Descends into inline spans as well as the
    /// paragraphs themselves; links are reopened on both sides of each cut.</summary>
    private static IReadOnlyList<Paragraph> SplitHeadingLines(IReadOnlyList<Paragraph> paragraphs)
    {
        List<Paragraph> lines = [];
        foreach (Paragraph top in paragraphs)
        {
            // The block after the original paragraph is recorded before splitting and marks where
            // this paragraph's new lines end.
            Block? end = top.NextBlock;
            // The breaks are collected into an array and split from last to first, so each split
            // leaves the breaks before it in the same paragraph.
            foreach (LineBreak lineBreak in LineBreaks(top.Inlines).Reverse().ToArray())
            {
                SplitParagraphAt(lineBreak.ElementEnd);
                // Once the paragraph is split after the break, the break would only add an empty
                // line to the first half, so it is removed.
                lineBreak.SiblingInlines.Remove(lineBreak);
            }

            for (Block? block = top; block is Paragraph line && !ReferenceEquals(block, end); block = block.NextBlock)
            {
                lines.Add(line);
            }
        }

        return lines;
    }

    private static IEnumerable<LineBreak> LineBreaks(InlineCollection inlines)
    {
        foreach (Inline inline in inlines)
        {
            if (inline is LineBreak lineBreak)
            {
                yield return lineBreak;
            }

            if (inline is Span span)
            {
                foreach (LineBreak nested in LineBreaks(span.Inlines))
                {
                    yield return nested;
                }
            }
        }
    }

    // ---- Selection shaping -------------------------------------------------------

    /// <summary>Splits anything covering only part of its paragraph. The end is split before the
    /// start, so the start pointer is still valid after the end split.</summary>
    internal static IReadOnlyList<Paragraph> Isolate(RichTextBox editor, IReadOnlyList<Paragraph> paragraphs)
    {
        if (editor.Selection.IsEmpty || paragraphs.Count == 0)
        {
            return paragraphs;
        }

        // The start is a pointer with backward gravity, so content inserted at that spot by the
        // end split stays after it.
        TextPointer start = editor.Selection.Start.GetPositionAtOffset(0, LogicalDirection.Backward)!;
        TextPointer end = editor.Selection.End;
        Paragraph[] extended = paragraphs.ToArray();
        Paragraph first = extended[0];
        Paragraph last = extended[^1];

        // No split happens when only structural tokens lie between the selection end and the
        // paragraph end, so a selection reaching the last character does not leave an empty
        // trailing paragraph.
        if (end.CompareTo(last.ContentEnd) < 0 &&
            new TextRange(end, last.ContentEnd).Text.Length > 0)
        {
            SplitParagraphAt(end);
        }

        if (start.CompareTo(first.ContentStart) > 0 &&
            new TextRange(first.ContentStart, start).Text.Length > 0)
        {
            // The paragraph after the start cut becomes the first selected one, and the text
            // before the cut stays in the old paragraph with its old level.
            extended[0] = SplitParagraphAt(start);
        }

        SelectParagraphs(editor, extended);
        return extended;
    }

    internal static void SelectParagraphs(RichTextBox editor, IReadOnlyList<Paragraph> paragraphs)
    {
        editor.Selection.Select(
            paragraphs[0].ContentStart.GetInsertionPosition(LogicalDirection.Forward),
            paragraphs[^1].ContentEnd.GetInsertionPosition(LogicalDirection.Backward));
    }

    /// <summary>Splits the paragraph at <paramref name="cut"/>, reopening any enclosing hyperlink on
    /// both sides. A cut at either end of a link keeps it on one side only.</summary>
    internal static Paragraph SplitParagraphAt(TextPointer cut)
    {
        for (Inline? inline = cut.Parent as Inline; inline is not null; inline = inline.Parent as Inline)
        {
            if (inline is not Hyperlink link)
            {
                continue;
            }

            // A cut at the link's first character moves before the whole link, and a cut after its
            // last character moves past it, so no empty link is left on either side.
            if (new TextRange(link.ContentStart, cut).Text.Length == 0)
            {
                cut = link.ElementStart;
            }
            else if (new TextRange(cut, link.ContentEnd).Text.Length == 0)
            {
                cut = link.ElementEnd;
            }
            else
            {
                // The right half is a new link carrying the same target, tag and tooltip, and it
                // takes the accent brush again so both halves look alike.
                Hyperlink right = new()
                {
                    NavigateUri = link.NavigateUri,
                    Tag = link.Tag,
                    ToolTip = link.ToolTip
                };
                right.SetResourceReference(TextElement.ForegroundProperty, "AccentBrightBrush");
                TextRange rest = new(cut, link.ContentEnd);
                MarkdownVisualDocumentService.CopySelectedInlines(link.Inlines, right.Inlines, rest);
                // The copied tail is removed from the original link before the halves are placed
                // side by side, otherwise the text would appear twice.
                rest.Text = string.Empty;
                link.SiblingInlines.InsertAfter(link, right);
                cut = link.ElementEnd;
            }

            break;
        }

        // InsertParagraphBreak returns a pointer at the start of the new second paragraph, so the
        // caller receives the paragraph that follows the cut, the one holding the text after it.
        return cut.InsertParagraphBreak().Paragraph!;
    }

    // ---- Selection-aware reads ---------------------------------------------------

    private static int Heading(Paragraph paragraph) =>
        paragraph.Tag is MarkdownVisualElementMetadata metadata &&
        metadata.Kind == MarkdownVisualElementKind.Heading
            ? metadata.Level
            : 0;

    private static bool? Property(
        TextSelection selection, DependencyProperty property, object expected)
    {
        object value = selection.GetPropertyValue(property);
        // GetPropertyValue returns UnsetValue when the selection holds mixed values, and that is
        // reported as null.
        return ReferenceEquals(value, DependencyProperty.UnsetValue) ? null : Equals(value, expected);
    }

    private static bool? Aggregate(IReadOnlyList<Paragraph> paragraphs, Func<Paragraph, bool> predicate)
    {
        // An empty or oversized set gives the undecided state rather than a false answer.
        if (paragraphs.Count == 0 || paragraphs.Count > MaxParagraphs)
        {
            return null;
        }

        bool first = predicate(paragraphs[0]);
        return paragraphs.All(p => predicate(p) == first) ? first : null;
    }

    /// <summary>Nearest enclosing <see cref="List"/> — nested lists included — or null at the body
    /// root.</summary>
    private static List? FindList(DependencyObject? element)
    {
        while (element is not null)
        {
            if (element is List list)
            {
                return list;
            }

            element = LogicalTreeHelper.GetParent(element);
        }

        return null;
    }

    private static bool HasKind(DependencyObject? element, MarkdownVisualElementKind kind)
    {
        while (element is not null)
        {
            if (element is FrameworkContentElement { Tag: MarkdownVisualElementMetadata metadata } &&
                metadata.Kind == kind)
            {
                return true;
            }

            element = LogicalTreeHelper.GetParent(element);
        }

        return false;
    }
}
