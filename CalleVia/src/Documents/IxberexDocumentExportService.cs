/*
 * Turns a document graph into the bytes of one export format and supplies that format's file
 * extension, MIME type and a file name that can be written to disk. Render picks the writer from
 * the requested format. Markdown, plain text and HTML are built as strings here and encoded as
 * UTF-8. Word and PDF output is handed to other writers along with the cancellation token. The
 * text writers share ListMarkers for list numbering, and Markdown and HTML also share Merge, which
 * joins neighbouring runs of the same style.
 */
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using CalleVia.Services;

namespace Ixberex.Documents;

public enum IxberexDocumentExportFormat { Markdown, PlainText, Html, Pdf, Docx }

public static class IxberexDocumentExportFormatMetadata
{
    public static string FileExtension(IxberexDocumentExportFormat format) => format switch
    {
        IxberexDocumentExportFormat.Markdown => ".md",
        IxberexDocumentExportFormat.PlainText => ".txt",
        IxberexDocumentExportFormat.Html => ".html",
        IxberexDocumentExportFormat.Pdf => ".pdf",
        IxberexDocumentExportFormat.Docx => ".docx",
        _ => throw new ArgumentOutOfRangeException(nameof(format))
    };

    public static string ContentType(IxberexDocumentExportFormat format) => format switch
    {
        IxberexDocumentExportFormat.Markdown => "text/markdown; charset=utf-8",
        IxberexDocumentExportFormat.PlainText => "text/plain; charset=utf-8",
        IxberexDocumentExportFormat.Html => "text/html; charset=utf-8",
        IxberexDocumentExportFormat.Pdf => "application/pdf",
        IxberexDocumentExportFormat.Docx => "application/vnd.openxmlformats-officedocument.wordprocessingml.document",
        _ => throw new ArgumentOutOfRangeException(nameof(format))
    };
}

public static class IxberexDocumentFileName
{
    /// <summary>
    /// Path and reserved characters become underscores, surrounding spaces and trailing dots go,
    /// the name is capped at 120 characters, and an empty result becomes "Document".
    /// </summary>
    public static string NormalizeBaseName(string baseName)
    {
        // Null becomes empty. Trimming happens before characters are replaced, so "  a/b. "
        // becomes "a/b.", then "a_b.", and finally "a_b" once the trailing dot is removed below.
        var name = new string((baseName ?? "").Trim()
            .Select(c => char.IsControl(c) || "<>:\"/\\|?*".Contains(c) ? '_' : c).ToArray());
        // The trailing trim runs after the cut, so a dot or space at position 120 is removed as
        // well. Leading dots are kept.
        name = name[..Math.Min(name.Length, 120)].TrimEnd('.', ' ');
        return name.Length == 0 ? "Document" : name;
    }
}

public sealed record IxberexDocumentExportRequest(
    IxberexDocumentGraph Content, IxberexDocumentExportFormat Format, string Title);

public sealed class IxberexDocumentExportResult(byte[] bytes)
{
    /// <summary>
    /// Each call returns a new array, so a caller that changes its copy cannot alter the stored
    /// bytes or what later callers receive.
    /// </summary>
    public byte[] CopyBytes() => (byte[])bytes.Clone();
}

/// <summary>Writes a document graph as Markdown, plain text, HTML, Word or PDF.</summary>
public static class IxberexDocumentExportService
{
    /// <summary>
    /// Passing false means no byte order mark, so the text exports begin directly with their
    /// content.
    /// </summary>
    private static readonly UTF8Encoding Utf8 = new(false);

    public static IxberexDocumentExportResult Render(
        IxberexDocumentExportRequest request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Cancellation is checked only here for the text formats. Word and PDF also receive the
        // token while they are written.
        cancellationToken.ThrowIfCancellationRequested();
        var blocks = request.Content.Blocks;
        return new(request.Format switch
        {
            IxberexDocumentExportFormat.Markdown => Utf8.GetBytes(Markdown(blocks)),
            IxberexDocumentExportFormat.PlainText => Utf8.GetBytes(PlainText(blocks)),
            IxberexDocumentExportFormat.Html => Utf8.GetBytes(Html(blocks, request.Title)),
            IxberexDocumentExportFormat.Docx => WordDocumentService.CreateNewPackageBytes(
                DocumentConversionOutput.ToWordGraph(request.Content, cancellationToken)),
            IxberexDocumentExportFormat.Pdf => IxberexPdfWriter.Write(blocks, cancellationToken),
            _ => throw new ArgumentOutOfRangeException(nameof(request))
        });
    }

