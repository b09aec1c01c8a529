/*
 * Holds the editable model of one email draft as semantic state values and turns every edit into a
 * guarded transition. Public setters validate input, then Mutate swaps the state under _gate,
 * records an undo entry that may merge with the previous one, bumps the generation, recomputes the
 * persistence state and raises Changed after the lock is released. Saving is a two-step protocol:
 * CreateSaveRequest captures a snapshot, and ApplySaveReceipt moves the acknowledged baseline only
 * to that snapshot's fingerprint. Send, schedule and discard each issue a request with a fresh
 * operation ID and freeze the draft until ApplyTerminalReceipt either finalizes it or returns it
 * to Active. Sameness of draft content is decided by ordinal comparison of fingerprints.
 */
using System.Collections;
using System.Collections.Concurrent;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Windows;
using AngleSharp;
using AngleSharp.Html.Dom;
using AngleSharp.Html.Parser;
using MimeKit;
using Ixberex.Documents;
using Path = System.IO.Path;

namespace Ixberex.Editor.Email.Composer
{
    /// <summary>
    /// Owns the complete semantic model of one foreground composition. The host owns rendering, keyboard
    /// focus, picker affordances, progress presentation, and transport. A UI-thread host mutates the
    /// workspace directly, while background genesis work may initialize the canonical HTML only while
    /// the first body mutation remains the initial value. Every public method must be called from the
    /// host's synchronization context.
    /// </summary>
    public sealed class EmailDraftWorkspace
    {
        /// <summary>
        /// Caps the undo stack by count; TrimHistoryUnderLock drops the oldest entries first once
        /// more than 100 exist.
        /// </summary>
        public const int MaximumUndoEntries = 100;
        /// <summary>
        /// A second cap, on the summed EstimatedCharacters of all undo entries. Because each entry
        /// counts both its before and after state, a state shared by two adjacent entries is
        /// counted twice.
        /// </summary>
        public const long MaximumUndoCharacters = 64L * 1024 * 1024;
        /// <summary>
        /// Consecutive edits with the same history key merge into one undo step while each arrives
        /// within 850 ms of the previous merged edit; the window slides because a merge refreshes
        /// the entry's timestamp.
        /// </summary>
        private static readonly TimeSpan CoalescingWindow = TimeSpan.FromMilliseconds(850);

        /// <summary>
        /// Supplies the current time for the future-time check in CreateScheduleRequest and falls
        /// back to TimeProvider.System; undo coalescing reads DateTime.UtcNow instead.
        /// </summary>
        private readonly TimeProvider _timeProvider;
        private readonly object _gate = new();
        /// <summary>
        /// Undo stack with its top at the end of the list; each entry holds the states before and
        /// after one edit or one merged burst of edits.
        /// </summary>
        private readonly List<EmailDraftHistoryEntry> _undo = new();
        /// <summary>
        /// Redo stack, also topped at the end; only Undo fills it and every newly recorded edit
        /// empties it.
        /// </summary>
        private readonly List<EmailDraftHistoryEntry> _redo = new();

        // Every mutable field below is guarded by _gate. No Monitor lock is ever held while invoking Changed.
        private EmailDraftSemanticState _state;
        /// <summary>
        /// Starts at 0 and rises by one on every semantic change, including undo and redo, so it
        /// orders changes but does not identify content: two generations can share a fingerprint.
        /// </summary>
        private long _generation;
        /// <summary>
        /// Host revision returned by the last completed save, or the seed's revision; it is sent
        /// back with each save and terminal request.
        /// </summary>
        private EmailDraftHostRevision _acknowledgedHostRevision;
        /// <summary>
        /// Generation of the snapshot the host last acknowledged: -1 when never saved, 0 when
        /// opened from a host revision.
        /// </summary>
        private long _acknowledgedGeneration;
        /// <summary>
        /// Fingerprint of the acknowledged baseline; null until the first completed save unless the
        /// draft was opened from a host revision.
        /// </summary>
        private string _acknowledgedFingerprint;
        private EmailDraftPersistenceState _persistenceState;
        /// <summary>
        /// Active while editable; Sending, Scheduling or Discarding while a terminal request is
        /// pending; the reported terminal state after a completed receipt.
        /// </summary>
        private EmailDraftTerminalState _terminalState;
        /// <summary>
        /// True between CreateSaveRequest and ApplySaveReceipt, so at most one save is outstanding;
        /// terminal requests and body initialization refuse to start while it is set.
        /// </summary>
        private bool _saveInFlight;
        /// <summary>
        /// Idempotency key of the pending terminal request, null when nothing is pending;
        /// ApplyTerminalReceipt demands an exact match and then clears it.
        /// </summary>
        private EmailComposerOperationId _pendingTerminalOperationId;

