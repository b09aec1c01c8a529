/*
 * Wraps one opened PDF and its PdfDocumentService for the editor. It exposes page descriptors,
 * renders and text objects whose bounds are shifted so the crop box's lower-left corner is the
 * origin. On save, it turns the editor's recorded operations back into a service edit graph in PDF
 * user space, folding font names into standard PDF font names for any added text. DisposeAsync
 * releases the document, and releases the service as well only when ownsService was true at
 * construction.
 */
using System.Windows.Media.Imaging;
using CalleVia.Models;
using CalleVia.Services;
namespace CalleVia.Pdf;

using DocumentFormat = CalleVia.Models.DocumentFormat;

/// <summary>
/// An open PDF as the editor sees it: pages and text objects in page coordinates measured from
/// the crop box's lower-left corner, renders, and the editor's edits as a service edit graph.
/// </summary>
public sealed class PdfDocumentWorkspace : IPdfEditorWorkspace, IDocumentWorkspace
{
    private readonly PdfDocumentService _service;
    private readonly PdfDocumentOpenResult _document;
    /// <summary>
    /// When true, this workspace disposes _service in DisposeAsync. When false, the service is left
    /// alone.
    /// </summary>
    private readonly bool _ownsService;

    public PdfDocumentWorkspace(PdfDocumentService service, PdfDocumentOpenResult document, bool ownsService)
    {
        _service = service ?? throw new ArgumentNullException(nameof(service));
        _document = document ?? throw new ArgumentNullException(nameof(document));
        _ownsService = ownsService;
        // Page descriptors are built once. Rotation is converted from quarter turns to degrees, so
        // 3 becomes 270.
        Pages = document.Pages.Select((page, index) => new PdfEditorPageDescriptor(
            index, page.Id, page.CropBox.Width, page.CropBox.Height, page.RotationQuarterTurns * 90)).ToArray();
    }

    /// <summary>
    /// Each instance gets a new id, which also serves as CacheIdentity. Caches keyed by it never
    /// share entries between two workspaces, even for the same file.
    /// </summary>
    public Guid WorkspaceId { get; } = Guid.NewGuid();
    public Guid CacheIdentity => WorkspaceId;
    public PdfDocumentOpenResult Document => _document;
    public IReadOnlyList<PdfEditorPageDescriptor> Pages { get; }
    public PdfDocumentService Service => _service;
    /// <summary>The user accepted saving this document as a compatible copy; later saves go there
    /// without asking again.</summary>
    public bool HasAcceptedCompatibleDestination { get; set; }
    /// <summary>How the last save was checked; null until the first save.</summary>
    public PdfSaveFidelityStatus? LastSaveFidelity { get; set; }

    /// <summary>Saves the editor's edits to the path, which the open document then follows.</summary>
    public Task<PdfDocumentSaveResult> SaveAsync(PdfEditorEditSnapshot snapshot, string destinationPath, CancellationToken cancellationToken) =>
        _service.SaveAsync(_document, CreateEditGraph(snapshot), destinationPath, cancellationToken);
    public DocumentFormatDefinition Definition => DocumentFormatRegistry.Get(DocumentFormat.Pdf);
    public string? SourcePath => _document.SourcePath;
    public DateTime? LastWriteTimeUtc => _document.LastWriteTimeUtc;
    /// <summary>
    /// Unsupported stays Unsupported, SaveCopyRequired becomes Limited, and every other state
    /// counts as full fidelity.
    /// </summary>
    public DocumentCompatibilityLevel CompatibilityLevel => _document.Compatibility.State switch
    {
        PdfCompatibilityState.Unsupported => DocumentCompatibilityLevel.Unsupported,
        PdfCompatibilityState.SaveCopyRequired => DocumentCompatibilityLevel.Limited,
        _ => DocumentCompatibilityLevel.FullFidelity,
    };
    public IReadOnlyList<string> CompatibilityWarnings => _document.Compatibility.Issues.Select(issue => issue.Message).ToArray();

    public async Task<BitmapSource> RenderPageAsync(int pageIndex, int pixelWidth, CancellationToken cancellationToken = default) =>
        (await _service.RenderPageAsync(_document, pageIndex, pixelWidth, cancellationToken).ConfigureAwait(false)).Image;

