/*
 * Opens, saves and reports on PDF documents held as tab sessions in the main window. Opening loads
 * a workspace through the PDF format adapter and either fills a reusable placeholder tab or adds a
 * new session, keeping the editors read-only and a transition flag set until it finishes. Saving
 * takes an edit snapshot from the PdfEditorView and may stop at one of three prompts: unsupported
 * content, a compatible copy or an external change. It then writes through the workspace and
 * copies the result back into the session and the window fields. The three prompts share one
 * overlay and the _wordSaveRiskCompletion source, so each one backs out when another dialog is
 * pending. Editor events update the dirty state and the status bar, and OCR requests go to the OCR
 * service.
 */
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;

namespace CalleVia;

using CalleVia.Editor;
using CalleVia.Models;
using CalleVia.Pdf;
using CalleVia.Services;

public partial class MainWindow
{
    /// <summary>
    /// This is null unless the active session is a PDF tab, so RequirePdf is only called for
    /// PDF-format sessions.
    /// </summary>
    private PdfEditorView? ActivePdfEditor => _activeDocumentSession is { Format: DocumentFormat.Pdf } tab
        ? GetEditorState(tab).RequirePdf().Editor : null;
    private async Task OpenPdfDocumentAsync(string path)
    {
        // Opening is ignored while another document transition, a save, save preparation or the
        // close workflow is running.
        if (_isDocumentTransitioning || _isSaving || _isSavePreparing || _closeWorkflowRunning) return;
        string normalized = DocumentSessionManager.NormalizePath(path);
        if (!_pdfDocumentServiceFactory.Value.CanOpen(normalized)) { ShowToast("Only .pdf documents are supported by the PDF editor."); return; }
        // The lookup uses the normalized path, so a path that is already open activates its tab
        // instead of loading the file twice.
        DocumentSession? existing = _documentSessionManager.FindByPath(normalized);
        if (existing is not null) { ActivateDocumentSession(existing, captureCurrent: true, queueRefresh: true); SetMode(EditorMode.Visual, false); FocusActiveSurface(); ShowToast($"Switched to {existing.DisplayName}"); return; }
        // The flag is set before the first await, so open, save and close calls made while loading
        // return early; the requery lets command bindings see the change.
        _isDocumentTransitioning = true; CommandManager.InvalidateRequerySuggested();
        // These are captured so the finally block can put back both editors' read-only flags.
        bool wasSourceReadOnly = Editor.IsReadOnly; RichTextBox? openingVisualEditor = ActiveRichTextEditor; bool? wasVisualReadOnly = openingVisualEditor?.IsReadOnly;
        // Until ownershipTransferred is set, the finally block owns the loaded workspace and
        // disposes it.
        PdfDocumentWorkspace? openedWorkspace = null; bool ownershipTransferred = false;
        try
        {
            Editor.IsReadOnly = true; if (openingVisualEditor is not null) openingVisualEditor.IsReadOnly = true;
            SaveStateText.Text = "Opening PDF…";
            openedWorkspace = (PdfDocumentWorkspace)await _documentFormatAdapters.Get(DocumentFormat.Pdf).OpenAsync(normalized, CancellationToken.None);
            PdfDocumentOpenResult openedDocument = openedWorkspace.Document;
            // This check runs after the file has loaded; if it fails, the return leaves ownership
            // untransferred and finally disposes the workspace.
            if (!await PrepareActiveEditorForTransitionAsync("opening another document")) return;
            // The placeholder decision is made before the new session exists, so the check still
            // sees the old active tab.
            DocumentSession? reusablePlaceholder = CanReuseActivePlaceholder() ? _activeDocumentSession : null;
            DocumentSession session = CreatePdfDocumentSession(openedWorkspace); ownershipTransferred = true;
            // A reusable placeholder is cleared from the active slot, removed from the manager and
            // has its editor state disposed, so the PDF replaces it instead of opening beside it.
            if (reusablePlaceholder is not null) { _activeDocumentSession = null; _documentSessionManager.Remove(reusablePlaceholder); if (_documentEditorStates.Remove(reusablePlaceholder.Id, out DocumentSessionEditorState? oldState)) await oldState.DisposeAsync(); }
            _documentSessionManager.Add(session, false); ActivateDocumentSession(session, captureCurrent: false, queueRefresh: true); SetMode(EditorMode.Visual, false); AddRecentFile(openedDocument.SourcePath); ShowToast($"Opened {session.DisplayName}"); FocusActiveSurface();
        }
        finally
        {
            // This disposes a workspace that was loaded but never handed to a session, for example
            // when the transition was refused.
            if (!ownershipTransferred && openedWorkspace is not null) await openedWorkspace.DisposeAsync();
            // The visual editor's flag is restored only if some text or Word controller still uses
            // that editor; otherwise it stays read-only.
            if (openingVisualEditor is not null && _documentEditorStates.Values.Any(state => state.Controller is TextDocumentEditorController t && ReferenceEquals(t.VisualEditor, openingVisualEditor) || state.Controller is WordDocumentEditorController w && ReferenceEquals(w.VisualEditor, openingVisualEditor)))
                openingVisualEditor.IsReadOnly = wasVisualReadOnly ?? false;
            // The source editor stays read-only unless the tab that is now active is a text
            // document.
            Editor.IsReadOnly = IsActiveTextDocument ? wasSourceReadOnly : true; _isDocumentTransitioning = false; UpdateSaveStatus(); CommandManager.InvalidateRequerySuggested();
        }
    }

