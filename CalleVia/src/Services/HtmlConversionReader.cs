/*
 * Converts an HTML string into a flat list of headings, paragraphs and list items made of
 * formatted text runs, plus a warning text that joins one message for each kind of content that
 * was dropped or simplified. The Reader collects runs from inline content until a block boundary
 * calls Flush, which turns the pending runs into one block. Formatting and links flow down the
 * recursion as parameters instead of shared state. Because the warnings live in a set, each
 * message appears at most once.
 */
using System.Text.RegularExpressions;
using AngleSharp.Dom;
using AngleSharp.Html.Parser;
using Ixberex.Documents;

namespace CalleVia.Services;

/// <summary>
/// Reads an HTML page, or the HTML rendered from Markdown, into the neutral document graph:
/// headings, paragraphs and list items with bold, italic, underline and portable links. Anything
/// else keeps its words and adds a warning.
/// </summary>
internal static class HtmlConversionReader
{
    private const string TableWarning = "Table cells become consecutive text paragraphs.";
    private const string StyleWarning = "Custom fonts, colors and advanced character styles use the destination's typography.";

    internal static DocumentConversionSource Read(string html, bool fromMarkdown, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(html);
        // The limit counts UTF-16 characters in the string, not bytes.
        if (html.Length > 16L * 1024 * 1024)
            throw new NotSupportedException("The HTML document exceeds the rich-text conversion limit.");
        using var document = new HtmlParser().ParseDocument(html);
        var reader = new Reader(cancellationToken);
        // Page styles only come from authored HTML; Markdown output carries none of its own.
        if (!fromMarkdown && document.QuerySelector("style, link[rel=stylesheet], [style]") is not null)
            reader.Warnings.Add("The converted document uses the destination's page layout and default typography.");
        // A document with no body element gives an empty block list.
        if (document.Body is { } body) reader.ReadBlocks(body, IxberexDocumentBlockKind.Paragraph, 0);
        return new(new IxberexDocumentGraph(reader.Blocks),
            reader.Warnings.Count == 0 ? null : string.Join(" ", reader.Warnings));
    }

    private sealed class Reader(CancellationToken cancellationToken)
    {
        private readonly List<IxberexDocumentRun> _runs = [];
        internal List<IxberexDocumentBlock> Blocks { get; } = [];
        internal HashSet<string> Warnings { get; } = [];

        /// <summary>Block-level children start new blocks; loose text and inline elements gather into one.</summary>
        internal void ReadBlocks(INode parent, IxberexDocumentBlockKind kind, int listLevel)
        {
            foreach (var child in parent.ChildNodes)
            {
                // Text and inline elements are added to the runs pending for the current block, so
                // text on either side of an inline tag joins one paragraph.
                if (child is not IElement element || !IsBlock(element.LocalName))
                {
                    ReadInline(child, false, false, false, null);
                    continue;
                }
                // Pending inline text is closed as a block of the enclosing kind before a block
                // element starts, so "a<p>b</p>" gives two blocks.
                Flush(kind, 0, listLevel);
                switch (element.LocalName)
                {
                    case "h1" or "h2" or "h3" or "h4" or "h5" or "h6":
                        ReadInline(element, false, false, false, null);
                        // The heading level is the digit in the tag name, so "h3" gives 3.
                        Flush(IxberexDocumentBlockKind.Heading, element.LocalName[1] - '0', 0);
                        break;
                    case "ul" or "ol":
                        // Nested lists sit one level deeper than the item that holds them.
                        var itemKind = element.LocalName == "ul" ? IxberexDocumentBlockKind.BulletedListItem : IxberexDocumentBlockKind.NumberedListItem;
                        // A list sits at level 0 when its context is a paragraph, and one level
                        // deeper when it sits inside a list item. Example: ul > li > ul > li gives
                        // outer items at 0 and inner items at 1.
                        var level = kind is IxberexDocumentBlockKind.Paragraph ? 0 : listLevel + 1;
                        foreach (var item in element.Children)
                            ReadBlocks(item, itemKind, level);
                        break;
                    case "pre":
                        Warnings.Add("Code blocks become ordinary paragraphs.");
                        // Preformatted text keeps its whitespace and inner line breaks. Only
                        // trailing newlines are removed, and inline formatting inside it is lost.
                        Add(new(element.TextContent.TrimEnd('\n')), preserve: true);
                        break;
                    case "table":
                        Warnings.Add(TableWarning);
                        // The selector finds every td and th descendant, and each cell's content
                        // is read as paragraphs in document order.
                        foreach (var cell in element.QuerySelectorAll("td, th"))
                            ReadBlocks(cell, IxberexDocumentBlockKind.Paragraph, 0);
                        break;
                    case "blockquote" or "hr":
                        Warnings.Add("Quotes and rules become ordinary paragraphs.");
                        ReadBlocks(element, kind, listLevel);
                        break;
                    default:
                        ReadBlocks(element, kind, listLevel);
                        break;
                }
                Flush(kind, 0, listLevel);
            }
            Flush(kind, 0, listLevel);
        }