        /// <summary>
        /// A null seed falls back to a default EmailDraftSeed; the seed's host revision decides
        /// whether the draft starts NeverSaved with no baseline or Saved with the opened state as
        /// baseline.
        /// </summary>
        public EmailDraftWorkspace(EmailDraftSeed seed = null, TimeProvider timeProvider = null)
        {
            seed ??= new EmailDraftSeed();
            _timeProvider = timeProvider ?? TimeProvider.System;
            DraftId = seed.DraftId;
            _state = EmailDraftSemanticState.Create(
                DraftId,
                seed.SenderIdentityId,
                seed.Recipients,
                seed.Subject,
                seed.HtmlBody,
                seed.PlainTextBody,
                seed.Attachments,
                seed.DocumentPart,
                seed.SignatureId,
                seed.Importance,
                seed.Sensitivity,
                seed.RequestedSendAt);
            _acknowledgedHostRevision = seed.AcknowledgedHostRevision;
            if (_acknowledgedHostRevision is null)
            {
                // -1 marks that no snapshot was ever acknowledged, since real generations start at
                // 0.
                _acknowledgedGeneration = -1;
                _persistenceState = EmailDraftPersistenceState.NeverSaved;
            }
            else
            {
                // genesis survives for ordinary edit/undo round trips back to the opened revision.
                _acknowledgedGeneration = 0;
                // Makes the opened state the baseline, so later edits report Modified and
                // returning to this exact fingerprint reports Saved.
                _acknowledgedFingerprint = _state.Fingerprint;
                _persistenceState = EmailDraftPersistenceState.Saved;
            }
        }

        /// <summary>Raised synchronously after each semantic change or save/terminal state transition.</summary>
        public event EventHandler<EmailDraftWorkspaceChangedEventArgs> Changed;

        public EmailDraftId DraftId { get; }
        public long Generation { get { lock (_gate) return _generation; } }
        public long AcknowledgedGeneration { get { lock (_gate) return _acknowledgedGeneration; } }
        public EmailDraftHostRevision AcknowledgedHostRevision { get { lock (_gate) return _acknowledgedHostRevision; } }
        public EmailDraftPersistenceState PersistenceState { get { lock (_gate) return _persistenceState; } }
        public EmailDraftTerminalState TerminalState { get { lock (_gate) return _terminalState; } }
        /// <summary>
        /// With no baseline the comparison is against null, so a new draft counts as changed as
        /// long as its fingerprint is non-null.
        /// </summary>
        public bool HasUnacknowledgedChanges { get { lock (_gate) return !string.Equals(_state.Fingerprint, _acknowledgedFingerprint, StringComparison.Ordinal); } }
        /// <summary>
        /// Reports false whenever the draft is not Active even if entries remain; Undo and Redo
        /// themselves throw, rather than return false, in that case.
        /// </summary>
        public bool CanUndo { get { lock (_gate) return _terminalState == EmailDraftTerminalState.Active && _undo.Count > 0; } }
        public bool CanRedo { get { lock (_gate) return _terminalState == EmailDraftTerminalState.Active && _redo.Count > 0; } }
        public int UndoDepth { get { lock (_gate) return _undo.Count; } }
        public int RedoDepth { get { lock (_gate) return _redo.Count; } }

        /// <summary>
        /// Built under the lock so generation, state and acknowledged values are read together.
        /// </summary>
        public EmailDraftSnapshot CreateSnapshot()
        {
            lock (_gate) return CreateSnapshotUnderLock();
        }

        /// <summary>
        /// Installs a background-generated canonical body only when genesis is still represented by the
        /// initial empty-body generation. This supports first-landing rendering after the draft card is
        /// already committed to the foreground, while rejecting off-thread work once the user or host has
        /// started a real mutation history. The document part is intentionally retained for deferred
        /// export-on-send and is never discarded by this body-specific initializer.
        /// </summary>
        /// <returns>True when the initial body was applied; false if meaningful interaction already won.</returns>
        public bool InitializeHtmlBodyIfEmpty(string htmlBody)
        {
            // Normalized before the lock, so invalid input throws without touching state; the
            // limit matches the one the body setters pass.
            string canonicalHtml = EmailComposerGuard.HtmlBodyText(htmlBody, nameof(htmlBody), 8388608);
            EmailDraftWorkspaceChangedEventArgs changed = null;
            lock (_gate)
            {
                EnsureActiveUnderLock();
                EnsureNoSaveInFlightUnderLock();
                // Only a null, empty or whitespace body counts as empty; any content means input
                // already arrived and the call yields false.
                if (!string.IsNullOrWhiteSpace(_state.HtmlBody))
                    return false;

                // With both stacks empty, no edit has been recorded, so the state is still the
                // seeded one; once history exists, an installed body would sit under undo entries
                // whose states lack it, so the call throws.
                if (_undo.Count != 0 || _redo.Count != 0)
                    throw new InvalidOperationException("Canonical HTML initialization must occur before interactive draft edits.");

                EmailDraftSemanticState after = _state.Copy(htmlBody: canonicalHtml);
                if (string.Equals(after.Fingerprint, _state.Fingerprint, StringComparison.Ordinal))
                    return false;

                // No history entry is recorded, so undo never returns to the empty body.
                // Persistence becomes Modified once any baseline exists and stays NeverSaved
                // otherwise, because the new fingerprint differs from the seeded one.
                _state = after;
                _generation++;
                RefreshPersistenceAfterSemanticChangeUnderLock();
                changed = CreateChangedUnderLock(semanticChange: true);
            }
            // Raised outside the lock; changed is non-null here because every early exit above
            // returns inside the lock.
            Changed?.Invoke(this, changed);
            return true;
        }

