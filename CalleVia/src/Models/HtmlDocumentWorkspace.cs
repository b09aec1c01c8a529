/*
 * Holds one open HTML document as an immutable saved baseline and a separate editable source with
 * its analysis, guarded by one lock. ReplaceSource and ApplyVisualBodyEdit analyse new text
 * outside the lock, then swap source and analysis together and bump a generation counter.
 * Projection snapshots capture source and generation, so a later visual edit built from a stale
 * projection is rejected. Save snapshots pair the baseline's bytes, hash and encoding with the
 * text to write, and AcceptSave installs the saved result as the new baseline. Disposal only sets
 * a flag that most methods check.
 */
using CalleVia.Services;

namespace CalleVia.Models;

/// <summary>
/// Stateful source-preserving HTML workspace. It retains the immutable open baseline for
/// format preflight while carrying separate source and projection snapshots for UI work.
/// </summary>
public sealed class HtmlDocumentWorkspace : IDocumentWorkspace
{
    private readonly HtmlDocumentService _service;
    private readonly HtmlDocumentLimits _limits;
    /// <summary>
    /// Runs between preparing and committing a visual edit, outside the lock; only the internal
    /// constructor sets it, and the public one passes null.
    /// </summary>
    private readonly Action? _beforeVisualCommit;
    /// <summary>
    /// Replaced only by AcceptSave; it supplies the path, timestamp, encoding, bytes and hash, and
    /// the text IsDirty compares against.
    /// </summary>
    private HtmlDocumentOpenResult _baseline;
    private string _currentSource;
    private HtmlSourceAnalysis _currentAnalysis;
    /// <summary>
    /// Incremented on every committed source change, but not by AcceptSave, which leaves the text
    /// as it was.
    /// </summary>
    private long _sourceGeneration;
    /// <summary>
    /// 0 while live, 1 once DisposeAsync has run; set with Interlocked and read with Volatile.
    /// </summary>
    private int _disposed;

    public HtmlDocumentWorkspace(
        HtmlDocumentService service,
        HtmlDocumentOpenResult document,
        HtmlDocumentLimits? limits = null)
        : this(service, document, limits, null)
    {
    }

    /// <summary>
    /// Stable process-lifetime workspace identity.
    /// </summary>
    public Guid WorkspaceId { get; } = Guid.NewGuid();

    private readonly object _gate = new();

    internal HtmlDocumentWorkspace(
        HtmlDocumentService service,
        HtmlDocumentOpenResult document,
        HtmlDocumentLimits? limits,
        Action? beforeVisualCommit)
    {
        _service = service ?? throw new ArgumentNullException(nameof(service));
        _baseline = document ?? throw new ArgumentNullException(nameof(document));
        _limits = limits ?? service.Limits;
        _beforeVisualCommit = beforeVisualCommit;
        // The open result's source map describes the unstyled text, so the styled working copy is
        // analysed afresh.
        if (service.TryApplyDefaultTypography(document, out var styledSource))
        {
            // The preview baseline is unchanged. Its clean current working copy receives
            // the default body typography, which formatter preflight may later dirty.
            _currentSource = styledSource;
            _currentAnalysis = HtmlDocumentService.AnalyzeSource(styledSource, _limits);
        }
        else
        {
            _currentSource = document.Source;
            // Without styling, the working copy equals the baseline, so the analysis computed at
            // open time is reused.
            _currentAnalysis = new HtmlSourceAnalysis(
                document.SourceMap,
                document.Newlines,
                document.Diagnostics);
        }
    }

    /// <inheritdoc />
    public DocumentFormatDefinition Definition => DocumentFormatRegistry.Get(DocumentFormat.Html);

    /// <inheritdoc />
    public DocumentFormat Format => Definition.Format;

    /// <inheritdoc />
    public string? SourcePath
    {
        get { lock (_gate) return _baseline.SourcePath; }
    }

    /// <inheritdoc />
    public DateTime? LastWriteTimeUtc
    {
        get { lock (_gate) return _baseline.LastWriteTimeUtc; }
    }

    /// <inheritdoc />
    public DocumentCompatibilityLevel CompatibilityLevel
        => DocumentCompatibilityLevel.FullFidelity;

    /// <inheritdoc />
    public IReadOnlyList<string> CompatibilityWarnings
    {
        get
        {
            lock (_gate)
            {
                // Information-severity diagnostics are left out, and each read builds a new array.
                return _currentAnalysis.Diagnostics
                    .Where(diagnostic => diagnostic.Severity != HtmlParseDiagnosticSeverity.Information)
                    .Select(diagnostic => diagnostic.Message)
                    .ToArray();
            }
        }
    }

