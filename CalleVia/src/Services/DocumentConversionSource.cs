/*
 * Turns the content of whichever editor is active into a neutral block graph plus an optional
 * warning text, ready for a format conversion. CaptureAsync dispatches on the controller type.
 * Text, HTML and email bodies are reduced to a string and routed through FromPlainText,
 * FromMarkdown or FromHtml, Word content goes through FromWord, and PDF capture is handed to the
 * PDF editor. Parsing runs on Task.Run with the caller's cancellation token, and unsupported or
 * oversized content is rejected with NotSupportedException. Warnings from each path end up in one
 * string, with context notes put in front by WithWarning.
 */
using System.Collections.Generic;
using System.Linq;
using AngleSharp;
using AngleSharp.Dom;
using Markdig;
using CalleVia.Editor;
using CalleVia.Models;
using Ixberex.Documents;
using WordBreak = CalleVia.Models.WordBreak;

namespace CalleVia.Services;

using DocumentFormat = CalleVia.Models.DocumentFormat;

/// <summary>Neutral document graph and warnings captured from the current document.</summary>
internal sealed record DocumentConversionSource(IxberexDocumentGraph Graph, string? Warning)
{
    /// <summary>
    /// Built once and shared by every Markdown conversion; its advanced extensions decide which
    /// Markdown syntax reaches the HTML reader.
    /// </summary>
    private static readonly MarkdownPipeline Pipeline = new MarkdownPipelineBuilder().UseAdvancedExtensions().Build();

    /// <summary>
    /// currentText, when given, replaces whatever the text editor holds and is ignored by every
    /// other editor kind. Cancellation is checked before any work and is also passed into each
    /// background conversion.
    /// </summary>
    internal static async Task<DocumentConversionSource> CaptureAsync(IDocumentEditorController controller, string? currentText = null, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (controller is TextDocumentEditorController text)
        {
            var format = text.Workspace.Format;
            // In any mode other than Visual the raw source text is used as is; in Visual mode the
            // visual document is serialized back to plain text or Markdown according to the
            // workspace format.
            var source = currentText ?? (text.Mode != EditorMode.Visual
                ? text.SourceDocument.Text
                : format == DocumentFormat.PlainText
                    ? PlainTextVisualDocument.Serialize(text.VisualEditor.Document)
                    : new MarkdownVisualDocumentService().ToMarkdown(text.VisualEditor.Document));
            // Only Markdown is parsed for structure; every other text format is split into one
            // paragraph per line.
            return await Task.Run(() => format == DocumentFormat.Markdown ? FromMarkdown(source, cancellationToken) : FromPlainText(source, cancellationToken), cancellationToken);
        }
        if (controller is WordDocumentEditorController word)
        {
            var graph = new WordDocumentService().CreateGraph(word.VisualEditor.Document);
            var converted = await Task.Run(() => FromWord(graph, cancellationToken), cancellationToken);
            // Full-fidelity Word documents keep the warnings from FromWord unchanged; any other
            // compatibility level gets an extra note put in front of them.
            return word.TypedWorkspace.CompatibilityLevel == DocumentCompatibilityLevel.FullFidelity
                ? converted
                : converted.WithWarning("The converted copy includes the editable Word content. Package features outside that content stay in the original.");
        }
        if (controller is HtmlDocumentEditorController html)
        {
            var htmlSource = html.TypedWorkspace.GetEditableSource();
            return await Task.Run(() => FromHtml(htmlSource, cancellationToken), cancellationToken);
        }
        if (controller is PdfDocumentEditorController pdf)
        {
            return await pdf.Editor.CaptureConversionTextAsync(cancellationToken);
        }
        if (controller is EmailDocumentEditorController email)
        {
            var graph = email.TypedWorkspace.Graph;
            var state = email.TypedWorkspace.State;
            // Encrypted or unrecognized cryptographic content is refused before either body is
            // read.
            if (graph.Security.HasAnyEncryption || graph.Security.HasUnknownCryptographicContent)
                throw new System.NotSupportedException("This protected message cannot be converted.");
            if (state.HtmlBody is null && state.PlainTextBody is null)
                throw new System.NotSupportedException("This message has no text body to convert.");
            // When both bodies exist the HTML body wins; the plain-text body is used only when
            // HtmlBody is null, and the check above guarantees PlainTextBody is then non-null.
            var converted = await Task.Run(() => state.HtmlBody is { } source
                ? FromHtml(source, cancellationToken)
                : FromPlainText(state.PlainTextBody!, cancellationToken), cancellationToken);
            return converted.WithWarning("The converted copy contains the message body. Headers, attachments and MIME metadata stay in the original.");
        }
        // Reached by any controller type not matched above.
        throw new System.NotSupportedException("This editor cannot supply content for conversion.");
    }

