/*
 * Decides, for an opened EML document, which mutable headers and body projections an editor may
 * change, and whether a save may overwrite the source, must go to a new path, or is refused.
 * Classify first looks for cryptographic content, either in the parsed security state or in
 * duplicate Content-Type fields that name a cryptographic type; if any is found, every header and
 * body is locked with one shared reason. Otherwise each mutable header is classified on its own,
 * then the plain-text and HTML bodies. The Visual HTML capability is derived from the HTML source
 * capability, so it can be editable only when HTML source editing is. Each locked result carries a
 * stable code and a readable message built through Locked.
 */
using System.Text;
using MimeKit;
using CalleVia.Models;

namespace CalleVia.Services;

/// <summary>Classifies exactly which persisted representations are safe to author or write.</summary>
public static class EmailEditCapabilityClassifier
{
    /// <summary>
    /// Every enum value gets classified, so a new EmailMutableHeader member also needs an arm in
    /// HeaderName, which throws for unknown values.
    /// </summary>
    private static readonly EmailMutableHeader[] MutableHeaders = Enum.GetValues<EmailMutableHeader>();
    /// <summary>
    /// These headers describe the exact content of a part. A case-insensitive match on the body
    /// leaf or on any of its ancestors locks that body, because an edit would leave the value
    /// stale.
    /// </summary>
    private static readonly HashSet<string> IntegrityHeaders = new(StringComparer.OrdinalIgnoreCase)
    {
        "Content-MD5", "Content-Digest", "Repr-Digest", "Content-Length", "Lines"
    };

    /// <summary>
    /// A null limits argument falls back to a default EmlDocumentLimits. Supplied and default
    /// limits are both validated before any classification runs.
    /// </summary>
    public static EmailEditCapabilities Classify(EmlDocumentOpenResult document, EmlDocumentLimits? limits = null)
    {
        ArgumentNullException.ThrowIfNull(document);
        var effectiveLimits = limits ?? new EmlDocumentLimits();
        effectiveLimits.Validate();
        EmailDocumentGraph graph = document.Graph;
        bool ambiguousCryptographic = HasAmbiguousCryptographicContentType(graph);
        bool refusedCrypto = HasRefusedCryptography(graph.Security) || ambiguousCryptographic;
        bool transportAuthentication = graph.Headers.Any(header => IsTransportAuthenticationHeader(header.Name));
        EmailHeaderField[] unsentHeaders = graph.Headers.Where(h => h.Name.Equals("X-Unsent", StringComparison.OrdinalIgnoreCase)).ToArray();
        // Only a single X-Unsent header whose trimmed value is exactly "1" marks an unsent draft.
        // Two X-Unsent headers, or a value such as "true", do not count.
        bool unsentDraft = unsentHeaders.Length == 1 && unsentHeaders[0].DecodedValue.Trim().Equals("1", StringComparison.Ordinal);
        // Precedence is: refused cryptography first, then transport-authentication headers, a
        // missing path or a read-only file, each of which forces SaveAsOnly. IsReadOnly returns
        // false for a path that does not exist, so such a path still gets NativeSave.
        EmailSaveDisposition save = refusedCrypto ? EmailSaveDisposition.Refused
            : transportAuthentication || document.SourcePath == null || IsReadOnly(document.SourcePath) ? EmailSaveDisposition.SaveAsOnly
            : EmailSaveDisposition.NativeSave;
        // The code and the message follow the same precedence as save, so they always describe the
        // same restriction. Both are null only for NativeSave.
        string? reasonCode = refusedCrypto ? ambiguousCryptographic ? "AmbiguousCryptographicContentType" : "CryptographicContainerLocked"
            : transportAuthentication ? "TransportAuthenticationRequiresUnsignedCopy"
            : document.SourcePath == null ? "PathlessDraftRequiresSaveAs"
            : save == EmailSaveDisposition.SaveAsOnly ? "ReadOnlySourceRequiresSaveAs" : null;
        string? reason = refusedCrypto ? ambiguousCryptographic
            ? "Duplicate Content-Type fields ambiguously advertise cryptographic MIME content; the message is preserved unchanged."
            : "Signed, encrypted, or unclassified cryptographic MIME content cannot be edited safely."
            : transportAuthentication ? "Transport authentication would become invalid. Save an explicitly authorized unsigned copy instead."
            : document.SourcePath == null ? "This draft has no source path and must be saved with Save As."
            : save == EmailSaveDisposition.SaveAsOnly ? "The source is read-only; edits can be saved to a different EML path."
            : null;
        // Under refused cryptography every header receives the same lock, without consulting the
        // header values at all.
        var headers = MutableHeaders.ToDictionary(
            header => header,
            header => refusedCrypto ? Locked(reasonCode, reason) : ClassifyHeader(graph, header, effectiveLimits, unsentDraft),
            EqualityComparer<EmailMutableHeader>.Default);
        EmailFieldCapability plain = refusedCrypto ? Locked(reasonCode, reason) : ClassifyBody(graph, EmailBodyKind.PlainText);
        EmailFieldCapability html = refusedCrypto ? Locked(reasonCode, reason) : ClassifyBody(graph, EmailBodyKind.Html);
        // HTML that passes the structural body checks must also pass the authoring policy.
        // HtmlBody is non-null here because ClassifyBody returns Editable only after finding a
        // body.
        if (html.CanEdit && !EmailHtmlAuthoringPolicy.IsSafe(graph.HtmlBody!.Text, out string? htmlSafetyReason))
            html = Locked("HtmlProjectionWouldBeLossy", htmlSafetyReason);
        // When HTML source editing is locked, Visual editing inherits that exact lock and its
        // reason.
        EmailFieldCapability visual = html.CanEdit ? ClassifyVisualHtml(graph.HtmlBody!.Text) : html;
        // The transport-authentication flag is reported as false under refused cryptography,
        // because the cryptographic lock supersedes it.
        return new EmailEditCapabilities(headers, plain, html, visual, save, transportAuthentication && !refusedCrypto,
            unsentDraft, reasonCode, reason);
    }

