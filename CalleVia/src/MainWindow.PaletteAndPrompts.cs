/*
 * Runs the window's recent-files menu, the command palette, the About overlay and three in-window
 * prompts that are awaited like dialogs. The palette keeps a fixed catalogue of commands.
 * IsPaletteCommandAvailable filters it by the active document's format and read-only state,
 * RefreshPalette filters it by typed terms, and RunSelectedPaletteCommandAsync runs the chosen
 * command by its id. The unsaved-changes, save-conflict and Word compatible-copy prompts share one
 * pattern. Each fills a TaskCompletionSource field, locks the editors, awaits the user's answer,
 * then restores the previous state and focus. Each prompt refuses to open while any of the three
 * fields is set, so only one prompt is pending at a time.
 */
using Markdig;
using Microsoft.Win32;
using Ixberex.Documents;
using Ixberex.Editor;
using System.ComponentModel;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Threading;
using CalleVia.Editor;
using CalleVia.Models;
using CalleVia.Services;

namespace CalleVia;

public partial class MainWindow : Window, IComponentConnector, IStyleConnector
{
    /// <summary>
    /// Writes RecentFiles into the settings first, then rebuilds the Recent menu from nothing. An
    /// empty list gives a single disabled placeholder item. Otherwise there is one item per path,
    /// with the file name as header and the full path as tooltip, followed by a separator and a
    /// Clear item.
    /// </summary>
    private void SyncRecentSettingsAndMenu()
    {
        _settings.RecentFiles = RecentFiles.ToList();
        RecentMenu.Items.Clear();
        if (RecentFiles.Count == 0)
        {
            RecentMenu.Items.Add(new MenuItem
            {
                Header = "No recent files",
                IsEnabled = false
            });
            return;
        }
        foreach (var path in RecentFiles)
        {
            // Each click handler captures its own path, so every item opens the file it shows.
            var p = path;
            var menuItem = new MenuItem
            {
                Header = Path.GetFileName(p),
                ToolTip = p
            };
            menuItem.Click += delegate (object _, RoutedEventArgs ev)
            {
                // The open runs asynchronously; its task is discarded, so the click handler
                // returns at once.
                _ = OpenPathAsync(p);
            };
            RecentMenu.Items.Add(menuItem);
        }
        RecentMenu.Items.Add(new Separator());
        var clear = new MenuItem
        {
            Header = "Clear recent files"
        };
        // Clearing calls this method again. That stores the now-empty list in the settings and
        // leaves only the disabled placeholder in the menu.
        clear.Click += delegate
        {
            RecentFiles.Clear();
            SyncRecentSettingsAndMenu();
        };
        RecentMenu.Items.Add(clear);
    }

    /// <summary>
    /// Each entry holds an id, a title, a category and, for some, shortcut text for display. The
    /// ids are the keys matched in RunSelectedPaletteCommandAsync and IsPaletteCommandAvailable.
    /// Renaming an id here without changing those switches makes the command silently do nothing or
    /// changes its availability.
    /// </summary>
    private static List<PaletteCommand> CreatePaletteCommands()
    {
        return new List<PaletteCommand>
        {
            new("new", "New document", "File", "Ctrl+N"),
            new("new-html", "New HTML document", "File", "Ctrl+Shift+N"),
            new("open", "Open document…", "File", "Ctrl+O"),
            new("folder", "Open folder…", "File", "Ctrl+Shift+O"),
            new("save", "Save document", "File", "Ctrl+S"),
            new("save-as", "Save document as…", "File", "Ctrl+Shift+S"),
            new("find", "Find in documents", "Edit", "Ctrl+F"),
            new("replace", "Find and replace", "Edit", "Ctrl+H"),
            new("visual", "Switch to Visual editor", "View", "Ctrl+Alt+1"),
            new("write", "Switch to Source editor", "View", "Ctrl+Alt+2"),
            new("split", "Switch to Split mode", "View", "Ctrl+Alt+3"),
            new("read", "Switch to Read mode", "View", "Ctrl+Alt+4"),
            new("visual-source", "Toggle Visual / Source", "View", "Ctrl+\\"),
            new("zoom-in", "Increase text size", "View", "Ctrl++"),
            new("zoom-out", "Decrease text size", "View", "Ctrl+-"),
            new("zoom-reset", "Reset text size to 100%", "View", "Ctrl+0"),
            new("sidebar", "Toggle sidebar", "View", "Ctrl+Shift+B"),
            new("theme", "Change color theme", "View", "Ctrl+Alt+T"),
            new("focus", "Toggle focus mode", "View", "F11"),
            new("autosave", "Toggle auto-save", "Preferences"),
            new("normal", "Normal paragraph", "Format"),
            new("heading-1", "Heading 1", "Format"),
            new("heading-2", "Heading 2", "Format"),
            new("heading-3", "Heading 3", "Format"),
            new("heading-4", "Heading 4", "Format"),
            new("heading-5", "Heading 5", "Format"),
            new("heading-6", "Heading 6", "Format"),
            new("bold", "Bold", "Format", "Ctrl+B"),
            new("italic", "Italic", "Format", "Ctrl+I"),
            new("underline", "Underline", "Format", "Ctrl+U"),
            new("align-left", "Align left", "Format", "Ctrl+L"),
            new("align-center", "Align center", "Format", "Ctrl+E"),
            new("align-right", "Align right", "Format", "Ctrl+R"),
            new("align-justify", "Justify", "Format", "Ctrl+J"),
            new("bullets", "Bulleted list", "Format"),
            new("numbering", "Numbered list", "Format"),
            new("table", "Insert Markdown table", "Insert"),
            new("code-block", "Insert fenced code block", "Insert"),
            new("about", "About CalleVia", "Help")
        };
    }

