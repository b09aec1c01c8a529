/*
 * Decides whether copied text should be kept as Markdown source, splices parsed Markdown content
 * into a WPF RichTextBox selection, and moves text on and off the clipboard. PreferMarkdownSource
 * looks for real Markdown structure and compares visible characters against an HTML-derived
 * rendering. TryInsertMarkdown and TryInsertInlines take blocks or inlines out of a parsed
 * FlowDocument and put them in place of the selection, each inside one change block.
 * AddRenderedFlavor writes a rendered-text format, an optional styles format and an HTML fragment
 * carrying Base64 copies of both, which Read and TryReadSystem later look for.
 * MaximumFormattedCharacters bounds the parsing and encoding work on both paths.
 */
using System.Globalization;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using CalleVia.Models;
using System.Linq;
using Markdig;
using Markdig.Syntax;
using Markdig.Syntax.Inlines;
using Block = System.Windows.Documents.Block;
using Inline = System.Windows.Documents.Inline;

namespace CalleVia.Services;

/// <summary>
/// Keeps complete Markdown source authoritative while a rich view offers its
/// useful plain-text clipboard. Copying only the RTF/visible text of a code
/// block or table drops its Markdown delimiters and then committing the copied
/// fragment changes the document's meaning. The private exact-source preference
/// still lets another rich composer round-trip precisely.
/// </summary>
internal static partial class VisualClipboardText
{
    /// <summary>
    /// 256 * 1024 = 262144 characters; longer text is never parsed for Markdown structure and gets
    /// no HTML or styles flavour.
    /// </summary>
    internal const int MaximumFormattedCharacters = 256 * 1024;
    /// <summary>
    /// Custom clipboard format holding the Base64 styles payload; AddRenderedFlavor writes it and
    /// TryReadSystem reads it back.
    /// </summary>
    internal const string StylesFormat = "CalleVia.PortableTextStyles.v1";

    internal static bool PreferMarkdownSource(string text, string htmlMarkdown)
    {
        // The cheap character scan runs before the full parse, so text with none of these
        // delimiters is rejected without parsing. Only ATX '#' headings, fenced code,
        // double-delimiter emphasis such as **bold**, and non-autolink links count as structure.
        if (text.Length is > MaximumFormattedCharacters or 0 ||
            text.AsSpan().IndexOfAny("#*_`[~") < 0 ||
            !Markdown.Parse(text).Descendants().Any(static node => node is HeadingBlock { HeaderChar: '#' } or
                FencedCodeBlock or EmphasisInline { DelimiterCount: 2 } or LinkInline { IsAutoLink: false }))
        {
            return false;
        }
        // With no HTML-derived Markdown the source wins; otherwise it wins only when the visible
        // characters differ. Example: text "**hi**" against htmlMarkdown "**hi**" compares "hi"
        // with "**hi**", so the source is preferred.
        return htmlMarkdown is null ||
            !VisibleCharacters(Markdown.ToPlainText(htmlMarkdown)).SequenceEqual(VisibleCharacters(text));
    }

    /// <summary>
    /// Yields only non-whitespace characters, line by line, after dropping one leading list marker,
    /// so renumbering, bullet style and spacing do not count as differences.
    /// </summary>
    private static IEnumerable<char> VisibleCharacters(string text)
    {
        foreach (string raw in text.ReplaceLineEndings("\n").Split('\n'))
        {
            string value = raw.TrimStart();
            int digits = 0;
            while (digits < value.Length && char.IsAsciiDigit(value[digits])) digits++;
            // An ordered marker needs digits, ')' or '.', then whitespace. Example: "2. foo bar"
            // gives digits 1, sees '.' and ' ', skips two characters and yields "foobar". A bare
            // "3." has nothing after it and is kept as text.
            if (digits > 0 && digits + 1 < value.Length && value[digits] is ')' or '.' &&
                char.IsWhiteSpace(value[digits + 1]))
            {
                digits++;
            }
            else if (value.Length > 1 && value[0] is '*' or '-' or '\u2022' && char.IsWhiteSpace(value[1]))
            {
                digits = 1;
            }
            else
            {
                // Digits without a marker, as in "42 items", are kept, because digits is reset to
                // 0.
                digits = 0;
            }
            for (int i = digits; i < value.Length; i++)
            {
                if (!char.IsWhiteSpace(value[i])) yield return value[i];
            }
        }
    }

