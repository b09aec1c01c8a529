using CalleVia.Services;

namespace CalleVia.Models;

/// <summary>
/// Text-document workspace contract defining the information required to safely save text files.
/// This remains intentionally minimal and leaves space for future format-specific models while
/// carrying the file-level metadata needed to preserve existing text documents.
/// </summary>
public sealed class TextDocumentWorkspace : IDocumentWorkspace
{
    /// <summary>
    /// Replaced only by AcceptContent, and AcceptSave goes through it, so this baseline always
    /// matches the last accepted content and never the live editor buffer.
    /// </summary>
    private string _baselineText;
    private string? _sourcePath;
    private DateTime? _lastWriteTimeUtc;
    /// <summary>
    /// Disposal flag as an int so Interlocked and Volatile can act on it; 0 means live and any
    /// nonzero value means disposal has begun.
    /// </summary>
    private int _disposed;

    /// <summary>Stable process-lifetime workspace identity.</summary>
    public Guid WorkspaceId { get; } = Guid.NewGuid();

    public TextDocumentWorkspace(
        DocumentFormatDefinition definition,
        string text,
        string? sourcePath,
        DateTime? lastWriteTimeUtc,
        string encodingName,
        int encodingCodePage,
        bool hasByteOrderMark)
    {
        ArgumentNullException.ThrowIfNull(definition);
        ArgumentNullException.ThrowIfNull(text);
        ArgumentException.ThrowIfNullOrWhiteSpace(encodingName);
        // Only Markdown or plain-text formats stored as plain text are accepted, so a Word or HTML
        // definition can never back this workspace.
        if (definition.Format is not (DocumentFormat.Markdown or DocumentFormat.PlainText)
            || definition.StorageKind != DocumentStorageKind.Text)
            throw new ArgumentException("A text workspace requires a registered Markdown or plain-text definition.", nameof(definition));
        // Zero or negative code pages are rejected here and in AcceptContent, so EncodingCodePage
        // stays positive for the whole lifetime.
        if (encodingCodePage <= 0) throw new ArgumentOutOfRangeException(nameof(encodingCodePage));

        Definition = definition;
        _baselineText = text;
        // Blank or whitespace paths become null (a draft); any other path is stored fully
        // qualified so later comparisons see one spelling.
        _sourcePath = string.IsNullOrWhiteSpace(sourcePath) ? null : Path.GetFullPath(sourcePath);
        _lastWriteTimeUtc = lastWriteTimeUtc;
        EncodingName = encodingName;
        EncodingCodePage = encodingCodePage;
        HasByteOrderMark = hasByteOrderMark;
    }

    /// <summary>The baseline format definition. New drafts default to Markdown.</summary>
    public DocumentFormatDefinition Definition { get; private set; }

    /// <inheritdoc />
    public DocumentFormat Format => Definition.Format;

    /// <summary>Source path, or null for an in-memory draft.</summary>
    public string? SourcePath => _sourcePath;

    /// <summary>Source last-write timestamp, or null for a new draft.</summary>
    public DateTime? LastWriteTimeUtc => _lastWriteTimeUtc;

    /// <inheritdoc />
    public DocumentCompatibilityLevel CompatibilityLevel => DocumentCompatibilityLevel.FullFidelity;

    /// <inheritdoc />
    public IReadOnlyList<string> CompatibilityWarnings => Array.Empty<string>();


    /// <summary>Saved baseline text for the active file. The live UI remains the authoritative editor buffer.</summary>
    public string BaselineText => _baselineText;

    /// <summary>Encoding saved or selected for this document.</summary>
    public string EncodingName { get; private set; }

    /// <summary>Code page saved or selected for this document.</summary>
    public int EncodingCodePage { get; private set; }

    /// <summary>Whether Save As should continue preserving the byte-order mark.</summary>
    public bool HasByteOrderMark { get; private set; }

    /// <summary>True after asynchronous disposal has begun.</summary>
    public bool IsDisposed => Volatile.Read(ref _disposed) != 0;

    internal void AcceptDefinition(DocumentFormatDefinition definition)
    {
        ArgumentNullException.ThrowIfNull(definition);
        ObjectDisposedException.ThrowIf(IsDisposed, this);
        // The reference check means an equal-looking copy is refused; the definition must be the
        // exact instance the registry holds.
        if (definition.Format is not (DocumentFormat.Markdown or DocumentFormat.PlainText)
            || definition.StorageKind != DocumentStorageKind.Text
            || !ReferenceEquals(DocumentFormatRegistry.Get(definition.Format), definition))
            throw new ArgumentException("A text workspace can adopt only a registered Markdown or plain-text definition.", nameof(definition));

        Definition = definition;
    }

    /// <summary>
    /// Applies metadata from a saved document without changing the live editor buffer.
    /// The caller carries this workspace forward to the new source path.
    /// </summary>
    internal void AcceptSave(DocumentFile savedFile)
    {
        ArgumentNullException.ThrowIfNull(savedFile);
        AcceptContent(
            savedFile.Text,
            savedFile.Path,
            savedFile.LastWriteTimeUtc,
            savedFile.EncodingName,
            savedFile.EncodingCodePage,
            savedFile.HasByteOrderMark);
    }

    /// <summary>Internal content transition for other typed workspace owners.</summary>
    internal void AcceptContent(
        string text,
        string? sourcePath,
        DateTime? lastWriteTimeUtc,
        string encodingName,
        int encodingCodePage,
        bool hasByteOrderMark)
    {
        // Every argument is checked before any field is written, so a rejected call leaves the
        // whole previous baseline untouched.
        ArgumentNullException.ThrowIfNull(text);
        ArgumentException.ThrowIfNullOrWhiteSpace(encodingName);
        if (encodingCodePage <= 0) throw new ArgumentOutOfRangeException(nameof(encodingCodePage));

        ObjectDisposedException.ThrowIf(IsDisposed, this);

        // Normalized before the assignments below so a bad path throws while the old state is
        // still intact.
        string? normalizedPath = string.IsNullOrWhiteSpace(sourcePath) ? null : Path.GetFullPath(sourcePath);

        _baselineText = text;
        _sourcePath = normalizedPath;
        _lastWriteTimeUtc = lastWriteTimeUtc;
        EncodingName = encodingName;
        EncodingCodePage = encodingCodePage;
        HasByteOrderMark = hasByteOrderMark;
    }

    /// <inheritdoc />
    public ValueTask DisposeAsync()
    {
        // Only the flag is set and nothing is released, so calls racing with disposal see the flag
        // and throw ObjectDisposedException.
        Interlocked.Exchange(ref _disposed, 1);
        // Plain strings need no unmanaged teardown.
        return ValueTask.CompletedTask;
    }
}
