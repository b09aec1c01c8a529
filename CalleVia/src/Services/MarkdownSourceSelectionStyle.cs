/*
 * Rewrites Markdown source in an AvalonEdit editor so that the selected text becomes a heading,
 * quote, list item or paragraph (TryApply) or a fenced code block (TryFence). Both methods
 * re-parse the whole document, find the top-level blocks the selection touches and build
 * replacement text from their source spans. Parts of a block outside the selection are split off
 * into separate blocks that keep the block's original heading level. TrySlice cuts inline content
 * at selection edges while keeping emphasis and link markup balanced, and ProtectBoundarySyntax
 * escapes text that would otherwise parse as a different block. After editing, each method selects
 * the moved text and focuses the editor.
 */
using System.Text;
using System.Text.RegularExpressions;
using ICSharpCode.AvalonEdit;
using Markdig;
using Markdig.Syntax;
using Markdig.Syntax.Inlines;

namespace CalleVia.Services;

internal static class MarkdownSourceSelectionStyle
{
    /// <summary>
    /// Precise source locations make inline spans carry document offsets, which all slicing below
    /// relies on. Front matter parses as its own non-paragraph block, so TryApply rejects
    /// selections that touch it.
    /// </summary>
    private static readonly MarkdownPipeline Pipeline = new MarkdownPipelineBuilder()
        .UseAdvancedExtensions()
        .UseYamlFrontMatter()
        .UsePreciseSourceLocation()
        .Build();

