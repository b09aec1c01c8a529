/*
 * Saves an email working copy as an .eml file by building a candidate, staging it to a hidden
 * temporary file beside the destination, reading it back and reopening it for verification, then
 * swapping it into place. SaveAsync takes the working copy's save gate, and SaveCoreAsync then
 * snapshots state, checks the save disposition and consent, and compares the destination with a
 * captured state made of existence, hash, length, timestamp and attributes. The destination is
 * checked again just before File.Replace or File.Move. CaptureDestinationPreconditionAsync
 * produces the state that a Save As to a different path requires. Deletion of the temporary file
 * is attempted on every exit, and a failed cleanup is either attached to the operation's exception
 * or thrown as an IOException.
 */
using System.Security.Cryptography;
using CalleVia.Models;

namespace CalleVia.Services;

/// <summary>The newly opened, immutable result of an atomic native .eml save.</summary>
public sealed class EmlDocumentSaveResult
{
    /// <summary>
    /// Copies the diagnostics into a read-only array, so later changes to the caller's sequence are
    /// not seen. A null savedDocument throws, and a null diagnostics sequence fails inside ToArray.
    /// </summary>
    internal EmlDocumentSaveResult(
        Guid workingCopyId,
        EmlDocumentOpenResult savedDocument,
        string stateFingerprint,
        bool published,
        bool preservedOriginalBytes,
        IEnumerable<EmailSaveDiagnostic> diagnostics)
    {
        WorkingCopyId = workingCopyId;
        SavedDocument = savedDocument ?? throw new ArgumentNullException(nameof(savedDocument));
        StateFingerprint = stateFingerprint;
        Published = published;
        PreservedOriginalBytes = preservedOriginalBytes;
        Diagnostics = Array.AsReadOnly(diagnostics.ToArray());
    }

    public Guid WorkingCopyId { get; }

    /// <summary>
    /// Reads through to the reopened document and throws instead of returning null, so a result
    /// without a source path is treated as invalid.
    /// </summary>
    public string Path => SavedDocument.SourcePath
        ?? throw new InvalidOperationException("A saved EML document must have a path.");

    public DateTime LastWriteTimeUtc => SavedDocument.LastWriteTimeUtc
        ?? throw new InvalidOperationException("A saved EML document must have a timestamp.");

    public string StateFingerprint { get; }

    /// <summary>
    /// False for a clean save to the source path, where nothing is written and the baseline
    /// document is returned as it was.
    /// </summary>
    public bool Published { get; }

    /// <summary>
    /// True whenever the snapshot was not dirty; it is also true for a clean Save As, which does
    /// write a new file.
    /// </summary>
    public bool PreservedOriginalBytes { get; }

    public IReadOnlyList<EmailSaveDiagnostic> Diagnostics { get; }

    public string? SavedSha256Hex => SavedDocument.SourceSha256Hex;

    public EmlDocumentOpenResult Document => SavedDocument;

    internal EmlDocumentOpenResult SavedDocument { get; }
}

/// <summary>
/// Publishes independently constructed MimeKit output without replaying the UI edit log.
/// </summary>
public sealed class EmlSaveService
{
    /// <summary>
    /// 64 KiB buffer shared by the staged write and by both read paths that hash or reload files.
    /// </summary>
    private const int CopyBufferSize = 64 * 1024;

    private readonly EmlDocumentService _documents;
    private readonly EmlCandidateBuilder _candidates;
    /// <summary>
    /// Optional hook awaited with the destination path after semantic verification and before the
    /// final destination re-check.
    /// </summary>
    private readonly Func<string, CancellationToken, Task>? _beforePublishAsync;
    /// <summary>
    /// Optional hook awaited with the temporary path after the staged file is written and closed,
    /// before it is read back.
    /// </summary>
    private readonly Func<string, CancellationToken, Task>? _beforeStagedVerificationAsync;

    public EmlSaveService(EmlDocumentService documents)
        : this(documents, beforePublishAsync: null)
    {
    }

