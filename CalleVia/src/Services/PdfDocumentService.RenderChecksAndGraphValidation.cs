/*
 * Checks a PDF edit snapshot before pages are touched and verifies the saved result at save time,
 * using PDFium through PDFiumCore. ValidateEditGraph and ValidateBlockReplacement reject
 * malformed, conflicting or oversized edit sets, with limits read from _limits. Text objects are
 * read back into managed descriptors and compared with what each add or replace requested, within
 * small numeric tolerances. Pages render to BGRA byte arrays at a chosen pixel width. Unchanged
 * pages must match byte for byte, while edited pages may differ only inside padded device
 * rectangles and must differ somewhere in each intended region.
 */
using System.IO;
using System.Text.Json;
using CalleVia.Models;
using PDFiumCore;

namespace CalleVia.Services;

public sealed partial class PdfDocumentService : IAsyncDisposable
{
    /// <summary>
    /// Captures a native text object while its PDFium handle is still open. Successful calls copy only a
    /// constrained subset of metadata out as plain managed values; native handles other than the temporary
    /// page text page are never retained or exposed beyond this method.
    /// </summary>
    private IReadOnlyList<PdfTextObjectDescriptor> InspectLoadedTextObjects(
        FpdfPageT page,
        PdfPageDescriptor descriptor,
        CancellationToken cancellationToken)
    {
        // A negative count signals a PDFium failure and is rejected together with pages above the
        // configured object limit, before any per-object work starts.
        int objectCount = fpdf_edit.FPDFPageCountObjects(page);
        if (objectCount < 0 || objectCount > _limits.MaxTextObjectsPerPage)
            throw new PdfDocumentSecurityException("A PDF page exceeds the object safety limit.");

        // One text page serves every object on the page and is handed to DescribeTextObject for
        // each text object; the finally block closes it even when cancellation or a descriptor
        // error ends the loop early.
        FpdfTextpageT textPage = fpdf_text.FPDFTextLoadPage(page)
            ?? throw new InvalidDataException("A PDF text layer could not be loaded for validation.");
        try
        {
            List<PdfTextObjectDescriptor> descriptors = [];
            // The loop index is passed through as the object's page index, so descriptors stay
            // aligned with FPDFPageGetObject positions even though null and non-text objects are
            // skipped.
            for (int i = 0; i < objectCount; i++)
            {
                // Cancellation is checked once per object, so a page near the object limit can be
                // abandoned promptly.
                cancellationToken.ThrowIfCancellationRequested();
                FpdfPageobjectT? textObject = fpdf_edit.FPDFPageGetObject(page, i);
                if (textObject is not null && fpdf_edit.FPDFPageObjGetType(textObject) == PdfPageObjectText)
                    descriptors.Add(DescribeTextObject(descriptor, i, textObject, textPage));
            }

            return descriptors;
        }
        finally
        {
            fpdf_text.FPDFTextClosePage(textPage);
        }
    }

    /// <summary>
    /// Looks the object up again by index; a missing object, a non-text object or a text object
    /// without a font all count as not embedded, and only a PDFium result of exactly 1 counts as
    /// embedded.
    /// </summary>
    private static bool IsTextObjectFontEmbedded(FpdfPageT page, int objectIndex)
    {
        FpdfPageobjectT? textObject = fpdf_edit.FPDFPageGetObject(page, objectIndex);
        if (textObject is null || fpdf_edit.FPDFPageObjGetType(textObject) != PdfPageObjectText)
            return false;
        FpdfFontT? font = fpdf_edit.FPDFTextObjGetFont(textObject);
        return font is not null && fpdf_edit.FPDFFontGetIsEmbedded(font) == 1;
    }