    internal static bool TryApply(TextEditor editor, string prefix)
    {
        var source = editor.Document.Text;
        var start = editor.SelectionStart;
        var end = start + editor.SelectionLength;
        var selected = Markdig.Markdown.Parse(source, Pipeline).Where(block => block.Span.Start < end && block.Span.End >= start).ToArray();
        // Only paragraphs and headings have inline content that can be restyled; any other touched
        // block makes the whole operation fail without editing.
        if (selected.Length == 0 || selected.Any(block => block is not ParagraphBlock and not HeadingBlock)) return false;

        var lineEnding = LineEnding(source);
        var paragraphEnding = lineEnding + lineEnding;
        var replaceStart = selected[0].Span.Start;
        var copied = replaceStart;
        var text = new StringBuilder();
        int? changeStart = null;
        var changeEnd = 0;
        var trailingBreakAdded = false;

        // text is built from the first selected block onward, with copied marking how far the
        // source has been consumed; the gaps between blocks are copied unchanged.
        foreach (var block in selected.Cast<LeafBlock>())
        {
            var first = block.Inline?.FirstChild;
            var last = block.Inline?.LastChild;
            if (first is null || last is null) continue;

            var innerStart = first.Span.Start;
            var innerEnd = last.Span.End + 1;
            var effectiveStart = Math.Clamp(start, innerStart, innerEnd);
            var effectiveEnd = Math.Clamp(end, innerStart, innerEnd);
            // Fails when the selection misses this block's inline content, or when spans overlap
            // or fall outside the block, since offsets would no longer line up.
            if (effectiveStart >= effectiveEnd || block.Span.Start < copied || innerStart < block.Span.Start || innerEnd > block.Span.End + 1) return false;

            text.Append(source, copied, block.Span.Start - copied);
            var heading = block as HeadingBlock;
            var headingPrefix = heading != null ? new string('#', heading.Level) + " " : "";

            // Turning a heading into a plain paragraph needs a blank line next to a non-blank
            // neighbour line, or the text would merge into the adjacent paragraph.
            var attachedBefore = prefix.Length == 0 && headingPrefix.Length != 0 && effectiveStart == innerStart;
            var attachedAfter = prefix.Length == 0 && headingPrefix.Length != 0 && effectiveEnd == innerEnd;
            if (attachedBefore && !trailingBreakAdded)
            {
                var previousLine = editor.Document.GetLineByOffset(block.Span.Start).PreviousLine;
                if (previousLine is not null && !string.IsNullOrWhiteSpace(editor.Document.GetText(previousLine))) text.Append(lineEnding);
            }
            // trailingBreakAdded stops two consecutive converted headings from receiving two
            // separating breaks between them.
            trailingBreakAdded = false;

            // A block that already has the requested prefix is copied verbatim; only the selection
            // range is mapped into the new text.
            if (headingPrefix == prefix)
            {
                changeStart ??= text.Length + effectiveStart - block.Span.Start;
                changeEnd = text.Length + effectiveEnd - block.Span.Start;
                text.Append(source, block.Span.Start, block.Span.Length);
            }
            else
            {
                if (!TrySlice(block.Inline!, source, innerStart, effectiveStart, out var before)
                    || !TrySlice(block.Inline!, source, effectiveStart, effectiveEnd, out var selectedText)
                    || !TrySlice(block.Inline!, source, effectiveEnd, innerEnd, out var after)
                    || string.IsNullOrWhiteSpace(selectedText)) return false;

                if (!string.IsNullOrWhiteSpace(before)) text.Append(headingPrefix).Append(ProtectBoundarySyntax(before.TrimEnd('\r', '\n'), headingPrefix)).Append(paragraphEnding);
                text.Append(prefix);
                var replacement = selectedText.Trim('\r', '\n');
                // Headings must stay on one line, so line breaks become spaces. A "> " prefix is
                // repeated on each new line, and other prefixes get continuation lines indented by
                // the prefix width, e.g. "1. " gives three spaces.
                if (prefix.StartsWith('#')) replacement = replacement.ReplaceLineEndings(" ");
                else if (prefix.Length != 0) replacement = replacement.ReplaceLineEndings(lineEnding + (prefix == "> " ? prefix : new string(' ', prefix.Length)));
                replacement = ProtectBoundarySyntax(replacement, prefix);
                var selectedSpan = source.AsSpan(effectiveStart, effectiveEnd - effectiveStart);
                // Finds the original selected text inside the rewritten text so that only it is
                // reselected; when escaping or line-ending changes prevent a match, the whole
                // replacement is selected instead.
                var cut = replacement.AsSpan().IndexOf(selectedSpan, StringComparison.Ordinal);
                changeStart ??= text.Length + Math.Max(cut, 0);
                changeEnd = text.Length + (cut >= 0 ? cut + selectedSpan.Length : replacement.Length);
                text.Append(replacement);
                if (!string.IsNullOrWhiteSpace(after)) text.Append(paragraphEnding).Append(headingPrefix).Append(ProtectBoundarySyntax(after.TrimStart('\r', '\n'), headingPrefix));
            }

            if (attachedAfter)
            {
                var nextLine = editor.Document.GetLineByOffset(block.Span.End).NextLine;
                if (nextLine is not null && !string.IsNullOrWhiteSpace(editor.Document.GetText(nextLine)))
                {
                    text.Append(lineEnding);
                    trailingBreakAdded = true;
                }
            }
            copied = block.Span.End + 1;
        }

        if (changeStart is null) return false;
        var rewritten = text.ToString();
        // The document is only replaced when the text actually changed, so an unchanged block
        // causes no edit.
        if (!source.AsSpan(replaceStart, copied - replaceStart).SequenceEqual(rewritten.AsSpan())) editor.Document.Replace(replaceStart, copied - replaceStart, rewritten);
        editor.Select(replaceStart + changeStart!.Value, changeEnd - changeStart.Value);
        editor.Focus();
        return true;
    }

