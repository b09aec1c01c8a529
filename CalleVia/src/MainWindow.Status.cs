using System.Text;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Shapes;
using Microsoft.Win32;
using CalleVia.Editor;
using CalleVia.Models;
using CalleVia.Services;

namespace CalleVia;

using DocumentFormat = CalleVia.Models.DocumentFormat;

/// <summary>Dirty and save status, caret status, auto-save, the preview refresh, the source file's
/// access status, and the helpers the format conversion and the editing surfaces call.</summary>
public partial class MainWindow
{
    /// <summary>Widest text column of a visual editor; wider editors centre the text.</summary>
    private const double ReadableTextWidth = 760;

    /// <summary>Marks the active document edited or saved. A completed save or load reads the
    /// source file's access state again; edits and model notifications pass false.</summary>
    private void SetDirty(bool isDirty, bool refreshSourceAccessAfterSave = true)
    {
        _isDirty = isDirty;
        if (_activeDocumentSession is { } session)
            session.IsDirty = isDirty;
        UpdateSaveStatus();
        if (refreshSourceAccessAfterSave)
            RefreshSourceAccessStatus(preserveOwnerOnlyReadOnly: true);
        CommandManager.InvalidateRequerySuggested();
    }

    private void UpdateSaveStatus()
    {
        if (_isSaving)
            return;
        bool autoSave = _settings.AutoSave && ActiveFormatCapabilities.SupportsAutoSave && _currentPath is not null;
        SaveStateText.Text = _activeDocumentSession?.IsReadOnly == true ? "Read-only"
            : _isDirty ? autoSave ? "Edited · auto-save on" : "Unsaved changes"
            : _currentPath is null ? "Not saved yet"
            : "Saved";
        AutomationProperties.SetName(SaveStateText, SaveStateText.Text);
    }

    /// <summary>Line and column in the source editor; the other surfaces name the view instead.
    /// Non-text documents keep the status their own refresh writes.</summary>
    private void UpdateCaretStatus()
    {
        if (!IsActiveTextDocument)
            return;
        if (_editorMode is EditorMode.Write or EditorMode.Split)
        {
            var line = Editor.Document.GetLineByOffset(Editor.CaretOffset);
            CaretText.Text = $"Ln {line.LineNumber:N0}, Col {Editor.CaretOffset - line.Offset + 1:N0}";
        }
        else
        {
            CaretText.Text = _editorMode == EditorMode.Read ? "Reading" : "Visual";
        }
        AutomationProperties.SetName(CaretText, CaretText.Text);
    }

    /// <summary>Restarts the auto-save delay for the document, or cancels a pending auto-save when
    /// the document cannot be auto-saved: setting off, format without auto-save, clean or untitled.</summary>
    private void ScheduleAutoSave(DocumentSession? session = null)
    {
        session ??= _activeDocumentSession;
        _autoSaveTimer.Stop();
        bool dirty = ReferenceEquals(session, _activeDocumentSession) ? _isDirty : session?.IsDirty == true;
        if (session is null || !_settings.AutoSave || !dirty || session.Path is null || session.IsReadOnly
            || !GetEditorState(session).Workspace.Definition.Capabilities.SupportsAutoSave)
        {
            _autoSaveSession = null;
            return;
        }
        _autoSaveSession = session;
        _autoSaveTimer.Start();
    }

    private async void AutoSaveTimer_Tick(object? sender, EventArgs e)
    {
        _autoSaveTimer.Stop();
        DocumentSession? session = _autoSaveSession;
        _autoSaveSession = null;
        if (session is null || !_settings.AutoSave || !DocumentSessions.Contains(session))
            return;
        // A save or a document switch in progress takes precedence; the auto-save waits for the next edit.
        if (_isSaving || _isSavePreparing || _isDocumentTransitioning || _closeWorkflowRunning)
        {
            ScheduleAutoSave(session);
            return;
        }
        await ExecuteGuardedAsync(() => SaveDocumentAsync(automatic: true, requestedSession: session));
    }