        // Sender, field, attachment lifecycle, schedule, terminal, and save-baseline methods follow.
        public void SetSenderIdentity(string identityId, string historyKey = "sender-identity")
        {
            // Blank input normalizes to null and the replace flag lets that null clear the
            // identity; the signature and schedule setters use the same pattern.
            Mutate(state => state.Copy(
                senderIdentityId: NormalizeOptionalOpaque(identityId, nameof(identityId)),
                replaceSenderIdentityId: true), historyKey);
        }

        public void SetSubject(string subject, string historyKey = "subject-typing")
        {
            // Validated before Mutate, so a bad subject throws before the lock is taken or history
            // is touched.
            string normalized = EmailComposerGuard.HeaderText(
                subject,
                nameof(subject),
                65536,
                true);
            // Keystrokes sharing "subject-typing" collapse into one undo step while they stay
            // within the coalescing window.
            Mutate(state => state.Copy(subject: normalized), historyKey);
        }

        public void SetHtmlBody(string htmlBody, string historyKey = "html-body-typing")
        {
            string normalized = EmailComposerGuard.BodyText(htmlBody, nameof(htmlBody), 8388608);
            Mutate(state => state.Copy(htmlBody: normalized), historyKey);
        }

        public void SetPlainTextBody(string plainTextBody, string historyKey = "plain-body-typing")
        {
            string normalized = EmailComposerGuard.BodyText(plainTextBody, nameof(plainTextBody), 8388608);
            Mutate(state => state.Copy(plainTextBody: normalized), historyKey);
        }

        public void SetDocumentContent(IxberexDocumentGraph document, string historyKey = "document-body-typing")
        {
            ArgumentNullException.ThrowIfNull(document);
            Mutate(
                state => state.Copy(
                    documentPart: state.DocumentPart.With(document: document)),
                historyKey);
        }

        public void SetDocumentOutput(EmailDraftDocumentOutputFormat outputFormat, string historyKey = "document-output")
        {
            // Enum.IsDefined also rejects integers cast to the enum that name no member, such as
            // (EmailDraftDocumentOutputFormat)99.
            if (!Enum.IsDefined(outputFormat))
                throw new ArgumentOutOfRangeException(nameof(outputFormat));
            Mutate(
                state => state.Copy(
                    documentPart: state.DocumentPart.With(outputFormat: outputFormat)),
                historyKey);
        }

        /// <summary>
        /// The name goes to DocumentPart.With unnormalized; ValidateSnapshotForDelivery later
        /// checks the resulting GeneratedFileName against existing attachment names.
        /// </summary>
        public void SetDocumentBaseName(string attachmentBaseName, string historyKey = "document-file-name")
        {
            Mutate(
                state => state.Copy(
                    documentPart: state.DocumentPart.With(attachmentBaseName: attachmentBaseName)),
                historyKey);
        }

        /// <summary>
        /// Applies both bodies and the signature in one Mutate call, so inserting or switching a
        /// signature is a single undo step; it shares the "signature" key with SetSignature and can
        /// merge with it.
        /// </summary>
        public void SetBodiesAndSignature(
            string htmlBody,
            string plainTextBody,
            string signatureId,
            string historyKey = "signature")
        {
            string normalizedHtml = EmailComposerGuard.HtmlBodyText(
                htmlBody,
                nameof(htmlBody),
                8388608);
            string normalizedPlain = EmailComposerGuard.BodyText(
                plainTextBody,
                nameof(plainTextBody),
                8388608);
            string normalizedSignature = NormalizeOptionalOpaque(signatureId, nameof(signatureId));
            Mutate(state => state.Copy(
                htmlBody: normalizedHtml,
                plainTextBody: normalizedPlain,
                signatureId: normalizedSignature,
                replaceSignatureId: true), historyKey);
        }

        /// <summary>
        /// Rebuilds the whole list grouped by field in the order Enum.GetValues returns. If that
        /// order is To, Cc, Bcc and the list is [Cc:a, To:b], replacing Cc with [c] yields [To:b,
        /// Cc:c]; an empty sequence clears the field.
        /// </summary>
        public void ReplaceRecipients(EmailRecipientField field, IEnumerable<EmailRecipientToken> recipients, string historyKey = "recipient-edit")
        {
            if (!Enum.IsDefined(field))
                throw new ArgumentOutOfRangeException(nameof(field));
            ArgumentNullException.ThrowIfNull(recipients);
            // Materialized once, so validation and the later mutation see the same tokens even
            // when the sequence is lazy or single-use.
            EmailRecipientToken[] replacement = recipients.ToArray();
            // Null tokens and tokens tagged with another field are rejected before the lock.
            if (replacement.Any(recipient => recipient is null || recipient.Field != field))
                throw new ArgumentException("Every recipient token must belong to the replaced field.", nameof(recipients));
            Mutate(
                state => state.Copy(recipients:
                [
                    .. Enum.GetValues<EmailRecipientField>()
                        .SelectMany(candidate => candidate == field ? replacement : state.Recipients.Where(recipient => recipient.Field == candidate)),
                ]), historyKey);
        }

        public void AddRecipient(EmailRecipientToken recipient, string historyKey = "recipient-add")
        {
            ArgumentNullException.ThrowIfNull(recipient);
            // Appends without checking for duplicate token IDs.
            Mutate(state => state.Copy(recipients: [.. state.Recipients, recipient]), historyKey);
        }