    /// <summary>Immutable saved source used by Reload and Save As encoding policy.</summary>
    public string BaselineSource
    {
        get { lock (_gate) return _baseline.Source; }
    }

    /// <summary>Live editable source. This is never the WebView DOM serialization.</summary>
    public string CurrentSource
    {
        get { lock (_gate) return _currentSource; }
    }

    /// <summary>True when the current source differs from the last loaded or saved source.</summary>
    public bool IsDirty
    {
        get { lock (_gate) return !string.Equals(_baseline.Source, _currentSource, StringComparison.Ordinal); }
    }

    /// <summary>Monotonic source generation used by projection snapshots.</summary>
    public long SourceGeneration
    {
        get { lock (_gate) return _sourceGeneration; }
    }

    /// <summary>Encoding observed when the baseline document was opened.</summary>
    public HtmlSourceEncoding Encoding
    {
        get { lock (_gate) return _baseline.Encoding; }
    }

    /// <summary>Newline profile inferred from the current editable source.</summary>
    public HtmlNewlineProfile Newlines
    {
        get { lock (_gate) return _currentAnalysis.Newlines; }
    }

    /// <summary>Exact region map for the current editable source.</summary>
    public HtmlSourceMap SourceMap
    {
        get { lock (_gate) return _currentAnalysis.SourceMap; }
    }

    /// <summary>Diagnostics for the current editable source.</summary>
    public IReadOnlyList<HtmlParseDiagnostic> Diagnostics
    {
        // A copy taken under the lock, so callers never hold the live list.
        get { lock (_gate) return _currentAnalysis.Diagnostics.ToArray(); }
    }

    /// <summary>True after asynchronous disposal has begun.</summary>
    public bool IsDisposed => Volatile.Read(ref _disposed) != 0;

    public byte[] GetSourceBytes()
    {
        lock (_gate)
        {
            ThrowIfDisposed();
            // Bytes come from the opened or last saved baseline, not from the current editable
            // source.
            return _baseline.GetSourceBytes();
        }
    }

    public byte[] GetSourceSha256()
    {
        lock (_gate)
        {
            ThrowIfDisposed();
            return _baseline.GetSourceSha256();
        }
    }

    public string GetEditableSource()
    {
        lock (_gate)
        {
            ThrowIfDisposed();
            return _currentSource;
        }
    }

    public void ReplaceSource(string source)
    {
        ArgumentNullException.ThrowIfNull(source);
        // The length is checked before the costlier analysis.
        if (source.Length > _limits.MaxSourceCharacters)
            throw new InvalidDataException(
                $"The HTML source exceeds the {_limits.MaxSourceCharacters:N0}-character editing safety limit.");

        // Analysis runs outside the lock so a long parse does not block readers; the lock then
        // swaps source and analysis as one pair.
        var analysis = HtmlDocumentService.AnalyzeSource(source, _limits);
        lock (_gate)
        {
            ThrowIfDisposed();
            _currentSource = source;
            _currentAnalysis = analysis;
            _sourceGeneration++;
        }
    }

    /// <summary>
    /// Reads the current generation as the expected one, so only the commit-time conflict check
    /// applies.
    /// </summary>
    internal void ApplyVisualBodyEdit(string bodyHtml)
        => ApplyVisualBodyEdit(SourceGeneration, bodyHtml);