    public async Task<IReadOnlyList<PdfEditorTextObject>> GetTextObjectsAsync(int pageIndex, CancellationToken cancellationToken = default)
    {
        PdfPageDescriptor page = _document.GetPage(pageIndex);
        var objects = await _service.GetTextObjectsAsync(_document, pageIndex, cancellationToken).ConfigureAwait(false);
        return objects.Select(item =>
        {
            // Bounds move from PDF user space into crop-box space: an object at x 100 on a page
            // whose crop box starts at x 36 gets X 64. The matrix is not shifted, and
            // CreateEditGraph builds moves from it in user space.
            var bounds = new PdfEditorRect(item.Bounds.Left - page.CropBox.Left, item.Bounds.Bottom - page.CropBox.Bottom, item.Bounds.Width, item.Bounds.Height);
            var matrix = new PdfEditorMatrix(item.Matrix.A, item.Matrix.B, item.Matrix.C, item.Matrix.D, item.Matrix.E, item.Matrix.F);
            var color = item.FillColor;
            // The colour is packed as 0xAARRGGBB, the same layout that ToColor unpacks on save.
            var style = new PdfEditorTextStyle(item.FontName, item.FontSize, (uint)(color.Alpha << 24 | color.Red << 16 | color.Green << 8 | color.Blue), matrix);
            var locator = new PdfEditorObjectLocator(page.Id, item.Id, pageIndex, item.SourceObjectIndex, item.Fingerprint, item.Text, bounds, matrix);
            return new PdfEditorTextObject(item.Id, pageIndex, item.Text, bounds, style, PdfEditorTextSource.Native, item.IsSafelyEditable, locator, EditRefusalReason: item.EditRefusalReason);
        }).ToArray();
    }

