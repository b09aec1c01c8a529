/*
 * Immutable records describing editor capabilities: whether Markdown can be edited visually and
 * what blocks that, per-element visual metadata, command palette entries, and PDF compatibility
 * results.
 */
using System.Collections.Generic;
using System.Linq;

namespace CalleVia.Models;

public sealed record MarkdownVisualSupport(
    bool CanEdit,
    IReadOnlyList<MarkdownVisualSupportIssue> Details)
{
    public static MarkdownVisualSupport Supported { get; } = new(
        CanEdit: true,
        Details: []);

    /// <summary>
    /// Any recorded issue, even when CanEdit is true, means some blocks fall back to raw source;
    /// Supported has none, so this is false there.
    /// </summary>
    public bool UsesRawSourceBlocks => Details.Count > 0;

    public IReadOnlyList<string> Issues => Details.Select(detail => detail.ToString()).ToArray();
}

public sealed record MarkdownVisualSupportIssue(
    string Construct,
    string Message,
    int? Line = null,
    int? Column = null)
{
    public override string ToString()
    {
        return Line is { } line
            ? $"{Message} (line {line})"
            : Message;
    }
}

public sealed record MarkdownVisualElementMetadata(
    MarkdownVisualElementKind Kind,
    int Level = 0,
    string? Value = null,
    string? Title = null,
    bool IsChecked = false,
    int StartNumber = 1,
    string? OriginalSource = null,
    string? InitialCanonicalMarkdown = null);

public sealed record PaletteCommand(
    string Id,
    string Title,
    string Category,
    string? Shortcut = null,
    string? Detail = null,
    string? Argument = null);

public sealed record PdfCompatibilityReport(
    PdfCompatibilityState State,
    IReadOnlyList<PdfCompatibilityIssue> Issues)
{
    /// <summary>
    /// Every state except Unsupported permits in-memory editing, including SaveCopyRequired.
    /// </summary>
    public bool CanEditInMemory => State is not PdfCompatibilityState.Unsupported;
    public bool RequiresSaveCopy => State is PdfCompatibilityState.SaveCopyRequired;
}

public sealed record PdfCompatibilityIssue(
    string Code,
    string Message,
    PdfCompatibilityIssueSeverity Severity = PdfCompatibilityIssueSeverity.LossRisk);
