/*
 * Converts an in-memory document graph into the bytes of a new file in a chosen format.
 * DescribeStyleChanges returns a user-facing notice about formatting the target will not keep, and
 * RenderAsync runs Render on the thread pool. Render sends Word output through ToWordGraph and
 * AppendWordRun to WordDocumentService. All other formats go through the Ixberex exporter:
 * Markdown has its underline removed, plain text is trimmed, and HTML is rewrapped in a fixed page
 * shell.
 */
using System.Net;
using System.Text;
using AngleSharp;
using AngleSharp.Html.Dom;
using AngleSharp.Html.Parser;
using CalleVia.Models;
using Ixberex.Documents;

namespace CalleVia.Services;

using DocumentFormat = CalleVia.Models.DocumentFormat;

/// <summary>Produces an editable native file without changing document state.</summary>
internal static class DocumentConversionOutput
{
    /// <summary>
    /// No byte-order mark is written, and decoding throws on invalid UTF-8 instead of substituting
    /// characters.
    /// </summary>
    private static readonly UTF8Encoding Utf8 = new(false, true);

    internal static string? DescribeStyleChanges(IxberexDocumentGraph content, DocumentFormat target)
    {
        // Checks run in order and only the first match is returned. For plain text, any
        // non-paragraph block or any bold, italic, underlined or linked run triggers the notice.
        if (target == DocumentFormat.PlainText &&
            content.Blocks.Any(block => block.Kind != IxberexDocumentBlockKind.Paragraph ||
                block.Runs.Any(run => run.Bold || run.Italic || run.Underline || run.Hyperlink is not null)))
            return "The text copy keeps the words and uses plain-text formatting.";

        if ((target is DocumentFormat.Markdown) &&
            content.Blocks.Any(block => block.Runs.Any(run => run.Underline)))
            return "Underlined text is included as ordinary Markdown text.";

        if ((target is DocumentFormat.Html or DocumentFormat.WordOpenXml or DocumentFormat.Pdf) &&
            content.Blocks.Any(block => block.ListLevel > 0))
            return "The converted document represents nested lists with indentation.";

        return null;
    }

    internal static Task<byte[]> RenderAsync(
        IxberexDocumentGraph content, DocumentFormat target, string title,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(content);
        // The token both cancels the queued work and is checked inside Render between stages.
        return Task.Run(() => Render(content, target, title, cancellationToken), cancellationToken);
    }

    private static byte[] Render(
        IxberexDocumentGraph content, DocumentFormat target, string title, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        // Word output bypasses the exporter and builds its package from ToWordGraph.
        if (target == DocumentFormat.WordOpenXml)
            return WordDocumentService.CreateNewPackageBytes(ToWordGraph(content, token));

        var format = target switch
        {
            DocumentFormat.Markdown => IxberexDocumentExportFormat.Markdown,
            DocumentFormat.PlainText => IxberexDocumentExportFormat.PlainText,
            DocumentFormat.Html => IxberexDocumentExportFormat.Html,
            DocumentFormat.Pdf => IxberexDocumentExportFormat.Pdf,
            _ => throw new NotSupportedException("This file type cannot be created by document conversion.")
        };
        // An empty document in Markdown or plain text yields a zero-length file, while HTML and
        // PDF still go through the exporter.
        if (content.Blocks.Count == 0 && target is DocumentFormat.Markdown or DocumentFormat.PlainText)
            return [];

        // Underline is cleared on each run while every other run and block field is copied, which
        // matches the Markdown notice in DescribeStyleChanges.
        if (target == DocumentFormat.Markdown && content.Blocks.Any(block => block.Runs.Any(run => run.Underline)))
            content = new IxberexDocumentGraph(content.Blocks.Select(block => new IxberexDocumentBlock(
                block.Kind, block.Runs.Select(run => run.Underline
                    ? new IxberexDocumentRun(run.Text, run.Bold, run.Italic, false, run.Hyperlink)
                    : run), block.HeadingLevel, block.ListLevel)));
        var bytes = IxberexDocumentExportService.Render(
            new IxberexDocumentExportRequest(content, format, title), token).CopyBytes();
        token.ThrowIfCancellationRequested();
        if (target == DocumentFormat.PlainText)
            return bytes.AsSpan(0, bytes.Length - 1).ToArray();
        if (target != DocumentFormat.Html)
            return bytes;

        // Only the contents of the exported main element are kept. They are placed in a fixed page
        // shell with the title HTML-encoded and line breaks trimmed from both ends of the body.
        using var document = new HtmlParser().ParseDocument(Utf8.GetString(bytes));
        var main = document.QuerySelector("main") ??
            throw new InvalidDataException("Generated HTML has no main content.");
        foreach (var link in main.QuerySelectorAll("a[href]"))
        {
            var href = link.GetAttribute("href");
            // Removing href and setting it again moves it to the end of the element's attribute
            // list, so it serializes after any other attributes.
            link.RemoveAttribute("href");
            link.SetAttribute("href", href);
        }
        var html = "<!DOCTYPE html>\r\n<html>\r\n<head>\r\n  <meta charset=\"utf-8\">\r\n  <style id=\"ixberex-default-typography\">body { font-family: \"Segoe UI Variable Text\", \"Segoe UI\", sans-serif; font-size: 16px; line-height: 1.6; }</style>\r\n</head>\r\n<body></body>\r\n</html>\r\n"
            .Replace("</head>", "  <title>" + WebUtility.HtmlEncode(title) + "</title>\r\n</head>", StringComparison.Ordinal)
            .Replace("<body></body>", "<body>" + main.InnerHtml.Trim('\r', '\n') + "</body>", StringComparison.Ordinal);
        return Utf8.GetBytes(html);
    }

