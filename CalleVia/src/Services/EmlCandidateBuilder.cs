/*
 * Produces a candidate EML byte array by patching the snapshot's baseline source bytes in place
 * rather than reserializing the whole message. BuildCore validates the state transition and any
 * unsigned-copy consent. It then collects ByteEdit records: stripped transport-authentication
 * headers, replaced or inserted top-level headers, and replaced text bodies along with any
 * Content-Type or Content-Transfer-Encoding header rewrites those bodies need. ApplyEdits splices
 * the sorted, non-overlapping edits into the source under the size limit. VerifyUntouchedParts
 * then confirms that each MIME part no edit touched still holds its exact original bytes at its
 * shifted position.
 */
using System.Text;
using MimeKit;
using MimeKit.Utils;
using CalleVia.Models;

namespace CalleVia.Services;

public sealed class EmlCandidateBuilder
{
    /// <summary>
    /// Shared by transition validation, header canonicalization, the body byte budget and the
    /// output size cap.
    /// </summary>
    private readonly EmlDocumentLimits _limits;

    /// <summary>
    /// A null argument falls back to default limits, and Validate runs once here, so each later
    /// build relies on already-checked limits.
    /// </summary>
    public EmlCandidateBuilder(EmlDocumentLimits? limits = null)
    {
        _limits = limits ?? new EmlDocumentLimits();
        _limits.Validate();
    }

    /// <summary>
    /// Unlike BuildPreview, this path enforces unsigned-copy consent, matching it against
    /// destinationPath.
    /// </summary>
    public EmlCandidateDocument Build(
        EmailDocumentSaveSnapshot snapshot,
        string? destinationPath = null,
        EmlSaveOptions? options = null)
        => BuildCore(snapshot, destinationPath, options, allowUnconsentedPreview: false);

    /// <summary>
    /// Skips the consent check and has no destination, but still strips authentication headers and
    /// records the diagnostic with preview wording.
    /// </summary>
    public EmlCandidateDocument BuildPreview(EmailDocumentSaveSnapshot snapshot)
        => BuildCore(snapshot, null, null, allowUnconsentedPreview: true);

    private EmlCandidateDocument BuildCore(
        EmailDocumentSaveSnapshot snapshot,
        string? destinationPath,
        EmlSaveOptions? options,
        bool allowUnconsentedPreview)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        options ??= new EmlSaveOptions();
        // Transition validation runs before the refusal and consent checks, so an invalid
        // transition throws even for a refused message.
        EmailMutationValidator.ValidateTransition(
            snapshot.BaselineState,
            snapshot.State,
            snapshot.Capabilities,
            _limits);
        // Only dirty snapshots are refused here; a clean snapshot of a refused message falls
        // through.
        if (snapshot.IsDirty && snapshot.Capabilities.SaveDisposition == EmailSaveDisposition.Refused)
            throw new EmlMutationNotSupportedException(
                snapshot.Capabilities.ReasonCode ?? "EmailMutationRefused",
                snapshot.Capabilities.Message ?? "This message cannot be edited safely.");
        // Unsigned-copy mode applies only when the snapshot is dirty and the capabilities demand
        // consent, so a clean snapshot keeps its authentication headers.
        var unsignedCopy = snapshot.IsDirty &&
                           snapshot.Capabilities.RequiresUnsignedCopyConsent;
        // Outside preview, the consent must name the same working copy id, the same fingerprint
        // and the same full destination path. A blank path, a missing consent or any mismatch
        // throws before any source bytes are read.
        if (unsignedCopy && !allowUnconsentedPreview &&
            (string.IsNullOrWhiteSpace(destinationPath) ||
             options.UnsignedCopyConsent is null ||
             !ConsentMatches(options.UnsignedCopyConsent, snapshot.WorkingCopyId,
                 snapshot.StateFingerprint, destinationPath!)))
        {
            throw new EmlValidationException(
                "UnsignedCopyConsentRequired",
                "Saving this edit requires one-shot authorization for this exact unsigned copy and destination.");
        }

