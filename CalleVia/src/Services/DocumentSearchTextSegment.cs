using CalleVia.Models;

namespace CalleVia.Services;

/// <summary>A searchable projection over the current in-memory document model.</summary>
public sealed record DocumentSearchTextSegment
{
    /// <summary>Creates a segment and validates editor-position coordinates.</summary>
    public DocumentSearchTextSegment(
        string segmentKey,
        string text,
        string? locationLabel = null,
        EditorMode navigationMode = EditorMode.Write,
        long sortOrder = 0,
        int startingLineNumber = 1,
        int startingColumnNumber = 1)
    {
        // The key must hold real characters, while text may be empty, so an empty segment is still
        // valid.
        ArgumentException.ThrowIfNullOrWhiteSpace(segmentKey);
        ArgumentNullException.ThrowIfNull(text);
        // Rejects casts of undefined integers to EditorMode, which the enum type alone would let
        // through.
        if (!Enum.IsDefined(navigationMode))
        {
            throw new ArgumentOutOfRangeException(nameof(navigationMode));
        }

        // Lines and columns are 1-based, so zero is rejected together with negatives.
        if (startingLineNumber <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(startingLineNumber));
        }

        if (startingColumnNumber <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(startingColumnNumber));
        }

        SegmentKey = segmentKey;
        Text = text;
        // A blank label is stored as null and any other label is trimmed, so "  Page 2 " becomes
        // "Page 2".
        LocationLabel = string.IsNullOrWhiteSpace(locationLabel)
            ? null
            : locationLabel.Trim();
        NavigationMode = navigationMode;
        // Any long is accepted, negatives included; only relative order matters.
        SortOrder = sortOrder;
        StartingLineNumber = startingLineNumber;
        StartingColumnNumber = startingColumnNumber;
    }

    /// <summary>Stable, path-free segment identifier.</summary>
    public string SegmentKey { get; }

    /// <summary>Current serialized text inspected by search.</summary>
    public string Text { get; }

    /// <summary>Human-readable label, not a path or URI.</summary>
    public string? LocationLabel { get; }

    /// <summary>Editor that should own navigation/source selection.</summary>
    public EditorMode NavigationMode { get; }

    /// <summary>Stable segment order.</summary>
    public long SortOrder { get; }

    /// <summary>1-based line where this segment begins.</summary>
    public int StartingLineNumber { get; }

    /// <summary>1-based column where this segment begins.</summary>
    public int StartingColumnNumber { get; }
}