    /// <summary>
    /// Text must match ordinally, font size within 0.01, the four linear matrix terms within
    /// 0.00001 and the two translation terms within 0.01 points. For example, an expected E of 72.0
    /// accepts 72.008 but rejects 72.02. Font name, color and bounds play no part here.
    /// </summary>
    private static bool MatchesAddedText(PdfAddTextOperation operation, PdfTextObjectDescriptor descriptor)
    {
        PdfMatrix expected = GetAddedTextMatrix(operation);
        return string.Equals(descriptor.Text, operation.Text, StringComparison.Ordinal)
               && Math.Abs(descriptor.FontSize - operation.FontSize) <= 0.01
               && Math.Abs(descriptor.Matrix.A - expected.A) <= 0.00001
               && Math.Abs(descriptor.Matrix.B - expected.B) <= 0.00001
               && Math.Abs(descriptor.Matrix.C - expected.C) <= 0.00001
               && Math.Abs(descriptor.Matrix.D - expected.D) <= 0.00001
               && Math.Abs(descriptor.Matrix.E - expected.E) <= 0.01
               && Math.Abs(descriptor.Matrix.F - expected.F) <= 0.01;
    }

    /// <summary>
    /// Stricter than MatchesAddedText: fill color must be exactly equal, the matrix nearly equal
    /// through MatricesNearlyEqual, and font size plus all four bound edges within 0.01.
    /// </summary>
    private static bool TextDescriptorsExactlyMatch(PdfTextObjectDescriptor expected, PdfTextObjectDescriptor actual)
        => string.Equals(expected.Text, actual.Text, StringComparison.Ordinal)
        && MatricesNearlyEqual(expected.Matrix, actual.Matrix)
        // A serialized font name may carry a short subset prefix ending in '+', while the same object can
        // round-trip without it, so names are compared without that prefix.
        && string.Equals(
            NormalizeSerializedFontName(expected.FontName),
            NormalizeSerializedFontName(actual.FontName),
            StringComparison.OrdinalIgnoreCase)
        && Math.Abs(expected.FontSize - actual.FontSize) <= 0.01f
        && expected.FillColor == actual.FillColor
        && Math.Abs(expected.Bounds.Left - actual.Bounds.Left) <= 0.01
        && Math.Abs(expected.Bounds.Bottom - actual.Bounds.Bottom) <= 0.01
        && Math.Abs(expected.Bounds.Right - actual.Bounds.Right) <= 0.01
        && Math.Abs(expected.Bounds.Top - actual.Bounds.Top) <= 0.01;

    /// <summary>
    /// Removes a subset prefix: everything up to and including a '+' found at positions 1 through 7.
    /// Blank names normalize to an empty string.
    /// </summary>
    private static string NormalizeSerializedFontName(string value)
    {
        // Null, empty and whitespace-only names all collapse to the same empty value, so two blank
        // names compare equal.
        if (string.IsNullOrWhiteSpace(value))
            return string.Empty;

        int separator = value.IndexOf('+');
        // Only the first '+' is considered. For "ABCDEF+Helvetica" the separator is at index 6,
        // giving "Helvetica"; a leading '+' at index 0, or one at index 8 or later, leaves the
        // name unchanged.
        return separator > 0 && separator < 8 ? value[(separator + 1)..] : value;
    }

    private static void ValidateAddedTextMaximumWidth(PdfAddTextOperation operation, PdfTextObjectDescriptor descriptor)
    {
        // Without a requested maximum width there is nothing to enforce. Example: origin X 100 and
        // maximum 200 allow a glyph width up to 200 and a right edge up to 300, each plus
        // MaximumWidthTolerancePoints.
        if (operation.MaximumWidthPoints is not { } maximumWidth)
            return;

        // Both the glyph width and the right edge measured from the origin must stay within the requested
        // maximum width plus a small tolerance.
        if (descriptor.Bounds.Width > maximumWidth + MaximumWidthTolerancePoints
            || descriptor.Bounds.Right > operation.Origin.X + maximumWidth + MaximumWidthTolerancePoints)
            throw new InvalidDataException(
                "Added PDF text exceeded its collision-safe maximum width and was not published.");
    }

