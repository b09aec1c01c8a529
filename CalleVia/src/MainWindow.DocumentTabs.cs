/*
 * Manages the main window's document tabs. Each open session has editor state stored in
 * _documentEditorStates under its Id, and the window keeps the active document's path, encoding,
 * dirty flag and mode in its own fields. CaptureActiveDocumentSession copies those fields into the
 * session, and ActivateDocumentSession copies them back out. Tab selection, adjacent navigation,
 * closing and email opening all follow the same pattern: they set _isDocumentTransitioning, await
 * PrepareActiveEditorForTransitionAsync, then call ActivateDocumentSession with captureCurrent
 * false. The finally block clears the flag and re-queries command state, so buttons are re-enabled
 * even when preparation refuses or throws.
 */
using ICSharpCode.AvalonEdit.CodeCompletion;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Editing;
using ICSharpCode.AvalonEdit.Folding;
using ICSharpCode.AvalonEdit.Rendering;
using Microsoft.Web.WebView2.Core;
using CalleVia.Editor;
using CalleVia.Models;
using CalleVia.Services;
using CalleVia.Pdf;
using System.ComponentModel;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;

namespace CalleVia;

using DocumentFormat = CalleVia.Models.DocumentFormat;

public partial class MainWindow : Window
{
    /// <summary>
    /// Replaces the RichTextBox's own Copy, Cut and Paste with WordVisualClipboard. Every handler
    /// sets Handled, so the control's built-in clipboard handling does not also run for these
    /// commands.
    /// </summary>
    private static void ConfigureWordClipboardCommands(System.Windows.Controls.RichTextBox editor, bool canEdit)
    {
        // Copy is only enabled while something is selected. The executed handler checks the
        // selection again, because the command can still be invoked directly.
        editor.CommandBindings.Add(new CommandBinding(ApplicationCommands.Copy,
            (_, args) => { args.Handled = true; if (!editor.Selection.IsEmpty) WordVisualClipboard.Copy(editor); },
            (_, args) => { args.CanExecute = !editor.Selection.IsEmpty; args.Handled = true; }));
        // The selection is cleared only after WordVisualClipboard.Copy reports success, so a
        // failed copy never deletes the user's text. Read-only editors and empty selections do
        // nothing.
        editor.CommandBindings.Add(new CommandBinding(ApplicationCommands.Cut,
            (_, args) => { args.Handled = true; if (!editor.IsReadOnly && !editor.Selection.IsEmpty && WordVisualClipboard.Copy(editor)) editor.Selection.Text = string.Empty; },
            (_, args) => { args.CanExecute = !editor.IsReadOnly && !editor.Selection.IsEmpty; args.Handled = true; }));
        // Paste is enabled only for editable editors, and only when WordVisualClipboard.CanPaste
        // reports usable clipboard content.
        editor.CommandBindings.Add(new CommandBinding(ApplicationCommands.Paste,
            (_, args) => { args.Handled = true; WordVisualClipboard.Paste(editor); },
            (sender, args) => { args.CanExecute = !editor.IsReadOnly && WordVisualClipboard.CanPaste(); args.Handled = true; }));
    }

    /// <summary>
    /// Looks up the state registered under session.Id. A session with no registered state throws
    /// InvalidOperationException instead of returning null, so callers never need a null check.
    /// </summary>
    private DocumentSessionEditorState GetEditorState(DocumentSession session)
    {
        return _documentEditorStates.TryGetValue(session.Id, out DocumentSessionEditorState? state)
            ? state
            : throw new InvalidOperationException("The document editor state is unavailable.");
    }

    /// <summary>
    /// Throws when no document is active; otherwise behaves like GetEditorState.
    /// </summary>
    private DocumentSessionEditorState GetActiveEditorState() =>
        _activeDocumentSession is null
            ? throw new InvalidOperationException("There is no active document.")
            : GetEditorState(_activeDocumentSession);