    /// <summary>
    /// Replaces the selected paragraph range with formatted blocks in one undo
    /// step, even when those blocks span several rendered paragraphs.
    /// </summary>
    internal static bool TryInsertMarkdown(RichTextBox editor, FlowDocument source)
    {
        TextSelection selection = editor.Selection;
        TextPointer startPointer = selection.Start;
        TextPointer endPointer = selection.End;
        Paragraph? start = startPointer.Paragraph;
        // When the end pointer is not inside a paragraph, the nearest insertion position before it
        // supplies the paragraph the selection ends in.
        Paragraph? end = endPointer.Paragraph ?? endPointer.GetInsertionPosition(LogicalDirection.Backward)?.Paragraph;
        // Both ends must share one parent and be body paragraphs or headings; returning false
        // leaves the editor unchanged.
        if (start is null || end is null || !Equals(start.Parent, end.Parent) ||
            !AcceptsFormattedText(start) || !AcceptsFormattedText(end))
        {
            return false;
        }

        var blocks = source.Blocks.ToArray();
        if (blocks.Length == 0) return false;
        // Single body paragraph pasted inside one paragraph: its inlines are merged at the caret
        // instead of replacing blocks.
        if (blocks is [Paragraph pastedParagraph] && IsBodyParagraph(pastedParagraph) && ReferenceEquals(start, end))
        {
            if (pastedParagraph.Inlines.Count == 0) return false;

            // Walks up the inline ancestors of the selection start; pasting inside a hyperlink,
            // inline code or raw Markdown element is refused.
            TextElement? parent = startPointer.Parent as TextElement;
            bool protectedInline = false;
            while (parent is Inline element)
            {
                if (element is Hyperlink || element.Tag is MarkdownVisualElementMetadata
                {
                    Kind: MarkdownVisualElementKind.InlineCode or
                        MarkdownVisualElementKind.RawMarkdownBlock
                })
                {
                    protectedInline = true;
                    break;
                }
                parent = element.Parent as TextElement;
            }
            if (protectedInline) return false;

            editor.ApplyTemplate();
            using IDisposable change = editor.DeclareChangeBlock();
            // Deleting the selection first lets the empty Run mark the caret inside the right
            // inline collection, since inlines are inserted relative to a sibling.
            selection.Text = string.Empty;
            Run marker = new(string.Empty, selection.Start);
            InlineCollection destination = marker.SiblingInlines;
            // The snapshot allows removal during the loop, and each inline leaves the pasted
            // paragraph before being inserted because an element has one parent at a time.
            foreach (Inline value in pastedParagraph.Inlines.ToArray())
            {
                pastedParagraph.Inlines.Remove(value);
                destination.InsertBefore(marker, value);
            }
            // Taken while the marker still exists, this is the position right after the last moved
            // inline.
            TextPointer caret = marker.ElementStart.GetPositionAtOffset(0, LogicalDirection.Backward)!;
            destination.Remove(marker);
            editor.CaretPosition = caret;
            return true;
        }
        // Task-item list items and any other parent give no block collection, so the paste is
        // refused.
        BlockCollection? container = start.Parent switch
        {
            FlowDocument document => document.Blocks,
            Section section => section.Blocks,
            ListItem item when item.Tag is not MarkdownVisualElementMetadata { Kind: MarkdownVisualElementKind.TaskItem } => item.Blocks,
            _ => null,
        };
        if (container is null) return false;

        // A side is partial only when the pointer is past the paragraph's first insertion position
        // and real text lies between them; the same test applies to the end side.
        bool partialStart = startPointer.CompareTo(start.ContentStart.GetInsertionPosition(LogicalDirection.Forward)) > 0 &&
            new TextRange(start.ContentStart, startPointer).Text.Length > 0;
        bool partialEnd = endPointer.CompareTo(end.ContentEnd.GetInsertionPosition(LogicalDirection.Backward)) < 0 &&
            new TextRange(endPointer, end.ContentEnd).Text.Length > 0;
        // Only body paragraphs may be split; a partly selected heading refuses the paste.
        if (partialStart && !IsBodyParagraph(start) || partialEnd && !IsBodyParagraph(end))
        {
            return false;
        }

        // Backward gravity keeps this pointer ahead of content that the end-side split and the
        // insertion add at the same spot.
        TextPointer startPosition = startPointer.GetPositionAtOffset(0, LogicalDirection.Backward)!;
        editor.ApplyTemplate();
        using IDisposable changes = editor.DeclareChangeBlock();
        Paragraph? insertionMarker = null;
        if (start.Parent is ListItem startItem && ReferenceEquals(startItem.Blocks.FirstBlock, start) &&
            (partialStart || partialEnd && ReferenceEquals(start, end)))
        {
            // A list item has no InsertBefore API for block children; this
            // hidden paragraph is one valid leading block and is removed below.
            insertionMarker = new Paragraph();
            container.InsertBefore(start, insertionMarker);
        }

        try
        {
            // keep is where deletion stops: the block SplitParagraphAt returns for the end
            // pointer, or the block after end.
            Block? keep = partialEnd
                ? MarkdownSelectionFormatting.SplitParagraphAt(endPointer)
                : end.NextBlock;
            Block replacement = partialStart
                ? MarkdownSelectionFormatting.SplitParagraphAt(startPosition)
                : start;
            // Inserting each block before replacement puts the pasted blocks, in order, just ahead
            // of the selected range.
            foreach (Block block in blocks)
            {
                source.Blocks.Remove(block);
                container.InsertBefore(replacement, block);
            }
            // Removes every block from replacement up to but not including keep; a null keep means
            // removal runs to the end of the collection.
            while (replacement is not null && !ReferenceEquals(replacement, keep))
            {
                Block next = replacement.NextBlock;
                container.Remove(replacement);
                replacement = next;
            }

            // The default caret is the end of the last pasted block.
            TextPointer caret = blocks[^1].ContentEnd.GetInsertionPosition(LogicalDirection.Backward)!;
            // A partial source may end at the first part of a destination
            // paragraph. Keep inline formatting by moving that paragraph's
            // inlines instead of retaining a now-empty source paragraph beside
            // it, while leaving the rest of the destination untouched.
            if (partialEnd && keep is Paragraph continuation && blocks[^1] is Paragraph ending &&
                IsBodyParagraph(ending))
            {
                caret = ending.ContentEnd.GetPositionAtOffset(0, LogicalDirection.Backward)!;
                MoveInlines(continuation, ending);
                container.Remove(continuation);
            }
            // The text before the selection, left in start, is prepended to the first pasted
            // paragraph. Inlines a and b are each inserted before the old first inline x, giving
            // a, b, x.
            if (partialStart && blocks[0] is Paragraph beginning && IsBodyParagraph(beginning))
            {
                Inline? existing = beginning.Inlines.FirstInline;
                foreach (Inline value in start.Inlines.ToArray())
                {
                    start.Inlines.Remove(value);
                    if (existing is null)
                    {
                        beginning.Inlines.Add(value);
                    }
                    else
                    {
                        beginning.Inlines.InsertBefore(existing, value);
                    }
                }
                container.Remove(start);
            }
            editor.CaretPosition = caret;
        }
        finally
        {
            // The hidden leading paragraph is removed even when the splice throws.
            if (insertionMarker is not null) container.Remove(insertionMarker);
        }
        return true;
    }

