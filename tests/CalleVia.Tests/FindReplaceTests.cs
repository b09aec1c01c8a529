/*
 * Checks DocumentSearchMatcher and DocumentTextReplacer on fixed segments. Search walks the
 * segments and returns hits with locators, labels and context. The replacer works on one text
 * segment, and it needs a hit taken from that segment's current text, or null to replace every
 * match. The tests cover case handling, result limits, cancellation and the refusal of a hit whose
 * text has changed.
 */
using CalleVia.Editor;
using CalleVia.Models;
using CalleVia.Services;

namespace CalleVia.Tests;

public sealed class FindReplaceTests
{
    private static readonly DocumentSearchTextSegment[] Segments =
    [
        new("p:0", "Alpha beta ALPHA", "Paragraph 1", EditorMode.Visual, 0),
        new("p:1", "nothing here", "Paragraph 2", EditorMode.Visual, 1),
        new("source", "x\nthe alphabet\nalpha", null, EditorMode.Write, 2, 3, 5),
    ];

    [Fact]
    public void SearchFindsEveryHitAcrossSegmentsWithTheRequestOptions()
    {
        var batch = DocumentSearchMatcher.Search(new DocumentSearchRequest("alpha", contextCharacters: 4, includeLineAndColumn: true), Segments);

        Assert.False(batch.IsPartial);
        Assert.Equal(["Alpha", "ALPHA", "alpha", "alpha"], batch.Hits.Select(hit => hit.MatchedText));
        var locators = batch.Hits.Select(hit => (DocumentTextSearchLocator)hit.Locator).ToArray();
        // Offsets are segment-relative: the hit at offset 6 is on the segment's second line, after
        // "the ".
        Assert.Equal([("p:0", 0), ("p:0", 11), ("source", 6), ("source", 15)], locators.Select(l => (l.SegmentKey, l.Offset)));
        // Offset 11 becomes column 12 because labels are 1-based.
        Assert.Equal("Paragraph 1, line 1, column 12", batch.Hits[1].LocationLabel);
        Assert.Equal("Line 4, column 5", batch.Hits[2].LocationLabel);
        Assert.Equal("Line 5, column 1", batch.Hits[3].LocationLabel);
        // "ALPHA" gets four leading characters with an ellipsis because more text comes before it.
        // It ends the segment, so its trailing context is empty.
        Assert.Equal(("…eta ", ""), (batch.Hits[1].LeadingContext, batch.Hits[1].TrailingContext));
        // The line break after "bet" is shown as a space, and more text follows it, hence the
        // ellipsis.
        Assert.Equal(("…the ", "bet …"), (batch.Hits[2].LeadingContext, batch.Hits[2].TrailingContext));
        Assert.Equal((EditorMode.Write, 2L), (batch.Hits[3].NavigationMode, batch.Hits[3].SortOrder));

        var exact = DocumentSearchMatcher.Search(new DocumentSearchRequest("alpha", matchCase: true), Segments);
        Assert.Equal(2, exact.Hits.Count);
        // Matching case leaves only the two lowercase hits, and without the line-and-column option
        // the labels are empty.
        Assert.All(exact.Hits, hit => Assert.Equal("", hit.LocationLabel));
    }

    [Fact]
    public void SearchStopsWithANoticeOnlyWhenAMatchIsDroppedPastTheLimit()
    {
        var full = DocumentSearchMatcher.Search(new DocumentSearchRequest("alpha", maximumResults: 4), Segments);
        // Exactly four matches with a limit of four drop nothing, so the result is not partial and
        // has no notice.
        Assert.Equal((4, false, null), (full.Hits.Count, full.IsPartial, full.Notice));

        var cut = DocumentSearchMatcher.Search(new DocumentSearchRequest("alpha", maximumResults: 3), Segments);
        Assert.Equal((3, true, "Showing the first 3 matches."), (cut.Hits.Count, cut.IsPartial, cut.Notice));
    }

    [Fact]
    public void SearchStopsWhenCancelled()
    {
        // An already-cancelled token throws before any hit is returned.
        Assert.Throws<OperationCanceledException>(() =>
            DocumentSearchMatcher.Search(new DocumentSearchRequest("alpha"), Segments, new CancellationToken(canceled: true)));
    }

    [Fact]
    public void ReplaceChangesOneHitAndLeavesAStaleHitAlone()
    {
        const string text = "cat Cat cat";
        var segment = new DocumentSearchTextSegment("text-source", text);
        // Matching ignores case by default, so hit 1 is "Cat" at offset 4.
        var hit = DocumentSearchMatcher.Search(new DocumentSearchRequest("cat"), [segment]).Hits[1];

        // Only the hit's span changes, and the out string carries the new text.
        var result = DocumentTextReplacer.ReplaceString(text, "text-source", "cat", "dog", hit, out var replaced);
        Assert.Equal((1, 0, "cat dog cat"), (result.Replaced, result.Skipped, replaced));

        // The text at the hit's offset now reads "dog", so the hit is skipped with a notice and
        // the same string instance comes back.
        var stale = DocumentTextReplacer.ReplaceString(replaced, "text-source", "cat", "dog", hit, out var unchanged);
        Assert.Equal((0, 1, "The text has changed. Refresh the results."), (stale.Replaced, stale.Skipped, stale.Notice));
        Assert.Same(replaced, unchanged);
        // A hit from one segment yields no offsets in another.
        Assert.Empty(DocumentTextReplacer.Offsets(text, "other-segment", "cat", hit));
    }

    [Fact]
    public void ReplaceAllChangesEveryMatchOfATextDocument()
    {
        // A null hit replaces every match, including the "dog" inside "dogs".
        var result = DocumentTextReplacer.ReplaceString("dog Dog DOG, dogs", "text-source", "dog", "Dog", null, out var replaced);

        // The match that already reads "Dog" is left as it is and not counted.
        Assert.Equal((3, "Dog Dog Dog, Dogs"), (result.Replaced, replaced));
    }
}