    /// <summary>
    /// Returns the rich-text surface only for text and Word controllers. It is null for any other
    /// controller type and when no session is active.
    /// </summary>
    private System.Windows.Controls.RichTextBox? ActiveRichTextEditor =>
        _activeDocumentSession is null ? null : GetEditorState(_activeDocumentSession).Controller switch
        {
            TextDocumentEditorController text => text.VisualEditor,
            WordDocumentEditorController word => word.VisualEditor,
            _ => null
        };

    /// <summary>
    /// Copies the window-level fields for the active document into its session so they can be
    /// restored on reactivation. The type checks run in order, and the PDF, Word, HTML and email
    /// branches each return early. Only a session with none of those controllers reaches
    /// RequireText and the Markdown capture at the end.
    /// </summary>
    private void CaptureActiveDocumentSession()
    {
        if (_activeDocumentSession is null)
        {
            return;
        }

        DocumentSession session = _activeDocumentSession;
        DocumentSessionEditorState state = GetEditorState(session);
        // These shared fields are written first. The HTML and email branches then overwrite Path
        // and LastWriteTimeUtc with their workspace's values.
        session.Path = _currentPath;
        session.DisplayName = _displayName;
        session.LastWriteTimeUtc = _lastWriteTimeUtc;
        session.Generation = _documentGeneration;

        if (state.Controller is PdfDocumentEditorController pdfController)
        {
            session.Mode = EditorMode.Visual;
            session.IsDirty = pdfController.IsDirty;
            return;
        }

        if (state.Controller is WordDocumentEditorController wordController)
        {
            // The window's dirty flag is pushed into the Word controller before IsDirty is read
            // back, so the session records the controller's combined verdict.
            wordController.SynchronizeDirty(_isDirty);
            session.Mode = EditorMode.Visual;
            session.IsDirty = wordController.IsDirty;
            return;
        }

        if (state.Controller is HtmlDocumentEditorController htmlController)
        {
            HtmlDocumentWorkspace htmlWorkspace = htmlController.TypedWorkspace;
            session.Path = htmlWorkspace.SourcePath;
            // The display name is replaced only when the workspace has a source path. Otherwise
            // the value already copied from _displayName stays.
            if (!string.IsNullOrWhiteSpace(htmlWorkspace.SourcePath))
            {
                session.DisplayName = Path.GetFileName(htmlWorkspace.SourcePath);
            }

            session.LastWriteTimeUtc = htmlWorkspace.LastWriteTimeUtc;
            session.EncodingName = htmlWorkspace.Encoding.WebName;
            session.EncodingCodePage = htmlWorkspace.Encoding.CodePage;
            session.HasByteOrderMark = htmlWorkspace.Encoding.HasByteOrderMark;
            session.Mode = htmlController.Mode;
            session.IsDirty = htmlController.IsDirty;
            return;
        }

        if (state.Controller is EmailDocumentEditorController emailController)
        {
            EmlDocumentWorkspace emailWorkspace = emailController.TypedWorkspace;
            session.Path = emailWorkspace.SourcePath;
            if (!string.IsNullOrWhiteSpace(emailWorkspace.SourcePath))
            {
                session.DisplayName = Path.GetFileName(emailWorkspace.SourcePath);
            }

            session.LastWriteTimeUtc = emailWorkspace.LastWriteTimeUtc;
            // Email sessions report a fixed encoding label with the Latin-1 code page and no byte
            // order mark.
            session.EncodingName = "Raw MIME bytes";
            session.EncodingCodePage = Encoding.Latin1.CodePage;
            session.HasByteOrderMark = false;
            session.Mode = emailController.Mode;
            session.IsDirty = emailController.IsDirty;
            // A message whose save disposition is Refused is stored as read-only in the session.
            session.IsReadOnly = emailWorkspace.EditCapabilities.SaveDisposition
                == EmailSaveDisposition.Refused;
            return;
        }

        TextDocumentEditorController text = state.RequireText();
        // In Visual mode, once the visual document has loaded, the Markdown is regenerated from
        // the visual editor. Otherwise it is read straight from the source editor's text.
        string markdown = _editorMode == EditorMode.Visual && _visualDocumentLoaded
            ? GetCurrentMarkdown()
            : Editor.Text;

        session.Markdown = markdown;
        session.LastSavedText = _lastSavedText;
        session.EncodingCodePage = _encodingCodePage;
        session.HasByteOrderMark = _hasByteOrderMark;
        session.Mode = _editorMode;
        session.IsDirty = _isDirty;

        text.SetMode(_editorMode);
        text.SynchronizeDirty(_isDirty);
        text.VisualDocumentLoaded = _visualDocumentLoaded;
        text.VisualHasChanges = _visualHasChanges;
        text.VisualMarkdown = _visualMarkdown;
        // The caret is clamped to the source document's length. For example, caret 120 in a
        // 100-character document is stored as 100, and a negative value is stored as 0.
        text.SourceCaretOffset = Math.Clamp(Editor.CaretOffset, 0, text.SourceDocument.TextLength);
        text.SourceHorizontalOffset = Editor.HorizontalOffset;
        text.SourceVerticalOffset = Editor.VerticalOffset;
    }

