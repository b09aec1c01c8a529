/*
 * Converts the HTML that a clipboard data object carries into a Markdown string, or yields null
 * when that HTML is absent, too large or holds markup this code does not convert. TryRead reads
 * the HTML. ExtractFragment finds the copied range using the CF_HTML header's byte offsets or the
 * StartFragment/EndFragment comments. ConvertFragment parses that range with its surrounding
 * markup and trims the DOM back to it. Contents and Convert then walk the nodes, emitting blocks
 * separated by blank lines, while an InlineWriter builds each paragraph's escaped, emphasised
 * text. Unsupported constructs and output longer than Limit characters throw
 * NotSupportedException, which TryRead turns into null.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using AngleSharp.Dom;
using AngleSharp.Html.Dom;
using CalleVia.Models;
using System.Text.RegularExpressions;

namespace CalleVia.Services;

internal static class HtmlClipboardMarkdown
{
    /// <summary>
    /// Limit caps the raw HTML, each bounded builder and the returned text, all counted in
    /// characters. Utf8 writes no BOM and throws on invalid data, so unpaired surrogates or offsets
    /// that split a character raise ArgumentException subclasses, which TryRead catches.
    /// </summary>
    private const int Limit = 262_144; private static readonly UTF8Encoding Utf8 = new(false, true);
    private const string FragmentStartMarker = "<!--StartFragment-->";
    private const string FragmentEndMarker = "<!--EndFragment-->";
    /// <summary>
    /// One parsing service with fixed limits is shared by every conversion.
    /// </summary>
    private static readonly HtmlDocumentService Documents = new(new HtmlDocumentLimits(16 * 1024 * 1024,
        8 * 1024 * 1024, 100_000, 1000, 16_384, Limit, 16_384, 64));
    /// <summary>
    /// Returns null when the data also carries CalleVia.RenderedText, has no HTML, or holds HTML
    /// over Limit. It also returns null when no non-empty fragment is found, the result is empty or
    /// too long, or a listed exception is thrown; clipboard COM failures surface as
    /// ExternalException.
    /// </summary>
    internal static string? TryRead(ITypedDataObject data)
    {
        try
        {
            if (!data.GetDataPresent("CalleVia.RenderedText", false) &&
                data.TryGetData<string>(DataFormats.Html, false, out string? html) && html.Length <= Limit &&
                ExtractFragment(html) is { Length: > 0 } fragment)
            {
                string value = ConvertFragment(fragment);
                // Conversion drops leading and trailing whitespace, so for single-line text it is
                // copied back from the plain-text flavour. For example, plain " foo " with
                // converted "foo" gives " foo ".
                if (value.Length > 0 && !value.Contains('\n') &&
                    data.TryGetData<string>(DataFormats.UnicodeText, false, out string? plain) && !plain.Contains('\n') &&
                    !plain.Contains('\r'))
                {
                    if (plain.StartsWith(' ') && !value.StartsWith(' ')) value = " " + value;
                    if (plain.EndsWith(' ') && !value.EndsWith(' ')) value += " ";
                }
                return value is { Length: > 0 and <= Limit } ? value : null;
            }
            return null;
        }
        catch (Exception exception) when (exception is HtmlProjectionLimitException or NotSupportedException
            or InvalidDataException or ArgumentException or ExternalException) { return null; }
    }
    /// <summary>
    /// Returns character positions of the copied range, or null when a CF_HTML header is present
    /// but neither usable offsets nor fragment comments are. Raw HTML without a header or comments
    /// is taken whole.
    /// </summary>
    private static Fragment? ExtractFragment(string value)
    {
        // Trailing NUL padding would otherwise count toward the byte length checked against
        // EndFragment.
        value = value.TrimEnd('\0');
        if (value.StartsWith("Version:", StringComparison.OrdinalIgnoreCase))
        {
            int bodyStart = value.IndexOf('<');
            // The header is the text before the first '<' and must begin within 8192 characters.
            if (bodyStart < 0 || bodyStart > 8192) return null;
            string header = value[..bodyStart];
            // The header offsets count UTF-8 bytes from the start of the whole payload. The
            // fragment may not begin inside the header and may not end before it starts.
            if (TryOffset(header, "StartFragment:", out int startOffset) &&
                TryOffset(header, "EndFragment:", out int endOffset) &&
                startOffset >= bodyStart && endOffset >= startOffset)
            {
                byte[] bytes = Utf8.GetBytes(value);
                if (endOffset > bytes.Length) return null;
                // Byte offsets become character indexes by decoding the preceding bytes. For
                // example, one "é" (two bytes) before the fragment maps byte offset 120 to
                // character 119.
                int startCharacter = Utf8.GetCharCount(bytes, 0, startOffset);
                int length = Utf8.GetCharCount(bytes, startOffset, endOffset - startOffset);
                // This catches non-ASCII header text, where byte and character positions differ.
                if (startCharacter < bodyStart) return null;
                // Source is the HTML after the header, so the offsets are shifted by bodyStart.
                return new Fragment(value[bodyStart..], startCharacter - bodyStart, length);
            }
            // Offsets are missing or invalid, so the comment markers are used if present, after
            // the header is removed.
            if (!value.Contains(FragmentStartMarker, StringComparison.OrdinalIgnoreCase)) return null;
            value = value[bodyStart..];
        }
        int start = value.IndexOf(FragmentStartMarker, StringComparison.OrdinalIgnoreCase);
        if (start < 0) return new Fragment(value, 0, value.Length);
        int end = value.IndexOf(FragmentEndMarker, start + FragmentStartMarker.Length,
            StringComparison.OrdinalIgnoreCase);
        start += FragmentStartMarker.Length;
        // A start comment with no matching end comment rejects the payload.
        return end < 0 ? null : new Fragment(value, start, end - start);
    }
    /// <summary>
    /// Start and Length are character positions within Source.
    /// </summary>
    private sealed record Fragment(string Source, int Start, int Length);
    private static string ConvertFragment(Fragment fragment)
    {
        string paste = fragment.Source.Substring(fragment.Start, fragment.Length);
        // The fragment is only part of the source. The whole document is parsed so that enclosing
        // elements, such as a surrounding ol, pre or b, shape the parse and the inherited style.
        if (fragment.Source.Length != paste.Length)
        {
            string token = Guid.NewGuid().ToString("N");
            // The end marker is inserted first so that fragment.Start still points at the same
            // character when the start marker goes in. A GUID keeps the markers distinct from any
            // comments already in the page.
            string html = fragment.Source.Insert(fragment.Start + fragment.Length, "<!--end" + token + "-->")
                .Insert(fragment.Start, "<!--start" + token + "-->");
            using (IHtmlDocument document = Documents.CreateProjectionSnapshot(html).Document)
            {
                if (document.Body is { } body && FindBoundary(body, "start" + token) is { } start &&
                    FindBoundary(body, "end" + token) is { } end)
                {
                    // Trimming before the start marker can remove the end marker if the parser
                    // placed it earlier in the tree. In that case, or when a marker is not found
                    // as a comment, the fragment alone is parsed below.
                    TrimBoundary(start, body, true);
                    if (body.Contains(end))
                    {
                        TrimBoundary(end, body, false);
                        return Contents(body, default);
                    }
                }
            }
        }
        // Fallback: parse only the fragment text, with no surrounding context.
        IHtmlDocument single=Documents.CreateProjectionSnapshot(paste).Document;try{return single.Body is { } singleBody?Contents(singleBody,default):"";}finally{single?.Dispose();}
    }
    /// <summary>
    /// Depth-first search for the first comment node whose text equals marker.
    /// </summary>
    private static IComment? FindBoundary(INode node, string marker)
    {
        if (node is IComment comment && comment.Data == marker) return comment;
        foreach (INode child in node.ChildNodes)
            if (FindBoundary(child, marker) is { } found) return found;
        return null;
    }
    /// <summary>
    /// Walks from the marker up to body, removing every sibling on one side at each level while
    /// keeping the ancestors. For example, body
    /// &lt;p&gt;a&lt;b&gt;b&lt;!--m--&gt;c&lt;/b&gt;&lt;/p&gt; with before=true becomes
    /// &lt;p&gt;&lt;b&gt;c&lt;/b&gt;&lt;/p&gt;.
    /// </summary>
    private static void TrimBoundary(IComment marker, IElement body, bool before)
    {
        INode node = marker;
        while (node != body && node.Parent is { } parent)
        {
            while ((before ? node.PreviousSibling : node.NextSibling) is { } sibling) parent.RemoveChild(sibling);
            node = parent;
        }
        marker.Parent?.RemoveChild(marker);
    }

    /// <summary>
    /// Only the first header line starting with field is parsed. Surrounding whitespace and a sign
    /// are accepted, and a failed parse returns false.
    /// </summary>
    private static bool TryOffset(string header, string field, out int offset)
    {
        foreach (ReadOnlySpan<char> line in header.AsSpan().EnumerateLines())
            if (line.StartsWith(field.AsSpan(), StringComparison.OrdinalIgnoreCase))
                return int.TryParse(line[field.Length..].Trim(), NumberStyles.Integer,
                    CultureInfo.InvariantCulture, out offset);
        offset = -1; return false;
    }
    /// <summary>
    /// Inherited inline formatting. The default value means plain text with no link.
    /// </summary>
    private readonly record struct Style(bool Bold, bool Italic, bool Strike, string? Link, bool PreWrap);
    /// <summary>
    /// Builds one paragraph: _text holds the current run in _style, and _paragraph holds the
    /// finished Markdown.
    /// </summary>
    private sealed class InlineWriter
    {
        private readonly StringBuilder _paragraph = new();
        private readonly StringBuilder _text = new();
        private Style _style;
        private bool _pendingSpace;
        /// <summary>
        /// Unless PreWrap is set, whitespace collapses into a single pending space. Under PreWrap a
        /// newline becomes a hard break and other characters are kept.
        /// </summary>
        internal void Text(string data, Style style)
        {
            foreach (char character in data)
            {
                if (style.PreWrap && character == '\n') Break();
                else if (!style.PreWrap && character is ' ' or '\t' or '\n' or '\r' or '\f')
                    _pendingSpace = true;
                else
                {
                    Begin(style);
                    _text.Append(character);
                }
            }
        }
        /// <summary>
        /// A change of style closes the run first, so a pending space falls between the emphasis
        /// markers rather than inside them. For example, "a " then bold "b" gives "a **b**". A
        /// space pending at the start of the paragraph or just after a break is dropped.
        /// </summary>
        private void Begin(Style style)
        {
            if (_style != style) FlushText();
            _style = style;
            if (_pendingSpace && _text.Length > 0) _text.Append(' ');
            else if (_pendingSpace && _paragraph.Length > 0 && _paragraph[^1] is not '\n') _paragraph.Append(' ');
            _pendingSpace = false;
        }
        internal void Break()
        {
            // Two trailing spaces before the newline form a Markdown hard line break.
            FlushText(); _pendingSpace = false; AppendBounded(_paragraph, "  \n");
        }
        internal void Code(string text, Style style)
        {
            // Begin places any pending space before the code span. The span is added straight to
            // _paragraph and is not escaped as text.
            FlushText();
            Begin(style);
            if (text.Length > 0) AppendBounded(_paragraph,
                Wrap(MarkdownVisualDocumentService.WrapInlineCode(text), style));
        }
        private void FlushText()
        {
            if (_text.Length == 0) return;
            // A run starting a line is also guarded against being read as a block marker. For
            // example, "12. x" becomes "12\. x", "- x" becomes "\- x", and a run that is only
            // "===" is prefixed with a backslash.
            string value = MarkdownVisualDocumentService.EscapeInlineText(_text.ToString());
            value = value.Replace("#", @"\#", StringComparison.Ordinal);
            if (_paragraph.Length == 0 || _paragraph[^1] is '\n')
            {
                value = Regex.Replace(value, @"^(\d{1,9})([.)])(?=\s|$)", @"$1\$2");
                if (Regex.IsMatch(value, @"^(?:[-+]\s|[-=]{3,}$)")) value = @"\" + value;
            }
            AppendBounded(_paragraph, Wrap(value, _style));
            _text.Clear();
        }
        /// <summary>
        /// Italic is innermost and the link is outermost. For example, bold italic "x" linked to d
        /// gives "[***x***](d)".
        /// </summary>
        private static string Wrap(string content, Style style)
        {
            if (style.Italic) content = "*" + content + "*";
            if (style.Bold) content = "**" + content + "**";
            if (style.Strike) content = "~~" + content + "~~";
            if (style.Link is { } link) content = "[" + content + "](" +
                MarkdownVisualDocumentService.EscapeLinkDestination(link) + ")";
            return content;
        }
        /// <summary>
        /// Trailing pending whitespace is discarded and the writer is emptied for reuse.
        /// </summary>
        internal string Finish()
        {
            FlushText();
            string line = _paragraph.ToString(); _paragraph.Clear(); _pendingSpace = false;
            return line;
        }
    }
    /// <summary>
    /// A mutable struct passed by ref so that hasBlock changes reach the caller. Each Contents call
    /// owns its own Output.
    /// </summary>
    private struct Output
    {
        public bool hasBlock;
        public StringBuilder blocks;
        public InlineWriter line;
    }
    /// <summary>
    /// Blocks are separated by a blank line. An empty value still adds that separator.
    /// </summary>
    private static void Block(string value, ref Output output)
    {
        if (output.hasBlock) AppendBounded(output.blocks, "\n\n");
        AppendBounded(output.blocks, value);
        output.hasBlock = true;
    }
    /// <summary>
    /// The bound applies to this builder only, so each nested Contents result is capped separately.
    /// The exception ends the whole conversion.
    /// </summary>
    private static void AppendBounded(StringBuilder output, string value)
    {
        if (value.Length > Limit - output.Length)
            throw new NotSupportedException("The formatted clipboard fragment exceeds the paste size limit.");
        output.Append(value);
    }

    private static void Flush(ref Output output)
    {
        string fragment = output.line.Finish();
        if (fragment.Length > 0) Block(fragment, ref output);
    }
    /// <summary>
    /// Converts a container's children into a standalone Markdown string, used for the body,
    /// paragraphs, headings, list items and quotes.
    /// </summary>
    private static string Contents(IElement container, Style style)
    {
        Output output = new() { hasBlock = false, blocks = new(), line = new() };
        foreach (INode node in container.ChildNodes) Convert(node, style, ref output);
        Flush(ref output);
        return output.blocks.ToString();
    }
    private static void Convert(INode node, Style inherited, ref Output output)
    {
        if (node is IText text) {output.line.Text(text.Data,inherited); return; }
        // Comments and other non-element nodes are ignored, as are elements marked hidden or
        // aria-hidden="true", along with their subtrees.
        if (node is not IElement element || element.HasAttribute("hidden") ||
            string.Equals(element.GetAttribute("aria-hidden"), "true", StringComparison.OrdinalIgnoreCase)) return;
        string tag = element.LocalName;
        if (tag is "script" or "button" or "style" or "template" or "noscript" or "head" or "meta"
            or "link") return;
        // These elements have no conversion here, so the whole HTML result is abandoned.
        if (tag is "table" or "input" or "svg" or "math" or "iframe" or "object" or "canvas")
            throw new NotSupportedException("Use the plain-text representation for this clipboard fragment.");
        // The tag adds emphasis to the inherited style. An a element replaces the link, and its
        // value may be null, before the inline CSS overrides it.
        Style style = inherited with
        {
            Bold = inherited.Bold || tag is "b" or "strong", Italic = inherited.Italic || tag is "i" or "em",
            Strike = inherited.Strike || tag is "s" or "strike" or "del",
            Link = tag == "a" ? DocumentConversionSource.PortableLink(element.GetAttribute("href")) : inherited.Link
        };
        if (!ApplyCss(element, ref style)) return;
        switch (tag)
        {
            case "br":
                // Breaks carrying either class are skipped and produce no line break.
                if (!element.ClassList.Contains("Apple-interchange-newline") &&
                    !element.ClassList.Contains("ProseMirror-trailingBreak"))
                    output.line.Break();
                return;
            case "img":
                // An empty alt is allowed and adds nothing. A missing alt rejects the paste.
                if (element.GetAttribute("alt") is { } alt) output.line.Text(alt, style);
                else throw new NotSupportedException();
                return;
            case "code":
                output.line.Code(element.TextContent, style);
                return;
            case "hr":
                Flush(ref output); Block("---", ref output); return;
            case "pre":
                Flush(ref output);
                string code = element.TextContent.ReplaceLineEndings("\n");
                // Only one final newline is removed. The language is the first child element's
                // "language-" class minus its nine-character prefix.
                if (code.EndsWith('\n')) code = code[..^1];
                string? language = element.FirstElementChild?.ClassList.FirstOrDefault(static c
                    => c.StartsWith("language-", StringComparison.OrdinalIgnoreCase))?[9..];
                Block(MarkdownVisualDocumentService.SerializeCodeBlock(code, language), ref output);
                return;
            case "ol" or "ul":
                Flush(ref output);
                Block(RenderList(element, style), ref output);
                return;
            case "blockquote":
                Flush(ref output);
                // Each line of the quoted content is prefixed. For example, "a\n\nb" becomes ">
                // a\n>\n> b".
                Block(string.Join("\n", Contents(element, style).Split('\n')
                    .Select(static s => s.Length == 0 ? ">" : "> " + s)), ref output);
                return;
            case "h1" or "h2" or "h3" or "h4" or "h5" or "h6":
                Flush(ref output);
                // The heading level is the tag's digit, so h3 gives "### ".
                Block(new string('#', tag[1] - '0') + " " + Contents(element, style), ref output);
                return;
            case "p":
                Flush(ref output);
                string paragraph = Contents(element, style);
                // A paragraph holding only a line break, as with <p><br></p>, becomes an empty
                // block.
                Block(paragraph == "  \n" ? "" : paragraph, ref output);
                return;
            // Block containers share the current Output but start and end their content on block
            // boundaries.
            case "div" or "nav" or "main" or "section" or "article" or "aside" or "header"
                or "footer" or "figure" or "figcaption":
                Flush(ref output);
                foreach (INode child in element.ChildNodes) Convert(child, style, ref output);
                Flush(ref output);
                return;
            // Inline and unknown elements pass their children through with the updated style.
            default:
                foreach (INode child in element.ChildNodes) Convert(child, style, ref output);
                return;
        }
    }

    /// <summary>
    /// Items are joined by single newlines. Reversed lists, a start value that fails to parse,
    /// non-li children and li value attributes all throw NotSupportedException. Only element
    /// children are read, so text between items is ignored.
    /// </summary>
    private static string RenderList(IElement list, Style style)
    {
        bool ordered = list.LocalName == "ol";
        if (list.HasAttribute("reversed")) throw new NotSupportedException();
        int number = 1;
        if (list.HasAttribute("start") && !int.TryParse(list.GetAttribute("start"), out number))
            throw new NotSupportedException();
        StringBuilder output = new();
        foreach (IElement item in list.Children)
        {
            bool unsupported = item.LocalName != "li" || item.HasAttribute("value");
            // Ordered numbers are kept between 0 and nine digits.
            unsupported = unsupported || (ordered && number is < 0 or > 999999999);
            if (unsupported) throw new NotSupportedException();
            string marker = ordered ? number.ToString(CultureInfo.InvariantCulture) + ". " : "- ";
            ++number;
            // Continuation lines are indented by the marker width so they stay inside the item.
            // For example, "a\n\nb" under "- " becomes "- a\n  \n  b".
            string spaces = new(' ', marker.Length);
            string content = Contents(item, style);
            // The indented size is estimated in long before Replace builds the larger string.
            if (content.Length + (long)content.Count(static c => c == '\n') * spaces.Length > Limit)
                throw new NotSupportedException("The indented clipboard list exceeds the paste size limit.");
            if (output.Length > 0)
                AppendBounded(output, "\n");
            AppendBounded(output, marker);
            AppendBounded(output, content.Replace("\n", "\n" + spaces, StringComparison.Ordinal));
        }
        return output.ToString();
    }
    /// <summary>
    /// Returns false when inline CSS hides the element. Later declarations override earlier ones,
    /// and a recognised property with any other value clears that flag, so font-weight:normal
    /// un-bolds a b element.
    /// </summary>
    private static bool ApplyCss(IElement element, ref Style style)
    {
        if (element.GetAttribute("style") is not { } css) return true;
        foreach (string declaration in css.Split(';',
            StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // Splitting at the first colon only keeps values that contain colons intact.
            string[] parts = declaration.Split(':', 2, StringSplitOptions.TrimEntries);
            if (parts.Length != 2) continue;
            string value = parts[1].ToLowerInvariant().Replace("!important", "").Trim();
            switch (parts[0].ToLowerInvariant())
            {
                case "display" when value == "none":
                case "visibility" when value is "hidden" or "collapse":
                    return false;
                case "font-weight":
                    // Bold means bold, bolder or a numeric weight of at least 600.
                    style = style with { Bold = value is "bold" or "bolder" || (int.TryParse(value, out int weight) && weight >= 600) };
                    break;
                case "font-style":
                    style = style with { Italic = value is "italic" or "oblique" };
                    break;
                case "text-decoration" or "text-decoration-line":
                    // Any value lacking line-through clears strike, even one inherited from an s
                    // tag.
                    style = style with { Strike = value.Contains("line-through", StringComparison.Ordinal) };
                    break;
                case "white-space":
                    // PreWrap comes only from CSS; pre elements are handled separately as code
                    // blocks.
                    style = style with { PreWrap = value is "pre" or "pre-wrap" or "break-spaces" };
                    break;
            }
        }
        return true;
    }
}
