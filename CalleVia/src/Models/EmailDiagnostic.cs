/*
 * Immutable diagnostic with a code, severity and message; the part ID and source offset are
 * optional and default to null.
 */
namespace CalleVia.Models;

public sealed record EmailDiagnostic(
    string Code,
    EmailDiagnosticSeverity Severity,
    string Message,
    string? PartId = null,
    long? SourceOffset = null);