    public void ApplyVisualBodyEdit(long expectedGeneration, string bodyHtml)
    {
        ArgumentNullException.ThrowIfNull(bodyHtml);
        string source;
        HtmlSourceSpan bodySpan;
        long generation;
        lock (_gate)
        {
            ThrowIfDisposed();
            source = _currentSource;
            generation = _sourceGeneration;
            // expectedGeneration comes from the projection snapshot: a snapshot taken at 4
            // followed by a ReplaceSource that reaches 5 makes this edit throw.
            if (generation != expectedGeneration)
                throw new HtmlVisualEditConflictException(
                    "The HTML source changed after this visual projection was created. The newer source was preserved; refresh the visual editor and retry.");
            // Without an unambiguous body span there is nowhere to splice the edit, so visual
            // editing is refused.
            if (!_currentAnalysis.SourceMap.TryGetBodyContentSpan(out bodySpan))
                throw new HtmlVisualEditNotSupportedException(
                    "The HTML body boundary is ambiguous. Switch to Source mode to edit this document safely.");
        }

        // Keeps everything before the span start and from its end on: in "<body>old</body>" the
        // span runs from 6 to 9, so new body "new" gives "<body>new</body>".
        string replacementSource = source[..bodySpan.Start] + bodyHtml + source[bodySpan.End..];
        if (replacementSource.Length > _limits.MaxSourceCharacters)
            throw new InvalidDataException(
                $"The HTML source exceeds the {_limits.MaxSourceCharacters:N0}-character editing safety limit.");

        // Analysis and the hook run outside the lock, so another change can land in this window;
        // the check below catches it.
        var replacementAnalysis = HtmlDocumentService.AnalyzeSource(replacementSource, _limits);
        _beforeVisualCommit?.Invoke();

        lock (_gate)
        {
            ThrowIfDisposed();
            // Both the generation and the exact text must still match what was captured in the
            // first lock.
            if (_sourceGeneration != generation || !string.Equals(_currentSource, source, StringComparison.Ordinal))
                throw new HtmlVisualEditConflictException(
                    "The HTML source changed while the visual edit was being prepared. The newer source was preserved; retry the visual edit.");
            _currentSource = replacementSource;
            _currentAnalysis = replacementAnalysis;
            _sourceGeneration++;
        }
    }

    public HtmlDocumentProjectionSnapshot CreateProjectionSnapshot()
    {
        string source, documentPath;
        long generation;
        lock (_gate)
        {
            ThrowIfDisposed();
            source = _currentSource;
            documentPath = _baseline.SourcePath;
            generation = _sourceGeneration;
        }
        // The snapshot is built outside the lock from the captured values; its generation is what
        // ApplyVisualBodyEdit later checks.
        return _service.CreateProjectionSnapshot(source, documentPath, generation);
    }

    public Task<HtmlDocumentProjectionSnapshot> CreateProjectionSnapshotAsync(
        CancellationToken cancellationToken = default)
    {
        string source, documentPath;
        long generation;
        lock (_gate)
        {
            ThrowIfDisposed();
            source = _currentSource;
            documentPath = _baseline.SourcePath;
            generation = _sourceGeneration;
        }
        return _service.CreateProjectionSnapshotAsync(source, documentPath, generation, cancellationToken);
    }

    public HtmlDocumentSaveSnapshot CreateSaveSnapshot() => CreateSaveSnapshot(GetEditableSource());

    public HtmlDocumentSaveSnapshot CreateSaveSnapshot(string source)
    {
        ArgumentNullException.ThrowIfNull(source);
        lock (_gate)
        {
            ThrowIfDisposed();
            // WorkspaceId travels with the snapshot so AcceptSave can refuse a result from another
            // workspace.
            return new HtmlDocumentSaveSnapshot(
                WorkspaceId,
                _baseline.SourcePath,
                _baseline.LastWriteTimeUtc,
                _baseline.Source,
                source,
                _baseline.GetSourceBytes(),
                _baseline.GetSourceSha256(),
                _baseline.Encoding,
                _baseline.HasDecodingReplacement);
        }
    }

    public void AcceptSave(HtmlDocumentSaveResult result)
    {
        ArgumentNullException.ThrowIfNull(result);
        if (result.WorkspaceId != WorkspaceId)
            throw new ArgumentException(
                "The HTML save result belongs to a different workspace.",
                nameof(result));

        lock (_gate)
        {
            ThrowIfDisposed();
            // Compared before the baseline is replaced: if the user kept editing after the save
            // snapshot, those edits stay and only the baseline moves, so IsDirty stays true.
            bool sourceStillMatches = string.Equals(
                _currentSource,
                result.SavedDocument.Source,
                StringComparison.Ordinal);
            _baseline = result.SavedDocument;
            if (sourceStillMatches)
            {
                _currentSource = result.SavedDocument.Source;
                // Text is unchanged here, so the generation is not bumped and open projections
                // stay valid.
                _currentAnalysis = new HtmlSourceAnalysis(
                    result.SavedDocument.SourceMap,
                    result.SavedDocument.Newlines,
                    result.SavedDocument.Diagnostics);
            }
        }

    }

    public ValueTask DisposeAsync()
    {
        // Only sets the flag; calls that check it then throw ObjectDisposedException, while the
        // plain property getters keep returning state.
        Interlocked.Exchange(ref _disposed, 1);
        return ValueTask.CompletedTask;
    }

    private void ThrowIfDisposed()
    {
        ObjectDisposedException.ThrowIf(IsDisposed, this);
    }
}