    /// <summary>
    /// Returns true only after workspace.SaveAsync succeeds and the session has taken the new path.
    /// Automatic, blocked, cancelled and failed saves return false.
    /// </summary>
    private async Task<bool> SavePdfDocumentAsync(DocumentSession session, bool saveAs, bool automatic)
    {
        // Automatic saves never write PDFs.
        if (automatic) return false;
        PdfDocumentEditorController controller = GetEditorState(session).RequirePdf(); PdfEditorView editor = controller.Editor; PdfDocumentWorkspace workspace = controller.TypedWorkspace; PdfDocumentOpenResult document = workspace.Document;
        // Any active-content flag other than AcroForm blocks the save. AcroForm alone masks to
        // None and the save goes on; AcroForm with any other flag keeps that flag and shows the
        // unsupported prompt.
        if ((document.ActiveContent & ~PdfActiveContent.AcroForm) != PdfActiveContent.None)
        {
            await ShowPdfUnsupportedSavePromptAsync(document);
            return false;
        }
        bool sourceIsReadOnly = IsReadOnlyFile(document.SourcePath);
        // A read-only source file forces a separate copy, just as a compatibility issue does.
        bool requiresCompatibleCopy = document.Compatibility.RequiresSaveCopy || sourceIsReadOnly;
        // The risk prompt appears only for a plain Save before this workspace has accepted a
        // compatible destination, and any choice other than ChooseLocation aborts.
        if (requiresCompatibleCopy && !workspace.HasAcceptedCompatibleDestination && !saveAs && await ShowPdfSaveRiskPromptAsync(document, sourceIsReadOnly) != WordSaveRiskChoice.ChooseLocation) return false;
        // Until a compatible destination is accepted, the save becomes Save As, so the source path
        // is not the target.
        if (requiresCompatibleCopy && !workspace.HasAcceptedCompatibleDestination) saveAs = true;
        string? path = session.Path;
        if (saveAs || string.IsNullOrWhiteSpace(path))
        {
            string? defaultDir = FileDialogLocation.ResolveSafeDefaultDirectory();
            SaveFileDialog save = new() { Title = requiresCompatibleCopy ? "Save compatible PDF copy" : "Save PDF document", Filter = "PDF document (*.pdf)|*.pdf", DefaultExt = ".pdf", AddExtension = true, OverwritePrompt = true, FileName = GetPdfCopyFileName(session.DisplayName, requiresCompatibleCopy), ClientGuid = FileDialogLocation.SaveDocumentClientGuid };
            if (defaultDir is not null) save.DefaultDirectory = defaultDir; string? saveDir = FileDialogLocation.ResolveDocumentDirectory(session.Path); if (saveDir is not null) save.InitialDirectory = saveDir;
            if (save.ShowDialog(this) != true) return false; path = save.FileName;
            // Names that don't end in .pdf (checked without regard to case) are rejected even
            // though AddExtension is set; "report.txt" is one example.
            if (!string.Equals(Path.GetExtension(path), ".pdf", StringComparison.OrdinalIgnoreCase)) { ShowToast("Choose a .pdf destination for a PDF document."); return false; }
            if (IsParkedSaveDestination(path)) return false;
            DocumentSession? existing = _documentSessionManager.FindByPath(path);
            // Choosing the path of another open tab switches to that tab instead of saving over
            // it. The session's own path is allowed.
            if (existing is not null && !ReferenceEquals(existing, session)) { ActivateDocumentSession(existing, captureCurrent: true, queueRefresh: true); ShowToast($"{existing.DisplayName} is already open"); return false; }
        }
        PdfEditorEditSnapshot savedSnapshot;
        // If the snapshot fails, the toast shows the editor's status text, or the exception
        // message when that text is blank or "Ready".
        try { savedSnapshot = editor.CreateEditSnapshot(); } catch (InvalidOperationException ex) { ShowToast(string.IsNullOrWhiteSpace(editor.StatusText) || string.Equals(editor.StatusText, "Ready", StringComparison.Ordinal) ? ex.Message : editor.StatusText); editor.FocusDocument(); return false; }
        // _isSaving is set only after every prompt and the dialog, so the early returns above have
        // nothing to undo.
        _isSaving = true; CommandManager.InvalidateRequerySuggested(); SaveStateText.Text = "Saving PDF…";
        try
        {
            PdfDocumentSaveResult result = await workspace.SaveAsync(savedSnapshot, path, CancellationToken.None);
            // The document reopened by the save is disposed at once. MarkSaved uses the snapshot,
            // so edits made after it keep the editor dirty, and IsDirty is read from the editor
            // below for that reason.
            await result.OpenedDocument.DisposeAsync(); editor.MarkSaved(savedSnapshot);
            workspace.LastSaveFidelity = result.FidelityStatus;
            // Once a destination is accepted, later saves of this workspace skip the risk prompt
            // and no longer force Save As.
            if (requiresCompatibleCopy) workspace.HasAcceptedCompatibleDestination = true;
            session.Path = DocumentSessionManager.NormalizePath(result.Path); session.NeedsConversionSave = false; session.DisplayName = Path.GetFileName(session.Path); session.LastWriteTimeUtc = result.LastWriteTimeUtc; session.Mode = EditorMode.Visual; session.IsWelcome = false; session.IsDirty = editor.IsDirty;
            // The toast mentions remaining edits first and otherwise names the fidelity level the
            // save reached.
            _currentPath = session.Path; _displayName = session.DisplayName; _lastWriteTimeUtc = session.LastWriteTimeUtc; SetDirty(editor.IsDirty, refreshSourceAccessAfterSave: true); RefreshSourceAccessStatus(true); RefreshPdfDocumentStatus(session, editor); AddRecentFile(session.Path); ShowToast(editor.IsDirty ? "PDF saved · newer edits remain unsaved" : result.FidelityStatus == PdfSaveFidelityStatus.SampledSurvivingPagesVerified ? "PDF saved · sampled pages verified" : "PDF saved · localized edits checked"); return true;
        }
        catch (PdfExternalChangeException ex)
        {
            // The saving state is cleared before the prompt, so the status bar and commands don't
            // show a write in progress while the user decides.
            _isSaving = false; UpdateSaveStatus(); CommandManager.InvalidateRequerySuggested();
            bool chooseLocation = await ShowPdfExternalChangePromptAsync(ex.Message) == WordSaveRiskChoice.ChooseLocation;
            // ChooseLocation retries as a non-automatic Save As; any other choice returns false.
            return chooseLocation && await SavePdfDocumentAsync(session, true, false);
        }
        catch (InvalidOperationException ex) { ShowToast(ex.Message); editor.FocusDocument(); return false; }
        finally { _isSaving = false; UpdateSaveStatus(); CommandManager.InvalidateRequerySuggested(); }
    }