    /// <summary>
    /// Appends every inline of from, in order, to the end of to, leaving from empty.
    /// </summary>
    private static void MoveInlines(Paragraph from, Paragraph to)
    {
        foreach (Inline value in from.Inlines.ToArray())
        {
            from.Inlines.Remove(value);
            to.Inlines.Add(value);
        }
    }

    /// <summary>
    /// Untagged paragraphs count as body text as well as those tagged Paragraph.
    /// </summary>
    private static bool IsBodyParagraph(Paragraph paragraph) =>
        paragraph.Tag is null or MarkdownVisualElementMetadata { Kind: MarkdownVisualElementKind.Paragraph };

    private static bool AcceptsFormattedText(Paragraph paragraph) =>
        IsBodyParagraph(paragraph) || paragraph.Tag is MarkdownVisualElementMetadata { Kind: MarkdownVisualElementKind.Heading };

    internal static bool TryInsertInlines(RichTextBox editor, FlowDocument source)
    {
        TextSelection selection = editor.Selection;
        if (selection.Start.Paragraph is not { } paragraph ||
            !ReferenceEquals(selection.End.Paragraph, paragraph) ||
            paragraph.Tag is MarkdownVisualElementMetadata
            {
                Kind: MarkdownVisualElementKind.CodeBlock or
                    MarkdownVisualElementKind.Table or MarkdownVisualElementKind.TableRow
            })
        {
            return false;
        }
        // The destination must hold only Runs and LineBreaks, and the source exactly one non-empty
        // paragraph that is untagged or tagged Paragraph, so inlines[^1] below always exists.
        if (!paragraph.Inlines.All(static i => i is Run or LineBreak) ||
            !ReferenceEquals(source.Blocks.FirstBlock, source.Blocks.LastBlock) ||
            source.Blocks.FirstBlock is not Paragraph value ||
            value.Inlines.Count == 0 ||
            value.Tag is MarkdownVisualElementMetadata { Kind: not MarkdownVisualElementKind.Paragraph })
        {
            return false;
        }
        var inlines = value.Inlines.ToArray();
        editor.ApplyTemplate();
        using IDisposable change = editor.DeclareChangeBlock();
        selection.Text = string.Empty;
        Run marker = new(string.Empty, selection.Start);
        foreach (Inline moved in inlines)
        {
            value.Inlines.Remove(moved);
            paragraph.Inlines.InsertBefore(marker, moved);
        }
        // After insertion the caret sits just past the last moved inline.
        TextPointer caret = inlines[^1].ElementEnd;
        paragraph.Inlines.Remove(marker);
        editor.CaretPosition = caret;
        return true;
    }

