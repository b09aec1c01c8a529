/*
 * Holds a document's list of blocks and an optional presentation. Empty is one shared instance
 * with no blocks.
 */
namespace CalleVia.Models;

public sealed record WordDocumentGraph(
    IReadOnlyList<WordBlock> Blocks,
    WordDocumentPresentation? Presentation = null)
{
    public static WordDocumentGraph Empty { get; } = new(Array.Empty<WordBlock>());
}