        /// <summary>
        /// Removes every token whose ID matches ordinally and returns whether any did.
        /// </summary>
        public bool RemoveRecipient(string tokenId, string historyKey = "recipient-remove")
        {
            string normalized = EmailComposerGuard.Opaque(tokenId, nameof(tokenId), 160);
            bool removed = false;
            Mutate(state =>
            {
                // ToArray forces the filter to run here, so removed is already set when the return
                // below reads it.
                EmailRecipientToken[] recipients = state.Recipients
                    .Where(recipient =>
                    {
                        if (!string.Equals(recipient.TokenId, normalized, StringComparison.Ordinal))
                            return true;
                        removed = true;
                        return false;
                    }).ToArray();
                // Handing back the same state when nothing matched lets Mutate see equal
                // fingerprints and skip history, generation and the event.
                return removed ? state.Copy(recipients: recipients) : state;
            }, historyKey);
            return removed;
        }

        public void AddAttachments(IEnumerable<EmailDraftAttachment> attachments, string historyKey = "attachment-add")
        {
            ArgumentNullException.ThrowIfNull(attachments);
            // Materialized and checked for nulls before the lock; the new attachments are appended
            // after the existing ones in the given order.
            EmailDraftAttachment[] staged = attachments.ToArray();
            if (staged.Any(attachment => attachment is null))
                throw new ArgumentException("Staged attachments cannot contain null entries.", nameof(attachments));
            Mutate(state => state.Copy(attachments: [.. state.Attachments, .. staged]), historyKey);
        }

        /// <summary>
        /// Works like RemoveRecipient: every attachment with a matching ID is removed and the
        /// result says whether any was.
        /// </summary>
        public bool RemoveAttachment(string attachmentId, string historyKey = "attachment-remove")
        {
            string normalized = EmailComposerGuard.Opaque(attachmentId, nameof(attachmentId), 160);
            bool removed = false;
            Mutate(state =>
            {
                EmailDraftAttachment[] attachments = state.Attachments
                    .Where(attachment =>
                    {
                        if (!string.Equals(attachment.AttachmentId, normalized, StringComparison.Ordinal))
                            return true;
                        removed = true;
                        return false;
                    }).ToArray();
                return removed ? state.Copy(attachments: attachments) : state;
            }, historyKey);
            return removed;
        }

        public void ReorderAttachments(IEnumerable<string> attachmentIds, string historyKey = "attachment-reorder")
        {
            ArgumentNullException.ThrowIfNull(attachmentIds);
            // IDs are normalized before the lock; the membership checks run inside the mutation
            // because they need the current attachment list.
            string[] order = attachmentIds.Select(id => EmailComposerGuard.Opaque(id, nameof(attachmentIds), 160)).ToArray();
            // An exception thrown in this lambda propagates out of Mutate before state, history or
            // generation change.
            Mutate(state =>
            {
                // The order must be a permutation of the current IDs. For attachments A, B, C the
                // order C, A, B is accepted; A, A, B fails the distinct check here and A, B, D
                // fails the lookup below.
                if (order.Length != state.Attachments.Count || order.Distinct(StringComparer.Ordinal).Count() != order.Length)
                    throw new ArgumentException("Attachment order must name every staged attachment exactly once.", nameof(attachmentIds));
                Dictionary<string, EmailDraftAttachment> byId = state.Attachments.ToDictionary(a => a.AttachmentId, StringComparer.Ordinal);
                if (order.Any(id => !byId.ContainsKey(id)))
                    throw new ArgumentException("Attachment order contains an unknown attachment ID.", nameof(attachmentIds));
                return state.Copy(attachments: [.. order.Select(id => byId[id])]);
            }, historyKey);
        }

        public void SetSignature(string signatureId, string historyKey = "signature")
        {
            Mutate(state => state.Copy(
                signatureId: NormalizeOptionalOpaque(signatureId, nameof(signatureId)),
                replaceSignatureId: true), historyKey);
        }

        public void SetImportance(EmailDraftImportance importance, string historyKey = "importance")
        {
            if (!Enum.IsDefined(importance))
                throw new ArgumentOutOfRangeException(nameof(importance));
            Mutate(state => state.Copy(importance: importance), historyKey);
        }

        public void SetSensitivity(EmailDraftSensitivity sensitivity, string historyKey = "sensitivity")
        {
            if (!Enum.IsDefined(sensitivity))
                throw new ArgumentOutOfRangeException(nameof(sensitivity));
            Mutate(state => state.Copy(sensitivity: sensitivity), historyKey);
        }

        public void SetRequestedSendAt(DateTimeOffset? sendAt, string historyKey = "schedule")
        {
            // Null clears the schedule; the replace flag makes that null take effect.
            Mutate(state => state.Copy(requestedSendAt: sendAt, replaceRequestedSendAt: true), historyKey);
        }