    internal static bool TryFence(TextEditor editor)
    {
        var source = editor.Document.Text;
        var start = editor.SelectionStart;
        var end = start + editor.SelectionLength;
        var selected = Markdig.Markdown.Parse(source, Pipeline).Where(block => block.Span.Start < end && block.Span.End >= start).ToArray();
        if (selected.Length == 0) return false;

        var lineEnding = LineEnding(source);
        var first = selected[0];
        var last = selected[^1];
        // The replaced range is widened to whole blocks so partial blocks at either edge can be
        // rewritten as separate blocks.
        var replaceStart = Math.Min(first.Span.Start, start);
        var replaceEnd = Math.Max(last.Span.End + 1, end);
        var before = "";
        var after = "";
        // Edge text is kept only when the selection starts after the first block's start or ends
        // before the last block's final character; a failed split aborts the fence.
        if (start > first.Span.Start && !TryKeepEdge(first, source, start, true, out before) || end <= last.Span.End && !TryKeepEdge(last, source, end, false, out after)) return false;

        var selectedBlock = source.Substring(start, end - start);
        // Uses the first line of the serialized code block as the fence, so the opening and
        // closing lines match.
        var fence = MarkdownVisualDocumentService.SerializeCodeBlock(selectedBlock, null).Split('\n')[0];
        var leading = string.IsNullOrWhiteSpace(before) ? "" : before.TrimEnd('\r', '\n') + lineEnding + lineEnding;
        var trailing = string.IsNullOrWhiteSpace(after) ? "" : lineEnding + lineEnding + after.TrimStart('\r', '\n');
        // With no trailing block, a line ending is still added when the next source character is
        // not a newline, so following text does not continue on the closing fence line.
        if (trailing.Length == 0 && replaceEnd < source.Length && source[replaceEnd] is not '\n' and not '\r') trailing = lineEnding;

        editor.Document.Replace(replaceStart, replaceEnd - replaceStart, leading + fence + lineEnding + selectedBlock + lineEnding + fence + trailing);
        editor.Select(replaceStart + leading.Length + fence.Length + lineEnding.Length, selectedBlock.Length);
        editor.Focus();
        return true;
    }

    private static string LineEnding(string source)
    {
        var newline = source.AsSpan().IndexOfAny('\r', '\n');
        // Reuses the first line ending found in the source, e.g. "a\r\nb" yields "\r\n"; a
        // document with no line break uses the platform default.
        return newline < 0 ? Environment.NewLine : source[newline] == '\n' ? "\n" : newline + 1 < source.Length && source[newline + 1] == '\n' ? "\r\n" : "\r";
    }

    private static bool TryKeepEdge(Block block, string source, int boundary, bool beforeSelection, out string text)
    {
        text = "";
        if (block is not ParagraphBlock and not HeadingBlock) return false;
        // Yields the inline text between the block's content edge and the boundary, prefixed with
        // the block's heading marker when the block is a heading.
        if (block is not LeafBlock { Inline: { } parent } || parent.FirstChild is not { } first || parent.LastChild is not { } last) return false;
        var innerStart = first.Span.Start;
        var innerEnd = last.Span.End + 1;
        var edge = Math.Clamp(boundary, innerStart, innerEnd);
        if (!TrySlice(parent, source, beforeSelection ? innerStart : edge, beforeSelection ? edge : innerEnd, out text)) return false;
        var headingPrefix = block is HeadingBlock heading ? new string('#', heading.Level) + " " : "";
        if (!string.IsNullOrWhiteSpace(text)) text = headingPrefix + ProtectBoundarySyntax(text, headingPrefix);
        return true;
    }

    private static string ProtectBoundarySyntax(string text, string prefix)
    {
        // A fragment that, on its own, parses as something other than a paragraph would change
        // meaning when it becomes a separate paragraph, so its start is escaped.
        if (prefix.Length == 0 && Markdig.Markdown.Parse(text, Pipeline).FirstOrDefault() is { } firstBlock and not ParagraphBlock)
        {
            var leading = 0;
            while (leading < text.Length && text[leading] is '\t' or ' ') leading++;
            // Four or more leading spaces, or any tab, would start an indented code block; the
            // first whitespace character is replaced with a character reference.
            if (leading >= 4 || text.AsSpan(0, leading).Contains('\t')) return "&#32;" + text[1..];

            var marker = leading;
            while (marker < text.Length && char.IsAsciiDigit(text[marker])) marker++;
            // Escapes the first punctuation or symbol after optional digits, e.g. "1. item"
            // becomes "1\. item" and "- x" becomes "\- x".
            if (marker < text.Length && char.IsAscii(text[marker]) && (char.IsPunctuation(text[marker]) || char.IsSymbol(text[marker]))) return text.Insert(marker, "\\");
        }
        // Inside a heading, a trailing run of # after whitespace would be read as a closing
        // sequence, so it is escaped, e.g. "C #" becomes "C \#".
        return prefix.StartsWith('#') ? Regex.Replace(text, """(?<=\s)#+(?=[ \t]*\z)""", @"\$0") : text;
    }

