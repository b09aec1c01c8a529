using System.Collections.Generic;

namespace CalleVia.Html;

/// <summary>
/// Result of sanitizing a document for the editor. Resources owns the image mapping used to restore
/// the original src values.
/// </summary>
internal sealed record HtmlSanitizedProjection(
    string Title,
    string BodyHtml,
    string StyleSheet,
    IReadOnlyDictionary<string, string> HtmlAttributes,
    IReadOnlyDictionary<string, string> BodyAttributes,
    HtmlEditorResourceCatalog Resources,
    IReadOnlyList<string> Warnings,
    // True when building this non-executable editing projection deleted script- or event-bearing content
    // whose loss would change the document's rendered or behavioral output.
    bool HasRenderingOrBehaviorLoss = false,
    // True when visual edits made on this projection may be persisted.
    bool CanPersistVisualEdits = false,
    string? VisualEditRefusalReason = null);