    internal EmlSaveService(
        EmlDocumentService documents,
        Func<string, CancellationToken, Task>? beforePublishAsync,
        Func<string, CancellationToken, Task>? beforeStagedVerificationAsync = null)
    {
        _documents = documents ?? throw new ArgumentNullException(nameof(documents));
        // The candidate builder uses the same size limits as the document service that later
        // reopens the staged bytes.
        _candidates = new EmlCandidateBuilder(documents.Limits);
        _beforePublishAsync = beforePublishAsync;
        _beforeStagedVerificationAsync = beforeStagedVerificationAsync;
    }

    /// <summary>
    /// Saves a declared EML editor session and returns its new baseline. The workspace's saving
    /// gate is acquired before its immutable state is snapped so save and tab replacement cannot
    /// interleave.
    /// </summary>
    public Task<EmlDocumentSaveResult> SaveAsync(
        EmlDocumentWorkspace workspace,
        string destinationPath,
        EmlSaveOptions? options = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(workspace);
        // Forwards the workspace's current working copy; the gate is acquired in the overload
        // below.
        return SaveAsync(workspace.WorkingCopy, destinationPath, options, cancellationToken);
    }

    public async Task<EmlDocumentSaveResult> SaveAsync(
        EmailDocumentWorkingCopy workingCopy ,
        string destinationPath,
        EmlSaveOptions? options = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(workingCopy);

        // The wait sits outside the try, so a cancelled or failed wait never reaches the Release
        // in the finally block for a gate it does not hold.
        await workingCopy.SaveGate.WaitAsync(cancellationToken)
            .ConfigureAwait(false);
        try
        {
            // The gate owns the active working copy and serializes its snapshot, dialog-result
            // check, path preparation and publication.
            return await SaveCoreAsync(workingCopy, destinationPath, options, cancellationToken)
                .ConfigureAwait(false);
        }
        finally
        {
            workingCopy.SaveGate.Release();
        }
    }

    /// <summary>
    /// Used before a Save As to record what the chosen path holds now. A directory at the path
    /// throws, and a missing file yields Exists false with a null hash.
    /// </summary>
    public async Task<EmlDestinationPrecondition> CaptureDestinationPreconditionAsync(
        string destinationPath, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(destinationPath);
        string destination = ValidateDestinationPath(destinationPath);
        DestinationState state = await CaptureDestinationAsync(destination, cancellationToken)
            .ConfigureAwait(false);
        return new EmlDestinationPrecondition(
            destination,
            state.Exists,
            state.Sha256,
            state.LastWriteTimeUtc,
            state.Length,
            state.Attributes);
    }