        /// <summary>
        /// Restores the Before state of the top undo entry and moves the entry to redo; it is
        /// allowed while a save is in flight, in which case persistence stays Saving.
        /// </summary>
        public bool Undo()
        {
            EmailDraftWorkspaceChangedEventArgs changed;
            lock (_gate)
            {
                EnsureActiveUnderLock();
                if (_undo.Count == 0)
                    return false;
                EmailDraftHistoryEntry entry = _undo[^1];
                _undo.RemoveAt(_undo.Count - 1);
                _redo.Add(entry);
                _state = entry.Before;
                // The generation rises even though content moves backward, so a generation value
                // is never reused.
                _generation++;
                // Lets an undo back to the acknowledged fingerprint report Saved again.
                RefreshPersistenceAfterSemanticChangeUnderLock();
                changed = CreateChangedUnderLock(semanticChange: true);
            }
            Changed?.Invoke(this, changed);
            return true;
        }

        /// <summary>
        /// Reapplies the After state of the most recently undone entry; no trim is needed because
        /// the entry came from the undo stack, which was already within its caps.
        /// </summary>
        public bool Redo()
        {
            EmailDraftWorkspaceChangedEventArgs changed;
            lock (_gate)
            {
                EnsureActiveUnderLock();
                if (_redo.Count == 0)
                    return false;
                EmailDraftHistoryEntry entry = _redo[^1];
                _redo.RemoveAt(_redo.Count - 1);
                _undo.Add(entry);
                _state = entry.After;
                _generation++;
                RefreshPersistenceAfterSemanticChangeUnderLock();
                changed = CreateChangedUnderLock(semanticChange: true);
            }
            Changed?.Invoke(this, changed);
            return true;
        }

        /// <summary>
        /// Returns every issue for display, whereas the terminal requests throw with only the first
        /// one.
        /// </summary>
        public EmailDeliveryValidationResult ValidateForDelivery() => ValidateSnapshotForDelivery(CreateSnapshot());

        // Save protocol.

        public EmailDraftSaveRequest CreateSaveRequest()
        {
            // Starts the single outstanding save; edits stay allowed while it runs because Mutate
            // checks only the terminal state.
            EmailDraftSaveRequest request;
            EmailDraftWorkspaceChangedEventArgs changed;
            lock (_gate)
            {
                EnsureActiveUnderLock();
                if (_saveInFlight)
                    throw new InvalidOperationException("A host draft save is already in progress.");
                // The snapshot fixes the fingerprint and generation that the receipt must later
                // confirm, paired with the last acknowledged host revision.
                request = new EmailDraftSaveRequest(CreateSnapshotUnderLock(), _acknowledgedHostRevision);
                _saveInFlight = true;
                _persistenceState = EmailDraftPersistenceState.Saving;
                // No semantic change: generation and fingerprint stay as they were; only
                // persistence moved to Saving.
                changed = CreateChangedUnderLock(semanticChange: false);
            }
            Changed?.Invoke(this, changed);
            return request;
        }

        /// <summary>
        /// No Active check is made here: _saveInFlight can only be true while Active, because a
        /// save cannot start outside Active and no terminal request starts while a save is in
        /// flight.
        /// </summary>
        public void ApplySaveReceipt(EmailDraftSaveRequest request, EmailDraftSaveReceipt receipt)
        {
            ArgumentNullException.ThrowIfNull(request);
            ArgumentNullException.ThrowIfNull(receipt);
            EmailDraftWorkspaceChangedEventArgs changed;
            lock (_gate)
            {
                if (!DraftId.Equals(request.Snapshot.DraftId) || !DraftId.Equals(receipt.DraftId))
                    throw new ArgumentException("The save request or receipt belongs to a different draft.");
                if (!_saveInFlight)
                    throw new InvalidOperationException("No host draft save is awaiting completion.");
                if (receipt.Completion == EmailComposerOperationCompletion.Completed)
                {
                    // A completed receipt must echo the requested fingerprint; otherwise this
                    // throws and the save stays in flight.
                    if (!string.Equals(receipt.PersistedFingerprint, request.Snapshot.Fingerprint, StringComparison.Ordinal))
                        throw new InvalidOperationException("The durable host receipt does not acknowledge the exact requested draft fingerprint.");
                    _acknowledgedHostRevision = receipt.HostRevision;
                    _acknowledgedGeneration = request.Snapshot.Generation;
                    _acknowledgedFingerprint = request.Snapshot.Fingerprint;
                    // The acknowledged baseline is the snapshot that was sent to the host, not the
                    // current state. Edits made while the save was in flight therefore leave the
                    // draft Modified instead of being marked saved.
                    _persistenceState = string.Equals(_state.Fingerprint, _acknowledgedFingerprint, StringComparison.Ordinal)
                        ? EmailDraftPersistenceState.Saved
                        : EmailDraftPersistenceState.Modified;
                }
                else
                {
                    // On Conflict or any other failed outcome the baseline is untouched, so the
                    // next save request still carries the old host revision.
                    _persistenceState = receipt.Completion == EmailComposerOperationCompletion.Conflict
                        ? EmailDraftPersistenceState.Conflict
                        : EmailDraftPersistenceState.SaveFailed;
                }
                // Cleared on every accepted outcome so a new save or terminal operation can start.
                _saveInFlight = false;
                changed = CreateChangedUnderLock(semanticChange: false);
            }
            Changed?.Invoke(this, changed);
        }

        // Terminal operations.