    /// <summary>
    /// The styles flavour: the Markdown source, as Base64 so it is safe inside an HTML attribute,
    /// when it carries an inline style (emphasis, code, strikethrough or a link); otherwise null.
    /// </summary>
    private static string? EncodeSupportedStyles(string? markdown)
    {
        if (string.IsNullOrEmpty(markdown) || markdown.Length > MaximumFormattedCharacters) return null;
        // UseEmphasisExtras makes strikethrough parse as an EmphasisInline, so it counts as a
        // style.
        bool styled = Markdown.Parse(markdown, new MarkdownPipelineBuilder().UseEmphasisExtras().Build()).Descendants()
            .Any(static node => node is EmphasisInline or CodeInline or LinkInline);
        return styled ? Convert.ToBase64String(Encoding.UTF8.GetBytes(markdown)) : null;
    }

    internal static string? Read(IDataObject data, bool preferRendered = false, bool trimTrailingBreak = false)
    {
        if (data is not ITypedDataObject typed) return null;
        // The rendered alternative is read without conversion, while Unicode text allows
        // conversion from other text formats.
        if (preferRendered && typed.TryGetData("CalleVia.RenderedText", false, out string? rendered))
        {
            return rendered;
        }
        if (!typed.TryGetData(DataFormats.UnicodeText, true, out string? plain)) return null;
        // A single-line target drops the one line break a copied line usually ends with.
        return trimTrailingBreak && plain.EndsWith('\n') ? plain[..^(plain.EndsWith("\r\n", StringComparison.Ordinal) ? 2 : 1)] : plain;
    }

