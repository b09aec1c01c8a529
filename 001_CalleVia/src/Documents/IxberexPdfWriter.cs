using System.Runtime.InteropServices;
using CalleVia.Services;
using PDFiumCore;

namespace Ixberex.Documents;

/// <summary>
/// Lays the graph out on US Letter pages with the standard Helvetica faces and writes it through
/// PDFium on the program's PDFium thread: one text object per word, wrapped at the margins.
/// </summary>
internal static class IxberexPdfWriter
{
    private const float PageWidth = 612, PageHeight = 792, Margin = 72, BodySize = 11;

    internal static byte[] Write(IReadOnlyList<IxberexDocumentBlock> blocks, CancellationToken cancellationToken) =>
        PdfiumDispatcher.Shared.InvokeAsync(token => WriteOnPdfiumThread(blocks, token), cancellationToken)
            .GetAwaiter().GetResult();

    private static byte[] WriteOnPdfiumThread(IReadOnlyList<IxberexDocumentBlock> blocks, CancellationToken cancellationToken)
    {
        var document = fpdf_edit.FPDF_CreateNewDocument() ?? throw new IOException("PDFium could not create a PDF.");
        try
        {
            FpdfPageT? page = null;
            var y = 0f;
            var markers = IxberexDocumentExportService.ListMarkers(blocks);
            for (var index = 0; index < blocks.Count; index++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var block = blocks[index];
                var size = block.Kind == IxberexDocumentBlockKind.Heading ? 24f - 2 * Math.Clamp(block.HeadingLevel, 1, 6) : BodySize;
                var indent = markers[index] is null ? 0 : 18f * (block.ListLevel + 1);
                // Each word keeps its run's face; a "\n" in a run forces a new line.
                var words = new List<(string Text, bool Bold, bool Italic)>();
                if (markers[index] is { } marker) words.Add((marker == "-" ? "\u2022" : marker, false, false));
                foreach (var run in block.Runs)
                    foreach (var part in run.Text.Replace("\t", " ").Split('\n').SelectMany((line, i) => i == 0 ? line.Split(' ') : ["\n", .. line.Split(' ')]))
                        if (part.Length > 0) words.Add((part, run.Bold || block.Kind == IxberexDocumentBlockKind.Heading, run.Italic));
                // Blocks are set apart by extra space; wrapped lines of a list item hang under its text.
                if (page is not null) y -= size * 0.6f;
                NextLine(ref page, ref y, size, document);
                var lineLeft = Margin + indent;
                var x = lineLeft;
                foreach (var (text, bold, italic) in words)
                {
                    var (word, width) = text == "\n" ? (null, 0f) : Measure(document, text, bold, italic, size);
                    if (word is null || x > lineLeft && x + width > PageWidth - Margin)
                    {
                        NextLine(ref page, ref y, size, document);
                        x = lineLeft = Margin + indent + (markers[index] is null ? 0 : 12);
                        if (word is null) continue;
                    }
                    fpdf_edit.FPDFPageObjSetMatrix(word, new FS_MATRIX_ { A = 1, D = 1, E = x, F = y });
                    fpdf_edit.FPDFPageInsertObject(page!, word);
                    x += width + size * 0.28f;
                }
            }
            if (page is null) NextLine(ref page, ref y, BodySize, document);
            Finish(page!);
            return Save(document);
        }
        finally
        {
            fpdfview.FPDF_CloseDocument(document);
        }
    }

    /// <summary>A positioned-at-origin text object for one word in its Helvetica face, and its width.</summary>
    private static (FpdfPageobjectT Word, float Width) Measure(FpdfDocumentT document, string text, bool bold, bool italic, float size)
    {
        var word = fpdf_edit.FPDFPageObjNewTextObj(document, "Helvetica" + (bold || italic ? "-" : "") + (bold ? "Bold" : "") + (italic ? "Oblique" : ""), size)
            ?? throw new IOException("PDFium could not create a text object.");
        var chars = (text + "\0").ToCharArray();
        fpdf_edit.FPDFTextSetText(word, ref MemoryMarshal.Cast<char, ushort>(chars.AsSpan())[0]);
        float left = 0, bottom = 0, right = 0, top = 0;
        fpdf_edit.FPDFPageObjGetBounds(word, ref left, ref bottom, ref right, ref top);
        return (word, right);
    }

    /// <summary>Moves down one line, starting a new page when the bottom margin is reached.</summary>
    private static void NextLine(ref FpdfPageT? page, ref float y, float size, FpdfDocumentT document)
    {
        y -= size * 1.4f;
        if (page is not null && y >= Margin) return;
        if (page is not null) Finish(page);
        page = fpdf_edit.FPDFPageNew(document, fpdfview.FPDF_GetPageCount(document), PageWidth, PageHeight)
            ?? throw new IOException("PDFium could not add a page.");
        y = PageHeight - Margin - size;
    }

    private static void Finish(FpdfPageT page)
    {
        if (fpdf_edit.FPDFPageGenerateContent(page) == 0) throw new IOException("PDFium could not write a page.");
        fpdfview.FPDF_ClosePage(page);
    }

    private static byte[] Save(FpdfDocumentT document)
    {
        using var stream = new MemoryStream();
        using var writer = new FPDF_FILEWRITE_
        {
            Version = 1,
            WriteBlock = (_, data, size) =>
            {
                var buffer = new byte[checked((int)size)];
                Marshal.Copy(data, buffer, 0, buffer.Length);
                stream.Write(buffer);
                return 1;
            }
        };
        if (fpdf_save.FPDF_SaveAsCopy(document, writer, 0) == 0) throw new IOException("PDFium could not save the PDF.");
        return stream.ToArray();
    }
}
