/*
 * Pairs a document outline with its statistics; Headings is an alias for Outline.
 */
namespace CalleVia.Models;

public sealed record MarkdownAnalysisResult(IReadOnlyList<DocumentOutlineItem> Outline, DocumentStatistics Statistics)
{
    public IReadOnlyList<DocumentOutlineItem> Headings => Outline;
}
