/*
 * Builds and caches, per Markdown document, an index of syntax-highlight spans for the lines
 * inside code blocks, tied to one text version. Build parses a snapshot with Markdig, maps each
 * code block to a range of 1-based document lines, and highlights the block's lines as one joined
 * string before splitting the spans back onto document offsets. Publish stores the result only if
 * the document still has the snapshot's version. Current returns it only while that version holds,
 * and TryGetLine binary-searches the regions, which are sorted by first line.
 */
using System.Runtime.CompilerServices;
using System.Text;
using ICSharpCode.AvalonEdit.Document;
using Markdig;
using Markdig.Syntax;
using CalleVia.Services;
namespace CalleVia.Editor;

internal sealed class MarkdownCodeSyntaxCache
{
    /// <summary>
    /// Longer texts get an index with no regions, so every TryGetLine call on it returns false.
    /// </summary>
    private const int MaxIndexedCharacters = 2_000_000;
    private readonly ITextSourceVersion? _version;
    private readonly List<Region> _regions;
    private MarkdownCodeSyntaxCache(ITextSourceVersion? version, List<Region> regions) { _version = version; _regions = regions; }

    // One managed reference per document. The table disappears with the closed tab and
    // never needs cross-thread cleanup or disposal racing a publish.
    private static readonly ConditionalWeakTable<TextDocument, MarkdownCodeSyntaxCache> Caches = new();
    private static readonly MarkdownPipeline Pipeline = new MarkdownPipelineBuilder().UseAdvancedExtensions().UseYamlFrontMatter().Build();
    internal static MarkdownCodeSyntaxCache? Current(TextDocument document) => Caches.TryGetValue(document, out var value) && value.Matches(document) ? value : null;
    internal static bool Publish(TextDocument document, MarkdownCodeSyntaxCache index)
    {
        // Drop the worker result if an edit won the race.
        if (!index.Matches(document)) return false;
        Caches.AddOrUpdate(document, index);
        return true;
    }
    /// <summary>
    /// A null version never matches, so an index built from an unversioned snapshot is always
    /// dropped by Publish and never returned by Current.
    /// </summary>
    private bool Matches(TextDocument document) => _version is not null && _version == document.Version;
    /// <summary>
    /// Returns true with an empty list for a line inside a region that has no stored spans, so
    /// callers can tell code lines from prose.
    /// </summary>
    internal bool TryGetLine(DocumentLine line, out IReadOnlyList<CodeSyntaxSpan> spans)
    {
        spans = Array.Empty<CodeSyntaxSpan>();
        int low = 0, high = _regions.Count - 1;
        while (low <= high)
        {
            int mid = low + (high - low) / 2;
            var region = _regions[mid];
            if (line.LineNumber < region.FirstLine) high = mid - 1;
            else if (line.LineNumber > region.LastLine) low = mid + 1;
            else { spans = region.GetLineSpans(line.LineNumber); return true; }
        }
        return false;
    }
    internal static MarkdownCodeSyntaxCache Build(ITextSource snapshot, CancellationToken cancellationToken)
    {
        if (snapshot.TextLength > MaxIndexedCharacters) return new(snapshot.Version, []);
        cancellationToken.ThrowIfCancellationRequested();
        // Wraps the snapshot only to get offset-to-line lookups.
        var document = new TextDocument(snapshot);
        var parsed = Markdown.Parse(snapshot.Text, Pipeline);
        var regions = new List<Region>();
        foreach (var block in parsed.Descendants<CodeBlock>())
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (block.Span.Start < 0 || block.Span.End < block.Span.Start) continue;
            // Clamps the end to the last character so GetLineByOffset stays in range; Max(0, …)
            // keeps empty text at offset 0.
            int lastOffset = Math.Min(block.Span.End, Math.Max(0, document.TextLength - 1));
            int first = document.GetLineByOffset(block.Span.Start).LineNumber;
            int last = document.GetLineByOffset(lastOffset).LineNumber;
            // Markdig line numbers are 0-based, hence the +1; this stretches the region to the
            // last content line if the span ends earlier.
            if (block.Lines.Count > 0) last = Math.Max(last, block.Lines.Lines[block.Lines.Count - 1].Line + 1);
            regions.Add(new(first, last, HighlightLines(block, cancellationToken)));
        }
        return new(snapshot.Version, regions.OrderBy(region => region.FirstLine).ToList());
    }
    private static Dictionary<int, IReadOnlyList<CodeSyntaxSpan>> HighlightLines(CodeBlock block, CancellationToken cancellationToken)
    {
        var builder = new StringBuilder(); var lines = new List<(int LineNumber, int Start, int SourceStart, int SourceLength)>();
        for (int i = 0; i < block.Lines.Count; i++)
        {
            var line = block.Lines.Lines[i];
            // The check runs before appending, so the joined text can pass the limit by one line;
            // later lines get no entry and read as empty.
            if (builder.Length >= CodeSyntaxHighlighter.MaxAnalyzedCharacters) break;
            lines.Add((line.Line + 1, builder.Length, line.Slice.Start, line.Slice.Length));
            builder.Append(line.Slice).Append('\n');
        }
        var all = CodeSyntaxHighlighter.Highlight(builder.ToString(), CodeSyntaxPresenter.GetFenceInfo(block));
        cancellationToken.ThrowIfCancellationRequested();
        // Build one ordered index for the whole block.
        var byLine = new Dictionary<int, IReadOnlyList<CodeSyntaxSpan>>();
        int index = 0;
        foreach (var stored in lines)
        {
            var matches = new List<CodeSyntaxSpan>();
            while (index < all.Count && all[index].Start + all[index].Length <= stored.Start) index++;
            for (int i = index; i < all.Count; i++)
            {
                var span = all[i];
                if (span.Start >= stored.Start + stored.SourceLength) break;
                // Clips each span to the line, leaving out the added '\n'. Example: line Start 10,
                // SourceLength 5, SourceStart 200, span Start 8 Length 5 gives start 10, end 13,
                // stored as offset 200, length 3.
                int start = Math.Max(span.Start, stored.Start), end = Math.Min(span.Start + span.Length, stored.Start + stored.SourceLength);
                if (end > start) matches.Add(new(stored.SourceStart + start - stored.Start, end - start, span.Kind));
            }
            byLine[stored.LineNumber] = matches;
        }
        return byLine;
    }
    private sealed record Region(int FirstLine, int LastLine, IReadOnlyDictionary<int, IReadOnlyList<CodeSyntaxSpan>> Lines)
    {
        internal IReadOnlyList<CodeSyntaxSpan> GetLineSpans(int lineNumber) => Lines.GetValueOrDefault(lineNumber) ?? Array.Empty<CodeSyntaxSpan>();
    }
}
