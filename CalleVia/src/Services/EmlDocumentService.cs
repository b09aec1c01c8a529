/*
 * Parses a .eml file or byte array into a graph of headers, MIME parts, addresses, body text,
 * attachments and security markers, where every header and part keeps its exact byte span in the
 * source. OpenAsync checks the file size before reading it, and every entry point then goes
 * through OpenPreparedBytesAsync, which checks the size again, copies the bytes and runs one
 * GraphReader on a worker thread. GraphReader records each entity's offsets from the parser's end
 * events, then walks the parsed tree. Part, header, address and decoded-text counters are shared
 * across nested messages, so the limits apply to the whole source and not to each message.
 */
using System.Text;
using MimeKit;
using MimeKit.IO;
using CalleVia.Models;

namespace CalleVia.Services;

/// <summary>
/// Opens .eml files within <see cref="EmlDocumentLimits"/>: MimeKit parses the exact source bytes and
/// every header, part and body is mapped back to its byte span in that source.
/// </summary>
public sealed class EmlDocumentService
{
    /// <summary>
    /// Registers the code-page encodings once per process, so charsets such as windows-1252 in
    /// ReadBody's Encoding.GetEncoding call resolve instead of falling back to UTF-8.
    /// </summary>
    static EmlDocumentService() => Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

    public EmlDocumentLimits Limits { get; } = new();

    /// <summary>
    /// Decides by extension only, case-insensitively, so "MAIL.EML" passes and the file's contents
    /// are not examined.
    /// </summary>
    public bool CanOpen(string path) =>
        !string.IsNullOrWhiteSpace(path) && string.Equals(Path.GetExtension(path), ".eml", StringComparison.OrdinalIgnoreCase);