    /// <summary>
    /// Puts the new warning in front of the existing one, separated by a space, or uses it alone
    /// when there is none.
    /// </summary>
    private DocumentConversionSource WithWarning(string warning) =>
        this with { Warning = Warning is null ? warning : $"{warning} {Warning}" };

    /// <summary>
    /// Splits on the line breaks EnumerateLines recognises and makes each line, empty ones
    /// included, a plain paragraph with one unformatted run. An empty string yields the empty graph
    /// with no warning.
    /// </summary>
    internal static DocumentConversionSource FromPlainText(string text, CancellationToken cancellationToken = default)
    {
        System.ArgumentNullException.ThrowIfNull(text);
        // The 16 MiB limit counts UTF-16 characters, not bytes.
        if (text.Length > 16L * 1024 * 1024)
            throw new System.NotSupportedException("The document exceeds the text conversion limit.");
        if (text.Length == 0) return new(IxberexDocumentGraph.Empty, null);
        var blocks = new List<IxberexDocumentBlock>();
        foreach (var line in text.AsSpan().EnumerateLines())
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Checked before adding, so at most 20000 paragraphs are produced and a 20001st line
            // throws.
            if (blocks.Count == 20000)
                throw new System.NotSupportedException("The document has too many paragraphs to convert.");
            blocks.Add(new(IxberexDocumentBlockKind.Paragraph, [new(line.ToString())], 0));
        }
        return new(new(blocks), null);
    }

    /// <summary>
    /// Markdown is rendered to HTML with the shared pipeline and then read by the same HTML reader
    /// as FromHtml, with its flag set to true instead of false.
    /// </summary>
    internal static DocumentConversionSource FromMarkdown(string markdown, CancellationToken cancellationToken = default)
    {
        System.ArgumentNullException.ThrowIfNull(markdown);
        cancellationToken.ThrowIfCancellationRequested();
        // The size cap is the MaxDomCharacters value of the limits set built here, checked before
        // Markdig parses anything.
        if (markdown.Length > new HtmlDocumentLimits(16L * 1024 * 1024, 8 * 1024 * 1024, 100000, 1000, 16384, 2 * 1024 * 1024, 100000, 512).MaxDomCharacters)
            throw new System.NotSupportedException("The Markdown document exceeds the rich-text conversion limit.");
        // Blank input skips parsing: FromPlainText then gives one empty paragraph per line, or the
        // empty graph for an empty string.
        if (string.IsNullOrWhiteSpace(markdown)) return FromPlainText(markdown, cancellationToken);
        var html = Markdown.ToHtml(markdown, Pipeline);
        return HtmlConversionReader.Read(html, true, cancellationToken);
    }

    internal static DocumentConversionSource FromHtml(string source, CancellationToken cancellationToken = default) =>
        HtmlConversionReader.Read(source, false, cancellationToken);

    /// <summary>
    /// Walks the Word blocks in order, appending converted blocks to one list and collecting
    /// warnings in a set, so each distinct warning appears once in the joined result however often
    /// it is triggered.
    /// </summary>
    internal static DocumentConversionSource FromWord(WordDocumentGraph graph, CancellationToken cancellationToken = default)
    {
        System.ArgumentNullException.ThrowIfNull(graph);
        var blocks = new List<IxberexDocumentBlock>();
        var warnings = new HashSet<string>();
        foreach (var block in graph.Blocks) Convert(block);
        if (graph.Presentation is not null) warnings.Add("The converted document uses the destination's page layout and default typography.");
        var semantic = new IxberexDocumentGraph(blocks);
        // An empty result is only an error when images were seen, detected through the images
        // warning; an empty document without images converts to an empty graph.
        if (semantic.IsEmpty && warnings.Any(w => w.StartsWith("Images", System.StringComparison.Ordinal)))
            throw new System.NotSupportedException("This Word document has no text or image descriptions to convert.");
        return new(semantic, warnings.Count == 0 ? null : string.Join(" ", warnings));

        // Tables recurse into this function for their cell blocks, so the limit check at its end
        // also counts blocks from nested tables.
        void Convert(WordBlock block)
        {
            cancellationToken.ThrowIfCancellationRequested();
            switch (block)
            {
                case WordParagraph paragraph:
                {
                    var runs = new List<IxberexDocumentRun>();
                    foreach (var inline in paragraph.Inlines) ConvertInline(inline, runs, null);
                    // A heading level from 1 to 6 makes a heading; otherwise bullet and decimal
                    // list markers map to list items, and anything else, other marker kinds
                    // included, becomes a paragraph.
                    var kind = paragraph.HeadingLevel is >= 1 and <= 6 ? IxberexDocumentBlockKind.Heading
                        : paragraph.List?.MarkerKind switch { WordListMarkerKind.Bullet => IxberexDocumentBlockKind.BulletedListItem, WordListMarkerKind.Decimal => IxberexDocumentBlockKind.NumberedListItem, _ => IxberexDocumentBlockKind.Paragraph };
                    // The heading level is passed only for headings and the list level only for
                    // list items; both are 0 otherwise.
                    blocks.Add(new(kind, runs, kind == IxberexDocumentBlockKind.Heading ? paragraph.HeadingLevel!.Value : 0, kind is IxberexDocumentBlockKind.BulletedListItem or IxberexDocumentBlockKind.NumberedListItem ? paragraph.List!.Level : 0));
                    if (paragraph.List?.Level > 0) warnings.Add("List numbering and indentation may change in the destination format.");
                    // Any explicit paragraph formatting, or a list starting above 1, adds the same
                    // single layout warning.
                    if (paragraph.Alignment is not null || paragraph.Presentation is not null || paragraph.LeftIndentPoints is not null || paragraph.SpaceBeforePoints is not null || paragraph.SpaceAfterPoints is not null || paragraph.LineSpacingPoints is not null || paragraph.RightIndentPoints is not null || paragraph.FirstLineIndentPoints is not null || paragraph.List?.StartNumber > 1)
                        warnings.Add("Paragraph layout uses the destination format's defaults.");
                    break;
                }
                case WordTable table:
                    warnings.Add("Table cells become consecutive text paragraphs.");
                    // Rows, then cells, then cell blocks are flattened in reading order; the table
                    // structure itself is not kept.
                    foreach (var row in table.Rows) foreach (var cell in row.Cells) foreach (var nested in cell.Blocks) Convert(nested);
                    break;
                default:
                    throw new System.NotSupportedException("This document contains an unsupported Word block.");
            }
            // Checked after adding, so a 20001st block throws, giving the same cap as
            // FromPlainText.
            if (blocks.Count > 20000)
                throw new System.NotSupportedException("The document has too many paragraphs to convert.");
        }

        // link is the portable target of an enclosing hyperlink, or null, and is stamped onto
        // every text run produced beneath it.
        void ConvertInline(WordInline inline, List<IxberexDocumentRun> runs, string? link)
        {
            switch (inline)
            {
                case WordTextRun text:
                    var style = text.Style;
                    // Only bold, italic and underline survive; a null style flag counts as false.
                    runs.Add(new(text.Text, style.Bold == true, style.Italic == true, style.Underline == true, link));
                    if (style.Strike == true || style.VerticalScript is WordVerticalScript.Superscript or WordVerticalScript.Subscript || style.FontSizePoints is not null || style.FontFamily is not null || style.ColorHex is not null || style.HighlightHex is not null)
                        warnings.Add("Custom fonts, colors and advanced character styles use the destination's typography.");
                    break;
                case WordHyperlink hyperlink:
                    // A rejected target gives null, so the nested text is still kept, just without
                    // a link.
                    var safeLink = PortableLink(hyperlink.Target);
                    if (safeLink is null) warnings.Add("Unsupported links become ordinary text.");
                    foreach (var nested in hyperlink.Inlines) ConvertInline(nested, runs, safeLink);
                    break;
                // Line and page breaks both become a newline inside the current paragraph rather
                // than starting a new block.
                case WordBreak lineBreak:
                    if (lineBreak.Kind == WordBreakKind.Page) warnings.Add("Page breaks become line breaks.");
                    runs.Add(new("\n"));
                    break;
                case WordTab:
                    runs.Add(new("\t"));
                    break;
                case WordImage image:
                    warnings.Add("Images are represented by their descriptions where available.");
                    // An image with a blank description adds only the warning.
                    if (!string.IsNullOrWhiteSpace(image.Description)) runs.Add(new(image.Description));
                    break;
                default:
                    throw new System.NotSupportedException("This document contains unsupported Word content.");
            }
        }
    }

    internal static string? PortableLink(string? link) =>
        link?.Length <= 4096 && System.Uri.TryCreate(link, System.UriKind.Absolute, out var uri)
        && uri.Scheme is "http" or "https" or "mailto" ? uri.AbsoluteUri : null;

    /// <summary>
    /// Extracts the effective text objects page by page, each non-blank object becoming one
    /// paragraph that keeps bold and italic. The page list and edit history are snapshotted first
    /// and compared at the end, so an edit made while pages load asynchronously aborts the
    /// conversion instead of returning mixed versions.
    /// </summary>
    internal static async Task<DocumentConversionSource> FromPdfAsync(Pdf.PdfEditorViewModel model,
        CancellationToken cancellationToken)
    {
        var blocks = new List<IxberexDocumentBlock>();
        long characters = 0;
        var pages = model.Pages.ToArray();
        var history = model.History.CreateSnapshot();
        foreach (var page in pages)
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                // Text layers load on demand; a page whose layer failed aborts the whole
                // conversion rather than being skipped.
                await page.EnsureTextLoadedAsync(cancellationToken);
                cancellationToken.ThrowIfCancellationRequested();
                if (page.TextLayerError is not null)
                    throw new System.NotSupportedException("Text could not be read on every PDF page.");
                foreach (var text in model.GetEffectiveTextObjects(page.PageIndex))
                {
                    if (string.IsNullOrWhiteSpace(text.Text)) continue;
                    characters += text.Text.Length;
                    // Both the 20000-paragraph cap and the 16 MiB running character total are
                    // checked before the block is added, counting only non-blank objects.
                    if (blocks.Count >= 20000 || characters > 16 * 1024 * 1024)
                        throw new System.NotSupportedException("The PDF text exceeds the document conversion limits.");
                    blocks.Add(new(IxberexDocumentBlockKind.Paragraph,
                        [new(text.Text, text.Style.IsBold, text.Style.IsItalic, false)], 0));
                }
            }
            finally { model.ReleaseSearchPageIfOutsideWorkingSet(page); }
        }
        if (!pages.SequenceEqual(model.Pages)
            || !history.Operations.SequenceEqual(model.History.CurrentOperations))
            throw new System.InvalidOperationException("The PDF changed during conversion. Try again with the current version.");
        // A PDF with no text at all is an error rather than an empty document.
        if (blocks.Count == 0) throw new System.NotSupportedException("This PDF has no readable text. Recognize a page before converting it.");
        return new(new(blocks), "Conversion extracts PDF text in page order. Images, page layout and non-text content stay in the original.");
    }
}
