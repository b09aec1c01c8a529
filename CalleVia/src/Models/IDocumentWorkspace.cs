namespace CalleVia.Models;

/// <summary>
/// Represents a stateful selected-document unit. Future format-specific models should
/// derive from this contract rather than expanding the original plain-text-only model.
/// </summary>
public interface IDocumentWorkspace : IAsyncDisposable
{
    /// <summary>Process-local workspace identity.</summary>
    Guid WorkspaceId { get; }

    /// <summary>Open format definition.</summary>
    DocumentFormatDefinition Definition { get; }

    /// <summary>Convenience access to the stable format identity.</summary>
    DocumentFormat Format => Definition.Format;

    /// <summary>Associated source path, or null for typed Web/email content and new editable text drafts.</summary>
    string? SourcePath { get; }

    /// <summary>Source last-write timestamp in UTC, or null when unavailable.</summary>
    DateTime? LastWriteTimeUtc { get; }

    /// <summary>Open-time fidelity classification.</summary>
    DocumentCompatibilityLevel CompatibilityLevel { get; }

    /// <summary>Actionable warnings associated with the current open.</summary>
    IReadOnlyList<string> CompatibilityWarnings { get; }
}