        // Every offset in the graph points into this array, so each ByteEdit is expressed in
        // source coordinates.
        var source = snapshot.BaselineDocument.GetSourceBytes();
        var graph = snapshot.BaselineDocument.Graph;
        // Chosen once for all generated text: a single CRLF anywhere in the source makes every
        // generated line CRLF, otherwise LF.
        var newline = DetectNewline(source);
        var edits = new List<ByteEdit>();
        var diagnostics = new List<EmailSaveDiagnostic>();
        var changedHeaders = new Dictionary<EmailMutableHeader, string?>();
        var changedPartIds = new HashSet<string>(StringComparer.Ordinal);

        if (unsignedCopy)
        {
            // Each matching header becomes an edit with an empty replacement over its source span,
            // which deletes it. The checked cast throws OverflowException if an offset exceeds int
            // range.
            foreach (var header in graph.Headers.Where(static header =>
                         EmailEditCapabilityClassifier.IsTransportAuthenticationHeader(header.Name)))
                edits.Add(new ByteEdit(checked((int)header.SourceOffset), header.SourceLength,
                    Array.Empty<byte>(), "strip " + header.Name));
            diagnostics.Add(new EmailSaveDiagnostic(
                "TransportAuthenticationRemoved",
                allowUnconsentedPreview
                    ? "Raw preview shows the would-be unsigned copy with stale DKIM, ARC, SPF, and authentication-result headers removed; publishing still requires explicit consent."
                    : "Stale DKIM, ARC, SPF, and authentication-result headers were removed from the explicitly authorized unsigned copy."));
        }

        // Each mutable field is compared ordinally between baseline and current state, and
        // unchanged fields add neither an edit nor a changedHeaders entry.
        foreach (var field in Enum.GetValues<EmailMutableHeader>())
        {
            var baseline = GetHeader(snapshot.BaselineState, field);
            var value = GetHeader(snapshot.State, field);
            if (string.Equals(baseline, value, StringComparison.Ordinal))
                continue;
            var name = EmailEditCapabilityClassifier.HeaderName(field);
            // Names match case-insensitively. More than one occurrence leaves no single span to
            // replace, so the build fails rather than pick one.
            var matches = graph.Headers.Where(h => h.Name.Equals(name, StringComparison.OrdinalIgnoreCase)).ToArray();
            if (matches.Length > 1)
                throw new EmlFidelityException("The mutable " + name + " header became ambiguous after capability classification.");
            var canonical = CanonicalizeHeaderValue(field, value, _limits);
            // A blank value is recorded as null and deletes the existing header. When no header
            // exists, a blank value adds nothing.
            changedHeaders[field] = string.IsNullOrWhiteSpace(value) ? null : canonical;
            if (matches.Length == 1)
                edits.Add(new ByteEdit(checked((int)matches[0].SourceOffset), matches[0].SourceLength,
                    string.IsNullOrWhiteSpace(value) ? Array.Empty<byte>() : EncodeHeader(name, canonical, newline), "replace " + name));
            else if (!string.IsNullOrWhiteSpace(value))
                edits.Add(new ByteEdit(FindTopHeaderInsertionOffset(graph), 0, EncodeHeader(name, canonical, newline), "insert " + name));
        }

