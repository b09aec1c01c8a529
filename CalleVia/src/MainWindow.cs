/*
 * Runs three features of the main window: a per-tab reference notes pad, switching a Markdown tab
 * into a plain-text view and back, and typing assistance that sends the sentence just typed for
 * correction. Notes edits go into `_referenceNotes` in memory, and a debounce timer later flushes
 * them to storage. A view switch swaps editor states in `_documentEditorStates`, parks the
 * outgoing state on the new one, and rolls every link back if activation throws. Typing assistance
 * listens to input events and queues a pause timer; when it fires, it captures the trailing
 * sentence and awaits a correction. The correction is applied only if the active session,
 * `_documentGeneration` and the focused surface are unchanged. `_activeDocumentSession` is the
 * shared anchor that every part checks against before acting.
 */
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Threading;

namespace CalleVia;

using CalleVia.Editor;
using CalleVia.Models;
using CalleVia.Services;

public partial class MainWindow
{
    // A small notes pad beside the document. Each tab's edits reach the sidecar through one debounced
    // write, and an unavailable notes file never disturbs document work.
    private void InitializeReferenceNotes()
    {
        // The timer is one-shot per burst of edits: it stops itself before flushing, and
        // `NotesEditor_TextChanged` restarts it on the next edit.
        _notesWriteTimer.Tick += (_, _) => { _notesWriteTimer.Stop(); FlushReferenceNotes(); };
        _referenceNotes.ConflictCopyCreated += path => ShowToast("Earlier notes preserved in " + path);
        // Giving the notes focus re-targets the editing commands, which pairs with the
        // `NotesOwnEditCommands` check below.
        NotesEditor.GotKeyboardFocus += (_, _) => UpdateEditingCommandTargets();
        // Stopping on close keeps a pending tick from starting a flush after the window is gone.
        Closed += (_, _) => _notesWriteTimer.Stop();
    }

    // Focus is enough for Undo/Redo to address the notes' separate buffer.
    private bool NotesOwnEditCommands =>
        NotesEditor is { IsVisible: true } notes && (notes.IsKeyboardFocusWithin || FocusManager.GetFocusedElement(this) == notes);

    /// <summary>
    /// Loads the active tab's notes into the shared `NotesEditor`, or clears it and makes it
    /// read-only when storage fails.
    /// </summary>
    private void RefreshActiveNotes()
    {
        // Nothing happens unless the pad was requested, the editor exists and a tab is active.
        if (!_isNotesRequested || NotesEditor is null || _activeDocumentSession is not { } session) return;
        // The flag makes `NotesEditor_TextChanged` ignore the text assigned below, so loading is
        // never stored back as an edit.
        _updatingNotes = true;
        try
        {
            var text = _referenceNotes.GetText(session);
            // On the same tab with the same text, the editor is left alone, so the caret and undo
            // history survive a refresh.
            if (!ReferenceEquals(session, _displayedNotesSession) || NotesEditor.Text != text)
            {
                // Turning undo off around the assignment empties the undo stack, so Ctrl+Z cannot
                // step back into another tab's notes.
                NotesEditor.IsUndoEnabled = false;
                NotesEditor.Text = text;
                NotesEditor.CaretIndex = text.Length;
                NotesEditor.IsUndoEnabled = true;
            }
            // `NotesEditor_TextChanged` stores edits only for this recorded session.
            _displayedNotesSession = session;
            NotesEditor.IsReadOnly = false;
        }
        catch (Exception error) when (IsNotesStorageError(error))
        {
            // If the note file became unavailable, never keep editing another tab's buffer.
            _displayedNotesSession = null;
            NotesEditor.IsUndoEnabled = false;
            NotesEditor.Clear();
            NotesEditor.IsUndoEnabled = true;
            // Read-only with no displayed session, so typing cannot be attributed to any tab until
            // a later refresh succeeds.
            NotesEditor.IsReadOnly = true;
            ShowToast("Couldn’t open the reference notes. " + error.Message);
        }
        finally { _updatingNotes = false; }
    }

    /// <summary>
    /// Stores each user edit for the tab it belongs to and pushes the disk write back by a full
    /// timer interval.
    /// </summary>
    private void NotesEditor_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Edits count only when the displayed notes belong to the active tab and that tab is still
        // open.
        if (_updatingNotes || _displayedNotesSession is not { } displayed || !ReferenceEquals(displayed, _activeDocumentSession) ||
            !DocumentSessions.Contains(displayed)) return;