    public async Task<EmlDocumentOpenResult> OpenAsync(string path, CancellationToken cancellationToken = default)
    {
        string fullPath = Path.GetFullPath(path);
        var file = new FileInfo(fullPath);
        if (!file.Exists)
            throw new FileNotFoundException("The email message could not be found.", fullPath);
        // Checks the length from file metadata first, so a file that is too large is refused
        // without being loaded into memory.
        EnsureSourceSize(file.Length);
        // Takes the timestamp before the read, so a write that happens during the read leaves a
        // stored time older than the file.
        DateTime lastWriteTimeUtc = file.LastWriteTimeUtc;
        byte[] bytes = await File.ReadAllBytesAsync(fullPath, cancellationToken).ConfigureAwait(false);
        return await OpenPreparedBytesAsync(bytes, fullPath, lastWriteTimeUtc, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Opens bytes that have no file yet, such as a new draft.</summary>
    public Task<EmlDocumentOpenResult> OpenBytesAsync(byte[] bytes, CancellationToken cancellationToken = default)
        => OpenPreparedBytesAsync(bytes, null, null, cancellationToken);

    /// <summary>Opens bytes under the path they are (or are about to be) stored at.</summary>
    public Task<EmlDocumentOpenResult> OpenPreparedBytesAsync(
        byte[] bytes, string? sourcePath, DateTime? lastWriteTimeUtc, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(bytes);
        // The file may have grown between the size check and the read.
        EnsureSourceSize(bytes.Length);
        // The parse and every recorded span refer to this private copy, so a caller that later
        // changes its own array cannot shift the offsets.
        byte[] copy = (byte[])bytes.Clone();
        var source = new EmailSourceBlob(copy);
        // Parsing is CPU-bound, so it runs on the thread pool, and the token can cancel the task
        // before it starts as well as inside the reader.
        return Task.Run(() => new EmlDocumentOpenResult(sourcePath, lastWriteTimeUtc, source,
            new GraphReader(source, copy, Limits, cancellationToken).Read()), cancellationToken);
    }

    private void EnsureSourceSize(long length)
    {
        // The check is strictly greater than, so a source of exactly MaxSourceBytes is accepted.
        if (length > Limits.MaxSourceBytes)
            throw new EmlDocumentLimitException("MaxSourceBytes",
                $"The email message exceeds the {Limits.MaxSourceBytes:N0}-byte opening safety limit.");
    }

    /// <summary>One parse of one source: entity spans from the parser events, then the graph.</summary>
    private sealed class GraphReader(EmailSourceBlob source, byte[] bytes, EmlDocumentLimits limits, CancellationToken cancellationToken)
    {
        /// <summary>
        /// Filled by the MimeEntityEnd handler during parsing and read afterwards by entity
        /// reference. It keeps the begin offset, the end of the entity's headers and the end offset
        /// for every entity the parser produced.
        /// </summary>
        private readonly Dictionary<MimeEntity, (long Begin, long HeadersEnd, long End)> _spans = new();
        private readonly List<EmailDiagnostic> _diagnostics = [];
        /// <summary>
        /// Running totals for the whole source. A nested message adds to the same counters, and
        /// each limit check compares against them.
        /// </summary>
        private int _headerCount, _partCount, _addressCount, _addressCharacters;
        private long _headerBytes, _decodedTextBytes;

        public EmailDocumentGraph Read()
        {
            // The parser gets one more level than the limit allows, so a part one level too deep
            // is still parsed and reaches ReadPart, which refuses it with the named MaxMimeDepth
            // exception.
            var options = new ParserOptions { MaxAddressGroupDepth = limits.MaxAddressGroupDepth, MaxMimeDepth = limits.MaxMimeDepth + 1 };
            var parser = new MimeParser(options, new MemoryStream(bytes, writable: false), MimeFormat.Entity);
            parser.MimeEntityEnd += (_, e) => _spans[e.Entity] = (e.BeginOffset, e.HeadersEndOffset, e.EndOffset);
            MimeMessage message;
            try { message = parser.ParseMessage(cancellationToken); }
            catch (FormatException exception) { throw new InvalidDataException("The file is not a readable MIME message: " + exception.Message, exception); }
            // The top-level headers end where the body entity's headers end, because the body's
            // Content headers sit in the same block. With no body, the header search may run
            // through the whole source.
            return ReadMessage(message, 0, message.Body is null ? bytes.Length : _spans[message.Body].HeadersEnd, "1", null, 1);
        }

        /// <summary>
        /// The same routine reads the outer message and each attached message. rootId and depth
        /// carry the numbering and nesting down from the enclosing part.
        /// </summary>
        private EmailDocumentGraph ReadMessage(MimeMessage message, long begin, long headersEnd, string rootId, string? parentId, int depth)
        {
            var headers = ReadHeaders(message.Headers, begin, headersEnd);
            EmailMimePart? root = message.Body is null ? null : ReadPart(message.Body, rootId, parentId, depth);
            var leaves = new List<(MimeEntity Entity, EmailMimePart Part)>();
            if (root is not null) CollectLeaves(message.Body!, root, leaves);
            // Only the first non-attachment plain-text leaf and the first non-attachment HTML leaf
            // become bodies. A second text part of the same type is listed with the attachments.
            var plain = leaves.FirstOrDefault(leaf => leaf.Entity is TextPart { IsPlain: true, IsAttachment: false });
            var html = leaves.FirstOrDefault(leaf => leaf.Entity is TextPart { IsHtml: true, IsAttachment: false });
            EmailBodyCandidate? plainBody = plain.Part is null ? null : ReadBody((TextPart)plain.Entity, plain.Part, EmailBodyKind.PlainText);
            EmailBodyCandidate? htmlBody = html.Part is null ? null : ReadBody((TextPart)html.Entity, html.Part, EmailBodyKind.Html);
            // Every leaf that is not one of the two chosen bodies is listed as an attachment,
            // inline parts included. The last flag of EmailAttachmentInfo is true for those parts
            // that are not attachments.
            var others = leaves.Where(leaf => leaf.Part != plain.Part && leaf.Part != html.Part).ToArray();
            var contentIdLeaves = others.Where(leaf => leaf.Part.ContentId is not null).ToArray();
            // A Content-ID link counts as referenced when the decoded HTML contains "cid:" plus
            // the ID, ignoring case. It is flagged as a duplicate when two or more leaves share
            // the ID, so both of two parts with the ID "logo" are flagged.
            var cids = contentIdLeaves.Select(leaf => new EmailCidResourceLink(leaf.Part.ContentId!, leaf.Part.PartId, leaf.Part.ContentType,
                leaf.Part.RawReference.BodyLength,
                htmlBody?.Text.Contains("cid:" + leaf.Part.ContentId, StringComparison.OrdinalIgnoreCase) == true,
                contentIdLeaves.Count(other => string.Equals(other.Part.ContentId, leaf.Part.ContentId, StringComparison.OrdinalIgnoreCase)) > 1)).ToArray();
            var attachments = others.Select(leaf => new EmailAttachmentInfo(leaf.Part.PartId, leaf.Part.FileName ?? string.Empty,
                leaf.Part.ContentType, leaf.Part.ContentId, leaf.Part.RawReference.BodyLength, DecodedSize(leaf.Entity), !leaf.Part.IsAttachment)).ToArray();
            var security = ReadSecurity(message);
            // The Date is read only when the header exists, so a message without one gets null
            // rather than the library's default date.
            return new EmailDocumentGraph(headers, Addresses(message.From), message.Sender is { } sender ? Address(sender) : null,
                Addresses(message.ReplyTo), Addresses(message.To), Addresses(message.Cc), Addresses(message.Bcc),
                message.Subject ?? string.Empty, message.Headers.Contains(HeaderId.Date) ? message.Date : null,
                message.MessageId, message.InReplyTo, message.References.ToArray(), root, plainBody, htmlBody, cids, attachments,
                security, _diagnostics.Take(limits.MaxDiagnostics).ToArray());
        }

        private EmailMimePart ReadPart(MimeEntity entity, string partId, string? parentId, int depth)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The part count goes up before the depth test, so a part refused for depth still
            // counts toward MaxPartCount.
            if (++_partCount > limits.MaxPartCount)
                throw new EmlDocumentLimitException("MaxPartCount", "The email message has more MIME parts than the safety limit allows.");
            if (depth > limits.MaxMimeDepth)
                throw new EmlDocumentLimitException("MaxMimeDepth", "The email message nests MIME parts deeper than the safety limit allows.");
            // A part ends where MimeKit ends it: the newline before a multipart boundary belongs to
            // the boundary, and an edited body is written to end at the same place.
            var (begin, headersEnd, end) = _spans[entity];
            var headers = ReadHeaders(entity.Headers, begin, headersEnd);
            // Part IDs are dotted positions counted from 1. The root is "1", its second child is
            // "1.2", and that child's first child is "1.2.1".
            var children = entity is Multipart multipart
                ? multipart.Select((child, index) => ReadPart(child, partId + "." + (index + 1), partId, depth + 1)).ToArray()
                : [];
            // An attached message's header block starts right after the enclosing part's own
            // headers and ends where its body's headers end. Its body is numbered as the first
            // child of the enclosing part.
            EmailDocumentGraph? nested = entity is MessagePart { Message: { } inner } && inner.Body is not null
                ? ReadMessage(inner, headersEnd, _spans[inner.Body].HeadersEnd, partId + ".1", partId, depth + 1)
                : null;
            var type = entity.ContentType;
            return new EmailMimePart(partId, parentId, depth, type.MimeType.ToLowerInvariant(), type.MediaType.ToLowerInvariant(),
                type.MediaSubtype.ToLowerInvariant(), type.Charset, entity.ContentDisposition?.FileName ?? type.Name,
                entity.ContentId, entity.ContentLocation?.ToString(), entity.ContentDisposition?.Disposition,
                entity.Headers[HeaderId.ContentTransferEncoding]?.Trim() is { Length: > 0 } encoding ? encoding : "7bit",
                entity.IsAttachment, entity.ContentDisposition is { IsAttachment: false }, headers, children, nested,
                new EmailRawPartReference(source, begin, checked((int)(end - begin)), begin, checked((int)(headersEnd - begin)),
                    headersEnd, checked((int)(end - headersEnd))));
        }

        /// <summary>
        /// Finds each header's exact bytes (field, colon, raw folded value) in order within its
        /// header block; the parser's own offsets are not used because nested parts report them
        /// relative to other positions.
        /// </summary>
        private List<EmailHeaderField> ReadHeaders(HeaderList list, long begin, long headersEnd)
        {
            var fields = new List<EmailHeaderField>();
            long offset = begin;
            foreach (Header header in list)
            {
                // The search key is the raw field name, a colon and the raw value exactly as
                // parsed. Any difference from the source bytes makes the header unmapped.
                byte[] raw = [.. header.RawField, (byte)':', .. header.RawValue];
                if (raw.Length > limits.MaxHeaderLineBytes)
                    throw new EmlDocumentLimitException("MaxHeaderLineBytes", "A header of the email message exceeds the safety limit.");
                // The counters rise before the header is located, so headers that cannot be mapped
                // still count against the limits.
                if (++_headerCount > limits.MaxHeaderCount)
                    throw new EmlDocumentLimitException("MaxHeaderCount", "The email message has more headers than the safety limit allows.");
                if ((_headerBytes += raw.Length) > limits.MaxTotalHeaderBytes)
                    throw new EmlDocumentLimitException("MaxTotalHeaderBytes", "The headers of the email message exceed the safety limit.");
                // The search starts just after the previous match, so repeated identical headers
                // map to successive occurrences. Math.Max keeps the length at zero or more once
                // offset has passed headersEnd.
                int found = bytes.AsSpan(checked((int)offset), checked((int)(Math.Max(headersEnd, offset) - offset))).IndexOf(raw);
                if (found < 0)
                {
                    // An unmapped header leaves offset unchanged and is left out of the list, so
                    // the following headers are still searched from the same point.
                    AddDiagnostic("HeaderNotMapped", EmailDiagnosticSeverity.Warning, $"The {header.Field} header could not be mapped to its exact source bytes.", null, offset);
                    continue;
                }
                // Example: a 12-byte header found 0 bytes past offset 100 is recorded at 100, and
                // the next search starts at 112.
                offset += found;
                // Latin-1 maps each byte to one character, so the raw name and value round-trip to
                // their exact bytes whatever charset they contain.
                string rawName = Encoding.Latin1.GetString(header.RawField), rawValue = Encoding.Latin1.GetString(header.RawValue);
                fields.Add(new EmailHeaderField(fields.Count, header.Field, rawName, rawValue, rawName + ":" + rawValue, header.Value ?? string.Empty, offset, raw.Length));
                offset += raw.Length;
            }
            return fields;
        }

        private static void CollectLeaves(MimeEntity entity, EmailMimePart part, List<(MimeEntity, EmailMimePart)> leaves)
        {
            // The children were built by ReadPart in the same order as the multipart, so index i
            // of both lists refers to the same part. An attached message is not a Multipart and
            // therefore stays a single leaf.
            if (entity is not Multipart multipart) leaves.Add((entity, part));
            else for (int index = 0; index < multipart.Count; index++) CollectLeaves(multipart[index], part.Children[index], leaves);
        }

        /// <summary>
        /// Decodes a body exactly with its declared charset; a decode that is not exact or that
        /// exceeds the text budgets is kept for reading but reported, which locks it for editing.
        /// </summary>
        private EmailBodyCandidate ReadBody(TextPart entity, EmailMimePart part, EmailBodyKind kind)
        {
            using var decoded = new MemoryStream();
            entity.Content?.DecodeTo(decoded, cancellationToken);
            byte[] content = decoded.ToArray();
            bool truncated = false;
            // The budget is the smaller of the per-part limit and what remains of the total.
            // Example: with a 1,000,000 per-part limit, a 1,500,000 total and 1,200,000 already
            // used, only 300,000 bytes are kept.
            long budget = Math.Min(limits.MaxDecodedTextPartBytes, limits.MaxTotalDecodedTextBytes - _decodedTextBytes);
            if (content.Length > budget)
            {
                // Math.Max keeps the cut length from going negative. The cut can split a
                // multi-byte character, which can then fail the strict decode below.
                content = content.AsSpan(0, (int)Math.Max(0, budget)).ToArray();
                truncated = true;
                AddDiagnostic("DecodedBodyLimitExceeded", EmailDiagnosticSeverity.Warning, "The message body exceeds the decoded-text safety limit and is shown truncated.", part.PartId);
            }
            // Only the bytes actually kept count toward the total, so later bodies are measured
            // against what remains.
            _decodedTextBytes += content.Length;
            Encoding encoding;
            // With no declared charset the text is decoded as us-ascii. The exception fallbacks
            // make any byte the charset cannot represent throw rather than turn into a replacement
            // character.
            try { encoding = Encoding.GetEncoding(part.Charset ?? "us-ascii", EncoderFallback.ExceptionFallback, DecoderFallback.ExceptionFallback); }
            catch (ArgumentException)
            {
                // Used when the charset name is unknown. It is strict UTF-8 without a byte-order
                // mark, so invalid bytes still reach the fallback chain below.
                encoding = new UTF8Encoding(false, true);
                AddDiagnostic("BodyDecodeFailed", EmailDiagnosticSeverity.Warning, $"The body charset '{part.Charset}' is not supported; the text is shown as UTF-8.", part.PartId);
            }
            string text;
            try { text = encoding.GetString(content); }
            catch (DecoderFallbackException)
            {
                // Undeclared 8-bit text is most often UTF-8; anything else keeps one character per byte.
                var utf8 = new UTF8Encoding(false, true);
                // Latin-1 accepts every byte, so this chain always ends with some text.
                try { text = utf8.GetString(content); encoding = utf8; }
                catch (DecoderFallbackException) { text = Encoding.Latin1.GetString(content); encoding = Encoding.Latin1; }
                // The mismatch is not reported for a truncated body, because the cut alone can
                // leave an incomplete character at the end.
                if (!truncated)
                    AddDiagnostic("InvalidBodyEncoding", EmailDiagnosticSeverity.Warning, "The body bytes do not match their declared charset and are shown as " + encoding.WebName + ".", part.PartId);
            }
            if (text.Length > limits.MaxDecodedTextCharacters)
            {
                // A character cut can follow the byte cut, and either cut marks the body as
                // truncated.
                text = text[..limits.MaxDecodedTextCharacters];
                truncated = true;
                AddDiagnostic("DecodedBodyCharacterLimitExceeded", EmailDiagnosticSeverity.Warning, "The message body exceeds the text safety limit and is shown truncated.", part.PartId);
            }
            // The declared charset is reported even when another encoding was used to decode; the
            // decoder's name is used only when none was declared.
            return new EmailBodyCandidate(part.PartId, kind, text, part.Charset ?? encoding.WebName,
                entity.Headers[HeaderId.ContentLanguage], truncated);
        }

        private static long? DecodedSize(MimeEntity entity)
        {
            // Multiparts and attached messages are not MimePart instances, so they report no
            // decoded size.
            if (entity is not MimePart { Content: { } content }) return null;
            // Counts the decoded length without keeping the decoded bytes in memory.
            using var measure = new MeasuringStream();
            content.DecodeTo(measure);
            return measure.Length;
        }

        /// <summary>Reads the signature and encryption containers of this message, not of attached messages.</summary>
        private EmailSecurityState ReadSecurity(MimeMessage message)
        {
            EmailSignatureState Signature(bool present) => present ? EmailSignatureState.PresentUnverified : EmailSignatureState.None;
            EmailEncryptionState Encryption(bool present) => present ? EmailEncryptionState.PresentNotDecrypted : EmailEncryptionState.None;
            bool smimeSigned = false, smimeEncrypted = false, pgpSigned = false, pgpEncrypted = false, otherSigned = false, otherEncrypted = false;
            // The walk descends only through Multipart children, so security containers inside an
            // attached message are not seen.
            var pending = new Stack<MimeEntity>();
            if (message.Body is not null) pending.Push(message.Body);
            while (pending.TryPop(out MimeEntity? entity))
            {
                ContentType type = entity.ContentType;
                string protocol = type.Parameters["protocol"]?.ToLowerInvariant() ?? string.Empty;
                switch (type.MimeType.ToLowerInvariant())
                {
                    case "multipart/signed":
                        // An S/MIME protocol is matched by substring, so both
                        // "application/pkcs7-signature" and "application/x-pkcs7-signature" count.
                        // Any other protocol, including a missing one, counts as another kind of
                        // signature.
                        if (protocol.Contains("pkcs7-signature", StringComparison.Ordinal)) smimeSigned = true;
                        else if (protocol == "application/pgp-signature") pgpSigned = true;
                        else otherSigned = true;
                        break;
                    case "multipart/encrypted":
                        if (protocol == "application/pgp-encrypted") pgpEncrypted = true;
                        else otherEncrypted = true;
                        break;
                    case "application/pkcs7-mime" or "application/x-pkcs7-mime":
                        // An application/pkcs7-mime part counts as a signature only when its
                        // smime-type is signed-data. Any other smime-type, or none, counts as
                        // encryption.
                        if (string.Equals(type.Parameters["smime-type"], "signed-data", StringComparison.OrdinalIgnoreCase)) smimeSigned = true;
                        else smimeEncrypted = true;
                        break;
                }
                if (entity is Multipart multipart)
                    foreach (MimeEntity child in multipart) pending.Push(child);
            }
            // A signature or encryption part found outside its container is cryptographic content
            // that cannot be classified.
            bool unknown = !(smimeSigned || pgpSigned || otherSigned || smimeEncrypted || pgpEncrypted || otherEncrypted) && HasLooseCryptographicPart(message.Body);
            if (smimeEncrypted || pgpEncrypted || otherEncrypted)
                AddDiagnostic("EncryptedBodyNotExpanded", EmailDiagnosticSeverity.Information,
                    "The encrypted body was not decrypted; it is preserved and visible in Source mode.");
            return new EmailSecurityState(
                Signature(message.Headers.Any(header => header.Field.Equals("DKIM-Signature", StringComparison.OrdinalIgnoreCase) || header.Field.Equals("DomainKey-Signature", StringComparison.OrdinalIgnoreCase))),
                Signature(message.Headers.Any(header => header.Field.StartsWith("ARC-", StringComparison.OrdinalIgnoreCase))),
                Signature(smimeSigned), Encryption(smimeEncrypted), Signature(pgpSigned), Encryption(pgpEncrypted),
                Signature(otherSigned), Encryption(otherEncrypted), unknown);
        }

        private static bool HasLooseCryptographicPart(MimeEntity? entity) => entity switch
        {
            Multipart multipart => multipart.Any(HasLooseCryptographicPart),
            null => false,
            _ => entity.ContentType.MimeType.ToLowerInvariant() is "application/pkcs7-signature" or "application/x-pkcs7-signature"
                or "application/pgp-signature" or "application/pgp-encrypted",
        };

        /// <summary>
        /// Addresses that exceed the budget come back as null and are dropped here, so the arrays
        /// hold only addresses that fit.
        /// </summary>
        private IEnumerable<EmailAddress> Addresses(InternetAddressList list) => list.Select(Address).OfType<EmailAddress>().ToArray();

        /// <summary>Addresses past the count or display budget are left out of the summary and reported once.</summary>
        private EmailAddress? Address(InternetAddress address)
        {
            // The length of each address's text form adds to the budget, including a group's. The
            // group's members are then counted again as the recursion reaches them.
            _addressCharacters += address.ToString().Length;
            if (++_addressCount > limits.MaxAddressCount || _addressCharacters > limits.MaxAddressDisplayCharacters)
            {
                // The warning is added only once per source, however many addresses are dropped.
                if (!_diagnostics.Any(diagnostic => diagnostic.Code == "AddressLimitExceeded"))
                    AddDiagnostic("AddressLimitExceeded", EmailDiagnosticSeverity.Warning, "Some addresses exceed the display safety limit and are omitted from the summary; Source retains all fields.");
                return null;
            }
            return address switch
            {
                MailboxAddress mailbox => new EmailAddress(EmailAddressKind.Mailbox, mailbox.Name ?? string.Empty, mailbox.Address, mailbox.GetAddress(true)),
                GroupAddress group => new EmailAddress(EmailAddressKind.Group, group.Name ?? string.Empty, string.Empty, null, group.Members.Select(Address).OfType<EmailAddress>().ToArray()),
                _ => new EmailAddress(EmailAddressKind.Unknown, address.Name ?? string.Empty, address.ToString()),
            };
        }

        private void AddDiagnostic(string code, EmailDiagnosticSeverity severity, string message, string? partId = null, long? offset = null)
            => _diagnostics.Add(new EmailDiagnostic(code, severity, message, partId, offset));
    }
}