    private async Task<WordSaveRiskChoice> ShowPdfExternalChangePromptAsync(string detail)
    {
        // The overlay is shared, so Cancel comes back at once if any other dialog is already
        // waiting for a choice.
        if (_wordSaveRiskCompletion is not null || _conflictCompletion is not null || _unsavedCompletion is not null) return WordSaveRiskChoice.Cancel;
        WordSaveRiskTitleText.Text = "This PDF changed outside CalleVia";
        AutomationProperties.SetName(WordSaveRiskOverlay, "PDF external-change warning");
        WordSaveRiskCancelButton.Content = "Cancel";
        WordSaveRiskChooseLocationButton.Visibility = Visibility.Visible;
        WordSaveRiskMessageText.Text = detail + Environment.NewLine + Environment.NewLine +
            "Choose a new location to preserve both versions. CalleVia will not overwrite the external changes.";
        IInputElement? previouslyFocused = Keyboard.FocusedElement;
        // RunContinuationsAsynchronously keeps the code after the await from running inline in
        // whatever code completes the source.
        _wordSaveRiskCompletion = new TaskCompletionSource<WordSaveRiskChoice>(TaskCreationOptions.RunContinuationsAsynchronously);
        WordSaveRiskOverlay.Visibility = Visibility.Visible;
        PdfEditorView? activeEditor = ActivePdfEditor;
        // The same editor reference is re-enabled in finally, even if the active tab changed while
        // the overlay was open.
        if (activeEditor is not null) activeEditor.IsEnabled = false;
        CommandManager.InvalidateRequerySuggested();
        WordSaveRiskCancelButton.Focus();
        try { return await _wordSaveRiskCompletion.Task; }
        finally { _wordSaveRiskCompletion = null; WordSaveRiskOverlay.Visibility = Visibility.Collapsed; if (activeEditor is not null) activeEditor.IsEnabled = true; RestoreFocus(previouslyFocused); CommandManager.InvalidateRequerySuggested(); }
    }

