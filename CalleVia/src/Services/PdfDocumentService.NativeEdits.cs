/*
 * Applies a PdfEditGraph to a PDFium document clone and writes the result to a new file.
 * ApplyTextEdits groups text and cover operations by page and checks every targeted text object on
 * a page through ResolveAndValidateTargets before changing any of them. It then adds cover
 * rectangles and new text objects and regenerates the page content. ApplyPageEdits rotates pages,
 * deletes them in descending index order and then reorders the pages that remain. Unicode fallback
 * fonts are read from system font files, cached per font name, and embedded at most once per
 * ApplyTextEdits call through a dictionary whose handles are closed when that call ends.
 * WriteNativeDocument streams PDFium's serialized output into a newly created file and enforces an
 * output size limit.
 */
namespace CalleVia.Services;

using PDFiumCore;
using CalleVia.Models;
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;

public sealed partial class PdfDocumentService : IAsyncDisposable
{
    /// <summary>
    /// Works one page at a time: it loads the page by its source index, applies that page's edits
    /// and closes it. Font handles are shared across pages and closed only in the outer finally,
    /// after every page has been closed.
    /// </summary>
    private void ApplyTextEdits(FpdfDocumentT clone, PdfDocumentOpenResult source, PdfEditGraph graph, CancellationToken cancellationToken)
    {
        // Only these five operation kinds are handled here; any other PdfPageEditOperation in the
        // graph is skipped by this method.
        var groups = graph.Operations.OfType<PdfPageEditOperation>().Where(operation => operation is PdfReplaceTextOperation or PdfMoveTextOperation or PdfDeleteTextOperation or PdfAddTextOperation or PdfCoverRectangleOperation).GroupBy(operation => operation.PageId);
        var loadedFonts = new Dictionary<string, FpdfFontT>(StringComparer.Ordinal);
        try
        {
            foreach (var group in groups)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Single throws if no descriptor, or more than one, carries the page id.
                var descriptor = source.Pages.Single(page => page.Id == group.Key);
                var page = fpdfview.FPDF_LoadPage(clone, descriptor.SourceIndex) ?? throw new InvalidDataException($"PDF page {descriptor.SourceIndex + 1} could not be edited.");
                try
                {
                    var operations = group.ToArray();
                    // Operations that target an existing object are grouped by source object
                    // index, so all operations on one object run together, in their graph order.
                    var objectTargeted = operations.Where(operation => operation is PdfReplaceTextOperation or PdfMoveTextOperation or PdfDeleteTextOperation).GroupBy(GetSourceObjectIndex).ToDictionary(item => item.Key, item => item.ToArray());
                    // Indices are turned into handles on the unmodified page, before any object is
                    // removed. A deletion therefore cannot shift the index of a later target.
                    var initialTargets = ResolveAndValidateTargets(page, descriptor, objectTargeted, cancellationToken);
                    foreach (var (index, objectOperations) in objectTargeted.OrderBy(item => item.Key))
                    {
                        var pageObject = initialTargets[index];
                        foreach (var operation in objectOperations)
                        {
                            cancellationToken.ThrowIfCancellationRequested();
                            if (operation is PdfReplaceTextOperation replace) SetText(pageObject, replace.ReplacementText);
                            else if (operation is PdfMoveTextOperation move) SetObjectMatrix(pageObject, move.Matrix);
                            else if (operation is PdfDeleteTextOperation)
                            {
                                // The object is detached from the page first and only then
                                // destroyed, because the page no longer owns it once it is
                                // removed.
                                if (fpdf_edit.FPDFPageRemoveObject(page, pageObject) == 0) throw new PdfDocumentCompatibilityException($"PDF text object {index} could not be removed safely.");
                                fpdf_edit.FPDFPageObjDestroy(pageObject);
                            }
                        }
                    }
                    // Covers are inserted before the added text, so new text comes later in the
                    // object list and is painted over any cover on the same page.
                    foreach (var operation in operations.OfType<PdfCoverRectangleOperation>()) AddCoverRectangle(page, operation);
                    foreach (var operation in operations.OfType<PdfAddTextOperation>()) AddTextObject(clone, page, operation, loadedFonts);
                    // Writes the in-memory object changes back into the page content stream;
                    // without this step the edits would not reach the saved file.
                    if (fpdf_edit.FPDFPageGenerateContent(page) == 0) throw new PdfDocumentCompatibilityException($"PDF page {descriptor.SourceIndex + 1} could not regenerate its content safely.");
                }
                finally { fpdfview.FPDF_ClosePage(page); }
            }
        }
        finally { foreach (var font in loadedFonts.Values) fpdf_edit.FPDFFontClose(font); }
    }

    /// <summary>
    /// Checks each targeted index against the live page and returns its handle keyed by index. Any
    /// mismatch throws, so the caller changes nothing on the page. The text page is needed only for
    /// DescribeTextObject and is closed in the finally.
    /// </summary>
    private Dictionary<int, FpdfPageobjectT> ResolveAndValidateTargets(FpdfPageT page, PdfPageDescriptor descriptor, IReadOnlyDictionary<int, PdfPageEditOperation[]> targeted, CancellationToken cancellationToken)
    {
        var count = fpdf_edit.FPDFPageCountObjects(page);
        var textPage = fpdf_text.FPDFTextLoadPage(page) ?? throw new PdfDocumentCompatibilityException("The page text layer could not be validated.");
        try
        {
            var result = new Dictionary<int, FpdfPageobjectT>();
            foreach (var (index, operations) in targeted)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // The unsigned cast also rejects negative indices in the same comparison: -1
                // becomes 4294967295, which is never below count.
                if ((uint)index >= (uint)count) throw new PdfDocumentCompatibilityException($"PDF text object {index} no longer exists in the source page.");
                var pageObject = fpdf_edit.FPDFPageGetObject(page, index);
                if (pageObject is null || fpdf_edit.FPDFPageObjGetType(pageObject) != PdfPageObjectText) throw new PdfDocumentCompatibilityException($"PDF object {index} is not a directly editable text object.");
                var inspected = DescribeTextObject(descriptor, index, pageObject, textPage);
                if (!inspected.IsSafelyEditable) throw new PdfDocumentCompatibilityException(inspected.EditRefusalReason ?? "The PDF text object is not safely editable.");
                // Every operation on one object must carry the same expected fingerprint. The
                // values are made distinct ordinally but compared case-insensitively, so "ab12"
                // and "AB12" on two operations give two entries and the edit is refused.
                var expectedFingerprints = operations.Select(GetExpectedFingerprint).Distinct(StringComparer.Ordinal).ToArray();
                if (expectedFingerprints.Length != 1 || !string.Equals(expectedFingerprints[0], inspected.Fingerprint, StringComparison.OrdinalIgnoreCase)) throw new PdfDocumentCompatibilityException("The PDF text object changed identity before save, so the edit was refused.");
                foreach (var operation in operations)
                {
                    // No-op edits are refused: a replacement equal to the current text, or a move
                    // whose matrix nearly equals the current one.
                    if (operation is PdfReplaceTextOperation replacement && string.Equals(replacement.ReplacementText, inspected.Text, StringComparison.Ordinal)) throw new PdfDocumentCompatibilityException("A PDF text replacement must change the source text.");
                    if (operation is PdfMoveTextOperation move && MatricesNearlyEqual(move.Matrix, inspected.Matrix)) throw new PdfDocumentCompatibilityException("A PDF move operation must change the text position or transform.");
                }
                result.Add(index, pageObject);
            }
            return result;
        }
        finally { fpdf_text.FPDFTextClosePage(textPage); }
    }

    private void AddTextObject(FpdfDocumentT document, FpdfPageT page, PdfAddTextOperation operation, IDictionary<string, FpdfFontT> loadedUnicodeFonts)
    {
        // An embedded Unicode font is used when forced or when the text needs one; otherwise
        // PDFium creates the text object with a standard font named by FontName.
        var pageObject = operation.ForceEmbeddedFont || RequiresEmbeddedUnicodeFont(operation.Text)
            ? fpdf_edit.FPDFPageObjCreateTextObj(document, GetOrLoadUnicodeFont(document, operation.FontName, operation.Text, loadedUnicodeFonts), operation.FontSize)
            : fpdf_edit.FPDFPageObjNewTextObj(document, operation.FontName, operation.FontSize);
        if (pageObject is null) throw new PdfDocumentCompatibilityException("PDFium could not create the requested text object.");
        // Until it is handed to FPDFPage_InsertObject, this method owns the new object and destroys
        // it on any failure. PDFium takes it over even when the insertion fails (it frees it then).
        var inserted = false;
        try
        {
            SetText(pageObject, operation.Text);
            if (fpdf_edit.FPDFPageObjSetFillColor(pageObject, operation.Color.Red, operation.Color.Green, operation.Color.Blue, operation.Color.Alpha) == 0) throw new PdfDocumentCompatibilityException("The new PDF text color could not be applied.");
            // The color and matrix are applied before insertion, so a failure here still leaves
            // this method owning the object.
            SetObjectMatrix(pageObject, GetAddedTextMatrix(operation));
            inserted = true;
            if (fpdf_edit.FPDFPageInsertObject(page, pageObject) == 0) throw new PdfDocumentCompatibilityException("The new PDF text object could not be inserted.");
        }
        finally { if (!inserted) fpdf_edit.FPDFPageObjDestroy(pageObject); }
    }

    /// <summary>
    /// Builds a transform with horizontal scale only, no skew and unit vertical scale, translated
    /// to the origin. For example, scale 0.8 at origin (72, 700) gives (0.8, 0, 0, 1, 72, 700):
    /// glyphs are 20% narrower and drawn at that point.
    /// </summary>
    private static PdfMatrix GetAddedTextMatrix(PdfAddTextOperation operation)
        => new(operation.HorizontalScale, 0, 0, 1, operation.Origin.X, operation.Origin.Y);

    /// <summary>
    /// Glyph coverage is checked on every call, even for a font already loaded, because each call
    /// brings different text. The PDFium font handle is reused per font name within one dictionary.
    /// </summary>
    private FpdfFontT GetOrLoadUnicodeFont(FpdfDocumentT document, string fontName, string text, IDictionary<string, FpdfFontT> loadedFonts)
    {
        var asset = GetUnicodeFontAsset(fontName);
        ValidateUnicodeGlyphCoverage(asset, text);
        if (loadedFonts.TryGetValue(fontName, out var existing)) return existing;
        FpdfFontT? font;
        unsafe
        {
            // The byte array is pinned while PDFium reads it. The call asks for a TrueType font
            // loaded as a CID font, which lets it map characters beyond a single-byte encoding.
            fixed (byte* data = asset.Data)
                font = fpdf_edit.FPDFTextLoadFont(document, data, checked((uint)asset.Data.Length), PdfFontTrueType, 1);
        }
        if (font is null) throw new PdfDocumentCompatibilityException($"PDFium could not embed the {asset.DisplayName} Unicode fallback font.");
        loadedFonts.Add(fontName, font);
        return font;
    }

    /// <summary>
    /// Reads the system font that stands in for a standard font name, with the code points it
    /// maps; UnicodeFontPathResolver may redirect the path.
    /// </summary>
    private UnicodeFontAsset LoadUnicodeFontAsset(string fontName)
    {
        // Only font names present in UnicodeFontFiles have a fallback; any other name is refused.
        if (!UnicodeFontFiles.TryGetValue(fontName, out var fileName))
            throw new PdfDocumentCompatibilityException($"The PDF font '{fontName}' has no Unicode fallback font.");
        var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Fonts", fileName);
        path = UnicodeFontPathResolver?.Invoke(path) ?? path;
        var file = new FileInfo(path);
        // Missing, empty or oversized files are rejected before any bytes are read into memory.
        if (!file.Exists || file.Length <= 0 || file.Length > MaximumUnicodeFontBytes)
            throw new PdfDocumentCompatibilityException($"The system fallback font '{fileName}' is unavailable or too large.");
        // The typeface's CharacterToGlyphMap keys are the code points the font maps; they become
        // the set that ValidateUnicodeGlyphCoverage checks against.
        var typeface = new System.Windows.Media.GlyphTypeface(new Uri(file.FullName, UriKind.Absolute));
        return new UnicodeFontAsset(GetUnicodeFontDisplayName(fontName), File.ReadAllBytes(file.FullName), typeface.CharacterToGlyphMap.Keys.ToHashSet());
    }

    private UnicodeFontAsset GetUnicodeFontAsset(string fontName)
    {
        // Assets are cached per font name, so a font file is normally read once per name; if the
        // load throws, the exception leaves GetOrAdd.
        return _unicodeFontAssets.GetOrAdd(fontName, LoadUnicodeFontAsset);
    }

    /// <summary>
    /// Matches prefixes ordinally: "Times-Bold" gives Times New Roman, "Courier-Oblique" gives
    /// Courier New, and any other name, such as "Helvetica", gives Arial.
    /// </summary>
    private static string GetUnicodeFontDisplayName(string fontName) => fontName switch { var name when name.StartsWith("Times", StringComparison.Ordinal) => "Times New Roman", var name when name.StartsWith("Courier", StringComparison.Ordinal) => "Courier New", _ => "Arial" };
    private static void ValidateUnicodeGlyphCoverage(UnicodeFontAsset asset, string text)
    {
        // Runes keep a surrogate pair as one code point, so U+1F600 is checked whole. The message
        // formats the value as hex with at least four digits.
        foreach (var rune in text.EnumerateRunes())
            if (!asset.SupportedCodePoints.Contains(rune.Value)) throw new PdfDocumentCompatibilityException($"The installed {asset.DisplayName} font cannot represent U+{rune.Value:X4}; the PDF was not changed.");
    }

    /// <summary>
    /// Inserts a filled rectangle whose lower-left corner is the bounds' Left and Bottom, sized by
    /// Width and Height, with no stroke.
    /// </summary>
    private static void AddCoverRectangle(FpdfPageT page, PdfCoverRectangleOperation operation)
    {
        const int windingFillMode = 2;
        var rectangle = fpdf_edit.FPDFPageObjCreateNewRect(
            (float)operation.Bounds.Left,
            (float)operation.Bounds.Bottom,
            (float)operation.Bounds.Width,
            (float)operation.Bounds.Height) ?? throw new PdfDocumentCompatibilityException("PDFium could not create the cover rectangle.");
        var inserted = false;
        try
        {
            if (fpdf_edit.FPDFPageObjSetFillColor(rectangle, operation.Color.Red, operation.Color.Green, operation.Color.Blue, operation.Color.Alpha) == 0 || fpdf_edit.FPDFPathSetDrawMode(rectangle, windingFillMode, 0) == 0) throw new PdfDocumentCompatibilityException("The PDF cover rectangle could not be styled.");
            // PDFium takes the rectangle over even when the insertion fails, so it is not destroyed
            // again here.
            inserted = true;
            if (fpdf_edit.FPDFPageInsertObject(page, rectangle) == 0) throw new PdfDocumentCompatibilityException("The PDF cover rectangle could not be inserted.");
        }
        finally { if (!inserted) fpdf_edit.FPDFPageObjDestroy(rectangle); }
    }

    /// <summary>
    /// Runs three stages in order: rotations on the original page indices, deletions, and then one
    /// optional reorder over the pages that remain.
    /// </summary>
    private void ApplyPageEdits(FpdfDocumentT clone, PdfDocumentOpenResult source, PdfEditGraph graph, CancellationToken cancellationToken)
    {
        foreach (var rotate in graph.Operations.OfType<PdfRotatePageOperation>())
        {
            cancellationToken.ThrowIfCancellationRequested();
            var descriptor = source.Pages.Single(page => page.Id == rotate.PageId);
            var page = fpdfview.FPDF_LoadPage(clone, descriptor.SourceIndex) ?? throw new PdfDocumentCompatibilityException("A PDF page selected for rotation could not be loaded.");
            try { fpdf_edit.FPDFPageSetRotation(page, rotate.RotationQuarterTurns); }
            finally { fpdfview.FPDF_ClosePage(page); }
        }

        // Deletions go from the highest index down, so each removal leaves the lower indices still
        // to delete unchanged. To delete pages 1 and 3, page 3 goes first and page 1 is still at
        // 1; in ascending order, old page 3 would have shifted to 2.
        var deleted = graph.Operations.OfType<PdfDeletePageOperation>()
            .Select(operation => source.Pages.Single(page => page.Id == operation.PageId))
            .OrderByDescending(page => page.SourceIndex)
            .ToArray();
        foreach (var page in deleted)
        {
            cancellationToken.ThrowIfCancellationRequested();
            fpdf_edit.FPDFPageDelete(clone, page.SourceIndex);
        }

        // SingleOrDefault throws if the graph holds more than one reorder operation.
        var order = graph.Operations.OfType<PdfReorderPagesOperation>().SingleOrDefault();
        if (order is null) return;

        var deletedIds = deleted.Select(page => page.Id).ToHashSet();
        // Page ids are mapped to their positions after deletion. With A, B, C, D and B deleted,
        // the positions are A=0, C=1, D=2, and the order D, A, C becomes [2, 0, 1]. An id that is
        // not present makes the dictionary lookup throw.
        var originalCurrentOrder = source.Pages.Where(page => !deletedIds.Contains(page.Id)).Select(page => page.Id).ToArray();
        var currentIndices = originalCurrentOrder.Select((pageId, index) => (pageId, index)).ToDictionary(item => item.pageId, item => item.index);
        var currentIndexOrder = order.PageOrder.Select(pageId => currentIndices[pageId]).ToArray();
        // A reference to the first array element is passed as the native index array. Destination
        // index 0 places the listed pages at the front, in the given order.
        ref readonly int indices = ref MemoryMarshal.GetArrayDataReference(currentIndexOrder);
        if (fpdf_edit.FPDF_MovePages(clone, ref Unsafe.AsRef(in indices), (ulong)currentIndexOrder.Length, 0) == 0) throw new PdfDocumentCompatibilityException("The requested PDF page order could not be applied safely.");
    }

    /// <summary>
    /// CreateNew makes the save fail if the destination already exists. WriteThrough and the final
    /// Flush(true) push the data to disk before the method returns.
    /// </summary>
    private void WriteNativeDocument(FpdfDocumentT document, string destination, CancellationToken cancellationToken)
    {
        // The callback records its exception here and returns 0 instead of letting it travel
        // through PDFium's native frames. The save call then rethrows it.
        Exception? callbackFailure = null;
        long totalWritten = 0;
        using var stream = new FileStream(destination, new FileStreamOptions { Mode = FileMode.CreateNew, Access = FileAccess.Write, Share = FileShare.None, BufferSize = 64 * 1024, Options = FileOptions.WriteThrough });
        using var writer = new FPDF_FILEWRITE_
        {
            Version = 1,
            WriteBlock = (_, data, rawSize) =>
            {
                try
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // Returning 0 makes PDFium abort the save when a block exceeds int range or
                    // would push the total past MaxOutputBytes. No exception is recorded in that
                    // case, so the caller throws the generic IOException.
                    if (rawSize > int.MaxValue || totalWritten + (long)rawSize > _limits.MaxOutputBytes) return default;
                    var count = checked((int)rawSize);
                    // At least one byte is rented so a zero-length block still gets an array. Rent
                    // may return a larger array, so only count bytes are copied and written.
                    var buffer = ArrayPool<byte>.Shared.Rent(Math.Max(1, count));
                    try
                    {
                        Marshal.Copy(data, buffer, 0, count);
                        stream.Write(buffer, 0, count);
                        totalWritten += count;
                    }
                    finally { ArrayPool<byte>.Shared.Return(buffer); }
                    return 1;
                }
                catch (Exception exception)
                {
                    callbackFailure = exception;
                    return 0;
                }
            }
        };
        // A full, non-incremental rewrite is requested, and newly added fonts are embedded as
        // subsets holding only the glyphs that are used.
        const ulong saveFlags = SaveNoIncremental | SaveSubsetNewFonts;
        if (fpdf_save.FPDF_SaveAsCopy(document, writer, saveFlags) == 0) throw callbackFailure ?? new IOException("PDFium could not serialize the edited PDF.");
        stream.Flush(true);
    }
}
