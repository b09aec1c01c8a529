/*
 * Immutable models carry an HTML document from opening, through a parsed projection, to saving.
 * HtmlDocumentOpenResult keeps the decoded source with its raw bytes and SHA-256 fingerprint, and
 * also its encoding, newline profile, token map and parse diagnostics. HtmlDocumentSaveSnapshot
 * pairs a baseline (source, bytes, fingerprint, encoding) with the text to write.
 * HtmlDocumentSaveResult wraps the document as it stands after saving. Byte arrays are cloned on
 * the way in and out, while internal code reads them without copying through ReadOnlyMemory views.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Text;
using System.Linq;

namespace CalleVia.Models;

/// <summary>
/// Stores a token list together with the source length, whether the token scan was truncated, an
/// optional body content span and whether the body was implicit.
/// </summary>
public sealed class HtmlSourceMap
{
    private readonly ReadOnlyCollection<HtmlSourceToken> _tokens;
    private readonly HtmlSourceSpan? _bodyContentSpan;

    internal HtmlSourceMap(IEnumerable<HtmlSourceToken> tokens, int sourceLength, bool isTruncated,
        HtmlSourceSpan? bodyContentSpan, bool hasImplicitBody)
    {
        ArgumentNullException.ThrowIfNull(tokens);
        if (sourceLength < 0) throw new ArgumentOutOfRangeException(nameof(sourceLength));
        // ToArray takes a copy, so later changes to the passed sequence never show through Tokens.
        _tokens = Array.AsReadOnly(tokens.ToArray());
        SourceLength = sourceLength;
        IsTruncated = isTruncated;
        _bodyContentSpan = bodyContentSpan;
        HasImplicitBody = hasImplicitBody;
    }

    public IReadOnlyList<HtmlSourceToken> Tokens => _tokens;
    public bool IsTruncated { get; }
    public int SourceLength { get; }
    public bool HasImplicitBody { get; }
    /// <summary>
    /// Filters again on every read and returns a new array each time, so callers that loop over it
    /// should keep the result.
    /// </summary>
    public IReadOnlyList<HtmlSourceToken> Comments => _tokens.Where(token => token.Kind == HtmlSourceTokenKind.Comment).ToArray();
    /// <summary>
    /// Returns only the first doctype token, or null when there is none.
    /// </summary>
    public HtmlSourceToken? Doctype => _tokens.FirstOrDefault(token => token.Kind == HtmlSourceTokenKind.Doctype);

    public bool TryGetBodyContentSpan(out HtmlSourceSpan span)
    {
        if (_bodyContentSpan is not null) { span = _bodyContentSpan; return true; }
        // When false, span is set to null!, so callers must check the return value before they use
        // it.
        span = null!;
        return false;
    }
}

/// <summary>
/// Groups one parse of Source with its AngleSharp DOM, source map and diagnostics, and tags it with
/// the source generation it came from.
/// </summary>
public sealed record HtmlDocumentProjectionSnapshot(
    string Source,
    Uri? DocumentUri,
    AngleSharp.Html.Dom.IHtmlDocument Document,
    HtmlSourceMap SourceMap,
    IReadOnlyList<HtmlParseDiagnostic> Diagnostics,
    long SourceGeneration);

public sealed class HtmlDocumentOpenResult
{
    private readonly byte[] _sourceBytes;
    private readonly byte[] _sourceSha256;
    private readonly ReadOnlyCollection<HtmlParseDiagnostic> _diagnostics;

    internal HtmlDocumentOpenResult(string? sourcePath, DateTime? lastWriteTimeUtc,
        byte[] sourceBytes, byte[] sourceSha256, string source, HtmlSourceEncoding encoding,
        HtmlNewlineProfile newlines, HtmlSourceMap sourceMap,
        IEnumerable<HtmlParseDiagnostic> diagnostics)
    {
        ArgumentNullException.ThrowIfNull(sourceBytes);
        ArgumentNullException.ThrowIfNull(sourceSha256);
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(encoding);
        ArgumentNullException.ThrowIfNull(newlines);
        ArgumentNullException.ThrowIfNull(sourceMap);
        ArgumentNullException.ThrowIfNull(diagnostics);
        // Only the length is checked here; the fingerprint is not recomputed from sourceBytes.
        if (sourceSha256.Length != 32)
            throw new ArgumentException("A SHA-256 fingerprint must contain 32 bytes.", nameof(sourceSha256));
        // Blank or whitespace paths become null. Any other path is made absolute, so a relative
        // "page.html" resolves against the process's current directory.
        SourcePath = string.IsNullOrWhiteSpace(sourcePath) ? null : Path.GetFullPath(sourcePath);
        LastWriteTimeUtc = lastWriteTimeUtc;
        // Cloning means a caller that reuses or changes its arrays after this call cannot alter
        // the stored bytes.
        _sourceBytes = (byte[])sourceBytes.Clone();
        _sourceSha256 = (byte[])sourceSha256.Clone();
        Source = source;
        Encoding = encoding;
        Newlines = newlines;
        SourceMap = sourceMap;
        _diagnostics = Array.AsReadOnly(diagnostics.ToArray());
    }

    public string? SourcePath { get; }
    public DateTime? LastWriteTimeUtc { get; }
    public string Source { get; }
    public HtmlSourceEncoding Encoding { get; }
    public HtmlNewlineProfile Newlines { get; }
    public HtmlSourceMap SourceMap { get; }
    public IReadOnlyList<HtmlParseDiagnostic> Diagnostics => _diagnostics;
    /// <summary>
    /// True when any diagnostic carries exactly this code, compared ordinally with ==.
    /// </summary>
    public bool HasDecodingReplacement =>
        _diagnostics.Any(diagnostic => diagnostic.Code == "HTML_ENCODING_REPLACEMENT");

    /// <summary>
    /// Each call returns a fresh copy that the caller may modify freely.
    /// </summary>
    public byte[] GetSourceBytes() => (byte[])_sourceBytes.Clone();
    public byte[] GetSourceSha256() => (byte[])_sourceSha256.Clone();
    /// <summary>
    /// Exposes the stored array as read-only memory without copying it.
    /// </summary>
    internal ReadOnlyMemory<byte> SourceBytesMemory => _sourceBytes;
    internal ReadOnlyMemory<byte> SourceSha256Memory => _sourceSha256;
}

/// <summary>
/// Captures what a save needs: the baseline as it was opened, whether its decoding replaced
/// characters, and the text to write.
/// </summary>
public sealed class HtmlDocumentSaveSnapshot
{
    private readonly byte[] _baselineBytes;
    private readonly byte[] _baselineSha256;

    internal HtmlDocumentSaveSnapshot(Guid workspaceId, string? sourcePath, DateTime? lastWriteTimeUtc,
        string baselineSource, string sourceToSave, byte[] baselineBytes, byte[] baselineSha256,
        HtmlSourceEncoding encoding, bool baselineHadDecodingReplacement)
    {
        WorkspaceId = workspaceId;
        // Unlike HtmlDocumentOpenResult, this path is stored as given and is not normalized with
        // GetFullPath.
        SourcePath = sourcePath;
        LastWriteTimeUtc = lastWriteTimeUtc;
        BaselineSource = baselineSource ?? throw new ArgumentNullException(nameof(baselineSource));
        SourceToSave = sourceToSave ?? throw new ArgumentNullException(nameof(sourceToSave));
        ArgumentNullException.ThrowIfNull(baselineBytes);
        ArgumentNullException.ThrowIfNull(baselineSha256);
        if (baselineSha256.Length != 32)
            throw new ArgumentException("A SHA-256 fingerprint must contain 32 bytes.", nameof(baselineSha256));
        _baselineBytes = (byte[])baselineBytes.Clone();
        _baselineSha256 = (byte[])baselineSha256.Clone();
        Encoding = encoding ?? throw new ArgumentNullException(nameof(encoding));
        BaselineHadDecodingReplacement = baselineHadDecodingReplacement;
    }

    public Guid WorkspaceId { get; }
    public string? SourcePath { get; }
    public DateTime? LastWriteTimeUtc { get; }
    public string BaselineSource { get; }
    public string SourceToSave { get; }
    public HtmlSourceEncoding Encoding { get; }
    public bool BaselineHadDecodingReplacement { get; }
    /// <summary>
    /// Compares ordinally, so a difference in case or Unicode normalization counts as a change. For
    /// example, "é" written as one char differs from "e" followed by a combining accent.
    /// </summary>
    public bool IsSourceChanged => !string.Equals(BaselineSource, SourceToSave, StringComparison.Ordinal);
    public byte[] GetBaselineBytes() => (byte[])_baselineBytes.Clone();
    public byte[] GetBaselineSha256() => (byte[])_baselineSha256.Clone();
    internal ReadOnlyMemory<byte> BaselineBytesMemory => _baselineBytes;
    internal ReadOnlyMemory<byte> BaselineSha256Memory => _baselineSha256;
}

/// <summary>
/// Path, timestamp, source, encoding and fingerprint are all read from the saved document it wraps.
/// </summary>
public sealed class HtmlDocumentSaveResult
{
    internal HtmlDocumentSaveResult(Guid workspaceId, HtmlDocumentOpenResult savedDocument,
        bool preservedOriginalBytes, bool published, bool usedExplicitLossyConversion = false)
    {
        WorkspaceId = workspaceId;
        SavedDocument = savedDocument ?? throw new ArgumentNullException(nameof(savedDocument));
        PreservedOriginalBytes = preservedOriginalBytes;
        Published = published;
        UsedExplicitLossyConversion = usedExplicitLossyConversion;
    }

    public Guid WorkspaceId { get; }
    /// <summary>
    /// Throws instead of returning null when the saved document has no path; the timestamp below
    /// works the same way.
    /// </summary>
    public string Path => SavedDocument.SourcePath ?? throw new InvalidOperationException(
        "A saved HTML document must have a destination path.");
    public DateTime LastWriteTimeUtc => SavedDocument.LastWriteTimeUtc ?? throw new InvalidOperationException(
        "A saved HTML document must have a write timestamp.");
    public string Source => SavedDocument.Source;
    public HtmlSourceEncoding Encoding => SavedDocument.Encoding;
    public bool PreservedOriginalBytes { get; }
    public bool Published { get; }
    public bool UsedExplicitLossyConversion { get; }
    public byte[] GetSavedSha256() => SavedDocument.GetSourceSha256();
    internal HtmlDocumentOpenResult SavedDocument { get; }
}

/// <summary>
/// Distinct types let callers catch each case on its own, and their bases keep them catchable by
/// broader IOException, UnauthorizedAccessException or InvalidOperationException handlers.
/// </summary>
public sealed class HtmlSourceConflictException(string message) : IOException(message);
public sealed class HtmlDestinationConflictException(string message) : IOException(message);
public sealed class HtmlReadOnlySourceException(string message) : UnauthorizedAccessException(message);
public sealed class HtmlEncodingException(string message, Exception? innerException = null)
    : IOException(message, innerException);
public sealed class HtmlVisualEditNotSupportedException(string message) : InvalidOperationException(message);
public sealed class HtmlVisualEditConflictException(string message) : InvalidOperationException(message);
public sealed class HtmlProjectionLimitException(string message) : InvalidOperationException(message);

public sealed record HtmlDocumentSaveOptions(bool AllowLossyUtf8Conversion = false);

/// <summary>
/// The defaults are 16 MiB (16,777,216 bytes), 8 Mi characters, 100,000 tokens and DOM nodes, 1,000
/// diagnostics, 16 KiB for CharsetScanBytes, 2 Mi DOM characters and a depth of 512.
/// </summary>
public sealed record HtmlDocumentLimits(
    long MaxSourceBytes = 16L * 1024 * 1024,
    int MaxSourceCharacters = 8 * 1024 * 1024,
    int MaxSourceTokens = 100_000,
    int MaxDiagnostics = 1_000,
    int CharsetScanBytes = 16 * 1024,
    int MaxDomCharacters = 2 * 1024 * 1024,
    int MaxDomNodes = 100_000,
    int MaxDomDepth = 512);