    private void PdfEditor_StateChanged(object? sender, PdfEditorStateChangedEventArgs e)
    {
        // The owning session is found by editor reference, so events from background tabs update
        // their own session.
        if (sender is not PdfEditorView editor || !TryGetPdfSession(editor, out DocumentSession? session, out DocumentSessionEditorState? state)) return;
        // An edit invalidates the cached GeneratedPdfContent for this tab.
        if (e.IsDirty) state!.GeneratedPdfContent = null;
        session!.IsDirty = e.IsDirty;
        if (!_isNavigatingDocumentFindResult) ScheduleDocumentFindRefresh(false);
        // Only the active tab drives the window-wide dirty flag and status bar; background tabs
        // stop after updating their session.
        if (!ReferenceEquals(session, _activeDocumentSession)) return;
        _isDirty = session.IsDirty; RefreshPdfDocumentStatus(session, editor); UpdateSaveStatus(); UpdateHistoryButtons(); CommandManager.InvalidateRequerySuggested();
    }

    private async Task PdfEditor_OcrRequestedAsync(object? sender, PdfOcrRequestEventArgs e)
    {
        if (sender is not PdfEditorView editor || !TryGetPdfSession(editor, out DocumentSession? session, out DocumentSessionEditorState? state)) return;
        PdfOcrResult result = await _pdfOcrServiceFactory.Value.RecognizeAsync(new PdfOcrRequest(e.PngBytes, e.Model), e.CancellationToken);
        // The session is looked up again after the await; if the editor no longer belongs to any
        // session, the OCR result is dropped.
        if (!TryGetPdfSession(editor, out session, out state) || session is null) return;
        editor.ApplyOcrResult(e, result);
    }

    /// <summary>
    /// Runs a linear search over DocumentSessions, comparing each PDF controller's editor by
    /// reference. Both outputs are non-null exactly when it returns true.
    /// </summary>
    private bool TryGetPdfSession(PdfEditorView editor, [NotNullWhen(true)] out DocumentSession? session, [NotNullWhen(true)] out DocumentSessionEditorState? state)
    {
        foreach (DocumentSession candidate in DocumentSessions)
        {
            DocumentSessionEditorState candidateState = GetEditorState(candidate);
            if (candidateState.Controller is PdfDocumentEditorController controller && ReferenceEquals(controller.Editor, editor)) { session = candidate; state = candidateState; return true; }
        }
        session = null; state = null; return false;
    }

