/*
 * Tests document conversion and multi-format saving. It writes Word packages from a
 * WordDocumentGraph and fingerprints them, and checks that reversible Markdown text maps edits
 * back into the source. One converted graph is rendered as Word, HTML, plain text, PDF and
 * Markdown, and each output is compared by its word sequence. The publisher must refuse to
 * overwrite a file that its save plan did not record. Each test instance gets its own temp folder,
 * which Dispose deletes, and PDF output is read back through PDFium on the shared dispatcher.
 */
using System.Runtime.InteropServices;
using System.Text;
using AngleSharp.Html.Parser;
using CalleVia.Models;
using CalleVia.Services;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Validation;
using Ixberex.Documents;
using PDFiumCore;
using W = DocumentFormat.OpenXml.Wordprocessing;

namespace CalleVia.Tests;

using DocumentFormat = CalleVia.Models.DocumentFormat;

public sealed class WordConversionTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test writes into a fresh folder.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("callevia-word-").FullName;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    /// <summary>
    /// The graph holds a heading, a mixed-style paragraph, two bullet items and a one-cell table.
    /// Passing cellText lets a test build graphs that are identical or differ only in that cell.
    /// </summary>
    private static WordDocumentGraph SampleWordGraph(string cellText) => new(
    [
        new WordParagraph([new WordTextRun("Report")], HeadingLevel: 1),
        new WordParagraph([new WordTextRun("Plain "), new WordTextRun("bold", new WordTextStyle(Bold: true)),
            new WordTextRun(" and "), new WordTextRun("italic", new WordTextStyle(Italic: true))]),
        new WordParagraph([new WordTextRun("First item")], List: new WordListInfo(WordListMarkerKind.Bullet)),
        new WordParagraph([new WordTextRun("Second item")], List: new WordListInfo(WordListMarkerKind.Bullet)),
        new WordTable([new WordTableRow([new WordTableCell([new WordParagraph([new WordTextRun(cellText)])])])])
    ]);

    /// <summary>
    /// The package is opened read-only and must pass Open XML validation with no errors.
    /// Descendants also reaches paragraphs inside table cells, so the cell text ends the joined
    /// string.
    /// </summary>
    private static string DocxText(byte[] package)
    {
        using var document = WordprocessingDocument.Open(new MemoryStream(package), false);
        Assert.Empty(new OpenXmlValidator().Validate(document));
        return string.Join(" ", document.MainDocumentPart!.Document!.Body!.Descendants<W.Paragraph>().Select(p => p.InnerText));
    }

    [Fact]
    public void WordGraphWritesValidPackageAndFingerprintTellsEditsApart()
    {
        var fingerprints = new WordDocumentGraphFingerprintService(new WordDocumentService());
        var saved = SampleWordGraph("Cell");

        var bytes = WordDocumentService.CreateNewPackageBytes(saved);
        Assert.Equal("Report Plain bold and italic First item Second item Cell", DocxText(bytes));
        using (var document = WordprocessingDocument.Open(new MemoryStream(bytes), false))
        {
            var body = document.MainDocumentPart!.Document!.Body!;
            Assert.Equal("Heading1", body.Elements<W.Paragraph>().First().ParagraphProperties?.ParagraphStyleId?.Val?.Value);
            // One NumberingId is expected per bullet paragraph, and only the "bold" run carries an
            // explicit Bold element.
            Assert.Equal(2, body.Descendants<W.NumberingId>().Count());
            Assert.Single(body.Descendants<W.Bold>());
        }

        // Two separately built graphs with the same content must fingerprint alike, and changing
        // only the cell text must change the fingerprint.
        Assert.Equal(fingerprints.Compute(graph: saved), fingerprints.Compute(graph: SampleWordGraph("Cell")));
        Assert.NotEqual(fingerprints.Compute(graph: saved), fingerprints.Compute(graph: SampleWordGraph("Edited cell")));
    }

    [Fact]
    public void MarkdownSwitchedToTextAndBackKeepsItsSource()
    {
        const string markdown = "# Title\n\nSome **bold** and *italic* text.\n\n- one\n- two\n";
        var text = ReversibleMarkdownText.Create(markdown);
        Assert.DoesNotContain("**", text.Text);

        // Passing back the unchanged text must reproduce the exact source, including the markers
        // that the text view hides.
        text.Synchronize(text.Text);
        Assert.Equal(markdown, text.ToMarkdown());

        text.Synchronize(text.Text.Replace("two", "three"));
        Assert.Equal(markdown.Replace("two", "three"), text.ToMarkdown());

        var sentence = ReversibleMarkdownText.Create("See 1. below\n");
        // Inserting a newline at offset 4, after "See ", would start a line with "1." and turn it
        // into an ordered list. The expected output therefore escapes the period as "1\.".
        sentence.ApplyEdit(4, 0, "\n");
        Assert.Equal("See \n1\\. below\n", sentence.ToMarkdown());

        // Text typed inside a fenced code block or a table cell stays in that block.
        var blocks = ReversibleMarkdownText.Create("```cs\nint a = 1;\n```\n\n| A | B |\n|---|---|\n| 1 | 2 |\n");
        blocks.Synchronize(blocks.Text.Replace("1;", "1 * 2;"));
        // The text view shows the table row as "A B 1 2 ", so replacing "B 1" with "B 10" edits
        // only the first data cell.
        blocks.Synchronize(blocks.Text.Replace("B 1", "B 10"));
        Assert.Equal("```cs\nint a = 1 * 2;\n```\n\n| A | B |\n|---|---|\n| 10 | 2 |\n", blocks.ToMarkdown());
    }

    // Save in Multiple Formats writes a Markdown tab's .txt copy as the tab's Text-view text.
    [Fact]
    public void MarkdownTextCopyKeepsListMarkersAndTableCells()
    {
        var text = ReversibleMarkdownText.Create("- one\n- two\n\n| A | B |\n|---|---|\n| 1 | 2 |\n").Text;

        // List markers stay as typed, while each table cell is followed by one space on a single
        // line.
        Assert.Equal("- one\n- two\n\nA B 1 2 \n", text);
    }

    [Fact]
    public async Task MarkdownIsWrittenInEveryFormatWithTheSameWords()
    {
        const string source = "# Quarterly notes\n\nSales **rose** in [*spring*](https://example.com/)\n\n- north\n    1. south\n";
        var (graph, warning) = DocumentConversionSource.FromMarkdown(source);
        Assert.Null(warning);
        // A table converts, but the result reports that its cells were flattened.
        Assert.Equal("Table cells become consecutive text paragraphs.", DocumentConversionSource.FromMarkdown("| a |\n|---|\n| b |\n").Warning);
        const string words = "Quarterly notes Sales rose in spring north south";
        // Splitting on all whitespace lets formats with different layouts be compared word by
        // word.
        static string Words(string text) => string.Join(" ", text.Split((char[])[' ', '\n', '\r', '\t'], StringSplitOptions.RemoveEmptyEntries));

        var docx = await DocumentConversionOutput.RenderAsync(graph, DocumentFormat.WordOpenXml, "Notes");
        Assert.Equal(words, Words(DocxText(docx)));

        var html = new HtmlParser().ParseDocument(Encoding.UTF8.GetString(
            await DocumentConversionOutput.RenderAsync(graph, DocumentFormat.Html, "Notes")));
        Assert.Equal("Notes", html.Title);
        Assert.Equal(words, Words(html.Body!.TextContent));
        Assert.Equal("https://example.com/", html.QuerySelector("a")?.GetAttribute("href"));
        Assert.Equal("rose", html.QuerySelector("strong")?.TextContent);

        var text = Encoding.UTF8.GetString(await DocumentConversionOutput.RenderAsync(graph, DocumentFormat.PlainText, "Notes"));
        // Plain text keeps the bullet marker, indents the nested ordered item by two spaces and
        // ends without a newline.
        Assert.Equal("Quarterly notes\nSales rose in spring\n- north\n  1. south", text);

        var pdf = await DocumentConversionOutput.RenderAsync(graph, DocumentFormat.Pdf, "Notes");
        // The PDF text layer also contains the drawn list markers: U+2022 before "north" and "1."
        // before "south".
        Assert.Equal(words.Replace("north", "\u2022 north").Replace("south", "1. south"), Words(await PdfText(pdf)));

        var markdown = Encoding.UTF8.GetString(await DocumentConversionOutput.RenderAsync(graph, DocumentFormat.Markdown, "Notes"));
        // Markdown output reproduces the source exactly, including the four-space nested indent
        // and the link.
        Assert.Equal(source, markdown);
    }

    private static Task<string> PdfText(byte[] pdf) => PdfiumDispatcher.Shared.InvokeAsync(_ =>
    {
        // The loaded document reads directly from this address, so the array stays pinned until
        // the document is closed. Only page 0 is read.
        var pinned = GCHandle.Alloc(pdf, GCHandleType.Pinned);
        var document = fpdfview.FPDF_LoadMemDocument64(pinned.AddrOfPinnedObject(), (ulong)pdf.Length, null)!;
        var page = fpdf_text.FPDFTextLoadPage(fpdfview.FPDF_LoadPage(document, 0)!)!;
        // Each counted character's code is cast to a char in page order.
        var read = string.Concat(Enumerable.Range(0, fpdf_text.FPDFTextCountChars(page)).Select(i => (char)fpdf_text.FPDFTextGetUnicode(page, i)));
        fpdfview.FPDF_CloseDocument(document);
        pinned.Free();
        return read;
    });

    [Fact]
    public async Task ConvertedPdfKeepsPunctuationAndUnicodeText()
    {
        const string font = "/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf";
        Assert.True(File.Exists(font), "fonts-dejavu-core is needed: .ci/run installs it.");
        // The resolver ignores its argument and always returns the DejaVu path. It is static, so
        // this setting stays in place for later renders in the process.
        IxberexPdfWriter.UnicodeFontPathResolver = _ => font;
        var (graph, _) = DocumentConversionSource.FromMarkdown("**Bold words**, *italic words*, a [project link](https://example.com). Ω → Привет");

        var pdf = await DocumentConversionOutput.RenderAsync(graph, DocumentFormat.Pdf, "Notes");

        // Emphasis and link markup vanish, while punctuation, Greek, the arrow and Cyrillic must
        // survive extraction unchanged.
        Assert.Equal("Bold words, italic words, a project link. Ω → Привет", await PdfText(pdf));
    }

    [Fact]
    public async Task PublisherRefusesAnExistingFileUnlessThePlanRecordedIt()
    {
        var path = Path.Combine(_folder, "Notes.md");
        await File.WriteAllTextAsync(path, "old");
        // The stub ignores the format and writes "new" to whatever stage path the publisher
        // supplies.
        static Task Render(DocumentFormat format, string stage) => File.WriteAllTextAsync(stage, "new");

        // A null third value means the plan recorded no existing file. Because Notes.md already
        // exists, nothing is saved and "old" stays in place.
        var unplanned = new MultiFormatSavePlan(_folder, "Notes", [new(DocumentFormat.Markdown, path, null)]);
        var refused = await MultiFormatPublisher.PublishAsync(unplanned, Render);
        Assert.Empty(refused.Saved);
        Assert.Contains("changed after you selected", refused.Error);
        Assert.Equal("old", await File.ReadAllTextAsync(path));

        // Recording the current file's state at planning time is what allows the overwrite.
        var planned = new MultiFormatSavePlan(_folder, "Notes", [new(DocumentFormat.Markdown, path, MultiFormatExistingFile.Read(path))]);
        var published = await MultiFormatPublisher.PublishAsync(planned, Render);
        Assert.Null(published.Error);
        Assert.Equal("new", await File.ReadAllTextAsync(path));
        // Only Notes.md remains afterward, so no stage file is left in the folder.
        Assert.Equal(["Notes.md"], Directory.GetFileSystemEntries(_folder).Select(Path.GetFileName));
    }
}
