/*
 * Immutable value that pins one search match to a workspace, page, object, text span and bounds.
 */
namespace CalleVia.Pdf;

using CalleVia.Editor;

/// <summary>
/// As a positional record, two locators with equal field values compare equal.
/// </summary>
internal sealed record PdfDocumentSearchLocator(
    Guid WorkspaceId,
    Guid PageId,
    int PageIndex,
    Guid ObjectId,
    string Query,
    string ExpectedObjectText,
    int MatchStart,
    int MatchLength,
    PdfEditorRect Bounds) : IDocumentSearchLocator;