    private void RefreshPdfDocumentStatus(DocumentSession session, PdfEditorView editor)
    {
        if (!ReferenceEquals(session, _activeDocumentSession)) return;
        // With PageCount 1 and page 1 current this shows "1 page", "Page 1 of 1" and "Page 1/1";
        // with 0 pages it shows "0 pages", "No pages" and "PDF". The compatibility text uses the
        // first match from busy status, pending check, last save's localized check, and then
        // "Original preserved".
        PdfDocumentWorkspace workspace = GetEditorState(session).RequirePdf().TypedWorkspace; WordCountText.Text = $"{editor.PageCount:N0} {(editor.PageCount == 1 ? "page" : "pages")}"; ReadingTimeText.Text = editor.PageCount == 0 ? "No pages" : $"Page {editor.CurrentPageNumber:N0} of {editor.PageCount:N0}"; CaretText.Text = editor.PageCount == 0 ? "PDF" : $"Page {editor.CurrentPageNumber:N0}/{editor.PageCount:N0}"; OutlineItems.Clear(); OutlineEmptyText.Visibility = Visibility.Visible; CompatibilityStatusSeparator.Visibility = Visibility.Visible; CompatibilityStatusText.Visibility = Visibility.Visible; CompatibilityStatusText.Text = editor.IsBusy ? editor.StatusText : (editor.IsDirty ? "PDF · Check pending" : workspace.LastSaveFidelity == PdfSaveFidelityStatus.LocalizedEditsVerifiedAtPreviewResolution ? "PDF · Localized visual check passed" : "PDF · Original preserved"); CompatibilityStatusText.ToolTip = editor.IsDirty ? "The PDF working copy has edits. Save runs structural and visual fidelity checks before publication." : "The original is preserved. Saved candidates are reopened and visually checked outside the edited regions at preview resolution."; AutomationProperties.SetName(CompatibilityStatusText, "PDF save fidelity"); AutomationProperties.SetItemStatus(CompatibilityStatusText, CompatibilityStatusText.Text);
    }

    private async Task<WordSaveRiskChoice> ShowPdfSaveRiskPromptAsync(PdfDocumentOpenResult document, bool sourceIsFileReadOnly)
    {
        // When another dialog is pending this returns Cancel, which the save treats as an abort.
        if (_wordSaveRiskCompletion is not null || _conflictCompletion is not null || _unsavedCompletion is not null) return WordSaveRiskChoice.Cancel;
        WordSaveRiskTitleText.Text = "Save a compatible PDF copy?";
        AutomationProperties.SetName(WordSaveRiskOverlay, "PDF compatible-copy warning");
        WordSaveRiskCancelButton.Content = "Cancel";
        WordSaveRiskChooseLocationButton.Visibility = Visibility.Visible;
        List<string> reasons = [];
        if (sourceIsFileReadOnly) reasons.Add("The source file is marked read-only.");
        if (document.Compatibility.RequiresSaveCopy)
        {
            reasons.Add("This PDF contains features that must remain isolated from the editable working copy. CalleVia will preserve the original and save the verified result separately.");
            // Keeps up to three distinct, non-blank issue messages compared by ordinal value; for
            // example, "A", "A", "" and "B" become "A B".
            string[] issues = document.Compatibility.Issues.Select(issue => issue.Message).Where(message => !string.IsNullOrWhiteSpace(message)).Distinct(StringComparer.Ordinal).Take(3).ToArray();
            if (issues.Length > 0) reasons.Add(string.Join(" ", issues));
        }
        reasons.Add("Choose a different filename. The original PDF will stay unchanged.");
        WordSaveRiskMessageText.Text = string.Join(Environment.NewLine + Environment.NewLine, reasons);
        IInputElement? previouslyFocused = Keyboard.FocusedElement;
        _wordSaveRiskCompletion = new TaskCompletionSource<WordSaveRiskChoice>(TaskCreationOptions.RunContinuationsAsynchronously);
        WordSaveRiskOverlay.Visibility = Visibility.Visible;
        // The editor is located by its document rather than by the active tab.
        SetPdfEditorEnabled(document, false);
        CommandManager.InvalidateRequerySuggested(); WordSaveRiskCancelButton.Focus();
        try { return await _wordSaveRiskCompletion.Task; }
        finally { _wordSaveRiskCompletion = null; WordSaveRiskOverlay.Visibility = Visibility.Collapsed; SetPdfEditorEnabled(document, true); RestoreFocus(previouslyFocused); CommandManager.InvalidateRequerySuggested(); }
    }