    private async Task<EmlDocumentSaveResult> SaveCoreAsync(
        EmailDocumentWorkingCopy workingCopy,
        string destinationPath,
        EmlSaveOptions? options,
        CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(destinationPath);
        // Null options become an instance built from two null arguments, so the code below can
        // read option members without null checks.
        options ??= new EmlSaveOptions(null, null);

        cancellationToken.ThrowIfCancellationRequested();
        // The snapshot is taken once under the gate, and every later check reads it rather than
        // the live working copy.
        EmailDocumentSaveSnapshot snapshot = workingCopy.CreateSaveSnapshot();
        string destination = ValidateDestinationPath(destinationPath);
        string? sourcePath = snapshot.BaselineDocument.SourcePath;
        // A document with no source path is never treated as same-source, so its save takes the
        // Save As branch and needs a precondition.
        bool sameSource = sourcePath is not null && PathsEqual(sourcePath, destination);

        // A refused disposition blocks only dirty saves; a clean snapshot continues past this
        // check.
        if (snapshot.IsDirty && snapshot.Capabilities.SaveDisposition == EmailSaveDisposition.Refused)
        {
            throw new EmlMutationNotSupportedException(
                snapshot.Capabilities.ReasonCode ?? "EmailMutationRefused",
                snapshot.Capabilities.Message ?? "This message cannot be edited safely.");
        }

        // Writing edits back over the source requires NativeSave; other non-refused dispositions
        // are limited to a different path.
        if (sameSource && snapshot.IsDirty &&
            snapshot.Capabilities.SaveDisposition != EmailSaveDisposition.NativeSave)
        {
            throw new EmlMutationNotSupportedException(
                snapshot.Capabilities.ReasonCode ?? "NativeSaveNotAllowed",
                snapshot.Capabilities.Message ?? "This message can only be saved to a different path.");
        }

        if (snapshot.IsDirty && snapshot.Capabilities.RequiresUnsignedCopyConsent)
        {
            if (options.UnsignedCopyConsent is null)
            {
                throw new EmlValidationException(
                    "UnsignedCopyConsentRequired",
                    "This edit requires explicit authorization to create an unsigned copy.");
            }

            // Consent is required and used only for dirty saves, and it is handed the working copy
            // id, state fingerprint and destination of this exact save.
            options.UnsignedCopyConsent.Consume(
                snapshot.WorkingCopyId, snapshot.StateFingerprint, destination);
        }

        DestinationState destinationBaseline;
        if (sameSource)
        {
            // For a save back to the source, the file on disk must still hash to the bytes the
            // baseline was opened from; any outside change aborts the save without writing.
            destinationBaseline = await CaptureDestinationAsync(destination, cancellationToken).ConfigureAwait(false);
            if (!destinationBaseline.Exists ||
                !CryptographicOperations.FixedTimeEquals(destinationBaseline.Sha256, snapshot.BaselineDocument.GetSourceSha256()))
            {
                throw new EmlSourceConflictException(
                    "The source EML changed outside CalleVia. The external revision was preserved.");
            }

            // A same-path precondition is optional, but when one is given it must match both the
            // path and the live state.
            if (options.DestinationPrecondition is not null)
            {
                EnsurePreconditionMatchesPath(options.DestinationPrecondition, destination);
                if (!DestinationStatesEqual(FromPrecondition(options.DestinationPrecondition), destinationBaseline))
                {
                    throw new EmlDestinationConflictException(
                        "The source no longer matches the state approved for overwrite.");
                }
            }
        }
        else
        {
            // Save As has no baseline hash to trust, so the caller-captured precondition becomes
            // the baseline that all later re-checks compare against.
            EmlDestinationPrecondition precondition = options.DestinationPrecondition
                ?? throw new EmlValidationException(
                    "DestinationPreconditionRequired",
                    "Save As requires a destination precondition captured after path and overwrite approval.");
            EnsurePreconditionMatchesPath(precondition, destination);
            destinationBaseline = FromPrecondition(precondition);

            // A first comparison is made before any candidate is built, so a destination changed
            // since approval fails early.
            DestinationState current = await CaptureDestinationAsync(destination, cancellationToken)
                .ConfigureAwait(false);
            if (!DestinationStatesEqual(destinationBaseline, current))
            {
                throw new EmlDestinationConflictException(
                    "The selected EML destination changed after overwrite approval. It was not overwritten.");
            }
        }

        // Build and verify the complete immutable candidate before publication. A clean same-path
        // save is already represented by its safe original payload and is not rewritten.
        EmlCandidateDocument candidate = _candidates.Build(snapshot, destination, options);
        byte[] candidateBytes = candidate.GetBytes();
        // A clean save to the same path returns the baseline document unchanged and skips the
        // staging and publication steps below.
        if (sameSource && !snapshot.IsDirty)
        {
            return new EmlDocumentSaveResult(
                snapshot.WorkingCopyId,
                snapshot.BaselineDocument,
                snapshot.StateFingerprint,
                published: false,
                preservedOriginalBytes: true,
                candidate.Diagnostics);
        }

        // Checked against the baseline here and again against the live state before publication.
        ThrowIfReadOnly(destinationBaseline);
        string directory = Path.GetDirectoryName(destination)
            ?? throw new InvalidOperationException("The selected EML path has no parent directory.");
        Directory.CreateDirectory(directory);
        // Builds a hidden name in the destination directory; for example, note.eml stages as
        // .note.eml.<32 hex digits>.tmp. Keeping it in the same directory lets the final Replace
        // or Move happen within one directory.
        string temporaryPath = Path.Combine(
            directory, $".{Path.GetFileName(destination)}.{Guid.NewGuid():N}.tmp");

        // Records any failure so the finally block can attach a cleanup warning to it instead of
        // replacing it with a new exception.
        Exception? operationError = null;
        try
        {
            // CreateNew fails if the name already exists, FileShare.None blocks other opens while
            // writing, and WriteThrough asks the OS to write past its cache.
            await using (var stream = new FileStream(
                    temporaryPath, FileMode.CreateNew, FileAccess.Write,
                    FileShare.None, CopyBufferSize, FileOptions.Asynchronous | FileOptions.WriteThrough))
            {
                await stream.WriteAsync(candidateBytes, cancellationToken).ConfigureAwait(false);
                await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
            }

            if (_beforeStagedVerificationAsync is not null)
            {
                await _beforeStagedVerificationAsync(temporaryPath, cancellationToken)
                    .ConfigureAwait(false);
            }

            // Verify the bytes actually staged on disk, rather than the stream object after close.
            byte[] stagedBytes = await ReadStableStagedBytesAsync(
                    temporaryPath, cancellationToken)
                .ConfigureAwait(false);
            // The bytes read back from disk must hash the same as the candidate; the hashes are
            // compared in fixed time.
            if (!CryptographicOperations.FixedTimeEquals(
                    SHA256.HashData(stagedBytes), SHA256.HashData(candidateBytes)))
            {
                throw new EmlFidelityException("The staged EML bytes differ from the verified candidate.");
            }

            // The staged bytes are reopened as if they came from the destination, and that
            // reopened document is what the result later carries.
            EmlDocumentOpenResult prepared = await _documents
                .OpenPreparedBytesAsync(stagedBytes, destination, null, cancellationToken)
                .ConfigureAwait(false);
            VerifySemantics(snapshot, candidate, prepared);

            if (_beforePublishAsync is not null)
            {
                await _beforePublishAsync(destination, cancellationToken).ConfigureAwait(false);
            }

            // Re-check immediately before publication; the destination may have changed while
            // the staged bytes were being verified.
            DestinationState prePublish = await CaptureDestinationAsync(destination, cancellationToken)
                .ConfigureAwait(false);
            // A file created, changed or removed since the baseline was captured makes this
            // comparison fail, so the save aborts before publication.
            if (!DestinationStatesEqual(destinationBaseline, prePublish))
            {
                throw new EmlDestinationConflictException(
                    "The selected EML destination changed while the save was being prepared. It was not overwritten.");
            }

            ThrowIfReadOnly(prePublish);
            // Last cancellation point; once Replace or Move has run, the save is not rolled back.
            cancellationToken.ThrowIfCancellationRequested();
            if (destinationBaseline.Exists)
            {
                // Replace's third parameter is the destination backup. CalleVia deliberately
                // does not retain EML backups; the temporary file is removed in the finally block.
                File.Replace(temporaryPath, destination, null, ignoreMetadataErrors: true);
            }
            else
            {
                // Move without overwrite throws if a file appeared at the destination after the
                // re-check, rather than replacing it.
                File.Move(temporaryPath, destination);
            }

            // Falls back to the current UTC time when the new file's timestamp cannot be read.
            DateTime timestamp = TryGetLastWriteTimeUtc(destination) ?? DateTime.UtcNow;
            EmlDocumentOpenResult saved = prepared.Reidentify(destination, timestamp);
            var result = new EmlDocumentSaveResult(
                snapshot.WorkingCopyId,
                saved,
                snapshot.StateFingerprint,
                published: true,
                preservedOriginalBytes: !snapshot.IsDirty,
                candidate.Diagnostics);
            // The working copy adopts the new baseline only after the file is in place and the
            // result is built.
            workingCopy.AdoptSave(snapshot, result);
            return result;
        }
        catch (Exception error)
        {
            operationError = error;
            throw;
        }
        finally
        {
            // Runs on success too. After a successful Replace or Move the temporary name no longer
            // exists, so cleanup reports success at once. If cleanup fails after a successful
            // save, an IOException is thrown even though the file is already published and
            // adopted.
            if (!TryDeleteTemporary(temporaryPath, out Exception? cleanupError))
            {
                string warning =
                    $"Sensitive temporary EML data could not be removed from '{temporaryPath}': {cleanupError?.Message}";
                if (operationError is not null)
                {
                    // The original exception keeps propagating, and the warning travels in its
                    // Data under this key.
                    operationError.Data["EmlTemporaryCleanupWarning"] = warning;
                }
                else
                {
                    throw new IOException(warning, cleanupError);
                }
            }
        }
    }