        public EmailDraftSendRequest CreateSendRequest()
        {
            // Any scheduled time is dropped first as its own undoable step, so a send that fails
            // and returns to Active leaves the draft unscheduled with that step on the undo stack.
            EmailDraftSendRequest request;
            EmailDraftWorkspaceChangedEventArgs changed;
            lock (_gate)
            {
                EnsureDeliverableAndActiveUnderLock();
                bool semanticChange = false;
                if (_state.RequestedSendAt is not null)
                {
                    EmailDraftSemanticState before = _state;
                    EmailDraftSemanticState after = before.Copy(requestedSendAt: null, replaceRequestedSendAt: true);
                    RecordHistoryUnderLock(before, after, historyKey: "send-now");
                    _state = after;
                    _generation++;
                    RefreshPersistenceAfterSemanticChangeUnderLock();
                    semanticChange = true;
                }
                // A fresh idempotency key per request; the receipt must carry it back.
                _pendingTerminalOperationId = EmailComposerOperationId.Create();
                // Taken after the schedule was cleared, so the request describes the unscheduled
                // draft.
                request = new EmailDraftSendRequest(_pendingTerminalOperationId, CreateSnapshotUnderLock(), _acknowledgedHostRevision);
                // From here every mutation, undo, redo and save request throws until
                // ApplyTerminalReceipt returns the draft to Active.
                _terminalState = EmailDraftTerminalState.Sending;
                changed = CreateChangedUnderLock(semanticChange);
            }
            Changed?.Invoke(this, changed);
            return request;
        }

        public EmailDraftScheduleRequest CreateScheduleRequest(DateTimeOffset sendAt)
        {
            EmailDraftScheduleRequest request;
            EmailDraftWorkspaceChangedEventArgs changed;
            lock (_gate)
            {
                EnsureDeliverableAndActiveUnderLock();
                // A time equal to now is rejected as well: with now at 12:00:00, 12:00:00 fails
                // and 12:00:01 passes.
                if (sendAt <= _timeProvider.GetUtcNow())
                    throw new ArgumentOutOfRangeException(nameof(sendAt), "Scheduled delivery must be in the future.");
                bool semanticChange = false;
                // DateTimeOffset equality compares the instant, so the already set moment written
                // with another offset records no history.
                if (_state.RequestedSendAt != sendAt)
                {
                    EmailDraftSemanticState before = _state;
                    EmailDraftSemanticState after = before.Copy(requestedSendAt: sendAt, replaceRequestedSendAt: true);
                    // A null key never merges with a previous entry, so the schedule change is
                    // always its own undo step.
                    RecordHistoryUnderLock(before, after, historyKey: null);
                    _state = after;
                    _generation++;
                    RefreshPersistenceAfterSemanticChangeUnderLock();
                    semanticChange = true;
                }
                _pendingTerminalOperationId = EmailComposerOperationId.Create();
                request = new EmailDraftScheduleRequest(_pendingTerminalOperationId, CreateSnapshotUnderLock(), _acknowledgedHostRevision, sendAt);
                _terminalState = EmailDraftTerminalState.Scheduling;
                changed = CreateChangedUnderLock(semanticChange);
            }
            Changed?.Invoke(this, changed);
            return request;
        }

        /// <summary>
        /// Discard skips delivery validation; the request carries the ID, current fingerprint and
        /// acknowledged revision instead of a snapshot.
        /// </summary>
        public EmailDraftDiscardRequest CreateDiscardRequest()
        {
            EmailDraftDiscardRequest request;
            EmailDraftWorkspaceChangedEventArgs changed;
            lock (_gate)
            {
                EnsureActiveUnderLock();
                EnsureNoSaveInFlightUnderLock();
                _pendingTerminalOperationId = EmailComposerOperationId.Create();
                request = new EmailDraftDiscardRequest(_pendingTerminalOperationId, DraftId, _state.Fingerprint, _acknowledgedHostRevision);
                _terminalState = EmailDraftTerminalState.Discarding;
                changed = CreateChangedUnderLock(semanticChange: false);
            }
            Changed?.Invoke(this, changed);
            return request;
        }

        public void ApplyTerminalReceipt(string expectedFingerprint, EmailDraftTerminalReceipt receipt)
        {
            // Normalized with the SHA-256 guard before locking, so a malformed value throws
            // without state change.
            string normalizedFingerprint = EmailComposerGuard.Sha256(expectedFingerprint, nameof(expectedFingerprint));
            ArgumentNullException.ThrowIfNull(receipt);
            EmailDraftWorkspaceChangedEventArgs changed;
            lock (_gate)
            {
                if (!DraftId.Equals(receipt.DraftId))
                    throw new ArgumentException("The terminal receipt belongs to a different draft.", nameof(receipt));
                if (_pendingTerminalOperationId is null || !_pendingTerminalOperationId.Equals(receipt.OperationId))
                    throw new InvalidOperationException("The terminal receipt does not match the pending idempotency key.");
                // Maps the reported outcome to the pending state that issued it. A Sent receipt
                // while Discarding fails the check below, and a receipt reporting Active or any
                // unlisted state throws here.
                EmailDraftTerminalState expectedPending = receipt.TerminalState switch
                {
                    EmailDraftTerminalState.Sent => EmailDraftTerminalState.Sending,
                    EmailDraftTerminalState.Scheduled => EmailDraftTerminalState.Scheduling,
                    EmailDraftTerminalState.Discarded => EmailDraftTerminalState.Discarding,
                    _ => throw new ArgumentOutOfRangeException(nameof(receipt))
                };
                if (_terminalState != expectedPending)
                    throw new InvalidOperationException("The receipt does not match the pending terminal operation.");
                // State cannot change while a terminal operation is pending, so this compares the
                // caller's expected fingerprint with the one frozen at request time.
                if (!string.Equals(_state.Fingerprint, normalizedFingerprint, StringComparison.Ordinal))
                    throw new InvalidOperationException("The terminal receipt does not match the requested draft revision.");
                // Any completion other than Completed returns the draft to Active so the user can
                // edit and try again. Success is final.
                _terminalState = receipt.Completion == EmailComposerOperationCompletion.Completed
                    ? receipt.TerminalState
                    : EmailDraftTerminalState.Active;
                // Cleared so a repeated receipt with the same key fails the key check above.
                _pendingTerminalOperationId = null;
                changed = CreateChangedUnderLock(false);
            }
            Changed?.Invoke(this, changed);
        }

