/*
 * Implements the main window's shell commands: undo/redo, editor mode switching, zoom, formatting
 * dispatch, side panel layout, theme changes, auto-save, focus mode and the recent files list.
 * Undo, redo and formatting pick a target in a fixed order: notes editor, then the active editor
 * controller, then the visual replacement history, and they branch on whether the active document
 * is PDF, Word or Markdown text. Panel commands only set requested flags and persisted `_settings`
 * values. `ApplyAuxiliaryPanelVisibility` then works out what is actually shown and sizes the grid
 * rows and columns. Theme events share a depth counter that holds `_suppressVisualChanges` on for
 * the whole change and then restores it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using ICSharpCode.AvalonEdit;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Editing;
using ICSharpCode.AvalonEdit.Highlighting;
using ICSharpCode.AvalonEdit.Highlighting.Xshd;
using ICSharpCode.AvalonEdit.Rendering;
using CalleVia.Editor;
using CalleVia.Models;
using CalleVia.Pdf;
using CalleVia.Services;
using Ixberex.Documents;
using Ixberex.Editor;

namespace CalleVia;

public partial class MainWindow
{
/// <summary>
/// Targets are tried in order. The notes editor wins whenever it owns edit commands. Next comes the
/// active controller in Split, Write or Visual mode. Visual replacement history is used only when
/// the controller reports nothing was undone and a text document is open in Visual mode.
/// </summary>
private void UndoActiveSurface()
    {
        if (!CanExecuteShellCommand()) return;
        if (NotesOwnEditCommands)
        {
            if (NotesEditor.CanUndo)
                NotesEditor.Undo();
            // This returns even when notes has nothing to undo, so the document's history is never
            // touched while notes owns the edit commands.
            return;
        }
        // Controller.Undo returns whether it handled the request; false falls through to the
        // replacement-history fallback below.
        if ((_editorMode is EditorMode.Split or EditorMode.Write or EditorMode.Visual)
            && GetActiveEditorState().Controller.Undo())
            return;
        if (GetActiveEditorState().Controller is TextDocumentEditorController
            && _editorMode == EditorMode.Visual)
        {
            UndoVisualReplacement();
        }
    }

    /// <summary>
    /// Mirrors UndoActiveSurface step for step, with the same order of targets. The toolbar redo
    /// button calls it directly.
    /// </summary>
    private void RedoMenuItem_Click(object sender, RoutedEventArgs e)
    {
        if (!CanExecuteShellCommand()) return;
        if (NotesOwnEditCommands)
        {
            if (NotesEditor.CanRedo)
                NotesEditor.Redo();
            return;
        }
        if ((_editorMode is EditorMode.Split or EditorMode.Write or EditorMode.Visual)
            && GetActiveEditorState().Controller.Redo())
            return;
        if (GetActiveEditorState().Controller is TextDocumentEditorController
            && _editorMode == EditorMode.Visual)
        {
            RedoVisualReplacement();
        }
    }

    /// <summary>
    /// Button state is refreshed after the action because the undo and redo availability may have
    /// changed.
    /// </summary>
    private void UndoToolbarButton_Click(object sender, RoutedEventArgs e)
    {
        UndoActiveSurface();
        UpdateHistoryButtons();
    }

    private void RedoToolbarButton_Click(object sender, RoutedEventArgs e)
    {
        RedoMenuItem_Click(sender, e);
        UpdateHistoryButtons();
    }

    private void UpdateHistoryButtons()
    {
        // This returns early while either button is still null, so the method is harmless if
        // called before the toolbar exists.
        if (UndoToolbarButton is null || RedoToolbarButton is null) return;
        var canUseShellHistory = CanExecuteShellCommand();
        UndoToolbarButton.IsEnabled = canUseShellHistory && CanUndoActiveSurface();
        RedoToolbarButton.IsEnabled = canUseShellHistory && CanRedoActiveSurface();
    }

    /// <summary>
    /// Refuses to start while another transition, save, save preparation or close workflow is
    /// running. The transition flag is raised and commands are requeried, so command availability
    /// reflects the busy state until the finally block clears it. The editor is prepared for a
    /// snapshot only when a session is open and the mode actually changes. If preparation fails,
    /// the mode switch is abandoned.
    /// </summary>
    private async Task SetModeTask(EditorMode mode)
    {
        if (_isDocumentTransitioning || _isSaving || _isSavePreparing || _closeWorkflowRunning)
            return;

        _isDocumentTransitioning = true;
        CommandManager.InvalidateRequerySuggested();
        try
        {
            var document = _activeDocumentSession;
            if (document is not null && mode != _editorMode
                && !await PrepareDocumentEditorForSnapshotAsync(document, "switching editor modes"))
            {
                return;
            }

            SetMode(mode, true);
        }
        finally
        {
            _isDocumentTransitioning = false;
            CommandManager.InvalidateRequerySuggested();
        }
    }

    /// <summary>
    /// A native zoom controller, when present, takes over completely. Otherwise only text documents
    /// zoom. The percent is clamped through TextZoom, then applied to the source editor, the
    /// preview and every text session whose visual document has loaded. For example, a request
    /// above TextZoom.MaximumPercent is stored and shown as the maximum.
    /// </summary>
    private void SetTextZoom(int percent, bool persist = true, bool notify = true)
    {
        if (ActiveZoomController is { } nativeZoom)
        {
            nativeZoom.SetZoom(percent);
            UpdateNativeZoomChrome(nativeZoom);
            if (notify)
                ShowToast($"Document zoom · {nativeZoom.ZoomPercent}%");
            return;
        }

        if (!IsActiveTextDocument)
        {
            if (notify)
                ShowToast("Zoom isn't available for this document editor yet.");
            return;
        }

        var clamped = TextZoom.Clamp(percent);
        _textZoomPercent = clamped;
        SourceTypographyTransformer.ApplyZoom(Editor, TextZoom.ToScale(clamped));
        PreviewViewer.Zoom = clamped;
        // Sessions are filtered to text formats that already have editor state, so the indexer on
        // the next lines cannot miss.
        foreach (var session in DocumentSessions.Where(document =>
            DocumentFormatRegistry.Get(document.Format).IsText
            && _documentEditorStates.ContainsKey(document.Id)))
        {
            var state = _documentEditorStates[session.Id].RequireText();
            if (!state.VisualDocumentLoaded) continue;
            // Only the active rich text editor's change events are suppressed, so a zoom rescale
            // is not treated as an edit. The finally block restores the flag even if ApplyZoom
            // throws.
            var suppressActiveChanges = ReferenceEquals(state.VisualEditor, ActiveRichTextEditor);
            if (suppressActiveChanges)
                _suppressVisualChanges = true;
            try
            {
                _visualDocumentService.ApplyZoom(state.VisualEditor.Document, TextZoom.ToScale(clamped));
            }
            finally
            {
                if (suppressActiveChanges)
                    _suppressVisualChanges = false;
            }
        }
        ZoomPercentButton.Content = $"{clamped}%";
        AutomationProperties.SetName(ZoomPercentButton,
            $"Reset text zoom to 100 percent. Current zoom {clamped} percent");

        // Either way the stored setting ends equal to clamped. The persist flag only forces the
        // assignment when the stored value already matches.
        if (persist || _settings.TextZoomPercent != clamped)
            _settings.TextZoomPercent = clamped;
        CommandManager.InvalidateRequerySuggested();
        if (notify)
            ShowToast($"Text size · {clamped}%");
    }

    /// <summary>
    /// Adapts the synchronous SetTextZoom to the Task-returning command shape. The returned task is
    /// always already complete.
    /// </summary>
    private Task SetTextZoomTask(int percent)
    {
        SetTextZoom(percent);
        return Task.CompletedTask;
    }

    /// <summary>
    /// The bounds are TextZoom.MinimumPercent and TextZoom.MaximumPercent, the range
    /// TextZoom.Clamp enforces.
    /// </summary>
    private bool CanZoomInActiveDocument()
        => ActiveZoomController?.CanZoomIn
           ?? (IsActiveTextDocument && _textZoomPercent < TextZoom.MaximumPercent);

    /// <summary>
    /// The native controller's answer is used when one exists. The null-coalescing fallback applies
    /// only to text documents and compares against TextZoom.MinimumPercent.
    /// </summary>
    private bool CanZoomOutActiveDocument()
        => ActiveZoomController?.CanZoomOut
           ?? (IsActiveTextDocument && _textZoomPercent > TextZoom.MinimumPercent);

    /// <summary>
    /// Reset is offered whenever either zoom path exists, even at 100 percent.
    /// </summary>
    private bool CanResetActiveDocumentZoom()
        => ActiveZoomController is not null || IsActiveTextDocument;

    /// <summary>
    /// The native controller steps its own zoom. Otherwise TextZoom.Increase produces the next
    /// percent, and SetTextZoom clamps it, persists it and shows a toast.
    /// </summary>
    private Task ZoomInActiveDocumentAsync()
    {
        if (ActiveZoomController is { } nativeZoom)
        {
            nativeZoom.ZoomIn();
            UpdateNativeZoomChrome(nativeZoom);
            return Task.CompletedTask;
        }
        return SetTextZoomTask(TextZoom.Increase(_textZoomPercent));
    }

    private Task ZoomOutActiveDocumentAsync()
    {
        if (ActiveZoomController is { } nativeZoom)
        {
            nativeZoom.ZoomOut();
            UpdateNativeZoomChrome(nativeZoom);
            return Task.CompletedTask;
        }
        return SetTextZoomTask(TextZoom.Decrease(_textZoomPercent));
    }

    /// <summary>
    /// Text documents reset to TextZoom.DefaultPercent through the same clamping and persisting
    /// path as the zoom steps.
    /// </summary>
    private Task ResetActiveDocumentZoomAsync()
    {
        if (ActiveZoomController is { } nativeZoom)
        {
            nativeZoom.ResetZoom();
            UpdateNativeZoomChrome(nativeZoom);
            return Task.CompletedTask;
        }
        return SetTextZoomTask(TextZoom.DefaultPercent);
    }

    /// <summary>
    /// Refreshes the zoom button label and screen-reader name from the PDF view's zoom. It then
    /// requeries so the zoom commands re-evaluate their limits.
    /// </summary>
    private void UpdatePdfZoomChrome(PdfEditorView pdfEditor)
    {
        ZoomPercentButton.Content = $"{pdfEditor.ZoomPercent}%";
        AutomationProperties.SetName(ZoomPercentButton,
            $"Reset PDF zoom to 100 percent. Current zoom {pdfEditor.ZoomPercent} percent");
        CommandManager.InvalidateRequerySuggested();
    }

    /// <summary>
    /// Same as the PDF variant but reads any IDocumentZoomController. All native zoom paths in this
    /// file call it after changing zoom.
    /// </summary>
    private void UpdateNativeZoomChrome(IDocumentZoomController zoom)
    {
        ZoomPercentButton.Content = $"{zoom.ZoomPercent}%";
        AutomationProperties.SetName(ZoomPercentButton,
            $"Reset document zoom to 100 percent. Current zoom {zoom.ZoomPercent} percent");
        CommandManager.InvalidateRequerySuggested();
    }

    /// <summary>
    /// Any mode other than Split or Write is switched to Write, so the source editor is on screen
    /// before it takes focus and receives the action.
    /// </summary>
    private void EnsureEditorVisible()
    {
        if (_editorMode is not (EditorMode.Split or EditorMode.Write))
            SetMode(EditorMode.Write, false);
        Editor.Focus();
    }

    /// <summary>
    /// Dispatches by document kind. PDF always refuses. Word accepts only wordSafe commands and
    /// runs wordOperation, doing nothing if it is null. Other editors must pass
    /// CanUseMarkdownFormatting. Visual mode runs visualAction; every other mode shows the source
    /// editor and runs sourceAction.
    /// </summary>
    private Task FormatAsync(Action sourceAction, Action visualAction,
        bool recordVisualReplacement = false,
        bool wordSafe = false,
        WordFormattingOperation? wordOperation = null)
    {
        if (IsActivePdfDocument)
        {
            ShowToast("Use the PDF editing tools for this document.");
            return Task.CompletedTask;
        }
        if (IsActiveWordDocument)
        {
            if (!wordSafe)
            {
                ShowToast("That command is specific to Markdown documents.");
                return Task.CompletedTask;
            }
            return wordOperation is { } operation
                ? ApplyWordFormattingAsync(operation)
                : Task.CompletedTask;
        }
        if (!CanUseMarkdownFormatting())
        {
            ShowToast("That formatting command isn't available for this document editor.");
            return Task.CompletedTask;
        }

        if (_editorMode == EditorMode.Visual)
        {
            VisualEditor.Focus();
            // Markdown is captured only when recording is requested. A null value skips the
            // comparison below.
            var visualBefore = recordVisualReplacement ? GetCurrentMarkdown() : null;
            visualAction();
            ScheduleWordFormattingRefresh();
            // Ordinal comparison means any character change counts. An action that leaves the
            // Markdown identical records nothing.
            if (visualBefore is not null
                && !string.Equals(visualBefore, GetCurrentMarkdown(), StringComparison.Ordinal))
            {
                // The history entry holds the Markdown from before the action. Commands are
                // requeried so undo availability updates.
                _visualReplacementHistory.RecordReplacement(visualBefore);
                CommandManager.InvalidateRequerySuggested();
            }
            return Task.CompletedTask;
        }
        EnsureEditorVisible();
        sourceAction();

        return Task.CompletedTask;
    }

    /// <summary>
    /// Numbered lists use the "1. " prefix and bullets use "- ". Passing a Word operation makes
    /// list commands work in Word documents too.
    /// </summary>
    private Task ToggleListAsync(bool numbered)
        => FormatBlockAsync(
            () => FormattingService.ToggleLinePrefix(Editor, numbered ? "1. " : "- "),
            () => MarkdownVisualFormatting.ToggleList(VisualEditor, numbered),
            numbered ? WordFormattingOperation.Numbering : WordFormattingOperation.Bullets);

    /// <summary>
    /// No Word operation is passed, so in a Word document this command produces the "specific to
    /// Markdown" toast.
    /// </summary>
    private Task ToggleCodeBlockAsync()
        => FormatBlockAsync(() => FormattingService.InsertCodeBlock(Editor),
            () => MarkdownVisualFormatting.ToggleCodeBlock(VisualEditor));

    /// <summary>
    /// Turns the source action's false result into a guidance toast. In Visual mode an empty
    /// selection runs the action at the caret, while a selection goes through
    /// ApplySemanticBlockFormat. Commands are word-safe exactly when a Word operation is supplied.
    /// </summary>
    private Task FormatBlockAsync(Func<bool> sourceAction, Action visualAction,
        WordFormattingOperation? wordOperation = null)
        => FormatAsync(
            () =>
            {
                if (!sourceAction())
                    ShowToast("Select text in an editable Markdown paragraph or heading.");
            },
            () =>
            {
                if (VisualEditor.Selection.IsEmpty)
                    visualAction();
                else
                    ApplySemanticBlockFormat(visualAction);
            },
            wordSafe: wordOperation is not null,
            wordOperation: wordOperation);

    /// <summary>
    /// Focus is set before applying, so the service works on the live selection, and again
    /// afterwards. A failure shows the service's accessible reason, but the formatting refresh is
    /// scheduled either way.
    /// </summary>
    private Task ApplyWordFormattingAsync(WordFormattingOperation operation)
    {
        if (!IsActiveWordDocument) return Task.CompletedTask;
        VisualEditor.Focus();
        var result = _wordFlowFormattingService.Apply(VisualEditor, operation);
        if (!result.Succeeded)
        {
            ShowToast(result.AccessibleReason);
        }
        ScheduleWordFormattingRefresh();
        VisualEditor.Focus();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Only the request is stored here. The sidebar's actual visibility is decided by
    /// ApplyAuxiliaryPanelVisibility, which also accounts for focus mode.
    /// </summary>
    private void SetSidebar(bool visible, bool persist = true)
    {
        _isSidebarRequested = visible;
        if (persist)
            _settings.IsSidebarVisible = visible;
        ApplyAuxiliaryPanelVisibility();
    }

    /// <summary>
    /// Any section other than Files opens the outline panel instead.
    /// </summary>
    private void SetSidebarSection(SidebarSection section)
    {
        if (section == SidebarSection.Files)
            SetSidebar(true);
        else
            SetOutlinePanel(true);
    }

    private void SetNotesPanel(bool visible, bool persist = true)
    {
        // Focus is checked before the panel collapses, because afterwards notes can no longer
        // report keyboard focus within it.
        var focusWasInNotes = !visible && NotesEditor.IsKeyboardFocusWithin;
        _isNotesRequested = visible;
        if (persist)
            _settings.IsNotesPanelVisible = visible;
        ApplyAuxiliaryPanelVisibility();
        if (visible)
        {
            RefreshActiveNotes();
            // Notes takes focus only on a persisted request and only if the panel actually became
            // visible.
            if (persist && NotesEditor.IsVisible)
                NotesEditor.Focus();
        }
        else if (focusWasInNotes)
        {
            FocusActiveSurface();
        }
    }

    private void NotesPosition_Click(object sender, RoutedEventArgs e)
    {
        // Any sender other than the left menu item places notes on the right.
        _settings.NotesOnLeft = sender == NotesLeftMenuItem;
        ApplyAuxiliaryPanelVisibility();
    }

    private void SidePanelSplitter_DragDelta(object sender, System.Windows.Controls.Primitives.DragDeltaEventArgs e)
        => RememberSidePanelWidth(sender);

    private void SidePanelSplitter_DragCompleted(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e)
        => RememberSidePanelWidth(sender);

    /// <summary>
    /// Left and Right are the keys that move a vertical GridSplitter, so only they can have changed
    /// a width.
    /// </summary>
    private void SidePanelSplitter_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key is Key.Left or Key.Right)
            RememberSidePanelWidth(sender);
    }

    /// <summary>
    /// The setting written depends on the splitter. The right splitter saves the outline column as
    /// NotesRightWidth. The left column saves as NotesLeftWidth when notes sit on the left,
    /// otherwise as SidebarWidth. Re-applying layout clamps the width back into range.
    /// </summary>
    private void RememberSidePanelWidth(object sender)
    {
        if (sender == NotesRightSplitter)
            _settings.NotesRightWidth = DocumentOutlineColumn.Width.Value;
        else if (_isNotesRequested && _settings.NotesOnLeft)
            _settings.NotesLeftWidth = SidebarColumn.Width.Value;
        else
            _settings.SidebarWidth = SidebarColumn.Width.Value;
        ApplyAuxiliaryPanelVisibility();
    }

    private void WorkspaceGrid_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // The notes column's maximum depends on the workspace width, so layout is recomputed when
        // the width changes while notes is requested.
        if (e.WidthChanged && IsLoaded && _isNotesRequested)
            ApplyAuxiliaryPanelVisibility();
    }

    private void SetOutlinePanel(bool visible, bool persist = true)
    {
        _isOutlinePanelRequested = visible;
        if (persist)
            _settings.IsOutlinePanelVisible = visible;
        ApplyAuxiliaryPanelVisibility();
    }

    /// <summary>
    /// Requested flags become visible flags. Focus mode hides everything. The outline is also
    /// hidden for PDF, HTML and email documents and when the window is narrower than
    /// OutlineResponsiveMinimumWidth. Notes then takes column 1 or 5 and either spans its side or
    /// stacks below the panel sharing that side.
    /// </summary>
    private void ApplyAuxiliaryPanelVisibility()
    {
        var chromeVisible = !_isFocusMode;
        NavigationRail.Visibility = chromeVisible ? Visibility.Visible : Visibility.Collapsed;
        FilesTabButton.IsChecked = _isSidebarRequested;
        NotesTabButton.IsChecked = NotesMenuItem.IsChecked = _isNotesRequested;
        var filesVisible = chromeVisible && _isSidebarRequested;
        var notesVisible = chromeVisible && _isNotesRequested;
        OutlineTabButton.IsChecked = _isOutlinePanelRequested;
        var outlineVisible = chromeVisible
            && !IsActivePdfDocument
            && !IsActiveHtmlDocument
            && !IsActiveEmailDocument
            && _isOutlinePanelRequested
            && ActualWidth >= OutlineResponsiveMinimumWidth;
        DocumentOutlinePanel.Visibility = outlineVisible ? Visibility.Visible : Visibility.Collapsed;

        var notesLeft = notesVisible && _settings.NotesOnLeft;
        var notesRight = notesVisible && !_settings.NotesOnLeft;
        // Notes moves to the bottom row when its side already shows files or the outline. For
        // example, with notes on the left and files visible, notes sits in row 2 with span 1, the
        // sidebar spans 2 rows, and NotesPanelRow gets a star height.
        var notesBottom = (notesLeft && filesVisible) || (notesRight && outlineVisible);
        NotesLeftMenuItem.IsChecked = _settings.NotesOnLeft;
        NotesRightMenuItem.IsChecked = !_settings.NotesOnLeft;

        Sidebar.Visibility = LibraryPanel.Visibility = filesVisible ? Visibility.Visible : Visibility.Collapsed;
        NotesPanel.Visibility = notesVisible ? Visibility.Visible : Visibility.Collapsed;
        Grid.SetColumn(NotesPanel, _settings.NotesOnLeft ? 1 : 5);
        // When notes does not stack, it starts at row 0 spanning 3 rows on the left, or at row 1
        // spanning 2 rows on the right.
        Grid.SetRow(NotesPanel, notesBottom ? 2 : _settings.NotesOnLeft ? 0 : 1);
        Grid.SetRowSpan(NotesPanel, notesBottom ? 1 : _settings.NotesOnLeft ? 3 : 2);
        Grid.SetRowSpan(Sidebar, notesLeft && filesVisible ? 2 : 3);
        Grid.SetRowSpan(DocumentOutlinePanel, notesRight && outlineVisible ? 1 : 2);
        NotesPanelRow.Height = notesBottom
            ? new GridLength(1, GridUnitType.Star)
            : new GridLength(0);

        var leftSideVisible = filesVisible || notesLeft;
        SidebarSplitter.Visibility = leftSideVisible ? Visibility.Visible : Visibility.Collapsed;
        // Splitter columns are 5 wide when their side has content and 0 otherwise, so hidden
        // splitters take no space.
        SidebarSplitterColumn.Width = new GridLength(leftSideVisible ? 5 : 0);
        NotesRightSplitter.Visibility = notesRight ? Visibility.Visible : Visibility.Collapsed;
        NotesRightSplitterColumn.Width = new GridLength(notesRight ? 5 : 0);

        // A stored width that is NaN, infinite or non-positive becomes DefaultOutlineWidth, and
        // the result is then clamped to the sidebar's minimum and maximum.
        var sideWidth = filesVisible
            ? Math.Clamp(ValidPanelWidth(_settings.SidebarWidth), SidebarMinimumWidth, SidebarMaximumWidth)
            : 0;
        var outlineWidth = outlineVisible
            ? (TryFindResource("Outline.Width") as double?) ?? DefaultOutlineWidth
            : 0;
        // With notes on the left, SidebarColumn is sized for notes, leaving room for the outline
        // width on the opposite side. Notes on the right does the same with DocumentOutlineColumn
        // and the sidebar width.
        if (notesLeft)
            SetNotesColumnWidth(SidebarColumn, _settings.NotesLeftWidth, outlineWidth);
        else
            SetFixedSideColumn(SidebarColumn, sideWidth, SidebarMaximumWidth);
        if (notesRight)
            SetNotesColumnWidth(DocumentOutlineColumn, _settings.NotesRightWidth, sideWidth);
        else
            SetFixedSideColumn(DocumentOutlineColumn, outlineWidth, SidebarMaximumWidth);
    }

    /// <summary>
    /// Non-finite or non-positive widths fall back to DefaultOutlineWidth, for every panel that
    /// calls this.
    /// </summary>
    private static double ValidPanelWidth(double preferred)
        => !double.IsFinite(preferred) || preferred <= 0 ? DefaultOutlineWidth : preferred;

    private static void SetFixedSideColumn(ColumnDefinition column, double width, double maximum)
    {
        // A zero width also gets a zero MinWidth, so a hidden panel's column can fully collapse.
        column.MinWidth = width > 0 ? SidebarMinimumWidth : 0;
        column.MaxWidth = maximum;
        column.Width = new GridLength(width);
    }

    /// <summary>
    /// Caps the notes column so the center column's MinWidth and the opposite panel still fit. For
    /// example, with a 1200 workspace, a 48 rail, two 5 splitters, a 400 center minimum and a 240
    /// opposite panel, the cap is 502, and a preferred 600 becomes 502. The width never drops below
    /// 96.
    /// </summary>
    private void SetNotesColumnWidth(ColumnDefinition column, double preferred, double oppositeWidth)
    {
        // The window's Content must be a Border, otherwise this cast throws. Its margins and
        // borders are subtracted to get the usable inner width.
        var shell = (Border)Content;
        var contentWidth = ActualWidth
            - shell.Margin.Left
            - shell.Margin.Right
            - shell.BorderThickness.Left
            - shell.BorderThickness.Right;
        var visibleWorkspaceWidth = Math.Min(WorkspaceGrid.ActualWidth, contentWidth);
        var maximum = visibleWorkspaceWidth
            - NavigationRailColumn.ActualWidth
            - SidebarSplitterColumn.Width.Value
            - NotesRightSplitterColumn.Width.Value
            - WorkspaceGrid.ColumnDefinitions[3].MinWidth
            - oppositeWidth;
        column.MinWidth = 96;
        // Before the workspace has been measured its width is 0, so no maximum is imposed.
        column.MaxWidth = visibleWorkspaceWidth > 0
            ? Math.Max(96, maximum)
            : double.PositiveInfinity;
        column.Width = new GridLength(Math.Clamp(
            ValidPanelWidth(preferred),
            96,
            column.MaxWidth));
    }

    /// <summary>
    /// A saved palette is used only if it is a defined enum member; anything else, including null,
    /// falls back to Neutral. Both the theme and the palette are written back to settings. When
    /// following the system theme, the toast names the resolved theme.
    /// </summary>
    private void ApplyTheme(ThemeVariant theme, bool showNotification = true)
    {
        var palette = _settings.ThemePalette is { } saved && Enum.IsDefined(saved)
            ? saved
            : ThemePalette.Neutral;
        _themeManager.Apply(theme, palette, this);
        _settings.Theme = theme;
        _settings.ThemePalette = palette;
        if (showNotification)
        {
            var description = theme == ThemeVariant.System
                ? $"{palette} theme · follows Windows ({_themeManager.Current})"
                : $"{palette} {theme} theme";
            ShowToast(description);
        }
    }

    private void SetThemePalette(ThemePalette palette)
    {
        _settings.ThemePalette = palette;
        // The current preference is reapplied, so a palette change keeps the same light, dark or
        // system choice.
        ApplyTheme(_themeManager.Preference);
    }

    /// <summary>
    /// Paired with ThemeManager_ThemeChanging through _themeChangeDepth. The finally block runs
    /// only after the awaited HTML or email refresh, so visual-change suppression stays on
    /// throughout. Only InvalidOperationException and TimeoutException are caught; other exceptions
    /// escape this async void handler.
    /// </summary>
    private async void ThemeManager_ThemeChanged(object? sender, ThemeVariant resolvedTheme)
    {
        try
        {
            UpdateThemeControls(resolvedTheme);
            UpdateEditorTheme();
            if (_activeDocumentSession is { } activeDocument
                && GetEditorState(activeDocument).Controller is HtmlDocumentEditorController htmlController)
            {
                try
                {
                    await htmlController.RefreshThemeAsync(CancellationToken.None);
                }
                catch (Exception ex) when (ex is InvalidOperationException or TimeoutException)
                {
                    ShowToast("HTML theme refresh paused · " + ex.Message);
                }
                // Returning after the HTML branch skips the email branch; both branches test the
                // same active session.
                return;
            }

            if (_activeDocumentSession is { } emailDocument
                && GetEditorState(emailDocument).Controller is EmailDocumentEditorController emailController)
            {
                try
                {
                    await emailController.RefreshThemeAsync(CancellationToken.None);
                }
                catch (Exception ex) when (ex is InvalidOperationException or TimeoutException)
                {
                    ShowToast("Email theme refresh paused · " + ex.Message);
                }
            }
        }
        finally
        {
            // The greater-than-zero check keeps a Changed event without a preceding Changing from
            // driving the depth negative. Only the outermost change restores the saved flag.
            if (_themeChangeDepth > 0
                && --_themeChangeDepth == 0)
            {
                _suppressVisualChanges = _suppressVisualChangesBeforeThemeChange;
            }
        }
    }

    private void ThemeManager_ThemeChanging(object? sender, ThemeVariant resolvedTheme)
    {
        // Only the first of nested Changing events saves the prior suppression state, so the
        // restore returns to the state before any theme change began.
        if (_themeChangeDepth++ == 0)
        {
            _suppressVisualChangesBeforeThemeChange = _suppressVisualChanges;
            _suppressVisualChanges = true;
        }
    }

    private void UpdateThemeControls(ThemeVariant resolvedTheme)
    {
        NeutralThemePaletteMenuItem.IsChecked = _themeManager.Palette == ThemePalette.Neutral;
        ClassicThemePaletteMenuItem.IsChecked = _themeManager.Palette == ThemePalette.Classic;
        SystemThemeMenuItem.IsChecked = _themeManager.Preference == ThemeVariant.System;
        LightThemeMenuItem.IsChecked = _themeManager.Preference == ThemeVariant.Light;
        DarkThemeMenuItem.IsChecked = _themeManager.Preference == ThemeVariant.Dark;

        // High Contrast overrides the palette and variant description entirely.
        var modeDescription = _themeManager.IsHighContrast
            ? "Windows High Contrast"
            : _themeManager.Preference == ThemeVariant.System
                ? $"{_themeManager.Palette} {resolvedTheme} · follows Windows"
                : $"{_themeManager.Palette} {resolvedTheme}";
        var (iconKey, actionDescription) = GetThemeTogglePresentation(resolvedTheme);
        ThemeButtonIcon.Template = (ControlTemplate)FindResource(iconKey);
        ThemeButton.ToolTip = $"{actionDescription} · current: {modeDescription}";
        AutomationProperties.SetName(ThemeButton, actionDescription);
        AutomationProperties.SetItemStatus(ThemeButton, modeDescription);
    }

    /// <summary>
    /// The icon and text describe the action, not the current state. Dark yields "switch to light",
    /// and every other value yields "switch to dark".
    /// </summary>
    internal static (string IconKey, string ActionDescription) GetThemeTogglePresentation(ThemeVariant resolvedTheme)
        => resolvedTheme switch
        {
            ThemeVariant.Dark => ("CalleVia.Icon.Theme.SwitchToLight", "Switch to light theme"),
            _ => ("CalleVia.Icon.Theme.SwitchToDark", "Switch to dark theme")
        };

    /// <summary>
    /// Each brush is replaced only when its resource resolves to a Brush; a missing resource keeps
    /// the previous one. The redraw repaints with the new brushes.
    /// </summary>
    private void UpdateEditorTheme()
    {
        if (TryFindResource("TextSelectionBrush") is Brush selection)
            Editor.TextArea.SelectionBrush = selection;
        if (TryFindResource("TextSelectionForegroundBrush") is Brush selectionForeground)
            Editor.TextArea.SelectionForeground = selectionForeground;
        if (TryFindResource("AccentMutedBrush") is Brush line)
            Editor.TextArea.TextView.CurrentLineBackground = line;
        if (TryFindResource("BorderBrush") is Brush border)
            Editor.TextArea.TextView.CurrentLineBorder = new Pen(border, 1);
        if (TryFindResource("TextMutedBrush") is Brush muted)
            Editor.TextArea.TextView.NonPrintableCharacterBrush = muted;
        Editor.TextArea.TextView.Redraw();
    }

    private void ToggleAutoSave()
    {
        // Unsupported formats leave the setting unchanged and only explain why.
        if (!ActiveFormatCapabilities.SupportsAutoSave)
        {
            ShowToast("Auto-save is off for this format; use Save when you want to publish its native file.");
            return;
        }
        _settings.AutoSave = !_settings.AutoSave;
        if (!_settings.AutoSave)
        {
            // Turning auto-save off stops the timer and drops the pending session. Turning it on
            // schedules the active session, which may be null.
            _autoSaveTimer.Stop();
            _autoSaveSession = null;
        }
        else
        {
            ScheduleAutoSave(_activeDocumentSession);
        }
        UpdateSaveStatus();
        ShowToast(_settings.AutoSave ? "Auto-save enabled" : "Auto-save disabled");
    }

    private void ToggleFocusMode()
    {
        // The flag flips first because ApplyAuxiliaryPanelVisibility reads it to hide or restore
        // the side panels.
        _isFocusMode = !_isFocusMode;
        if (_isFocusMode)
        {
            // The window state is saved before maximizing and restored on exit. Setting
            // CaptionHeight to 0 removes the drag area while the title bar is hidden.
            _windowStateBeforeFocus = WindowState;
            TitleBar.Visibility = Visibility.Collapsed;
            DocumentTabBar.Visibility = Visibility.Collapsed;
            Toolbar.Visibility = Visibility.Collapsed;
            StatusBar.Visibility = Visibility.Collapsed;
            TitleBarRow.Height = new GridLength(0);
            DocumentTabRow.Height = new GridLength(0);
            ToolbarRow.Height = new GridLength(0);
            StatusRow.Height = new GridLength(0);
            Chrome.CaptionHeight = 0;
            ApplyAuxiliaryPanelVisibility();
            this.WindowState = WindowState.Maximized;
            FocusActiveSurface();
            ShowToast("Focus mode · F11 to exit");
        }
        else
        {
            TitleBar.Visibility = Visibility.Visible;
            DocumentTabBar.Visibility = Visibility.Visible;
            Toolbar.Visibility = Visibility.Visible;
            StatusBar.Visibility = Visibility.Visible;
            // Row heights are restored from the Standard constants rather than from saved values.
            TitleBarRow.Height = new GridLength(StandardTitleBarHeight);
            DocumentTabRow.Height = new GridLength(StandardDocumentTabStripHeight);
            ToolbarRow.Height = new GridLength(StandardToolbarHeight);
            StatusRow.Height = new GridLength(StandardStatusBarHeight);
            Chrome.CaptionHeight = StandardCaptionHeight;
            ApplyAuxiliaryPanelVisibility();
            WindowState = _windowStateBeforeFocus;
            FocusActiveSurface();
        }
        RefreshFormattingToolbar();
    }

    private void LoadRecentFiles()
    {
        // Paths that no longer exist are dropped and duplicates are removed case-insensitively,
        // keeping the first occurrence. The cap applies after filtering, so missing files do not
        // use up slots.
        RecentFiles.Clear();
        foreach (var file in _settings.RecentFiles
                                      .Where(File.Exists)
                                      .Distinct(StringComparer.OrdinalIgnoreCase)
                                      .Take(MaximumRecentFiles))
        {
            RecentFiles.Add(file);
        }
        SyncRecentSettingsAndMenu();
    }

    /// <summary>
    /// The path is normalized to a full path, then any case-insensitive duplicate is moved to the
    /// front. When the list is already full, inserting makes it exceed MaximumRecentFiles by one,
    /// and the loop removes the last entry.
    /// </summary>
    private void AddRecentFile(string path)
    {
        var fullPath = Path.GetFullPath(path);
        var existing = RecentFiles.FirstOrDefault(item =>
            string.Equals(item, fullPath, StringComparison.OrdinalIgnoreCase));
        if (existing is not null) RecentFiles.Remove(existing);

        RecentFiles.Insert(0, fullPath);
        while (RecentFiles.Count > MaximumRecentFiles)
            RecentFiles.RemoveAt(RecentFiles.Count - 1);

        SyncRecentSettingsAndMenu();
    }
}