    private async Task ShowPdfUnsupportedSavePromptAsync(PdfDocumentOpenResult document)
    {
        if (_wordSaveRiskCompletion is not null || _conflictCompletion is not null || _unsavedCompletion is not null) return;
        WordSaveRiskTitleText.Text = "This PDF cannot be safely saved yet";
        AutomationProperties.SetName(WordSaveRiskOverlay, "Unsupported PDF save warning");
        WordSaveRiskCancelButton.Content = "Close";
        // The shared overlay becomes close-only here, and finally restores the ChooseLocation
        // button and the "Cancel" label for the other prompts.
        WordSaveRiskChooseLocationButton.Visibility = Visibility.Collapsed;
        string[] reasons = document.Compatibility.Issues.Select(issue => issue.Message).Where(message => !string.IsNullOrWhiteSpace(message))
            .Distinct(StringComparer.Ordinal).Take(4).ToArray();
        WordSaveRiskMessageText.Text = "The editable working copy remains open, but this document contains active, signed, or compressed structural content that CalleVia cannot yet prove safe to republish." +
            (reasons.Length == 0 ? string.Empty : Environment.NewLine + Environment.NewLine + string.Join(" ", reasons)) +
            Environment.NewLine + Environment.NewLine + "The original PDF has not been changed.";
        IInputElement? previouslyFocused = Keyboard.FocusedElement;
        _wordSaveRiskCompletion = new TaskCompletionSource<WordSaveRiskChoice>(TaskCreationOptions.RunContinuationsAsynchronously);
        WordSaveRiskOverlay.Visibility = Visibility.Visible;
        // This disables whichever editor shows this document; the finally block re-enables the
        // same one.
        if (TryGetPdfEditorByDocument(document, out PdfEditorView? pdfEditor) && pdfEditor is not null) pdfEditor.IsEnabled = false;
        CommandManager.InvalidateRequerySuggested(); WordSaveRiskCancelButton.Focus();
        try { await _wordSaveRiskCompletion.Task; }
        finally { _wordSaveRiskCompletion = null; WordSaveRiskOverlay.Visibility = Visibility.Collapsed; WordSaveRiskChooseLocationButton.Visibility = Visibility.Visible; WordSaveRiskCancelButton.Content = "Cancel"; if (pdfEditor is not null) pdfEditor.IsEnabled = true; RestoreFocus(previouslyFocused); CommandManager.InvalidateRequerySuggested(); }
    }

    private bool TryGetPdfEditorByDocument(PdfDocumentOpenResult document, out PdfEditorView? editor)
    {
        // Returns the editor of the first PDF controller whose workspace Document is this exact
        // instance.
        editor = _documentEditorStates.Values.Select(state => state.Controller as PdfDocumentEditorController)
            .Where(controller => controller is not null).FirstOrDefault(candidate => ReferenceEquals(candidate!.TypedWorkspace.Document, document))?.Editor;
        return editor is not null;
    }

    private static string GetPdfCopyFileName(string displayName, bool compatibleCopy)
    {
        // "Report.pdf" with compatibleCopy gives "Report - Compatible Copy.pdf"; a blank name
        // gives "Untitled.pdf".
        string baseName = Path.GetFileNameWithoutExtension(displayName); if (string.IsNullOrWhiteSpace(baseName)) baseName = "Untitled";
        return compatibleCopy ? baseName + " - Compatible Copy.pdf" : baseName + ".pdf";
    }

    private async Task DisposePdfResourcesAsync()
    {
        foreach (DocumentSessionEditorState state in _documentEditorStates.Values)
            if (state.Controller is PdfDocumentEditorController controller)
            {
                PdfEditorView editor = controller.Editor;
                // Handlers are unhooked before each PDF state is disposed.
                editor.StateChanged -= PdfEditor_StateChanged;
                editor.OcrRequested -= PdfEditor_OcrRequestedAsync;
                await state.DisposeAsync();
            }
        // The lazy services are disposed only if they were created, so none is built just to be
        // disposed.
        if (_pdfOcrServiceFactory.IsValueCreated) _pdfOcrServiceFactory.Value.Dispose();
        if (_pdfDocumentServiceFactory.IsValueCreated) await _pdfDocumentServiceFactory.Value.DisposeAsync();
    }
}