    /// <summary>
    /// Copies source text from start to end out of an inline container, walking its children in
    /// order. Fails when the range would cut through markup that cannot be rebuilt.
    /// </summary>
    private static bool TrySlice(ContainerInline parent, string source, int start, int end, out string text)
    {
        text = "";
        if (start >= end) return true;
        var result = new StringBuilder();
        var copied = start;
        foreach (var child in parent)
        {
            var childStart = child.Span.Start;
            var childEnd = child.Span.End + 1;
            if (childEnd <= start) continue;
            if (childStart >= end) break;
            if (childStart > copied) result.Append(source, copied, childStart - copied);
            var overlapStart = Math.Max(start, childStart);
            var overlapEnd = Math.Min(end, childEnd);
            if (overlapStart == childStart && overlapEnd == childEnd) result.Append(source, overlapStart, overlapEnd - overlapStart);
            else if (child is LiteralInline)
            {
                // A cut inside literal text must not split a surrogate pair or fall right after an
                // escaping backslash.
                if (!IsTextBoundary(source, overlapStart) || !IsTextBoundary(source, overlapEnd)) return false;
                result.Append(source, overlapStart, overlapEnd - overlapStart);
            }
            else if (child is LineBreakInline) result.Append(source, overlapStart, overlapEnd - overlapStart);
            else
            {
                if (child is not ContainerInline container || container.FirstChild is not { } childFirst || container.LastChild is not { } childLast || child is not (EmphasisInline or LinkInline { IsImage: false })) return false;
                var childContentStart = childFirst.Span.Start;
                var childContentEnd = childLast.Span.End + 1;
                // A cut inside an emphasis or link delimiter is rejected; otherwise the content is
                // sliced recursively and re-wrapped in the original delimiters.
                if (overlapStart > childStart && overlapStart < childContentStart || overlapEnd > childContentEnd && overlapEnd < childEnd || !TrySlice(container, source, Math.Max(overlapStart, childContentStart), Math.Min(overlapEnd, childContentEnd), out var inner)) return false;
                if (inner.Length > 0)
                {
                    var opening = source[childStart..childContentStart];
                    var closing = source[childContentEnd..childEnd];
                    if (child is EmphasisInline)
                    {
                        var selected = inner.Trim();
                        if (selected.Length == 0) result.Append(inner);
                        else
                        {
                            var leading = inner.Length - inner.TrimStart().Length;
                            // Whitespace is moved outside the emphasis delimiters, because
                            // delimiters next to whitespace would not parse as emphasis.
                            result.Append(inner, 0, leading).Append(opening).Append(selected).Append(closing).Append(inner.AsSpan(leading + selected.Length));
                        }
                    }
                    else
                    {
                        // Shortcut or collapsed reference links take their label from their text,
                        // so a sliced text needs an explicit label, e.g. "[foo bar]" sliced to
                        // "foo" gives "[foo][foo bar]".
                        if (child is LinkInline { Reference: { } reference } && closing is "]" or "][]") closing = "][" + reference.Label + "]";
                        result.Append(opening).Append(inner).Append(closing);
                    }
                }
            }
            copied = overlapEnd;
        }
        if (copied < end) result.Append(source, copied, end - copied);
        text = result.ToString();
        return true;
    }

    private static bool IsTextBoundary(string source, int offset)
    {
        if (offset > 0 && offset < source.Length && char.IsSurrogatePair(source[offset - 1], source[offset])) return false;
        var slashes = 0;
        while (offset - slashes - 1 >= 0 && source[offset - slashes - 1] == '\\') slashes++;
        // An odd count of preceding backslashes means the character at offset is escaped, so
        // cutting there would separate it from its escape.
        return slashes % 2 == 0;
    }
}