    /// <summary>
    /// Hides About so only one overlay is visible. It then resets the search box and refreshes with
    /// an empty query, which lists every command available for the current document with the first
    /// one selected. The requery makes command bindings re-check CanExecute now that the palette is
    /// open.
    /// </summary>
    private void ShowPalette()
    {
        AboutOverlay.Visibility = Visibility.Collapsed;
        PaletteSearch.Text = string.Empty;
        RefreshPalette(string.Empty);
        PaletteOverlay.Visibility = Visibility.Visible;
        PaletteSearch.Focus();
        CommandManager.InvalidateRequerySuggested();
    }

    /// <summary>
    /// Focus goes back to the active editing surface through FocusActiveSurface, and command states
    /// are re-queried.
    /// </summary>
    private void ClosePalette()
    {
        PaletteOverlay.Visibility = Visibility.Collapsed;
        FocusActiveSurface();
        CommandManager.InvalidateRequerySuggested();
    }

    /// <summary>
    /// The query is split on spaces into trimmed, non-empty terms. Every term must appear, ignoring
    /// case, in the Title, the Category or the Detail. For example "format bold" matches Bold,
    /// because "format" is in its category and "bold" is in its title. "head 2" matches only
    /// "Heading 2". An empty query keeps every available command. Commands that
    /// IsPaletteCommandAvailable rejects never appear, whatever the query.
    /// </summary>
    private void RefreshPalette(string query)
    {
        FilteredPaletteCommands.Clear();
        var terms = query.Split([' '], StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        foreach (var command in (from command in _paletteCommands
                                 where IsPaletteCommandAvailable(command)
                                 where terms.Length == 0 || terms.All(delegate (string term)
                                 {
                                     if (!command.Title.Contains(term, StringComparison.OrdinalIgnoreCase) && !command.Category.Contains(term, StringComparison.OrdinalIgnoreCase))
                                     {
                                         // Reached only when neither Title nor Category contains
                                         // the term. A null Detail counts as no match.
                                         return command.Detail?.Contains(term, StringComparison.OrdinalIgnoreCase) == true;
                                     }
                                     return true;
                                 })
                                 select command).ToList())
        {
            FilteredPaletteCommands.Add(command);
        }
        // The first match becomes the selection, so RunSelectedPaletteCommandAsync has a target.
        // With no matches the index -1 leaves nothing selected, and that method then returns
        // without acting.
        PaletteList.SelectedIndex = ((FilteredPaletteCommands.Count > 0) ? 0 : (-1));
    }

    /// <summary>
    /// Does nothing without a selected PaletteCommand. The palette closes before dispatch, so focus
    /// has already returned to the editing surface when the command runs. An id with no matching
    /// case falls through the switch and does nothing.
    /// </summary>
    private async Task RunSelectedPaletteCommandAsync()
    {
        if (PaletteList.SelectedItem is not PaletteCommand command)
        {
            return;
        }
        ClosePalette();
        switch (command.Id)
        {
            case "new":
                await NewDocumentAsync();
                break;
            case "new-html":
                await NewHtmlDocumentAsync();
                break;
            case "open":
                await OpenDocumentAsync();
                break;
            case "folder":
                await OpenFolderAsync();
                break;
            case "save":
                // false saves to the current path; save-as below passes true.
                await SaveDocumentAsync(false);
                break;
            case "save-as":
                await SaveDocumentAsync(true);
                break;
            case "find":
                OpenFind();
                break;
            case "replace":
                OpenDocumentReplace();
                break;
            case "visual":
                await SetModeTask(EditorMode.Visual);
                break;
            case "write":
                await SetModeTask(EditorMode.Write);
                break;
            case "split":
                await SetModeTask(EditorMode.Split);
                break;
            case "read":
                await SetModeTask(EditorMode.Read);
                break;
            case "visual-source":
                // From Visual it goes to Write. From Write, Split or Read it goes to Visual.
                await SetModeTask((_editorMode == EditorMode.Visual) ? EditorMode.Write : EditorMode.Visual);
                break;
            case "zoom-in":
                await ZoomInActiveDocumentAsync();
                break;
            case "zoom-out":
                await ZoomOutActiveDocumentAsync();
                break;
            case "zoom-reset":
                await ResetActiveDocumentZoomAsync();
                break;
            case "sidebar":
                // Flips the requested sidebar state held in _isSidebarRequested, not whatever is
                // currently drawn.
                SetSidebar(!_isSidebarRequested, true);
                break;
            case "theme":
                // Light switches to Dark; any other current theme switches to Light.
                ApplyTheme((_themeManager.Current == ThemeVariant.Light) ? ThemeVariant.Dark : ThemeVariant.Light, true);
                break;
            case "focus":
                ToggleFocusMode();
                break;
            case "autosave":
                ToggleAutoSave();
                break;
            case "normal":
                // Level 0 is a normal paragraph and 1 to 6 are heading levels, matching the ids
                // heading-1 to heading-6.
                await ApplyParagraphStyleAsync(0);
                break;
            case "heading-1":
                await ApplyParagraphStyleAsync(1);
                break;
            case "heading-2":
                await ApplyParagraphStyleAsync(2);
                break;
            case "heading-3":
                await ApplyParagraphStyleAsync(3);
                break;
            case "heading-4":
                await ApplyParagraphStyleAsync(4);
                break;
            case "heading-5":
                await ApplyParagraphStyleAsync(5);
                break;
            case "heading-6":
                await ApplyParagraphStyleAsync(6);
                break;
            case "bold":
                // FormatAsync receives two actions. The first wraps the source selection in
                // Markdown markers, using the placeholder text when needed. The second toggles
                // bold in the visual editor through WPF editing commands. The Word operation is
                // passed for Word documents.
                await FormatAsync(delegate
                {
                    FormattingService.WrapSelection(Editor, "**", "**", "bold text");
                }, delegate
                {
                    EditingCommands.ToggleBold.Execute(null, VisualEditor);
                }, recordVisualReplacement: false, wordSafe: true, wordOperation: WordFormattingOperation.Bold);
                break;
            case "italic":
                await FormatAsync(delegate
                {
                    FormattingService.WrapSelection(Editor, "*", "*", "italic text");
                }, delegate
                {
                    EditingCommands.ToggleItalic.Execute(null, VisualEditor);
                }, recordVisualReplacement: false, wordSafe: true, wordOperation: WordFormattingOperation.Italic);
                break;
            case "underline":
                await ApplyWordFormattingAsync(WordFormattingOperation.Underline);
                break;
            case "align-left":
                await ApplyWordFormattingAsync(WordFormattingOperation.AlignLeft);
                break;
            case "align-center":
                await ApplyWordFormattingAsync(WordFormattingOperation.AlignCenter);
                break;
            case "align-right":
                await ApplyWordFormattingAsync(WordFormattingOperation.AlignRight);
                break;
            case "align-justify":
                await ApplyWordFormattingAsync(WordFormattingOperation.AlignJustify);
                break;
            case "bullets":
                await ToggleListAsync(numbered: false);
                break;
            case "numbering":
                await ToggleListAsync(numbered: true);
                break;
            case "table":
                // The source version inserts a three-line Markdown table ending in a newline. The
                // visual version inserts the same table without the trailing newline, and here
                // recordVisualReplacement is true, unlike bold and italic.
                await FormatAsync(delegate
                {
                    FormattingService.InsertBlock(Editor, "| Column | Column |\n| --- | --- |\n| Value | Value |\n");
                }, delegate
                {
                    MarkdownVisualFormatting.InsertMarkdownTable(VisualEditor, "| Column | Column |\n| --- | --- |\n| Value | Value |");
                }, recordVisualReplacement: true);
                break;
            case "code-block":
                await ToggleCodeBlockAsync();
                break;
            case "about":
                ShowAbout();
                break;
        }
    }

    /// <summary>
    /// With no active session the palette is judged as for a writable Markdown document.
    /// </summary>
    private bool IsPaletteCommandAvailable(PaletteCommand command)
    {
        return IsPaletteCommandAvailable(command.Id, _activeDocumentSession?.Format ?? Models.DocumentFormat.Markdown, _activeDocumentSession?.IsReadOnly ?? false);
    }

    /// <summary>
    /// Works as a decision table on the document format. A format value outside the enum is always
    /// rejected. PDF and HTML hide their listed editing commands. Email allows only a fixed set of
    /// view and navigation commands plus saving. Markdown and any other remaining format hide only
    /// the six Word-only commands. Word hides mode, zoom, table, code-block and autosave commands,
    /// and when read-only also hides formatting and saving.
    /// </summary>
    internal static bool IsPaletteCommandAvailable(string commandId, Models.DocumentFormat format, bool isReadOnly)
    {
        if (!Enum.IsDefined(format))
        {
            return false;
        }
        var isWordDocument = format == Models.DocumentFormat.WordOpenXml;
        var isPdfDocument = format == Models.DocumentFormat.Pdf;
        var isHtmlDocument = format == Models.DocumentFormat.Html;
        var isEmailDocument = format == Models.DocumentFormat.EmailRfc822;
        // Outside Word documents these six Word-only commands are hidden.
        var wordOnlyCommand = commandId is "normal" or "underline" or "align-left" or "align-center" or "align-right" or "align-justify";
        if (isPdfDocument)
        {
            switch (commandId)
            {
                case "visual":
                case "normal":
                case "italic":
                case "write":
                case "split":
                case "table":
                case "read":
                case "bold":
                case "visual-source":
                case "align-justify":
                case "autosave":
                case "heading-1":
                case "heading-2":
                case "heading-3":
                case "heading-4":
                case "heading-5":
                case "heading-6":
                case "underline":
                case "numbering":
                case "align-left":
                case "code-block":
                case "align-center":
                case "align-right":
                case "bullets":
                    return false;
            }
            // Every command not listed stays available, except that a read-only PDF hides save and
            // save-as. For example, "find" on a read-only PDF gives true, while "save" gives !true
            // || false, which is false.
            return !isReadOnly || (commandId != "save" && commandId != "save-as");
        }
        if (isHtmlDocument)
        {
            switch (commandId)
            {
                case "autosave":
                case "normal":
                case "italic":
                case "heading-1":
                case "heading-2":
                case "heading-3":
                case "heading-4":
                case "heading-5":
                case "heading-6":
                case "underline":
                case "numbering":
                case "bold":
                case "align-left":
                case "code-block":
                case "align-center":
                case "align-right":
                case "align-justify":
                case "bullets":
                case "table":
                    return false;
            }
            // Mode switching and zoom stay available for HTML. Only the formatting, list, table
            // and autosave commands listed above are removed.
            return !isReadOnly || (commandId != "save" && commandId != "save-as");
        }
        if (isEmailDocument)
        {
            switch (commandId)
            {
                case "new":
                case "new-html":
                case "zoom-out":
                case "open":
                case "find":
                case "folder":
                case "visual":
                case "write":
                case "theme":
                case "focus":
                case "about":
                case "visual-source":
                case "zoom-in":
                case "sidebar":
                case "zoom-reset":
                    return true;
            }
            // Any email command outside the list, such as "replace", "split" or "autosave", is
            // false unless it is save or save-as on a writable message.
            return !isReadOnly && (commandId == "save" || commandId == "save-as");
        }
        if (!isWordDocument)
        {
            // This branch is reached by Markdown and any other defined format besides Word, PDF,
            // HTML and email. Read-only state does not affect availability here.
            return !wordOnlyCommand;
        }
        switch (commandId)
        {
            case "visual":
            case "write":
            case "split":
            case "table":
            case "read":
            case "visual-source":
            case "zoom-in":
            case "zoom-out":
            case "autosave":
            case "zoom-reset":
            case "code-block":
                return false;
        }
        // Formatting commands are the six Word-only ones plus headings, lists, bold and italic.
        // For a read-only Word document, "bold" gives !true || (false && …), which is false.
        // "find" gives true, and "save" gives false.
        var formattingCommand = wordOnlyCommand || commandId is "heading-1" or "heading-2" or "heading-3" or "heading-4" or "heading-5" or "heading-6" or "numbering" or "bold" or "italic" or "bullets";
        return !isReadOnly || (!formattingCommand && commandId != "save" && commandId != "save-as");
    }

    /// <summary>
    /// Hides the palette so About is never shown underneath it, and moves focus to the close
    /// button.
    /// </summary>
    private void ShowAbout()
    {
        PaletteOverlay.Visibility = Visibility.Collapsed;
        AboutOverlay.Visibility = Visibility.Visible;
        CloseAboutButton.Focus();
        CommandManager.InvalidateRequerySuggested();
    }

    private void CloseAbout()
    {
        AboutOverlay.Visibility = Visibility.Collapsed;
        FocusActiveSurface();
        CommandManager.InvalidateRequerySuggested();
    }

    /// <summary>
    /// Returns true when nextAction may go ahead. With no active session it returns true at once. A
    /// dirty document or unfiled reference notes trigger the save prompt: Don't save continues, and
    /// Save continues only if SaveActiveDocumentForCloseAsync succeeds. Parked formats are then
    /// confirmed. Finally, if a text view needs protecting, the retained-Markdown check runs with
    /// the editors locked.
    /// </summary>
    private async Task<bool> ConfirmDocumentChangeAsync(string nextAction)
    {
        var session = _activeDocumentSession;
        if (session == null)
        {
            return true;
        }

        var hasUnfiledNotes = _referenceNotes.HasUnfiledNotes(session);
        if (_isDirty || hasUnfiledNotes)
        {
            var unsavedChoice = await AskUnsavedChoiceAsync(
                "Save your changes?",
                hasUnfiledNotes
                    ? $"Save {_displayName} to keep its reference notes before {nextAction}?"
                    : _displayName + " has changes that haven't been saved. Save before " + nextAction + "?",
                "Save",
                "Don't save");
            // The default arm covers Cancel, including the Cancel returned when another prompt is
            // already open.
            var keepGoing = unsavedChoice switch
            {
                UnsavedChoice.Discard => true,
                UnsavedChoice.Save => await SaveActiveDocumentForCloseAsync(),
                _ => false
            };
            if (!keepGoing)
            {
                return false;
            }
        }

        if (!await ConfirmParkedFormatsAsync(session))
        {
            return false;
        }
        if (!HasTextViewToProtect(session))
        {
            return true;
        }

        var activeSurface = GetEditorState(session).Controller.Surface;
        bool surfaceWasEnabled = activeSurface.IsEnabled;
        bool sourceWasReadOnly = Editor.IsReadOnly;
        // The earlier IsEnabled and IsReadOnly values are restored in finally rather than forced
        // to fixed values. A surface that was already disabled stays disabled, even if the
        // confirmation throws.
        try
        {
            activeSurface.IsEnabled = false;
            Editor.IsReadOnly = true;
            return await ConfirmRetainedMarkdownAsync(session);
        }
        finally
        {
            Editor.IsReadOnly = sourceWasReadOnly;
            activeSurface.IsEnabled = surfaceWasEnabled;
        }
    }

    /// <summary>
    /// Returns Cancel at once if any prompt is pending, so prompts never stack and no pending
    /// completion source is overwritten. Otherwise it fills the overlay texts, shows the overlay,
    /// locks both editors and awaits _unsavedCompletion until some handler sets its result. The
    /// finally block clears the field, hides the overlay and restores the saved editor state and
    /// focus.
    /// </summary>
    private async Task<UnsavedChoice> AskUnsavedChoiceAsync(string title, string message, string saveLabel, string discardLabel)
    {
        if (_unsavedCompletion != null || _conflictCompletion != null || _wordSaveRiskCompletion != null)
        {
            return UnsavedChoice.Cancel;
        }
        var focusedElement = Keyboard.FocusedElement;
        var sourceWasReadOnly = Editor.IsReadOnly;
        // The surface is captured before the await, so the same control is re-enabled even if the
        // active document changes while the prompt is open.
        var activeSurface = GetActiveEditorState().Controller.Surface;
        var surfaceWasEnabled = activeSurface.IsEnabled;
        // RunContinuationsAsynchronously keeps the code after the await from running inline inside
        // the SetResult call. The cleanup in finally therefore runs after the handler that
        // answered has returned.
        _unsavedCompletion = new TaskCompletionSource<UnsavedChoice>(TaskCreationOptions.RunContinuationsAsynchronously);
        UnsavedTitleText.Text = title;
        UnsavedMessageText.Text = message;
        UnsavedSaveButton.Content = saveLabel;
        UnsavedDiscardButton.Content = discardLabel;
        UnsavedOverlay.Visibility = Visibility.Visible;
        Editor.IsReadOnly = true;
        activeSurface.IsEnabled = false;
        CommandManager.InvalidateRequerySuggested();
        // Cancel gets focus first, so keyboard activation lands on the choice that changes
        // nothing.
        UnsavedCancelButton.Focus();
        try
        {
            return await _unsavedCompletion.Task;
        }
        finally
        {
            _unsavedCompletion = null;
            UnsavedOverlay.Visibility = Visibility.Collapsed;
            Editor.IsReadOnly = sourceWasReadOnly;
            activeSurface.IsEnabled = surfaceWasEnabled;
            RestoreFocus(focusedElement);
            CommandManager.InvalidateRequerySuggested();
        }
    }

    /// <summary>
    /// The session is captured before saving, because the active session may change during the
    /// await. The method returns false if there is no session or the save fails. If the saved
    /// session is dirty again after the save, it reports through a toast and returns false rather
    /// than closing with unsaved edits.
    /// </summary>
    private async Task<bool> SaveActiveDocumentForCloseAsync()
    {
        var savedSession = _activeDocumentSession;
        if (savedSession == null || !await SaveDocumentAsync(false))
        {
            return false;
        }
        if (savedSession.IsDirty)
        {
            ShowToast("The document changed while it was saving. Save the latest changes before closing.");
            return false;
        }
        return true;
    }

    /// <summary>
    /// Same pattern as AskUnsavedChoiceAsync for a save conflict. The overlay texts are fixed here
    /// and only the answer comes from _conflictCompletion.
    /// </summary>
    private async Task<ConflictChoice> ShowConflictPromptAsync()
    {
        if (_conflictCompletion != null || _unsavedCompletion != null || _wordSaveRiskCompletion != null)
        {
            return ConflictChoice.Cancel;
        }
        var focusedElement = Keyboard.FocusedElement;
        var sourceWasReadOnly = Editor.IsReadOnly;
        var activeSurface = GetActiveEditorState().Controller.Surface;
        var surfaceWasEnabled = activeSurface.IsEnabled;
        _conflictCompletion = new TaskCompletionSource<ConflictChoice>(TaskCreationOptions.RunContinuationsAsynchronously);
        ConflictOverlay.Visibility = Visibility.Visible;
        Editor.IsReadOnly = true;
        activeSurface.IsEnabled = false;
        CommandManager.InvalidateRequerySuggested();
        ConflictCancelButton.Focus();
        try
        {
            return await _conflictCompletion.Task;
        }
        finally
        {
            _conflictCompletion = null;
            ConflictOverlay.Visibility = Visibility.Collapsed;
            Editor.IsReadOnly = sourceWasReadOnly;
            activeSurface.IsEnabled = surfaceWasEnabled;
            RestoreFocus(focusedElement);
            CommandManager.InvalidateRequerySuggested();
        }
    }

    /// <summary>
    /// The early return comes before any overlay text is set, so a refused call leaves the overlay
    /// untouched. Otherwise the title, automation name, Cancel label and Choose-location visibility
    /// are set on every call, so the overlay opens in this configuration regardless of earlier use.
    /// </summary>
    private async Task<WordSaveRiskChoice> ShowWordSaveRiskPromptAsync(WordCompatibilityReport compatibility, bool sourceIsFileReadOnly)
    {
        if (_wordSaveRiskCompletion != null || _conflictCompletion != null || _unsavedCompletion != null)
        {
            return WordSaveRiskChoice.Cancel;
        }
        WordSaveRiskTitleText.Text = "Save a compatible Word copy?";
        AutomationProperties.SetName(WordSaveRiskOverlay, "Word compatible-copy warning");
        WordSaveRiskCancelButton.Content = "Cancel";
        WordSaveRiskChooseLocationButton.Visibility = Visibility.Visible;
        var messageParts = new List<string>();
        if (sourceIsFileReadOnly)
        {
            messageParts.Add("The source file is marked read-only.");
        }
        if (compatibility.RequiresNormalizedSaveCopy)
        {
            messageParts.Add("This document uses Word features that CalleVia cannot yet preserve in their original form. The compatible copy may simplify unsupported formatting or content.");
            // Keeps at most three distinct, non-blank issue messages in their first-seen order.
            // For example "A", "A", "", "B", "C", "D" becomes "A B C".
            var issueDetails = compatibility.Issues
                .Select(issue => issue.Message)
                .Where(message => !string.IsNullOrWhiteSpace(message))
                .Distinct(StringComparer.Ordinal)
                .Take(3)
                .ToArray();
            if (issueDetails.Length > 0)
            {
                messageParts.Add(string.Join(" ", issueDetails));
            }
        }
        messageParts.Add("CalleVia will ask for a different filename. The original document will stay unchanged.");
        // The message parts are separated by a blank line: the read-only note, the compatibility
        // warning, the issues, then the closing note about the unchanged original.
        WordSaveRiskMessageText.Text = string.Join(Environment.NewLine + Environment.NewLine, messageParts);

        var focusedElement = Keyboard.FocusedElement;
        var sourceWasReadOnly = Editor.IsReadOnly;
        var activeSurface = GetActiveEditorState().Controller.Surface;
        var surfaceWasEnabled = activeSurface.IsEnabled;
        _wordSaveRiskCompletion = new TaskCompletionSource<WordSaveRiskChoice>(TaskCreationOptions.RunContinuationsAsynchronously);
        WordSaveRiskOverlay.Visibility = Visibility.Visible;
        Editor.IsReadOnly = true;
        activeSurface.IsEnabled = false;
        CommandManager.InvalidateRequerySuggested();
        WordSaveRiskCancelButton.Focus();
        try
        {
            return await _wordSaveRiskCompletion.Task;
        }
        finally
        {
            _wordSaveRiskCompletion = null;
            WordSaveRiskOverlay.Visibility = Visibility.Collapsed;
            Editor.IsReadOnly = sourceWasReadOnly;
            activeSurface.IsEnabled = surfaceWasEnabled;
            RestoreFocus(focusedElement);
            CommandManager.InvalidateRequerySuggested();
        }
    }

    /// <summary>
    /// Returns focus to the element that held it before the prompt, if that element is still a
    /// visible, enabled UIElement. A null element, a non-UIElement, or one that is hidden or
    /// disabled falls back to FocusActiveSurface.
    /// </summary>
    private void RestoreFocus(IInputElement? previouslyFocusedElement)
    {
        if (previouslyFocusedElement is UIElement element && element.IsVisible && element.IsEnabled)
        {
            element.Focus();
        }
        else
        {
            FocusActiveSurface();
        }
    }

    /// <summary>
    /// Leaves focus alone while a menu item or menu has focus or mouse capture, or while
    /// NotesEditor holds keyboard focus. Closing an overlay therefore does not interrupt menu
    /// navigation or note editing.
    /// </summary>
    private void FocusActiveSurface()
    {
        var focusedElement = Keyboard.FocusedElement;
        if (focusedElement is MenuItem || focusedElement is System.Windows.Controls.Primitives.MenuBase || Mouse.Captured is System.Windows.Controls.Primitives.MenuBase || (NotesEditor?.IsKeyboardFocusWithin ?? false))
        {
            return;
        }
        var session = _activeDocumentSession;
        // Order of preference: the HTML controller for HTML sessions, then the preview in Read
        // mode, then the active editor controller, and the source Editor when no session is open.
        if (session != null && GetEditorState(session).Controller is HtmlDocumentEditorController htmlController)
        {
            htmlController.Focus();
        }
        else if (_editorMode == EditorMode.Read)
        {
            PreviewViewer.Focus();
        }
        else if (_activeDocumentSession != null)
        {
            GetActiveEditorState().Controller.Focus();
        }
        else
        {
            Editor.Focus();
        }
    }

    /// <summary>
    /// Stopping before starting restarts the countdown, so a new message gets the full display time
    /// even when a toast is already showing.
    /// </summary>
    private void ShowToast(string message)
    {
        ToastText.Text = message;
        Toast.Visibility = Visibility.Visible;
        _toastTimer.Stop();
        _toastTimer.Start();
    }
}