    internal static bool TryReadSystem(bool preferRendered, out string text) =>
        TryReadSystem(preferRendered, out text, out _);

    /// <summary>
    /// Reads either the exact rendered alternative or the plain Unicode text.
    /// Clipboard exceptions are contained here: some applications
    /// deliberately refuse clipboard access, and paste should then no-op.
    /// </summary>
    internal static bool TryReadSystem(bool preferRendered, out string text, out string? styles)
    {
        styles = null;
        try
        {
            IDataObject data = Clipboard.GetDataObject();
            string? value = Read(data, preferRendered);
            if (value is not null)
            {
                text = value;
                // Styles are only looked for when the rendered text is preferred. The 350000 cap
                // fits Base64 of 262144 single-byte characters, ceil(262144 / 3) * 4 = 349528;
                // longer payloads are ignored.
                if (preferRendered && data is ITypedDataObject companion &&
                    companion.TryGetData(VisualClipboardText.StylesFormat, false, out string? encoded) &&
                    encoded.Length <= 350000)
                {
                    styles = encoded;
                }
                return true;
            }
        }
        catch (Exception exception) when (exception is ExternalException or InvalidOperationException)
        {
            // Reading another process's clipboard can fail transiently.
        }
        // Reached when there is no readable text or the clipboard threw.
        text = string.Empty;
        return false;
    }

    /// <summary>
    /// Adds the rendered-text alternatives. HTML's hidden exact-source
    /// marker is for a CalleVia round trip.
    /// </summary>
    internal static void AddRenderedFlavor(IDataObject data, string rendered, string? markdown = null)
    {
        // The rendered format is always set, even above the size limit; only the HTML and styles
        // flavours are skipped then.
        data.SetData("CalleVia.RenderedText", rendered, false);
        if (rendered.Length > VisualClipboardText.MaximumFormattedCharacters) return;
        string encoded = Convert.ToBase64String(Encoding.UTF8.GetBytes(rendered));
        string? styles = EncodeSupportedStyles(markdown);
        string styleAttribute = string.Empty;
        if (styles is not null)
        {
            data.SetData(StylesFormat, styles, false);
            // Base64 has no quotes or angle brackets, so the payload needs no escaping inside the
            // attribute.
            styleAttribute = " data-ixberex-styles=\"" + styles + "\"";
        }
        // The visible text is HTML-encoded, and pre-wrap keeps its spaces and line breaks when it
        // is rendered.
        string fragment = $"<span" +
            $" data-ixberex-rendered=\"{encoded}\"{styleAttribute} style=\"white-space:pre-wrap\">" +
            WebUtility.HtmlEncode(rendered) + "</span>";
        // Every offset is padded to ten digits, so the header length does not depend on the values
        // and can be measured by formatting zeros.
        const string Header = "Version:1.0\r\nStartHTML:{0:D10}\r\nEndHTML:{1:D10}\r\nStartFragment:{2:D10}\r\nEndFragment:{3:D10}\r\n";
        int headerLength = string.Format(CultureInfo.InvariantCulture, Header, 0, 0, 0, 0).Length;
        // Offsets count bytes. The header and wrapper tags are ASCII, so their character lengths
        // equal byte lengths, while the fragment is measured as UTF-8. The header is 105 bytes, so
        // StartHTML is 105, StartFragment is 105 + 32 = 137, and EndHTML is fragmentEnd + 32.
        int fragmentStart = headerLength + "<html><body><!--StartFragment-->".Length;
        int fragmentEnd = fragmentStart + Encoding.UTF8.GetByteCount(fragment);
        string htmlHeader = string.Format(CultureInfo.InvariantCulture, Header,
            headerLength, fragmentEnd + "<!--EndFragment--></body></html>".Length, fragmentStart, fragmentEnd);
        data.SetData(DataFormats.Html, htmlHeader +
            "<html><body><!--StartFragment-->" + fragment + "<!--EndFragment--></body></html>", false);
    }
}
