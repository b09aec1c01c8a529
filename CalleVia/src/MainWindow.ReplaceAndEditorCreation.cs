/*
 * Runs the find panel's replace actions and builds each document tab together with its editor
 * controller. UpdateReplaceActions and ApplyDocumentReplacement both ask ReplaceUnavailableReason
 * whether a session may be edited. A replacement runs through IDocumentReplaceController.Replace,
 * and SynchronizeReplacement then copies the controller's new state back into the DocumentSession.
 * Find results count as current only while _replaceResultsGeneration equals
 * _documentFindGeneration. The Create*DocumentSession methods build a session from a workspace,
 * get a controller from _documentEditorControllerFactory, and register its editor state under the
 * session Id. The Create*EditorController methods build the views and subscribe the window's
 * handlers to their events.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using CalleVia.Editor;
using CalleVia.Models;
using CalleVia.Pdf;
using CalleVia.Services;
using Documents = System.Windows.Documents;
using Media = System.Windows.Media;
using RoutedEventArgs = System.Windows.RoutedEventArgs;
using DependencyObject = System.Windows.DependencyObject;
using MouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using Key = System.Windows.Input.Key;
using Keyboard = System.Windows.Input.Keyboard;
using DataObject = System.Windows.DataObject;
using Thickness = System.Windows.Thickness;

namespace CalleVia;

public partial class MainWindow
{
    /// <summary>
    /// Recomputes the enabled state and tooltip of both replace buttons, and does nothing while the
    /// replace row is hidden.
    /// </summary>
    private void UpdateReplaceActions()
    {
        if (ReplaceMatchButton == null || !IsDocumentFindOpen || DocumentReplaceRow.Visibility != Visibility.Visible) return;
        // Results that are left over from an older find generation disable both buttons, so a
        // replace never acts on out-of-date hits.
        var hasCurrent = _replaceResultsGeneration == _documentFindGeneration && FindResults.Count > 0;
        // With no row selected, the first result is the target, as the tooltip promises.
        var selected = DocumentFindResultsGrid.SelectedItem as DocumentFindResultRow ?? FindResults.FirstOrDefault();
        var target = selected is null ? null : DocumentSessions.FirstOrDefault(s => s.Id == selected.SessionId);
        // target can only be non-null when selected is non-null, so the null-forgiving operator
        // holds here.
        var reason = target is null ? "No editable result selected." : ReplaceUnavailableReason(target, selected!.Hit);
        ReplaceMatchButton.IsEnabled = hasCurrent && reason is null;
        ReplaceMatchButton.ToolTip = reason ?? "Replace the selected match, or the first result";
        var scoped = ResolveDocumentFindSessions(_documentFindScope, _activeDocumentSession, DocumentSessions);
        // A null hit asks whether a whole document may be replaced, so Replace All is enabled when
        // at least one session in scope allows it.
        ReplaceAllButton.IsEnabled = hasCurrent && scoped.Any(s => ReplaceUnavailableReason(s, null) is null);
        // A specific reason is shown only when exactly one session is in scope. With several
        // sessions the generic scope tooltip is shown instead.
        var allReason = !ReplaceAllButton.IsEnabled && scoped.Length == 1 ? ReplaceUnavailableReason(scoped[0], null) : null;
        ReplaceAllButton.ToolTip = allReason ?? (_documentFindScope == DocumentSearchScope.AllOpenDocuments
            ? "Replace all editable matches across open tabs. Undo in each affected tab."
            : "Replace all editable matches in the current document.");
    }

    /// <summary>
    /// Returns null when replacement is allowed, otherwise a user-facing reason. The checks run in
    /// order and the first that fails wins, so read-only and find-only tabs are rejected before the
    /// PDF, email and HTML rules are asked.
    /// </summary>
    private string? ReplaceUnavailableReason(DocumentSession session, DocumentSearchHit? hit)
    {
        // A session with no editor state has no controller to replace through.
        if (!_documentEditorStates.TryGetValue(session.Id, out var state)) return "Tab closed";
        if (session.IsReadOnly || state.Controller.Mode == EditorMode.Read) return "This document is read-only in the current view.";
        if (state.Controller is not IDocumentReplaceController) return "This document supports Find only.";
        // PDF and email controllers judge the specific hit themselves. A null hit means the whole
        // document.
        if (state.Controller is PdfDocumentEditorController pdfController) return pdfController.ReplaceUnavailableReason(hit);
        if (state.Controller is EmailDocumentEditorController emailController) return emailController.ReplaceUnavailableReason(hit);
        // HTML text can only be replaced in Write mode, the source view.
        if (state.Controller is HtmlDocumentEditorController && state.Controller.Mode != EditorMode.Write) return "Open HTML Source to replace.";
        return null;
    }

    private void ReplaceMatchButton_Click(object sender, RoutedEventArgs args)
        => ApplyDocumentReplacement(false);

    private void ReplaceAllButton_Click(object sender, RoutedEventArgs args)
        => ApplyDocumentReplacement(true);

    /// <summary>
    /// all=false replaces only the selected or first result. all=true replaces every match in every
    /// session in scope.
    /// </summary>
    private void ApplyDocumentReplacement(bool all)
    {
        // Repeats the button-state conditions and also requires CanExecuteShellCommand, because a
        // click can arrive after the panel or the results have changed.
        if (!IsDocumentFindOpen || DocumentReplaceRow.Visibility != Visibility.Visible ||
            _replaceResultsGeneration != _documentFindGeneration || FindResults.Count == 0 || !CanExecuteShellCommand()) return;
        var find = DocumentFindTextBox.Text;
        var replacement = DocumentReplaceTextBox.Text;
        // Indexing FindResults[0] is safe because the guard above returned when the list was
        // empty.
        var selected = DocumentFindResultsGrid.SelectedItem as DocumentFindResultRow ?? FindResults[0];
        var targets = ResolveDocumentFindSessions(_documentFindScope, _activeDocumentSession, DocumentSessions);
        var notices = new List<string>(); var replaced = 0; var skipped = 0;
        // While the flag is set, the scope button handlers below ignore clicks. The finally block
        // clears it even if an unlisted exception escapes.
        _suppressDocumentFindChanges = true;
        try
        {
            foreach (var session in targets)
            {
                // Single-match mode touches only the session that owns the selected row.
                if (!all && selected.SessionId != session.Id) continue;
                // A session that may not be edited is reported in the notices and skipped; it does
                // not stop the others.
                var reason = ReplaceUnavailableReason(session, all ? null : selected.Hit);
                if (reason is not null) { notices.Add($"{session.DisplayName}: {reason}"); continue; }
                var controller = GetEditorState(session).Controller;
                // The listed exception types from one tab become notices so the remaining tabs are
                // still processed. Any other exception propagates after the suppress flag is
                // reset.
                try
                {
                    // Passing a null hit asks the controller to replace every match in its
                    // document.
                    var result = ((IDocumentReplaceController)controller).Replace(find, replacement, all ? null : selected.Hit);
                    replaced += result.Replaced; skipped += result.Skipped;
                    if (result.Notice is { } notice) notices.Add($"{session.DisplayName}: {notice}");
                    // Sessions where nothing changed are left untouched, so they are not marked
                    // dirty and their generation is not bumped.
                    if (result.Replaced > 0) SynchronizeReplacement(session, controller);
                }
                catch (Exception ex) when (ex is IOException or InvalidDataException or ArgumentException or InvalidOperationException or NotSupportedException) { notices.Add($"{session.DisplayName}: {ex.Message}"); }
            }
        }
        finally { _suppressDocumentFindChanges = false; }
        // Example: replaced 1, skipped 2 and three notices gives "Replaced 1 match · 2 skipped ·
        // <first notice> (+2 notices)".
        var summary = $"Replaced {replaced:N0} {(replaced == 1 ? "match" : "matches")}";
        if (skipped > 0) summary += $" · {skipped:N0} skipped";
        if (notices.Count > 0) summary += " · " + notices[0] + (notices.Count > 1 ? $" (+{notices.Count - 1} notices)" : "");
        ShowToast(summary);
        AutomationProperties.SetHelpText(DocumentReplaceRow, summary);
        // The tooltip lists every notice on its own line, while the toast shows only the first
        // notice.
        DocumentReplaceRow.ToolTip = notices.Count == 0 ? summary : string.Join(Environment.NewLine, notices);
        if (!all)
        {
            // With nothing replaced, the index moves one past the selected row. Otherwise it
            // advances by the number of offsets Offsets reports for find within the replacement.
            // For example, "cat" to "dog" at index 3 yields 0 and keeps index 3, while "cat" to
            // "cats" yields 1 and gives index 4.
            var advance = replaced == 0 ? 1 : DocumentTextReplacer.Offsets(replacement, "replacement", find, null).Count();
            _nextReplaceIndex = FindResults.IndexOf(selected) + advance;
        }
        // A forced refresh reruns the search against the edited text, which produces new results
        // and a new find generation.
        ScheduleDocumentFindRefresh(force: true);
    }

    /// <summary>
    /// Pushes a controller's post-replace content and dirty state into its session. The active tab
    /// is captured by the normal path, and background tabs are handled per controller type.
    /// </summary>
    private void SynchronizeReplacement(DocumentSession session, IDocumentEditorController controller)
    {
        if (session == _activeDocumentSession) { CaptureActiveDocumentSession(); UpdateHistoryButtons(); }
        else if (controller is TextDocumentEditorController text)
        {
            // The flag is cleared because the branch below re-derives session.Markdown from
            // whichever view was edited.
            text.VisualHasChanges = false;
            // In Visual mode the rich document is serialized back to Markdown and the redo history
            // is invalidated. In source mode the text is taken as-is, the visual history is
            // cleared and the visual document is marked as not loaded.
            if (text.Mode == EditorMode.Visual) { text.VisualReplacementHistory.InvalidateRedo(); session.Markdown = text.VisualMarkdown = SerializeTextProjection(text.VisualEditor.Document); }
            else { text.VisualReplacementHistory.Clear(); session.Markdown = text.SourceDocument.Text; text.VisualDocumentLoaded = false; }
            // Ordinal comparison with the saved text means a replacement that restores the saved
            // content leaves the tab clean.
            session.IsDirty = !string.Equals(session.Markdown, session.LastSavedText, StringComparison.Ordinal);
            text.SynchronizeDirty(session.IsDirty);
        }
        else if (controller is WordDocumentEditorController word) { word.SynchronizeDirty(true); session.IsDirty = true; }
        else session.IsDirty = controller.IsDirty;
        // Bumping Generation marks the session content as changed for code that compares
        // generations.
        session.Generation++;
        // Clean sessions are not auto-saved.
        if (session.IsDirty) ScheduleAutoSave(session);
    }

    /// <summary>
    /// Escape closes the panel, and navigation keys step through results. A plain Down arrow
    /// reaches its branch only when TryGetDocumentFindDirection did not claim the key, and it moves
    /// focus into the grid on the first row.
    /// </summary>
    private async void DocumentFindTextBox_PreviewKeyDown(object sender, KeyEventArgs args)
    {
        if (args.Key == Key.Escape)
        {
            CloseDocumentFind();
            args.Handled = true;
        }
        else if (TryGetDocumentFindDirection(args.Key, Keyboard.Modifiers, out var direction))
        {
            // Handled is set before the await because this async void handler returns to the
            // routing system at its first await.
            args.Handled = true;
            await NavigateRelativeDocumentFindResultAsync(direction);
        }
        else if (args.Key == Key.Down && FindResults.Count > 0)
        {
            DocumentFindResultsGrid.SelectedIndex = 0;
            DocumentFindResultsGrid.ScrollIntoView(FindResults[0]);
            DocumentFindResultsGrid.Focus();
            args.Handled = true;
        }
    }

    private void CurrentDocumentFindScopeButton_Click(object sender, RoutedEventArgs args)
    {
        // Scope clicks are ignored while a replacement is running.
        if (_suppressDocumentFindChanges) return;
        _documentFindScope = DocumentSearchScope.CurrentDocument;
        // The two scope buttons are kept mutually exclusive here rather than by a radio group.
        CurrentDocumentFindScopeButton.IsChecked = true;
        AllDocumentsFindScopeButton.IsChecked = false;
        ScheduleDocumentFindRefresh(force: true);
    }

    private void AllDocumentsFindScopeButton_Click(object sender, RoutedEventArgs args)
    {
        if (_suppressDocumentFindChanges) return;
        _documentFindScope = DocumentSearchScope.AllOpenDocuments;
        CurrentDocumentFindScopeButton.IsChecked = false;
        AllDocumentsFindScopeButton.IsChecked = true;
        ScheduleDocumentFindRefresh(force: true);
    }

    private void CloseDocumentFindButton_Click(object sender, RoutedEventArgs args)
        => CloseDocumentFind();

    private async void DocumentFindResultsGrid_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs args)
    {
        // Only clicks that land inside a row navigate, so clicks on headers or empty grid space
        // keep their default behavior.
        if (FindVisualAncestor<DataGridRow>(args.OriginalSource as DependencyObject) is null) return;
        if (DocumentFindResultsGrid.SelectedItem is not DocumentFindResultRow row) return;
        // Handled is set before the await for the same routing reason as in the find box handler.
        args.Handled = true;
        await NavigateToDocumentFindResultAsync(row);
    }

    private async void DocumentFindResultsGrid_PreviewKeyDown(object sender, KeyEventArgs args)
    {
        // Enter or Space on a selected row navigates to that result, like a click.
        if (args.Key is Key.Enter or Key.Space &&
            DocumentFindResultsGrid.SelectedItem is DocumentFindResultRow row)
        {
            args.Handled = true;
            await NavigateToDocumentFindResultAsync(row);
        }
        else if (args.Key == Key.Escape)
        {
            CloseDocumentFind();
            args.Handled = true;
        }
    }

    /// <summary>
    /// Checks the source itself first and then each ancestor in turn. Returns null when the chain
    /// ends without a T.
    /// </summary>
    private static T? FindVisualAncestor<T>(DependencyObject? source)
        where T : DependencyObject
    {
        for (var current = source; current is not null; current = GetDocumentFindParent(current))
        {
            if (current is T match) return match;
        }
        return null;
    }

    /// <summary>
    /// VisualTreeHelper.GetParent accepts only Visual or Visual3D, so content elements such as text
    /// runs are walked through ContentOperations, then FrameworkContentElement.Parent, then the
    /// logical tree. When an element has no visual parent, its logical parent is used instead.
    /// </summary>
    private static DependencyObject? GetDocumentFindParent(DependencyObject source)
    {
        if (source is Media.Visual or Media.Media3D.Visual3D)
        {
            return Media.VisualTreeHelper.GetParent(source)
                ?? LogicalTreeHelper.GetParent(source);
        }

        if (source is ContentElement contentElement)
        {
            return ContentOperations.GetParent(contentElement)
                ?? (contentElement as FrameworkContentElement)?.Parent
                ?? LogicalTreeHelper.GetParent(contentElement);
        }

        return LogicalTreeHelper.GetParent(source);
    }

    /// <summary>
    /// Disposes every highlight before clearing the list. The presented controller field is nulled
    /// before ClearSearch runs, so it is already null during that call.
    /// </summary>
    private void ClearDocumentFindControllerPresentation()
    {
        foreach (var highlight in _documentFindHighlights) highlight.Dispose();
        _documentFindHighlights.Clear();
        var presented = _documentFindPresentedController;
        _documentFindPresentedController = null;
        presented?.ClearSearch();
    }

    /// <summary>
    /// The startup tab is an empty UTF-8 Markdown session with no byte order mark, flagged as the
    /// welcome tab.
    /// </summary>
    private void InitializeDocumentSessions()
    {
        var session = CreateDocumentSession(string.Empty, "Welcome", null, null, "utf-8", Encoding.UTF8.CodePage, false, true, Models.DocumentFormat.Markdown);
        _documentSessionManager.Add(session, false);
        ActivateDocumentSession(session, false, false);
    }

    /// <summary>
    /// A blank or whitespace path becomes null, meaning an unsaved document. Any other path is
    /// normalized before the workspace is built.
    /// </summary>
    private DocumentSession CreateDocumentSession(string text, string displayName, string? path, DateTime? lastWriteTimeUtc, string encodingName, int encodingCodePage, bool hasByteOrderMark, bool isWelcome = false, Models.DocumentFormat format = Models.DocumentFormat.Markdown)
    {
        var normalizedPath = string.IsNullOrWhiteSpace(path) ? null : DocumentSessionManager.NormalizePath(path);
        var workspace = new TextDocumentWorkspace(DocumentFormatRegistry.Get(format), text, normalizedPath, lastWriteTimeUtc, encodingName, encodingCodePage, hasByteOrderMark);
        return CreateTextDocumentSession(workspace, displayName, isWelcome);
    }

    /// <summary>
    /// Markdown and LastSavedText both start as the baseline text, so a new session starts clean
    /// under SynchronizeReplacement's comparison.
    /// </summary>
    private DocumentSession CreateTextDocumentSession(TextDocumentWorkspace workspace, string displayName, bool isWelcome = false)
    {
        ArgumentNullException.ThrowIfNull(workspace);
        var session = new DocumentSession(displayName, workspace.Format)
        {
            Path = workspace.SourcePath,
            Markdown = workspace.BaselineText,
            LastSavedText = workspace.BaselineText,
            LastWriteTimeUtc = workspace.LastWriteTimeUtc,
            EncodingName = workspace.EncodingName,
            EncodingCodePage = workspace.EncodingCodePage,
            HasByteOrderMark = workspace.HasByteOrderMark,
            Mode = EditorMode.Visual,
            IsWelcome = isWelcome
        };
        // The cast assumes the factory returns a TextDocumentEditorController for a text
        // workspace. Any other type throws InvalidCastException.
        var controller = (TextDocumentEditorController)_documentEditorControllerFactory.Create(workspace);
        _documentEditorStates.Add(session.Id, new DocumentSessionEditorState(controller));
        return session;
    }

    /// <summary>
    /// The display name is the file name of the normalized path. Unlike the HTML and email
    /// builders, this one has no fallback for a missing path.
    /// </summary>
    private DocumentSession CreateWordDocumentSession(WordDocumentWorkspace workspace)
    {
        ArgumentNullException.ThrowIfNull(workspace);
        var document = workspace.Document;
        var path = DocumentSessionManager.NormalizePath(document.SourcePath);
        var session = new DocumentSession(System.IO.Path.GetFileName(path), Models.DocumentFormat.WordOpenXml)
        {
            Path = path,
            LastWriteTimeUtc = document.LastWriteTimeUtc,
            Mode = EditorMode.Visual,
            IsWelcome = false
        };
        // Compatibility level and warnings for Word come from the document's compatibility report.
        ApplyWordCompatibility(session, document.Compatibility);
        var controller = (WordDocumentEditorController)_documentEditorControllerFactory.Create(workspace);
        _documentEditorStates.Add(session.Id, new DocumentSessionEditorState(controller));
        return session;
    }

    private DocumentSession CreatePdfDocumentSession(PdfDocumentWorkspace workspace)
    {
        ArgumentNullException.ThrowIfNull(workspace);
        var document = workspace.Document;
        var path = DocumentSessionManager.NormalizePath(document.SourcePath);
        // Maps PDF state Editable to FullFidelity and SaveCopyRequired to Limited, and every other
        // state to Unsupported. The warnings are the messages of the compatibility issues.
        var session = new DocumentSession(System.IO.Path.GetFileName(path), Models.DocumentFormat.Pdf)
        {
            Path = path,
            LastWriteTimeUtc = document.LastWriteTimeUtc,
            Mode = EditorMode.Visual,
            IsWelcome = false,
            CompatibilityLevel = document.Compatibility.State switch
            {
                PdfCompatibilityState.Editable => DocumentCompatibilityLevel.FullFidelity,
                PdfCompatibilityState.SaveCopyRequired => DocumentCompatibilityLevel.Limited,
                _ => DocumentCompatibilityLevel.Unsupported
            },
            CompatibilityWarnings = document.Compatibility.Issues.Select(issue => issue.Message).ToArray()
        };
        var controller = (PdfDocumentEditorController)_documentEditorControllerFactory.Create(workspace);
        _documentEditorStates.Add(session.Id, new DocumentSessionEditorState(controller));
        return session;
    }

    private DocumentSession CreateHtmlDocumentSession(HtmlDocumentWorkspace workspace, string? displayName = null)
    {
        ArgumentNullException.ThrowIfNull(workspace);
        var path = string.IsNullOrWhiteSpace(workspace.SourcePath) ? null : DocumentSessionManager.NormalizePath(workspace.SourcePath);
        // Name precedence: a non-blank displayName, then the file name, then "Untitled".
        var name = string.IsNullOrWhiteSpace(displayName) ? path is null ? "Untitled" : System.IO.Path.GetFileName(path) : displayName;
        var encoding = workspace.Encoding;
        var session = new DocumentSession(name, Models.DocumentFormat.Html)
        {
            Path = path,
            LastWriteTimeUtc = workspace.LastWriteTimeUtc,
            EncodingName = encoding.WebName,
            EncodingCodePage = encoding.CodePage,
            HasByteOrderMark = encoding.HasByteOrderMark,
            Mode = EditorMode.Visual,
            IsDirty = workspace.IsDirty,
            IsWelcome = false,
            CompatibilityLevel = DocumentCompatibilityLevel.FullFidelity
        };
        var controller = (HtmlDocumentEditorController)_documentEditorControllerFactory.Create(workspace);
        _documentEditorStates.Add(session.Id, new DocumentSessionEditorState(controller));
        return session;
    }

    private DocumentSession CreateEmailDocumentSession(EmlDocumentWorkspace workspace, string? displayName = null)
    {
        ArgumentNullException.ThrowIfNull(workspace);
        var path = string.IsNullOrWhiteSpace(workspace.SourcePath) ? null : DocumentSessionManager.NormalizePath(workspace.SourcePath);
        // Same precedence as HTML, with "Untitled Email" as the fallback.
        var name = string.IsNullOrWhiteSpace(displayName) ? path is null ? "Untitled Email" : System.IO.Path.GetFileName(path) : displayName;
        var session = new DocumentSession(name, Models.DocumentFormat.EmailRfc822)
        {
            Path = path,
            LastWriteTimeUtc = workspace.LastWriteTimeUtc,
            EncodingName = "Raw MIME bytes",
            EncodingCodePage = Encoding.Latin1.CodePage,
            HasByteOrderMark = false,
            Mode = EditorMode.Visual,
            IsDirty = workspace.IsDirty,
            IsReadOnly = workspace.EditCapabilities.SaveDisposition == EmailSaveDisposition.Refused,
            IsWelcome = false,
            CompatibilityLevel = workspace.CompatibilityLevel,
            CompatibilityWarnings = workspace.CompatibilityWarnings
        };
        var controller = (EmailDocumentEditorController)_documentEditorControllerFactory.Create(workspace);
        _documentEditorStates.Add(session.Id, new DocumentSessionEditorState(controller));
        return session;
    }

    private IDocumentEditorController CreateTextDocumentEditorController(TextDocumentWorkspace workspace)
    {
        // Relative references in the projection resolve against the file's folder, or against
        // _workspacePath for an unsaved document.
        var path = workspace.SourcePath is null ? _workspacePath : System.IO.Path.GetDirectoryName(workspace.SourcePath);
        var document = CreateTextProjection(workspace.Format, workspace.BaselineText, path);
        var visual = CreateVisualEditor(document, canEdit: true, automationName: "Visual Markdown editor");
        // The visual and source views both start from the baseline text. VisualDocumentLoaded is
        // true because the projection was just built.
        return new TextDocumentEditorController(workspace, visual, new ICSharpCode.AvalonEdit.Document.TextDocument(workspace.BaselineText), Editor) { VisualDocumentLoaded = true, VisualMarkdown = workspace.BaselineText };
    }

    private IDocumentEditorController CreateWordDocumentEditorController(WordDocumentWorkspace workspace)
    {
        // Word editors use the plain-text clipboard option, which also turns off drag-and-drop in
        // CreateVisualEditor.
        var visual = CreateVisualEditor(workspace.Document.FlowDocument, canEdit: true, automationName: "Word document editor", usePlainTextClipboard: true);
        return new WordDocumentEditorController(workspace, visual);
    }

    private IDocumentEditorController CreatePdfDocumentEditorController(PdfDocumentWorkspace workspace)
    {
        var view = new PdfEditorView(workspace, false);
        // The recognition menu item is registered with the theme manager's icon scope at status
        // bar height.
        _themeManager.RegisterIconScope(view.RecognitionMenuItem, StandardStatusBarHeight);
        view.StateChanged += PdfEditor_StateChanged;
        view.OcrRequested += PdfEditor_OcrRequestedAsync;
        var controller = new PdfDocumentEditorController(workspace, view);
        // FindRequested is subscribed only when the PDF controller implements
        // IDocumentFindRequestSource.
        if (controller is IDocumentFindRequestSource find) find.FindRequested += DocumentEditor_FindRequested;
        return controller;
    }

    private IDocumentEditorController CreateHtmlDocumentEditorController(HtmlDocumentWorkspace workspace)
    {
        // HTML and email controllers raise replace, save and find requests that route back into
        // the window's shared handlers.
        var controller = new HtmlDocumentEditorController(workspace, CreateHtmlEditorView());
        controller.StateChanged += HtmlEditor_StateChanged;
        controller.ReplaceRequested += DocumentEditor_ReplaceRequested;
        controller.SaveRequested += HtmlEditor_SaveRequested;
        controller.FindRequested += DocumentEditor_FindRequested;
        return controller;
    }

    private IDocumentEditorController CreateEmailDocumentEditorController(EmlDocumentWorkspace workspace)
    {
        var controller = new EmailDocumentEditorController(workspace, new CalleVia.Email.EmailMessageView());
        controller.StateChanged += EmailEditor_StateChanged;
        controller.ReplaceRequested += DocumentEditor_ReplaceRequested;
        controller.SaveRequested += EmailEditor_SaveRequested;
        controller.FindRequested += DocumentEditor_FindRequested;
        return controller;
    }

    /// <summary>
    /// Builds the RichTextBox used by the Markdown and Word editors and wires it to the window's
    /// editing handlers.
    /// </summary>
    private RichTextBox CreateVisualEditor(Documents.FlowDocument document, bool canEdit = true, string automationName = "Visual Markdown editor", bool usePlainTextClipboard = false)
    {
        // Padding is resolved once through FindResource, while the colors and font below use
        // resource references that follow theme changes.
        var editor = new RichTextBox
        {
            HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
            FontSize = 16,
            Padding = (Thickness)FindResource("Padding.Editor"),
            BorderThickness = new Thickness(0),
            AcceptsReturn = true,
            AcceptsTab = false,
            IsUndoEnabled = true,
            UndoLimit = 100,
            IsDocumentEnabled = true,
            IsReadOnly = !canEdit,
            AllowDrop = !usePlainTextClipboard,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Document = document
        };
        editor.SetResourceReference(Control.BackgroundProperty, "DocumentGradientBrush");
        editor.SetResourceReference(Control.ForegroundProperty, "TextPrimaryBrush");
        editor.SetResourceReference(Control.FontFamilyProperty, "FontFamily.Body");
        editor.SetResourceReference(TextBoxBase.CaretBrushProperty, "TextStrongBrush");
        editor.SetResourceReference(TextBoxBase.SelectionBrushProperty, "TextSelectionBrush");
        editor.SetResourceReference(TextBoxBase.SelectionTextBrushProperty, "TextSelectionForegroundBrush");
        // Spell checking is off for every visual editor this method creates.
        System.Windows.Controls.SpellCheck.SetIsEnabled(editor, false);
        AutomationProperties.SetName(editor, automationName);
        
        editor.GotKeyboardFocus += EditingSurface_GotKeyboardFocus;
        editor.SizeChanged += EditorSurface_SizeChanged;
        editor.TextChanged += VisualEditor_TextChanged;
        editor.SelectionChanged += VisualEditor_SelectionChanged;
        editor.PreviewKeyDown += VisualEditor_PreviewKeyDown;
        DataObject.AddCopyingHandler(editor, VisualEditor_Copying);
        DataObject.AddPastingHandler(editor, VisualEditor_Pasting);
        editor.ContextMenu = CreateClipboardContextMenu(editor, canEdit);
        EmojiGlyphAdorner.Attach(editor);
        // Word-style editors get clipboard commands configured for plain text. The context menu
        // above is still created for them.
        if (usePlainTextClipboard) ConfigureWordClipboardCommands(editor, canEdit);
        return editor;
    }
}