    internal static WordDocumentGraph ToWordGraph(
        IxberexDocumentGraph content, CancellationToken cancellationToken = default)
    {
        var blocks = new List<WordBlock>(content.Blocks.Count);
        foreach (var block in content.Blocks)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var inlines = new List<WordInline>();
            foreach (var run in block.Runs)
            {
                // A linked run collects its pieces in a separate list, which is then wrapped in
                // one WordHyperlink. A link whose text produced no pieces is dropped.
                var parts = run.Hyperlink is null ? inlines : new List<WordInline>();
                AppendWordRun(parts, run);
                if (run.Hyperlink is not null && parts.Count > 0)
                    inlines.Add(new WordHyperlink(run.Hyperlink, parts));
            }
            // Only bulleted and numbered items get list info; every other kind gets none and
            // therefore no indent.
            WordListInfo? list = block.Kind switch
            {
                IxberexDocumentBlockKind.BulletedListItem => new(WordListMarkerKind.Bullet, 0, 1),
                IxberexDocumentBlockKind.NumberedListItem => new(WordListMarkerKind.Decimal, 0, 1),
                _ => null
            };
            // The heading level is passed only for heading blocks. List items above level zero
            // indent 18 points per level, so level 2 gives 36 points.
            blocks.Add(new WordParagraph(inlines, block.Kind == IxberexDocumentBlockKind.Heading ? block.HeadingLevel : null,
                LeftIndentPoints: list is not null && block.ListLevel > 0 ? block.ListLevel * 18d : null,
                List: list));
        }
        // An empty graph still gets one empty paragraph, so the package always contains at least
        // one block.
        if (blocks.Count == 0)
            blocks.Add(new WordParagraph([]));
        return new WordDocumentGraph(blocks);
    }

    private static void AppendWordRun(List<WordInline> parts, IxberexDocumentRun run)
    {
        // False flags become null rather than false.
        var style = new WordTextStyle(Bold: run.Bold ? true : null, Italic: run.Italic ? true : null,
            Underline: run.Underline ? true : null);
        var text = run.Text;
        var cursor = 0;
        for (var i = 0; i < text.Length; i++)
        {
            // Tabs become WordTab, and each CR, LF or CRLF pair becomes one line break. For
            // "a\r\nb" this gives run "a", a break, then run "b", all in the same style.
            if (text[i] is not ('\t' or '\n' or '\r')) continue;
            if (cursor < i) parts.Add(new WordTextRun(text[cursor..i], style));
            parts.Add(text[i] == '\t' ? new WordTab() : new WordBreak(WordBreakKind.Line));
            if (text[i] == '\r' && i + 1 < text.Length && text[i + 1] == '\n') i++;
            cursor = i + 1;
        }
        if (cursor < text.Length) parts.Add(new WordTextRun(text[cursor..], style));
    }
}