    /// <summary>Analyses the active text document for the outline and status bar, and renders the
    /// preview when it is shown. Results for a document that changed meanwhile are dropped.</summary>
    private async void PreviewTimer_Tick(object? sender, EventArgs e)
    {
        _previewTimer.Stop();
        _previewTimer.Interval = PreviewDelay;
        if (_activeDocumentSession is not { } session)
            return;
        if (IsActiveWordDocument)
        {
            RefreshWordDocumentStatus(session);
            return;
        }
        if (!IsActiveTextDocument)
            return;
        _documentRefreshCancellation?.Cancel();
        var cancellation = _documentRefreshCancellation = new CancellationTokenSource();
        string markdown = GetCurrentMarkdown();
        long generation = _documentGeneration;
        await _documentAnalysisGate.WaitAsync();
        try
        {
            MarkdownAnalysisResult analysis = await Task.Run(
                () => session.Format == DocumentFormat.PlainText
                    ? MarkdownAnalysisService.AnalyzePlainText(markdown)
                    : _analysisService.Analyze(markdown),
                cancellation.Token);
            if (cancellation.IsCancellationRequested || !ReferenceEquals(session, _activeDocumentSession)
                || generation != _documentGeneration)
                return;
            session.Markdown = markdown;
            session.Analysis = analysis;
            ApplyDocumentAnalysis(analysis);
            if (_editorMode is EditorMode.Split or EditorMode.Read)
                PreviewViewer.Document = session.Format == DocumentFormat.PlainText
                    ? PlainTextVisualDocument.Create(markdown, TextZoom.ToScale(_textZoomPercent))
                    : _renderer.Render(markdown, GetDocumentBaseDirectory());
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            _documentAnalysisGate.Release();
        }
    }

    /// <summary>Reads whether the active document's file can still be written, shows it in the
    /// status bar, and watches the file so a change on disk refreshes it. With
    /// preserveOwnerOnlyReadOnly a document its editor made read-only stays shown as read-only.</summary>
    private void RefreshSourceAccessStatus(bool preserveOwnerOnlyReadOnly = false)
    {
        string? path = _activeDocumentSession?.Path;
        WatchSourceFile(path);
        if (path is null)
        {
            _sourceFileAccessStatus = SourceFileAccessStatus.Hidden;
        }
        else
        {
            bool exists = File.Exists(path);
            bool fileReadOnly = exists && new FileInfo(path).IsReadOnly;
            bool ownerReadOnly = preserveOwnerOnlyReadOnly && _activeDocumentSession!.IsReadOnly;
            string name = System.IO.Path.GetFileName(path);
            _sourceFileAccessStatus = !exists
                ? new(true, false, "File missing", $"{name} is no longer on disk; Save writes it again.",
                    "DangerBrush", "Source file access", "File missing", "Save writes the file again.")
                : fileReadOnly || ownerReadOnly
                    ? new(true, true, "Read-only", fileReadOnly ? $"{name} is read-only on disk." : $"{name} is open read-only.",
                        "WarningBrush", "Source file access", "Read-only", "Use Save as to keep changes.")
                    : new(true, false, "Writable", $"{name} can be saved in place.",
                        "SuccessBrush", "Source file access", "Writable", string.Empty);
        }
        SourceAccessText.Text = _sourceFileAccessStatus.Text;
        SourceAccessStatus.ToolTip = string.IsNullOrEmpty(_sourceFileAccessStatus.ToolTip) ? null : _sourceFileAccessStatus.ToolTip;
        if (_sourceFileAccessStatus.DotBrushResourceKey.Length > 0)
            SourceAccessDot.SetResourceReference(Shape.FillProperty, _sourceFileAccessStatus.DotBrushResourceKey);
        AutomationProperties.SetName(SourceAccessStatus, _sourceFileAccessStatus.AccessibleName);
        AutomationProperties.SetItemStatus(SourceAccessStatus, _sourceFileAccessStatus.AccessibleStatus);
        AutomationProperties.SetHelpText(SourceAccessStatus, _sourceFileAccessStatus.AccessibleHelpText);
        UpdateSourceAccessStatusVisibility();
    }

    private void UpdateSourceAccessStatusVisibility() =>
        SetStatusFieldVisibility(SourceAccessSeparator, SourceAccessStatus,
            _sourceFileAccessStatus.IsVisible && ActualWidth >= SourceAccessResponsiveMinimumWidth);

