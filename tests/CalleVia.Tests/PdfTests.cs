/*
 * Covers PDF open, edit, save and search against small PDFs the class writes itself, in a fresh
 * temporary folder per test. WritePdfFile builds each file by hand, recording byte offsets for the
 * cross-reference table, and the OCR tests share it. Most edit tests go through
 * SaveAndReopenAsync, which builds a PdfEditGraph from the operations, saves to a new name,
 * disposes the document SaveAsync returns and reopens the path, so the assertions read what is on
 * disk. The using aliases pick the model-namespace operation types where CalleVia.Pdf has types of
 * the same name, and the page test names the Pdf ones explicitly.
 */
using System.Text;
using CalleVia.Models;
using CalleVia.Pdf;
using PdfAddTextOperation = CalleVia.Models.PdfAddTextOperation;
using PdfDeleteTextOperation = CalleVia.Models.PdfDeleteTextOperation;
using PdfReplaceTextOperation = CalleVia.Models.PdfReplaceTextOperation;
using PdfRotatePageOperation = CalleVia.Models.PdfRotatePageOperation;
using CalleVia.Services;

namespace CalleVia.Tests;

public sealed class PdfTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("callevia-pdf-").FullName;
    private readonly PdfDocumentService _service = new();

    public void Dispose()
    {
        // The service is only async-disposable, and IDisposable.Dispose cannot await, so it blocks
        // until disposal finishes before the folder is deleted.
        _service.DisposeAsync().AsTask().GetAwaiter().GetResult();
        Directory.Delete(_folder, recursive: true);
    }

    private string WritePdf(string name, params string[] pageTexts) => WritePdfFile(Path.Combine(_folder, name), pageTexts);

    /// <summary>Writes a small PDF with one Helvetica text object per page and line ("\n").</summary>
    internal static string WritePdfFile(string path, params string[] pageTexts)
    {
        // Object 1 is the catalog, and slot 2 holds the page tree, which is filled in once the
        // page references are known. Each page then adds a page object and its content stream.
        var objects = new List<string> { "<< /Type /Catalog /Pages 2 0 R >>", "" };
        var kids = new List<string>();
        foreach (var text in pageTexts)
        {
            // Object numbers start at 1, so the next number is the current count plus one. For the
            // first page, a count of 2 gives page object 3 and stream 4.
            int page = objects.Count + 1;
            kids.Add($"{page} 0 R");
            // Each line becomes its own BT/ET text object, moving down 20 points per line from
            // baseline 700, so the second line of "a\nb" sits at 680.
            string content = string.Join(' ', text.Split('\n').Select((line, i) => $"BT /F1 12 Tf 72 {700 - 20 * i} Td ({line}) Tj ET"));
            objects.Add($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 612 792] /Resources << /Font << /F1 << /Type /Font /Subtype /Type1 /BaseFont /Helvetica >> >> >> /Contents {page + 1} 0 R >>");
            // Length counts characters, which equals bytes because the file is written as ASCII.
            objects.Add($"<< /Length {content.Length} >>\nstream\n{content}\nendstream");
        }
        objects[1] = $"<< /Type /Pages /Kids [{string.Join(' ', kids)}] /Count {pageTexts.Length} >>";
        var pdf = new StringBuilder("%PDF-1.7\n");
        var offsets = new List<int>();
        for (int index = 0; index < objects.Count; index++)
        {
            // Each offset is taken before its object is appended, so the xref entry points at the
            // "n 0 obj" line. This holds only because every character becomes one ASCII byte.
            offsets.Add(pdf.Length);
            pdf.Append($"{index + 1} 0 obj\n{objects[index]}\nendobj\n");
        }
        int xref = pdf.Length;
        // The table starts with the free entry for object 0 and then has one in-use entry per
        // object, each offset padded to 10 digits.
        pdf.Append($"xref\n0 {objects.Count + 1}\n0000000000 65535 f \n");
        foreach (int offset in offsets) pdf.Append($"{offset:D10} 00000 n \n");
        // startxref gives the byte offset of the xref keyword, captured before the table was
        // appended.
        pdf.Append($"trailer\n<< /Size {objects.Count + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        File.WriteAllBytes(path, Encoding.ASCII.GetBytes(pdf.ToString()));
        return path;
    }

    /// <summary>
    /// Concatenates each page's text objects with no separator, giving one string per page.
    /// </summary>
    private async Task<string[]> ReadTextsAsync(PdfDocumentOpenResult document)
    {
        var texts = new List<string>();
        for (int index = 0; index < document.Pages.Count; index++)
            texts.Add(string.Concat((await _service.GetTextObjectsAsync(document, index)).Select(item => item.Text)));
        return texts.ToArray();
    }

    /// <summary>
    /// The reopened document belongs to the caller, who disposes it.
    /// </summary>
    private async Task<PdfDocumentOpenResult> SaveAndReopenAsync(PdfDocumentOpenResult document, string name, params PdfEditOperation[] operations)
    {
        var result = await _service.SaveAsync(document, new PdfEditGraph(operations), Path.Combine(_folder, name));
        await result.OpenedDocument.DisposeAsync();
        return await _service.OpenAsync(result.Path);
    }

    [Fact]
    public async Task OpenReadsPagesAndText()
    {
        await using var document = await _service.OpenAsync(WritePdf("two.pdf", "Hello first page", "Second page"));

        Assert.Equal(2, document.Pages.Count);
        // 612 by 792 is the MediaBox that the writer gives every page, and it shows up here as the
        // crop box.
        Assert.Equal((612d, 792d), (document.Pages[0].CropBox.Width, document.Pages[0].CropBox.Height));
        Assert.Equal(["Hello first page", "Second page"], await ReadTextsAsync(document));
        // The page's single text object forms one block. Trim allows for whitespace around the
        // block text.
        var block = Assert.Single((await _service.GetTextLayoutAsync(document, 0)).Blocks);
        Assert.Equal("Hello first page", block.Text.Trim());
    }

    // A block replacement measures text with the system fonts through WPF, so the test replaces
    // the block's one source object, the path that block edits are expanded into.
    [Fact]
    public async Task ReplacedTextIsFoundAfterSaveAndReopen()
    {
        await using var document = await _service.OpenAsync(WritePdf("replace.pdf", "Hello first page"));
        // The block's one source span supplies the object index and the fingerprint that the
        // replacement is checked against.
        var span = Assert.Single(Assert.Single((await _service.GetTextLayoutAsync(document, 0)).Blocks).SourceSpans);

        await using var saved = await SaveAndReopenAsync(document, "replaced.pdf",
            new PdfReplaceTextOperation(Guid.NewGuid(), document.Pages[0].Id, span.SourceObjectIndex, span.ExpectedObjectFingerprint, "Howdy first page"));

        Assert.Equal(["Howdy first page"], await ReadTextsAsync(saved));
    }

    [Fact]
    public async Task AddedTextIsSaved()
    {
        await using var document = await _service.OpenAsync(WritePdf("add.pdf", "Hello"));

        // The new text goes at x 72, y 600, below the original line at 700, at size 14.
        await using var saved = await SaveAndReopenAsync(document, "added.pdf",
            new PdfAddTextOperation(Guid.NewGuid(), document.Pages[0].Id, "Added line", new PdfPoint(72, 600), 14, PdfColor.Black));

        var texts = (await _service.GetTextObjectsAsync(saved, 0)).Select(item => item.Text).ToArray();
        Assert.Contains("Added line", texts);
        Assert.Contains("Hello", texts);
    }

    [Fact]
    public async Task DeletedTextBeforeAnotherObjectIsSaved()
    {
        // The deleted object comes before another in the same content stream, so the test shows
        // that removing it leaves the following object intact.
        await using var document = await _service.OpenAsync(WritePdf("delete.pdf", "First line\nSecond line"));
        var first = (await _service.GetTextObjectsAsync(document, 0)).Single(item => item.Text == "First line");

        await using var saved = await SaveAndReopenAsync(document, "deleted.pdf",
            new PdfDeleteTextOperation(Guid.NewGuid(), document.Pages[0].Id, first.SourceObjectIndex, first.Fingerprint));

        Assert.Equal(["Second line"], await ReadTextsAsync(saved));
    }

    [Fact]
    public async Task EachOpenThroughTheAdapterHasItsOwnService()
    {
        // The factory gives each open its own service. Disposing the first workspace must leave
        // the services of the second and third working, as the reads below confirm.
        var adapter = new PdfDocumentFormatAdapter(() => new PdfDocumentService());
        var first = await adapter.OpenAsync(WritePdf("first.pdf", "First"));
        await using var second = (PdfDocumentWorkspace)await adapter.OpenAsync(WritePdf("second.pdf", "Second"));
        await first.DisposeAsync();
        await using var third = (PdfDocumentWorkspace)await adapter.OpenAsync(WritePdf("third.pdf", "Third"));

        Assert.Equal("Second", Assert.Single(await second.GetTextObjectsAsync(0)).Text);
        Assert.Equal("Third", Assert.Single(await third.GetTextObjectsAsync(0)).Text);
    }

    [Fact]
    public async Task PagesAreRotatedReorderedAndDeleted()
    {
        await using var document = await _service.OpenAsync(WritePdf("pages.pdf", "One", "Two", "Three"));

        var workspace = new PdfDocumentWorkspace(_service, document, ownsService: false);
        // Traced against the expected result: Three is turned a quarter turn and moved to the
        // front, and Two is deleted, leaving Three (1 quarter turn) and then One (0).
        var graph = workspace.CreateEditGraph(new PdfEditorEditSnapshot([
            new Pdf.PdfRotatePageOperation(Guid.NewGuid(), 2, 1),
            new PdfReorderPageOperation(Guid.NewGuid(), 2, 0),
            new Pdf.PdfDeletePageOperation(Guid.NewGuid(), 1)], DateTime.UtcNow));

        await using var saved = await SaveAndReopenAsync(document, "pages-out.pdf", [.. graph.Operations]);

        Assert.Equal(["Three", "One"], await ReadTextsAsync(saved));
        Assert.Equal([1, 0], saved.Pages.Select(page => page.RotationQuarterTurns));
    }

    [Fact]
    public async Task SearchFindsTextAcrossPagesIgnoringCaseAndAccents()
    {
        await using var workspace = new PdfDocumentWorkspace(_service, await _service.OpenAsync(WritePdf("search.pdf", "Cafe opens", "No match", "CAFE closes")), ownsService: false);
        var index = new PdfSearchIndex();
        foreach (var page in workspace.Pages)
            index.ReplacePage(page.PageIndex, await workspace.GetTextObjectsAsync(page.PageIndex));

        // café is matched against "Cafe" and "CAFE" despite the accent and the case. Each match is
        // 4 characters long in the page text.
        var results = index.Search("café");

        Assert.Equal([0, 2], results.Select(result => result.PageIndex));
        Assert.All(results, result => Assert.Equal(4, result.MatchLength));
    }

    [Fact]
    public async Task SaveRefusesDestinationChangedOnDisk()
    {
        string path = WritePdf("conflict.pdf", "Hello");
        await using var document = await _service.OpenAsync(path);
        // The hook runs just before the save publishes and appends to the destination, as another
        // writer would. The save must detect the change and leave the file as that writer left it.
        _service.BeforePublishAsync = (destination, token) => File.AppendAllTextAsync(destination, "\n% changed elsewhere\n", token);
        var rotate = new PdfRotatePageOperation(Guid.NewGuid(), document.Pages[0].Id, 1);

        await Assert.ThrowsAsync<PdfExternalChangeException>(() => _service.SaveAsync(document, new PdfEditGraph([rotate]), path));
        Assert.EndsWith("% changed elsewhere\n", File.ReadAllText(path));
    }
}