        /// <summary>
        /// Runs the mutation on the current state under the lock, so an exception from it leaves
        /// state, history and generation untouched; a result with the same fingerprint records no
        /// history, keeps the generation and raises no event.
        /// </summary>
        private void Mutate(Func<EmailDraftSemanticState, EmailDraftSemanticState> mutation, string historyKey)
        {
            ArgumentNullException.ThrowIfNull(mutation);
            EmailDraftWorkspaceChangedEventArgs changed = null;
            lock (_gate)
            {
                EnsureActiveUnderLock();
                EmailDraftSemanticState before = _state;
                EmailDraftSemanticState after = mutation(before);
                ArgumentNullException.ThrowIfNull(after);
                if (string.Equals(before.Fingerprint, after.Fingerprint, StringComparison.Ordinal))
                    return;

                RecordHistoryUnderLock(before, after, historyKey);
                _state = after;
                _generation++;
                RefreshPersistenceAfterSemanticChangeUnderLock();
                changed = CreateChangedUnderLock(semanticChange: true);
            }
            Changed?.Invoke(this, changed);
        }

        /// <summary>
        /// Any new edit discards the redo branch. Typing "H", "Hi", "Hi!" at 0, 500 and 1200 ms
        /// with one key merges all three, since the gaps are 500 and 700 ms, into one entry from
        /// the pre-"H" state to "Hi!"; a 900 ms pause before the third starts a new entry.
        /// </summary>
        private void RecordHistoryUnderLock(EmailDraftSemanticState before, EmailDraftSemanticState after, string historyKey)
        {
            _redo.Clear();
            DateTime now = DateTime.UtcNow;
            if (!string.IsNullOrWhiteSpace(historyKey) && _undo.Count > 0)
            {
                EmailDraftHistoryEntry previous = _undo[^1];
                // Merging also needs the top entry's After to be exactly this edit's Before, so an
                // undo or redo between keystrokes breaks the chain.
                if (string.Equals(previous.Key, historyKey, StringComparison.Ordinal)
                    && string.Equals(previous.After.Fingerprint, before.Fingerprint, StringComparison.Ordinal)
                    && now - previous.TimestampUtc <= CoalescingWindow)
                {
                    // The merged entry keeps the oldest Before, so one undo jumps back over the
                    // whole burst.
                    _undo[^1] = previous with { After = after, TimestampUtc = now };
                    // Trimmed again because the merged After state may be larger.
                    TrimHistoryUnderLock();
                    return;
                }
            }
            _undo.Add(new EmailDraftHistoryEntry(before, after, historyKey, now));
            TrimHistoryUnderLock();
        }

        private void TrimHistoryUnderLock()
        {
            // Drops from the oldest end; the count-greater-than-one guard keeps the newest entry
            // even when it alone exceeds the character cap, so the latest edit stays undoable.
            while (_undo.Count > MaximumUndoEntries || (_undo.Count > 1 && _undo.Sum(entry => entry.EstimatedCharacters) > MaximumUndoCharacters))
                _undo.RemoveAt(0);
        }

        private void EnsureDeliverableAndActiveUnderLock()
        {
            EnsureActiveUnderLock();
            EnsureNoSaveInFlightUnderLock();
            // Checked only after the Active and save checks, and only the first issue's message
            // reaches the exception.
            EmailDeliveryValidationResult validation = ValidateSnapshotForDelivery(CreateSnapshotUnderLock());
            if (!validation.CanDeliver)
                throw new InvalidOperationException(validation.Issues[0].Message);
        }

