/*
 * Holds the editable state of an opened EML message and the workspace that wraps it. Immutable
 * EmailDocumentWorkingCopyState values carry the six editable headers and two optional bodies,
 * enforce size and Unicode rules, and carry a SHA-256 fingerprint that backs equality and
 * unsigned-copy consent. EmailDocumentWorkingCopy keeps a baseline state and a current state
 * behind one lock, advances a generation counter on each committed change, and raises Changed
 * after releasing the lock. A save takes a snapshot first and later hands it to AdoptSave, which
 * makes the snapshot's state the new baseline while keeping any newer edits. EmlDocumentWorkspace
 * forwards edits to the working copy and builds candidate previews from fresh snapshots.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using CalleVia.Services;

namespace CalleVia.Models;

/// <summary>
/// Immutable enablement and validation capabilities derived from known closed-world MIME facts.
/// Unknown or unsupported content defaults disabled.
/// </summary>
public sealed class EmailEditCapabilities
{
    /// <summary>
    /// Per-header capabilities, copied at construction so later changes to the caller's dictionary
    /// cannot alter this object.
    /// </summary>
    private readonly IReadOnlyDictionary<EmailMutableHeader, EmailFieldCapability> _headers;

    internal EmailEditCapabilities(
        IReadOnlyDictionary<EmailMutableHeader, EmailFieldCapability> headers,
        EmailFieldCapability plainText,
        EmailFieldCapability htmlSource,
        EmailFieldCapability visualHtml,
        EmailSaveDisposition saveDisposition,
        bool requiresUnsignedCopyConsent,
        bool allowsBlankFrom,
        string reasonCode,
        string message)
    {
        ArgumentNullException.ThrowIfNull(headers);
        // Copies the entries into a new dictionary owned by this instance.
        _headers = new Dictionary<EmailMutableHeader, EmailFieldCapability>(headers);
        PlainText = plainText ?? throw new ArgumentNullException(nameof(plainText));
        HtmlSource = htmlSource ?? throw new ArgumentNullException(nameof(htmlSource));
        VisualHtml = visualHtml ?? throw new ArgumentNullException(nameof(visualHtml));
        SaveDisposition = saveDisposition;
        RequiresUnsignedCopyConsent = requiresUnsignedCopyConsent;
        AllowsBlankFrom = allowsBlankFrom;
        ReasonCode = reasonCode;
        Message = message;
    }

    /// <summary>
    /// True when at least one header entry allows editing; an empty header map yields false.
    /// </summary>
    public bool CanEditHeaders => _headers.Values.Any(static capability => capability.CanEdit);

    public bool CanEditPlainText => PlainText.CanEdit;

    public bool CanEditHtmlSource => HtmlSource.CanEdit;

    public bool CanEditVisualHtml => VisualHtml.CanEdit;

    public EmailFieldCapability PlainText { get; }

    public EmailFieldCapability HtmlSource { get; }

    public EmailFieldCapability VisualHtml { get; }

    public EmailSaveDisposition SaveDisposition { get; }

    public bool RequiresUnsignedCopyConsent { get; }

    public bool AllowsBlankFrom { get; }

    public string? ReasonCode { get; }

    public string? Message { get; }

    public EmailFieldCapability GetHeader(EmailMutableHeader header)
    {
        // Headers missing from the map get a locked capability with code "UnknownHeader" rather
        // than an exception, so anything not classified stays disabled.
        return _headers.TryGetValue(header, out EmailFieldCapability? capability)
            ? capability
            : new EmailFieldCapability(false, "UnknownHeader", "This header is not editable.");
    }
}

/// <summary>
/// Immutable validated EML authoring state. Nullable bodies distinguish an absent part from an empty part.
/// </summary>
public sealed class EmailDocumentWorkingCopyState : IEquatable<EmailDocumentWorkingCopyState>
{
    /// <summary>
    /// Throws EncoderFallbackException on lone surrogates instead of substituting a replacement
    /// character, and emits no byte-order mark; the fingerprint and the Unicode checks both rely on
    /// this.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new(
        encoderShouldEmitUTF8Identifier: false,
        throwOnInvalidBytes: true);

    /// <summary>
    /// Fixed ceilings in UTF-16 characters that apply no matter what limits the working copy was
    /// given.
    /// </summary>
    private const int AbsoluteHeaderCharacterLimit = 131_072;
    private const int AbsoluteBodyCharacterLimit = 8_388_608;

    public EmailDocumentWorkingCopyState(
        string subject,
        string from,
        string to,
        string cc,
        string bcc,
        string replyTo,
        string? plainTextBody,
        string? htmlBody)
    {
        Subject = subject ?? throw new ArgumentNullException(nameof(subject));
        From = from ?? throw new ArgumentNullException(nameof(from));
        To = to ?? throw new ArgumentNullException(nameof(to));
        Cc = cc ?? throw new ArgumentNullException(nameof(cc));
        Bcc = bcc ?? throw new ArgumentNullException(nameof(bcc));
        ReplyTo = replyTo ?? throw new ArgumentNullException(nameof(replyTo));
        PlainTextBody = plainTextBody;
        HtmlBody = htmlBody;

        // Lengths are checked before the Unicode scan, so oversized input is rejected before any
        // encoding work; the exception names the subject parameter whichever header is too long.
        if (Subject.Length > AbsoluteHeaderCharacterLimit ||
            From.Length > AbsoluteHeaderCharacterLimit ||
            To.Length > AbsoluteHeaderCharacterLimit ||
            Cc.Length > AbsoluteHeaderCharacterLimit ||
            Bcc.Length > AbsoluteHeaderCharacterLimit ||
            ReplyTo.Length > AbsoluteHeaderCharacterLimit)
        {
            throw new ArgumentOutOfRangeException(nameof(subject), "An email authoring header exceeds the absolute state limit.");
        }

        // An absent body counts as length zero and always passes.
        if ((PlainTextBody?.Length ?? 0) > AbsoluteBodyCharacterLimit ||
            (HtmlBody?.Length ?? 0) > AbsoluteBodyCharacterLimit)
        {
            throw new ArgumentOutOfRangeException(nameof(plainTextBody), "An email body exceeds the absolute state limit.");
        }

        // Each field must encode as strict UTF-8; null bodies are skipped.
        EnsureWellFormedUnicode(Subject, nameof(subject));
        EnsureWellFormedUnicode(From, nameof(from));
        EnsureWellFormedUnicode(To, nameof(to));
        EnsureWellFormedUnicode(Cc, nameof(cc));
        EnsureWellFormedUnicode(Bcc, nameof(bcc));
        EnsureWellFormedUnicode(ReplyTo, nameof(replyTo));
        EnsureWellFormedUnicode(PlainTextBody, nameof(plainTextBody));
        EnsureWellFormedUnicode(HtmlBody, nameof(htmlBody));
        // Runs only after every check has passed, so a constructed state always has a fingerprint
        // of valid content.
        Fingerprint = ComputeFingerprint();
    }

    public string Subject { get; }

    public string From { get; }

    public string To { get; }

    public string Cc { get; }

    public string Bcc { get; }

    public string ReplyTo { get; }

    public string? PlainTextBody { get; }

    public string? HtmlBody { get; }

    public string Fingerprint { get; }

    /// <summary>
    /// Returns a new state with one header replaced; the constructor re-runs every check on the
    /// result. Null is refused because Copy treats null as "keep the current value".
    /// </summary>
    public EmailDocumentWorkingCopyState WithHeader(EmailMutableHeader header, string value)
    {
        ArgumentNullException.ThrowIfNull(value);
        return header switch
        {
            EmailMutableHeader.Subject => Copy(subject: value),
            EmailMutableHeader.From => Copy(from: value),
            EmailMutableHeader.To => Copy(to: value),
            EmailMutableHeader.Cc => Copy(cc: value),
            EmailMutableHeader.Bcc => Copy(bcc: value),
            EmailMutableHeader.ReplyTo => Copy(replyTo: value),
            _ => throw new ArgumentOutOfRangeException(nameof(header))
        };
    }

    /// <summary>
    /// Like WithHeader, but for a body. Because null means "keep" in Copy, a body can be set to an
    /// empty string but never back to absent: an absent HTML body given "" becomes a present, empty
    /// part.
    /// </summary>
    public EmailDocumentWorkingCopyState WithBody(EmailBodyKind kind, string value)
    {
        ArgumentNullException.ThrowIfNull(value);
        return kind switch
        {
            EmailBodyKind.PlainText => Copy(plainTextBody: value),
            EmailBodyKind.Html => Copy(htmlBody: value),
            _ => throw new ArgumentOutOfRangeException(nameof(kind))
        };
    }

    /// <summary>
    /// The fingerprint comparison is a quick reject; every field is then compared ordinally, so
    /// equal fingerprints alone never make two states equal.
    /// </summary>
    public bool Equals(EmailDocumentWorkingCopyState? other)
    {
        return other is not null &&
               string.Equals(Fingerprint, other.Fingerprint, StringComparison.Ordinal) &&
               string.Equals(Subject, other.Subject, StringComparison.Ordinal) &&
               string.Equals(From, other.From, StringComparison.Ordinal) &&
               string.Equals(To, other.To, StringComparison.Ordinal) &&
               string.Equals(Cc, other.Cc, StringComparison.Ordinal) &&
               string.Equals(Bcc, other.Bcc, StringComparison.Ordinal) &&
               string.Equals(ReplyTo, other.ReplyTo, StringComparison.Ordinal) &&
               string.Equals(PlainTextBody, other.PlainTextBody, StringComparison.Ordinal) &&
               string.Equals(HtmlBody, other.HtmlBody, StringComparison.Ordinal);
    }

    public override bool Equals(object? obj)
    {
        return Equals(obj as EmailDocumentWorkingCopyState);
    }

    /// <summary>
    /// Hashing only the fingerprint matches Equals, because equal fields always produce the same
    /// fingerprint.
    /// </summary>
    public override int GetHashCode()
    {
        return StringComparer.Ordinal.GetHashCode(Fingerprint);
    }

    /// <summary>
    /// Null arguments keep the existing value, so this helper cannot clear a body to null.
    /// </summary>
    private EmailDocumentWorkingCopyState Copy(
        string? subject = null,
        string? from = null,
        string? to = null,
        string? cc = null,
        string? bcc = null,
        string? replyTo = null,
        string? plainTextBody = null,
        string? htmlBody = null)
    {
        return new EmailDocumentWorkingCopyState(
            subject ?? Subject,
            from ?? From,
            to ?? To,
            cc ?? Cc,
            bcc ?? Bcc,
            replyTo ?? ReplyTo,
            plainTextBody ?? PlainTextBody,
            htmlBody ?? HtmlBody);
    }

    /// <summary>
    /// Hashes a version tag followed by each field with a byte-length prefix. The prefix keeps
    /// field boundaries distinct: Subject "ab" with To "c" and Subject "a" with To "bc" both
    /// concatenate to "abc", but their prefixes 2,1 and 1,2 differ, so their hashes differ.
    /// </summary>
    private string ComputeFingerprint()
    {
        using IncrementalHash hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        // The tag keeps these hashes apart from any other hash built over the same strings.
        AppendValue(hash, "CalleVia.EmailWorkingCopy.v1");
        AppendValue(hash, Subject);
        AppendValue(hash, From);
        AppendValue(hash, To);
        AppendValue(hash, Cc);
        AppendValue(hash, Bcc);
        AppendValue(hash, ReplyTo);
        AppendNullableValue(hash, PlainTextBody);
        AppendNullableValue(hash, HtmlBody);
        // 32 hash bytes become a 64-character uppercase hex string.
        return Convert.ToHexString(hash.GetHashAndReset());
    }

    private static void AppendNullableValue(IncrementalHash hash, string? value)
    {
        if (value is null)
        {
            // A real value's prefix is a byte count of zero or more, so the -1 marker hashes an
            // absent body differently from an empty one, whose prefix is 0.
            Span<byte> nullMarker = stackalloc byte[4];
            BinaryPrimitives.WriteInt32LittleEndian(nullMarker, -1);
            hash.AppendData(nullMarker);
            return;
        }

        AppendValue(hash, value);
    }

    private static void AppendValue(IncrementalHash hash, string value)
    {
        // Counting first supplies the length prefix and also throws on ill-formed input before any
        // bytes are hashed.
        int byteCount = StrictUtf8.GetByteCount(value);
        Span<byte> length = stackalloc byte[4];
        BinaryPrimitives.WriteInt32LittleEndian(length, byteCount);
        hash.AppendData(length);

        // Encodes in 1,024-character slices into a 4,096-byte buffer. Even at three bytes per
        // UTF-16 character, plus one held-over high surrogate, a slice stays under 4,096 bytes.
        // The encoder carries a high surrogate split at a slice edge into the next slice, and it
        // flushes only on the last slice.
        Encoder encoder = StrictUtf8.GetEncoder();
        byte[] buffer = new byte[4_096];
        ReadOnlySpan<char> remaining = value.AsSpan();
        while (remaining.Length > 0)
        {
            ReadOnlySpan<char> slice = remaining[..Math.Min(1_024, remaining.Length)];
            encoder.Convert(
                slice,
                buffer,
                flush: slice.Length == remaining.Length,
                out int charsUsed,
                out int bytesUsed,
                out bool completed);
            // A slice can produce zero bytes, for example a single high surrogate the encoder is
            // holding, so only produced bytes are appended.
            if (bytesUsed > 0)
            {
                hash.AppendData(buffer.AsSpan(0, bytesUsed));
            }

            remaining = remaining[charsUsed..];
            // Zero characters consumed would loop forever, and an incomplete final flush means a
            // dangling surrogate; both count as ill-formed input.
            if (charsUsed == 0 || (remaining.Length == 0 && !completed))
            {
                throw new EncoderFallbackException("The email state contains ill-formed Unicode.");
            }
        }
    }

    /// <summary>
    /// Converts the encoder failure into an ArgumentException that names the offending parameter.
    /// </summary>
    private static void EnsureWellFormedUnicode(string? value, string parameterName)
    {
        if (value is null)
        {
            return;
        }

        try
        {
            _ = StrictUtf8.GetByteCount(value);
        }
        catch (EncoderFallbackException exception)
        {
            throw new ArgumentException("Email authoring state must contain well-formed Unicode.", parameterName, exception);
        }
    }
}

/// <summary>
/// Carries the states before and after a change, the generation after it and the dirty flag, all
/// taken under the working copy's lock, so handlers see one consistent moment even if more edits
/// follow.
/// </summary>
public sealed class EmailWorkingCopyChangedEventArgs : EventArgs
{
    internal EmailWorkingCopyChangedEventArgs(
        EmailDocumentWorkingCopyState previousState,
        EmailDocumentWorkingCopyState currentState,
        long generation,
        bool isDirty)
    {
        PreviousState = previousState;
        CurrentState = currentState;
        Generation = generation;
        IsDirty = isDirty;
    }

    public EmailDocumentWorkingCopyState PreviousState { get; }

    public EmailDocumentWorkingCopyState CurrentState { get; }

    public long Generation { get; }

    public bool IsDirty { get; }
}

/// <summary>
/// Mutable only through its internal validation and generation boundary. Parsed input remains immutable.
/// </summary>
public sealed class EmailDocumentWorkingCopy
{
    /// <summary>
    /// Guards every mutable field below. Changed is always raised after this lock is released.
    /// </summary>
    private readonly object _gate = new();
    private readonly EmlDocumentLimits _limits;
    /// <summary>
    /// The baseline document and baseline state are replaced only by AdoptSave; _state changes
    /// through ReplaceStateUnderLock and AdoptSave.
    /// </summary>
    private EmlDocumentOpenResult _baselineDocument;
    private EmailDocumentWorkingCopyState _baselineState;
    private EmailDocumentWorkingCopyState _state;
    private EmailEditCapabilities _capabilities;
    /// <summary>
    /// Rises by one for each committed change and each adopted save; prepared edits compare against
    /// it to detect conflicts.
    /// </summary>
    private long _generation;

    /// <summary>
    /// Semaphore with a count of one, so it admits a single holder at a time.
    /// </summary>
    internal SemaphoreSlim SaveGate { get; } = new(1, 1);

    /// <summary>
    /// Binds snapshots, save results and consents to this particular working copy.
    /// </summary>
    public Guid WorkingCopyId { get; } = Guid.NewGuid();

    internal EmailDocumentWorkingCopy(EmlDocumentOpenResult document, EmlDocumentLimits? limits = null)
    {
        _baselineDocument = document ?? throw new ArgumentNullException(nameof(document));
        // With no limits supplied, a fixed default set is used; EmlDocumentWorkspace builds the
        // same set.
        _limits = limits ?? new EmlDocumentLimits(
            67_108_864, 4_194_304, 4_096, 131_072, 1_024, 32, 16, 2_048, 1_048_576, 8_388_608, 33_554_432, 8_388_608, 512);
        // Limits are validated before classification and editing depend on them.
        _limits.Validate();
        // The current state starts as the same instance as the baseline, so a fresh working copy
        // is clean at generation 0.
        _baselineState = CreateState(document.Graph);
        _state = _baselineState;
        _capabilities = EmailEditCapabilityClassifier.Classify(document, _limits);
    }

    public static EmailDocumentWorkingCopy Create(EmlDocumentOpenResult document, EmlDocumentLimits? limits = null)
    {
        return new EmailDocumentWorkingCopy(document, limits);
    }

    public event EventHandler<EmailWorkingCopyChangedEventArgs>? Changed;

    public EmailDocumentWorkingCopyState State
    {
        get
        {
            lock (_gate) { return _state; }
        }
    }

    public EmailEditCapabilities Capabilities
    {
        get
        {
            lock (_gate) { return _capabilities; }
        }
    }

    public EmlDocumentOpenResult BaselineDocument
    {
        get
        {
            lock (_gate) { return _baselineDocument; }
        }
    }

    public long Generation
    {
        get
        {
            lock (_gate) { return _generation; }
        }
    }

    /// <summary>
    /// Uses value equality, not generation: editing the subject and then typing the old value back
    /// leaves the copy clean, although the generation has advanced twice.
    /// </summary>
    public bool IsDirty
    {
        get
        {
            lock (_gate) { return !_baselineState.Equals(_state); }
        }
    }

    /// <summary>
    /// Validation and replacement happen under the lock. Handlers run after it is released, so a
    /// handler exception reaches the caller only after the new state is already committed.
    /// </summary>
    public void SetHeader(EmailMutableHeader header, string value)
    {
        ArgumentNullException.ThrowIfNull(value);
        EmailWorkingCopyChangedEventArgs? changed;
        lock (_gate)
        {
            EmailMutationValidator.ValidateHeaderValue(header, value, _limits);
            EmailDocumentWorkingCopyState nextState = _state.WithHeader(header, value);
            // A null expected generation skips the conflict check, so this edit applies on top of
            // whatever the current state is.
            changed = ReplaceStateUnderLock(expectedGeneration: null, nextState);
        }

        // Null means the value equalled the current state: no event and no generation change.
        if (changed is not null)
        {
            Changed?.Invoke(this, changed);
        }
    }

    public void SetBody(EmailBodyKind kind, string value)
    {
        ArgumentNullException.ThrowIfNull(value);
        EmailWorkingCopyChangedEventArgs? changed;
        lock (_gate)
        {
            // Body checks run in order: well-formed Unicode, then the character limit, then the
            // UTF-8 byte budget.
            EmailMutationValidator.ValidateWellFormedUnicode(value, kind == EmailBodyKind.Html ? "HTML body" : "Plain-text body");
            if (value.Length > _limits.MaxDecodedTextCharacters)
            {
                throw new EmlValidationException(
                    kind == EmailBodyKind.Html ? "HtmlBodyTooLarge" : "PlainBodyTooLarge",
                    "The edited message body exceeds the authoring safety limit.");
            }

            // Characters alone do not bound bytes: 1,000 euro signs are 1,000 characters but 3,000
            // UTF-8 bytes.
            if (Encoding.UTF8.GetByteCount(value) > _limits.MaxDecodedTextPartBytes)
            {
                throw new EmlValidationException(
                    "BodyByteBudgetExceeded",
                    "The edited message body exceeds the bounded decoded-byte authoring limit.");
            }

            EmailDocumentWorkingCopyState nextState = _state.WithBody(kind, value);
            changed = ReplaceStateUnderLock(expectedGeneration: null, nextState);
        }

        if (changed is not null)
        {
            Changed?.Invoke(this, changed);
        }
    }

    /// <summary>
    /// Uses optimistic concurrency in two locked phases. The first phase checks the generation and
    /// capability and captures the HTML source. Parsing, splicing and the safety check then run
    /// without the lock. The second phase confirms nothing changed before committing.
    /// </summary>
    public void ApplyVisualHtmlBodyEdit(long expectedGeneration, string bodyHtml)
    {
        ArgumentNullException.ThrowIfNull(bodyHtml);
        // Checked before any lock is taken, so bad input never holds up other callers.
        EmailMutationValidator.ValidateWellFormedUnicode(bodyHtml, "HTML body");
        string currentSource;
        lock (_gate)
        {
            if (expectedGeneration != _generation)
            {
                throw new EmlLiveEditConflictException(
                    "The email changed after this Visual projection was created. The newer edit was preserved.");
            }

            // Visual mode edits only an existing HTML part; it cannot create one when the body is
            // absent.
            if (!_capabilities.VisualHtml.CanEdit || _state.HtmlBody is null)
            {
                throw new EmlMutationNotSupportedException(
                    _capabilities.VisualHtml.Code ?? "VisualHtmlLocked",
                    _capabilities.VisualHtml.Message ?? "This HTML body cannot be edited safely in Visual mode.");
            }

            currentSource = _state.HtmlBody;
        }

        HtmlSourceSpan bodySpan;
        string candidateHtml;
        string rejection;
        HtmlSourceAnalysis analysis = HtmlDocumentService.AnalyzeSource(currentSource, baseUri: null);
        // Rejects a truncated source map or a body boundary that cannot be located, since the
        // splice needs exact offsets.
        if (analysis.SourceMap.IsTruncated || !analysis.SourceMap.TryGetBodyContentSpan(out bodySpan))
        {
            throw new EmlMutationNotSupportedException(
                "AmbiguousHtmlBodyBoundary",
                "Visual editing requires one exact HTML body boundary.");
        }

        // Keeps everything outside the body span and replaces only what lies between Start and
        // End. With Start 12 and End 15 in a 29-character source, the result is the first 12
        // characters, then bodyHtml, then the last 14 characters.
        candidateHtml = string.Concat(
            currentSource.AsSpan(0, bodySpan.Start),
            bodyHtml.AsSpan(),
            currentSource.AsSpan(bodySpan.End));
        // Size is checked before the safety policy, so oversized markup is refused without being
        // scanned.
        if (candidateHtml.Length > _limits.MaxDecodedTextCharacters)
        {
            throw new EmlValidationException(
                "HtmlBodyTooLarge",
                "The edited HTML body exceeds the authoring safety limit.");
        }

        // The policy's rejection text becomes the exception message.
        if (!EmailHtmlAuthoringPolicy.IsSafe(candidateHtml, out rejection))
        {
            throw new EmlValidationException("UnsafeHtmlBody", rejection);
        }

        EmailWorkingCopyChangedEventArgs? changed;
        lock (_gate)
        {
            // Both the generation and the exact source are checked again, because another edit
            // could have landed while the lock was released.
            if (expectedGeneration != _generation ||
                !string.Equals(currentSource, _state.HtmlBody, StringComparison.Ordinal))
            {
                throw new EmlLiveEditConflictException(
                    "The email changed while this Visual edit was prepared. The newer edit was preserved.");
            }

            EmailDocumentWorkingCopyState nextState = _state.WithBody(EmailBodyKind.Html, candidateHtml);
            // Passing the generation makes ReplaceStateUnderLock repeat the conflict check inside
            // the same lock as the commit.
            changed = ReplaceStateUnderLock(expectedGeneration, nextState);
        }

        if (changed is not null)
        {
            Changed?.Invoke(this, changed);
        }
    }

    /// <summary>
    /// Replaces the whole state without a generation check.
    /// </summary>
    public void ReplaceState(EmailDocumentWorkingCopyState state)
    {
        ArgumentNullException.ThrowIfNull(state);
        // The named null can only bind to the long? parameter, so this call goes to the private
        // overload.
        ReplaceState(expectedGeneration: null, state);
    }

    public void ReplaceState(long expectedGeneration, EmailDocumentWorkingCopyState state)
    {
        ArgumentNullException.ThrowIfNull(state);
        // The cast selects the private long? overload instead of calling this method again.
        ReplaceState((long?)expectedGeneration, state);
    }

    /// <summary>
    /// Generation, baselines, state and capabilities are read under one lock, so the snapshot is
    /// internally consistent.
    /// </summary>
    public EmailDocumentSaveSnapshot CreateSaveSnapshot()
    {
        lock (_gate)
        {
            return new EmailDocumentSaveSnapshot(
                WorkingCopyId,
                _generation,
                _baselineDocument,
                _baselineState,
                _state,
                _capabilities);
        }
    }

    /// <summary>
    /// Binds consent to the current fingerprint and the full destination path; any later edit
    /// changes the fingerprint, and the consent then fails to match.
    /// </summary>
    public EmlUnsignedCopyConsent AuthorizeUnsignedCopy(string destinationPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(destinationPath);
        lock (_gate)
        {
            if (!_capabilities.RequiresUnsignedCopyConsent)
            {
                throw new InvalidOperationException("This message does not require unsigned-copy authorization.");
            }

            return new EmlUnsignedCopyConsent(
                WorkingCopyId,
                _state.Fingerprint,
                Path.GetFullPath(destinationPath));
        }
    }

    /// <summary>
    /// Makes the saved snapshot's state the new baseline and the saved document the new baseline
    /// document, then reclassifies capabilities. Edits made after the snapshot are kept and still
    /// count as dirty.
    /// </summary>
    internal void AdoptSave(EmailDocumentSaveSnapshot snapshot, EmlDocumentSaveResult result)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        ArgumentNullException.ThrowIfNull(result);
        EmailWorkingCopyChangedEventArgs changed;
        lock (_gate)
        {
            if (snapshot.WorkingCopyId != WorkingCopyId || result.WorkingCopyId != WorkingCopyId)
            {
                throw new ArgumentException("The EML save belongs to a different working copy.", nameof(result));
            }

            EmailDocumentWorkingCopyState previousState = _state;
            _baselineDocument = result.SavedDocument;
            _baselineState = snapshot.State;
            // When the current state equals the saved one in value, the snapshot's instance is
            // used, so baseline and current become the same object.
            if (_state.Equals(snapshot.State))
            {
                _state = snapshot.State;
            }

            _capabilities = EmailEditCapabilityClassifier.Classify(_baselineDocument, _limits);
            // Always advances, so any Visual projection or prepared edit made before the save now
            // conflicts.
            _generation++;
            // Example: a snapshot taken at generation 5 is saved after an edit made at generation
            // 6; the baseline becomes the generation-5 state, the current state stays the
            // generation-6 one, and the event reports dirty.
            changed = new EmailWorkingCopyChangedEventArgs(previousState, _state, _generation, !_baselineState.Equals(_state));
        }

        try
        {
            Changed?.Invoke(this, changed);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            // A disk save already succeeded; a UI subscriber fault must not roll the aggregate backward.
        }
    }

    /// <summary>
    /// Shared path for both public ReplaceState overloads.
    /// </summary>
    private void ReplaceState(long? expectedGeneration, EmailDocumentWorkingCopyState state)
    {
        EmailWorkingCopyChangedEventArgs? changed;
        lock (_gate)
        {
            changed = ReplaceStateUnderLock(expectedGeneration, state);
        }

        if (changed is not null)
        {
            Changed?.Invoke(this, changed);
        }
    }

    /// <summary>
    /// Caller must hold _gate. Order matters: conflict check, then the no-op check, then
    /// validation, and only then commit and increment.
    /// </summary>
    private EmailWorkingCopyChangedEventArgs? ReplaceStateUnderLock(
        long? expectedGeneration,
        EmailDocumentWorkingCopyState state)
    {
        if (expectedGeneration is { } expected && expected != _generation)
        {
            throw new EmlLiveEditConflictException(
                "The email changed after this edit was prepared. The newer working copy was preserved.");
        }

        // An equal state is a no-op: no validation, no generation change and no event.
        if (_state.Equals(state))
        {
            return null;
        }

        // Checks the change against the baseline rather than the previous state, so the rules
        // measure the total change from what was opened or last saved.
        EmailMutationValidator.ValidateTransition(_baselineState, state, _capabilities, _limits);
        EmailDocumentWorkingCopyState previousState = _state;
        _state = state;
        _generation++;
        return new EmailWorkingCopyChangedEventArgs(previousState, _state, _generation, !_baselineState.Equals(_state));
    }

    /// <summary>
    /// Builds the initial state from the parsed graph. A missing header becomes an empty string,
    /// and a missing body stays null.
    /// </summary>
    private static EmailDocumentWorkingCopyState CreateState(EmailDocumentGraph graph)
    {
        // Header names match case-insensitively, and only the first match is used when a header
        // repeats.
        static string FirstHeader(EmailDocumentGraph graph, string name)
        {
            return graph.Headers.FirstOrDefault(header =>
                header.Name.Equals(name, StringComparison.OrdinalIgnoreCase))?.DecodedValue ?? string.Empty;
        }

        return new EmailDocumentWorkingCopyState(
            graph.Subject,
            FirstHeader(graph, "From"),
            FirstHeader(graph, "To"),
            FirstHeader(graph, "Cc"),
            FirstHeader(graph, "Bcc"),
            FirstHeader(graph, "Reply-To"),
            graph.PlainTextBody?.Text,
            graph.HtmlBody?.Text);
    }
}

/// <summary>Immutable, versioned capture of state and file evidence for one save attempt.</summary>
public sealed class EmailDocumentSaveSnapshot
{
    internal EmailDocumentSaveSnapshot(
        Guid workingCopyId,
        long generation,
        EmlDocumentOpenResult baselineDocument,
        EmailDocumentWorkingCopyState baselineState,
        EmailDocumentWorkingCopyState state,
        EmailEditCapabilities capabilities)
    {
        WorkingCopyId = workingCopyId;
        Generation = generation;
        BaselineDocument = baselineDocument ?? throw new ArgumentNullException(nameof(baselineDocument));
        BaselineState = baselineState ?? throw new ArgumentNullException(nameof(baselineState));
        State = state ?? throw new ArgumentNullException(nameof(state));
        Capabilities = capabilities ?? throw new ArgumentNullException(nameof(capabilities));
    }

    public Guid WorkingCopyId { get; }

    public long Generation { get; }

    public EmlDocumentOpenResult BaselineDocument { get; }

    public EmailDocumentWorkingCopyState BaselineState { get; }

    public EmailDocumentWorkingCopyState State { get; }

    public EmailEditCapabilities Capabilities { get; }

    public string StateFingerprint => State.Fingerprint;

    public string BaselineFingerprint => BaselineState.Fingerprint;

    /// <summary>
    /// Compares by value, matching the working copy's own dirty check.
    /// </summary>
    public bool IsDirty => !State.Equals(BaselineState);
}

/// <summary>One-use proof that unsigned malicious-content loss was accepted for a single destination.</summary>
public sealed class EmlUnsignedCopyConsent
{
    /// <summary>
    /// Zero while unused; set to 1 by the first Consume call.
    /// </summary>
    private int _consumed;

    internal EmlUnsignedCopyConsent(Guid workingCopyId, string fingerprint, string destinationPath)
    {
        WorkingCopyId = workingCopyId;
        Fingerprint = fingerprint;
        DestinationPath = destinationPath;
    }

    internal Guid WorkingCopyId { get; }

    internal string Fingerprint { get; }

    internal string DestinationPath { get; }

    /// <summary>
    /// The consent is marked used before the match check, so a mismatched attempt also uses it up.
    /// When two calls race, only the one that sees 0 passes the first check.
    /// </summary>
    internal void Consume(Guid workingCopyId, string fingerprint, string destinationPath)
    {
        if (Interlocked.Exchange(ref _consumed, 1) != 0)
        {
            throw new EmlValidationException("UnsignedCopyConsentAlreadyUsed", "Unsigned-copy authorization can be used only once.");
        }

        if (WorkingCopyId != workingCopyId ||
            !string.Equals(Fingerprint, fingerprint, StringComparison.Ordinal) ||
            !string.Equals(DestinationPath, Path.GetFullPath(destinationPath), StringComparison.OrdinalIgnoreCase))
        {
            throw new EmlValidationException(
                "UnsignedCopyConsentMismatch",
                "Unsigned-copy authorization does not match this exact email revision and destination.");
        }
    }
}

/// <summary>Immutable EML document-level adapter over state, validation, candidate building, and saving.</summary>
public sealed class EmlDocumentWorkspace : IDocumentWorkspace, IAsyncDisposable
{
    /// <summary>
    /// Built with the same effective limits as the working copy.
    /// </summary>
    private readonly EmlCandidateBuilder _candidateBuilder;
    private int _disposed;

    public Guid WorkspaceId { get; } = Guid.NewGuid();

    public EmlDocumentWorkspace(EmlDocumentOpenResult document, EmlDocumentLimits? limits = null)
    {
        // The limits are resolved once so the working copy and the candidate builder always share
        // them.
        EmlDocumentLimits effectiveLimits = limits ?? new EmlDocumentLimits(
            67_108_864, 4_194_304, 4_096, 131_072, 1_024, 32, 16, 2_048, 1_048_576, 8_388_608, 33_554_432, 8_388_608, 512);
        WorkingCopy = EmailDocumentWorkingCopy.Create(document ?? throw new ArgumentNullException(nameof(document)), effectiveLimits);
        _candidateBuilder = new EmlCandidateBuilder(effectiveLimits);
    }

    public DocumentFormatDefinition Definition => DocumentFormatRegistry.Get(DocumentFormat.EmailRfc822);

    public DocumentFormat Format => Definition.Format;

    /// <summary>
    /// These read from the baseline document, so they follow each save adopted by the working copy.
    /// </summary>
    public string? SourcePath => Document.SourcePath;

    public DateTime? LastWriteTimeUtc => Document.LastWriteTimeUtc;

    /// <summary>
    /// A single Error diagnostic lowers the level to Limited.
    /// </summary>
    public DocumentCompatibilityLevel CompatibilityLevel =>
        Graph.Diagnostics.Any(diagnostic => diagnostic.Severity == EmailDiagnosticSeverity.Error)
            ? DocumentCompatibilityLevel.Limited
            : DocumentCompatibilityLevel.FullFidelity;

    /// <summary>
    /// Includes every diagnostic above Information severity.
    /// </summary>
    public IReadOnlyList<string> CompatibilityWarnings =>
        Graph.Diagnostics
            .Where(diagnostic => diagnostic.Severity is not EmailDiagnosticSeverity.Information)
            .Select(diagnostic => diagnostic.Message)
            .ToArray();

    public EmlDocumentOpenResult Document => WorkingCopy.BaselineDocument;

    public EmailDocumentGraph Graph => Document.Graph;

    public EmailDocumentWorkingCopy WorkingCopy { get; }

    public EmailDocumentWorkingCopyState State => WorkingCopy.State;

    public EmailEditCapabilities EditCapabilities => WorkingCopy.Capabilities;

    public bool IsDirty => WorkingCopy.IsDirty;

    public long Generation => WorkingCopy.Generation;

    public void SetHeader(EmailMutableHeader header, string value)
    {
        WorkingCopy.SetHeader(header, value);
    }

    public void SetBody(EmailBodyKind kind, string value)
    {
        WorkingCopy.SetBody(kind, value);
    }

    public void ApplyVisualHtmlBodyEdit(long expectedGeneration, string bodyHtml)
    {
        WorkingCopy.ApplyVisualHtmlBodyEdit(expectedGeneration, bodyHtml);
    }

    public EmailDocumentSaveSnapshot CreateSaveSnapshot()
    {
        return WorkingCopy.CreateSaveSnapshot();
    }

    public EmlUnsignedCopyConsent AuthorizeUnsignedCopy(string destinationPath)
    {
        return WorkingCopy.AuthorizeUnsignedCopy(destinationPath);
    }

    /// <summary>
    /// Builds from a fresh snapshot each call. A preview is used only when both destinationPath and
    /// options are null; otherwise Build gets both values as passed.
    /// </summary>
    public EmlSourceTextProjection GetCurrentSourceTextProjection(
        int maxBytes,
        string? destinationPath = null,
        EmlSaveOptions? options = null)
    {
        EmailDocumentSaveSnapshot snapshot = WorkingCopy.CreateSaveSnapshot();
        EmlCandidateDocument candidate = destinationPath is null && options is null
            ? _candidateBuilder.BuildPreview(snapshot)
            : _candidateBuilder.Build(snapshot, destinationPath!, options!);
        return candidate.GetSourceTextProjection(maxBytes);
    }

    public EmlCandidateDocument CreateCurrentCandidatePreview()
    {
        return _candidateBuilder.BuildPreview(WorkingCopy.CreateSaveSnapshot());
    }

    /// <summary>
    /// Volatile read of the flag that DisposeAsync sets.
    /// </summary>
    public bool IsDisposed => Volatile.Read(ref _disposed) != 0;

    /// <summary>
    /// Only sets the disposed flag; repeated calls leave it at 1.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        Interlocked.Exchange(ref _disposed, 1);
        return ValueTask.CompletedTask;
    }
}
