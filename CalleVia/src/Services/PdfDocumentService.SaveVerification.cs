/*
 * Checks a saved PDF before it is published. It reopens the saved bytes and compares them with two
 * copies built from the baseline bytes: one left untouched, and one with the same text and page
 * edits applied again. ValidateSavedClone checks active content, page count, the cross-reference
 * table, rotations and each edited or added text object. It then passes the untouched baseline and
 * the saved document to VerifyRenderedFidelity. That method renders the pages chosen by
 * GetFidelityVerificationIndices and compares their pixels outside the masked edit regions. Any
 * mismatch throws, and success returns a status telling how far the check went.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using CalleVia.Models;
using PDFiumCore;

namespace CalleVia.Services;

public sealed partial class PdfDocumentService : IAsyncDisposable
{
	/// <summary>
	/// Three native documents stay open for the whole check. The saved bytes are being checked. The
	/// untouched baseline is read by each page's SourceIndex. The edited copy must end up in the
	/// same page order as the saved file.
	/// </summary>
	private PdfSaveFidelityStatus ValidateSavedClone(
		byte[] bytes,
		PdfDocumentOpenResult source,
		PdfEditGraph graph,
		CancellationToken cancellationToken)
	{
		// The same baseline bytes back two documents. Only expectedEdited is changed below, so
		// expectedBaseline still shows each object as it was before any edit.
		byte[] verificationBaseline = source.BaselineBytes;
		using NativeDocument saved = NativeDocument.Open(Guid.Empty, bytes, copyData: false);
		using NativeDocument expectedBaseline = NativeDocument.Open(Guid.Empty, verificationBaseline, copyData: false);
		using NativeDocument expectedEdited = NativeDocument.Open(Guid.Empty, verificationBaseline, copyData: false);
		// Only the saved and edited documents are checked for encryption. The untouched baseline
		// is read only by page and object lookups.
		EnsureUnencrypted(saved.Handle);
		EnsureUnencrypted(expectedEdited.Handle);
		ApplyTextEdits(expectedEdited.Handle, source, graph, cancellationToken);
		// Page edits run after text edits. Later, expectedEdited pages are loaded by their final
		// saved index, so this copy must already hold the deletions and order that the saved file
		// should have.
		ApplyPageEdits(expectedEdited.Handle, source, graph, cancellationToken);
		// The raw bytes are passed as well as the handle, so the inspection can look at content
		// that the parsed document alone may not show.
		if (InspectActiveContent(saved.Handle, bytes) != PdfActiveContent.None)
		{
			throw new PdfDocumentCompatibilityException(
				"The candidate PDF still contains active or unauditable compressed content and was not published.");
		}
		// Several delete operations for one page count once here. For example, 10 source pages
		// with 2 distinct deletions give 8 expected pages. Deleting every page gives 0, which is
		// rejected.
		HashSet<Guid> deletedIds = graph.Operations.OfType<PdfDeletePageOperation>().Select(operation => operation.PageId).ToHashSet();
		int expectedPageCount = source.Pages.Count - deletedIds.Count;
		if (expectedPageCount <= 0 || fpdfview.FPDF_GetPageCount(saved.Handle) != expectedPageCount)
		{
			throw new InvalidDataException("The saved PDF page count does not match the edit snapshot.");
		}
		if (fpdfview.FPDF_DocumentHasValidCrossReferenceTable(saved.Handle) == 0)
		{
			throw new InvalidDataException("The saved PDF has an invalid cross-reference table.");
		}
		// A reorder operation, if present, gives the final order. Otherwise the surviving pages
		// keep their source order. SingleOrDefault throws if the graph holds more than one
		// reorder.
		IReadOnlyList<Guid> expectedOrder = graph.Operations.OfType<PdfReorderPagesOperation>().SingleOrDefault()?.PageOrder
			?? source.Pages.Where(page => !deletedIds.Contains(page.Id)).Select(page => page.Id).ToArray();
		// Maps each page id to its index in the saved file. ToDictionary throws if the order lists
		// an id twice.
		Dictionary<Guid, int> savedIndices = expectedOrder.Select((pageId, index) => (pageId, index)).ToDictionary(item => item.pageId, item => item.index);
		foreach (PdfRotatePageOperation rotation in graph.Operations.OfType<PdfRotatePageOperation>())
		{
			// A rotation aimed at a deleted page has no saved page to check, and it has no entry
			// in savedIndices.
			if (deletedIds.Contains(rotation.PageId))
			{
				continue;
			}
			cancellationToken.ThrowIfCancellationRequested();
			FpdfPageT savedPage = fpdfview.FPDF_LoadPage(saved.Handle, savedIndices[rotation.PageId])
				?? throw new InvalidDataException("A rotated page is missing from the saved PDF.");
			try
			{
				// The stored rotation is normalized before it is compared with the requested
				// number of quarter turns.
				int actualRotation = NormalizeRotation(fpdf_edit.FPDFPageGetRotation(savedPage));
				if (actualRotation != rotation.RotationQuarterTurns)
				{
					throw new InvalidDataException("A PDF page rotation did not survive serialization.");
				}
			}
			finally
			{
				fpdfview.FPDF_ClosePage(savedPage);
			}
		}
		// Each page with text edits is loaded once, even when it carries several operations.
		foreach (Guid pageId in graph.Operations.OfType<PdfPageEditOperation>().Where(operation =>
			operation is PdfReplaceTextOperation or PdfMoveTextOperation or PdfDeleteTextOperation or PdfAddTextOperation).Select(operation => operation.PageId).Distinct())
		{
			cancellationToken.ThrowIfCancellationRequested();
			PdfPageDescriptor sourcePage = source.Pages.Single(page => page.Id == pageId);
			FpdfPageT savedPage = fpdfview.FPDF_LoadPage(saved.Handle, savedIndices[pageId])
				?? throw new InvalidDataException("An edited page is missing from the saved PDF.");
			// The baseline copy has no page edits, so its page is found by source index. The saved
			// and expected copies use the final index.
			FpdfPageT baselinePage = fpdfview.FPDF_LoadPage(expectedBaseline.Handle, sourcePage.SourceIndex)
				?? throw new InvalidDataException("An edited baseline page is missing during validation.");
			FpdfPageT expectedPage = fpdfview.FPDF_LoadPage(expectedEdited.Handle, savedIndices[pageId])
				?? throw new InvalidDataException("An expected edited page is missing during validation.");
			try
			{
				IReadOnlyList<PdfTextObjectDescriptor> savedObjects = InspectLoadedTextObjects(savedPage, sourcePage, cancellationToken);
				IReadOnlyList<PdfTextObjectDescriptor> baselineObjects = InspectLoadedTextObjects(baselinePage, sourcePage, cancellationToken);
				IReadOnlyList<PdfTextObjectDescriptor> expectedObjects = InspectLoadedTextObjects(expectedPage, sourcePage, cancellationToken);
				// Operations are grouped by the object they target, so a replace and a move on one
				// object are checked together as a single result. Added text has no source object
				// and is checked separately below.
				foreach (IGrouping<int, PdfPageEditOperation> targetGroup in graph.Operations
					.OfType<PdfPageEditOperation>()
					.Where(operation => operation.PageId == pageId && operation is PdfReplaceTextOperation or PdfMoveTextOperation or PdfDeleteTextOperation)
					.GroupBy(GetSourceObjectIndex))
				{
					PdfTextObjectDescriptor original = baselineObjects.Single(item => item.SourceObjectIndex == targetGroup.Key);
					// A delete overrides any replace or move aimed at the same object, and only
					// its absence in the saved page is checked: the original object itself, by its
					// text, transform, font and bounds, since later objects and added text move
					// into its index once it is gone.
					if (targetGroup.Any(operation => operation is PdfDeleteTextOperation))
					{
						// Counting covers baselines that hold identical copies of the object. For
						// example, if the baseline has 2 exact matches, the saved page must have
						// at most 1.
						if (savedObjects.Count(item => TextDescriptorsExactlyMatch(original, item)) >= baselineObjects.Count(item => TextDescriptorsExactlyMatch(original, item)))
						{
							throw new InvalidDataException("A deleted PDF text object survived serialization.");
						}
						continue;
					}
					// Text and transform fall back to the original when no replace or move targets
					// this object. SingleOrDefault throws on two replaces or two moves for one
					// object.
					string expectedText = targetGroup.OfType<PdfReplaceTextOperation>().SingleOrDefault()?.ReplacementText ?? original.Text;
					PdfMatrix expectedMatrix = targetGroup.OfType<PdfMoveTextOperation>().SingleOrDefault()?.Matrix ?? original.Matrix;
					PdfTextObjectDescriptor[] expectedMatches = expectedObjects.Where(item => string.Equals(item.Text, expectedText, StringComparison.Ordinal)
						&& MatricesNearlyEqual(item.Matrix, expectedMatrix)).ToArray();
					PdfTextObjectDescriptor[] savedMatches = savedObjects.Where(item => string.Equals(item.Text, expectedText, StringComparison.Ordinal)
						&& MatricesNearlyEqual(item.Matrix, expectedMatrix)).ToArray();
					// The edited object must be unique in both the saved page and the expected
					// page, and the two matches must agree exactly. Finding it in the saved page
					// alone would not be enough.
					if (savedMatches.Length != 1 || expectedMatches.Length != 1 || !TextDescriptorsExactlyMatch(expectedMatches[0], savedMatches[0]))
					{
						throw new InvalidDataException(
							"An edited PDF text object did not retain its exact text, transform, font, color, and bounds.");
					}
				}
				foreach (PdfAddTextOperation addition in graph.Operations.OfType<PdfAddTextOperation>().Where(operation => operation.PageId == pageId))
				{
					// Added text is located by the request it came from and not by an object
					// index. Exactly one saved object must match it.
					PdfTextObjectDescriptor[] savedMatches = savedObjects.Where(item => MatchesAddedText(addition, item)).ToArray();
					if (savedMatches.Length != 1)
					{
						throw new InvalidDataException("Added PDF text did not retain its requested origin, size, and horizontal fit.");
					}
					ValidateAddedTextMaximumWidth(addition, savedMatches[0]);
					PdfTextObjectDescriptor[] expectedMatches = expectedObjects.Where(item => MatchesAddedText(addition, item)).ToArray();
					if (expectedMatches.Length != 1 || !TextDescriptorsExactlyMatch(expectedMatches[0], savedMatches[0]))
					{
						throw new InvalidDataException(
							"Added PDF text did not retain its exact candidate font, color, transform, and bounds.");
					}
					// The embedding check runs when the operation forces an embedded font or its
					// text needs a Unicode font. It uses the object index as found on the saved
					// page.
					if ((addition.ForceEmbeddedFont || RequiresEmbeddedUnicodeFont(addition.Text))
						&& !IsTextObjectFontEmbedded(savedPage, savedMatches[0].SourceObjectIndex))
					{
						throw new InvalidDataException("Added Unicode PDF text did not retain an embedded portable font.");
					}
				}
			}
			finally
			{
				// Pages are closed in reverse order of loading.
				fpdfview.FPDF_ClosePage(expectedPage);
				fpdfview.FPDF_ClosePage(baselinePage);
				fpdfview.FPDF_ClosePage(savedPage);
			}
		}
		// Rendering compares against the unedited baseline, and VerifyRenderedFidelity applies the
		// requested rotations itself.
		return VerifyRenderedFidelity(expectedBaseline.Handle, saved.Handle, source, graph, expectedOrder, cancellationToken);
	}

	/// <summary>
	/// Edited pages are compared with edit regions masked out. Every other selected page must
	/// render identically, and rotations are applied to the baseline page before rendering.
	/// </summary>
	private PdfSaveFidelityStatus VerifyRenderedFidelity(
		FpdfDocumentT baseline,
		FpdfDocumentT saved,
		PdfDocumentOpenResult source,
		PdfEditGraph graph,
		IReadOnlyList<Guid> finalOrder,
		CancellationToken cancellationToken)
	{
		// Cover rectangles count as edits here, although the structural text checks above skip
		// them.
		Dictionary<Guid, PdfPageEditOperation[]> editedPages = graph.Operations
			.OfType<PdfPageEditOperation>()
			.Where(operation => operation is PdfReplaceTextOperation or PdfMoveTextOperation or PdfDeleteTextOperation or PdfAddTextOperation or PdfCoverRectangleOperation)
			.GroupBy(operation => operation.PageId)
			.ToDictionary(group => group.Key, group => group.ToArray());
		// ToDictionary throws if one page has two rotation operations.
		Dictionary<Guid, int> rotations = graph.Operations.OfType<PdfRotatePageOperation>()
			.ToDictionary(operation => operation.PageId, operation => operation.RotationQuarterTurns);
		// Edited pages are counted before any rendering, so an oversized save fails at once.
		if (editedPages.Count > 128)
		{
			throw new PdfDocumentCompatibilityException(
				"A single save can visually verify edits on at most 128 PDF pages.");
		}
		// Preview-resolution rendering detects visible reflow, corruption, and page changes without the
		// full-resolution pixel exact-match cost. Localized operations verify their actual vector destination; a bounded
		// absolute stride also verifies nearby unchanged content on large documents.
		foreach (int finalIndex in GetFidelityVerificationIndices(finalOrder, editedPages.Keys))
		{
			cancellationToken.ThrowIfCancellationRequested();
			Guid pageId = finalOrder[finalIndex];
			// The source descriptor provides the baseline index and the page context used for text
			// inspection.
			PdfPageDescriptor expectedPage = source.Pages.Single(page => page.Id == pageId);
			FpdfPageT baselinePage = fpdfview.FPDF_LoadPage(baseline, expectedPage.SourceIndex)
				?? throw new InvalidDataException("A baseline page could not be loaded for fidelity validation.");
			FpdfPageT savedPage;
			// If loading the saved page throws, the already loaded baseline page is closed first.
			// The finally block below covers only the case where both pages loaded.
			try
			{
				savedPage = fpdfview.FPDF_LoadPage(saved, finalIndex) ?? throw new InvalidDataException("A saved page could not be loaded for fidelity validation.");
			}
			catch
			{
				fpdfview.FPDF_ClosePage(baselinePage);
				throw;
			}
			try
			{
				if (rotations.TryGetValue(pageId, out int rotation))
				{
					// Apply the same rotation to the already-loaded source page.
					fpdf_edit.FPDFPageSetRotation(baselinePage, rotation);
				}
				// Both pages are rendered with the same argument, so their pixel sizes can be
				// compared directly.
				RawPageRender baselineRender = RenderRawPage(baselinePage, 768);
				RawPageRender savedRender = RenderRawPage(savedPage, 768);
				if (!editedPages.TryGetValue(pageId, out PdfPageEditOperation[]? pageOperations))
				{
					// Pages with no content edits, including rotated or moved pages, must match
					// pixel for pixel.
					EnsureExactRenderMatch(baselineRender, savedRender);
					continue;
				}
				IReadOnlyList<PdfTextObjectDescriptor> expectedObjects = InspectLoadedTextObjects(baselinePage, expectedPage, cancellationToken);
				IReadOnlyList<PdfTextObjectDescriptor> actualObjects = InspectLoadedTextObjects(savedPage, expectedPage, cancellationToken);
				// Source regions use baseline page coordinates and destination regions use saved
				// page coordinates. Each device region holds the full pixel area that one
				// operation may change.
				List<PdfRectangle> maskedSourceRegions = [];
				List<PdfRectangle> maskedDestinationRegions = [];
				List<DeviceRectangle> maskedDeviceRegions = [];
				foreach (IGrouping<int, PdfPageEditOperation> targetGroup in pageOperations
					.Where(operation => operation is PdfReplaceTextOperation or PdfMoveTextOperation or PdfDeleteTextOperation)
					.GroupBy(GetSourceObjectIndex))
				{
					PdfTextObjectDescriptor original = expectedObjects.SingleOrDefault(item => item.SourceObjectIndex == targetGroup.Key) ??
						throw new InvalidDataException("An edited source object is missing during fidelity validation.");
					maskedSourceRegions.Add(original.Bounds);
					DeviceRectangle originalMask = ToDeviceRectangle(baselinePage, original.Bounds, baselineRender.Width, baselineRender.Height);
					// A deleted object only leaves its old area, so only that area is masked.
					if (targetGroup.Any(operation => operation is PdfDeleteTextOperation))
					{
						maskedDeviceRegions.Add(originalMask);
						continue;
					}
					string replacement = targetGroup.OfType<PdfReplaceTextOperation>().SingleOrDefault()?.ReplacementText ?? original.Text;
					PdfMatrix expectedMatrix = targetGroup.OfType<PdfMoveTextOperation>().SingleOrDefault()?.Matrix ?? original.Matrix;
					PdfTextObjectDescriptor[] destinations = actualObjects.Where(item => string.Equals(item.Text, replacement, StringComparison.Ordinal)
						&& MatricesNearlyEqual(item.Matrix, expectedMatrix)).ToArray();
					if (destinations.Length != 1)
					{
						throw new InvalidDataException("An edited PDF text object has no unique rendered destination geometry.");
					}
					maskedDestinationRegions.Add(destinations[0].Bounds);
					DeviceRectangle replacementMask = ToDeviceRectangle(savedPage, destinations[0].Bounds, savedRender.Width, savedRender.Height);
					// A replace or move can change both the old spot and the new one, so the mask
					// joins the two rectangles.
					maskedDeviceRegions.Add(DeviceRectangle.Union(originalMask, replacementMask));
				}
				foreach (PdfAddTextOperation addition in pageOperations.OfType<PdfAddTextOperation>())
				{
					PdfTextObjectDescriptor[] destinations = actualObjects.Where(item => MatchesAddedText(addition, item)).ToArray();
					if (destinations.Length != 1)
					{
						throw new InvalidDataException("Added PDF text has no unique rendered destination geometry.");
					}
					ValidateAddedTextMaximumWidth(addition, destinations[0]);
					maskedDestinationRegions.Add(destinations[0].Bounds);
					maskedDeviceRegions.Add(ToDeviceRectangle(savedPage, destinations[0].Bounds, savedRender.Width, savedRender.Height));
				}
				// A cover rectangle has no separate source and destination. The same bounds are
				// masked on both pages.
				foreach (PdfCoverRectangleOperation cover in pageOperations.OfType<PdfCoverRectangleOperation>())
				{
					maskedSourceRegions.Add(cover.Bounds);
					maskedDestinationRegions.Add(cover.Bounds);
					maskedDeviceRegions.Add(ToDeviceRectangle(savedPage, cover.Bounds, savedRender.Width, savedRender.Height));
				}
				// Every PDF-space region is turned into pixels against the page it came from. The
				// baseline and saved pages may map coordinates differently.
				DeviceRectangle[] masks = maskedSourceRegions
					.Select(bounds => ToDeviceRectangle(baselinePage, bounds, baselineRender.Width, baselineRender.Height))
					.Concat(maskedDestinationRegions.Select(bounds => ToDeviceRectangle(savedPage, bounds, savedRender.Width, savedRender.Height)))
					.ToArray();
				EnsureRenderMatchOutsideMasks(baselineRender, savedRender, masks, maskedDeviceRegions);
			}
			finally
			{
				fpdfview.FPDF_ClosePage(savedPage);
				fpdfview.FPDF_ClosePage(baselinePage);
			}
		}
		// The status records whether any localized edit was checked, or only sampled pages that
		// were not edited.
		return editedPages.Count == 0 ? PdfSaveFidelityStatus.SampledSurvivingPagesVerified : PdfSaveFidelityStatus.LocalizedEditsVerifiedAtPreviewResolution;
	}

	/// <summary>
	/// Picks the final page indices to render. It takes every edited page still present, then adds
	/// every page when there are 24 or fewer, or else 24 evenly spaced samples. Ids of deleted
	/// pages are dropped.
	/// </summary>
	private static IReadOnlyList<int> GetFidelityVerificationIndices(
		IReadOnlyList<Guid> finalOrder,
		IEnumerable<Guid> changedPageIds)
	{
		Dictionary<Guid, int> pageIndices = finalOrder
			.Select((pageId, index) => (pageId, index))
			.ToDictionary(item => item.pageId, item => item.index);
		HashSet<int> selected = changedPageIds
			.Where(pageIndices.ContainsKey)
			.Select(pageId => pageIndices[pageId])
			.ToHashSet();
		if (finalOrder.Count <= 24)
		{
			selected.UnionWith(Enumerable.Range(0, finalOrder.Count));
		}
		else
		{
			for (int sample = 0; sample < 24; sample++)
			{
				// Spreads 24 samples from the first index to the last. For example, with 101
				// pages, sample 1 gives 100/23 ≈ 4.35, so index 4, and sample 23 gives 100.
				int finalIndex = (int)Math.Round(sample * (finalOrder.Count - 1d) / 23d, MidpointRounding.AwayFromZero);
				selected.Add(finalIndex);
			}
		}
		// The HashSet removes samples that fall on edited pages, and sorting renders pages in
		// document order.
		return selected.Order().ToArray();
	}
}
