/*
 * Opens Word documents and folders, saves documents of every editor kind, and loads the welcome
 * document for the main window. Opening locks the source and visual surfaces, opens a workspace
 * through the format adapter, and then either hands it to a new session or disposes it. Saving
 * starts in SaveDocumentAsync, which calls SaveDocumentCoreAsync to prepare the editor and pick a
 * per-controller coordinator; the text and Word paths are written out here. Those paths show file
 * dialogs, refuse duplicate or wrong-format destinations, handle changes made on disk, write the
 * file, and then update the session and, for the active session, the window's mirrored fields. The
 * flags _isDocumentTransitioning, _isSavePreparing and _isSaving keep opens and saves from
 * overlapping, and CommandManager is re-queried each time one of them changes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Win32;
using CalleVia.Editor;
using CalleVia.Models;
using CalleVia.Services;

namespace CalleVia;

using DocumentFormat = CalleVia.Models.DocumentFormat;

public partial class MainWindow
{
    /// <summary>
    /// Opens a .docx path. If a session already holds the same normalized path, it switches to that
    /// session instead of creating a second one.
    /// </summary>
    private async Task OpenWordDocumentAsync(string path)
    {
        // Returns without any message while another open, a save, a save preparation or the close
        // workflow is running, so two document transitions never interleave.
        if (_isDocumentTransitioning || _isSaving || _isSavePreparing || _closeWorkflowRunning)
        {
            return;
        }

        // The path is normalized once so that the CanOpen check and the session lookup both see
        // the same spelling of it.
        var normalizedPath = DocumentSessionManager.NormalizePath(path);

        if (!_wordDocumentService.CanOpen(normalizedPath))
        {
            ShowToast("Only unencrypted .docx Word documents are supported.");
            return;
        }

        var existingSession = _documentSessionManager.FindByPath(normalizedPath);
        if (existingSession is not null)
        {
            ActivateDocumentSession(existingSession, captureCurrent: true, queueRefresh: true);
            SetMode(EditorMode.Visual, persist: false);
            FocusActiveSurface();
            ShowToast("Switched to " + existingSession.DisplayName);
            return;
        }

        // Snapshot the read-only state of the source and visual surfaces before the
        // open await, lock both for the whole open, and restore them afterward.
        _isDocumentTransitioning = true;
        // Re-queries CanExecute right after the transition flag is set, so commands bound to it
        // update before the long await.
        System.Windows.Input.CommandManager.InvalidateRequerySuggested();
        var sourceWasReadOnly = Editor.IsReadOnly;
        var openingVisualEditor = ActiveRichTextEditor;
        // Stays null when there is no visual surface; the finally block only restores this value
        // when the surface exists.
        var visualWasReadOnly = openingVisualEditor?.IsReadOnly;
        WordDocumentWorkspace? openedWorkspace = null;
        // Tracks whether a session has taken the workspace. Until it is true, the finally block
        // disposes the workspace, including on exceptions and early returns.
        var workspaceOwnershipTransferred = false;

        try
        {
            Editor.IsReadOnly = true;
            if (openingVisualEditor is not null)
            {
                openingVisualEditor.IsReadOnly = true;
            }

            // OpenXml extraction runs off the UI thread.
            SaveStateText.Text = "Opening Word document…";
            // The adapter result is cast to WordDocumentWorkspace. If the open or the cast throws,
            // the finally block still unlocks the editors and clears the transition flag.
            var openedDocument = (WordDocumentWorkspace)await _documentFormatAdapters.Get(DocumentFormat.WordOpenXml).OpenAsync(normalizedPath);
            openedWorkspace = openedDocument;
            var openedCanonicalDocument = openedDocument.Document;

            // The file is already extracted at this point. If the active editor refuses to give up
            // focus, the method returns and the unclaimed workspace is disposed in finally.
            if (!await PrepareActiveEditorForTransitionAsync("opening another document"))
            {
                return;
            }

            // The reusable placeholder is captured before the new session exists, so its removal
            // below can't touch the new session.
            var placeholderToReplace = CanReuseActivePlaceholder() ? _activeDocumentSession : null;
            var session = CreateWordDocumentSession(openedDocument);
            workspaceOwnershipTransferred = true;

            // The workspace now belongs to the session; only the reused placeholder is closed.
            if (placeholderToReplace is not null)
            {
                // The active reference is cleared before the placeholder is removed, which is why
                // the activation below passes captureCurrent: false.
                _activeDocumentSession = null;
                _documentSessionManager.Remove(placeholderToReplace);
                // Only the placeholder's own editor state is disposed; the new session's workspace
                // is untouched.
                if (_documentEditorStates.Remove(placeholderToReplace.Id, out var placeholderState))
                {
                    await placeholderState.DisposeAsync();
                }
            }
            // The session is added inactive and activated explicitly on the next line, so the
            // refresh request and the capture choice are decided here.
            _documentSessionManager.Add(session, activate: false);

            ActivateDocumentSession(session, captureCurrent: false, queueRefresh: true);
            SetMode(EditorMode.Visual, persist: false);
            // The recent-files entry uses the canonical document's SourcePath, not the path that
            // was passed in.
            AddRecentFile(openedCanonicalDocument.SourcePath);
            ShowToast("Opened " + session.DisplayName);
            FocusActiveSurface();
        }
        finally
        {
            // Disposes the workspace on every path where no session took ownership, for example
            // when the preparation step refused.
            if (!workspaceOwnershipTransferred && openedWorkspace is not null)
            {
                await openedWorkspace.DisposeAsync();
            }
            // Restore the visual surface's read-only state if it still belongs to an open
            // session, then re-apply the source editor and active session locks.
            if (openingVisualEditor is not null && _documentEditorStates.Values.Any(state =>
                    (state.Controller is TextDocumentEditorController text && ReferenceEquals(text.VisualEditor, openingVisualEditor)) ||
                    (state.Controller is WordDocumentEditorController word && ReferenceEquals(word.VisualEditor, openingVisualEditor))))
            {
                // The placeholder's editor state may have been disposed above. The surface is only
                // restored when some open controller still refers to it.
                openingVisualEditor.IsReadOnly = visualWasReadOnly ?? false;
            }
            // Word sessions keep the source editor read-only. Other sessions get back the value
            // captured before the open.
            Editor.IsReadOnly = IsActiveWordDocument || sourceWasReadOnly;
            // The active session's own read-only flag wins over any restored value for its visual
            // surface.
            if (ActiveRichTextEditor is { } visualForLock && _activeDocumentSession is { } lockedSession)
            {
                visualForLock.IsReadOnly = lockedSession.IsReadOnly;
            }
            // The transition flag is cleared only after every lock has been reapplied, so commands
            // re-enable against the final state.
            _isDocumentTransitioning = false;
            UpdateSaveStatus();
            System.Windows.Input.CommandManager.InvalidateRequerySuggested();
        }
    }

    /// <summary>
    /// Shows a single-folder picker and loads the chosen folder as the workspace. Cancelling the
    /// dialog does nothing.
    /// </summary>
    private async Task OpenFolderAsync()
    {
        var defaultDirectory = FileDialogLocation.ResolveSafeDefaultDirectory();
        var dialog = new OpenFolderDialog
        {
            Title = "Open a document folder",
            Multiselect = false,
            ClientGuid = FileDialogLocation.OpenFolderClientGuid
        };
        if (defaultDirectory is not null)
        {
            dialog.DefaultDirectory = defaultDirectory;
        }

        // ShowDialog returns bool?, and only an explicit true loads the folder; false and null
        // both count as cancel.
        if (dialog.ShowDialog(this) == true)
        {
            await LoadWorkspaceAsync(dialog.FolderName, revealSidebar: true);
        }
    }

    /// <summary>
    /// Replaces the workspace tree with the contents of a folder. Any load started by an earlier
    /// call is cancelled, and its token source is disposed before a new one is made.
    /// </summary>
    private async Task LoadWorkspaceAsync(string path, bool revealSidebar)
    {
        _workspaceLoadCancellation?.Cancel();
        _workspaceLoadCancellation?.Dispose();
        _workspaceLoadCancellation = new CancellationTokenSource();

        var fullPath = Path.GetFullPath(path);
        WorkspaceStatusText.Text = "Loading folder…";
        // Nothing visible changes after this await until it returns. If the load throws, the
        // previous tree, path and setting stay in place.
        var nodes = await _workspaceService.LoadAsync(fullPath, _workspaceLoadCancellation.Token);

        WorkspaceNodes.Clear();
        foreach (var node in nodes)
        {
            WorkspaceNodes.Add(node);
        }

        _workspacePath = fullPath;
        // The folder is stored in settings as well as in the window field.
        _settings.LastWorkspacePath = fullPath;
        // The trailing separator is trimmed so a path such as "C:\Docs\" yields "Docs", shown as
        // "DOCS". When no name remains, the full path is shown instead.
        WorkspaceNameText.Text = (Path.GetFileName(fullPath.TrimEnd(Path.DirectorySeparatorChar)) is { Length: > 0 } name ? name : fullPath)
            .ToUpperInvariant();
        WorkspacePathText.Text = fullPath;
        WorkspacePathText.ToolTip = fullPath;
        WorkspaceStatusText.Text = $"{CountWorkspaceFiles(nodes)} files";
        // The empty panel is shown exactly when the top level of the tree has no nodes.
        WorkspaceEmptyPanel.Visibility = nodes.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

        if (revealSidebar)
        {
            SetSidebar(true, persist: true);
            SetSidebarSection(SidebarSection.Files);
        }

        ShowToast("Opened " + WorkspaceNameText.Text);
    }

    /// <summary>
    /// Counts files recursively: each non-directory node counts as 1, and each directory counts as
    /// the sum of its children. A folder with two files and a subfolder holding one file gives 3;
    /// an empty directory gives 0.
    /// </summary>
    private static int CountWorkspaceFiles(IEnumerable<WorkspaceNode> nodes)
    {
        return nodes.Sum(node => node.IsDirectory ? CountWorkspaceFiles(node.Children) : 1);
    }

    /// <summary>
    /// Saves the requested session, or the active one when none is given, and returns false when
    /// there is nothing to save. The path is captured before the save because a Save As changes
    /// session.Path, and NotesAfterDocumentSave receives both the old path and the session.
    /// </summary>
    private async Task<bool> SaveDocumentAsync(bool saveAs = false, bool automatic = false, DocumentSession? requestedSession = null)
    {
        var session = requestedSession ?? _activeDocumentSession;
        if (session is null)
        {
            return false;
        }

        var previousPath = session.Path;
        var success = await SaveDocumentCoreAsync(saveAs, automatic, session);
        if (success)
        {
            NotesAfterDocumentSave(session, previousPath);
        }

        return success;
    }

    private async Task<bool> SaveDocumentCoreAsync(bool saveAs, bool automatic, DocumentSession session)
    {
        // Reentrancy guard: a save requested while another save is preparing or writing returns
        // false without any prompt.
        if (_isSaving || _isSavePreparing)
        {
            return false;
        }

        var activatedPreviouslyInactiveSession = false;
        _isSavePreparing = true;
        System.Windows.Input.CommandManager.InvalidateRequerySuggested();
        try
        {
            // Only manual saves switch to an inactive session first. Automatic saves work on the
            // session in place.
            activatedPreviouslyInactiveSession = !automatic && !ReferenceEquals(session, _activeDocumentSession);
            if (activatedPreviouslyInactiveSession)
            {
                if (!await PrepareActiveEditorForTransitionAsync("saving another document"))
                {
                    return false;
                }

                ActivateDocumentSession(session, captureCurrent: false, queueRefresh: true);
            }

            // A session that was just activated skips the snapshot preparation; any other session
            // must agree to prepare before it is written.
            if (!activatedPreviouslyInactiveSession &&
                !await PrepareDocumentEditorForSnapshotAsync(session, "saving this document"))
            {
                return false;
            }
        }
        finally
        {
            // The preparation flag is cleared in finally, even on an early return, and before the
            // dispatch below starts its own _isSaving phase.
            _isSavePreparing = false;
            System.Windows.Input.CommandManager.InvalidateRequerySuggested();
        }

        // The controller type selects the save coordinator. Email, PDF, Word and HTML have their
        // own paths, text is the fallback written below, and any other controller throws.
        var controller = GetEditorState(session).Controller;
        if (controller is EmailDocumentEditorController)
        {
            return await SaveEmailDocumentAsync(session, saveAs, automatic);
        }

        if (controller is PdfDocumentEditorController)
        {
            return await SavePdfDocumentAsync(session, saveAs, automatic);
        }

        // Word uses its own graph-aware save path.
        if (controller is WordDocumentEditorController)
        {
            return await SaveWordDocumentAsync(session, saveAs, automatic);
        }

        if (controller is HtmlDocumentEditorController)
        {
            return await SaveHtmlDocumentAsync(session, saveAs, automatic);
        }

        if (controller is not TextDocumentEditorController)
        {
            throw new NotSupportedException($"No save coordinator is registered for '{controller.Workspace.Definition.EditorKind}'.");
        }

        var destination = session.Path;
        // A Save As, or a session with no usable path, goes through the dialog. Otherwise the
        // session's current path is overwritten.
        if (saveAs || string.IsNullOrWhiteSpace(destination))
        {
            var defaultDirectory = FileDialogLocation.ResolveSafeDefaultDirectory();
            // Plain-text sessions list .txt first and all others list .md first. A "Welcome" or
            // "Untitled" session is offered "Untitled" plus its format's default extension.
            var dialog = new SaveFileDialog
            {
                Title = session.Format == DocumentFormat.PlainText ? "Save text document" : "Save Markdown document",
                Filter = session.Format == DocumentFormat.PlainText
                    ? "Text document (*.txt)|*.txt|Markdown document (*.md)|*.md"
                    : "Markdown document (*.md)|*.md|Markdown text (*.markdown)|*.markdown|Text document (*.txt)|*.txt",
                DefaultExt = DocumentFormatRegistry.Get(session.Format).DefaultExtension,
                AddExtension = true,
                OverwritePrompt = true,
                FileName = session.DisplayName is "Welcome" or "Untitled"
                    ? "Untitled" + DocumentFormatRegistry.Get(session.Format).DefaultExtension
                    : session.DisplayName,
                ClientGuid = FileDialogLocation.SaveDocumentClientGuid
            };
            if (defaultDirectory is not null)
            {
                dialog.DefaultDirectory = defaultDirectory;
            }

            // Start in the folder of the document being saved when one is known.
            var initialDirectory = FileDialogLocation.ResolveDocumentDirectory(session.Path);
            if (initialDirectory is not null)
            {
                dialog.InitialDirectory = initialDirectory;
            }

            if (dialog.ShowDialog(this) != true)
            {
                return false;
            }

            destination = dialog.FileName;
            // A destination that matches the parked check ends the save with false, before any
            // duplicate or format check runs.
            if (IsParkedSaveDestination(destination))
            {
                return false;
            }

            // Never save over a document that is already open in another session.
            var duplicate = _documentSessionManager.FindByPath(destination);
            // Picking a file that another session already has open switches to that session and
            // aborts the save.
            if (duplicate is not null && !ReferenceEquals(duplicate, session))
            {
                ActivateDocumentSession(duplicate, captureCurrent: true, queueRefresh: true);
                ShowToast(duplicate.DisplayName + " is already open");
                return false;
            }
        }

        // Never let a recognized binary format be overwritten through the text save branch.
        if (DocumentFormatRegistry.TryGetForPath(destination, out var destinationDefinition) &&
            !destinationDefinition.IsText)
        {
            ShowToast("A Markdown or text document can't be written directly over a binary document. Choose a Markdown or .txt destination.");
            return false;
        }

        // A converted document, or one shown through a text view, must keep its own format's extension.
        if (session.NeedsConversionSave || GetEditorState(session).TextView is not null)
        {
            // The destination's extension must map to the session's current format. A session in
            // one format can't be saved under another format's extension, and the toast names the
            // extension it needs.
            if (!DocumentFormatRegistry.TryGetFormat(destination, out var convertedFormat) || convertedFormat != session.Format)
            {
                ShowToast("Choose a " + DocumentFormatRegistry.Get(session.Format).DefaultExtension + " filename for the converted document.");
                return false;
            }
        }

        // A conflict is only possible when the session has a recorded write time and the
        // destination already exists, so writing to a new file never prompts.
        if (HasFileChangedOnDisk(destination, session))
        {
            // Never prompt or overwrite behind automatic saves; disable autosave instead.
            if (automatic)
            {
                _settings.AutoSave = false;
                UpdateSaveStatus();
                ShowToast("Auto-save paused: the file changed outside CalleVia.");
                return false;
            }

            // Cancel aborts the save, SaveCopy starts a Save As, and any other choice falls
            // through and overwrites the changed file.
            var conflictChoice = await ShowConflictPromptAsync();
            if (conflictChoice == ConflictChoice.Cancel)
            {
                return false;
            }

            if (conflictChoice == ConflictChoice.SaveCopy)
            {
                // Both save flags are clear at this point, so the recursive Save As passes the
                // reentrancy guard and runs the full sequence again, including the notes update in
                // SaveDocumentAsync.
                return await SaveDocumentAsync(saveAs: true, requestedSession: session);
            }
        }

        _isSaving = true;
        System.Windows.Input.CommandManager.InvalidateRequerySuggested();
        SaveStateText.Text = automatic ? "Auto-saving…" : "Saving…";
        try
        {
            // The active session's text is read from the live editor and stored back into the
            // session, while an inactive session uses its stored Markdown.
            var savedText = ReferenceEquals(session, _activeDocumentSession)
                ? GetCurrentMarkdown()
                : session.Markdown;
            session.Markdown = savedText;
            // The generation is read after the text snapshot, so any edit made during the awaited
            // write moves it forward.
            var saveGeneration = session.Generation;
            // Write the file off the UI thread.
            var lastWriteTime = await _fileService.WriteAsync(destination, savedText,
                session.EncodingCodePage, session.HasByteOrderMark);
            session.Path = DocumentSessionManager.NormalizePath(destination!);
            session.NeedsConversionSave = false;
            session.DisplayName = Path.GetFileName(session.Path);
            // A Save As may change the format (and therefore the typed definition).
            // Update the shared workspace definition and the session's format.
            var textController = GetEditorState(session).RequireText();
            var previousFormat = session.Format;
            // The format is taken from the new extension. An extension the registry doesn't
            // recognize leaves the previous format and definition in place.
            if (DocumentFormatRegistry.TryGetFormat(session.Path, out var savedFormat))
            {
                textController.TypedWorkspace.AcceptDefinition(DocumentFormatRegistry.Get(savedFormat));
                session.Format = savedFormat;
            }
            session.LastWriteTimeUtc = lastWriteTime;
            session.LastSavedText = savedText;
            session.IsWelcome = false;
            textController.TypedWorkspace.AcceptContent(
                savedText, session.Path, lastWriteTime, session.EncodingName, session.EncodingCodePage, session.HasByteOrderMark);
            // If the generation advanced while the write was in flight (a live edit
            // after the snapshot), keep the document dirty.
            var stillSaved = session.Generation == saveGeneration;
            // Example: the generation is 5 at the snapshot and an edit during the write makes it
            // 6, so stillSaved is false and the session stays dirty even though the file was
            // written.
            session.IsDirty = !stillSaved;
            textController.SynchronizeDirty(!stillSaved);

            // The window-level path, name, timestamp and saved text mirror only the active
            // session, so they are updated only when this session is active.
            if (ReferenceEquals(session, _activeDocumentSession))
            {
                _currentPath = session.Path;
                _displayName = session.DisplayName;
                _lastWriteTimeUtc = lastWriteTime;
                _lastSavedText = savedText;
                EncodingText.Text = FormatEncodingName(session.EncodingCodePage, session.HasByteOrderMark, session.EncodingName);
                RefreshSourceAccessStatus(true);
                // On a format change, the visual replacement history is cleared. The visual
                // document is reloaded now in Visual mode, or marked unloaded so it is rebuilt
                // later.
                if (session.Format != previousFormat)
                {
                    _visualReplacementHistory.Clear();
                    if (_editorMode == EditorMode.Visual)
                    {
                        LoadVisualDocument(GetCurrentMarkdown());
                    }
                    else
                    {
                        _visualDocumentLoaded = false;
                    }
                    QueueImmediateDocumentRefresh();
                }
                UpdateDocumentFormatUi(session);
                // If the new format doesn't support the current editor mode, the editor falls back
                // to Visual.
                if (!textController.SupportsMode(_editorMode))
                {
                    SetMode(EditorMode.Visual, persist: false);
                }
                SetDirty(!stillSaved, true);
            }

            AddRecentFile(session.Path);
            if (!automatic)
            {
                ShowToast("Saved " + session.DisplayName);
            }

            return true;
        }
        finally
        {
            // Autosave is rescheduled for this session only when it is still dirty; otherwise null
            // is passed. This also runs when the write throws.
            _isSaving = false;
            UpdateSaveStatus();
            System.Windows.Input.CommandManager.InvalidateRequerySuggested();
            ScheduleAutoSave(session.IsDirty ? session : null);
        }
    }

    // The guarded, graph-aware Word save path. A read-only or non-lossless source is
    // never overwritten: the user is asked to choose another location. Automatic saves
    // never write Word documents.
    private async Task<bool> SaveWordDocumentAsync(DocumentSession session, bool saveAs, bool automatic)
    {
        // Returns false before touching any flag or dialog, so automatic saves never reach Word
        // documents.
        if (automatic)
        {
            return false;
        }

        var editorState = GetEditorState(session);
        var controller = editorState.RequireWord();
        var workspace = controller.TypedWorkspace;
        var wordEditor = controller.VisualEditor;
        var openedDocument = workspace.Document;

        // The workspace's compatibility report decides whether a normalized copy is
        // required; the read-only attribute is re-checked here, not only at open time.
        var workingCopyCompatibility = openedDocument.Compatibility;
        var requiresNormalizedSaveCopy = workingCopyCompatibility.RequiresNormalizedSaveCopy;
        var sourceIsReadOnly = IsReadOnlyFile(openedDocument.SourcePath);
        var protectsOriginalSource = requiresNormalizedSaveCopy || sourceIsReadOnly;
        // After a normalized copy has been saved to a path other than the source, later saves go
        // straight to that path without asking again.
        var hasAcceptedNormalizedWordDestination = HasAcceptedNormalizedWordDestination(
            requiresNormalizedSaveCopy, session.Path, openedDocument.SourcePath);

        if (protectsOriginalSource && !hasAcceptedNormalizedWordDestination)
        {
            // Only ChooseLocation continues, and it forces the Save As dialog; every other answer
            // cancels the save.
            var riskChoice = await ShowWordSaveRiskPromptAsync(openedDocument.Compatibility, sourceIsReadOnly);
            if (riskChoice != WordSaveRiskChoice.ChooseLocation)
            {
                return false;
            }
            saveAs = true;
        }

        var destination = session.Path;
        if (saveAs || string.IsNullOrWhiteSpace(destination))
        {
            var defaultDirectory = FileDialogLocation.ResolveSafeDefaultDirectory();
            var dialog = new SaveFileDialog
            {
                Title = "Save Word document",
                Filter = "Word document (*.docx)|*.docx",
                DefaultExt = ".docx",
                AddExtension = true,
                OverwritePrompt = true,
                FileName = GetSuggestedWordFileName(session, protectsOriginalSource),
                ClientGuid = FileDialogLocation.SaveDocumentClientGuid
            };
            if (defaultDirectory is not null)
            {
                dialog.DefaultDirectory = defaultDirectory;
            }

            var initialDirectory = FileDialogLocation.ResolveDocumentDirectory(session.Path);
            if (initialDirectory is not null)
            {
                dialog.InitialDirectory = initialDirectory;
            }

            // While the original must be protected, the dialog reopens with a " - CalleVia Copy"
            // name until the chosen path differs from the source path.
            while (true)
            {
                if (dialog.ShowDialog(this) != true)
                {
                    return false;
                }

                destination = dialog.FileName;
                if (!protectsOriginalSource || !PathsEqual(destination, openedDocument.SourcePath))
                {
                    break;
                }

                dialog.FileName = GetSuggestedWordFileName(session, useCopySuffix: true);
                ShowToast("Choose a different filename so the original Word document stays unchanged.");
            }

            if (IsParkedSaveDestination(destination))
            {
                return false;
            }

            var duplicate = _documentSessionManager.FindByPath(destination);
            if (duplicate is not null && !ReferenceEquals(duplicate, session))
            {
                ActivateDocumentSession(duplicate, captureCurrent: true, queueRefresh: true);
                ShowToast(duplicate.DisplayName + " is already open");
                return false;
            }
        }

        if (string.IsNullOrWhiteSpace(destination))
        {
            return false;
        }

        // The destination's extension must map to WordOpenXml, which also covers the case where
        // the session's existing path is used with no dialog.
        if (!DocumentFormatRegistry.TryGetFormat(destination, out var destinationFormat) ||
            destinationFormat != DocumentFormat.WordOpenXml)
        {
            ShowToast("Word documents must be saved with the .docx extension.");
            return false;
        }

        // Mid-edit change underneath: never silently overwrite a different version on
        // disk. A successful reload replaces the reconstruction base, but the live
        // editor graph still contains this session's user edits and remains the save graph.
        if (session.Path is not null &&
            string.Equals(
                DocumentSessionManager.NormalizePath(destination),
                DocumentSessionManager.NormalizePath(session.Path),
                StringComparison.OrdinalIgnoreCase) &&
            HasFileChangedOnDisk(destination, session))
        {
            // Overwrite reopens the changed file and uses it as the base for SaveAsync. If the
            // file on disk no longer saves losslessly, the save is refused.
            var conflictChoice = await ShowConflictPromptAsync();
            if (conflictChoice == ConflictChoice.Cancel)
            {
                return false;
            }

            if (conflictChoice == ConflictChoice.SaveCopy)
            {
                // SaveCopy restarts this method with saveAs set, so the protection checks and the
                // dialog loop run again.
                return await SaveWordDocumentAsync(session, saveAs: true, automatic: false);
            }

            var refreshedDocument = await _wordDocumentService.OpenAsync(destination);
            if (!refreshedDocument.Compatibility.CanSaveLosslessly)
            {
                ShowToast("The file changed and now contains unsupported content. Save a copy instead.");
                return false;
            }
            openedDocument = refreshedDocument;
        }

        WordDocumentGraphFingerprint savedFingerprint;
        try
        {
            // Every save entry point must refuse an unsupported-edit graph directly.
            savedFingerprint = _wordDocumentFingerprintService.Compute(wordEditor.Document);
        }
        catch (Exception exception) when (
            exception is InvalidOperationException or NotSupportedException or ArgumentException or InvalidDataException)
        {
            ShowToast("This Word document contains an unsupported edit and was not saved.");
            return false;
        }

        _isSaving = true;
        System.Windows.Input.CommandManager.InvalidateRequerySuggested();
        SaveStateText.Text = "Saving Word document…";
        try
        {
            // A source that requires a normalized copy never overwrites its original
            // path; the current editor graph is saved to a normalized copy instead.
            WordDocumentSaveResult saveResult;
            // A normalized copy is built from the editor graph alone, while a normal save merges
            // that graph into openedDocument, which may be the copy reloaded after a conflict.
            if (requiresNormalizedSaveCopy)
            {
                saveResult = await _wordDocumentService.SaveNormalizedCopyAsync(
                    wordEditor.Document, destination);
            }
            else
            {
                saveResult = await _wordDocumentService.SaveAsync(openedDocument, wordEditor.Document, destination);
            }

            // Compare the editor graph to the save input to decide whether the saved
            // graph can be accepted as the editable graph.
            var graphChangedOnReopen = false;
            var acceptedFingerprint = savedFingerprint;
            if (requiresNormalizedSaveCopy)
            {
                try
                {
                    // If computing the fingerprint fails, the graph is treated as changed, so a
                    // graph that can't be measured is never replaced by the reopened copy.
                    graphChangedOnReopen = _wordDocumentFingerprintService.Compute(wordEditor.Document)
                        != savedFingerprint;
                }
                catch (Exception exception) when (
                    exception is InvalidOperationException or NotSupportedException or ArgumentException or InvalidDataException)
                {
                    graphChangedOnReopen = true;
                }
                // The reopened copy's fingerprint is used as the accepted base when the live graph
                // changed during the save.
                acceptedFingerprint = _wordDocumentFingerprintService.Compute(saveResult.OpenedDocument.FlowDocument);
                if (!graphChangedOnReopen)
                {
                    // Adopt the reopened copy's graph so later comparisons and saves
                    // use the saved file as their base.
                    _suppressVisualChanges = true;
                    try
                    {
                        wordEditor.Document = saveResult.OpenedDocument.FlowDocument;
                        wordEditor.CaretPosition = wordEditor.Document.ContentStart;
                    }
                    finally
                    {
                        _suppressVisualChanges = false;
                    }
                    // The fingerprint is taken again from the editor because the editor now holds
                    // the reopened graph.
                    acceptedFingerprint = _wordDocumentFingerprintService.Compute(wordEditor.Document);
                }
            }

            if (!graphChangedOnReopen)
            {
                // Only an unchanged graph adopts the reopened document as the workspace base. A
                // diverged graph gets just the new saved fingerprint, so its edits stay measured
                // against the saved file.
                workspace.AcceptSave(saveResult.OpenedDocument, acceptedFingerprint);
            }
            else
            {
                workspace.SavedFingerprint = acceptedFingerprint;
            }

            session.Path = DocumentSessionManager.NormalizePath(saveResult.Path);
            session.NeedsConversionSave = false;
            session.DisplayName = Path.GetFileName(session.Path);
            session.LastWriteTimeUtc = saveResult.LastWriteTimeUtc;
            session.IsWelcome = false;

            // When the editor graph diverged from the saved copy, keep the working
            // copy's compatibility report.
            ApplyWordCompatibility(session, graphChangedOnReopen
                ? workingCopyCompatibility
                : saveResult.OpenedDocument.Compatibility);
            wordEditor.IsReadOnly = false;

            // Starts as false, so a fingerprint failure below leaves the session dirty under its
            // new path.
            var stillSaved = false;
            try
            {
                // Different saved/current graphs are dirty.
                stillSaved = _wordDocumentFingerprintService.Compute(wordEditor.Document) == acceptedFingerprint;
            }
            catch (Exception exception) when (exception is InvalidOperationException or NotSupportedException or ArgumentException or InvalidDataException)
            {
                // The on-disk save already completed. Keep the session under the newly
                // adopted path while retaining unsaved editor changes.
            }

            session.IsDirty = !stillSaved;
            controller.SynchronizeDirty(!stillSaved);

            if (ReferenceEquals(session, _activeDocumentSession))
            {
                _currentPath = session.Path;
                _displayName = session.DisplayName;
                _lastWriteTimeUtc = saveResult.LastWriteTimeUtc;
                RefreshSourceAccessStatus(true);
                SetDirty(!stillSaved, true);
                UpdateDocumentFormatUi(session);
            }

            AddRecentFile(session.Path);
            // The toast says whether edits made during the save are still unsaved.
            ShowToast(stillSaved ? "Saved " + session.DisplayName : "Saved " + session.DisplayName + " · newer edits remain unsaved");
            return true;
        }
        finally
        {
            _isSaving = false;
            UpdateSaveStatus();
            System.Windows.Input.CommandManager.InvalidateRequerySuggested();
        }
    }

    // Sets a Word document session's compatibility level and warnings from its
    // compatibility report.
    private static void ApplyWordCompatibility(DocumentSession session, WordCompatibilityReport compatibility)
    {
        // Clears the read-only flag and maps the report to one of two levels: FullFidelity when it
        // can save losslessly, Unsupported otherwise. The warnings are copied from the report's
        // issue messages.
        session.IsReadOnly = false;
        session.CompatibilityLevel = compatibility.CanSaveLosslessly
            ? DocumentCompatibilityLevel.FullFidelity
            : DocumentCompatibilityLevel.Unsupported;
        session.CompatibilityWarnings = compatibility.Issues.Select(issue => issue.Message).ToArray();
    }

    /// <summary>
    /// Returns false when the session has no recorded write time or the file is missing. Otherwise
    /// any difference in the UTC write time counts as a change.
    /// </summary>
    private static bool HasFileChangedOnDisk(string path, DocumentSession session)
    {
        return session.LastWriteTimeUtc.HasValue &&
               File.Exists(path) &&
               File.GetLastWriteTimeUtc(path) != session.LastWriteTimeUtc.Value;
    }

    // Checks the file's read-only attribute at save time. A missing file is not
    // read-only; a file whose attributes can't be read is treated as read-only.
    private static bool IsReadOnlyFile(string path)
    {
        try
        {
            return File.Exists(path) && (File.GetAttributes(path) & FileAttributes.ReadOnly) != 0;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return true;
        }
    }

    private static bool PathsEqual(string first, string second)
    {
        // Both paths are normalized and compared ordinal-ignoring-case, so "C:\A.docx" and
        // "c:\a.DOCX" are treated as equal.
        return string.Equals(
            DocumentSessionManager.NormalizePath(first),
            DocumentSessionManager.NormalizePath(second),
            StringComparison.OrdinalIgnoreCase);
    }

    internal static bool HasAcceptedNormalizedWordDestination(
        bool requiresNormalizedSaveCopy,
        string? sessionPath,
        string sourcePath)
    {
        // Example: a normalized copy is required, the session path is "Report - CalleVia
        // Copy.docx" and the source is "Report.docx", so this returns true and the risk prompt is
        // skipped. An empty session path, or one equal to the source, returns false.
        return requiresNormalizedSaveCopy
            && !string.IsNullOrWhiteSpace(sessionPath)
            && !PathsEqual(sessionPath!, sourcePath);
    }

    private static string GetSuggestedWordFileName(DocumentSession session, bool useCopySuffix)
    {
        // The display name's extension is replaced, e.g. "Report.doc" becomes "Report.docx", and
        // with the suffix "Report - CalleVia Copy.docx".
        var baseName = string.Equals(session.DisplayName, "Untitled", StringComparison.Ordinal)
            ? "Untitled.docx"
            : Path.ChangeExtension(session.DisplayName, ".docx");
        if (!useCopySuffix)
        {
            return baseName;
        }

        return Path.GetFileNameWithoutExtension(baseName) + " - CalleVia Copy.docx";
    }

    /// <summary>
    /// Loads the bundled welcome Markdown as a Markdown document. It falls back to built-in text
    /// when reading throws an IOException or produces only whitespace.
    /// </summary>
    private void LoadWelcomeDocument()
    {
        const string fallbackMarkdown = "# Welcome to CalleVia\n\nStart writing, or press Ctrl+O to open a document.\n\nWrite visually. Keep Markdown underneath.\nPress Ctrl+\\ at any time to switch to Source.";

        string markdown;
        try
        {
            var resource = Application.GetResourceStream(new Uri("Assets/Welcome.md", UriKind.Relative));
            // A missing resource reads as Stream.Null, which gives an empty string and so the
            // fallback. Byte order marks can override the UTF-8 default.
            using var reader = new StreamReader(resource?.Stream ?? Stream.Null, Encoding.UTF8, true);
            markdown = reader.ReadToEnd();
        }
        catch (IOException)
        {
            markdown = fallbackMarkdown;
        }

        if (string.IsNullOrWhiteSpace(markdown))
        {
            markdown = fallbackMarkdown;
        }

        // The display name "Welcome" is what the text save dialog recognizes when it suggests an
        // Untitled filename.
        SetDocumentContent(markdown, "Welcome", null, null, "utf-8", Encoding.UTF8.CodePage, false, DocumentFormat.Markdown);
    }
}