        private void ReadInline(INode node, bool bold, bool italic, bool underline, string? link)
        {
            if (node is IText text)
            {
                // Runs of HTML whitespace collapse to a single space, as a browser would render
                // them.
                Add(new(Regex.Replace(text.Data, @"[ \t\r\n\f]+", " "), bold, italic, underline, link), preserve: false);
                return;
            }
            if (node is not IElement element) return;
            switch (element.LocalName)
            {
                case "script" or "style" or "template" or "noscript" or "head" or "title":
                    return;
                case "br":
                    // A line break is a literal newline run that Add does not trim. It also
                    // removes a leading space from the next collapsed run.
                    Add(new("\n", bold, italic, underline, link), preserve: true);
                    return;
                case "img":
                    Warnings.Add("Images are represented by their descriptions where available.");
                    if (!string.IsNullOrWhiteSpace(element.GetAttribute("alt"))) Add(new(element.GetAttribute("alt")!, bold, italic, underline, link), preserve: false);
                    return;
                case "strong" or "b":
                    bold = true;
                    break;
                case "em" or "i":
                    italic = true;
                    break;
                case "u" or "ins":
                    underline = true;
                    break;
                // A link without an href matches no case and is read as plain inline content.
                case "a" when element.GetAttribute("href") is { } href:
                    link = DocumentConversionSource.PortableLink(href);
                    // The link text is kept; only the link target is dropped.
                    if (link is null) Warnings.Add("Unsupported links become ordinary text.");
                    break;
                case "code" or "kbd" or "samp" or "s" or "del" or "strike" or "sub" or "sup" or "mark" or "font":
                    Warnings.Add(StyleWarning);
                    break;
                case "input":
                    Warnings.Add("Form controls and task checkboxes are left out.");
                    return;
            }
            // Any element not handled above, such as span, passes the current formatting on to its
            // children.
            foreach (var child in element.ChildNodes) ReadInline(child, bold, italic, underline, link);
        }

        /// <summary>Collapsed whitespace never doubles across runs or starts a line.</summary>
        private void Add(IxberexDocumentRun run, bool preserve)
        {
            var text = run.Text;
            // A leading space is dropped when no run is pending or the previous run already ends
            // in a space or newline. Example: "a " followed by " b" stores "a " and "b".
            if (!preserve && text.StartsWith(' ') && (_runs.Count == 0 || _runs[^1].Text.EndsWith(' ') || _runs[^1].Text.EndsWith('\n')))
                text = text[1..];
            if (text.Length > 0) _runs.Add(run with { Text = text });
        }

        private void Flush(IxberexDocumentBlockKind kind, int headingLevel, int listLevel)
        {
            cancellationToken.ThrowIfCancellationRequested();
            while (_runs.Count > 0 && _runs[^1].Text.TrimEnd(' ').Length == 0) _runs.RemoveAt(_runs.Count - 1);
            if (_runs.Count == 0) return;
            _runs[^1] = _runs[^1] with { Text = _runs[^1].Text.TrimEnd(' ') };
            // The same paragraph limit as the other conversion sources.
            if (Blocks.Count == 20000)
                throw new NotSupportedException("The document has too many paragraphs to convert.");
            Blocks.Add(new(kind, _runs.ToArray(), headingLevel, listLevel));
            // Clearing the runs here means each block owns only the runs gathered since the
            // previous flush.
            _runs.Clear();
        }

        private static bool IsBlock(string name) => name is "p" or "h1" or "h2" or "h3" or "h4" or "h5" or "h6"
            or "ul" or "ol" or "li" or "table" or "pre" or "blockquote" or "hr" or "div" or "section" or "article"
            or "main" or "header" or "footer" or "nav" or "aside" or "figure" or "figcaption" or "dl" or "dt" or "dd"
            or "address" or "details" or "summary" or "form" or "fieldset";
    }
}
