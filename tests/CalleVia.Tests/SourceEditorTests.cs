/*
 * Tests the Markdown editor's support pieces. One test checks that a code-colouring cache built on
 * a document snapshot can be published only while the document is unchanged, and that its spans
 * use whole-document offsets. The other checks that applying a captured text-view bookmark puts a
 * session tab back exactly as it was and clears its stale analysis.
 */
using CalleVia.Editor;
using CalleVia.Models;
using CalleVia.Services;
using ICSharpCode.AvalonEdit.Document;

namespace CalleVia.Tests;

using DocumentFormat = CalleVia.Models.DocumentFormat;

public sealed class SourceEditorTests
{
    // The colorizer builds the cache from a snapshot on a worker, publishes it, then reads it per line.
    [Fact]
    public void CodeColouringIsPublishedForItsVersionOnlyAndMapsToDocumentOffsets()
    {
        var document = new TextDocument("# Notes\n\n```python\nimport os\nx = 1\n```\nplain\n");
        var cache = MarkdownCodeSyntaxCache.Build(document.CreateSnapshot(), CancellationToken.None);

        Assert.True(MarkdownCodeSyntaxCache.Publish(document, cache));
        var current = MarkdownCodeSyntaxCache.Current(document)!;
        Assert.True(current.TryGetLine(document.GetLineByNumber(4), out var spans));
        Assert.Equal((CodeSyntaxTokenKind.ImportKeyword, document.Text.IndexOf("import"), 6), (spans[0].Kind, spans[0].Start, spans[0].Length));
        Assert.False(current.TryGetLine(document.GetLineByNumber(7), out _));

        var stale = MarkdownCodeSyntaxCache.Build(document.CreateSnapshot(), CancellationToken.None);
        // The snapshot was taken before this insert, so the document has moved on. Current must
        // now report nothing, and the older build must be refused.
        document.Insert(0, "x");
        Assert.Null(MarkdownCodeSyntaxCache.Current(document));
        Assert.False(MarkdownCodeSyntaxCache.Publish(document, stale));
    }

    // Switching Markdown to text applies a bookmark for the text view; a failed switch or the way back applies the captured one.
    [Fact]
    public void TextViewBookmarkRestoresTheTabItCapturedAndDropsStaleAnalysis()
    {
        var tab = new DocumentSession("Notes.md") { Path = "/notes/Notes.md", Markdown = "# Notes", LastSavedText = "# Notes", Generation = 4 };
        var before = TextViewBookmark.Capture(tab);

        (before with { Format = DocumentFormat.PlainText, Name = "Notes.txt", Path = null, Content = "Notes", Dirty = true, Generation = 5 }).Apply(tab);
        // The analysis is attached after the switch, so the last assertion proves that applying
        // the captured bookmark drops it.
        tab.Analysis = new MarkdownAnalysisService().Analyze(tab.Markdown);
        Assert.Equal((DocumentFormat.PlainText, "Notes", true), (tab.Format, tab.Markdown, tab.IsDirty));

        before.Apply(tab);
        // Capturing again after the restore gives a bookmark equal to the first one, so every
        // captured field round-trips.
        Assert.Equal(before, TextViewBookmark.Capture(tab));
        Assert.Null(tab.Analysis);
    }
}