    /// <summary>One watcher follows the active document's file; it moves with the active tab.</summary>
    private void WatchSourceFile(string? path)
    {
        string? directory = path is null ? null : System.IO.Path.GetDirectoryName(path);
        if (_sourceAccessWatcher is { } current && path is not null
            && string.Equals(System.IO.Path.Combine(current.Path, current.Filter), path, StringComparison.OrdinalIgnoreCase))
            return;
        _sourceAccessWatcher?.Dispose();
        _sourceAccessWatcher = null;
        if (directory is null || !Directory.Exists(directory))
            return;
        var watcher = new FileSystemWatcher(directory, System.IO.Path.GetFileName(path)!)
        {
            NotifyFilter = NotifyFilters.Attributes | NotifyFilters.FileName | NotifyFilters.LastWrite | NotifyFilters.Security,
        };
        FileSystemEventHandler changed = (_, _) => Dispatcher.InvokeAsync(() => RefreshSourceAccessStatus(preserveOwnerOnlyReadOnly: true));
        watcher.Changed += changed;
        watcher.Created += changed;
        watcher.Deleted += changed;
        watcher.Renamed += (sender, e) => changed(sender, e);
        watcher.EnableRaisingEvents = true;
        _sourceAccessWatcher = watcher;
    }

    /// <summary>Keeps the text of a wide visual editor in a readable centred column.</summary>
    private void UpdateEditorSurfacePadding(RichTextBox editor, double width)
    {
        var padding = (Thickness)FindResource("Padding.Editor");
        double side = Math.Max(padding.Left, (width - ReadableTextWidth) / 2);
        editor.Padding = new Thickness(side, padding.Top, side, padding.Bottom);
    }

