/*
 * Turns local HTML files into editable text and back without changing bytes it did not have to
 * change. OpenAsync and CreateUntitledWorkspace hand raw bytes to Decode. Decode picks an encoding
 * through DetectEncoding, decodes strictly, falls back to replacement characters with a warning,
 * enforces the character limit and runs the lexical analysis. CreateProjectionSnapshot parses the
 * text into an AngleSharp DOM for the visual view, but only after the same analysis and a
 * preflight check of the limits. SaveAsync runs the path in reverse: it checks the destination
 * against the baseline hash, reuses the baseline bytes or re-encodes through Encode, proves with
 * Decode that the bytes reopen as the same text, and publishes through a temporary file.
 * FindDeclaredCharset is shared by opening and saving, so a charset declaration is read the same
 * way in both directions.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Text.Unicode;
using AngleSharp.Html.Parser;
using CalleVia.Models;

namespace CalleVia.Services;

using DocumentFormat = CalleVia.Models.DocumentFormat;

/// <summary>
/// Opens, analyses, projects and saves local HTML files. The source text is kept exactly as
/// decoded; only the projection is parsed into a DOM.
/// </summary>
public sealed class HtmlDocumentService
{
    /// <summary>
    /// Comments are removed from the scanned prefix before meta tags are searched, so a
    /// commented-out meta tag never sets the encoding. Lazy matching stops at the first closing
    /// marker, and Singleline lets a comment span lines.
    /// </summary>
    private static readonly Regex CommentPattern = new("<!--.*?-->", RegexOptions.Singleline | RegexOptions.CultureInvariant);
    private static readonly Regex MetaPattern = new(@"<meta\s[^>]*>", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    /// <summary>
    /// Captures the label after charset=, for example utf-8 from &lt;meta charset="utf-8"&gt;. The
    /// leading \s requires whitespace before the attribute name, so a longer name that merely ends
    /// in charset does not match.
    /// </summary>
    private static readonly Regex CharsetAttributePattern = new(@"\scharset\s*=\s*[""']?\s*([\w.:-]+)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    /// <summary>
    /// Used only when a meta tag has no charset attribute. The tag must declare http-equiv
    /// content-type, and the charset is then taken from inside the quoted content value, as in
    /// content="text/html; charset=iso-8859-1".
    /// </summary>
    private static readonly Regex ContentTypePattern = new(@"http-equiv\s*=\s*[""']?\s*content-type", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    private static readonly Regex ContentCharsetPattern = new(@"\scontent\s*=\s*[""'][^""']*charset\s*=\s*([\w.:-]+)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Registers the code-page encodings, so Encoding.GetEncoding can resolve Windows-1252 and
    /// other legacy labels that .NET does not include by default. It runs once, before any member
    /// of the class is used.
    /// </summary>
    static HtmlDocumentService() => Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

    public HtmlDocumentService(HtmlDocumentLimits? limits = null) => Limits = limits ?? new HtmlDocumentLimits();

    public HtmlDocumentLimits Limits { get; }

    public bool CanOpen(string path) =>
        DocumentFormatRegistry.TryGetFormat(path, out DocumentFormat format) && format == DocumentFormat.Html;

    public async Task<HtmlDocumentOpenResult> OpenAsync(string path, CancellationToken cancellationToken = default)
    {
        string fullPath = Path.GetFullPath(path);
        var file = new FileInfo(fullPath);
        if (!file.Exists)
            throw new FileNotFoundException("The HTML document could not be found.", fullPath);
        // The size is checked on the file metadata first, so an oversized file is refused without
        // being loaded into memory.
        if (file.Length > Limits.MaxSourceBytes)
            throw new InvalidDataException(
                $"The HTML file exceeds the {Limits.MaxSourceBytes:N0}-byte opening safety limit.");

        // The write time is taken before the bytes are read and is stored with them in the open
        // result.
        DateTime lastWriteTimeUtc = file.LastWriteTimeUtc;
        byte[] bytes = await File.ReadAllBytesAsync(fullPath, cancellationToken).ConfigureAwait(false);
        // The file may have grown between the size check and the read.
        if (bytes.Length > Limits.MaxSourceBytes)
            throw new InvalidDataException(
                $"The HTML file exceeds the {Limits.MaxSourceBytes:N0}-byte opening safety limit.");
        // An empty file is detected as UTF-8 and decodes to an empty string.
        return Decode(fullPath, lastWriteTimeUtc, bytes);
    }

    /// <summary>A new document: the canonical UTF-8 page with the default typography.</summary>
    public HtmlDocumentWorkspace CreateUntitledWorkspace()
    {
        byte[] bytes = Encoding.UTF8.GetBytes(HtmlDefaultTypography.CanonicalDocumentSource);
        // The canonical page goes through the same Decode as a file, with no path or write time.
        // An untitled workspace therefore has baseline bytes, a hash and an analysis exactly like
        // an opened one.
        return new HtmlDocumentWorkspace(this, Decode(null, null, bytes));
    }

    public bool TryApplyDefaultTypography(HtmlDocumentOpenResult document, out string styledSource)
    {
        ArgumentNullException.ThrowIfNull(document);
        // The stored source map, newlines and diagnostics are reused instead of analysing the
        // source again.
        return HtmlDefaultTypographyPolicy.TryApply(
            document.Source,
            document.Encoding,
            new HtmlSourceAnalysis(document.SourceMap, document.Newlines, document.Diagnostics),
            out styledSource);
    }

    /// <summary>
    /// Lexical analysis of the source. The base URI plays no part in it: relative references are
    /// resolved only when a projection is sanitized.
    /// </summary>
    internal static HtmlSourceAnalysis AnalyzeSource(string source, HtmlDocumentLimits? limits = null, Uri? baseUri = null)
    {
        ArgumentNullException.ThrowIfNull(source);
        // A null limits argument gets fresh default limits, not this instance's Limits, because
        // the method is static.
        return HtmlSourceAnalyzer.Analyze(source, limits ?? new HtmlDocumentLimits());
    }

    /// <summary>
    /// Parses the source into a DOM for the visual projection, after the limits are checked on the
    /// lexical stream. The caller owns and disposes the snapshot's document.
    /// </summary>
    public HtmlDocumentProjectionSnapshot CreateProjectionSnapshot(string source, string? documentPath = null, long generation = 0)
    {
        ArgumentNullException.ThrowIfNull(source);
        // This is checked on the raw character count first, so an oversized source is refused
        // before any analysis or parsing work.
        if (source.Length > Limits.MaxDomCharacters)
            throw new HtmlProjectionLimitException(
                $"This HTML source has {source.Length:N0} characters, above the {Limits.MaxDomCharacters:N0}-character " +
                "visual projection limit. Source mode remains fully available.");

        HtmlSourceAnalysis analysis = AnalyzeSource(source, Limits);
        // The limits are checked here on the lexical stream, before the parser builds any nodes.
        HtmlSourceAnalyzer.ValidateProjectionPreflight(source, analysis.SourceMap, Limits);
        // No source references are kept on the nodes. Positions come from the analyzer's source
        // map, which the snapshot carries alongside the document.
        var parser = new HtmlParser(new HtmlParserOptions
        {
            IsEmbedded = false,
            IsKeepingSourceReferences = false,
            IsStrictMode = false
        });
        var document = parser.ParseDocument(source);
        // No snapshot is built past this limit, so the parsed document is disposed here; otherwise
        // nothing would own it.
        if (document.All.Length > Limits.MaxDomNodes)
        {
            document.Dispose();
            throw new HtmlProjectionLimitException(
                $"The HTML document has more than {Limits.MaxDomNodes:N0} DOM nodes. Source mode remains fully available.");
        }

        // A blank path gives no document URI. Otherwise the path is made absolute, because a file
        // Uri needs an absolute path.
        Uri? documentUri = string.IsNullOrWhiteSpace(documentPath) ? null : new Uri(Path.GetFullPath(documentPath));
        return new HtmlDocumentProjectionSnapshot(source, documentUri, document, analysis.SourceMap, analysis.Diagnostics, generation);
    }

    public Task<HtmlDocumentProjectionSnapshot> CreateProjectionSnapshotAsync(
        string source,
        string? documentPath,
        long generation,
        CancellationToken cancellationToken = default)
        => Task.Run(() =>
        {
            // The token is checked again inside the worker, so a cancellation between scheduling
            // and start is honoured. Once parsing begins, it runs to completion.
            cancellationToken.ThrowIfCancellationRequested();
            return CreateProjectionSnapshot(source, documentPath, generation);
        }, cancellationToken);

    /// <summary>
    /// Writes the snapshot's source through a temporary file in the destination folder. An
    /// unchanged source keeps its original bytes. An edited source is encoded in the charset it
    /// declares, else in the opened encoding; text that encoding cannot hold, or a baseline that
    /// needed replacement characters, is refused unless the options allow UTF-8 with a byte-order
    /// mark. The written bytes must decode back to the same text.
    /// </summary>
    public async Task<HtmlDocumentSaveResult> SaveAsync(
        HtmlDocumentSaveSnapshot snapshot,
        string path,
        HtmlDocumentSaveOptions options)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        ArgumentNullException.ThrowIfNull(options);
        string destination = Path.GetFullPath(path);
        // Paths are compared case-insensitively after normalisation. Saving to the opened file
        // under a different letter case still counts as the same source and gets the conflict
        // check.
        bool sameSource = snapshot.SourcePath is not null &&
            string.Equals(Path.GetFullPath(snapshot.SourcePath), destination, StringComparison.OrdinalIgnoreCase);

        // These are the destination bytes as they are now, or null when no file exists. They are
        // kept to detect any change between this read and the final replace.
        byte[]? before = await ReadExistingAsync(destination).ConfigureAwait(false);
        // The file must still hold the bytes it was opened from; an external edit is kept.
        if (sameSource && (before is null ||
            !CryptographicOperations.FixedTimeEquals(SHA256.HashData(before), snapshot.GetBaselineSha256())))
            throw new HtmlSourceConflictException("The HTML file changed outside CalleVia. The external revision was preserved.");
        // A read-only destination is refused before any encoding work or temporary file.
        ThrowIfReadOnly(destination);

        bool lossy = false;
        byte[] bytes;
        // An unchanged source reuses the opened bytes exactly, including any byte-order mark and
        // the original line endings.
        if (!snapshot.IsSourceChanged)
        {
            bytes = snapshot.GetBaselineBytes();
        }
        else
        {
            // Without AllowLossyUtf8Conversion, the encoding exception propagates and nothing is
            // written.
            try
            {
                bytes = Encode(snapshot);
            }
            catch (HtmlEncodingException) when (options.AllowLossyUtf8Conversion)
            {
                // The byte-order mark outranks any meta charset, so the file reopens as UTF-8.
                bytes = [.. Encoding.UTF8.GetPreamble(), .. Encoding.UTF8.GetBytes(snapshot.SourceToSave)];
                lossy = true;
            }
        }

        // The bytes are decoded exactly as a reopen would decode them, including detection, so any
        // mismatch stops the save before a file is touched. For example, an edited charset
        // declaration that makes detection pick a different encoding is caught here. Decode also
        // enforces MaxSourceCharacters, so a source over that limit throws here as well.
        if (Decode(destination, null, bytes).Source != snapshot.SourceToSave)
            throw new HtmlEncodingException("The encoded HTML would not reopen as the edited text. The file was not written.");

        // Saving an unchanged document onto its own file writes nothing. The result is rebuilt
        // from the same bytes with the file's current write time, and published is false.
        if (sameSource && !snapshot.IsSourceChanged)
        {
            var unchanged = Decode(destination, File.GetLastWriteTimeUtc(destination), bytes);
            return new HtmlDocumentSaveResult(snapshot.WorkspaceId, unchanged, preservedOriginalBytes: true, published: false);
        }

        string directory = Path.GetDirectoryName(destination)
            ?? throw new InvalidOperationException("The selected HTML path has no parent directory.");
        // The temporary name starts with a dot and includes a GUID, so parallel saves cannot
        // collide. It sits in the destination folder, so the final move or replace stays on one
        // volume.
        string temporaryPath = Path.Combine(directory, $".{Path.GetFileName(destination)}.{Guid.NewGuid():N}.tmp");
        try
        {
            await File.WriteAllBytesAsync(temporaryPath, bytes).ConfigureAwait(false);
            // The destination is checked again just before it is replaced.
            byte[]? current = await ReadExistingAsync(destination).ConfigureAwait(false);
            // Both the presence of the file and its content must match the earlier read. A file
            // created, deleted or edited since then stops the save and leaves the destination
            // untouched.
            if ((current is null) != (before is null) || (current is not null && !current.AsSpan().SequenceEqual(before)))
                throw new HtmlDestinationConflictException("The HTML destination changed while it was being saved. It was not overwritten.");
            ThrowIfReadOnly(destination);
            // File.Move is used when there is no file yet, because File.Replace needs an existing
            // destination. The null backup argument means no copy of the old file is kept.
            if (current is null)
                File.Move(temporaryPath, destination);
            else
                File.Replace(temporaryPath, destination, null, ignoreMetadataErrors: true);
        }
        finally
        {
            // File.Delete does nothing when the file is absent, so after a successful move or
            // replace this only removes a temporary file left behind when the try block failed.
            File.Delete(temporaryPath);
        }

        // The result is decoded from the bytes actually written, so the workspace's new baseline
        // hash matches the file on disk.
        var saved = Decode(destination, File.GetLastWriteTimeUtc(destination), bytes);
        return new HtmlDocumentSaveResult(
            snapshot.WorkspaceId, saved, preservedOriginalBytes: !snapshot.IsSourceChanged, published: true, usedExplicitLossyConversion: lossy);
    }

    private byte[] Encode(HtmlDocumentSaveSnapshot snapshot)
    {
        HtmlSourceEncoding baseline = snapshot.Encoding;
        // Re-encoding would write replacement characters in place of the original bytes. An edited
        // document whose baseline needed replacement therefore always takes the refusal path, or
        // the UTF-8 fallback when that is allowed.
        if (snapshot.BaselineHadDecodingReplacement)
            throw new HtmlEncodingException(
                $"The original file was not valid {baseline.WebName}; saving would replace its undecodable bytes.");

        // A byte-order mark decides the encoding; otherwise an edited charset declaration does.
        int codePage = baseline.CodePage;
        // Example: a file opened as UTF-8 without a mark, whose edited source now declares <meta
        // charset="iso-8859-1">, is written in that code page. With a byte-order mark the
        // declaration is ignored, and an unknown label leaves the opened code page in place.
        if (!baseline.HasByteOrderMark &&
            FindDeclaredCharset(Prefix(snapshot.SourceToSave)) is { Encoding: { } declared })
            codePage = declared.CodePage;
        // The exception fallbacks make an unrepresentable character throw instead of silently
        // becoming a substitute character.
        Encoding encoding = Encoding.GetEncoding(codePage, EncoderFallback.ExceptionFallback, DecoderFallback.ExceptionFallback);
        try
        {
            // A file opened with a byte-order mark is written with the same mark; a file opened
            // without one gets none.
            byte[] preamble = baseline.HasByteOrderMark && codePage == baseline.CodePage ? encoding.GetPreamble() : [];
            return [.. preamble, .. encoding.GetBytes(snapshot.SourceToSave)];
        }
        catch (EncoderFallbackException exception)
        {
            throw new HtmlEncodingException(
                $"The edited HTML contains characters that {encoding.WebName} cannot store.", exception);
        }
    }

    /// <summary>
    /// The charset search covers only the first CharsetScanBytes characters of the edited text,
    /// mirroring the byte window used on open.
    /// </summary>
    private string Prefix(string source) => source[..Math.Min(source.Length, Limits.CharsetScanBytes)];

    private HtmlDocumentOpenResult Decode(string? path, DateTime? lastWriteTimeUtc, byte[] bytes)
    {
        (Encoding encoding, HtmlSourceEncoding observed) = DetectEncoding(bytes);
        // Decoding starts after the byte-order mark, so the mark never appears in the source text.
        int offset = observed.ByteOrderMarkLength;
        List<HtmlParseDiagnostic> replacementDiagnostics = [];
        string source;
        try
        {
            // The strict pass throws on any invalid byte sequence. Only then is the lenient
            // decoding used.
            source = Encoding.GetEncoding(encoding.CodePage, EncoderFallback.ExceptionFallback, DecoderFallback.ExceptionFallback)
                .GetString(bytes, offset, bytes.Length - offset);
        }
        catch (DecoderFallbackException)
        {
            // The detected Encoding keeps its default replacement fallback, so invalid bytes
            // become U+FFFD. The warning span points at the start of the document, not at the bad
            // bytes.
            source = encoding.GetString(bytes, offset, bytes.Length - offset);
            replacementDiagnostics.Add(new HtmlParseDiagnostic(
                "HTML_ENCODING_REPLACEMENT",
                $"Some bytes are not valid {observed.WebName} and were shown as replacement characters.",
                HtmlParseDiagnosticSeverity.Warning,
                new HtmlSourceSpan(0, 0, 1, 1)));
        }

        // This limit counts decoded characters and is separate from the byte limit in OpenAsync.
        // It also applies to untitled pages and to save round trips.
        if (source.Length > Limits.MaxSourceCharacters)
            throw new InvalidDataException(
                $"The HTML source exceeds the {Limits.MaxSourceCharacters:N0}-character editing safety limit.");
        HtmlSourceAnalysis analysis = AnalyzeSource(source, Limits);
        // The hash covers the whole byte array, mark included. SaveAsync later compares the file
        // on disk against this baseline hash.
        return new HtmlDocumentOpenResult(path, lastWriteTimeUtc, bytes, SHA256.HashData(bytes), source, observed,
            analysis.Newlines, analysis.SourceMap, replacementDiagnostics.Concat(analysis.Diagnostics));
    }

    /// <summary>
    /// Byte-order mark, then a NUL pattern of unmarked UTF-16, then a meta declaration within the
    /// first CharsetScanBytes bytes, then strict UTF-8, then Windows-1252.
    /// </summary>
    private (Encoding Encoding, HtmlSourceEncoding Observed) DetectEncoding(byte[] bytes)
    {
        ReadOnlySpan<byte> span = bytes;
        // Byte-order marks are checked first and override any meta declaration.
        if (span is [0xEF, 0xBB, 0xBF, ..])
            return Observed(Encoding.UTF8, 3, HtmlEncodingDeclarationKind.ByteOrderMark, string.Empty);
        if (span is [0xFF, 0xFE, ..])
            return Observed(Encoding.Unicode, 2, HtmlEncodingDeclarationKind.ByteOrderMark, string.Empty);
        if (span is [0xFE, 0xFF, ..])
            return Observed(Encoding.BigEndianUnicode, 2, HtmlEncodingDeclarationKind.ByteOrderMark, string.Empty);
        // Without a mark, a '<' byte next to a zero byte is taken as UTF-16 markup: little-endian
        // when the zero follows, big-endian when it comes first.
        if (span is [(byte)'<', 0, ..])
            return Observed(Encoding.Unicode, 0, HtmlEncodingDeclarationKind.UnicodeHeuristic, string.Empty);
        if (span is [0, (byte)'<', ..])
            return Observed(Encoding.BigEndianUnicode, 0, HtmlEncodingDeclarationKind.UnicodeHeuristic, string.Empty);

        // Latin-1 maps each byte to exactly one character, so the regular expressions can scan
        // ASCII markup in the raw bytes whatever the real encoding is.
        string prefix = Encoding.Latin1.GetString(bytes, 0, Math.Min(bytes.Length, Limits.CharsetScanBytes));
        var declaration = FindDeclaredCharset(prefix);
        if (declaration is { Encoding: { } declared })
            return Observed(declared, 0, declaration.Value.Kind, declaration.Value.Label);

        // A declaration naming no known encoding is kept as its label; the bytes decide.
        string label = declaration?.Label ?? string.Empty;
        // With no usable declaration, bytes that are valid UTF-8 are read as UTF-8, and anything
        // else falls back to Windows-1252.
        return Utf8.IsValid(span)
            ? Observed(Encoding.UTF8, 0, HtmlEncodingDeclarationKind.Utf8Heuristic, label)
            : Observed(Encoding.GetEncoding(1252), 0, HtmlEncodingDeclarationKind.Windows1252Fallback, label);
    }

    /// <summary>
    /// The record keeps the detected encoding's web name and code page; the declared label is
    /// stored separately. A non-zero mark length sets HasByteOrderMark.
    /// </summary>
    private static (Encoding, HtmlSourceEncoding) Observed(Encoding encoding, int byteOrderMarkLength, HtmlEncodingDeclarationKind kind, string label)
        => (encoding, new HtmlSourceEncoding(encoding.WebName, encoding.CodePage, byteOrderMarkLength > 0, byteOrderMarkLength, kind, label));

    /// <summary>
    /// The first meta charset or content-type declaration outside comments. A declaration of
    /// UTF-16 or UTF-32 in single-byte markup means UTF-8.
    /// </summary>
    private static (HtmlEncodingDeclarationKind Kind, string Label, Encoding? Encoding)? FindDeclaredCharset(string prefix)
    {
        // Only the first meta tag with a usable charset counts; any later ones are ignored.
        foreach (Match meta in MetaPattern.Matches(CommentPattern.Replace(prefix, string.Empty)))
        {
            Match charset = CharsetAttributePattern.Match(meta.Value);
            var kind = HtmlEncodingDeclarationKind.MetaCharset;
            // A charset attribute takes precedence. The content-type form is consulted only when
            // the tag has none.
            if (!charset.Success && ContentTypePattern.IsMatch(meta.Value))
            {
                charset = ContentCharsetPattern.Match(meta.Value);
                kind = HtmlEncodingDeclarationKind.MetaHttpEquiv;
            }

            if (!charset.Success)
                continue;
            string label = charset.Groups[1].Value;
            Encoding? encoding;
            // An unknown label yields a null encoding rather than an error, so the caller keeps
            // the label but lets the bytes decide.
            try
            {
                encoding = Encoding.GetEncoding(label);
            }
            catch (ArgumentException)
            {
                encoding = null;
            }

            // The markup was just matched as single-byte ASCII, so the text cannot really be
            // UTF-16 or UTF-32, and such a declaration is taken as UTF-8.
            if (encoding is UnicodeEncoding or UTF32Encoding)
                encoding = Encoding.UTF8;
            return (kind, label, encoding);
        }

        return null;
    }

    /// <summary>
    /// Returns null for a missing file, so callers can tell absence apart from an empty file.
    /// </summary>
    private static async Task<byte[]?> ReadExistingAsync(string path) =>
        File.Exists(path) ? await File.ReadAllBytesAsync(path).ConfigureAwait(false) : null;

    private static void ThrowIfReadOnly(string path)
    {
        // A missing file is not treated as read-only, so saving to a new destination passes this
        // check.
        if (File.Exists(path) && (File.GetAttributes(path) & FileAttributes.ReadOnly) != 0)
            throw new HtmlReadOnlySourceException("The HTML file is read-only. It was not changed.");
    }
}
