/*
 * Defines the types that carry a document search from its options to displayable hits and back to
 * navigation. DocumentSearchRequest checks query length, scope, result cap and context width in
 * its constructor, so a built request only ever holds in-range values. Each DocumentSearchHit
 * pairs display text (leading context, match, trailing context) with an IDocumentSearchLocator.
 * The text locator records segment key, offset, length and the matched characters, which lets the
 * located range be compared against the text later. Hits are grouped into a DocumentSearchBatch
 * that copies its input and rejects nulls, and navigation attempts report back through a
 * DocumentSearchNavigationResult status.
 */
namespace CalleVia.Editor;

/// <summary>
/// Immutable options for one document search.
/// </summary>
public sealed record DocumentSearchRequest
{
    public const int DefaultMaximumResults = 2_000;
    public const int AbsoluteMaximumResults = 20_000;
    public const int DefaultContextCharacters = 56;
    public const int MaximumContextCharacters = 256;
    public const int MaximumQueryCharacters = 4_096;

    public DocumentSearchRequest(
        string query,
        DocumentSearchScope scope = DocumentSearchScope.CurrentDocument,
        int maximumResults = DefaultMaximumResults,
        int contextCharacters = DefaultContextCharacters,
        bool includeLineAndColumn = false,
        bool matchCase = false)
    {
        ArgumentNullException.ThrowIfNull(query);
        // Length counts UTF-16 code units, so the 4,096 limit applies to chars rather than to
        // user-visible characters.
        if (query.Length > MaximumQueryCharacters)
        {
            throw new ArgumentOutOfRangeException(
                nameof(query),
                $"A document search query cannot exceed {MaximumQueryCharacters:N0} characters.");
        }

        // Enum.IsDefined rejects integers cast to the enum that match no named scope member.
        if (!Enum.IsDefined(scope))
        {
            throw new ArgumentOutOfRangeException(nameof(scope));
        }

        // Accepts 1 through 20,000. For example, 20,000 passes, while 0 or 20,001 throws.
        if (maximumResults is <= 0 or > AbsoluteMaximumResults)
        {
            throw new ArgumentOutOfRangeException(
                nameof(maximumResults),
                $"A document search can return between 1 and {AbsoluteMaximumResults:N0} results.");
        }

        // Zero is allowed and asks for hits with no surrounding context; 256 is the inclusive
        // upper bound.
        if (contextCharacters is < 0 or > MaximumContextCharacters)
        {
            throw new ArgumentOutOfRangeException(
                nameof(contextCharacters),
                $"Search context must be between 0 and {MaximumContextCharacters:N0} characters.");
        }

        Query = query;
        Scope = scope;
        MaximumResults = maximumResults;
        ContextCharacters = contextCharacters;
        IncludeLineAndColumn = includeLineAndColumn;
        MatchCase = matchCase;
    }

    /// <summary>The exact text to match.</summary>
    public string Query { get; }

    public DocumentSearchScope Scope { get; }

    public int MaximumResults { get; }

    public int ContextCharacters { get; }

    /// <summary>Whether a one-based line and column should be computed.</summary>
    public bool IncludeLineAndColumn { get; }

    /// <summary>Whether letter case must match; otherwise matching ignores ordinal case.</summary>
    public bool MatchCase { get; }
}

/// <summary>Where a search hit lies, in terms its own editor can navigate to.</summary>
public interface IDocumentSearchLocator;

/// <summary>Navigation information for one text match.</summary>
public sealed record DocumentTextSearchLocator : IDocumentSearchLocator
{
    public DocumentTextSearchLocator(string segmentKey, int offset, int length, string expectedText)
    {
        // The segment key must contain at least one non-whitespace character; a null, empty or
        // blank key throws.
        ArgumentException.ThrowIfNullOrWhiteSpace(segmentKey);
        ArgumentNullException.ThrowIfNull(expectedText);
        if (offset < 0) throw new ArgumentOutOfRangeException(nameof(offset));
        // Zero-length ranges are rejected, so every text locator covers at least one character.
        if (length <= 0) throw new ArgumentOutOfRangeException(nameof(length));
        // Keeps ExpectedText and Length in agreement. For example, offset 10 with length 3
        // requires a three-character expected text.
        if (expectedText.Length != length)
        {
            throw new ArgumentException(
                "The stale-validation text must have the same length as the located range.",
                nameof(expectedText));
        }

        SegmentKey = segmentKey;
        Offset = offset;
        Length = length;
        ExpectedText = expectedText;
    }