    /// <summary>
    /// Renders a PDF page at an exact pixel width using PDFium's native renderer for save-time fidelity
    /// validation.
    /// </summary>
    private RawPageRender RenderRawPage(FpdfPageT page, int pixelWidth)
    {
        // Page size in points sets the aspect ratio; NaN, infinite, zero or negative sizes would
        // make the height computation meaningless, so they are rejected first.
        float pageWidth = fpdfview.FPDF_GetPageWidthF(page);
        float pageHeight = fpdfview.FPDF_GetPageHeightF(page);
        if (!float.IsFinite(pageWidth) || !float.IsFinite(pageHeight) || pageWidth <= 0f || pageHeight <= 0f)
            throw new InvalidDataException("A PDF page has invalid dimensions during fidelity validation.");

        // Height follows the page aspect ratio and rounds up, with at least one row. For a 612 by
        // 792 page at 1000 pixels wide: 1000 × 792 / 612 ≈ 1294.1, so 1295 rows. The checked cast
        // throws on overflow instead of wrapping.
        int pixelHeight = Math.Max(1, checked((int)Math.Ceiling(pixelWidth * pageHeight / pageWidth)));
        // The product is taken in long so a large width and height cannot overflow before being
        // compared with the pixel limit.
        if ((long)pixelWidth * pixelHeight > _limits.MaxRenderedPixels)
            throw new PdfDocumentSecurityException("A PDF fidelity render exceeds the pixel safety limit.");

        // Passing a zero buffer lets PDFium allocate the memory; with the BGRA format every pixel
        // takes four bytes, and a null handle is reported as an allocation failure.
        FpdfBitmapT bitmap = fpdfview.FPDFBitmapCreateEx(
            pixelWidth, pixelHeight, BitmapFormatBgra, nint.Zero, 0)
            ?? throw new OutOfMemoryException("PDFium could not allocate a fidelity bitmap.");
        try
        {
            // Filling with opaque white first gives unpainted areas a defined value, so two
            // renders of the same page produce identical bytes where nothing is drawn.
            uint opaqueWhite = 0xFFFFFFFFu;
            if (fpdfview.FPDFBitmapFillRect(bitmap, 0, 0, pixelWidth, pixelHeight, opaqueWhite) == 0)
                throw new InvalidDataException("PDFium could not initialize a fidelity bitmap.");

            // Annotations, LCD text and limited image cache.
            const int renderFlags = RenderAnnotations | RenderLcdText | RenderLimitedImageCache;
            // Rendering uses rotation 0 and the full bitmap as the viewport, the same mapping
            // ToDeviceRectangle uses, so rectangles computed there line up with these pixels.
            fpdfview.FPDF_RenderPageBitmap(
                bitmap, page, 0, 0, pixelWidth, pixelHeight, 0, renderFlags);

            nint native = fpdfview.FPDFBitmapGetBuffer(bitmap);
            int stride = fpdfview.FPDFBitmapGetStride(bitmap);
            // The stride may exceed width × 4 because of row padding, so the copied length covers
            // stride bytes per row; a stride below width × 4 could not hold a row and is rejected.
            int length = checked(stride * pixelHeight);
            if (native == nint.Zero || stride < pixelWidth * 4 || length <= 0)
                throw new InvalidDataException("PDFium returned an invalid fidelity bitmap.");

            byte[] pixels = new byte[length];
            // Pixels are copied into a managed array because the native buffer is freed with the
            // bitmap in the finally block.
            System.Runtime.InteropServices.Marshal.Copy(native, pixels, 0, length);
            return new RawPageRender(pixelWidth, pixelHeight, stride, pixels);
        }
        finally
        {
            fpdfview.FPDFBitmapDestroy(bitmap);
        }
    }