        /// <summary>
        /// Collects issues in a fixed order: sender, recipient presence, each unparsable recipient,
        /// empty generated document, then filename conflict.
        /// </summary>
        private static EmailDeliveryValidationResult ValidateSnapshotForDelivery(EmailDraftSnapshot snapshot)
        {
            var issues = new List<EmailDeliveryIssue>();
            if (string.IsNullOrWhiteSpace(snapshot.SenderIdentityId))
                issues.Add(new EmailDeliveryIssue("SenderIdentityRequired", "Choose a sending identity before delivery."));
            // Only To, Cc and Bcc satisfy the recipient requirement; tokens in other fields still
            // go through the address check below.
            if (snapshot.Recipients.Where(recipient => recipient.Field is EmailRecipientField.To or EmailRecipientField.Cc or EmailRecipientField.Bcc).ToArray().Length == 0)
                issues.Add(new EmailDeliveryIssue("RecipientRequired", "Add at least one To, Cc, or Bcc recipient."));
            // MimeKit parses in strict RFC mode with nested address groups limited to a depth of
            // 32.
            var parserOptions = new ParserOptions
            {
                AddressParserComplianceMode = RfcComplianceMode.Strict,
                MaxAddressGroupDepth = 32
            };
            foreach (EmailRecipientToken recipient in snapshot.Recipients)
            {
                // CanonicalAddress wins when set; otherwise the raw typed text is parsed.
                // Whitespace, a failed parse or an empty result marks the token incomplete.
                string address = recipient.CanonicalAddress ?? recipient.RawText;
                if (string.IsNullOrWhiteSpace(address) || !InternetAddressList.TryParse(parserOptions, address, out InternetAddressList parsed) || parsed is null || parsed.Count == 0)
                    issues.Add(new EmailDeliveryIssue("IncompleteRecipient", "Finish or choose a valid recipient before delivery.", recipient.Field, recipient.TokenId));
            }
            // An empty document matters only when the document part is enabled.
            if (snapshot.DocumentPart.IsEnabled && snapshot.DocumentPart.Document.IsEmpty)
                issues.Add(new EmailDeliveryIssue(
                    "GeneratedDocumentContentRequired",
                    "Write the document before sending it as a generated attachment."));
            // A null generated name skips the check; the match ignores case, so "Report.pdf"
            // conflicts with "report.PDF".
            string generatedFileName = snapshot.DocumentPart.GeneratedFileName;
            if (generatedFileName is not null
                && snapshot.Attachments.Any(attachment =>
                    string.Equals(
                        attachment.FileName,
                        generatedFileName,
                        StringComparison.OrdinalIgnoreCase)))
            {
                issues.Add(new EmailDeliveryIssue(
                    "GeneratedDocumentNameConflict",
                    "Choose a different document name before sending; an attachment already uses that filename."));
            }
            return new EmailDeliveryValidationResult(issues);
        }

        private void EnsureActiveUnderLock()
        {
            if (_terminalState != EmailDraftTerminalState.Active)
                throw new InvalidOperationException($"The draft cannot change while its terminal state is {_terminalState}.");
        }

        private void EnsureNoSaveInFlightUnderLock()
        {
            if (_saveInFlight)
                throw new InvalidOperationException("Await the in-flight host draft save before starting a terminal operation.");
        }

        /// <summary>
        /// While a save is in flight persistence stays Saving and ApplySaveReceipt settles it.
        /// Otherwise a draft opened at fingerprint F0 reports Modified after an edit and Saved
        /// again after undoing back to F0, and one never acknowledged stays NeverSaved.
        /// </summary>
        private void RefreshPersistenceAfterSemanticChangeUnderLock()
        {
            if (_saveInFlight)
                _persistenceState = EmailDraftPersistenceState.Saving;
            else
                _persistenceState = string.Equals(_state.Fingerprint, _acknowledgedFingerprint, StringComparison.Ordinal)
                    ? EmailDraftPersistenceState.Saved
                    : _acknowledgedHostRevision is null && _acknowledgedFingerprint is null
                        ? EmailDraftPersistenceState.NeverSaved
                        : EmailDraftPersistenceState.Modified;
        }

        /// <summary>
        /// Pairs the current generation and state with the acknowledged revision and generation.
        /// </summary>
        private EmailDraftSnapshot CreateSnapshotUnderLock() => new(DraftId, _generation, _state, _acknowledgedHostRevision, _acknowledgedGeneration);

        /// <summary>
        /// Values are captured under the lock, so handlers receive a consistent set even if the
        /// workspace changes again before they read it.
        /// </summary>
        private EmailDraftWorkspaceChangedEventArgs CreateChangedUnderLock(bool semanticChange)
            => new(_generation, _state.Fingerprint, _persistenceState, _terminalState, semanticChange);

        /// <summary>
        /// Blank input becomes null, meaning no value; anything else goes through the opaque-ID
        /// guard with a limit of 256 rather than the 160 used for token and attachment IDs.
        /// </summary>
        private static string NormalizeOptionalOpaque(string value, string parameterName)
            => string.IsNullOrWhiteSpace(value) ? null : EmailComposerGuard.Opaque(value, parameterName, 256);

        /// <summary>
        /// Being a record lets coalescing replace After and TimestampUtc with a with-expression
        /// while keeping Before and Key.
        /// </summary>
        private sealed record EmailDraftHistoryEntry(
            EmailDraftSemanticState Before,
            EmailDraftSemanticState After,
            string Key,
            DateTime TimestampUtc)
        {
            /// <summary>
            /// Counts both states, so the cap in TrimHistoryUnderLock sees adjacent shared states
            /// twice.
            /// </summary>
            public long EstimatedCharacters => Before.EstimatedCharacters + After.EstimatedCharacters;
        }
    }
}