    /// <summary>
    /// Makes the session the active document and restores its window-level state. With
    /// captureCurrent true, asking for the already-active session only reselects its tab. With
    /// captureCurrent false, the full restore runs even for the same session, and the outgoing
    /// document is not captured here.
    /// </summary>
    private void ActivateDocumentSession(DocumentSession session, bool captureCurrent = true, bool queueRefresh = true)
    {
        ArgumentNullException.ThrowIfNull(session);
        if (captureCurrent && ReferenceEquals(session, _activeDocumentSession))
        {
            EnsureSelectedDocumentTab(session);
            return;
        }

        // The preview timer is stopped and any pending refresh cancelled so that work started for
        // the outgoing document cannot land on the incoming one.
        _previewTimer.Stop();
        _documentRefreshCancellation?.Cancel();
        if (captureCurrent)
        {
            CaptureActiveDocumentSession();
        }

        _documentSessionManager.Activate(session);
        _activeDocumentSession = session;
        _referenceNotes.Track(session);
        RefreshActiveNotes();

        DocumentSessionEditorState state = GetEditorState(session);
        VisualEditorContentHost.Content = state.Controller.Surface;
        TextDocumentEditorController? text = state.Controller as TextDocumentEditorController;
        WordDocumentEditorController? word = state.Controller as WordDocumentEditorController;
        // Surface padding is recalculated only for text and Word sessions, using the editor's
        // current ActualWidth.
        System.Windows.Controls.RichTextBox? richEditor = text?.VisualEditor ?? word?.VisualEditor;
        if (richEditor is not null)
        {
            UpdateEditorSurfacePadding(richEditor, richEditor.ActualWidth);
        }
        // Non-text sessions get a fresh replacement history sized by MaximumRecentFiles. Text
        // sessions reuse the history kept on their controller.
        _visualReplacementHistory = text?.VisualReplacementHistory
            ?? new MarkdownReplacementHistory(MaximumRecentFiles);

        // While the suppression flag is set, swapping the editor's Document and restoring caret
        // and scroll are not treated as user edits. The finally block clears the flag even if a
        // step throws.
        _suppressEditorChanges = true;
        try
        {
            // Sessions without a text controller point the source editor at the shared inactive
            // document, with the caret and scroll reset to 0.
            Editor.Document = text?.SourceDocument ?? _inactiveSourceDocument;
            Editor.CaretOffset = text is null
                ? 0
                : Math.Clamp(text.SourceCaretOffset, 0, text.SourceDocument.TextLength);
            Editor.ScrollToHorizontalOffset(text?.SourceHorizontalOffset ?? 0);
            Editor.ScrollToVerticalOffset(text?.SourceVerticalOffset ?? 0);
        }
        finally
        {
            _suppressEditorChanges = false;
        }

        // This restore is the inverse of CaptureActiveDocumentSession's writes.
        _currentPath = session.Path;
        _displayName = session.DisplayName;
        _lastSavedText = session.LastSavedText;
        _lastWriteTimeUtc = session.LastWriteTimeUtc;
        _encodingCodePage = session.EncodingCodePage;
        _hasByteOrderMark = session.HasByteOrderMark;
        _documentGeneration = session.Generation;
        // Non-text sessions count as visually loaded with no visual changes and empty visual
        // Markdown.
        _visualDocumentLoaded = text?.VisualDocumentLoaded ?? true;
        _visualHasChanges = text?.VisualHasChanges ?? false;
        _visualMarkdown = text?.VisualMarkdown ?? string.Empty;
        _isDirty = session.IsDirty;

        RefreshSourceAccessStatus(true);
        EncodingText.Text = FormatEncodingName(session.EncodingCodePage, session.HasByteOrderMark, session.EncodingName);
        UpdateDocumentFormatUi(session);
        // Only PDF, HTML and email sessions have their own status refresh here; other formats rely
        // on UpdateDocumentFormatUi.
        if (state.Controller is PdfDocumentEditorController pdfController)
        {
            RefreshPdfDocumentStatus(session, pdfController.Editor);
        }
        else if (state.Controller is HtmlDocumentEditorController htmlController)
        {
            RefreshHtmlDocumentStatus(session, htmlController);
        }
        else if (state.Controller is EmailDocumentEditorController emailController)
        {
            RefreshEmailDocumentStatus(session, emailController);
        }
        EnsureSelectedDocumentTab(session);
        ApplyDocumentAnalysis(session.Analysis);
        // Dirty state is applied before the mode. The mode is set on the window field, then on the
        // controller, then through SetMode without persisting it as a preference.
        SetDirty(session.IsDirty, refreshSourceAccessAfterSave: true);
        _editorMode = session.Mode;
        state.Controller.SetMode(session.Mode);
        SetMode(session.Mode, persist: false);
        UpdateHistoryButtons();

        // OpenEmailDocumentAsync passes false here, then initializes the email controller itself.
        if (queueRefresh)
        {
            QueueImmediateDocumentRefresh();
        }

        HandleActiveDocumentChangedForFind();
        ScheduleHtmlWarmup();
    }