    /// <summary>
    /// Converts a PDF-space rectangle to a padded device-pixel rectangle clamped to the render bounds.
    /// PDFium performs rotation and bottom-left-to-top-left Y-axis conversion; the padding absorbs rounding.
    /// </summary>
    private static DeviceRectangle ToDeviceRectangle(FpdfPageT page, PdfRectangle bounds, int pixelWidth, int pixelHeight)
    {
        // All four corners are mapped because rotation can make any of them the leftmost or
        // topmost device point.
        PdfPoint[] corners =
        [
            new(bounds.Left, bounds.Bottom), new(bounds.Left, bounds.Top),
            new(bounds.Right, bounds.Bottom), new(bounds.Right, bounds.Top)];
        int[] x = new int[corners.Length];
        int[] y = new int[corners.Length];
        for (int i = 0; i < corners.Length; i++)
        {
            // A zero result from PDFium means the point could not be mapped, which aborts
            // validation.
            if (fpdfview.FPDF_PageToDevice(page, 0, 0, pixelWidth, pixelHeight, 0,
                corners[i].X, corners[i].Y, ref x[i], ref y[i]) == 0)
                throw new InvalidDataException("PDF geometry could not be mapped for fidelity validation.");
        }

        const int verificationPadding = 4;
        // The result is half-open: left and top inclusive, right and bottom exclusive, hence the
        // extra 1. Example: device x from 10 to 20 with padding 4 gives left 6 and right 25, each
        // then clamped to 0 and the pixel width.
        int left = Math.Max(0, x.Min() - verificationPadding);
        int right = Math.Min(pixelWidth, x.Max() + verificationPadding + 1);
        int top = Math.Max(0, y.Min() - verificationPadding);
        int bottom = Math.Min(pixelHeight, y.Max() + verificationPadding + 1);
        return new DeviceRectangle(left, top, right, bottom);
    }

    private static void EnsureExactRenderMatch(RawPageRender before, RawPageRender after)
    {
        // Every byte is compared, including any stride padding at the end of each row, so the page
        // must render identically at the same geometry.
        if (before.Width != after.Width || before.Height != after.Height || before.Stride != after.Stride
            || !before.Pixels.AsSpan().SequenceEqual(after.Pixels))
            throw new InvalidDataException("An unchanged PDF page changed visually during save.");
    }

    private static void EnsureRenderMatchOutsideMasks(
        RawPageRender before, RawPageRender after,
        IReadOnlyList<DeviceRectangle> masks,
        IReadOnlyList<DeviceRectangle> requiredDifferenceRegions)
    {
        // Dimensions and stride must agree before byte offsets computed for one render can be
        // applied to the other.
        if (before.Width != after.Width || before.Height != after.Height || before.Stride != after.Stride)
            throw new InvalidDataException("An edited PDF page changed dimensions during save.");
        // Without masks every changed pixel would fail, and without required regions an edit that
        // changed nothing would pass, so both lists must be non-empty.
        if (masks.Count == 0 || requiredDifferenceRegions.Count == 0)
            throw new InvalidDataException("An edited PDF page has no bounded fidelity regions.");

        // Each row has one extra column so a mask whose Right equals the width can still record
        // its end marker.
        int rowWidth = before.Width + 1;
        int[] maskCoverage = new int[checked(before.Height * rowWidth)];
        // Per-row difference markers: +1 at Left and -1 at Right, so a running sum across the row
        // is positive exactly on columns inside at least one mask. A mask with Left 2 and Right 5
        // covers columns 2, 3 and 4; overlapping masks simply add up.
        foreach (DeviceRectangle mask in masks)
        {
            // Rows and columns are used as given, so each mask must already lie within 0..Height
            // and 0..Width.
            for (int y = mask.Top; y < mask.Bottom; y++)
            {
                int row = y * rowWidth;
                maskCoverage[row + mask.Left]++;
                maskCoverage[row + mask.Right]--;
            }
        }

        // Inclusive 2D prefix sum: one read-only pass validates all requested bounded rectangles in
        // near-linear time instead of rescanning possibly hundreds of thousands of unchanged pixels.
        int[] differencePrefix = new int[checked((before.Height + 1) * rowWidth)];
        // A single scan both rejects changes outside masks and builds the prefix table used for
        // the required regions.
        for (int y = 0; y < before.Height; y++)
        {
            // The running mask count restarts at zero on every row because markers are recorded
            // per row.
            int activeMasks = 0;
            int rowDifferences = 0;
            for (int x = 0; x < before.Width; x++)
            {
                activeMasks += maskCoverage[y * rowWidth + x];
                // Each BGRA pixel is four bytes at y × stride + x × 4; padding bytes past width ×
                // 4 are never compared here.
                int offset = checked(y * before.Stride + x * 4);
                bool changed = !before.Pixels.AsSpan(offset, 4).SequenceEqual(after.Pixels.AsSpan(offset, 4));
                // The first changed pixel not covered by any mask aborts validation immediately.
                if (changed && activeMasks == 0)
                    throw new InvalidDataException("A PDF save changed pixels outside the edited regions.");
                if (changed)
                    rowDifferences++;

                // Entry (y+1, x+1) holds the number of changed pixels in rows 0..y and columns
                // 0..x: the value above plus this row's running count. Row 0 and column 0 stay
                // zero as the empty border.
                differencePrefix[(y + 1) * rowWidth + x + 1] =
                    differencePrefix[y * rowWidth + x + 1] + rowDifferences;
            }
        }

        foreach (DeviceRectangle requiredRegion in requiredDifferenceRegions)
        {
            // A required region passes when at least one pixel inside it changed.
            if (RectangleSum(differencePrefix, rowWidth, requiredRegion) <= 0)
                throw new InvalidDataException("A PDF edit produced no visible change inside its intended region.");
        }
    }