    /// <summary>
    /// Turns the editor's edits, in the order they were made, into the service's edit graph: page
    /// turns add up to one absolute rotation per page, moves and removals of pages give one final
    /// page order, and editor coordinates go back to PDF user space.
    /// </summary>
    public PdfEditGraph CreateEditGraph(PdfEditorEditSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        var operations = new List<PdfEditOperation>();
        // order starts as the original page ids and is changed in place by page deletes and
        // reorders.
        var order = _document.Pages.Select(page => page.Id).ToList();
        var turns = new Dictionary<Guid, int>();
        foreach (var operation in snapshot.Operations)
        {
            // The operation's PageIndex is looked up in the document as opened, not in the page
            // order being built below.
            PdfPageDescriptor page = _document.GetPage(operation.PageIndex);
            // ToPdf and ToRectangle add back the crop box's left and bottom, undoing the shift
            // made in GetTextObjectsAsync.
            PdfPoint ToPdf(PdfEditorPoint point) => new(point.X + page.CropBox.Left, point.Y + page.CropBox.Bottom);
            PdfRectangle ToRectangle(PdfEditorRect rect) => new(rect.X + page.CropBox.Left, rect.Y + page.CropBox.Bottom, rect.Right + page.CropBox.Left, rect.Top + page.CropBox.Bottom);
            Models.PdfAddTextOperation Add(Guid id, string text, PdfEditorPoint origin, PdfEditorTextStyle style) =>
                new(id, page.Id, text, ToPdf(origin), (float)style.FontSizePoints, ToColor(style.Argb), NormalizeStandardFont(style), style.HorizontalScale);
            Models.PdfCoverRectangleOperation Cover(Guid id, PdfEditorRect bounds, uint argb) => new(id, page.Id, ToRectangle(bounds), ToColor(argb));
            // A move rebuilds the matrix from the object's original matrix plus the delta, so the
            // offset is measured from where the object was first read.
            Models.PdfMoveTextOperation Move(Guid id, PdfEditorObjectLocator locator, PdfEditorPoint delta) =>
                new(id, page.Id, locator.ObjectIndex, locator.Fingerprint, new PdfMatrix(locator.OriginalMatrix.A, locator.OriginalMatrix.B, locator.OriginalMatrix.C, locator.OriginalMatrix.D, locator.OriginalMatrix.E + delta.X, locator.OriginalMatrix.F + delta.Y));
            Models.PdfDeleteTextOperation Delete(Guid id, PdfEditorObjectLocator locator) => new(id, page.Id, locator.ObjectIndex, locator.Fingerprint);
            switch (operation)
            {
                case PdfAddTextOperation add:
                    operations.Add(Add(add.OperationId, add.Text, add.Origin, add.Style));
                    break;
                case PdfReplaceTextOperation replace:
                    operations.Add(new Models.PdfReplaceTextOperation(replace.OperationId, page.Id, replace.Locator.ObjectIndex, replace.Locator.Fingerprint, replace.ReplacementText));
                    break;
                case PdfDeleteTextOperation delete:
                    operations.Add(Delete(delete.OperationId, delete.Locator));
                    break;
                case PdfMoveTextOperation move:
                    operations.Add(Move(move.OperationId, move.Locator, move.Delta));
                    break;
                case PdfReplaceTextGroupOperation replaceGroup:
                    // Group edits expand into one delete or move per fragment, each with a fresh
                    // id. A group replace deletes every fragment and then adds the new text as one
                    // object.
                    operations.AddRange(replaceGroup.FragmentLocators.Select(locator => Delete(Guid.NewGuid(), locator)));
                    operations.Add(Add(replaceGroup.AddOperationId, replaceGroup.ReplacementText, replaceGroup.Origin, replaceGroup.Style));
                    break;
                case PdfDeleteTextGroupOperation deleteGroup:
                    operations.AddRange(deleteGroup.FragmentLocators.Select(locator => Delete(Guid.NewGuid(), locator)));
                    break;
                case PdfMoveTextGroupOperation moveGroup:
                    operations.AddRange(moveGroup.FragmentLocators.Select(locator => Move(Guid.NewGuid(), locator, moveGroup.Delta)));
                    break;
                case PdfReplaceTextBlockOperation replaceBlock:
                    operations.Add(new Models.PdfReplaceTextBlockOperation(replaceBlock.OperationId, page.Id, replaceBlock.SourceBlock, replaceBlock.ReplacementText));
                    break;
                case PdfCoverOcrTextOperation cover:
                    operations.Add(Cover(cover.OperationId, cover.Bounds, cover.BackgroundArgb));
                    break;
                case PdfOverlayOcrTextOperation overlay:
                    operations.Add(Cover(overlay.OperationId, overlay.CoveredBounds, overlay.BackgroundArgb));
                    operations.Add(Add(overlay.AddOperationId, overlay.Text, overlay.Origin, overlay.Style));
                    break;
                case PdfReplaceOcrTextBlockOperation replaceOcr:
                    operations.Add(Cover(replaceOcr.OperationId, replaceOcr.SourceObject.Bounds, replaceOcr.BackgroundArgb));
                    // Replacing an OCR block covers the old bounds, then adds one text object per
                    // non-empty line at that line's left edge and baseline. Empty lines produce no
                    // operation.
                    operations.AddRange(replaceOcr.ReplacementLines.Where(line => line.Text.Length != 0).Select(line =>
                        Add(Guid.NewGuid(), line.Text, new PdfEditorPoint(line.Bounds.X, line.Baseline), replaceOcr.Style)));
                    break;
                case PdfRotatePageOperation rotate:
                    // Rotations only add up here. One absolute rotation per page is emitted after
                    // the loop.
                    turns[page.Id] = turns.GetValueOrDefault(page.Id) + rotate.QuarterTurnsClockwise;
                    break;
                case PdfDeletePageOperation:
                    order.Remove(page.Id);
                    operations.Add(new Models.PdfDeletePageOperation(operation.OperationId, page.Id));
                    break;
                case PdfReorderPageOperation reorder:
                    order.Remove(page.Id);
                    // The destination is clamped after the page is removed. With three pages, a
                    // destination of 5 becomes 2, which puts the page last.
                    order.Insert(Math.Clamp(reorder.DestinationIndex, 0, order.Count), page.Id);
                    break;
                default:
                    // An unknown edit type throws, so a save never silently drops an edit.
                    throw new NotSupportedException($"The PDF edit {operation.GetType().Name} cannot be saved.");
            }
        }

        foreach (var (pageId, quarterTurns) in turns)
        {
            int original = _document.Pages.Single(page => page.Id == pageId).RotationQuarterTurns;
            // The double modulo keeps negative sums within 0 to 3: original 1 plus -3 turns gives
            // -2, and ((-2 % 4) + 4) % 4 is 2. A page whose turns net back to its original
            // rotation emits nothing.
            if ((((original + quarterTurns) % 4) + 4) % 4 is var rotation && rotation != original)
                operations.Add(new Models.PdfRotatePageOperation(Guid.NewGuid(), pageId, rotation));
        }

        // Deleted pages are filtered out of the original order before comparing, so deletions
        // alone do not emit a reorder. Only a changed sequence of the remaining pages does.
        if (!order.SequenceEqual(_document.Pages.Select(page => page.Id).Where(order.Contains)))
            operations.Add(new PdfReorderPagesOperation(Guid.NewGuid(), order.ToArray()));
        return new PdfEditGraph(operations.ToArray());
    }

