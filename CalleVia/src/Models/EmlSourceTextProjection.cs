namespace CalleVia.Models;

/// <summary>
/// IsTruncated is set when BytesProjected covers less than the whole source.
/// </summary>
public sealed record EmlSourceTextProjection(
    string Text,
    string EncodingName,
    int BytesProjected,
    bool IsTruncated);