        // Plain text is handled before HTML, and each adds edits only when its own text changed.
        AddBodyEdit(EmailBodyKind.PlainText, snapshot.BaselineState.PlainTextBody,
            snapshot.State.PlainTextBody, graph, source, newline, edits, diagnostics, changedPartIds);
        AddBodyEdit(EmailBodyKind.Html, snapshot.BaselineState.HtmlBody, snapshot.State.HtmlBody,
            graph, source, newline, edits, diagnostics, changedPartIds);
        var output = ApplyEdits(source, edits, _limits.MaxSourceBytes);
        VerifyUntouchedParts(source, output, graph, edits, changedPartIds);
        return new EmlCandidateDocument(output, diagnostics, changedHeaders, unsignedCopy, changedPartIds);
    }

    /// <summary>
    /// Replaces one text body leaf. It keeps the declared charset when possible and chooses the
    /// weakest transfer encoding that stays line-safe and boundary-safe, adding header edits when
    /// either choice departs from what the part declares.
    /// </summary>
    private void AddBodyEdit(EmailBodyKind kind, string? baselineText, string? currentText,
        EmailDocumentGraph graph, byte[] source, string newline, ICollection<ByteEdit> edits,
        ICollection<EmailSaveDiagnostic> diagnostics, ISet<string> changedPartIds)
    {
        if (string.Equals(baselineText, currentText, StringComparison.Ordinal))
            return;
        var body = kind == EmailBodyKind.PlainText ? graph.PlainTextBody : graph.HtmlBody;
        // Removing a body (current text null) or a body the graph can no longer locate is not
        // supported and throws.
        if (body is null || currentText is null)
            throw new EmlFidelityException("A changed body no longer maps to its selected MIME alternative.");
        var part = graph.Parts.SingleOrDefault(item => item.PartId == body.PartId)
            ?? throw new EmlFidelityException("A changed body no longer maps to one exact MIME leaf.");
        // The declared charset is kept only if .NET resolves it and it encodes every character of
        // the new text under exception fallback. Otherwise the body becomes BOM-less UTF-8, and
        // charsetUpgraded triggers the Content-Type rewrite below.
        var charset = string.IsNullOrWhiteSpace(part.Charset) ? null : part.Charset;
        var charsetUpgraded = false;
        if (charset is null || !TryGetStrictEncoding(charset, out var encoding))
        {
            encoding = new UTF8Encoding(false, true);
            charsetUpgraded = true;
        }
        else
        {
            try { encoding.GetByteCount(currentText); }
            catch (EncoderFallbackException)
            {
                encoding = new UTF8Encoding(false, true);
                charsetUpgraded = true;
            }
        }

        // An unrecognized declared token parses to Default and is treated as 7bit.
        var original = ParseTransferEncoding(part.ContentTransferEncoding);
        var selected = original == ContentEncoding.Default ? ContentEncoding.SevenBit : original;
        var encoded = encoding.GetBytes(currentText);
        // The budget is measured on charset bytes before any transfer encoding inflates them.
        if (encoded.Length > _limits.MaxDecodedTextPartBytes)
            throw new EmlValidationException(
                "BodyByteBudgetExceeded",
                $"The edited {kind} body exceeds the bounded decoded-byte authoring limit in its retained charset.");
        // 7bit cannot carry high bytes, NUL or lines over 998 octets, and 8bit or binary cannot
        // carry NUL, so these cases switch to base64. For example, "café" in UTF-8 contains 0xC3
        // 0xA9, so a 7bit part becomes base64. Quoted-printable and base64 are kept as declared.
        if (selected == ContentEncoding.SevenBit && (encoded.Any(static value => value >= 128 || value == 0) || HasOverlongLine(encoded)))
            selected = ContentEncoding.Base64;
        else if ((selected is ContentEncoding.EightBit or ContentEncoding.Binary) && encoded.Any(static value => value == 0))
            selected = ContentEncoding.Base64;

        var replacement = SerializeTextBody(part.MediaSubtype, currentText, encoding, selected, newline);
        // A second check runs on the serialized bytes. A line still over the limit, or text that
        // would read as an ancestor's boundary delimiter, forces a base64 retry, whose alphabet
        // contains no hyphen.
        if (selected != ContentEncoding.Base64 && (HasOverlongLine(replacement) ||
            CollidesWithAncestorBoundary(replacement, part, graph, newline)))
        {
            selected = ContentEncoding.Base64;
            replacement = SerializeTextBody(part.MediaSubtype, currentText, encoding, selected, newline);
        }
        // The edit covers only the body span. The part's headers change only through the separate,
        // non-overlapping header edits below.
        edits.Add(new ByteEdit(checked((int)part.RawReference.BodyOffset),
            part.RawReference.BodyLength, replacement, $"replace {kind} body"));
        changedPartIds.Add(part.PartId);
        if (charsetUpgraded)
        {
            ReplaceOrInsertPartHeader(part, "Content-Type", BuildContentTypeValue(part, encoding.WebName), newline, edits);
            diagnostics.Add(new EmailSaveDiagnostic(
                "BodyCharsetUpgradedToUtf8",
                $"The edited {kind} body could not retain its declared charset and was encoded as UTF-8.",
                part.PartId));
        }
        // The header is rewritten only when the encoding really differs from the declaration. An
        // absent or unknown declaration already means 7bit, so Default→SevenBit writes nothing,
        // while Default→Base64 inserts a header.
        if (selected != original && (original != ContentEncoding.Default || selected != ContentEncoding.SevenBit))
        {
            ReplaceOrInsertPartHeader(part, "Content-Transfer-Encoding", TransferEncodingToken(selected), newline, edits);
            diagnostics.Add(new EmailSaveDiagnostic(
                "BodyTransferEncodingUpgraded",
                $"The edited {kind} body was encoded as {TransferEncodingToken(selected)} to preserve MIME boundary safety.",
                part.PartId));
        }
    }

    /// <summary>
    /// MimeKit writes a standalone TextPart with its own headers, and only the bytes after the
    /// first blank line are kept as the body. EnsureNewLine makes the body end with a newline.
    /// </summary>
    private static byte[] SerializeTextBody(string subtype, string text, Encoding encoding,
        ContentEncoding transferEncoding, string newline)
    {
        var entity = new TextPart(subtype);
        entity.SetText(encoding, text);
        entity.ContentTransferEncoding = transferEncoding;
        var options = FormatOptions.Default.Clone();
        options.NewLineFormat = newline == "\n" ? NewLineFormat.Unix : NewLineFormat.Dos;
        options.EnsureNewLine = true;
        using var stream = new MemoryStream();
        entity.WriteTo(options, stream);
        var bytes = stream.ToArray();
        var marker = Encoding.ASCII.GetBytes(newline + newline);
        var offset = IndexOf(bytes, marker);
        if (offset < 0) throw new EmlFidelityException("MimeKit did not serialize a bounded text entity envelope.");
        return bytes.AsSpan(offset + marker.Length).ToArray();
    }

    /// <summary>
    /// Fails on duplicate headers rather than pick one, and otherwise replaces the single existing
    /// header or inserts a new one.
    /// </summary>
    private static void ReplaceOrInsertPartHeader(EmailMimePart part, string name, string value,
        string newline, ICollection<ByteEdit> edits)
    {
        var matches = part.Headers.Where(header => header.Name.Equals(name, StringComparison.OrdinalIgnoreCase)).ToArray();
        if (matches.Length > 1) throw new EmlFidelityException("The selected body has duplicate " + name + " headers.");
        var replacement = EncodeHeader(name, value, newline);
        if (matches.Length == 1)
        {
            edits.Add(new ByteEdit(checked((int)matches[0].SourceOffset), matches[0].SourceLength, replacement, "replace " + name));
            return;
        }
        // Inserts after the end of the part's last header. For a part with no headers, the new
        // header goes just before the blank separator line, but never before HeaderOffset. For
        // example, HeaderOffset 100 and BodyOffset 102 with CRLF give 100.
        var insertion = part.Headers.Count > 0
            ? checked((int)part.Headers.Max(header => checked(header.SourceOffset + header.SourceLength)))
            : checked((int)Math.Max(part.RawReference.HeaderOffset, part.RawReference.BodyOffset - newline.Length));
        edits.Add(new ByteEdit(insertion, 0, replacement, "insert " + name));
    }

    /// <summary>
    /// Reparses the existing Content-Type so that its other parameters survive and only charset
    /// changes. A missing or unparsable value falls back to the bare media type. Any leading
    /// "Content-Type:" is stripped because EncodeHeader adds the name itself.
    /// </summary>
    private static string BuildContentTypeValue(EmailMimePart part, string charset)
    {
        var source = part.Headers.FirstOrDefault(item => item.Name.Equals("Content-Type", StringComparison.OrdinalIgnoreCase));
        ContentType type;
        try { type = source is null ? new ContentType(part.MediaType, part.MediaSubtype) : ContentType.Parse(source.DecodedValue); }
        catch (ParseException) { type = new ContentType(part.MediaType, part.MediaSubtype); }
        type.Charset = charset;
        var formatted = type.ToString(Encoding.UTF8, true);
        var colon = formatted.IndexOf(':');
        if (colon >= 0 && formatted[..colon].Trim().Equals("Content-Type", StringComparison.OrdinalIgnoreCase))
            formatted = formatted[(colon + 1)..];
        return formatted.Trim();
    }

    /// <summary>
    /// Validation runs first, and Subject is returned verbatim. Address headers are parsed strictly
    /// with the group-depth limit, so the written value is MimeKit's rendering of the parsed list
    /// rather than the typed text.
    /// </summary>
    private static string CanonicalizeHeaderValue(EmailMutableHeader header, string value, EmlDocumentLimits limits)
    {
        EmailMutationValidator.ValidateHeaderValue(header, value, limits);
        if (string.IsNullOrWhiteSpace(value)) return string.Empty;
        if (header == EmailMutableHeader.Subject) return value;
        var parserOptions = new ParserOptions
        {
            AddressParserComplianceMode = RfcComplianceMode.Strict,
            MaxAddressGroupDepth = limits.MaxAddressGroupDepth,
        };
        return InternetAddressList.Parse(parserOptions, value).ToString(FormatOptions.Default, true);
    }

    /// <summary>
    /// MimeKit encodes the value as UTF-8 and folds it. The Latin1 round trip maps one char to one
    /// byte, so the raw bytes survive while line endings are normalized to the document's style and
    /// a trailing newline is guaranteed.
    /// </summary>
    private static byte[] EncodeHeader(string name, string value, string newline)
    {
        var header = new Header(Encoding.UTF8, name, value);
        var raw = Encoding.Latin1.GetString(header.RawField.Concat(new[] { (byte)':' }).Concat(header.RawValue).ToArray());
        var normalized = raw.Replace("\r\n", "\n", StringComparison.Ordinal).Replace('\r', '\n');
        if (newline == "\r\n") normalized = normalized.Replace("\n", "\r\n", StringComparison.Ordinal);
        if (!normalized.EndsWith(newline, StringComparison.Ordinal)) normalized += newline;
        var bytes = Encoding.Latin1.GetBytes(normalized);
        ValidateGeneratedPhysicalLines(bytes);
        return bytes;
    }

    /// <summary>
    /// Inserts at the end of the furthest top-level header, or at offset 0 when the graph has no
    /// headers.
    /// </summary>
    private static int FindTopHeaderInsertionOffset(EmailDocumentGraph graph)
        => graph.Headers.Count == 0 ? 0 : checked((int)graph.Headers.Max(header => checked(header.SourceOffset + header.SourceLength)));

    /// <summary>
    /// Edits are sorted by offset, with zero-length insertions placed before replacements at the
    /// same offset, so both pass the overlap check. Each edit must start at or after the previous
    /// edit's end. For example, an insert at 40 followed by a replacement of 40..60 is accepted,
    /// but 40..60 followed by 50..55 throws.
    /// </summary>
    private static byte[] ApplyEdits(byte[] source, IReadOnlyCollection<ByteEdit> edits, int maxBytes)
    {
        if (edits.Count == 0) return (byte[])source.Clone();
        var ordered = edits.OrderBy(edit => edit.Offset).ThenBy(edit => edit.Length == 0 ? 0 : 1).ToArray();
        var previous = 0;
        long outputLength = source.Length;
        foreach (var edit in ordered)
        {
            if (edit.Offset < previous || edit.Offset < 0 || edit.Length < 0 ||
                edit.Offset > source.Length || edit.Length > source.Length - edit.Offset)
                throw new EmlFidelityException("Overlapping or invalid byte patch: " + edit.Description + ".");
            previous = edit.Offset + edit.Length;
            outputLength = checked(outputLength - edit.Length +
                                   unchecked(edit.Replacement.Length));
        }
        // The final length is computed and checked against the limit before any output buffer is
        // allocated.
        if (outputLength > maxBytes)
            throw new EmlDocumentLimitException(
                "MaxSourceBytes",
                "The authored EML candidate exceeds the source safety limit.");

        using var output = new MemoryStream(checked((int)outputLength));
        previous = 0;
        // The second pass copies the untouched gap before each edit, then the edit's replacement,
        // and finally the source tail.
        foreach (var edit in ordered)
        {
            output.Write(source, previous, edit.Offset - previous);
            output.Write(edit.Replacement);
            previous = edit.Offset + edit.Length;
        }
        output.Write(source, previous, source.Length - previous);
        return output.ToArray();
    }

    /// <summary>
    /// Skips parts listed as changed or overlapped by any edit. Each remaining part must reappear
    /// byte-for-byte, shifted by the net size change of edits before it; for example, replacing 5
    /// bytes at offset 10 with 8 bytes moves a part at 50 to 53.
    /// </summary>
    private static void VerifyUntouchedParts(byte[] source, byte[] output, EmailDocumentGraph graph,
        IReadOnlyCollection<ByteEdit> edits, IReadOnlySet<string> changedPartIds)
    {
        foreach (var part in graph.Parts)
        {
            var spanStart = checked((int)part.RawReference.SourceOffset);
            var spanLength = part.RawReference.SourceLength;
            if (changedPartIds.Contains(part.PartId) || edits.Any(edit => Intersects(edit, spanStart, spanLength)))
                continue;
            var destinationStart = checked(spanStart + edits.Where(edit => edit.Offset < spanStart)
                .Sum(edit => checked(edit.Replacement.Length - edit.Length)));
            if (destinationStart < 0 || destinationStart + spanLength > output.Length ||
                !source.AsSpan(spanStart, spanLength).SequenceEqual(output.AsSpan(destinationStart, spanLength)))
                throw new EmlFidelityException("Untouched MIME part " + part.PartId + " did not retain its exact source bytes.");
        }
    }

    /// <summary>
    /// An insertion counts only inside [start, end), so one at the span's end does not intersect. A
    /// replacement counts on any byte overlap.
    /// </summary>
    private static bool Intersects(ByteEdit edit, int spanStart, int spanLength)
    {
        var end = spanStart + spanLength;
        return edit.Length == 0
            ? edit.Offset >= spanStart && edit.Offset < end
            : edit.Offset < end && edit.Offset + edit.Length > spanStart;
    }

    /// <summary>
    /// Walks the parent chain until an id is missing from the graph. An ancestor Content-Type that
    /// fails to parse counts as a collision, so the caller falls back to base64.
    /// </summary>
    private static bool CollidesWithAncestorBoundary(byte[] encodedBody, EmailMimePart part,
        EmailDocumentGraph graph, string newline)
    {
        var parts = graph.Parts.ToDictionary(item => item.PartId, StringComparer.Ordinal);
        var ancestorId = part.ParentPartId;
        while (ancestorId is not null && parts.TryGetValue(ancestorId, out var ancestor))
        {
            var contentType = ancestor.Headers.FirstOrDefault(header =>
                header.Name.Equals("Content-Type", StringComparison.OrdinalIgnoreCase));
            if (contentType is not null)
            {
                try
                {
                    var boundary = ContentType.Parse(contentType.DecodedValue).Boundary;
                    if (!string.IsNullOrWhiteSpace(boundary) && ContainsBoundaryDelimiter(
                            encodedBody, boundary, newline))
                        return true;
                }
                catch (ParseException)
                {
                    return true;
                }
            }
            ancestorId = ancestor.ParentPartId;
        }

        return false;
    }

    /// <summary>
    /// A delimiter counts at the very start of the body or right after a newline. For example,
    /// boundary "b1" matches "--b1" in either position.
    /// </summary>
    private static bool ContainsBoundaryDelimiter(byte[] body, string boundary, string newline)
    {
        var marker = Encoding.ASCII.GetBytes("--" + boundary);
        if (body.AsSpan().StartsWith(marker))
            return true;
        var markerAfterNewline = Encoding.ASCII.GetBytes(newline + "--" + boundary);
        return IndexOf(body, markerAfterNewline) >= 0;
    }

    /// <summary>
    /// Counts octets per line, ignoring CR and resetting on LF, and reports the 999th octet of any
    /// line.
    /// </summary>
    private static bool HasOverlongLine(byte[] bytes)
    {
        var length = 0;
        foreach (var value in bytes)
        {
            if (value == (byte)'\n') length = 0;
            else if (value != (byte)'\r' && ++length > 998) return true;
        }
        return false;
    }

    /// <summary>
    /// Uses the same counting as HasOverlongLine but throws. The final check covers a last line
    /// that has no trailing newline.
    /// </summary>
    private static void ValidateGeneratedPhysicalLines(ReadOnlySpan<byte> bytes)
    {
        var length = 0;
        foreach (var value in bytes)
        {
            if (value == (byte)'\n') { if (length > 998) throw new EmlValidationException("GeneratedHeaderLineTooLong", "An authored header could not be folded within the 998-octet RFC limit."); length = 0; }
            else if (value != (byte)'\r') length++;
        }
        if (length > 998) throw new EmlValidationException("GeneratedHeaderLineTooLong", "An authored header could not be folded within the 998-octet RFC limit.");
    }

    /// <summary>
    /// The token is trimmed, stripped of hyphens and lowercased, so "Quoted-Printable" and "7-bit"
    /// both match.
    /// </summary>
    private static ContentEncoding ParseTransferEncoding(string value)
        => value.Trim().Replace("-", string.Empty, StringComparison.Ordinal).ToLowerInvariant() switch
        {
            "7bit" or "sevenbit" => ContentEncoding.SevenBit,
            "8bit" or "eightbit" => ContentEncoding.EightBit,
            "binary" => ContentEncoding.Binary,
            "base64" => ContentEncoding.Base64,
            "quotedprintable" => ContentEncoding.QuotedPrintable,
            _ => ContentEncoding.Default,
        };

    /// <summary>
    /// Any encoding not listed, including SevenBit and Default, is written as "7bit".
    /// </summary>
    private static string TransferEncodingToken(ContentEncoding encoding) => encoding switch
    {
        ContentEncoding.Base64 => "base64",
        ContentEncoding.QuotedPrintable => "quoted-printable",
        ContentEncoding.EightBit => "8bit",
        ContentEncoding.Binary => "binary",
        _ => "7bit",
    };

    /// <summary>
    /// Rebuilds the resolved encoding with exception fallbacks, so an unencodable character throws
    /// during encoding instead of being silently replaced. An unknown charset name is caught and
    /// reported as false.
    /// </summary>
    private static bool TryGetStrictEncoding(string charset, out Encoding encoding)
    {
        try
        {
            var candidate = Encoding.GetEncoding(charset);
            encoding = Encoding.GetEncoding(candidate.CodePage,
                EncoderFallback.ExceptionFallback, DecoderFallback.ExceptionFallback);
            return true;
        }
        catch (ArgumentException)
        {
            encoding = null!;
            return false;
        }
    }

    private static string DetectNewline(ReadOnlySpan<byte> source)
        => source.IndexOf("\r\n"u8) < 0 ? "\n" : "\r\n";

    private static int IndexOf(ReadOnlySpan<byte> source, ReadOnlySpan<byte> value) => source.IndexOf(value);

    private static string? GetHeader(EmailDocumentWorkingCopyState state, EmailMutableHeader header) => header switch
    {
        EmailMutableHeader.Subject => state.Subject,
        EmailMutableHeader.From => state.From,
        EmailMutableHeader.To => state.To,
        EmailMutableHeader.Cc => state.Cc,
        EmailMutableHeader.Bcc => state.Bcc,
        EmailMutableHeader.ReplyTo => state.ReplyTo,
        _ => throw new ArgumentOutOfRangeException(nameof(header)),
    };

    /// <summary>
    /// Only the destination is passed through GetFullPath before a case-insensitive comparison, so
    /// the consent's stored path must already be full.
    /// </summary>
    private static bool ConsentMatches(EmlUnsignedCopyConsent consent, Guid workingCopyId,
        string fingerprint, string destinationPath)
        => consent.WorkingCopyId == workingCopyId &&
           string.Equals(consent.Fingerprint, fingerprint, StringComparison.Ordinal) &&
           string.Equals(consent.DestinationPath, System.IO.Path.GetFullPath(destinationPath),
               StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Length 0 means a pure insertion, and an empty Replacement means a deletion. Offset and
    /// Length are in source coordinates.
    /// </summary>
    private sealed record ByteEdit(int Offset, int Length, byte[] Replacement, string Description);
}