    /// <summary>
    /// Matches DKIM, DomainKeys, ARC-* and SPF/authentication-result headers, including any name
    /// that ends in "-DKIM-Signature" or "-Authentication-Results". The comparison is
    /// case-insensitive.
    /// </summary>
    internal static bool IsTransportAuthenticationHeader(string name) =>
        name.Equals("DKIM-Signature", StringComparison.OrdinalIgnoreCase)
        || name.EndsWith("-DKIM-Signature", StringComparison.OrdinalIgnoreCase)
        || name.Equals("DomainKey-Signature", StringComparison.OrdinalIgnoreCase)
        || name.StartsWith("ARC-", StringComparison.OrdinalIgnoreCase)
        || name.Equals("Authentication-Results", StringComparison.OrdinalIgnoreCase)
        || name.EndsWith("-Authentication-Results", StringComparison.OrdinalIgnoreCase)
        || name.Equals("Received-SPF", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The checks run in a fixed order: duplicates, absence, length, blank From in a draft, unsafe
    /// characters, then (except for Subject) strict address parsing, and finally the From mailbox
    /// shape.
    /// </summary>
    private static EmailFieldCapability ClassifyHeader(EmailDocumentGraph graph, EmailMutableHeader mutableHeader,
        EmlDocumentLimits limits, bool unsentDraft)
    {
        string name = HeaderName(mutableHeader);
        var headers = graph.Headers.Where(h => h.Name.Equals(name, StringComparison.OrdinalIgnoreCase)).ToArray();
        if (headers.Length > 1)
            return Locked("DuplicateMutableHeader",
                "The message contains multiple " + name + " headers. CalleVia will not guess which one to replace.");
        // An absent header is editable, so the editor may add it.
        if (headers.Length == 0) return EmailFieldCapability.Editable;
        EmailHeaderField existing = headers[0];
        if (existing.DecodedValue.Length > EmailAuthoringLimits.MaxEditableHeaderCharacters)
            return Locked("HeaderEditorLimit", "The existing " + name + " header exceeds the bounded editor limit and is preserved unchanged.");
        // This check runs before the character checks. As a result, in an X-Unsent draft a
        // whitespace-only From such as a single tab stays editable, even though a tab is a control
        // character.
        if (mutableHeader == EmailMutableHeader.From && unsentDraft && string.IsNullOrWhiteSpace(existing.DecodedValue))
            return EmailFieldCapability.Editable;
        if (ContainsForbiddenHeaderCharacter(existing.DecodedValue) || !IsWellFormedUnicode(existing.DecodedValue))
            return Locked("MalformedMutableHeader",
                "The existing " + name + " header contains unsafe or malformed characters and is preserved unchanged.");
        if (mutableHeader == EmailMutableHeader.Subject) return EmailFieldCapability.Editable;
        if (!TryParseAddresses(existing.DecodedValue, limits, out InternetAddressList? existingAddresses))
            return Locked("MalformedMutableHeader", "The existing " + name + " header is malformed and is preserved as read-only source.");
        if (mutableHeader == EmailMutableHeader.From && (existingAddresses!.Count != 1 || existingAddresses[0] is not MailboxAddress))
            return Locked("MalformedFromHeader", "The existing From header is not exactly one mailbox and is preserved as read-only source.");
        return EmailFieldCapability.Editable;
    }

    private static EmailFieldCapability ClassifyBody(EmailDocumentGraph graph, EmailBodyKind kind)
    {
        EmailBodyCandidate? body = kind == EmailBodyKind.PlainText ? graph.PlainTextBody : graph.HtmlBody;
        if (body == null)
            return Locked("MissingBodyAlternative", "This opened message has no selected " +
                (kind == EmailBodyKind.Html ? "HTML" : "plain-text") +
                " alternative. Phase 3 does not synthesize missing MIME alternatives.");
        if (body.IsTruncated) return Locked("TruncatedBody", "A truncated body projection cannot be edited safely.");
        // The selected body must map by PartId to one non-multipart, non-nested-message leaf whose
        // content type matches the body kind exactly.
        EmailMimePart? part = graph.Parts.FirstOrDefault(candidate => candidate.PartId == body.PartId);
        if (part == null || part.IsMultipart || part.IsNestedMessage ||
            !part.ContentType.Equals(kind == EmailBodyKind.Html ? "text/html" : "text/plain", StringComparison.OrdinalIgnoreCase))
            return Locked("AmbiguousBodyPart", "The selected body cannot be mapped to one exact text MIME leaf.");
        if (part.Headers.Count(header => header.Name.Equals("Content-Type", StringComparison.OrdinalIgnoreCase)) > 1 ||
            part.Headers.Count(header => header.Name.Equals("Content-Transfer-Encoding", StringComparison.OrdinalIgnoreCase)) > 1)
            return Locked("DuplicateBodyCodecHeader", "The selected body has duplicate codec headers and is preserved unchanged.");
        EmailHeaderField? codec = part.Headers.FirstOrDefault(header => header.Name.Equals("Content-Transfer-Encoding", StringComparison.OrdinalIgnoreCase));
        // An absent Content-Transfer-Encoding is accepted. A present one must be one of the five
        // tokens that IsSupportedTransferEncoding recognizes.
        if (codec != null && !IsSupportedTransferEncoding(codec.DecodedValue))
            return Locked("UnsupportedBodyTransferEncoding", "The selected body uses an unsupported Content-Transfer-Encoding and is preserved unchanged.");
        // Parser diagnostics recorded for this part show that its decoded text is not an exact
        // copy of the stored bytes.
        if (graph.Diagnostics.Any(diagnostic => diagnostic.PartId == body.PartId &&
            diagnostic.Code is "BodyDecodeFailed" or "InvalidBodyEncoding" or "DecodedBodyLimitExceeded" or "DecodedBodyCharacterLimitExceeded"))
            return Locked("BodyDecodeWasLossy", "The selected body was not decoded exactly and cannot be edited safely.");

        // This lookup assumes unique PartIds, since ToDictionary throws on duplicate keys.
        var byId = graph.Parts.ToDictionary(candidate => candidate.PartId, StringComparer.Ordinal);
        // Walks from the leaf up to the root through ParentPartId. The walk stops when a part has
        // no parent id or its parent id is not in the lookup.
        for (EmailMimePart? current = part; current != null;
            current = current.ParentPartId != null && byId.TryGetValue(current.ParentPartId, out EmailMimePart? parent) ? parent : null)
        {
            // Only the first integrity header found is named in the message. Any one of them is
            // enough to lock the body.
            EmailHeaderField? metadata = current.Headers.FirstOrDefault(header => IntegrityHeaders.Contains(header.Name));
            if (metadata != null)
                return Locked("BodyIntegrityMetadataLocked",
                    "The body or an ancestor carries " + metadata.Name + "; editing would leave stale integrity metadata.");
        }
        return EmailFieldCapability.Editable;
    }

    private static EmailFieldCapability ClassifyVisualHtml(string html)
    {
        // The cap is 524288 UTF-16 characters, which is 512 Ki. Larger HTML stays editable as
        // source only.
        if (html.Length > 524288)
            return Locked("HtmlVisualBridgeLimit", "The HTML body exceeds the bounded Visual editor bridge; Source editing remains available.");
        try
        {
            HtmlSourceAnalysis analysis = HtmlDocumentService.AnalyzeSource(html);
            // Visual editing needs a source map that was not truncated and that yields a
            // body-content span. Otherwise only source editing is offered.
            return !analysis.SourceMap.IsTruncated && analysis.SourceMap.TryGetBodyContentSpan(out _)
                ? EmailFieldCapability.Editable
                : Locked("AmbiguousHtmlBodyBoundary", "Visual editing requires one exact HTML body boundary; Source editing remains available.");
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // Any analysis failure other than OutOfMemoryException becomes a lock. An
            // OutOfMemoryException propagates to the caller.
            return Locked("AmbiguousHtmlBodyBoundary", "The HTML body boundary could not be mapped safely for Visual editing.");
        }
    }

    /// <summary>
    /// Any non-None signature or encryption state in the S/MIME, OpenPGP or other families, or any
    /// unknown cryptographic content, refuses editing.
    /// </summary>
    private static bool HasRefusedCryptography(EmailSecurityState security) =>
        security.SmimeSignature != EmailSignatureState.None || security.SmimeEncryption != EmailEncryptionState.None ||
        security.OpenPgpSignature != EmailSignatureState.None || security.OpenPgpEncryption != EmailEncryptionState.None ||
        security.OtherSignature != EmailSignatureState.None || security.OtherEncryption != EmailEncryptionState.None ||
        security.HasUnknownCryptographicContent;

    /// <summary>
    /// Fires only when one header block has more than one Content-Type and at least one of them
    /// names a cryptographic type. The top-level headers are checked, then every part not flagged
    /// as a nested message.
    /// </summary>
    private static bool HasAmbiguousCryptographicContentType(EmailDocumentGraph graph)
    {
        string[] cryptographicTypes = ["multipart/signed", "multipart/encrypted", "application/pkcs7-mime", "application/x-pkcs7-mime",
            "application/pkcs7-signature", "application/x-pkcs7-signature", "application/pgp-encrypted", "application/pgp-signature"];
        EmailHeaderField[] topLevelContentTypes = graph.Headers.Where(header => header.Name.Equals("Content-Type", StringComparison.OrdinalIgnoreCase)).ToArray();
        if (AdvertisesAmbiguousCryptography(topLevelContentTypes, cryptographicTypes)) return true;
        foreach (EmailMimePart part in graph.Parts.Where(part => !part.IsNestedMessage))
        {
            EmailHeaderField[] contentTypes = part.Headers.Where(header => header.Name.Equals("Content-Type", StringComparison.OrdinalIgnoreCase)).ToArray();
            if (AdvertisesAmbiguousCryptography(contentTypes, cryptographicTypes)) return true;
        }
        return false;
    }

    private static bool AdvertisesAmbiguousCryptography(IReadOnlyCollection<EmailHeaderField> contentTypes, IReadOnlyCollection<string> cryptographicTypes) =>
        contentTypes.Count > 1 && contentTypes.Any(header =>
        {
            // A type must be followed by the end of the value, ';', a space or a tab. So
            // "multipart/signed; protocol=..." matches, but "multipart/signedx" does not.
            string value = header.DecodedValue.TrimStart();
            return cryptographicTypes.Any(type => value.StartsWith(type, StringComparison.OrdinalIgnoreCase) &&
                (value.Length == type.Length || value[type.Length] is ';' or ' ' or '\t'));
        });

    private static bool IsSupportedTransferEncoding(string value)
    {
        // The value is trimmed and compared case-insensitively, so " Base64 " is accepted.
        string token = value.Trim();
        return token.Equals("7bit", StringComparison.OrdinalIgnoreCase)
            || token.Equals("8bit", StringComparison.OrdinalIgnoreCase)
            || token.Equals("binary", StringComparison.OrdinalIgnoreCase)
            || token.Equals("base64", StringComparison.OrdinalIgnoreCase)
            || token.Equals("quoted-printable", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsReadOnly(string path)
    {
        // A missing file reports false. An I/O or access error while reading attributes reports
        // true, which steers the save to Save As.
        try { return File.Exists(path) && (File.GetAttributes(path) & FileAttributes.ReadOnly) != 0; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return true; }
    }

    /// <summary>
    /// The address is parsed with strict compliance and the configured group-depth limit. On a
    /// budget overflow the out value is reset to null before returning false.
    /// </summary>
    private static bool TryParseAddresses(string value, EmlDocumentLimits limits, out InternetAddressList? addresses)
    {
        if (!InternetAddressList.TryParse(new ParserOptions
        {
            AddressParserComplianceMode = RfcComplianceMode.Strict,
            MaxAddressGroupDepth = limits.MaxAddressGroupDepth
        }, value, out addresses) || addresses == null) return false;
        int count = 0, displayCharacters = 0;
        foreach (InternetAddress address in FlattenAddresses(addresses))
        {
            count++;
            // The checked addition throws OverflowException instead of wrapping to a negative
            // total that would slip under the budget.
            displayCharacters = checked(displayCharacters + address.ToString(false).Length);
            if (count > limits.MaxAddressCount || displayCharacters > limits.MaxAddressDisplayCharacters)
            {
                addresses = null;
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Rejects control characters (including CR, LF and tab), the Arabic letter mark, LRM/RLM, the
    /// bidi embedding and override range U+202A–U+202E, the isolates U+2066–U+2069, and the
    /// replacement character U+FFFD.
    /// </summary>
    internal static bool ContainsForbiddenHeaderCharacter(string value) => value.Any(character => char.IsControl(character) ||
        character is '\u061C' or '\u200E' or '\u200F' ||
        character is >= '\u202A' and <= '\u202E' or >= '\u2066' and <= '\u2069' || character == '\uFFFD');

    private static bool IsWellFormedUnicode(string value)
    {
        // The strict UTF-8 encoder throws on an unpaired surrogate, which is the only failure this
        // method reports.
        try { _ = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true).GetByteCount(value); return true; }
        catch (EncoderFallbackException) { return false; }
    }

    /// <summary>
    /// Yields depth-first, with each group before its members, and recurses into nested groups.
    /// </summary>
    private static IEnumerable<InternetAddress> FlattenAddresses(IEnumerable<InternetAddress> addresses)
    {
        foreach (InternetAddress address in addresses)
        {
            yield return address;
            if (address is GroupAddress group)
                foreach (InternetAddress member in FlattenAddresses(group.Members))
                    yield return member;
        }
    }

    /// <summary>
    /// Maps each enum value to the header field name that is matched case-insensitively against the
    /// parsed headers.
    /// </summary>
    internal static string HeaderName(EmailMutableHeader header) => header switch
    {
        EmailMutableHeader.Subject => "Subject",
        EmailMutableHeader.From => "From",
        EmailMutableHeader.To => "To",
        EmailMutableHeader.Cc => "Cc",
        EmailMutableHeader.Bcc => "Bcc",
        EmailMutableHeader.ReplyTo => "Reply-To",
        _ => throw new ArgumentOutOfRangeException(nameof(header))
    };

    /// <summary>
    /// Every lock sets CanEdit to false. The code and message are passed through as given,
    /// including null.
    /// </summary>
    private static EmailFieldCapability Locked(string? code, string? message) => new(false, code, message);
}