    /// <summary>
    /// The list marker of each block: null outside lists, "-" for bullets and "N." for numbered
    /// items, which count up per level and restart after any other block at that level.
    /// </summary>
    internal static string?[] ListMarkers(IReadOnlyList<IxberexDocumentBlock> blocks)
    {
        var markers = new string?[blocks.Count];
        var counters = new Dictionary<int, int>();
        for (var i = 0; i < blocks.Count; i++)
        {
            var block = blocks[i];
            if (block.Kind is not (IxberexDocumentBlockKind.BulletedListItem or IxberexDocumentBlockKind.NumberedListItem))
            {
                counters.Clear();
                continue;
            }
            // A shallower item ends deeper sublists. Numbered items at level 0, 0, 1, 0 get "1.",
            // "2.", "1.", "3." because the level-1 counter is removed when level 0 returns.
            foreach (var deeper in counters.Keys.Where(level => level > block.ListLevel).ToArray()) counters.Remove(deeper);
            if (block.Kind == IxberexDocumentBlockKind.BulletedListItem)
            {
                // A bullet at this level restarts numbering, so a numbered item that follows it at
                // the same level is "1." again.
                counters.Remove(block.ListLevel);
                markers[i] = "-";
                continue;
            }
            counters[block.ListLevel] = counters.GetValueOrDefault(block.ListLevel) + 1;
            markers[i] = counters[block.ListLevel].ToString(CultureInfo.InvariantCulture) + ".";
        }
        return markers;
    }

    /// <summary>Adjacent runs with the same styles and link are written as one.</summary>
    internal static List<IxberexDocumentRun> Merge(IEnumerable<IxberexDocumentRun> runs)
    {
        var merged = new List<IxberexDocumentRun>();
        foreach (var run in runs)
        {
            // Two runs match when they are equal once the text is ignored, meaning every other
            // record member is the same. A run with empty text is added only when it matches the
            // previous run, which leaves that run unchanged.
            if (merged.Count > 0 && merged[^1] with { Text = run.Text } == run)
                merged[^1] = run with { Text = merged[^1].Text + run.Text };
            else if (run.Text.Length > 0)
                merged.Add(run);
        }
        return merged;
    }

    private static string Markdown(IReadOnlyList<IxberexDocumentBlock> blocks)
    {
        var markdown = new StringBuilder();
        var markers = ListMarkers(blocks);
        for (var i = 0; i < blocks.Count; i++)
        {
            var block = blocks[i];
            // Items of one list are kept together; every other block starts a new paragraph.
            if (i > 0) markdown.Append(markers[i] is not null && markers[i - 1] is not null ? "\n" : "\n\n");
            var line = new StringBuilder();
            foreach (var run in Merge(block.Runs))
            {
                // A backslash is placed before each Markdown-sensitive character, so "a*b" is
                // written as "a\*b".
                var text = Regex.Replace(run.Text, @"[\\`*_\[\]<>#|~!]", @"\$0")
                    .Replace("\n", block.Kind == IxberexDocumentBlockKind.Heading ? " " : "\\\n");
                var core = text.Trim();
                var marker = run.Bold && run.Italic ? "***" : run.Bold ? "**" : run.Italic ? "*" : "";
                // Emphasis markers may not touch whitespace, so the spaces stay outside them.
                if (core.Length > 0 && (marker.Length > 0 || run.Hyperlink is not null))
                {
                    var styled = marker + core + marker;
                    if (run.Hyperlink is not null)
                        styled = "[" + styled + "](" + run.Hyperlink.Replace("(", "%28").Replace(")", "%29").Replace(" ", "%20") + ")";
                    // The text before and after the first occurrence of core is kept as it is. So
                    // " bold " in bold becomes " **bold** ", and a linked run becomes "
                    // [**bold**](url) ".
                    text = text[..text.IndexOf(core, StringComparison.Ordinal)] + styled + text[(text.IndexOf(core, StringComparison.Ordinal) + core.Length)..];
                }
                line.Append(text);
            }
            // A paragraph that starts like a list marker is escaped so it stays a paragraph.
            var body = Regex.Replace(line.ToString(), @"^([-+=])|^(\d+)([.)])", @"$2\$1$3");
            if (block.Kind == IxberexDocumentBlockKind.Heading)
                markdown.Append('#', Math.Clamp(block.HeadingLevel, 1, 6)).Append(' ');
            else if (markers[i] is { } listMarker)
                markdown.Append(' ', 4 * block.ListLevel).Append(listMarker).Append(' ');
            markdown.Append(body);
        }
        // An empty block list gives an empty string. Otherwise one final newline is added.
        return markdown.Length == 0 ? "" : markdown.Append('\n').ToString();
    }