    /// <summary>
    /// Checks the reopened staged document against what was authored. Each expected header must be
    /// absent when its value is null and otherwise appear exactly once with an equivalent value.
    /// Bodies are checked only when they differ from the baseline, and transport-authentication
    /// headers must be gone when the candidate removed them.
    /// </summary>
    private static void VerifySemantics(
        EmailDocumentSaveSnapshot snapshot,
        EmlCandidateDocument candidate,
        EmlDocumentOpenResult prepared)
    {
        foreach ((EmailMutableHeader header, string? expected) in candidate.ExpectedHeaders)
        {
            string name = EmailEditCapabilityClassifier.HeaderName(header);
            // Header names match case-insensitively, so two headers differing only in case count
            // as duplicates and fail the single-instance rule.
            EmailHeaderField[] actual = prepared.Graph.Headers
                .Where(field => field.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
                .ToArray();
            if (expected is null)
            {
                if (actual.Length != 0)
                {
                    throw new EmlFidelityException(
                        $"Reopen verification found an unexpected {name} header.");
                }
            }
            else if (actual.Length != 1 || !HeaderValuesEquivalent(header, expected, actual[0].DecodedValue))
            {
                throw new EmlFidelityException(
                    $"Reopen verification failed for the authored {name} header.");
            }
        }

        // Checked only when the plain-text body was edited. For example, with a baseline of "Hi"
        // and an edit to "Hello", the reopened text must be exactly "Hello". A missing text part
        // yields null and fails unless the authored body is also null.
        if (!string.Equals(snapshot.BaselineState.PlainTextBody, snapshot.State.PlainTextBody, StringComparison.Ordinal) &&
            !string.Equals(snapshot.State.PlainTextBody, prepared.Graph.PlainTextBody?.Text, StringComparison.Ordinal))
        {
            throw new EmlFidelityException("Reopen verification failed for the authored plain-text body.");
        }

        if (!string.Equals(snapshot.BaselineState.HtmlBody, snapshot.State.HtmlBody, StringComparison.Ordinal) &&
            !string.Equals(snapshot.State.HtmlBody, prepared.Graph.HtmlBody?.Text, StringComparison.Ordinal))
        {
            throw new EmlFidelityException("Reopen verification failed for the authored HTML body.");
        }

        if (candidate.RemovedTransportAuthentication &&
            prepared.Graph.Headers.Any(header =>
                EmailEditCapabilityClassifier.IsTransportAuthenticationHeader(header.Name)))
        {
            throw new EmlFidelityException("Reopen verification found stale transport-authentication headers.");
        }
    }

    /// <summary>
    /// Subject is compared exactly. Other headers are parsed as MimeKit address lists and
    /// reformatted without encoding, so differences that survive parsing and reformatting do not
    /// fail the check. A parse failure on either side returns false.
    /// </summary>
    private static bool HeaderValuesEquivalent(
        EmailMutableHeader header, string expected, string actual)
    {
        if (header == EmailMutableHeader.Subject)
        {
            return string.Equals(expected, actual, StringComparison.Ordinal);
        }

        try
        {
            string expectedCanonical = MimeKit.InternetAddressList.Parse(expected)
                .ToString(MimeKit.FormatOptions.Default, encode: false);
            string actualCanonical = MimeKit.InternetAddressList.Parse(actual)
                .ToString(MimeKit.FormatOptions.Default, encode: false);
            return string.Equals(expectedCanonical, actualCanonical, StringComparison.Ordinal);
        }
        catch (MimeKit.ParseException)
        {
            return false;
        }
    }

    /// <summary>
    /// Produces a comparable state for a path. It rejects directories, reparse points and files
    /// over the source size limit. A missing file gives Exists false, zero length and Normal
    /// attributes. For an existing file it hashes the contents and then re-reads the metadata.
    /// </summary>
    private async Task<DestinationState> CaptureDestinationAsync(
        string path, CancellationToken cancellationToken)
    {
        if (Directory.Exists(path))
        {
            throw new EmlValidationException("DestinationIsDirectory", "The selected EML destination is a directory.");
        }

        if (!File.Exists(path))
        {
            return new DestinationState(false, null, null, 0, FileAttributes.Normal);
        }

        var info = new FileInfo(path);
        if ((info.Attributes & FileAttributes.ReparsePoint) != 0)
        {
            throw new EmlValidationException(
                "DestinationReparsePoint", "Saving through a destination file reparse point is not allowed.");
        }
        // The size limit is checked before hashing, so an oversized destination is never read.
        if (info.Length > _documents.Limits.MaxSourceBytes)
        {
            throw new EmlValidationException(
                "DestinationTooLarge", "The existing EML destination exceeds the bounded overwrite-inspection limit.");
        }

        long beforeLength = info.Length;
        DateTime beforeWrite = info.LastWriteTimeUtc;
        FileAttributes beforeAttributes = info.Attributes;

        await using var stream = new FileStream(
            path, FileMode.Open, FileAccess.Read, FileShare.Read,
            CopyBufferSize, FileOptions.Asynchronous | FileOptions.SequentialScan);
        byte[] hash = await SHA256.HashDataAsync(stream, cancellationToken).ConfigureAwait(false);
        info.Refresh();
        // Length, timestamp and attributes must be unchanged from before hashing, and the length
        // must equal the stream's; any difference means the hash may not describe a single version
        // of the file.
        if (!info.Exists || info.Length != stream.Length || info.Length != beforeLength ||
            info.LastWriteTimeUtc != beforeWrite || info.Attributes != beforeAttributes)
        {
            throw new EmlDestinationConflictException("The EML destination changed while it was inspected.");
        }

        return new DestinationState(
            true, hash, info.LastWriteTimeUtc, info.Length, info.Attributes);
    }

    /// <summary>
    /// Reads the staged file whole, bounded by the source size limit. It fails if the file is
    /// missing, is a reparse point, comes up short, has extra bytes, or shows different metadata
    /// after the read.
    /// </summary>
    private async Task<byte[]> ReadStableStagedBytesAsync(
        string path, CancellationToken cancellationToken)
    {
        var before = new FileInfo(path);
        if (!before.Exists)
        {
            throw new EmlFidelityException("The staged EML file disappeared before verification.");
        }
        if ((before.Attributes & FileAttributes.ReparsePoint) != 0)
        {
            throw new EmlValidationException("StagedReparsePoint", "The staged EML file became a reparse point and was rejected.");
        }
        if (before.Length > _documents.Limits.MaxSourceBytes)
        {
            throw new EmlFidelityException("The staged EML file exceeds the source safety limit.");
        }

        long length = before.Length;
        DateTime timestamp = before.LastWriteTimeUtc;
        FileAttributes attributes = before.Attributes;
        // The checked cast throws OverflowException for a length above int.MaxValue, though the
        // limit check above is applied first.
        var bytes = new byte[checked((int)length)];

        await using (var stream = new FileStream(
            path, FileMode.Open, FileAccess.Read, FileShare.Read,
            CopyBufferSize, FileOptions.Asynchronous | FileOptions.SequentialScan))
        {
            int offset = 0;
            while (offset < bytes.Length)
            {
                int read = await stream.ReadAsync(
                        bytes.AsMemory(offset), cancellationToken)
                    .ConfigureAwait(false);
                // A zero-byte read before the buffer is full means the file is now shorter than
                // the length recorded at the start.
                if (read == 0)
                {
                    throw new EmlFidelityException("The staged EML file was truncated during verification.");
                }

                offset += read;
            }

            // A resized file cannot rely on Length less the bytes read; verify end-of-file exactly.
            if (await stream.ReadAsync(new byte[1], cancellationToken).ConfigureAwait(false) != 0)
            {
                throw new EmlFidelityException("The staged EML file grew during verification.");
            }
        }

        // A fresh FileInfo is created so the comparison sees the current metadata instead of
        // values cached at the start.
        var after = new FileInfo(path);
        if (!after.Exists || after.Length != length || after.LastWriteTimeUtc != timestamp ||
            after.Attributes != attributes || (after.Attributes & FileAttributes.ReparsePoint) != 0)
        {
            throw new EmlFidelityException("The staged EML file changed during verification.");
        }

        return bytes;
    }

    /// <summary>
    /// Two missing states are equal whatever their other fields hold. Existing states must match in
    /// length, timestamp and attributes and must both have equal hashes. For example, a
    /// precondition captured while the path was empty no longer matches once any file appears
    /// there.
    /// </summary>
    private static bool DestinationStatesEqual(DestinationState first, DestinationState second)
    {
        return first.Exists == second.Exists &&
            (!first.Exists ||
             (first.Length == second.Length &&
              first.LastWriteTimeUtc == second.LastWriteTimeUtc &&
              first.Attributes == second.Attributes &&
              first.Sha256 is not null && second.Sha256 is not null &&
              CryptographicOperations.FixedTimeEquals(first.Sha256, second.Sha256)));
    }

    /// <summary>
    /// Converts a caller-captured precondition into the same shape that CaptureDestinationAsync
    /// returns, so one comparison serves both.
    /// </summary>
    private static DestinationState FromPrecondition(EmlDestinationPrecondition precondition)
    {
        return new DestinationState(
            precondition.Exists,
            precondition.GetSha256(),
            precondition.LastWriteTimeUtc,
            precondition.Length,
            precondition.Attributes);
    }

    private static void EnsurePreconditionMatchesPath(EmlDestinationPrecondition precondition, string destination)
    {
        if (!PathsEqual(precondition.Path, destination))
        {
            throw new EmlValidationException(
                "DestinationPreconditionPathMismatch",
                "The destination precondition belongs to a different path.");
        }
    }

    /// <summary>
    /// The read-only attribute matters only for an existing file; a missing destination always
    /// passes.
    /// </summary>
    private static void ThrowIfReadOnly(DestinationState state)
    {
        if (state.Exists && (state.Attributes & FileAttributes.ReadOnly) != 0)
        {
            throw new EmlReadOnlyDestinationException(
                "The selected EML destination is read-only. Choose a different path.");
        }
    }

    /// <summary>
    /// Compares full paths with an ordinal comparison that ignores case, so relative and absolute
    /// forms of one path count as equal.
    /// </summary>
    private static bool PathsEqual(string first, string second)
    {
        return string.Equals(Path.GetFullPath(first), Path.GetFullPath(second), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns the full path only if it ends in .eml and has no colon after its root. For example,
    /// C:\mail\a.eml:x.eml passes the extension check but is rejected because its remainder after
    /// C:\ contains a colon.
    /// </summary>
    private static string ValidateDestinationPath(string destinationPath)
    {
        string full = Path.GetFullPath(destinationPath);
        if (!string.Equals(Path.GetExtension(full), ".eml", StringComparison.OrdinalIgnoreCase))
        {
            throw new NotSupportedException("Email messages must be saved with an .eml extension.");
        }

        string root = Path.GetPathRoot(full) ?? string.Empty;
        if (full.AsSpan(root.Length).Contains(':'))
        {
            throw new EmlValidationException(
                "AlternateDataStreamPath",
                "NTFS alternate-data-stream destinations are not allowed for EML files.");
        }

        return full;
    }

    /// <summary>
    /// Returns null only for I/O and access errors; any other exception propagates.
    /// </summary>
    private static DateTime? TryGetLastWriteTimeUtc(string path)
    {
        try
        {
            return File.GetLastWriteTimeUtc(path);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// Makes up to three delete attempts and reports success once the file is absent. The error
    /// output holds the last caught exception, and the final existence check decides the result
    /// after all attempts have failed.
    /// </summary>
    private static bool TryDeleteTemporary(string path, out Exception? error)
    {
        error = null;
        for (int attempt = 0; attempt < 3; attempt++)
        {
            try
            {
                if (!File.Exists(path))
                {
                    return true;
                }

                File.Delete(path);
                if (!File.Exists(path))
                {
                    return true;
                }
            }
            catch (Exception deleteError) when (deleteError is IOException or UnauthorizedAccessException)
            {
                error = deleteError;
                // A transient antivirus/indexer sharing violation should not answer immediately.
                Thread.Yield();
            }
        }

        return !File.Exists(path);
    }

    /// <summary>
    /// Snapshot of a destination used for comparisons; Sha256 and LastWriteTimeUtc are null when
    /// the file does not exist.
    /// </summary>
    private sealed record DestinationState(
        bool Exists,
        byte[]? Sha256,
        DateTime? LastWriteTimeUtc,
        long Length,
        FileAttributes Attributes);
}
