namespace CalleVia.Models;

/// <summary>
/// Represents one user-requested PDF mutation.
/// Every operation carries stable target identifiers so future confirmation,
/// persistence, and execution can distinguish structured edits from blind UI actions.
/// </summary>
public abstract record PdfEditOperation(
    Guid OperationId);

/// <summary>
/// A mutation scoped to one document page.
/// </summary>
public abstract record PdfPageEditOperation(
    Guid OperationId,
    Guid PageId) : PdfEditOperation(OperationId);

/// <summary>
/// Replaces the text of one existing attributable PDF object.
/// This record describes intent only. It does not mutate PDF bytes, redact old text,
/// choose fonts, reflow paragraphs, or embed glyphs.
/// The target object and replacement string are explicit to avoid blind UI mutation.
/// </summary>
/// <param name="OperationId">Unique identifier for this particular edit request.</param>
/// <param name="PageId">Stable identifier of the document page to modify.</param>
/// <param name="SourceObjectIndex">Zero-based index of the attributable raw runs object on the page.</param>
/// <param name="ExpectedObjectFingerprint">
/// Content fingerprint observed before editing. A future confirmation phase can compare this against
/// a fresh object snapshot to reject stale, concurrent, or mismatched edits.
/// </param>
/// <param name="ReplacementText">Replacement string. Empty deletes the object's visible text.</param>
public sealed record PdfReplaceTextOperation(
    Guid OperationId,
    Guid PageId,
    int SourceObjectIndex,
    string ExpectedObjectFingerprint,
    string ReplacementText) : PdfPageEditOperation(OperationId, PageId)
{
    public IReadOnlyList<string>? SelectedFontNames { get; init; }
}