    public string SegmentKey { get; }

    /// <summary>Zero-based offset from the beginning of the addressed segment.</summary>
    public int Offset { get; }

    public int Length { get; }

    /// <summary>The exact matched characters captured when the result was produced.</summary>
    public string ExpectedText { get; }
}

/// <summary>
/// A display-independent result.
/// </summary>
public sealed record DocumentSearchHit
{
    public DocumentSearchHit(
        string locationLabel,
        string leadingContext,
        string matchedText,
        string trailingContext,
        IDocumentSearchLocator locator,
        Models.EditorMode navigationMode,
        long sortOrder)
    {
        ArgumentNullException.ThrowIfNull(locationLabel);
        ArgumentNullException.ThrowIfNull(leadingContext);
        // The context strings may be empty, but the matched text must hold at least one character.
        ArgumentException.ThrowIfNullOrEmpty(matchedText);
        ArgumentNullException.ThrowIfNull(trailingContext);
        ArgumentNullException.ThrowIfNull(locator);
        if (!Enum.IsDefined(navigationMode)) throw new ArgumentOutOfRangeException(nameof(navigationMode));

        LocationLabel = locationLabel;
        LeadingContext = leadingContext;
        MatchedText = matchedText;
        TrailingContext = trailingContext;
        Locator = locator;
        NavigationMode = navigationMode;
        SortOrder = sortOrder;
    }

    public string LocationLabel { get; }

    public string LeadingContext { get; }

    public string MatchedText { get; }

    public string TrailingContext { get; }

    public IDocumentSearchLocator Locator { get; }

    public Models.EditorMode NavigationMode { get; }

    /// <summary>
    /// Stored as given; the constructor places no range check on it.
    /// </summary>
    public long SortOrder { get; }
}

/// <summary>
/// An immutable page/segment/file of results.
/// </summary>
public sealed class DocumentSearchBatch
{
    /// <summary>
    /// Shared instance with no hits, not partial and without a notice.
    /// </summary>
    public static DocumentSearchBatch Empty { get; } =
        new([], isPartial: false, notice: null);

    public DocumentSearchBatch(
        IEnumerable<DocumentSearchHit> hits,
        bool isPartial = false,
        string? notice = null)
    {
        ArgumentNullException.ThrowIfNull(hits);
        // ToArray copies the sequence once, so later changes to the caller's collection do not
        // reach the batch. A lazy sequence is enumerated only here.
        var materialized = hits.ToArray();
        if (materialized.Any(hit => hit is null))
        {
            throw new ArgumentException("A search batch cannot contain a null hit.", nameof(hits));
        }

        // AsReadOnly wraps the private array, so consumers cannot modify the hits through this
        // list.
        Hits = Array.AsReadOnly(materialized);
        IsPartial = isPartial;
        // Whitespace-only or null notices become null, and other notices are trimmed. For example,
        // "  Done  " becomes "Done".
        Notice = string.IsNullOrWhiteSpace(notice) ? null : notice.Trim();
    }

    public IReadOnlyList<DocumentSearchHit> Hits { get; }

    public bool IsPartial { get; }

    public string? Notice { get; }
}

/// <summary>Typed outcome of asking a live session to reveal a search result.</summary>
public sealed record DocumentSearchNavigationResult(
    DocumentSearchNavigationStatus Status,
    string? Notice = null)
{
    /// <summary>
    /// Only the Succeeded status counts; Stale, NotFound and Unavailable all yield false.
    /// </summary>
    public bool Succeeded => Status == DocumentSearchNavigationStatus.Succeeded;

    public static DocumentSearchNavigationResult Success() => new(DocumentSearchNavigationStatus.Succeeded);

    public static DocumentSearchNavigationResult Stale(string? notice = null) =>
        new(DocumentSearchNavigationStatus.Stale, notice);

    public static DocumentSearchNavigationResult NotFound(string? notice = null) =>
        new(DocumentSearchNavigationStatus.NotFound, notice);

    public static DocumentSearchNavigationResult Unavailable(string? notice = null) =>
        new(DocumentSearchNavigationStatus.Unavailable, notice);
}