    /// <summary>
    /// Inclusion-exclusion over the prefix table for the half-open rectangle [Left, Right) × [Top,
    /// Bottom), which must lie within the render. Example: with changed pixels only at (1,1) and
    /// (2,1), Left 0, Top 0, Right 3, Bottom 2 sums to 2.
    /// </summary>
    private static int RectangleSum(int[] prefix, int rowWidth, DeviceRectangle rectangle)
    {
        int topLeft = prefix[rectangle.Top * rowWidth + rectangle.Left];
        int topRight = prefix[rectangle.Top * rowWidth + rectangle.Right];
        int bottomLeft = prefix[rectangle.Bottom * rowWidth + rectangle.Left];
        int bottomRight = prefix[rectangle.Bottom * rowWidth + rectangle.Right];
        return bottomRight - topRight - bottomLeft + topLeft;
    }

    private void ValidateEditGraph(PdfDocumentOpenResult document, PdfEditGraph graph)
    {
        // The raw operation count is limited first; the expanded count built in the loop is
        // checked again after it.
        ArgumentNullException.ThrowIfNull(graph.Operations);
        if (graph.Operations.Count > _limits.MaxEditOperations)
            throw new PdfDocumentSecurityException($"The PDF edit snapshot exceeds the {
                _limits.MaxEditOperations:N0}-operation limit.");

        // These sets collect per-graph facts while each operation is checked once; the
        // cross-operation rules run after the loop.
        HashSet<Guid> pageIds = document.Pages.Select(page => page.Id).ToHashSet();
        HashSet<Guid> operationIds = [];
        HashSet<Guid> deletedPageIds = [];
        HashSet<Guid> rotatedPageIds = [];
        // Legacy replace, move and delete edits are grouped by page and native object index so
        // conflicts on one object are found together.
        Dictionary<(Guid PageId, int SourceObjectIndex), List<PdfPageEditOperation>> editsByObject =
            new();
        // Records every native object claimed by a block replacement, so that no object is claimed
        // twice and no legacy edit targets a claimed one.
        HashSet<(Guid PageId, int SourceObjectIndex)> blockSourceSpans = [];
        HashSet<(Guid PageId, Guid BlockId)> replacedBlocks = [];
        // Starts at the raw count and grows for block replacements whose work expands beyond a
        // single operation.
        long effectiveOperationCount = graph.Operations.Count;
        int finalOrderCount = 0;
        foreach (PdfEditOperation operation in graph.Operations)
        {
            ArgumentNullException.ThrowIfNull(operation);
            // An empty or repeated identifier rejects the whole graph.
            if (operation.OperationId == Guid.Empty || !operationIds.Add(operation.OperationId))
                throw new ArgumentException(
                    "PDF edit operation identifiers must be non-empty and unique.", nameof(graph));
            // After this check every page-targeted operation refers to a page of the opened
            // document, so the later Single lookups find a match.
            if (operation is PdfPageEditOperation pageOperation && !pageIds.Contains(pageOperation.PageId))
                throw new ArgumentException("A PDF edit targets a page outside the source document.", nameof(graph));

            switch (operation)
            {
                case PdfReplaceTextBlockOperation replaceBlock:
                    ValidateBlockReplacement(document, replaceBlock, graph);
                    // A second replacement for the same block on the same page is rejected. The
                    // budget lines that follow add, for example, 2 + 2 for a block with 3 source
                    // spans and 2 newlines in its replacement.
                    if (!replacedBlocks.Add((replaceBlock.PageId, replaceBlock.SourceBlock.Id)))
                        throw new ArgumentException(
                            "A logical PDF text block can have only one final replacement.", nameof(graph));
                    // Every source span beyond the first counts toward the effective operation budget.
                    effectiveOperationCount += replaceBlock.SourceBlock.SourceSpans.Count - 1L;
                    // Every newline in the replacement text counts toward the budget as well.
                    effectiveOperationCount += replaceBlock.ReplacementText.Count(character => character == '\n');
                    // No native object may belong to two replaced blocks on the same page.
                    foreach (PdfTextSourceSpan sourceSpan in replaceBlock.SourceBlock.SourceSpans)
                    {
                        (Guid PageId, int SourceObjectIndex) sourceTarget = (replaceBlock.PageId, sourceSpan.SourceObjectIndex);
                        if (!blockSourceSpans.Add(sourceTarget))
                            throw new ArgumentException(
                                "Logical PDF text blocks cannot share a native source object.", nameof(graph));
                    }
                    break;
                case PdfReplaceTextOperation replace:
                    // Replace, move and delete each validate their target index and fingerprint
                    // before joining the per-object group.
                    ValidateObjectTarget(replace.SourceObjectIndex, replace.ExpectedObjectFingerprint);
                    ValidateReplacementText(replace.ReplacementText);
                    AddObjectOperation(editsByObject, replace);
                    break;
                case PdfMoveTextOperation move:
                    ValidateObjectTarget(move.SourceObjectIndex, move.ExpectedObjectFingerprint);
                    PdfPageDescriptor movedPage = document.Pages.Single(page => page.Id == move.PageId);
                    // A non-finite matrix fails first; the linear terms are limited to magnitude
                    // 1000 and the translation point must pass IsPointWithinExtendedPage against
                    // the page crop box.
                    if (!move.Matrix.IsFinite || Math.Abs(move.Matrix.A) > 1000 || Math.Abs(move.Matrix.B) > 1000
                        || Math.Abs(move.Matrix.C) > 1000 || Math.Abs(move.Matrix.D) > 1000
                        || !IsPointWithinExtendedPage(movedPage.CropBox, move.Matrix.E, move.Matrix.F))
                        throw new ArgumentException(
                            "A PDF text transform is non-finite or unreasonably far outside its page.",
                            nameof(graph));
                    AddObjectOperation(editsByObject, move);
                    break;
                case PdfDeleteTextOperation delete:
                    ValidateObjectTarget(delete.SourceObjectIndex, delete.ExpectedObjectFingerprint);
                    AddObjectOperation(editsByObject, delete);
                    break;
                case PdfAddTextOperation add:
                    ValidateAddedText(add);
                    // The origin must lie in the crop box, and the optional maximum width is
                    // limited to the room left before the crop box's right edge. Example: right
                    // edge 612 and origin X 500 allow at most 112 plus
                    // MaximumWidthTolerancePoints.
                    PdfPageDescriptor insertionPage = document.Pages.Single(page => page.Id == add.PageId);
                    if (!ContainsPoint(insertionPage.CropBox, add.Origin.X, add.Origin.Y))
                        throw new ArgumentException(
                            "Added PDF text must begin inside the visible page crop box.", nameof(graph));
                    if (add.MaximumWidthPoints is { } maximumWidth && maximumWidth >
                        insertionPage.CropBox.Right - add.Origin.X + MaximumWidthTolerancePoints)
                        throw new ArgumentException(
                            "The fitted PDF text width must remain inside the visible page crop box.", nameof(graph));
                    break;
                case PdfCoverRectangleOperation cover:
                    // Zero-area, negative or non-finite rectangles are rejected before the
                    // containment check.
                    if (!cover.Bounds.IsFinite || cover.Bounds.Width <= 0 || cover.Bounds.Height <= 0)
                        throw new ArgumentException("A PDF cover rectangle must have finite positive bounds.",
                            nameof(graph));
                    if (!ContainsRectangle(
                        document.Pages.Single(page => page.Id == cover.PageId).CropBox, cover.Bounds))
                        throw new ArgumentException("A PDF cover rectangle must remain inside the visible page crop box.",
                            nameof(graph));
                    break;
                case PdfRotatePageOperation rotate:
                    // Quarter turns must be 0 through 3, and a second rotation for the same page
                    // fails.
                    if (rotate.RotationQuarterTurns is < 0 or > 3 || !rotatedPageIds.Add(rotate.PageId))
                        throw new ArgumentException(
                            "Each PDF page may have one rotation in the 0-3 range.", nameof(graph));
                    break;
                case PdfDeletePageOperation deletePage:
                    if (!deletedPageIds.Add(deletePage.PageId))
                        throw new ArgumentException("A PDF page cannot be deleted more than once.", nameof(graph));
                    break;
                case PdfReorderPagesOperation reorder:
                    // Reorders are only counted here; their page list is checked once after the
                    // loop.
                    finalOrderCount++;
                    ArgumentNullException.ThrowIfNull(reorder.PageOrder);
                    break;
                default:
                    // Any operation type not listed above is refused rather than ignored.
                    throw new NotSupportedException($"Unsupported PDF edit operation '{operation.GetType().Name}'.");
            }
        }

        // Checked again because block replacements can expand the count past the limit even when
        // the raw count fits.
        if (effectiveOperationCount > _limits.MaxEditOperations)
            throw new PdfDocumentSecurityException(
                $"The logical PDF edit expands beyond the {_limits.MaxEditOperations:N0}-operation limit.");
        // At most 128 distinct blocks may be replaced in one graph, a fixed cap independent of
        // _limits.
        if (replacedBlocks.Count > 128)
            throw new PdfDocumentSecurityException(
                "A single save can preflight at most 128 logical PDF text blocks.");

        // A native object claimed by a block replacement cannot also appear in a legacy replace,
        // move or delete group.
        if (editsByObject.Keys.Any(blockSourceSpans.Contains))
            throw new ArgumentException(
                "A native PDF text object cannot be targeted by both block and legacy edits.", nameof(graph));

        // Deleting every page is refused; at least one source page must survive.
        if (deletedPageIds.Count >= document.Pages.Count)
            throw new ArgumentException("A PDF must retain at least one page.", nameof(graph));
        if (finalOrderCount > 1)
            throw new ArgumentException(
                "A PDF edit snapshot may contain only one final page order.", nameof(graph));
        // Within each object group a delete must stand alone, while one replace and one move may
        // be combined; for example replace plus move passes, delete plus move fails.
        foreach (List<PdfPageEditOperation> edits in editsByObject.Values)
        {
            int deleteCount = edits.Count(operation => operation is PdfDeleteTextOperation);
            int replaceCount = edits.Count(operation => operation is PdfReplaceTextOperation);
            int moveCount = edits.Count(operation => operation is PdfMoveTextOperation);
            if (deleteCount > 1 || replaceCount > 1 || moveCount > 1
                || deleteCount > 0 && edits.Count > 1)
                throw new ArgumentException("A PDF text object has conflicting edit operations.", nameof(graph));
            // All edits in a group must carry the same expected fingerprint, compared
            // case-insensitively, so they agree on which object they target.
            if (edits.Select(GetExpectedFingerprint).Distinct(StringComparer.OrdinalIgnoreCase).Count() != 1)
                throw new ArgumentException(
                    "PDF text edits disagree about the source object identity.", nameof(graph));
        }

        // Any page-targeted operation on a deleted page, other than the deletion itself, rejects
        // the graph.
        if (graph.Operations.OfType<PdfPageEditOperation>().Any(
            operation => deletedPageIds.Contains(operation.PageId)
                && operation is not PdfDeletePageOperation))
            throw new ArgumentException(
                "A deleted PDF page cannot also contain edits.", nameof(graph));

        // SingleOrDefault cannot meet two reorders here, because finalOrderCount above 1 was
        // already rejected.
        PdfReorderPagesOperation? finalReorder = graph.Operations.OfType<PdfReorderPagesOperation>().SingleOrDefault();
        if (finalReorder is not null)
        {
            // The final order must be a permutation of the surviving pages: same count, no
            // duplicates and no page outside that set. Example: pages A, B, C with B deleted
            // accept [C, A] but reject [A, A] and [A, B].
            HashSet<Guid> retained = pageIds.Where(pageId => !deletedPageIds.Contains(pageId)).ToHashSet();
            if (finalReorder.PageOrder.Count != retained.Count
                || finalReorder.PageOrder.Distinct().Count() != retained.Count
                || !finalReorder.PageOrder.All(retained.Contains))
                throw new ArgumentException(
                    "The final PDF page order must contain every retained page exactly once.", nameof(graph));
        }
    }