    private void EditorSurface_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        if (sender is RichTextBox editor && e.WidthChanged)
            UpdateEditorSurfacePadding(editor, e.NewSize.Width);
    }

    /// <summary>Opens converted content as an untitled tab that is not yet added to the window.
    /// Text formats hold the text; Word and PDF read a temporary backing file that lives with the
    /// tab; HTML is read from a temporary file removed once it is open.</summary>
    private async Task<DocumentSession> CreateConvertedSessionAsync(DocumentFormat target, string displayName, byte[] content)
    {
        DocumentSession session;
        if (target is DocumentFormat.Markdown or DocumentFormat.PlainText)
        {
            session = CreateDocumentSession(new UTF8Encoding(false, true).GetString(content), displayName, null, null,
                "utf-8", Encoding.UTF8.CodePage, false, false, target);
        }
        else if (target is DocumentFormat.WordOpenXml or DocumentFormat.Pdf)
        {
            var backing = await ConversionBackingFile.CreateAsync(target, content);
            try
            {
                var workspace = await _documentFormatAdapters.Get(target).OpenAsync(backing.FilePath);
                session = target == DocumentFormat.Pdf
                    ? CreatePdfDocumentSession((Pdf.PdfDocumentWorkspace)workspace)
                    : CreateWordDocumentSession((WordDocumentWorkspace)workspace);
            }
            catch
            {
                backing.Dispose();
                throw;
            }
            GetEditorState(session).ConversionBacking = backing;
        }
        else if (target == DocumentFormat.Html)
        {
            var folder = Directory.CreateTempSubdirectory("CalleVia-");
            try
            {
                string file = System.IO.Path.Combine(folder.FullName, "document.html");
                await File.WriteAllBytesAsync(file, content);
                session = CreateHtmlDocumentSession((HtmlDocumentWorkspace)await _documentFormatAdapters.Get(target).OpenAsync(file));
            }
            finally
            {
                folder.Delete(recursive: true);
            }
        }
        else
        {
            throw new NotSupportedException($"{target} cannot be produced by conversion.");
        }
        session.Path = null;
        session.DisplayName = displayName;
        session.LastWriteTimeUtc = null;
        // Converted content has no file yet: the tab stays unsaved until Save writes it.
        session.NeedsConversionSave = true;
        session.IsDirty = true;
        return session;
    }

    /// <summary>Discards a staging tab whose conversion was not installed.</summary>
    private async Task DisposeConversionSessionAsync(DocumentSession staging)
    {
        if (_documentEditorStates.Remove(staging.Id, out var state))
        {
            DetachDocumentHandlers(state);
            await state.DisposeAsync();
        }
    }

    /// <summary>A conversion back to a text version that was saved before saves to that file again,
    /// in its encoding; the tab is unsaved while the converted text differs from the file.</summary>
    private void RestoreTextSaveDestination(DocumentSession staging, TextDocumentWorkspace workspace, TextViewBookmark parked)
    {
        workspace.AcceptContent(parked.Saved, parked.Path, parked.LastWrite, parked.EncodingName, parked.CodePage, parked.Bom);
        staging.Path = parked.Path;
        staging.DisplayName = parked.Name;
        staging.LastWriteTimeUtc = parked.LastWrite;
        staging.LastSavedText = parked.Saved;
        staging.EncodingName = parked.EncodingName;
        staging.EncodingCodePage = parked.CodePage;
        staging.HasByteOrderMark = parked.Bom;
        staging.NeedsConversionSave = false;
        staging.IsDirty = !string.Equals(staging.Markdown, parked.Saved, StringComparison.Ordinal);
    }

    /// <summary>True when the tab holds edits no file has: the window's live flag for the active
    /// tab, the tab's own flag (which includes an unsaved conversion) and the editor's.</summary>
    private bool HasUnsavedSourceEdits(DocumentSession tab, IDocumentEditorController controller) =>
        (ReferenceEquals(tab, _activeDocumentSession) && _isDirty) || tab.IsDirty || controller.IsDirty;

    /// <summary>"Export as Markdown…": writes the tab's retained Markdown to a file the user picks.</summary>
    private async Task ExportRetainedMarkdownAsync()
    {
        if (_activeDocumentSession is not { } session || GetRetainedMarkdown(session) is not { } markdown)
            return;
        var dialog = new SaveFileDialog
        {
            Title = "Export as Markdown",
            Filter = "Markdown document (*.md)|*.md",
            DefaultExt = ".md",
            AddExtension = true,
            OverwritePrompt = true,
            FileName = System.IO.Path.GetFileNameWithoutExtension(session.DisplayName) + ".md",
            ClientGuid = FileDialogLocation.SaveDocumentClientGuid,
        };
        if (dialog.ShowDialog(this) != true)
            return;
        await ExecuteGuardedAsync(async () =>
        {
            await _fileService.WriteAsync(dialog.FileName, markdown);
            RememberMarkdownCopy(session, markdown, dialog.FileName);
            ShowToast("Exported " + System.IO.Path.GetFileName(dialog.FileName));
        });
    }

    private bool VisualSelectionCoversEntireDocument()
    {
        var document = VisualEditor.Document;
        var selection = VisualEditor.Selection;
        return !selection.IsEmpty
            && selection.Start.CompareTo(document.ContentStart.GetInsertionPosition(LogicalDirection.Forward)) <= 0
            && selection.End.CompareTo(document.ContentEnd.GetInsertionPosition(LogicalDirection.Backward)) >= 0;
    }

    private static bool IsVisualDocumentEmpty(FlowDocument document) =>
        string.IsNullOrWhiteSpace(new TextRange(document.ContentStart, document.ContentEnd).Text);

    /// <summary>Writes a text copy through the file service, whose Unicode encoders refuse rather
    /// than replace characters. With PreserveLossless, or with the canonical Markdown the copy
    /// stands for, the written file is read back and must hold exactly that text.</summary>
    private async Task SaveTextWithEncodingAsync(string path, string text, int codePage, bool bom,
        DocumentSaveCharacterSafety? safety = null, bool normalizeLineEndings = false, string? canonicalMarkdown = null)
    {
        if (normalizeLineEndings) text = text.ReplaceLineEndings();
        await _fileService.WriteAsync(path, text, codePage, bom);
        if (safety != DocumentSaveCharacterSafety.PreserveLossless && canonicalMarkdown is null) return;
        if (!string.Equals((await _fileService.ReadAsync(path)).Text, canonicalMarkdown ?? text, StringComparison.Ordinal))
            throw new InvalidDataException("The saved copy of " + System.IO.Path.GetFileName(path) + " does not read back as the document's text.");
    }

    /// <summary>The text a Markdown tab shows in Text view, so the .txt copy and the Text conversion agree.</summary>
    private static string GetMarkdownPlainText(string markdown) => ReversibleMarkdownText.Create(markdown).Text;
}
