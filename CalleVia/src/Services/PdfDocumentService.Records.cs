/*
 * Groups the private record types that PdfDocumentService uses to carry data between its steps:
 * page snapshots, raw renders, destination file state, font data, text spans and edits, and edit
 * graphs.
 */
using CalleVia.Models;

namespace CalleVia.Services;

public sealed partial class PdfDocumentService : IAsyncDisposable
{
    private sealed record NativeOpenSnapshot(
        IReadOnlyList<PdfPageDescriptor> Pages,
        PdfCompatibilityReport Compatibility,
        PdfActiveContent ActiveContent);

    /// <summary>
    /// Stride is stored apart from Width so that each row of Pixels can be read at its stored byte
    /// length.
    /// </summary>
    private sealed record RawPageRender(
        int Width,
        int Height,
        int Stride,
        byte[] Pixels);

    /// <summary>
    /// Exists records whether the destination was present, and the hash and length describe its
    /// content.
    /// </summary>
    private sealed record DestinationBaseline(
        bool Exists,
        string Sha256Hex,
        long Length);

    private sealed record UnicodeFontAsset(
        string DisplayName,
        byte[] Data,
        IReadOnlySet<int> SupportedCodePoints);

    private readonly record struct TextElementSpan(int Start, int Length, string Text);

    private readonly record struct SourceTextEdit(int Start, int Length, string Replacement);

    private sealed record PreparedEditGraphs(
        PdfEditGraph CanonicalGraph,
        PdfEditGraph ExecutionGraph);

    private sealed partial record NativeBlockCandidate(
        PdfReplaceTextBlockOperation Operation,
        IReadOnlyList<PdfEditOperation> NativeOperations);
}