    private void ValidateBlockReplacement(
        PdfDocumentOpenResult document,
        PdfReplaceTextBlockOperation operation,
        PdfEditGraph graph)
    {
        PdfTextBlockDescriptor block = operation.SourceBlock;
        // The snapshot must belong to the target page, carry a non-empty id and a 64-character
        // hexadecimal fingerprint, have between 1 and the configured number of spans and lines,
        // stay within the page glyph limit and have finite positive bounds. Glyphs are summed as
        // long so the total cannot overflow.
        if (block.PageId != operation.PageId || block.Id == Guid.Empty
            || string.IsNullOrWhiteSpace(block.Fingerprint) || block.Fingerprint.Length != 64
            || block.Fingerprint.Any(character => !Uri.IsHexDigit(character))
            || block.SourceSpans.Count == 0
            || block.SourceSpans.Count > _limits.MaxEditOperations || block.Lines.Count == 0
            || block.Lines.Count > _limits.MaxTextBlocksPerPage
            || block.Lines.Sum(line => (long)line.Glyphs.Count) > _limits.MaxTextGlyphsPerPage
            || !block.Bounds.IsFinite || block.Bounds.Width <= 0 || block.Bounds.Height <= 0)
            throw new ArgumentException("A logical PDF text block snapshot is invalid or exceeds safety limits.", nameof(graph));

        PdfPageDescriptor page = document.Pages.Single(candidate => candidate.Id == operation.PageId);
        // Block bounds must sit inside the crop box, span indexes must run 0, 1, 2 and so on in
        // order, and no two spans may point at the same native object; span indexes [0, 2] or
        // object indexes [5, 5] are rejected.
        if (!ContainsRectangle(page.CropBox, block.Bounds)
            || !block.SourceSpans.Select(span => span.SourceSpanIndex).SequenceEqual(Enumerable.Range(0, block.SourceSpans.Count))
            || block.SourceSpans.Select(span => span.SourceObjectIndex).Distinct().Count() != block.SourceSpans.Count)
            throw new ArgumentException(
                "A logical PDF text block has invalid page geometry or source ownership.", nameof(graph));
        // Each span is also checked as an individual object target and must carry a non-empty
        // object id and original text.
        foreach (PdfTextSourceSpan sourceSpan in block.SourceSpans)
        {
            ValidateObjectTarget(sourceSpan.SourceObjectIndex, sourceSpan.ExpectedObjectFingerprint);
            if (sourceSpan.ObjectId == Guid.Empty || string.IsNullOrEmpty(sourceSpan.OriginalText))
                throw new ArgumentException(
                    "A logical PDF text block has an invalid native source span.", nameof(graph));
        }

        // Replacement text is validated first, then must differ ordinally from the block's current
        // text, so even a change of letter case counts as a change while an identical replacement
        // is refused.
        ValidateBlockReplacementText(operation.ReplacementText);
        if (string.Equals(block.Text, operation.ReplacementText, StringComparison.Ordinal))
            throw new ArgumentException(
                "A logical PDF text replacement must change the source text.", nameof(graph));
    }
}
