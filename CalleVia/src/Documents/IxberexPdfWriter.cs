using System.Runtime.InteropServices;
using CalleVia.Services;
using PDFiumCore;

namespace Ixberex.Documents;

/// <summary>
/// Lays the graph out on US Letter pages with the standard Helvetica faces and writes it through
/// PDFium on the program's PDFium thread: one text object per word, wrapped at the margins. A word
/// the standard encoding can't hold is set in the Unicode font that PdfDocumentService embeds for
/// added text, where one is installed.
/// </summary>
internal static class IxberexPdfWriter
{
    private const float PageWidth = 612, PageHeight = 792, Margin = 72, BodySize = 11;
    /// <summary>The characters above U+00FF that the standard fonts' WinAnsi encoding holds.</summary>
    private const string WinAnsiAbove255 = "\u20AC\u201A\u0192\u201E\u2026\u2020\u2021\u02C6\u2030\u0160\u2039\u0152\u017D\u2018\u2019\u201C\u201D\u2022\u2013\u2014\u02DC\u2122\u0161\u203A\u0153\u017E\u0178";

    /// <summary>Redirects a Unicode font's path, as PdfDocumentService.UnicodeFontPathResolver does.</summary>
    internal static Func<string, string?>? UnicodeFontPathResolver { get; set; }

    internal static byte[] Write(IReadOnlyList<IxberexDocumentBlock> blocks, CancellationToken cancellationToken) =>
        PdfiumDispatcher.Shared.InvokeAsync(token => WriteOnPdfiumThread(blocks, token), cancellationToken)
            .GetAwaiter().GetResult();

    private static byte[] WriteOnPdfiumThread(IReadOnlyList<IxberexDocumentBlock> blocks, CancellationToken cancellationToken)
    {
        var document = fpdf_edit.FPDF_CreateNewDocument() ?? throw new IOException("PDFium could not create a PDF.");
        var fonts = new Dictionary<string, FpdfFontT?>(StringComparer.Ordinal);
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
                // Each word keeps its run's face and whether whitespace comes before it in the
                // source, even across runs; a "\n" in a run forces a new line.
                var words = new List<(string Text, bool Bold, bool Italic, bool Gap)>();
                if (markers[index] is { } marker) words.Add((marker == "-" ? "\u2022" : marker, false, false, false));
                var gap = true;
                foreach (var run in block.Runs)
                    foreach (var part in System.Text.RegularExpressions.Regex.Split(run.Text.Replace('\t', ' '), "( |\n)"))
                        if (part == " ") gap = true;
                        else if (part.Length > 0)
                        {
                            words.Add((part, run.Bold || block.Kind == IxberexDocumentBlockKind.Heading, run.Italic, gap));
                            gap = false;
                        }
                // Blocks are set apart by extra space; wrapped lines of a list item hang under its text.
                if (page is not null) y -= size * 0.6f;
                NextLine(ref page, ref y, size, document);
                var lineLeft = Margin + indent;
                var x = lineLeft;
                foreach (var (text, bold, italic, wordGap) in words)
                {
                    var (word, width) = text == "\n" ? (null, 0f) : Measure(document, fonts, text, bold, italic, size);
                    var left = wordGap && x > lineLeft ? x + size * 0.28f : x;
                    if (word is null || x > lineLeft && left + width > PageWidth - Margin)
                    {
                        NextLine(ref page, ref y, size, document);
                        x = left = lineLeft = Margin + indent + (markers[index] is null ? 0 : 12);
                        if (word is null) continue;
                    }
                    fpdf_edit.FPDFPageObjSetMatrix(word, new FS_MATRIX_ { A = 1, D = 1, E = left, F = y });
                    fpdf_edit.FPDFPageInsertObject(page!, word);
                    x = left + width;
                }
            }
            if (page is null) NextLine(ref page, ref y, BodySize, document);
            Finish(page!);
            return Save(document);
        }
        finally
        {
            foreach (var font in fonts.Values)
                if (font is not null) fpdf_edit.FPDFFontClose(font);
            fpdfview.FPDF_CloseDocument(document);
        }
    }

    /// <summary>
    /// A positioned-at-origin text object for one word in its Helvetica face, or in that face's
    /// Unicode font where the word leaves the standard encoding and the font is installed, and its width.
    /// </summary>
    private static (FpdfPageobjectT Word, float Width) Measure(FpdfDocumentT document, Dictionary<string, FpdfFontT?> fonts, string text, bool bold, bool italic, float size)
    {
        var face = "Helvetica" + (bold || italic ? "-" : "") + (bold ? "Bold" : "") + (italic ? "Oblique" : "");
        var unicodeFont = text.All(c => c < 256 || WinAnsiAbove255.Contains(c)) ? null : UnicodeFont(document, fonts, face);
        var word = (unicodeFont is null ? fpdf_edit.FPDFPageObjNewTextObj(document, face, size) : fpdf_edit.FPDFPageObjCreateTextObj(document, unicodeFont, size))
            ?? throw new IOException("PDFium could not create a text object.");
        var chars = (text + "\0").ToCharArray();
        fpdf_edit.FPDFTextSetText(word, ref MemoryMarshal.Cast<char, ushort>(chars.AsSpan())[0]);
        float left = 0, bottom = 0, right = 0, top = 0;
        fpdf_edit.FPDFPageObjGetBounds(word, ref left, ref bottom, ref right, ref top);
        return (word, right);
    }

    /// <summary>Loads a face's Unicode font once per document; null where the font file isn't there.</summary>
    private static unsafe FpdfFontT? UnicodeFont(FpdfDocumentT document, Dictionary<string, FpdfFontT?> fonts, string face)
    {
        const int trueTypeFontType = 2;
        if (fonts.TryGetValue(face, out var loaded)) return loaded;
        var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Fonts", PdfDocumentService.UnicodeFontFiles[face]);
        path = UnicodeFontPathResolver?.Invoke(path) ?? path;
        FpdfFontT? font = null;
        if (File.Exists(path))
        {
            var data = File.ReadAllBytes(path);
            fixed (byte* bytes = data)
                font = fpdf_edit.FPDFTextLoadFont(document, bytes, checked((uint)data.Length), trueTypeFontType, 1);
        }
        return fonts[face] = font;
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