    /// <summary>The standard PDF font that matches a style's family, weight and slant.</summary>
    public static string NormalizeStandardFont(PdfEditorTextStyle style)
    {
        ArgumentNullException.ThrowIfNull(style);
        // Bold or italic flags on the style add to what the family name implies, but they never
        // remove it.
        var (baseName, bold, italic) = Classify(style.FontFamily);
        return Compose(baseName, bold || style.IsBold, italic || style.IsItalic);
    }

    /// <summary>
    /// Maps a font name, subset prefix and all ("ABCDEF+Arial-BoldMT"), to one of the twelve
    /// standard fonts: serif names give Times, monospaced ones Courier, the rest Helvetica.
    /// </summary>
    public static string NormalizeStandardFont(string fontName)
    {
        var (baseName, bold, italic) = Classify(fontName);
        return Compose(baseName, bold, italic);
    }

    private static (string BaseName, bool Bold, bool Italic) Classify(string? fontName)
    {
        // A null name is treated as empty, which classifies as regular Helvetica.
        string name = fontName ?? string.Empty;
        // A subset prefix up to the first '+' is stripped. "ABCDEF+Arial-BoldMT" becomes
        // "Arial-BoldMT", which classifies as bold Helvetica.
        if (name.IndexOf('+') is var plus and >= 0) name = name[(plus + 1)..];
        bool Has(string part) => name.Contains(part, StringComparison.OrdinalIgnoreCase);
        // Matching is by substring, ignoring case, and Times is tested before Courier. A name
        // containing both Serif and Sans is not treated as serif, so it falls through to Courier
        // or Helvetica.
        string baseName = Has("Times") || Has("Georgia") || (Has("Serif") && !Has("Sans")) ? "Times"
            : Has("Courier") || Has("Mono") || Has("Consolas") ? "Courier" : "Helvetica";
        return (baseName, Has("Bold") || Has("Black"), Has("Italic") || Has("Oblique"));
    }

    /// <summary>
    /// Times has no plain base name, so regular Times becomes Times-Roman and its slanted forms use
    /// Italic. Helvetica and Courier use Oblique instead. For example, Courier bold italic gives
    /// Courier-BoldOblique, and Times italic gives Times-Italic.
    /// </summary>
    private static string Compose(string baseName, bool bold, bool italic) => (baseName, bold, italic) switch
    {
        ("Times", false, false) => "Times-Roman",
        ("Times", _, _) => "Times-" + (bold ? "Bold" : "") + (italic ? "Italic" : ""),
        (_, false, false) => baseName,
        _ => baseName + "-" + (bold ? "Bold" : "") + (italic ? "Oblique" : ""),
    };

    /// <summary>
    /// Unpacks 0xAARRGGBB, the layout packed in GetTextObjectsAsync, and passes red, green, blue,
    /// then alpha. Each byte cast keeps the low eight bits of its shift.
    /// </summary>
    private static PdfColor ToColor(uint argb) => new((byte)(argb >> 16), (byte)(argb >> 8), (byte)argb, (byte)(argb >> 24));

    public async ValueTask DisposeAsync()
    {
        await _document.DisposeAsync().ConfigureAwait(false);
        // The document is always disposed first, and the service follows only when this workspace
        // owns it.
        if (_ownsService) await _service.DisposeAsync().ConfigureAwait(false);
    }
}
