/*
 * Indexes text objects per page in a normalized form and finds every occurrence of a normalized
 * query by ordinal comparison, so case, accents and whitespace runs do not affect matching.
 * ReplacePage rebuilds one page's entries, and Search copies the page table under the lock, scans
 * the copy outside it, and returns results in ascending page order.
 */
using System.Globalization;
using System.Text;

namespace CalleVia.Pdf;

public sealed record PdfSearchResult(
    int PageIndex,
    Guid ObjectId,
    string MatchedText,
    PdfEditorRect Bounds,
    int MatchStart,
    int MatchLength);

public sealed class PdfSearchIndex
{
    /// <summary>
    /// SearchableText is Source.Text passed through Normalize once, at indexing time.
    /// </summary>
    private sealed record IndexedObject(PdfEditorTextObject Source, string SearchableText);
    private readonly object _gate = new();
    private readonly SortedDictionary<int, IReadOnlyList<IndexedObject>> _pages = new();

    public int IndexedPageCount { get { lock (_gate) return _pages.Count; } }

    public void ReplacePage(int pageIndex, IEnumerable<PdfEditorTextObject> objects)
    {
        ArgumentNullException.ThrowIfNull(objects);
        // Objects for other pages and those with null or empty text are dropped; if all are
        // dropped, the page is stored as an empty list rather than removed.
        IndexedObject[] indexed = objects
            .Where(item => item.PageIndex == pageIndex && !string.IsNullOrEmpty(item.Text))
            .Select(item => new IndexedObject(item, Normalize(item.Text)))
            .ToArray();
        // The page's array is swapped whole under the lock, so a concurrent Search sees either the
        // old or the new page.
        lock (_gate) _pages[pageIndex] = indexed;
    }

    public bool RemovePage(int pageIndex) { lock (_gate) return _pages.Remove(pageIndex); }
    public void Clear() { lock (_gate) _pages.Clear(); }

    public IReadOnlyList<PdfSearchResult> Search(string query)
    {
        string normalizedQuery = Normalize(query ?? string.Empty);
        // A query that normalizes to nothing, such as whitespace only, returns no results.
        if (normalizedQuery.Length == 0) return [];

        KeyValuePair<int, IReadOnlyList<IndexedObject>>[] snapshot;
        lock (_gate) snapshot = _pages.ToArray();
        var results = new List<PdfSearchResult>();
        foreach (var (pageIndex, objects) in snapshot)
        {
            foreach (IndexedObject item in objects)
            {
                int start = 0;
                while ((start = item.SearchableText.IndexOf(normalizedQuery, start, StringComparison.Ordinal)) >= 0)
                {
                    // MatchStart and MatchLength count positions in the normalized text, while
                    // MatchedText is the original text; positions differ when marks or extra
                    // whitespace were removed.
                    results.Add(new(
                        pageIndex,
                        item.Source.Id,
                        item.Source.Text,
                        item.Source.Bounds,
                        start,
                        normalizedQuery.Length));
                    // Advancing by the query length gives non-overlapping matches: AA in AAAA
                    // yields starts 0 and 2.
                    start += Math.Max(1, normalizedQuery.Length);
                }
            }
        }

        return results;
    }

    internal static string Normalize(string value)
    {
        if (string.IsNullOrEmpty(value)) return string.Empty;
        // FormD splits an accented letter into base letter plus combining mark, so é becomes e and
        // then E once the mark is skipped.
        string decomposed = value.Normalize(NormalizationForm.FormD);
        var builder = new StringBuilder(decomposed.Length);
        bool lastWasSpace = false;
        foreach (char c in decomposed)
        {
            if (CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.NonSpacingMark) continue;
            // Each whitespace run becomes one space, and Trim removes a leading or trailing one: "
            // a \t b " becomes "A B".
            if (char.IsWhiteSpace(c))
            {
                if (!lastWasSpace) builder.Append(' ');
                lastWasSpace = true;
                continue;
            }

            lastWasSpace = false;
            builder.Append(char.ToUpperInvariant(c));
        }

        return builder.ToString().Trim();
    }
}
