using CalleVia.Models;

namespace CalleVia.Services;

/// <summary>
/// Immutable analysis result that accompanies one parsed HTML source.
/// </summary>
internal sealed record HtmlSourceAnalysis(
    HtmlSourceMap SourceMap,
    HtmlNewlineProfile Newlines,
    IReadOnlyList<HtmlParseDiagnostic> Diagnostics);
