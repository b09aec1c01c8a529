/*
 * Builds a read-only, display-ready search result row from a document session and one search hit.
 * It falls back on the display name when there is no path and on "Document" when the location
 * label is blank. It clips the match and the combined preview to fixed lengths, then joins name,
 * location and preview into an accessible name.
 */
using System;
using CalleVia.Editor;
using CalleVia.Models;

namespace CalleVia;

public sealed class DocumentFindResultRow
{
    private const int MaximumPresentedMatchCharacters = 128;
    private const int MaximumAccessiblePreviewCharacters = 320;

    internal DocumentFindResultRow(DocumentSession session, DocumentSearchHit hit, int tabOrder)
    {
        SessionId = session.Id;
        DocumentName = session.DisplayName;
        DocumentPath = session.Path ?? session.DisplayName;
        LocationLabel = string.IsNullOrWhiteSpace(hit.LocationLabel) ? "Document" : hit.LocationLabel;
        LeadingContext = hit.LeadingContext;
        MatchedText = TruncateForPresentation(hit.MatchedText, MaximumPresentedMatchCharacters);
        TrailingContext = hit.TrailingContext;
        Hit = hit;
        TabOrder = tabOrder;
        // The preview joins the already clipped match, so a 200-character match adds 128
        // characters plus an ellipsis before the whole preview is cut to 320.
        FullPreview = TruncateForPresentation(
            LeadingContext + MatchedText + TrailingContext,
            MaximumAccessiblePreviewCharacters);
        AccessibleName = $"{DocumentName}, {LocationLabel}, {FullPreview}";
    }

    public Guid SessionId { get; }

    public string DocumentName { get; }

    public string DocumentPath { get; }

    public string LocationLabel { get; }

    public string LeadingContext { get; }

    public string MatchedText { get; }

    public string TrailingContext { get; }

    public string FullPreview { get; }

    public string AccessibleName { get; }

    internal DocumentSearchHit Hit { get; }

    internal int TabOrder { get; }

    /// <summary>
    /// Returns the value unchanged when it fits, otherwise its first maximumCharacters characters
    /// plus an ellipsis, so the result can be one character over the limit.
    /// </summary>
    private static string TruncateForPresentation(string value, int maximumCharacters)
    {
        if (value.Length <= maximumCharacters)
        {
            return value;
        }

        var length = maximumCharacters;
        // Stepping back one character keeps a surrogate pair whole: with a limit of 128 and a high
        // surrogate at index 127, only 127 characters are kept before the ellipsis.
        if (length > 0 && char.IsHighSurrogate(value[length - 1]))
        {
            length--;
        }

        return value.Substring(0, length) + "…";
    }
}