        // The text is held in memory first; the disk write happens only when the debounce timer
        // fires.
        _referenceNotes.SetText(displayed, NotesEditor.Text);
        _notesWriteTimer.Stop();
        _notesWriteTimer.Start();
        // The requery lets Undo/Redo enablement reflect the notes' own history.
        CommandManager.InvalidateRequerySuggested();
        UpdateHistoryButtons();
    }

    /// <summary>
    /// Returns false when the write failed, after telling the user, so callers can decide whether
    /// to continue.
    /// </summary>
    private bool FlushReferenceNotes()
    {
        try
        {
            _referenceNotes.Flush();
            return true;
        }
        catch (Exception error) when (IsNotesStorageError(error))
        {
            ShowToast("Reference notes couldn’t be saved. " + error.Message);
            return false;
        }
    }

    /// <summary>
    /// After a document save, the notes follow the document's new path; `previousPath` is where
    /// they were kept before.
    /// </summary>
    private void NotesAfterDocumentSave(DocumentSession session, string? previousPath)
    {
        try
        {
            _referenceNotes.SavedAs(session, previousPath);
            if (ReferenceEquals(session, _activeDocumentSession)) RefreshActiveNotes();
        }
        catch (Exception error) when (IsNotesStorageError(error))
        {
            // The refresh still runs on failure, so the pad shows what the store holds or becomes
            // read-only.
            if (ReferenceEquals(session, _activeDocumentSession)) RefreshActiveNotes();
            ShowToast("Document saved. Reference notes couldn’t be saved. " + error.Message);
        }
    }

    /// <summary>
    /// Only these exception types count as notes storage failures; any other exception propagates
    /// to the caller.
    /// </summary>
    private static bool IsNotesStorageError(Exception error) =>
        error is IOException or UnauthorizedAccessException or ArgumentException;

    /// <summary>
    /// Swaps a tab between its Markdown editor and a plain-text view, parking whichever editor
    /// state it leaves so the reverse switch can reuse it; going back to Markdown requires an
    /// existing pair.
    /// </summary>
    private async Task SwitchMarkdownTextViewAsync(DocumentSession tab, DocumentFormat target)
    {
        var outgoing = GetEditorState(tab);
        var before = TextViewBookmark.Capture(tab);
        // `pair` is null on the first switch of a tab and holds the map and parked bookmark after
        // that.
        var pair = outgoing.TextView;
        // Reuse the retained rendering only while it still matches the current Markdown.
        var targetMap = target == DocumentFormat.PlainText
            ? pair is not null && string.Equals(before.Content, pair.Map.ToMarkdown(), StringComparison.Ordinal)
                ? pair.Map
                : await Task.Run(() => ReversibleMarkdownText.Create(before.Content))
            : pair!.Map;
        // For plain text, the shown text is the map's text; for Markdown, it is the retained
        // Markdown after syncing it with the text edits.
        var displayed = target == DocumentFormat.PlainText ? targetMap.Text : GetRetainedMarkdown(tab)!;
        // The map may have been built on a worker thread, so the user may have changed tabs or
        // edited meanwhile; the generation comparison detects edits.
        if (!ReferenceEquals(tab, _activeDocumentSession) || tab.Generation != before.Generation)
        {
            ShowToast("The document changed while switching format. Please try again.");
            return;
        }
        // On a first switch there is no parked identity, so an unsaved one is made, named after
        // the document with `.txt` (for example `Notes.md` becomes `Notes.txt`), in UTF-8, Visual
        // mode and the captured generation.
        var parkedBookmark = pair?.Parked ?? new TextViewBookmark(
            target, Path.ChangeExtension(before.Name, ".txt"), null, null, string.Empty,
            displayed, true, true, false, false, "utf-8",
            Encoding.UTF8.CodePage, false, EditorMode.Visual, before.Generation);
        // If the retained view's path is open in another tab, never bind that path into this view:
        // keep the edit usable as unsaved text and clear the now-stale identity.
        var conflicting = parkedBookmark.Path is null ? null : _documentSessionManager.FindByPath(parkedBookmark.Path);
        // `NeedsSave` set with an empty saved text makes the displayed bookmark dirty, so the edit
        // cannot be lost silently.
        if (conflicting is not null && !ReferenceEquals(conflicting, tab))
            parkedBookmark = parkedBookmark with { Path = null, LastWrite = null, Saved = string.Empty, NeedsSave = true, ReadOnly = false };
        var parked = outgoing.ParkedTextEditor;
        // A parked editor is reused only if it holds exactly the text to show and the same path,
        // compared case-insensitively.
        var reuseParked = parked is not null && parkedBookmark.Content == displayed &&
            string.Equals(parked.Workspace.SourcePath, parkedBookmark.Path, StringComparison.OrdinalIgnoreCase);
        var replacement = reuseParked ? parked! : CreateTextViewState(parkedBookmark, displayed);
        if (!reuseParked && target == DocumentFormat.PlainText && displayed != parkedBookmark.Content)
        {
            // Keep the parked content as the undo baseline, separate from text that really changed.
            var text = replacement.RequireText();
            text.VisualReplacementHistory.RecordReplacement(parkedBookmark.Content);
            text.SourceDocument.Text = parkedBookmark.Content;
            // Clearing between the two assignments leaves exactly one undo step, which leads back
            // to the parked content rather than to an empty document.
            text.SourceDocument.UndoStack.ClearAll();
            text.SourceDocument.Text = displayed;
        }
        // The old tracker is disposed only after the new state is activated, so a rollback can
        // keep it.
        var previousTracker = outgoing.TextTracker;
        // Capture the pair's previous state so a failed switch can restore it.
        var oldParked = pair?.Parked;
        var oldMap = pair?.Map;
        try
        {
            // Only the first switch creates a pair; afterwards the same pair is updated, and
            // `Parked` becomes the bookmark of the view being left.
            var committedPair = pair ?? new ReversibleTextView(targetMap, before);
            committedPair.Map = targetMap;
            committedPair.Parked = before;
            // The outgoing state gives up its own links before being parked on the replacement, so
            // parked states never nest.
            outgoing.ParkedTextEditor = null;
            outgoing.TextView = null;
            _documentEditorStates[tab.Id] = replacement;
            replacement.ParkedTextEditor = outgoing;
            replacement.TextView = committedPair;
            // The generation is bumped past the captured one, so work that recorded the earlier
            // generation sees the tab as changed.
            var displayedBookmark = parkedBookmark with
            {
                Content = displayed, Dirty = parkedBookmark.NeedsSave || !string.Equals(parkedBookmark.Saved, displayed, StringComparison.Ordinal),
                Generation = before.Generation + 1
            };
            displayedBookmark.Apply(tab);
            tab.ConversionNote = target == DocumentFormat.PlainText ? "Markdown formatting is available when you switch back in this tab." : null;
            ActivateDocumentSession(tab, false, true);
            previousTracker?.Dispose();
            outgoing.TextTracker = null;
            // A tracker is created only when entering plain text; it ties the new text editor to
            // the map.
            if (target == DocumentFormat.PlainText) replacement.TextTracker = new ReversibleTextTracker(replacement.RequireText(), targetMap);
        }
        catch
        {
            // Rollback restores every link, the pair's earlier map and bookmark, the state entry
            // and the tab bookmark, then reactivates the old editor.
            replacement.ParkedTextEditor = null;
            replacement.TextView = null;
            outgoing.TextView = pair;
            if (pair is not null) { pair.Map = oldMap; pair.Parked = oldParked; }
            outgoing.ParkedTextEditor = parked;
            _documentEditorStates[tab.Id] = outgoing;
            before.Apply(tab);
            ActivateDocumentSession(tab, false, true);
            // A reused parked editor belongs to `outgoing` again, so only a freshly created
            // replacement is disposed.
            if (!reuseParked) await replacement.DisposeAsync();
            throw;
        }
        // On success, a parked editor that was not reused has been replaced and is disposed.
        if (!reuseParked && parked is not null) await parked.DisposeAsync();
        ShowToast(target == DocumentFormat.PlainText ? "Text view · Markdown formatting retained" : "Markdown formatting restored");
    }

    // Create a retained plain-text controller from the prepared bookmark.
    private DocumentSessionEditorState CreateTextViewState(TextViewBookmark identity, string content)
    {
        // The workspace starts with the content to show; after the controller exists,
        // `AcceptContent` receives the bookmark's saved text and file identity.
        var workspace = new TextDocumentWorkspace(DocumentFormatRegistry.Get(identity.Format), content, identity.Path, identity.LastWrite, identity.EncodingName, identity.CodePage, identity.Bom);
        var controller = _documentEditorControllerFactory.Create(workspace);
        workspace.AcceptContent(identity.Saved, identity.Path, identity.LastWrite, identity.EncodingName, identity.CodePage, identity.Bom);
        return new DocumentSessionEditorState(controller);
    }

    /// <summary>
    /// Returns null unless the tab is in plain text with a retained view; otherwise it syncs the
    /// map with the tab's current Markdown before serializing.
    /// </summary>
    private string? GetRetainedMarkdown(DocumentSession session)
    {
        if (session.Format != DocumentFormat.PlainText ||
            GetEditorState(session).TextView is not { } retained) return null;
        retained.Map.Synchronize(session.Markdown);
        return retained.Map.ToMarkdown();
    }

    /// <summary>
    /// The path of the parked Markdown view, or null when the tab is not in plain text or has no
    /// retained view.
    /// </summary>
    private string? GetRetainedMarkdownPath(DocumentSession session)
    {
        if (session.Format != DocumentFormat.PlainText) return null;
        return GetEditorState(session).TextView?.Parked.Path;
    }

    private void RememberMarkdownCopy(DocumentSession session, string markdown, string destination)
    {
        // Keyed by full path, so relative and absolute forms of the same destination share one
        // entry.
        if (session.Format is DocumentFormat.Markdown or DocumentFormat.PlainText)
            session.MarkdownCopyFingerprints[Path.GetFullPath(destination)] = MarkdownCopyFingerprint(markdown);
    }

    /// <summary>
    /// An uppercase hex SHA-256 of the UTF-8 bytes, always 64 characters long.
    /// </summary>
    private static string MarkdownCopyFingerprint(string markdown) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(markdown)));

    private bool HasTextViewToProtect(DocumentSession tab) =>
        tab.Format == DocumentFormat.PlainText && _documentEditorStates.TryGetValue(tab.Id, out var state) && state.TextView is not null;

    // Before the retained Markdown is discarded, offer to keep it explicitly. Esc or the close
    // box answers -1, which neither saves nor deletes.
    private async Task<bool> ConfirmRetainedMarkdownAsync(DocumentSession tab)
    {
        // Returns true only when discarding may go ahead: after a successful save or an explicit
        // Delete; Export and Esc return false.
        var choice = DocumentPrompts.Ask(this, new DocumentPromptDescription(
            "Markdown formatting is retained for this tab.",
            "Save before deleting the retained Markdown view?",
            new[] { "Save — keep it in the document file","Export as Markdown…","Delete retained view" },
            0, -1, (DocumentPromptButtonRole.Suggested, DocumentPromptButtonRole.Default, DocumentPromptButtonRole.Default)));
        if (choice == 0) return await SaveDocumentAsync(requestedSession: tab);
        // Export leaves the retained view in place, so this answer does not let the discard
        // proceed.
        if (choice == 1) { ExportRetainedMarkdownAsync(); return false; }
        return choice == 2;
    }

    // Typing assistance watches typing in content surfaces only, including named and unnamed documents.
    // It sends the last short sentence after a pause, never the surrounding file or unrelated text.
    private void InitializeTypingAssistance()
    {
        // Any non-empty text input queues an unfinished-sentence check; the preview fires before
        // the text lands.
        TextCompositionManager.AddPreviewTextInputHandler(this, (_, args) =>
        {
            if (!string.IsNullOrEmpty(args.Text)) QueueTypingAssistance(false);
        });
        PreviewKeyDown += (_, args) =>
        {
            // A plain Enter queues a finished-sentence check, while deletion, navigation or any
            // Ctrl chord cancels the pending check and any reply.
            if (args.Key == Key.Enter && Keyboard.Modifiers == ModifierKeys.None) QueueTypingAssistance(true);
            else if (args.Key is Key.Back or Key.Delete or >= Key.Left and <= Key.Down or Key.Home or Key.End or Key.PageUp or Key.PageDown ||
                Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
                CancelTypingAssistance();
        };
        PreviewMouseDown += (_, _) => CancelTypingAssistance();
        Deactivated += (_, _) => CancelTypingAssistance();
        Closed += (_, _) => CancelTypingAssistance();
        // A caret move, including the one caused by typing, drops only an in-flight reply; the
        // queued pause timer keeps running.
        Editor.TextArea.Caret.PositionChanged += (_, _) => CancelTypingResponse();
    }

    /// <summary>
    /// Toggles typing assistance; enabling needs a usable connection and the user's consent.
    /// </summary>
    private void TypingAssistanceMenuItem_Click(object sender, RoutedEventArgs e)
    {
        if (_settings.IsTypingAssistanceEnabled)
        {
            _settings.IsTypingAssistanceEnabled = false;
            CancelTypingAssistance();
        }
        else if (!_typingAssistance.CanConnect)
            ShowToast("Typing assistance needs the OpenAI API key that Write uses for PDF recognition.");
        else if (MessageBox.Show(this,
            "Typing assistance sends a short piece of the prose you’re typing to OpenAI for spelling, comma, and period corrections. " +
            "It runs after you pause. You can undo a correction with Ctrl+Z.",
            "Turn on Typing assistance?", MessageBoxButton.YesNo, MessageBoxImage.Question,
            MessageBoxResult.No) == MessageBoxResult.Yes)
        {
            _settings.IsTypingAssistanceEnabled = true;
            // Re-enabling clears the back-off and failure notice, so the first request can go out
            // at once.
            _notifiedTypingFailure = false;
            _nextTypingRequest = DateTime.MinValue;
            ShowToast("Typing assistance is on");
        }
        // The check mark is resynced even when enabling was refused.
        TypingAssistanceMenuItem.IsChecked = _settings.IsTypingAssistanceEnabled;
        FocusActiveSurface();
    }

    /// <summary>
    /// Returns the editing surface typing assistance may act on, or null while the tab is
    /// read-only, busy, or the selection is non-empty.
    /// </summary>
    private FrameworkElement? FocusedTypingSurface(DocumentSession session)
    {
        if (session.IsReadOnly || _isDocumentTransitioning || _closeWorkflowRunning || _isSaving || _isSavePreparing || !CanExecuteShellCommand()) return null;
        // The rich editor qualifies in Visual mode for Markdown, plain text and Word documents;
        // the text editor qualifies only for plain text, in Visual or Write mode.
        if (_editorMode == EditorMode.Visual && session.Format is DocumentFormat.Markdown or DocumentFormat.PlainText or DocumentFormat.WordOpenXml
            && ActiveRichTextEditor is { IsKeyboardFocusWithin: true } visual && !visual.IsReadOnly && visual.Selection.IsEmpty) return visual;
        if (_editorMode is EditorMode.Visual or EditorMode.Write && session.Format == DocumentFormat.PlainText && Editor.IsKeyboardFocusWithin && !Editor.IsReadOnly && Editor.SelectionLength == 0)
            return Editor;
        return null;
    }

    /// <summary>
    /// Records where and at which generation the keystroke happened, then restarts the pause timer
    /// so only the last keystroke of a burst triggers a request.
    /// </summary>
    private void QueueTypingAssistance(bool completed)
    {
        if (!_settings.IsTypingAssistanceEnabled || _activeDocumentSession is not { } session || FocusedTypingSurface(session) is not { } target) return;
        CancelTypingResponse();
        if (_typingAssistanceTimer is null)
        {
            // The timer is created lazily at background priority with a 460 ms pause.
            _typingAssistanceTimer = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromMilliseconds(460) };
            _typingAssistanceTimer.Tick += TypingAssistanceTimer_Tick;
        }
        _typingInput = (session, target, _documentGeneration, completed);
        _typingAssistanceTimer.Stop();
        _typingAssistanceTimer.Start();
    }

    private void CancelTypingAssistance()
    {
        _typingAssistanceTimer?.Stop();
        _typingInput = null;
        CancelTypingResponse();
    }

    private void CancelTypingResponse()
    {
        _typingRequest?.Cancel();
        _typingRequest = null;
    }

    /// <summary>
    /// Each tick consumes the queued input; any change of tab, focus or enablement since queueing
    /// turns it into a no-op.
    /// </summary>
    private async void TypingAssistanceTimer_Tick(object? sender, EventArgs e)
    {
        _typingAssistanceTimer!.Stop();
        var typed = _typingInput;
        _typingInput = null;
        // The generation was captured in a preview handler, before the edit; if it has not moved,
        // no edit landed and nothing is sent.
        if (!_settings.IsTypingAssistanceEnabled || typed is not { } input ||
            !ReferenceEquals(input.Session, _activeDocumentSession) ||
            input.Generation == _documentGeneration ||
            !ReferenceEquals(input.Target, FocusedTypingSurface(input.Session)) ||
            DateTime.UtcNow < _nextTypingRequest) return;

        var snapshot = CaptureTypingSentence(input.Target, input.Completed);
        if (snapshot is null || !_typingAssistance.CanConnect) return;
        // Captured so that an edit made during the await blocks the correction.
        var generation = _documentGeneration;
        var request = new CancellationTokenSource();
        try
        {
            _typingRequest = request;
            // Requests are at least one second apart; failures stretch this to twenty seconds
            // below.
            _nextTypingRequest = DateTime.UtcNow.AddSeconds(1);
            try
            {
                var correction = await Task.Run(() => _typingAssistance.CorrectAsync(snapshot.Text, input.Completed, request.Token), request.Token);
                if (correction is not null && !request.IsCancellationRequested && _settings.IsTypingAssistanceEnabled &&
                    ReferenceEquals(input.Session, _activeDocumentSession) && generation == _documentGeneration &&
                    ReferenceEquals(input.Target, FocusedTypingSurface(input.Session)))
                {
                    // Clearing the field first means the caret move caused by applying the
                    // correction does not cancel this request.
                    _typingRequest = null;
                    snapshot.Apply(correction);
                }
                // A success re-arms the failure toast, so the next failure is reported again.
                _notifiedTypingFailure = false;
            }
            catch (OperationCanceledException) when (request.IsCancellationRequested) { }
            catch (Exception error) when (error is HttpRequestException or IOException or OperationCanceledException or
                System.Text.Json.JsonException or InvalidOperationException or KeyNotFoundException)
            {
                // A cancellation not caused by this request's token, such as a timeout, counts as
                // a failure here and triggers the back-off; only the first failure in a row shows
                // a toast.
                _nextTypingRequest = DateTime.UtcNow.AddSeconds(20);
                if (!_notifiedTypingFailure && _settings.IsTypingAssistanceEnabled)
                {
                    _notifiedTypingFailure = true;
                    ShowToast("Typing assistance is temporarily unavailable.");
                }
            }
        }
        finally
        {
            // A newer request may already own the field, so it is cleared only if it still holds
            // this one.
            if (ReferenceEquals(_typingRequest, request)) _typingRequest = null;
            request.Dispose();
        }
    }

    /// <summary>
    /// `Apply` writes a correction back only if the captured text is still in place.
    /// </summary>
    private sealed record TypingSentence(string Text, Action<string> Apply);

    // The current sentence ends at the caret, or, after Enter, at the end of the previous paragraph.
    private TypingSentence? CaptureTypingSentence(FrameworkElement target, bool completed)
    {
        // 280 characters of context; reading one more than that shows whether the sentence start
        // may have been cut off.
        const int MaximumEditContext = 280;
        if (target == Editor)
        {
            var document = Editor.Document;
            int caret = Editor.CaretOffset;
            int lineStart = caret;
            // After Enter, the caret must be at the start of a line that has a line before it; the
            // sentence then ends at that earlier line's end.
            if (completed)
            {
                var line = document.GetLineByOffset(caret);
                if (line.Offset == caret && line.PreviousLine is { } previous) lineStart = previous.EndOffset;
                else return null;
            }
            var paragraph = document.GetLineByOffset(lineStart);
            // The window stays within the paragraph line; for a 500-character line it is 281
            // characters, and the text counts as truncated.
            int length = Math.Min(MaximumEditContext + 1, lineStart - paragraph.Offset);
            var phrase = LastTypingSentence(document.GetText(lineStart - length, length), completed, length == MaximumEditContext + 1);
            if (phrase is not { } found) return null;
            int offset = lineStart - length + found.Start;
            return new TypingSentence(found.Text, correction => {
                // The edit applies only to the same document with the caret unmoved and the text
                // unchanged; the caret shifts by the length difference, so a 10-character phrase
                // replaced by 11 characters moves a caret at 50 to 51.
                if (ReferenceEquals(Editor.Document, document) && Editor.CaretOffset == caret &&
                    document.GetText(offset, found.Text.Length) == found.Text)
                {
                    // The replacement and caret move run as one document update.
                    using (document.RunUpdate())
                    {
                        document.Replace(offset, found.Text.Length, correction);
                        Editor.CaretOffset = caret + correction.Length - found.Text.Length;
                    }
                }
            });
        }
        var rich = target as RichTextBox;
        if (rich is null) return null;
        var originalCaret = rich.CaretPosition;
        var currentParagraph = originalCaret.Paragraph;
        if (currentParagraph is null) return null;
        var end = originalCaret.GetInsertionPosition(LogicalDirection.Backward);
        // After Enter, the caret must be at the start of its paragraph and the block before it
        // must be a Paragraph.
        if (completed)
        {
            if (originalCaret.CompareTo(currentParagraph.ContentStart.GetInsertionPosition(LogicalDirection.Forward)) > 0 ||
                currentParagraph.PreviousBlock is not Paragraph previous) return null;
            currentParagraph = previous;
            end = currentParagraph.ContentEnd.GetInsertionPosition(LogicalDirection.Backward);
        }
        // Keep corrections away from headings, quotes, lists, and other structured blocks: paragraph prose only.
        if (currentParagraph.Parent is not FlowDocument ||
            currentParagraph.Tag is MarkdownVisualElementMetadata { Kind: not MarkdownVisualElementKind.Paragraph } ||
            end.Parent is not Run run || run.Parent is not Paragraph || run.Tag is MarkdownVisualElementMetadata) return null;
        var chars = new char[MaximumEditContext + 1];
        // Text is read backward only within the run holding `end`, so a sentence never spans
        // formatting runs.
        int count = end.GetTextInRun(LogicalDirection.Backward, chars, 0, chars.Length);
        var sentence = LastTypingSentence(new string(chars, 0, count), completed, count == MaximumEditContext + 1);
        if (sentence is not { } sentenceRange) return null;
        // The start is a negative offset from `end`; for example, with count 40 and start 12, the
        // sentence begins 28 positions back.
        var begin = end.GetPositionAtOffset(sentenceRange.Start - count);
        var close = begin?.GetPositionAtOffset(sentenceRange.Text.Length);
        var currentDocument = rich.Document;
        return begin is null || close is null ? null : new TypingSentence(sentenceRange.Text, correction => {
            if (ReferenceEquals(rich.Document, currentDocument) && rich.CaretPosition.CompareTo(originalCaret) == 0 &&
                new TextRange(begin, close).Text == sentenceRange.Text)
                using (rich.DeclareChangeBlock())
                {
                    // A forward-gravity position at the caret stays after the replaced text, so
                    // the caret ends just past the correction.
                    var selectedEnd = originalCaret.GetPositionAtOffset(0, LogicalDirection.Forward);
                    new TextRange(begin, close).Text = correction;
                    if (selectedEnd is not null) rich.CaretPosition = selectedEnd.GetInsertionPosition(LogicalDirection.Forward);
                }
        });
    }

    /// <summary>
    /// Finds the last sentence in `tail` and returns its start and text, or null when it is
    /// unbounded or not prose.
    /// </summary>
    internal static (int Start, string Text)? LastTypingSentence(string tail, bool completed, bool truncated)
    {
        int end = tail.TrimEnd().Length;
        if (!completed && end == tail.Length && end > 0 && char.IsLetterOrDigit(tail[end - 1]))
        {
            while (end > 0 && !char.IsWhiteSpace(tail[end - 1])) end--;
            while (end > 0 && char.IsWhiteSpace(tail[end - 1])) end--;
        }
        int start = 0;
        // Scanning from end−2 means punctuation at the sentence's own end is not a boundary; in
        // the example, the period at index 6 followed by a space gives start 7.
        for (int index = end - 2; index >= 0; index--)
            if (tail[index] is '.' or '?' or '!' && char.IsWhiteSpace(tail[index + 1]))
            { start = index + 1; break; }
        // With no boundary found in a truncated window, the sentence may start before the window,
        // so nothing is sent.
        if (truncated && start == 0) return null;
        while (start < end && char.IsWhiteSpace(tail[start])) start++;
        // After skipping the space, the example yields start 8 and the text "teh dog".
        var text = tail[start..end];
        return TypingAssistanceService.IsProse(text) ? (start, text) : null;
    }

    /// <summary>
    /// Throws rather than returning null when the active document has no rich-text editor.
    /// </summary>
    private RichTextBox VisualEditor =>
        ActiveRichTextEditor ?? throw new InvalidOperationException("The active document does not use the rich-text editor surface.");
}