    /// <summary>
    /// Selects the session's tab with _suppressDocumentTabSelection set, so
    /// DocumentTabs_SelectionChanged returns immediately instead of starting a second transition.
    /// </summary>
    private void EnsureSelectedDocumentTab(DocumentSession session)
    {
        if (!ReferenceEquals(DocumentTabs.SelectedItem, session))
        {
            _suppressDocumentTabSelection = true;
            try
            {
                DocumentTabs.SelectedItem = session;
            }
            finally
            {
                _suppressDocumentTabSelection = false;
            }
        }

        BringDocumentTabIntoView(session);
    }

    /// <summary>
    /// Runs at Loaded priority so the tab container has been generated by layout. If
    /// ContainerFromItem still finds no TabItem, nothing happens.
    /// </summary>
    private void BringDocumentTabIntoView(DocumentSession session)
    {
        _ = Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () =>
        {
            if (DocumentTabs.ItemContainerGenerator.ContainerFromItem(session) is TabItem tab)
            {
                tab.BringIntoView();
            }
        });
    }

    /// <summary>
    /// A null analysis resets the outline and counters to zero. Otherwise the outline is replaced
    /// and the statistics are formatted.
    /// </summary>
    private void ApplyDocumentAnalysis(MarkdownAnalysisResult? analysis)
    {
        if (analysis is null)
        {
            OutlineItems.Clear();
            OutlineEmptyText.Visibility = Visibility.Visible;
            WordCountText.Text = "0 words";
            ReadingTimeText.Text = "0 min read";
            return;
        }

        OutlineItems.ReplaceAll(analysis.Outline);
        OutlineEmptyText.Visibility = OutlineItems.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        // N0 adds culture-specific group separators, so 1234 becomes "1,234 words" in English
        // cultures. The singular "word" is used only when the count is exactly 1.
        WordCountText.Text = $"{analysis.Statistics.WordCount:N0} {(analysis.Statistics.WordCount == 1 ? "word" : "words")}";
        ReadingTimeText.Text = $"{analysis.Statistics.EstimatedReadingMinutes:N0} min read";
    }

    /// <summary>
    /// The active tab can be replaced in place only when every condition holds: it is the only
    /// session, it has no path, it is not dirty, it has no unfiled notes and no parked format
    /// memory, and it is either the welcome page or empty Markdown.
    /// </summary>
    private bool CanReuseActivePlaceholder()
    {
        DocumentSession? session = _activeDocumentSession;
        return session is not null
            && session.Path is null
            && !session.IsDirty
            && !_referenceNotes.HasUnfiledNotes(session)
            && !_formatMemories.ContainsKey(session.Id)
            && DocumentSessions.Count == 1
            && (session.IsWelcome || session.Markdown.Length == 0);
    }

    /// <summary>
    /// Handles user tab clicks; async void, so any exception is raised on the dispatcher.
    /// </summary>
    private async void DocumentTabs_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (_suppressDocumentTabSelection)
        {
            return;
        }

        // While another transition, save, close workflow or pending dialog is running, the
        // selection is snapped back to the active tab and nothing is switched.
        if (_isDocumentTransitioning || _isSaving || _isSavePreparing || _closeWorkflowRunning
            || _unsavedCompletion is not null || _conflictCompletion is not null || _wordSaveRiskCompletion is not null)
        {
            if (_activeDocumentSession is not null)
            {
                EnsureSelectedDocumentTab(_activeDocumentSession);
            }
            return;
        }

        if (DocumentTabs.SelectedItem is not DocumentSession session
            || ReferenceEquals(session, _activeDocumentSession))
        {
            return;
        }

        // The tab strip is first reverted to the active document. If preparation refuses, the
        // strip still shows the real active document. On success, ActivateDocumentSession moves
        // the selection to the new tab.
        DocumentSession? previousSelection = _activeDocumentSession;
        if (previousSelection is not null)
        {
            EnsureSelectedDocumentTab(previousSelection);
        }

        // Setting the flag and re-querying CanExecute disables commands while the transition is
        // awaited.
        _isDocumentTransitioning = true;
        CommandManager.InvalidateRequerySuggested();
        try
        {
            if (!await PrepareActiveEditorForTransitionAsync("switching documents"))
            {
                return;
            }

            ActivateDocumentSession(session, captureCurrent: false, queueRefresh: true);
            BringDocumentTabIntoView(session);
            FocusActiveSurface();
        }
        finally
        {
            _isDocumentTransitioning = false;
            CommandManager.InvalidateRequerySuggested();
        }
    }

    /// <summary>
    /// The close button's Tag carries its session. Marking the click handled stops the routed event
    /// here, and the close itself runs through ExecuteGuardedAsync.
    /// </summary>
    private async void DocumentTabCloseButton_Click(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        if (!CanExecuteShellCommand() || sender is not Button { Tag: DocumentSession session })
        {
            return;
        }

        await ExecuteGuardedAsync(() => CloseDocumentAsync(session));
    }

    /// <summary>
    /// Moves to the neighbouring tab with wrap-around; nothing happens with fewer than two
    /// sessions.
    /// </summary>
    private async Task SelectAdjacentDocumentAsync(int offset)
    {
        if (_activeDocumentSession is null || DocumentSessions.Count < 2)
        {
            return;
        }

        int currentIndex = DocumentSessions.IndexOf(_activeDocumentSession);
        // Adding Count keeps the sum non-negative before the modulo. With 4 tabs, index 0 and
        // offset -1 give (0-1+4)%4 = 3, and index 3 with offset +1 gives (3+1+4)%4 = 0.
        int nextIndex = (currentIndex + offset + DocumentSessions.Count) % DocumentSessions.Count;
        _isDocumentTransitioning = true;
        CommandManager.InvalidateRequerySuggested();
        try
        {
            if (!await PrepareActiveEditorForTransitionAsync("switching documents"))
            {
                return;
            }

            ActivateDocumentSession(DocumentSessions[nextIndex], captureCurrent: false, queueRefresh: true);
            FocusActiveSurface();
        }
        finally
        {
            _isDocumentTransitioning = false;
            CommandManager.InvalidateRequerySuggested();
        }
    }

    /// <summary>
    /// Unsubscribes the window's handlers from a removed controller so its later events no longer
    /// reach the window. The checks are independent ifs, so a controller matching several types has
    /// each set removed.
    /// </summary>
    private void DetachDocumentHandlers(DocumentSessionEditorState removedState)
    {
        if (removedState.Controller is IDocumentFindRequestSource findSource)
        {
            findSource.FindRequested -= DocumentEditor_FindRequested;
        }

        if (removedState.Controller is PdfDocumentEditorController pdfController)
        {
            _themeManager.UnregisterIconScope(pdfController.Editor.RecognitionMenuItem);
            pdfController.Editor.StateChanged -= PdfEditor_StateChanged;
            pdfController.Editor.OcrRequested -= PdfEditor_OcrRequestedAsync;
        }

        if (removedState.Controller is HtmlDocumentEditorController htmlDocumentController)
        {
            htmlDocumentController.StateChanged -= HtmlEditor_StateChanged;
            htmlDocumentController.ReplaceRequested -= DocumentEditor_ReplaceRequested;
            htmlDocumentController.SaveRequested -= HtmlEditor_SaveRequested;
        }
        if (removedState.Controller is EmailDocumentEditorController emailDocumentController)
        {
            emailDocumentController.StateChanged -= EmailEditor_StateChanged;
            emailDocumentController.ReplaceRequested -= DocumentEditor_ReplaceRequested;
            emailDocumentController.SaveRequested -= EmailEditor_SaveRequested;
        }
    }

    /// <summary>
    /// Closes the requested session, or the active one when none is given. It returns without
    /// closing if any preparation, confirmation or note flush refuses.
    /// </summary>
    private async Task CloseDocumentAsync(DocumentSession? requestedSession = null)
    {
        if (_isDocumentTransitioning || _isSaving || _isSavePreparing || _closeWorkflowRunning)
        {
            return;
        }

        DocumentSession? session = requestedSession ?? _activeDocumentSession;
        if (session is null)
        {
            return;
        }

        _isDocumentTransitioning = true;
        CommandManager.InvalidateRequerySuggested();
        try
        {
            // Closing a background tab first activates it, so the unsaved-changes confirmation and
            // note flush apply to that document.
            bool activatedPreviouslyInactiveSession = !ReferenceEquals(session, _activeDocumentSession);
            if (activatedPreviouslyInactiveSession)
            {
                if (!await PrepareActiveEditorForTransitionAsync("closing this document"))
                {
                    return;
                }

                ActivateDocumentSession(session, captureCurrent: false, queueRefresh: true);
            }

            // When the active tab is closed, only a snapshot preparation runs, because it is
            // already the active document.
            if (!activatedPreviouslyInactiveSession
                && !await PrepareDocumentEditorForSnapshotAsync(session, "closing this document"))
            {
                return;
            }

            if (!await ConfirmDocumentChangeAsync("closing this document"))
            {
                return;
            }
            // If the notes cannot be flushed, the session stays open and registered.
            if (!FlushReferenceNotes())
            {
                return;
            }
            _referenceNotes.Close(session);

            _previewTimer.Stop();
            _documentRefreshCancellation?.Cancel();
            // The manager returns the session to show next. Parked formats are disposed next. The
            // editor state is then removed, has its handlers detached, and is disposed.
            DocumentSession? next = _documentSessionManager.Remove(session);
            await DisposeParkedFormatsAsync(session);
            if (_documentEditorStates.Remove(session.Id, out DocumentSessionEditorState? removedState))
            {
                DetachDocumentHandlers(removedState);
                await removedState.DisposeAsync();
            }
            // If the closed session was the auto-save target, the auto-save timer is stopped and
            // the target cleared before the next session is scheduled.
            if (ReferenceEquals(_autoSaveSession, session))
            {
                _autoSaveSession = null;
                _autoSaveTimer.Stop();
            }
            // The active reference is cleared before activating the next session, so nothing
            // refers to the removed session.
            _activeDocumentSession = null;

            // Closing the last tab creates a fresh untitled, empty UTF-8 Markdown session without
            // a BOM, so a document is always active afterwards.
            if (next is null)
            {
                next = CreateDocumentSession(
                    text: string.Empty,
                    displayName: _documentSessionManager.CreateUntitledName(),
                    path: null,
                    lastWriteTimeUtc: null,
                    encodingName: Encoding.UTF8.WebName,
                    encodingCodePage: Encoding.UTF8.CodePage,
                    hasByteOrderMark: false,
                    isWelcome: false,
                    format: DocumentFormat.Markdown);
                // The session is added without activating it; ActivateDocumentSession below does
                // the activation and UI restore.
                _documentSessionManager.Add(next, activate: false);
            }

            ActivateDocumentSession(next, captureCurrent: false, queueRefresh: true);
            ScheduleAutoSave();
            FocusActiveSurface();
        }
        finally
        {
            _isDocumentTransitioning = false;
            CommandManager.InvalidateRequerySuggested();
        }
    }

    /// <summary>
    /// Opens an EML file as a new email session, or switches to the tab that already has the
    /// normalized path open.
    /// </summary>
    private async Task OpenEmailDocumentAsync(string path)
    {
        if (_isDocumentTransitioning || _isSaving || _isSavePreparing || _closeWorkflowRunning)
        {
            return;
        }

        string normalizedPath = DocumentSessionManager.NormalizePath(path);
        DocumentSession? existingSession = _documentSessionManager.FindByPath(normalizedPath);
        if (existingSession is not null)
        {
            if (!await PrepareActiveEditorForTransitionAsync("opening another document"))
            {
                return;
            }

            ActivateDocumentSession(existingSession, captureCurrent: false, queueRefresh: true);
            // After switching to an already-open message, the mode is forced to Visual.
            SetMode(EditorMode.Visual, persist: false);
            FocusActiveSurface();
            ShowToast("Switched to " + existingSession.DisplayName);
            return;
        }

        _isDocumentTransitioning = true;
        CommandManager.InvalidateRequerySuggested();
        // openedWorkspace is disposed in finally unless ownership has passed to a session.
        // workspaceOwnershipTransferred records that handover.
        EmlDocumentWorkspace? openedWorkspace = null;
        bool workspaceOwnershipTransferred = false;
        try
        {
            SaveStateText.Text = "Opening email message…";
            // The file is parsed before the current editor is prepared. A failed open therefore
            // throws without the active document having been touched, and the finally block
            // disposes any opened workspace.
            openedWorkspace = (EmlDocumentWorkspace)await _documentFormatAdapters
                .Get(DocumentFormat.EmailRfc822)
                .OpenAsync(normalizedPath);

            if (!await PrepareActiveEditorForTransitionAsync("opening another document"))
            {
                return;
            }

            // Reuse is decided before the new session is created, while the placeholder is still
            // the active document.
            DocumentSession? placeholderToReplace = CanReuseActivePlaceholder()
                ? _activeDocumentSession : null;
            DocumentSession session = CreateEmailDocumentSession(openedWorkspace);
            workspaceOwnershipTransferred = true;

            if (placeholderToReplace is not null)
            {
                // The active reference is cleared before the placeholder is removed from the
                // manager, and its editor state is then disposed.
                _activeDocumentSession = null;
                _documentSessionManager.Remove(placeholderToReplace);
                if (_documentEditorStates.Remove(
                    placeholderToReplace.Id,
                    out DocumentSessionEditorState? removedState))
                {
                    await removedState.DisposeAsync();
                }
            }

            _documentSessionManager.Add(session, activate: false);
            // The refresh is not queued here; the email controller is initialized explicitly
            // below.
            ActivateDocumentSession(session, captureCurrent: false, queueRefresh: false);
            SetMode(EditorMode.Visual, persist: false);
            EmailDocumentEditorController emailController = GetEditorState(session)
                .RequireEmail();
            await emailController.EnsureInitializedAsync();
            // The workspace is already owned by the session at this point, so throwing here leaves
            // disposal to the session rather than to the finally block.
            string sourcePath = openedWorkspace.SourcePath
                ?? throw new InvalidDataException(
                    "The opened EML workspace did not retain its source path.");
            AddRecentFile(sourcePath);
            ShowToast(openedWorkspace.EditCapabilities.SaveDisposition
                == EmailSaveDisposition.Refused
                ? "Opened " + session.DisplayName + " · protected message"
                : "Opened " + session.DisplayName);
            FocusActiveSurface();
        }
        finally
        {
            // Only a workspace that was never handed to a session is disposed here; a failed open
            // then leaves no open workspace behind.
            if (!workspaceOwnershipTransferred && openedWorkspace is not null)
            {
                await openedWorkspace.DisposeAsync();
            }

            _isDocumentTransitioning = false;
            UpdateSaveStatus();
            CommandManager.InvalidateRequerySuggested();
        }
    }

    /// <summary>
    /// Updates the status bar for an email session, but only when that session is active. The word
    /// and reading-time fields are reused for attachment and MIME-diagnostic counts.
    /// </summary>
    private void RefreshEmailDocumentStatus(
        DocumentSession session,
        EmailDocumentEditorController controller)
    {
        if (!ReferenceEquals(session, _activeDocumentSession))
        {
            return;
        }

        EmlDocumentWorkspace workspace = controller.TypedWorkspace;
        EmailDocumentGraph graph = workspace.Graph;
        EmailEditCapabilities capabilities = workspace.EditCapabilities;
        FormatText.Text = GetFormatStatusText(DocumentFormat.EmailRfc822);
        EncodingText.Text = "Raw bytes";
        // Write mode shows "Source" or "Source · edited". In other modes, a Refused disposition
        // shows "Message · protected" whether or not the message is dirty; otherwise it shows
        // "Message" or "Message · edited".
        CaretText.Text = controller.Mode == EditorMode.Write
            ? controller.IsDirty ? "Source · edited" : "Source"
            : capabilities.SaveDisposition == EmailSaveDisposition.Refused
                ? "Message · protected"
                : controller.IsDirty ? "Message · edited" : "Message";
        WordCountText.Text = $"{graph.Attachments.Count:N0} " +
            (graph.Attachments.Count == 1 ? "attachment" : "attachments");
        // Zero diagnostics show "MIME parsed"; otherwise a count is shown, such as "1 notice" or
        // "3 notices".
        ReadingTimeText.Text = graph.Diagnostics.Count == 0
            ? "MIME parsed"
            : $"{graph.Diagnostics.Count:N0} " +
                (graph.Diagnostics.Count == 1 ? "notice" : "notices");
        UpdateNativeZoomChrome(controller);
    }
}
