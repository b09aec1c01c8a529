using CalleVia.Services;

namespace CalleVia.Models;

/// <summary>
/// Stateful Word workspace. The retained document provides package parts and unknown XML for
/// compatibility-gated native saves; the shell owns paths, prompting, future editor integration, and lifetime.
/// </summary>
public sealed class WordDocumentWorkspace : IDocumentWorkspace
{
    /// <summary>
    /// Replaced only by AcceptSave; SourcePath, LastWriteTimeUtc and the compatibility members are
    /// all read through this field.
    /// </summary>
    private WordDocumentOpenResult _document;
    private int _disposed;

    /// <summary>Stable process-lifetime workspace identity.</summary>
    public Guid WorkspaceId { get; } = Guid.NewGuid();

    public WordDocumentWorkspace(WordDocumentOpenResult document)
    {
        ArgumentNullException.ThrowIfNull(document);
        _document = document;
    }

    /// <inheritdoc />
    public DocumentFormatDefinition Definition => DocumentFormatRegistry.Get(DocumentFormat.WordOpenXml);

    /// <inheritdoc />
    public DocumentFormat Format => Definition.Format;

    /// <inheritdoc />
    public string SourcePath => _document.SourcePath;

    /// <inheritdoc />
    public DateTime? LastWriteTimeUtc => _document.LastWriteTimeUtc;

    /// <inheritdoc />
    public DocumentCompatibilityLevel CompatibilityLevel => _document.Compatibility.State is WordCompatibilityState.Editable
        ? DocumentCompatibilityLevel.FullFidelity
        : DocumentCompatibilityLevel.Limited;

    /// <inheritdoc />
    public IReadOnlyList<string> CompatibilityWarnings => _document.Compatibility.Issues.Select(issue => issue.Message).ToArray();

    /// <summary>
    /// The Word document the workspace currently holds; after a save this is the result passed to
    /// AcceptSave.
    /// </summary>
    public WordDocumentOpenResult Document => _document;

    /// <summary>
    /// Complete graph snapshot that belongs to the source currently on disk. Dirty-check and
    /// close prompts compare this rather than the most recent read-only preview.
    /// </summary>
    public WordDocumentGraphFingerprint? SavedFingerprint { get; internal set; }

    /// <summary>True after asynchronous disposal has begun.</summary>
    public bool IsDisposed => Volatile.Read(ref _disposed) != 0;

    /// <summary>
    /// Document and fingerprint are swapped together so dirty checks compare against the graph that
    /// matches the file now on disk.
    /// </summary>
    internal void AcceptSave(WordDocumentOpenResult document, WordDocumentGraphFingerprint savedFingerprint)
    {
        ArgumentNullException.ThrowIfNull(document);
        // Checked before either assignment, so a disposed workspace keeps its old document and
        // fingerprint.
        ObjectDisposedException.ThrowIf(IsDisposed, this);
        _document = document;
        SavedFingerprint = savedFingerprint;
    }

    /// <inheritdoc />
    public ValueTask DisposeAsync()
    {
        Interlocked.Exchange(ref _disposed, 1);
        return ValueTask.CompletedTask;
    }
}