    /// <summary>Each block is one line ending in "\n"; list items keep an indented marker.</summary>
    private static string PlainText(IReadOnlyList<IxberexDocumentBlock> blocks)
    {
        var text = new StringBuilder();
        var markers = ListMarkers(blocks);
        for (var i = 0; i < blocks.Count; i++)
        {
            // Runs are written without merging or escaping. Each level indents by two spaces, and
            // numbers come from ListMarkers, so they restart just as they do in Markdown.
            if (markers[i] is { } marker) text.Append(' ', 2 * blocks[i].ListLevel).Append(marker).Append(' ');
            foreach (var run in blocks[i].Runs) text.Append(run.Text);
            text.Append('\n');
        }
        return text.ToString();
    }

    /// <summary>
    /// A complete page whose content sits in main. Nested list items are shown with indentation.
    /// </summary>
    private static string Html(IReadOnlyList<IxberexDocumentBlock> blocks, string title)
    {
        var html = new StringBuilder("<!DOCTYPE html>\n<html>\n<head>\n<meta charset=\"utf-8\">\n<title>")
            .Append(WebUtility.HtmlEncode(title)).Append("</title>\n</head>\n<body>\n<main>\n");
        string? openList = null;
        foreach (var block in blocks)
        {
            var list = block.Kind switch
            {
                IxberexDocumentBlockKind.BulletedListItem => "ul",
                IxberexDocumentBlockKind.NumberedListItem => "ol",
                _ => null
            };
            // Changing between bullets and numbers, or leaving a list, closes the open list
            // element. Items at every level stay in that one flat list.
            if (openList != list)
            {
                if (openList is not null) html.Append("</").Append(openList).Append(">\n");
                if (list is not null) html.Append('<').Append(list).Append(">\n");
                openList = list;
            }
            var tag = list is not null ? "li"
                : block.Kind == IxberexDocumentBlockKind.Heading ? "h" + Math.Clamp(block.HeadingLevel, 1, 6) : "p";
            html.Append('<').Append(tag);
            if (list is not null && block.ListLevel > 0)
                html.Append(" style=\"margin-left: ").Append(2 * block.ListLevel).Append("em\"");
            html.Append('>');
            foreach (var run in Merge(block.Runs))
            {
                // The text is encoded before "<br>" is added, so only these inserted tags remain
                // real markup.
                var text = WebUtility.HtmlEncode(run.Text).Replace("\n", "<br>");
                if (run.Underline) text = "<u>" + text + "</u>";
                if (run.Italic) text = "<em>" + text + "</em>";
                if (run.Bold) text = "<strong>" + text + "</strong>";
                // Whatever the run's styles, the nesting is a, then strong, then em, then u.
                if (run.Hyperlink is not null) text = "<a href=\"" + WebUtility.HtmlEncode(run.Hyperlink) + "\">" + text + "</a>";
                html.Append(text);
            }
            html.Append("</").Append(tag).Append(">\n");
        }
        if (openList is not null) html.Append("</").Append(openList).Append(">\n");
        return html.Append("</main>\n</body>\n</html>\n").ToString();
    }
}
