/*
 * Reads text objects and glyph geometry from PDFium pages, and turns logical text-block
 * replacements into primitive edit operations that are checked before a save. InspectTextObjects
 * and DescribeTextObject describe each text object with an editability verdict and a fingerprint.
 * InspectTextLayout ties each glyph back to its owning object's text and collects non-text
 * obstacles for _textLayout.Build. PrepareEditGraphs re-inspects pages to confirm each block edit
 * still matches the current layout, then CreatePreflightedExecutionGraph picks a native patch or a
 * reconstruction per block, validating native patches together on a scratch copy. SaveClone
 * applies the resulting graph to a fresh copy of the baseline bytes and writes it out.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using CalleVia.Models;
using PDFiumCore;

namespace CalleVia.Services;

public sealed partial class PdfDocumentService : IAsyncDisposable
{
    /// <summary>
    /// Describes every text-type object on one page in PDFium object order. Pages with a negative
    /// object count (a PDFium failure) or more objects than the configured limit throw before any
    /// object is read. If the text page cannot be loaded, the result is an empty list rather than
    /// an error.
    /// </summary>
    private IReadOnlyList<PdfTextObjectDescriptor> InspectTextObjects(
        NativeDocument native,
        PdfPageDescriptor descriptor,
        CancellationToken cancellationToken)
    {
        // SourceIndex is zero-based as PDFium expects, so the message adds one to give a human
        // page number.
        var page = fpdfview.FPDF_LoadPage(native.Handle, descriptor.SourceIndex) ??
            throw new InvalidDataException($"PDF page {descriptor.SourceIndex + 1} could not be loaded.");
        try
        {
            var objectCount = fpdf_edit.FPDFPageCountObjects(page);
            if (objectCount < 0 || objectCount > _limits.MaxTextObjectsPerPage)
            {
                throw new PdfDocumentSecurityException(
                    $"PDF page {descriptor.SourceIndex + 1} exceeds the object safety limit.");
            }

            // The text page is needed by DescribeTextObject to read each object's characters.
            var textPage = fpdf_text.FPDFTextLoadPage(page);
            if (textPage is null)
            {
                return Array.Empty<PdfTextObjectDescriptor>();
            }
            try
            {
                var objects = new List<PdfTextObjectDescriptor>();
                for (var objectIndex = 0; objectIndex < objectCount; objectIndex++)
                {
                    // Cancellation is checked per object so a large page can be abandoned partway
                    // through.
                    cancellationToken.ThrowIfCancellationRequested();
                    var pageObject = fpdf_edit.FPDFPageGetObject(page, objectIndex);
                    // Skipped objects still advance objectIndex, so each descriptor keeps its
                    // position in the page object list, not its position in the returned list.
                    if (pageObject is null || fpdf_edit.FPDFPageObjGetType(pageObject) != PdfPageObjectText)
                    {
                        continue;
                    }

                    objects.Add(DescribeTextObject(descriptor, objectIndex, pageObject, textPage));
                }

                return objects.AsReadOnly();
            }
            finally
            {
                // Nested finally blocks close the text page before the page it was loaded from.
                fpdf_text.FPDFTextClosePage(textPage);
            }
        }
        finally
        {
            fpdfview.FPDF_ClosePage(page);
        }
    }

    /// <summary>
    /// Builds the glyph-level layout of one page in three passes: describe the text objects, walk
    /// all page objects to index text objects by native pointer and gather non-text obstacles, then
    /// walk every character to produce glyphs tied to a source object and an offset in that
    /// object's text. pageIndex is the position in the document's page list and is passed through
    /// to Build, separately from descriptor.SourceIndex.
    /// </summary>
    private PdfPageTextLayoutDescriptor InspectTextLayout(
        NativeDocument native,
        PdfPageDescriptor descriptor,
        int pageIndex,
        CancellationToken cancellationToken)
    {
        var page = fpdfview.FPDF_LoadPage(native.Handle, descriptor.SourceIndex) ??
            throw new InvalidDataException(
                $"PDF page {descriptor.SourceIndex + 1} could not be loaded.");
        try
        {
            var nativeObjects = InspectLoadedTextObjects(page, descriptor, cancellationToken);
            var objectCount = fpdf_edit.FPDFPageCountObjects(page);
            if (objectCount < 0 || objectCount > _limits.MaxTextObjectsPerPage)
            {
                throw new PdfDocumentSecurityException(
                    $"PDF page {descriptor.SourceIndex + 1} exceeds the object safety limit.");
            }

            // Keyed by native pointer so the object returned for a character by
            // FPDFTextGetTextObject can be resolved back to its page index.
            var textObjectIndices = new Dictionary<IntPtr, int>();
            var sourceObjects = nativeObjects.Select(item => item.SourceObjectIndex)
                                             .ToHashSet();
            // With no text objects this is int.MaxValue, so any full-page object counts as lying
            // underneath text.
            var firstTextIndex = sourceObjects.Count == 0 ? int.MaxValue : sourceObjects.Min();
            var sourceObstacles = new List<PdfNativePageObstacle>();
            for (var objectIndex = 0; objectIndex < objectCount; objectIndex++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var pageObject = fpdf_edit.FPDFPageGetObject(page, objectIndex);
                if (pageObject is null)
                {
                    continue;
                }
                var objectType = fpdf_edit.FPDFPageObjGetType(pageObject);
                if (objectType == PdfPageObjectText)
                {
                    // Text objects are recorded for glyph lookup and never become obstacles.
                    textObjectIndices[pageObject.__Instance] = objectIndex;
                    continue;
                }

                var obstacleReasons = new List<string>();
                // Objects whose bounds could not be read, are not finite, or are empty in both
                // dimensions are ignored; a zero-height line with positive width is still kept.
                var bounds = ReadObjectBounds(pageObject, obstacleReasons);
                if (obstacleReasons.Count != 0 || !bounds.IsFinite ||
                    (bounds.Width <= 0 && bounds.Height <= 0))
                {
                    continue;
                }

                // An object drawn before the first text object and covering the crop box within
                // half a unit on every side is treated as background. Example: crop box
                // 0,0,612,792 and bounds -0.2,0.3,612.4,791.6 at index 0 with text starting at
                // index 3 is dropped; the same rectangle at index 5 is kept as an obstacle.
                var dominatesPage =
                    objectIndex < firstTextIndex &&
                    bounds.Left <= descriptor.CropBox.Left + .5 &&
                    bounds.Bottom <= descriptor.CropBox.Bottom + .5 &&
                    bounds.Right >= descriptor.CropBox.Right - .5 &&
                    bounds.Top >= descriptor.CropBox.Top - .5;
                if (!dominatesPage)
                {
                    sourceObstacles.Add(
                        new PdfNativePageObstacle(objectIndex, objectType, bounds));
                }
            }

            // Unlike InspectTextObjects, a missing text page is an error here because no layout
            // can be built without glyphs.
            var textPage = fpdf_text.FPDFTextLoadPage(page) ??
                throw new InvalidDataException("The PDF page text layout could not be loaded.");
            try
            {
                var characterCount = fpdf_text.FPDFTextCountChars(textPage);
                if (characterCount < 0 || characterCount > _limits.MaxTextGlyphsPerPage)
                {
                    throw new PdfDocumentSecurityException(
                        "The PDF page exceeds the text-glyph safety limit.");
                }

                // objectByIndex finds a glyph's descriptor; nextCodePointIndex holds, per object,
                // where the next search in that object's text starts, beginning at 0.
                var objectByIndex = nativeObjects
                    .ToDictionary(item => item.SourceObjectIndex);
                var nextCodePointIndex = nativeObjects
                    .ToDictionary(item => item.SourceObjectIndex, _ => 0);
                // Capacity is capped so a count that is large but within the limit does not
                // preallocate the whole list.
                var glyphCapacity = Math.Min(characterCount, 32768);
                var glyphs = new List<PdfNativeTextGlyph>(glyphCapacity);
                for (var characterIndex = 0;
                     characterIndex < characterCount;
                     characterIndex++)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // Characters PDFium reports as generated are not part of any object's content,
                    // so they are skipped.
                    if (fpdf_text.FPDFTextIsGenerated(textPage, characterIndex) != 0)
                    {
                        continue;
                    }

                    var nativeObject = fpdf_text.FPDFTextGetTextObject(
                        textPage, characterIndex);
                    // Glyphs with no owning object, an owner that is not a text object on this
                    // page, or an owner without a descriptor are dropped.
                    if (nativeObject is null ||
                        !textObjectIndices.TryGetValue(
                            nativeObject.__Instance, out var sourceObjectIndex) ||
                        !objectByIndex.TryGetValue(
                            sourceObjectIndex, out var sourceObject))
                    {
                        continue;
                    }

                    var unicode = fpdf_text.FPDFTextGetUnicode(textPage, characterIndex);
                    // Zero, values above the Unicode range and surrogate values cannot become a
                    // string through ConvertFromUtf32, which also makes the checked cast below
                    // unable to overflow.
                    if (unicode == 0 || unicode > 0x10FFFF ||
                        unicode is >= 0xD800 and <= 0xDFFF)
                    {
                        continue;
                    }
                    var text = char.ConvertFromUtf32(checked((int)unicode));

                    double left = 0, right = 0, bottom = 0, top = 0;
                    double originX = 0, originY = 0;
                    using var nativeMatrix = new FS_MATRIX_();
                    // A glyph is kept only if its box, origin and matrix can all be read; the
                    // native matrix is disposed at the end of each iteration.
                    if (fpdf_text.FPDFTextGetCharBox(
                            textPage, characterIndex,
                            ref left, ref right, ref bottom, ref top) == 0 ||
                        fpdf_text.FPDFTextGetCharOrigin(
                            textPage, characterIndex, ref originX, ref originY) == 0 ||
                        fpdf_text.FPDFTextGetMatrix(
                            textPage, characterIndex, nativeMatrix) == 0)
                    {
                        continue;
                    }
                    var bounds = NormalizeRectangle(left, top, right, bottom);
                    var matrix = new PdfMatrix(
                        nativeMatrix.A, nativeMatrix.B, nativeMatrix.C,
                        nativeMatrix.D, nativeMatrix.E, nativeMatrix.F);
                    // Searching from the last match maps repeated letters in order. Example:
                    // object text "aba" with glyphs a, b, a matches offsets 0, 1 and 2, leaving
                    // the next search at 3.
                    var sourceSearchStart = nextCodePointIndex[sourceObjectIndex];
                    var sourceSearchIndex = sourceObject.Text.IndexOf(
                        text, sourceSearchStart, StringComparison.Ordinal);
                    // Control-category code points other than tab, line feed and carriage return
                    // are markers and never match source text; code point 2 is excluded here and
                    // instead reported through the glyph's final flag.
                    var controlMarker =
                        unicode != 2 &&
                        Rune.GetUnicodeCategory(new Rune(checked((int)unicode))) ==
                            UnicodeCategory.Control &&
                        unicode is not (9 or 10 or 13);
                    // A glyph is a source candidate only if its text occurs in the rest of the
                    // object text, it is not a marker, and PDFium reports no Unicode mapping error
                    // for it.
                    var sourceCandidate =
                        sourceSearchIndex >= 0 &&
                        !controlMarker &&
                        fpdf_text.FPDFTextHasUnicodeMapError(
                            textPage, characterIndex) == 0;
                    if (!sourceCandidate)
                    {
                        // Non-candidates get a zero-length span at the current search position,
                        // clamped to the text length, so they stay in order without consuming
                        // source text.
                        sourceSearchIndex = Math.Min(
                            sourceSearchStart, sourceObject.Text.Length);
                    }
                    else
                    {
                        // Advance only at successful code-point matches. Invalid
                        // glyphs may coexist with visible glyphs in an object;
                        // charging them to nextCodePointIndex would shift later
                        // valid matches.
                        nextCodePointIndex[sourceObjectIndex] =
                            sourceSearchIndex + text.Length;
                    }
                    // Candidate spans use text.Length, which is 2 for code points outside the
                    // Basic Multilingual Plane because the string holds a surrogate pair.
                    glyphs.Add(new PdfNativeTextGlyph(
                        sourceObjectIndex, text, sourceSearchIndex,
                        sourceCandidate ? text.Length : 0, bounds,
                        new PdfPoint(originX, originY), matrix, sourceCandidate,
                        characterIndex, unicode == 2));
                }

                return _textLayout.Build(
                    descriptor, pageIndex, nativeObjects,
                    glyphs, sourceObstacles, cancellationToken);
            }
            finally
            {
                fpdf_text.FPDFTextClosePage(textPage);
            }
        }
        finally
        {
            fpdfview.FPDF_ClosePage(page);
        }
    }

    /// <summary>
    /// Collects reasons the object cannot be edited, passing the same list to the Read helpers, and
    /// marks it editable only when the list ends empty. Duplicate reasons are removed and joined
    /// with spaces. The fingerprint covers page id, index, text, geometry, font, size, color and
    /// render mode, and is folded into the object id, so any change to these yields a different id.
    /// </summary>
    private PdfTextObjectDescriptor DescribeTextObject(
        PdfPageDescriptor page,
        int objectIndex,
        FpdfPageobjectT pageObject,
        FpdfTextpageT textPage)
    {
        var reasons = new List<string>();
        var text = ReadTextObject(pageObject, textPage);
        if (string.IsNullOrWhiteSpace(text))
        {
            reasons.Add("The text object has no safely replaceable visible text.");
        }

        var bounds = ReadObjectBounds(pageObject, reasons);
        var matrix = ReadObjectMatrix(pageObject, reasons);
        var fontSize = ReadFontSize(pageObject, reasons);
        var fontName = ReadFontName(pageObject);
        if (string.IsNullOrWhiteSpace(fontName))
        {
            reasons.Add("The text object's font could not be identified.");
        }

        var color = ReadFillColor(pageObject, reasons);
        // B and C are the matrix's off-diagonal terms; either beyond tolerance means the text is
        // rotated or sheared.
        if (Math.Abs(matrix.B) > MatrixAxisTolerance ||
            Math.Abs(matrix.C) > MatrixAxisTolerance)
        {
            reasons.Add("Rotated or sheared text is view-only in this release.");
        }

        // A near-zero A or D collapses one axis of the text.
        if (Math.Abs(matrix.A) <= MatrixAxisTolerance ||
            Math.Abs(matrix.D) <= MatrixAxisTolerance)
        {
            reasons.Add("The text object has a degenerate transform.");
        }

        if (fpdf_edit.FPDFPageObjHasTransparency(pageObject) != 0)
        {
            reasons.Add("Transparent text is view-only in this release.");
        }

        if (fpdf_edit.FPDFPageObjCountMarks(pageObject) != 0)
        {
            reasons.Add("Marked-content text is view-only to preserve document semantics.");
        }

        // The unchecked cast keeps any enum value as a plain int; only PDF render modes 0 to 2
        // (fill, stroke, fill then stroke) are editable.
        var renderMode = unchecked((int)fpdf_edit.FPDFTextObjGetTextRenderMode(pageObject));
        if (renderMode is < 0 or > 2)
        {
            reasons.Add("Clipping or invisible text render modes are view-only.");
        }

        var fingerprint = _fingerprints.ComputeTextObjectFingerprint(
            page.Id, objectIndex, text, bounds, matrix, fontName, fontSize, color,
            renderMode);
        return new PdfTextObjectDescriptor(
            _fingerprints.CreateTextObjectId(page.Id, objectIndex, fingerprint),
            page.Id,
            objectIndex,
            text,
            bounds,
            matrix,
            fontName,
            fontSize,
            color,
            reasons.Count == 0,
            reasons.Count == 0 ? null : string.Join(" ", reasons.Distinct(StringComparer.Ordinal)),
            fingerprint,
            renderMode);
    }

    /// <summary>
    /// Applies edits to a fresh native document opened from the baseline bytes, not to the open
    /// document. Steps run in order: reject encryption, validate block targets against the source
    /// graph, apply text edits then page edits from the execution graph, and write to the temporary
    /// path. A cancellation check sits just before writing.
    /// </summary>
    private void SaveClone(
        PdfDocumentOpenResult source,
        PdfEditGraph sourceGraph,
        PdfEditGraph executionGraph,
        string temporaryPath,
        CancellationToken cancellationToken)
    {
        using var nativeDocument = NativeDocument.Open(Guid.Empty, source.BaselineBytes, false);
        EnsureUnencrypted(nativeDocument.Handle);
        ValidateBlockTargets(nativeDocument, source, sourceGraph, cancellationToken);
        ApplyTextEdits(nativeDocument.Handle, source, executionGraph, cancellationToken);
        ApplyPageEdits(nativeDocument.Handle, source, executionGraph, cancellationToken);
        cancellationToken.ThrowIfCancellationRequested();
        WriteNativeDocument(nativeDocument.Handle, temporaryPath, cancellationToken);
    }

    /// <summary>
    /// Expands high-level reflow operations into the existing validated primitive
    /// edit graph. One logical operation may become several primitive edit
    /// operations.
    /// </summary>
    internal PdfEditGraph ExpandBlockOperations(PdfEditGraph graph)
    {
        // Without block operations the same graph instance is returned unchanged.
        if (!graph.Operations.Any(operation => operation is PdfReplaceTextBlockOperation))
        {
            return graph;
        }

        var expanded = new List<PdfEditOperation>();
        foreach (var operation in graph.Operations)
        {
            if (operation is not PdfReplaceTextBlockOperation blockOperation)
            {
                expanded.Add(operation);
                continue;
            }

            // A native patch is used when one can be created, otherwise a reconstruction with no
            // cancellation token. The limit is checked after each block so runaway expansion stops
            // early.
            expanded.AddRange(TryCreateNativeBlockPatch(blockOperation, out var nativePatch)
                ? nativePatch!
                : CreateReconstructedBlockPatch(blockOperation, default));
            if (expanded.Count > _limits.MaxEditOperations)
            {
                throw new PdfDocumentSecurityException(
                    $"The logical PDF edit expands beyond the {_limits.MaxEditOperations:N0}-operation limit.");
            }
        }

        return new PdfEditGraph(expanded.AsReadOnly());
    }

    /// <summary>
    /// Re-inspects each affected page once, cached by page id, and requires every block operation's
    /// source block to still exist with the same id, case-insensitive fingerprint and structure.
    /// Each block operation is rebuilt around the current block; other operations pass through in
    /// order. Returns the canonical graph and the execution graph derived from it.
    /// </summary>
    private PreparedEditGraphs PrepareEditGraphs(
        PdfDocumentOpenResult document,
        PdfEditGraph frozenGraph,
        CancellationToken cancellationToken)
    {
        var native = GetNativeDocument(document.NativeDocumentId);
        var cachedLayouts = new Dictionary<Guid, PdfPageTextLayoutDescriptor>();
        var refreshedOperations = new List<PdfEditOperation>(frozenGraph.Operations.Count);
        foreach (var operation in frozenGraph.Operations)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (operation is not PdfReplaceTextBlockOperation blockOperation)
            {
                refreshedOperations.Add(operation);
                continue;
            }

            if (!cachedLayouts.TryGetValue(blockOperation.PageId, out var layout))
            {
                // Single throws if the page id is missing or appears more than once.
                var pageIndex = document.Pages
                    .Select((page, index) => (page, index))
                    .Single(item => item.page.Id == blockOperation.PageId).index;
                layout = InspectTextLayout(
                    native, document.Pages[pageIndex], pageIndex, cancellationToken);
                cachedLayouts.Add(blockOperation.PageId, layout);
            }

            // No match means the block changed or disappeared and the save is refused;
            // SingleOrDefault throws if two blocks match.
            var currentBlock = layout.Blocks.SingleOrDefault(block =>
                block.Id == blockOperation.SourceBlock.Id &&
                string.Equals(
                    block.Fingerprint, blockOperation.SourceBlock.Fingerprint,
                    StringComparison.OrdinalIgnoreCase));
            if (currentBlock is null ||
                !BlocksStructurallyEqual(currentBlock, blockOperation.SourceBlock))
            {
                throw new PdfDocumentCompatibilityException(
                    "The logical PDF text block changed identity before save, so the edit was refused.");
            }

            refreshedOperations.Add(new PdfReplaceTextBlockOperation(
                blockOperation.OperationId,
                blockOperation.PageId,
                currentBlock,
                blockOperation.ReplacementText));
        }

        var canonicalGraph = new PdfEditGraph(Array.AsReadOnly(refreshedOperations.ToArray()));
        ValidateEditGraph(document, canonicalGraph);
        var execution = CreatePreflightedExecutionGraph(document, canonicalGraph, cancellationToken);
        return new(canonicalGraph, execution);
    }

    /// <summary>
    /// Runs two passes. The first chooses per block: a native patch when the topology allows one
    /// and it can be created, a reconstruction when required or allowed, otherwise refusal. After
    /// all native patches are validated together, the second pass keeps validated patches and turns
    /// failed ones into reconstructions where the block permits, refusing the rest. Operation order
    /// is preserved throughout.
    /// </summary>
    private PdfEditGraph CreatePreflightedExecutionGraph(
        PdfDocumentOpenResult document,
        PdfEditGraph canonicalGraph,
        CancellationToken cancellationToken)
    {
        var entries = new List<PreparedExecutionEntry>(canonicalGraph.Operations.Count);
        var nativeCandidates = new List<NativeBlockCandidate>();
        foreach (var operation in canonicalGraph.Operations)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (operation is not PdfReplaceTextBlockOperation blockOperation)
            {
                // Non-block operations carry no candidate and are emitted unchanged.
                entries.Add(new([operation], null));
                continue;
            }

            var topology = _blockReflow.TryPreflightNativeTopology(
                blockOperation.SourceBlock, blockOperation.ReplacementText, cancellationToken);
            if (topology.CanUseNativeLayout &&
                TryCreateNativeBlockPatch(blockOperation, out var nativePatch))
            {
                var candidate = new NativeBlockCandidate(
                    blockOperation, nativePatch!);
                nativeCandidates.Add(candidate);
                entries.Add(new(nativePatch!, candidate));
            }
            else if (topology.RequiresReconstruction || blockOperation.SourceBlock.CanReconstruct)
            {
                entries.Add(new(
                    CreateReconstructedBlockPatch(blockOperation, cancellationToken),
                    null));
            }
            else
            {
                throw new PdfDocumentCompatibilityException(
                    topology.RefusalReason ??
                    "This PDF text replacement cannot be preserved safely in its native layout.");
            }
        }

        // Native patches are validated in one combined clone so each is checked in the presence of
        // all the others.
        var validatedNative = ValidateNativeBlockPatchesBatch(
            document, nativeCandidates, cancellationToken);
        var executionOperations = new List<PdfEditOperation>();
        foreach (var entry in entries)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Entries without a candidate, or whose candidate passed validation, emit their
            // planned operations.
            if (entry.NativeCandidate is null ||
                validatedNative.Contains(entry.NativeCandidate.Operation.OperationId))
            {
                executionOperations.AddRange(entry.Operations);
            }
            else if (entry.NativeCandidate.Operation.SourceBlock.CanReconstruct)
            {
                executionOperations.AddRange(CreateReconstructedBlockPatch(
                    entry.NativeCandidate.Operation, cancellationToken));
            }
            else
            {
                throw new PdfDocumentCompatibilityException(
                    "This PDF text replacement cannot be preserved safely in its native layout.");
            }

            // The limit is checked against the running total after each entry.
            if (executionOperations.Count > _limits.MaxEditOperations)
            {
                throw new PdfDocumentSecurityException(
                    $"The logical PDF edit expands beyond the {_limits.MaxEditOperations:N0}-operation limit.");
            }
        }

        return new PdfEditGraph(Array.AsReadOnly(executionOperations.ToArray()));
    }

    /// <summary>
    /// Applies all candidate native operations together to a scratch copy of the baseline bytes,
    /// then re-reads each affected page once and checks every candidate on it, returning the ids
    /// that pass. An empty candidate list returns before any document is opened. A compatibility,
    /// invalid-data, external or argument exception clears the set, so every candidate falls back
    /// to reconstruction or refusal in the caller; cancellation is not caught and propagates.
    /// </summary>
    private HashSet<Guid> ValidateNativeBlockPatchesBatch(
        PdfDocumentOpenResult document,
        IReadOnlyList<NativeBlockCandidate> candidates,
        CancellationToken cancellationToken)
    {
        var validated = new HashSet<Guid>();
        if (candidates.Count == 0)
        {
            return validated;
        }

        try
        {
            using var nativeDocument = NativeDocument.Open(
                Guid.Empty, document.BaselineBytes, false);
            var combined = new PdfEditGraph(candidates
                .SelectMany(candidate => candidate.NativeOperations)
                .ToArray());
            ApplyTextEdits(nativeDocument.Handle, document, combined, cancellationToken);
            foreach (var pageGroup in candidates.GroupBy(candidate => candidate.Operation.PageId))
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Single throws if the page id does not match exactly one page.
                var page = document.Pages.Single(item => item.Id == pageGroup.Key);
                var nativePage = fpdfview.FPDF_LoadPage(nativeDocument.Handle, page.SourceIndex) ??
                    throw new InvalidDataException(
                        "A native PDF block preflight page could not be loaded.");
                try
                {
                    var objects = InspectLoadedTextObjects(nativePage, page, cancellationToken);
                    foreach (var candidate in pageGroup)
                    {
                        if (ValidateNativeBlockAgainstObjects(candidate, objects))
                        {
                            validated.Add(candidate.Operation.OperationId);
                        }
                    }
                }
                finally
                {
                    fpdfview.FPDF_ClosePage(nativePage);
                }
            }
        }
        catch (Exception ex) when (ex is PdfDocumentCompatibilityException
            or InvalidDataException or ExternalException or ArgumentException)
        {
            validated.Clear();
        }

        return validated;
    }

    /// <summary>
    /// For each text replacement in the patch, the edited object must exist at the same index with
    /// exactly the replacement text, a near-equal matrix, the same normalized font name ignoring
    /// case, a font size within 0.01 and the same fill color. Only replacement operations in the
    /// patch are checked.
    /// </summary>
    private static bool ValidateNativeBlockAgainstObjects(
        NativeBlockCandidate candidate,
        IReadOnlyList<PdfTextObjectDescriptor> objects)
    {
        var operation = candidate.Operation;
        // Objects belonging to the block itself are excluded from the overlap check below.
        var sourceIndices = operation.SourceBlock.SourceSpans
            .Select(source => source.SourceObjectIndex)
            .ToHashSet();

        foreach (var replacement in candidate.NativeOperations
            .OfType<PdfReplaceTextOperation>())
        {
            var source = operation.SourceBlock.SourceSpans.Single(
                item => item.SourceObjectIndex == replacement.SourceObjectIndex);
            var replacementObject = objects.SingleOrDefault(
                item => item.SourceObjectIndex == replacement.SourceObjectIndex);
            // Example: font size 12 and bounds height 10 give a tolerance of 3, allowing 2.25
            // square units of extra overlap; font size 1 and height 1 give 0.25, raised to the 0.5
            // floor, allowing 0.0625.
            var tolerance = Math.Max(.5, Math.Max(source.FontSize, source.Bounds.Height) * .25);
            if (replacementObject is null ||
                !string.Equals(
                    replacementObject.Text, replacement.ReplacementText,
                    StringComparison.Ordinal) ||
                !MatricesNearlyEqual(replacementObject.Matrix, source.Matrix) ||
                !string.Equals(
                    NormalizeSerializedFontName(replacementObject.FontName),
                    NormalizeSerializedFontName(source.FontName),
                    StringComparison.OrdinalIgnoreCase) ||
                Math.Abs(replacementObject.FontSize - source.FontSize) > .01f ||
                replacementObject.FillColor != source.FillColor)
            {
                return false;
            }

            // A successful text replacement does not prove that the object keeps
            // its layout, so refuse changed objects that newly overlap unrelated
            // native objects in the multi-change clone.
            foreach (var unrelated in objects.Where(
                item => !sourceIndices.Contains(item.SourceObjectIndex)))
            {
                // Overlap is compared with what the source object already had, so overlap present
                // before the edit does not cause refusal.
                if (IntersectionArea(replacementObject.Bounds, unrelated.Bounds) >
                    IntersectionArea(source.Bounds, unrelated.Bounds) +
                        tolerance * tolerance * .25)
                {
                    return false;
                }
            }
        }

        return true;
    }
}
