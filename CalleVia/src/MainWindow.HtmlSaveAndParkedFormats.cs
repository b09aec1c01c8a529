/*
 * Handles saving HTML documents, flushing editor state into sessions before a switch or export,
 * HTML editor events and renderer warmup, multi-format export, and the bookkeeping for per-tab
 * parked format views. An HTML save loops through destination checks and calls
 * `_htmlDocumentService`, turning its recoverable exceptions into retries with a new path or an
 * explicit UTF-8 conversion. Multi-format export flushes the editor, gathers every path any tab
 * holds into a protected set, shows the plan dialog and publishes each chosen format. Parked views
 * live in `_formatMemories`, keyed by tab Id. Each memory's revision advances whenever the tab's
 * content stamp changes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Markdig;
using Markdig.Syntax;
using Microsoft.Win32;
using MimeKit;
using CalleVia.Editor;
using CalleVia.Html;
using CalleVia.Models;
using CalleVia.Pdf;
using CalleVia.Services;
using PDFiumCore;

namespace CalleVia;

using DocumentFormat = CalleVia.Models.DocumentFormat;

public partial class MainWindow
{
    /// <summary>
    /// Returns true only when the service produced a result. It returns false for automatic saves,
    /// a canceled dialog, a blocked path, a refused conversion or a declined copy. Exceptions other
    /// than the four caught types propagate after the `finally` block restores the save state.
    /// </summary>
    private async Task<bool> SaveHtmlDocumentAsync(DocumentSession session, bool saveAs, bool automatic)
    {
        // Automatic saves never write HTML. False reports that nothing was written.
        if (automatic)
        {
            return false;
        }

        var controller = GetEditorState(session).RequireHtml();
        var workspace = controller.TypedWorkspace;
        // Save As starts without a destination so the loop opens the dialog. A plain save on an
        // untitled session has a blank path and also ends up in the dialog.
        string? destination = saveAs ? null : session.Path;
        // Set only after the user agrees to convert, and cleared whenever the target path changes,
        // because the consent applies to one destination.
        var allowExplicitUtf8Conversion = false;
        // Remembers a path that must stay untouched, such as a read-only source or a file changed
        // on disk, so that choosing it again in the dialog is refused.
        string? protectedDestination = null;
        Exception? recoverableFailure;
        // Each pass either returns, or clears the destination or sets the conversion flag and goes
        // round again. The loop exits only through `break` when no result and no handled failure
        // exist.
        while (true)
        {
            if (string.IsNullOrWhiteSpace(destination))
            {
                destination = SelectHtmlSaveDestination(session);
                if (destination is null)
                {
                    return false;
                }

                // A file held by a parked format view in any tab cannot be chosen.
                // `IsParkedSaveDestination` has already shown the toast that explains why.
                if (IsParkedSaveDestination(destination))
                {
                    return false;
                }
                // If another tab already has this path, that tab is brought forward instead of
                // being overwritten. The same session choosing its own path carries on.
                var existing = _documentSessionManager.FindByPath(destination);
                if (existing is not null && !ReferenceEquals(existing, session))
                {
                    ActivateDocumentSession(existing, false, true);
                    ShowToast($"{existing.DisplayName} is already open");
                    return false;
                }
            }

            // This check also runs for a path typed again after a read-only or conflict failure,
            // sending the user back to the dialog.
            if (protectedDestination is not null && PathsEqual(destination, protectedDestination))
            {
                ShowToast("Choose a different filename so the protected HTML file stays unchanged.");
                destination = null;
                continue;
            }
            else if (!DocumentFormatRegistry.TryGetFormat(destination, out var format) || format != DocumentFormat.Html)
            {
                // Any destination the registry doesn't map to the Html format is rejected, and the
                // dialog reopens on the next pass.
                ShowToast("HTML documents must be saved with the .html or .htm extension.");
                destination = null;
                continue;
            }

            // A fresh snapshot is taken on every pass. Its `BaselineHadDecodingReplacement` flag
            // decides below whether conversion may be offered.
            var snapshot = workspace.CreateSaveSnapshot();
            HtmlDocumentSaveResult? result = null;
            recoverableFailure = null;
            // `_isSaving` plus the requery refreshes command availability while the await runs.
            // The `finally` block resets both even when an unlisted exception escapes.
            _isSaving = true;
            CommandManager.InvalidateRequerySuggested();
            SaveStateText.Text = "Saving HTML document…";
            try
            {
                // The options carry the user's conversion consent. It is false on the first
                // attempt and after any change of destination.
                result = await _htmlDocumentService.SaveAsync(snapshot, destination, new HtmlDocumentSaveOptions(allowExplicitUtf8Conversion));
            }
            catch (Exception exception) when (
                exception is HtmlSourceConflictException
                or HtmlDestinationConflictException
                or HtmlReadOnlySourceException
                or HtmlEncodingException)
            {
                // Only these four types are captured for handling below. Any other exception
                // leaves the method.
                recoverableFailure = exception;
            }
            finally
            {
                _isSaving = false;
                UpdateSaveStatus();
                CommandManager.InvalidateRequerySuggested();
            }

            if (result is not null)
            {
                // Session fields are copied from the result because Save As can change the path
                // and a conversion can change the encoding.
                workspace.AcceptSave(result);
                session.NeedsConversionSave = false;
                session.Path = DocumentSessionManager.NormalizePath(result.Path);
                session.DisplayName = System.IO.Path.GetFileName(session.Path);
                session.LastWriteTimeUtc = result.LastWriteTimeUtc;
                session.EncodingName = result.Encoding.WebName;
                session.EncodingCodePage = result.Encoding.CodePage;
                session.HasByteOrderMark = result.Encoding.HasByteOrderMark;
                session.IsWelcome = false;
                // Dirty state is read back from the controller, not forced to false, so edits made
                // after the snapshot keep the tab dirty.
                session.IsDirty = controller.IsDirty;
                // Shell fields and status bars mirror only the active tab. A background session's
                // save updates just the session.
                if (ReferenceEquals(session, _activeDocumentSession))
                {
                    _currentPath = session.Path;
                    _displayName = session.DisplayName;
                    _lastWriteTimeUtc = session.LastWriteTimeUtc;
                    _encodingCodePage = session.EncodingCodePage;
                    _hasByteOrderMark = session.HasByteOrderMark;
                    EncodingText.Text = FormatEncodingName(session.EncodingCodePage, session.HasByteOrderMark, session.EncodingName);
                    RefreshSourceAccessStatus(true);
                    SetDirty(controller.IsDirty, true);
                    UpdateDocumentFormatUi(session);
                    RefreshHtmlDocumentStatus(session, controller);
                }
                // The normalized saved path is what gets added to the recent files list.
                AddRecentFile(session.Path);

                // The toast gives priority to the lossy UTF-8 conversion notice, then to edits
                // that remain unsaved.
                ShowToast(result.UsedExplicitLossyConversion
                    ? $"Saved {session.DisplayName} as UTF-8"
                    : controller.IsDirty
                        ? $"Saved {session.DisplayName} · newer edits remain unsaved"
                        : $"Saved {session.DisplayName}");
                return true;
            }
            // Conversion is offered at most once per destination, and only when the loaded bytes
            // needed replacement characters while decoding. Otherwise the save stops with guidance
            // about the charset.
            if (recoverableFailure is HtmlEncodingException encodingFailure)
            {
                if (snapshot.BaselineHadDecodingReplacement && !allowExplicitUtf8Conversion)
                {
                    // The default button is No, so dismissing the prompt leaves the original bytes
                    // untouched.
                    var convert = MessageBox.Show(this, encodingFailure.Message + "\n\nConvert the edited document explicitly to UTF-8? The original file will remain unchanged if conversion is refused.", "Convert HTML to UTF-8?", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No);
                    if (convert != MessageBoxResult.Yes)
                    {
                        ShowToast("HTML save canceled · original bytes preserved");
                        return false;
                    }
                    allowExplicitUtf8Conversion = true;
                    continue;
                }
                ShowToast("HTML wasn't saved · " + encodingFailure.Message + " For new Unicode text, set <meta charset=\"utf-8\"> in Source mode and retry.");
                return false;
            }
            // The read-only path becomes protected and the dialog opens on the next pass so the
            // edits can go elsewhere.
            if (recoverableFailure is HtmlReadOnlySourceException)
            {
                ShowToast("The HTML file is read-only. Choose a new location for the edited copy.");
                protectedDestination = destination;
                destination = null;
                allowExplicitUtf8Conversion = false;
                continue;
            }
            // A conflict on either the source or the destination offers a separate copy, with Yes
            // as the default. The conflicting path is then protected from being chosen again.
            if (recoverableFailure is HtmlSourceConflictException or HtmlDestinationConflictException)
            {
                var saveCopy = MessageBox.Show(
                    this,
                    "The HTML file changed outside CalleVia. The newer disk file will not be overwritten.\n\nSave your edits as a separate copy?",
                    "HTML file changed",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning,
                    MessageBoxResult.Yes);
                if (saveCopy != MessageBoxResult.Yes)
                {
                    ShowToast("HTML save canceled · external changes preserved");
                    return false;
                }
                protectedDestination = destination;
                destination = null;
                allowExplicitUtf8Conversion = false;
                continue;
            }
            break;
        }
        // Reached only when the service returned no result and no listed failure was caught.
        throw recoverableFailure ?? new InvalidOperationException("The HTML save did not complete.");
    }

    /// <summary>
    /// Keeps `.htm` when the current file uses it (any case), otherwise `.html`. The base name
    /// comes from the display name, or "Untitled" when that is blank. For example, a path of
    /// "notes.HTM" with display name "notes.HTM" suggests "notes.htm".
    /// </summary>
    private string? SelectHtmlSaveDestination(DocumentSession session)
    {
        var safeDefaultDirectory = FileDialogLocation.ResolveSafeDefaultDirectory();
        var extension = string.Equals(Path.GetExtension(session.Path), ".htm", StringComparison.OrdinalIgnoreCase) ? ".htm" : ".html";
        var baseName = Path.GetFileNameWithoutExtension(session.DisplayName);
        if (string.IsNullOrWhiteSpace(baseName))
        {
            baseName = "Untitled";
        }

        var dialog = new SaveFileDialog
        {
            Title = "Save HTML document",
            Filter = "HTML document (*.html)|*.html|HTML document (*.htm)|*.htm",
            DefaultExt = extension,
            AddExtension = true,
            OverwritePrompt = true,
            FileName = baseName + extension,
            ClientGuid = FileDialogLocation.SaveDocumentClientGuid,
        };
        // `DefaultDirectory` only applies when the dialog has no folder remembered for its
        // `ClientGuid`. `InitialDirectory`, set next from the document's own folder, takes
        // precedence.
        if (safeDefaultDirectory is not null)
        {
            dialog.DefaultDirectory = safeDefaultDirectory;
        }

        var initialDirectory = FileDialogLocation.ResolveDocumentDirectory(session.Path);
        if (initialDirectory is not null)
        {
            dialog.InitialDirectory = initialDirectory;
        }

        // `ShowDialog` returns a nullable bool, so both false and null count as canceled.
        return dialog.ShowDialog(this) == true ? dialog.FileName : null;
    }

    private async Task<bool> PrepareActiveEditorForTransitionAsync(string action)
    {
        // With no active tab there is nothing to flush, so the transition may proceed.
        if (_activeDocumentSession is null)
        {
            return true;
        }

        return await PrepareDocumentEditorForSnapshotAsync(_activeDocumentSession, action);
    }

    /// <summary>
    /// Runs the editor's save preflight when it offers one, then copies live editor state into the
    /// session. The active tab goes through `CaptureActiveDocumentSession`; background HTML and
    /// email tabs are copied by hand. Returns false with a toast for the three caught exception
    /// types; any other exception propagates.
    /// </summary>
    private async Task<bool> PrepareDocumentEditorForSnapshotAsync(DocumentSession session, string action)
    {
        var editor = GetEditorState(session).Controller;
        try
        {
            if (editor is IDocumentSavePreflightController savePreflight)
            {
                await savePreflight.PrepareForSaveAsync(CancellationToken.None);
            }
            if (ReferenceEquals(session, _activeDocumentSession))
            {
                CaptureActiveDocumentSession();
            }
            else
            {
                // Background tabs are updated field by field because the shell's own fields belong
                // to the active tab.
                session.Mode = editor.Mode;
                session.IsDirty = editor.IsDirty;
                if (editor is HtmlDocumentEditorController htmlEditor)
                {
                    var workspace = htmlEditor.TypedWorkspace;
                    var encoding = workspace.Encoding;
                    // The workspace path can differ from the session's after a save. The display
                    // name changes only when a path exists, so untitled tabs keep their name.
                    session.Path = workspace.SourcePath;
                    if (!string.IsNullOrWhiteSpace(workspace.SourcePath))
                    {
                        session.DisplayName = System.IO.Path.GetFileName(workspace.SourcePath);
                    }
                    session.LastWriteTimeUtc = workspace.LastWriteTimeUtc;
                    session.EncodingName = encoding.WebName;
                    session.EncodingCodePage = encoding.CodePage;
                    session.HasByteOrderMark = encoding.HasByteOrderMark;
                }
                else if (editor is EmailDocumentEditorController emailEditor)
                {
                    var workspace = emailEditor.TypedWorkspace;
                    session.Path = workspace.SourcePath;
                    if (!string.IsNullOrWhiteSpace(workspace.SourcePath))
                    {
                        session.DisplayName = System.IO.Path.GetFileName(workspace.SourcePath);
                    }
                    session.LastWriteTimeUtc = workspace.LastWriteTimeUtc;
                    // An email whose save disposition is Refused is shown as read-only.
                    session.IsReadOnly = workspace.EditCapabilities.SaveDisposition ==
                        EmailSaveDisposition.Refused;
                }
            }
            return true;
        }
        catch (Exception exception) when (
            exception is InvalidOperationException or TimeoutException or EmlValidationException)
        {
            // The toast prefix names the kind of editor that stayed open.
            var prefix = editor is HtmlDocumentEditorController ? "HTML stayed open" : editor is EmailDocumentEditorController ? "Email stayed open" : "Document stayed open";
            // The switch has not begun yet; retain the complete live editor state.
            ShowToast(prefix + " · " + exception.Message);
            return false;
        }
    }

    private void HtmlEditor_StateChanged(object? sender, EventArgs e)
    {
        // Events from anything other than an HTML editor, or from an editor no session owns, are
        // ignored.
        if (sender is not HtmlDocumentEditorController editor)
        {
            return;
        }
        var session = FindSession(editor);
        if (session is null)
        {
            return;
        }
        // Background sessions still get their mode, dirty flag and encoding, so switching to them
        // later shows current values.
        session.Mode = editor.Mode;
        session.IsDirty = editor.IsDirty;
        var encoding = editor.TypedWorkspace.Encoding;
        session.EncodingName = encoding.WebName;
        session.EncodingCodePage = encoding.CodePage;
        session.HasByteOrderMark = encoding.HasByteOrderMark;
        if (ReferenceEquals(session, _activeDocumentSession))
        {
            _editorMode = editor.Mode;
            RefreshFormattingToolbar();
            SetDirty(editor.IsDirty, false);
            RefreshHtmlDocumentStatus(session, editor);
            UpdateEditingCommandTargets();
        }
        // History buttons and command state refresh for every tracked editor event, whether or not
        // its tab is active.
        UpdateHistoryButtons();
        CommandManager.InvalidateRequerySuggested();
    }

    private async void HtmlEditor_SaveRequested(object? sender, EventArgs e)
    {
        // The session is resolved from the sender, so the save targets that editor's own tab even
        // when it isn't the active one.
        if (sender is HtmlDocumentEditorController editor &&
            FindSession(editor) is { } session)
        {
            await ExecuteGuardedAsync(() => SaveDocumentAsync(false, false, session));
        }
    }

    /// <summary>
    /// Scans editor states for the one holding this controller instance, then maps its key to a
    /// session Id. Keys with no listed session are skipped, and the result is null when nothing
    /// matches.
    /// </summary>
    private DocumentSession? FindSession(IDocumentEditorController controller)
    {
        return _documentEditorStates
            .Where(pair => ReferenceEquals(pair.Value.Controller, controller))
            .Select(pair => DocumentSessions.FirstOrDefault(session => session.Id == pair.Key))
            .FirstOrDefault(session => session is not null);
    }

    private void RefreshHtmlDocumentStatus(DocumentSession session, HtmlDocumentEditorController controller)
    {
        // Latent-session document events may still arrive while another editor
        // is active. Keep the visible shell synchronized to the active document.
        if (!ReferenceEquals(session, _activeDocumentSession))
        {
            return;
        }

        var workspace = controller.TypedWorkspace;
        // Counts UTF-16 characters of the current source. For example, 12345 is shown as "12,345
        // source characters", with separators that depend on the culture.
        var characters = workspace.CurrentSource.Length;
        var diagnosticCount = workspace.Diagnostics.Count;
        // The word count and reading time fields are reused to show HTML source size and parse
        // diagnostics.
        WordCountText.Text = $"{characters:N0} source {(characters == 1 ? "character" : "characters")}";
        ReadingTimeText.Text = diagnosticCount == 0
            ? "HTML source valid"
            : $"{diagnosticCount:N0} parse {(diagnosticCount == 1 ? "note" : "notes")}";
        // HTML documents have no outline here, so the list is emptied and the empty placeholder
        // shown.
        OutlineItems.Clear();
        OutlineEmptyText.Visibility = Visibility.Visible;
        // Any mode other than Write, Split or Read is labeled "Visual".
        CaretText.Text = controller.Mode switch
        {
            EditorMode.Write => "Source",
            EditorMode.Split => "Visual + Source",
            EditorMode.Read => "Read",
            _ => "Visual",
        };
        // Keeps the accessible name in step with the visible mode label.
        AutomationProperties.SetName(CaretText, "HTML editor mode: " + CaretText.Text);
    }

    private void ScheduleHtmlWarmup()
    {
        // Skips when the window isn't loaded, the window is closing, an HTML document is active,
        // or a request is already pending. At most one warmup is queued at a time.
        if (!IsLoaded || _windowClosingWarmup || IsActiveHtmlDocument || _htmlWarmupRequest?.Status == DispatcherOperationStatus.Pending)
        {
            return;
        }

        // ApplicationIdle priority makes the warmup run only after pending input and rendering
        // work.
        _htmlWarmupRequest = Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Action(BeginHtmlWarmup));
    }

    private async void BeginHtmlWarmup()
    {
        // The same conditions are checked again because they can change between queuing and
        // running.
        if (!IsLoaded || _windowClosingWarmup || IsActiveHtmlDocument)
        {
            return;
        }
        // The warmup object is created once, hosted in `ShellGrid`, and reused by later calls.
        var warmup = _htmlWarmup ?? (_htmlWarmup = new HtmlRendererWarmup(ShellGrid));
        await warmup.PrepareAsync();
    }

    private HtmlEditorView CreateHtmlEditorView()
        => _htmlWarmup?.CreateView() ?? new HtmlEditorView();

    private void StopHtmlWarmup()
    {
        // Setting the flag first makes any queued `BeginHtmlWarmup` that still runs return early.
        _windowClosingWarmup = true;
        _htmlWarmupRequest?.Abort();
        _htmlWarmup?.Dispose();
    }

    private async Task SaveMultipleFormatsAsync()
    {
        var session = _activeDocumentSession;
        if (session is null || !CanExecuteShellCommand())
        {
            return;
        }

        // Marking a transition and stopping the autosave timer keeps an automatic save from
        // running mid-export. The `finally` block undoes both.
        _isDocumentTransitioning = true;
        _autoSaveTimer.Stop();
        // Focus and both hosts' enabled states are captured so that every exit path can restore
        // them.
        var focus = Keyboard.FocusedElement;
        var visualEnabled = VisualEditorHost.IsEnabled;
        var sourceEnabled = EditorHost.IsEnabled;
        try
        {
            VisualEditorHost.IsEnabled = false;
            EditorHost.IsEnabled = false;
            // If flushing the editor fails, the export stops before any snapshot is built.
            if (!await PrepareDocumentEditorForSnapshotAsync(session, "saving copies"))
            {
                return;
            }

            var snapshot = await BuildExportSnapshotAsync(session);
            // Paths open or parked in any tab, which the export must not overwrite.
            var protectedPaths = GetExportProtectedPaths();
            // The folder falls back from the document's own folder, to the safe default, to My
            // Documents.
            var folder = FileDialogLocation.ResolveDocumentDirectory(session.Path)
                ?? FileDialogLocation.ResolveSafeDefaultDirectory()
                ?? Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            var baseName = Path.GetFileNameWithoutExtension(session.DisplayName);
            // A base name that the plan rules reject is replaced with "Untitled".
            if (MultiFormatSavePlan.NameError(baseName) is not null)
            {
                baseName = "Untitled";
            }
            var initialPlan = MultiFormatSavePlan.InitialFormats(session.Format, _settings.LastExportFormats);
            // If any initially selected format would write onto a protected path, for example the
            // document's own file, " - Copy" is appended once. The dialog receives the protected
            // set for later choices.
            if (initialPlan.Any(format => protectedPaths.Contains(Path.Combine(
                folder, MultiFormatSavePlan.FileName(baseName, format)))))
            {
                baseName += " - Copy";
            }
            // When every target format is unavailable, the first reason is shown and no dialog
            // opens.
            if (snapshot.Unavailable.Count == DocumentFormatPicker.Targets.Length)
            {
                ShowToast(snapshot.Unavailable.Values.First());
                return;
            }
            var dialog = new MultiFormatSaveDialog(
                baseName,
                folder,
                session.Format,
                _settings.LastExportFormats,
                protectedPaths)
            {
                Owner = this,
                CaptionTheme = _themeManager.IsHighContrast ? ThemeVariant.Light : _themeManager.Current,
                FormatNotes = snapshot.Notes,
                UnavailableFormats = snapshot.Unavailable,
            };
            if (dialog.ShowDialog() != true || dialog.Plan is not { } plan)
            {
                return;
            }

            // Each planned file is rendered from the same snapshot, named with the plan's base
            // name.
            var result = await MultiFormatPublisher.PublishAsync(
                plan,
                (format, path) => snapshot.RenderAsync(format, path, plan.BaseName),
                CancellationToken.None);
            // A saved Markdown copy is remembered even when a later file failed, because this runs
            // before the error check.
            var markdown = result.Saved.FirstOrDefault(file => file.Format == DocumentFormat.Markdown);
            if (markdown is not null && snapshot.ExactMarkdown is { } exactMarkdown)
            {
                RememberMarkdownCopy(session, exactMarkdown, markdown.Path);
            }
            // On a partial failure the saved files are listed with the error, and the remembered
            // format choice is left unchanged.
            if (result.Error is not null)
            {
                var completed = result.Saved.Count == 0
                    ? "No copies were saved."
                    : "Saved files: " + string.Join(", ", result.Saved.Select(file => Path.GetFileName(file.Path))) + ".";
                MessageBox.Show(
                    this,
                    completed + "\n\n" + result.Error,
                    "Save in Multiple Formats",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            // Chosen formats are stored as enum names only after every file saved.
            _settings.LastExportFormats = plan.Files.Select(file => file.Format.ToString()).ToList();
            ShowToast($"Saved {result.Saved.Count} {(result.Saved.Count == 1 ? "copy" : "copies")} to {plan.Folder}");
        }
        finally
        {
            _isDocumentTransitioning = false;
            VisualEditorHost.IsEnabled = visualEnabled;
            EditorHost.IsEnabled = sourceEnabled;
            ScheduleAutoSave();
            CommandManager.InvalidateRequerySuggested();
            // Focus returns only if that element is still visible and enabled.
            if (focus is UIElement focusElement &&
                focusElement.IsVisible &&
                focusElement.IsEnabled)
            {
                Keyboard.Focus(focus);
            }
        }
    }

    /// <summary>
    /// Builds a case-insensitive set of full paths held by any tab: parked views, the tab path,
    /// retained Markdown, a parked text view, the workspace source and a PDF's protected original.
    /// Blank paths are skipped.
    /// </summary>
    private HashSet<string> GetExportProtectedPaths()
    {
        var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        void Add(string? path)
        {
            if (!string.IsNullOrWhiteSpace(path))
            {
                paths.Add(Path.GetFullPath(path));
            }
        }
        foreach (var tab in DocumentSessions)
        {
            foreach (var parkedPath in ParkedFormatPaths(tab))
            {
                Add(parkedPath);
            }
            Add(tab.Path);
            Add(GetRetainedMarkdownPath(tab));
            var state = GetEditorState(tab);
            Add(state.TextView?.Parked.Path);
            Add(state.Workspace.SourcePath);
            if (state.Controller is PdfDocumentEditorController pdfController)
            {
                Add(pdfController.TypedWorkspace.Document.ProtectedOriginalPath);
            }
        }
        return paths;
    }

    /// <summary>
    /// True when the tab has a parked view for the RFC 822 email format.
    /// </summary>
    private bool HasParkedEmail(DocumentSession tab)
        => _formatMemories.TryGetValue(tab.Id, out var memory)
            && memory.Views.ContainsKey(DocumentFormat.EmailRfc822);

    /// <summary>
    /// A lazy iterator that yields up to four paths per parked view, as stored and possibly
    /// repeated. A tab with no memory yields nothing.
    /// </summary>
    private IEnumerable<string> ParkedFormatPaths(DocumentSession tab)
    {
        if (!_formatMemories.TryGetValue(tab.Id, out var memory))
        {
            yield break;
        }
        foreach (var view in memory.Views.Values)
        {
            if (view.Identity.Text.Path is { } textPath)
            {
                yield return textPath;
            }
            if (view.Editor.Workspace.SourcePath is { } sourcePath)
            {
                yield return sourcePath;
            }
            if (view.Editor.TextView?.Parked.Path is { } parkedPath)
            {
                yield return parkedPath;
            }
            if (view.Editor.Controller is PdfDocumentEditorController pdfController &&
                pdfController.TypedWorkspace.Document.ProtectedOriginalPath is { } path)
            {
                yield return path;
            }
        }
    }

    /// <summary>
    /// The path is made absolute, while the held paths are compared as stored, ignoring case. The
    /// first matching tab in `DocumentSessions` order is returned.
    /// </summary>
    private DocumentSession? FindParkedFileOwner(string path)
    {
        var fullPath = Path.GetFullPath(path);
        return DocumentSessions.FirstOrDefault(session =>
            string.Equals(GetEditorState(session).TextView?.Parked.Path, fullPath, StringComparison.OrdinalIgnoreCase) ||
            ParkedFormatPaths(session).Any(parkedPath =>
                string.Equals(fullPath, parkedPath, StringComparison.OrdinalIgnoreCase)));
    }

    private bool IsParkedSaveDestination(string path)
    {
        var owner = FindParkedFileOwner(path);
        if (owner is null)
        {
            return false;
        }
        // Names the owning tab so the user knows which tab holds the file.
        ShowToast(Path.GetFileName(path) + " is held by the " + owner.DisplayName + " tab. Choose another filename.");
        return true;
    }

    /// <summary>
    /// Produces a value whose equality, tested with `object.Equals` in `GetCurrentFormatMemory`,
    /// signals unchanged content. For PDF, the operation Ids are joined with "/", so operations "a"
    /// and "b" give "a/b". Unsupported controllers throw.
    /// </summary>
    private object? ContentStamp(DocumentSession tab, DocumentSessionEditorState state)
        => state.Controller switch
        {
            TextDocumentEditorController => GetRetainedMarkdown(tab) ?? tab.Markdown,
            WordDocumentEditorController word => _wordDocumentFingerprintService.Compute(word.VisualEditor.Document),
            HtmlDocumentEditorController html => html.TypedWorkspace.GetEditableSource(),
            EmailDocumentEditorController email => email.TypedWorkspace.State.Fingerprint,
            PdfDocumentEditorController pdf => string.Join("/", pdf.Editor.CreateEditSnapshot().Operations.Select(op => op.OperationId)),
            _ => throw new NotSupportedException("This document has no format conversion source."),
        };

    /// <summary>
    /// The first call creates a memory for the tab. Later calls with a different stamp increment
    /// `Revision` and drop the `Portable` cache. For example, a stored stamp "x" followed by "y"
    /// adds one to the revision. The latest stamp is stored on every call.
    /// </summary>
    private DocumentFormatMemory GetCurrentFormatMemory(DocumentSession tab, DocumentSessionEditorState state)
    {
        var content = ContentStamp(tab, state);
        if (!_formatMemories.TryGetValue(tab.Id, out var memory))
        {
            memory = new DocumentFormatMemory();
            _formatMemories.Add(tab.Id, memory);
        }
        else if (!Equals(content, memory.ActiveContent))
        {
            memory.Revision++;
            memory.Portable = null;
        }
        memory.ActiveContent = content;
        return memory;
    }

    private bool ParkedFormatsNeedReview(DocumentSession tab)
        => _formatMemories.TryGetValue(tab.Id, out var memory) && memory.Views.Values.Any(v => v.HasUnsavedContent);

    private async Task DisposeParkedFormatsAsync(DocumentSession tab)
    {
        // The entry is removed first, so later lookups don't see views that are being disposed.
        // Each editor has its handlers detached before it is disposed, one at a time.
        if (!_formatMemories.Remove(tab.Id, out var memory))
        {
            return;
        }
        foreach (var parked in memory.Views.Values)
        {
            DetachDocumentHandlers(parked.Editor);
            await parked.Editor.DisposeAsync();
        }
    }
}
