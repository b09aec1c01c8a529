/*
 * Runs the main window's chrome and navigation: it restores and saves window placement, runs the
 * guarded close workflow, updates the caption buttons and the width-driven layout, handles
 * keyboard shortcuts, opens dropped files, toggles panels, applies paragraph styles and navigates
 * the outline. Closing is two-phase. MainWindow_Closing cancels the first request and starts
 * CloseWindowAsync, which sets _allowClose before calling Close again, so the second Closing event
 * passes through. Asynchronous actions run through ExecuteGuardedAsync, and most shortcut and
 * formatting paths check CanExecuteShellCommand first. Window bounds, recent files and the
 * workspace path round-trip through _settings via ApplyWindowSettings and SaveSettingsAsync.
 */
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using ICSharpCode.AvalonEdit.Document;
using CalleVia.Editor;
using CalleVia.Models;
using CalleVia.Pdf;
using CalleVia.Services;

namespace CalleVia;

public partial class MainWindow
{
    private void ApplyWindowSettings()
    {
        // The size is clamped between the window's minimum and the whole virtual screen, so a size
        // stored on a larger desktop cannot exceed the current one.
        Width = Math.Clamp(_settings.WindowWidth, MinWidth, SystemParameters.VirtualScreenWidth);
        Height = Math.Clamp(_settings.WindowHeight, MinHeight, SystemParameters.VirtualScreenHeight);

        // The position is restored only when both coordinates are finite and the top-left corner
        // stays near the desktop. With a virtual screen from 0 to 1920 wide, Left must lie between
        // -80 and 1840. Otherwise the window keeps its default startup location.
        if (double.IsFinite(_settings.WindowLeft) && double.IsFinite(_settings.WindowTop)
            && _settings.WindowLeft + 80 >= SystemParameters.VirtualScreenLeft
            && _settings.WindowLeft <= SystemParameters.VirtualScreenLeft + SystemParameters.VirtualScreenWidth - 80
            && _settings.WindowTop + 40 >= SystemParameters.VirtualScreenTop
            && _settings.WindowTop <= SystemParameters.VirtualScreenTop + SystemParameters.VirtualScreenHeight - 40)
        {
            // Manual placement is needed for the stored Left and Top to take effect instead of the
            // startup location.
            WindowStartupLocation = WindowStartupLocation.Manual;
            Left = _settings.WindowLeft;
            Top = _settings.WindowTop;
        }

        // Maximizing comes after the normal bounds are set, so restoring later returns to the
        // stored size and position.
        if (_settings.IsMaximized)
        {
            WindowState = WindowState.Maximized;
        }
    }

    private async Task SaveSettingsAsync()
    {
        // While maximized or minimized, RestoreBounds supplies the normal-state rectangle, which
        // is what ApplyWindowSettings expects to read back.
        var windowBounds = WindowState == WindowState.Normal
            ? new Rect(Left, Top, Width, Height)
            : RestoreBounds;

        _settings.WindowLeft = windowBounds.Left;
        _settings.WindowTop = windowBounds.Top;
        _settings.WindowWidth = windowBounds.Width;
        _settings.WindowHeight = windowBounds.Height;
        // While focus mode is on, the recorded pre-focus state is saved rather than the current
        // WindowState.
        _settings.IsMaximized = _isFocusMode
            ? _windowStateBeforeFocus == WindowState.Maximized
            : WindowState == WindowState.Maximized;
        // ToList stores a separate copy, so later changes to RecentFiles do not change the saved
        // settings object.
        _settings.RecentFiles = RecentFiles.ToList();
        _settings.LastWorkspacePath = _workspacePath;

        await _settingsService.SaveAsync(_settings);
    }

    /// <summary>
    /// The first close request is always cancelled and handed to CloseWindowAsync. That workflow
    /// sets _allowClose and calls Close again once every document is resolved, and the early return
    /// lets that second request through.
    /// </summary>
    private void MainWindow_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        if (_allowClose) return;

        e.Cancel = true;
        // While a save, a document transition, a close workflow or any of the three modal prompts
        // is pending, further close requests are swallowed. This keeps two close workflows from
        // running at once and keeps a close from starting during a prompt.
        if (_closeWorkflowRunning || _isSaving || _isSavePreparing || _isDocumentTransitioning
            || _unsavedCompletion is not null || _conflictCompletion is not null || _wordSaveRiskCompletion is not null)
        {
            return;
        }

        // The flag is set before the workflow starts, so a Close that arrives straight away is
        // already ignored. Requerying lets command availability be re-evaluated with the flag set.
        _closeWorkflowRunning = true;
        CommandManager.InvalidateRequerySuggested();
        _ = ExecuteGuardedAsync(CloseWindowAsync);
    }

    private async Task CloseWindowAsync()
    {
        // The read-only flag, the active session and each surface's enabled state are captured
        // before input is disabled, so the finally block can restore them if the close is
        // abandoned.
        var wasReadOnly = Editor.IsReadOnly;
        var originallyActive = _activeDocumentSession;
        var surfaceEnabledStates = _documentEditorStates.ToDictionary(
            pair => pair.Key,
            pair => pair.Value.Controller.Surface.IsEnabled);
        // Window close must be a real input barrier. This workflow performs
        // asynchronous save/discard work, during which the user could
        // otherwise mutate another document.
        foreach (var state in _documentEditorStates.Values)
        {
            state.Controller.Surface.IsEnabled = false;
        }
        try
        {
            // The current editor must finish its pending work before any document is switched or
            // prompted. A false result aborts the close.
            if (!await PrepareActiveEditorForTransitionAsync("closing CalleVia"))
            {
                return;
            }

            // The sessions that need attention are those with unsaved work, a text view to
            // protect, parked formats to review or unfiled reference notes. ToArray fixes the
            // list, so the loop is unaffected if sessions change while prompts are awaited.
            foreach (var session in DocumentSessions
                .Where(document => document.IsDirty || HasTextViewToProtect(document) || ParkedFormatsNeedReview(document) || _referenceNotes.HasUnfiledNotes(document))
                .ToArray())
            {
                // Snapshot preparation below runs only for a session that was already active. A
                // session this loop just activated skips it.
                var activatedPreviouslyInactiveSession = !ReferenceEquals(session, _activeDocumentSession);
                if (!ReferenceEquals(session, _activeDocumentSession))
                {
                    if (!await PrepareActiveEditorForTransitionAsync("closing CalleVia"))
                    {
                        return;
                    }

                    // Activation makes this session the active one, so the confirmation prompt
                    // below acts on it.
                    ActivateDocumentSession(session, captureCurrent: false, queueRefresh: true);
                }

                if (!activatedPreviouslyInactiveSession
                    && !await PrepareDocumentEditorForSnapshotAsync(session, "closing CalleVia"))
                {
                    return;
                }

                // A cancelled confirmation ends the whole close, and the remaining sessions are
                // not prompted.
                if (!await ConfirmDocumentChangeAsync("closing CalleVia"))
                {
                    // A cancelled close leaves the app running. Restore the
                    // document the user was working in.
                    if (originallyActive is not null && DocumentSessions.Contains(originallyActive)
                        && await PrepareActiveEditorForTransitionAsync("returning to the document"))
                    {
                        ActivateDocumentSession(originallyActive, captureCurrent: false, queueRefresh: true);
                    }

                    return;
                }
            }

            // Reference notes are written only after every prompt is resolved. If writing fails,
            // the close stops and the finally block restores input.
            if (!FlushReferenceNotes())
            {
                return;
            }

            // From here the close is committed. Every editor becomes read-only, so nothing can
            // change during the final asynchronous saves and disposal.
            Editor.IsReadOnly = true;
            foreach (var state in _documentEditorStates.Values)
            {
                switch (state.Controller)
                {
                    case TextDocumentEditorController textController:
                        textController.VisualEditor.IsReadOnly = true;
                        break;

                    case WordDocumentEditorController wordController:
                        wordController.VisualEditor.IsReadOnly = true;
                        break;
                }
            }
            // Settings are saved before parked formats and PDF resources are disposed.
            await SaveSettingsAsync();
            foreach (var session in DocumentSessions)
            {
                await DisposeParkedFormatsAsync(session);
            }
            await DisposePdfResourcesAsync();
            // Setting _allowClose just before Close lets MainWindow_Closing pass this request and
            // tells the finally block not to restore input.
            _allowClose = true;
            Close();
        }
        finally
        {
            // Any early return or exception leaves _allowClose false. The read-only flags, the
            // surfaces' enabled states and the close guard are then restored, so the app keeps
            // working.
            if (!_allowClose)
            {
                Editor.IsReadOnly = wasReadOnly;
                foreach (var (sessionId, state) in _documentEditorStates)
                {
                    // A surface created after the capture has no stored state and is re-enabled.
                    state.Controller.Surface.IsEnabled = surfaceEnabledStates.GetValueOrDefault(sessionId, true);
                    // Each visual editor's read-only flag comes from its session. A session that
                    // is no longer in DocumentSessions gives false.
                    var sessionReadOnly = DocumentSessions
                        .FirstOrDefault(document => document.Id == sessionId)?.IsReadOnly == true;

                    switch (state.Controller)
                    {
                        case TextDocumentEditorController textController:
                            textController.VisualEditor.IsReadOnly = sessionReadOnly;
                            break;

                        case WordDocumentEditorController wordController:
                            wordController.VisualEditor.IsReadOnly = sessionReadOnly;
                            break;
                    }
                }

                _closeWorkflowRunning = false;
                CommandManager.InvalidateRequerySuggested();
            }
        }
    }
    private void MainWindow_SizeChanged(object sender, SizeChangedEventArgs e)
        => UpdateResponsiveLayout();

    private void MainWindow_StateChanged(object? sender, EventArgs e)
        => UpdateCaptionButtonState();

    private void MinimizeButton_Click(object sender, RoutedEventArgs e)
        => SystemCommands.MinimizeWindow(this);

    private void MaximizeRestoreButton_Click(object sender, RoutedEventArgs e)
    {
        if (WindowState == WindowState.Maximized)
        {
            SystemCommands.RestoreWindow(this);
        }
        else
        {
            SystemCommands.MaximizeWindow(this);
        }
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
        => Close();

    private void UpdateCaptionButtonState()
    {
        // Returns early while MaximizeRestoreButton is null, so a state change before the named
        // elements exist does nothing.
        if (MaximizeRestoreButton is null)
        {
            return;
        }

        var maximized = WindowState == WindowState.Maximized;
        MaximizeGlyph.Visibility = maximized ? Visibility.Collapsed : Visibility.Visible;
        RestoreGlyph.Visibility = maximized ? Visibility.Visible : Visibility.Collapsed;
        // The tooltip and the automation name describe what the button will do next. When the
        // window is maximized, assistive tools read "Restore window".
        var action = maximized ? "Restore" : "Maximize";
        MaximizeRestoreButton.ToolTip = action;
        AutomationProperties.SetName(MaximizeRestoreButton, $"{action} window");
    }

    private void UpdateResponsiveLayout()
    {
        // Fields drop out one by one as the window narrows: reading time below 1120 px, caret
        // below 1030, history labels below 1020, encoding below 950 and workspace status below
        // 920. At 1000 px, for example, reading time, caret and history labels are hidden, while
        // workspace status and, for text, HTML or email documents, the encoding remain.
        var wideEnoughForHistoryLabels = ActualWidth >= 1020;
        HistorySeparator.Visibility = wideEnoughForHistoryLabels ? Visibility.Visible : Visibility.Collapsed;
        HistoryActions.Visibility = wideEnoughForHistoryLabels ? Visibility.Visible : Visibility.Collapsed;

        var wordFormatting = IsActiveWordDocument;
        RefreshFormattingToolbar();
        WordInlineFormatActions.Visibility = Visibility.Visible;
        WordListFormatActions.Visibility = Visibility.Visible;
        WordStyleFormatActions.Visibility = Visibility.Visible;
        WordAlignmentFormatActions.Visibility = Visibility.Visible;

        if (wordFormatting)
        {
            ScheduleWordFormattingRefresh();
        }
        UpdateHistoryButtons();

        SetStatusFieldVisibility(ReadingTimeSeparator, ReadingTimeText, ActualWidth >= 1120);
        SetStatusFieldVisibility(CaretSeparator, CaretText, ActualWidth >= 1030);
        // The encoding is shown only for text, HTML and email documents. Both branches use the
        // same 950 px threshold.
        SetStatusFieldVisibility(EncodingSeparator, EncodingText,
            ((IsActiveTextDocument || IsActiveHtmlDocument) && ActualWidth >= 950)
            || (IsActiveEmailDocument && ActualWidth >= 950));
        SetStatusFieldVisibility(WorkspaceStatusSeparator, WorkspaceStatusText, ActualWidth >= 920);
        UpdateSourceAccessStatusVisibility();
        ApplyAuxiliaryPanelVisibility();
    }

    private void FormatMenu_SubmenuOpened(object sender, RoutedEventArgs e)
    {
        if (!IsActiveWordDocument)
        {
            return;
        }
        // Opening the Format menu stops the pending timed refresh and refreshes the Word
        // formatting state at once, so the menu shows the current state when it appears.
        _wordFormattingRefreshTimer.Stop();
        RefreshWordFormattingState(true);
    }

    private static void SetStatusFieldVisibility(
        UIElement separator,
        UIElement field,
        bool isVisible)
    {
        var visibility = isVisible ? Visibility.Visible : Visibility.Collapsed;
        separator.Visibility = visibility;
        field.Visibility = visibility;
    }

    private void MainWindow_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // This handler runs during preview tunnelling, before the focused editor sees the key. It
        // tries handlers in priority order: Ctrl+H replace, undo and redo routing, zoom, F3 find
        // navigation, and finally Escape. Each branch that handles the key returns, so no later
        // handler sees it.
        if (e.Key == Key.H
            && Keyboard.Modifiers == ModifierKeys.Control
            && CanExecuteShellCommand())
        {
            OpenDocumentReplace();
            e.Handled = true;
            return;
        }

        if (TryHandleVisualReplacementHistoryShortcut(e))
        {
            return;
        }

        if (TryHandleTextZoomShortcut(e))
        {
            return;
        }

        // F3 navigates results only while the find bar is open. Otherwise the key goes on to the
        // focused control.
        if (IsDocumentFindOpen
            && e.Key == Key.F3
            && TryGetDocumentFindDirection(e.Key, Keyboard.Modifiers, out var findDirection))
        {
            _ = ExecuteGuardedAsync(() => NavigateRelativeDocumentFindResultAsync(findDirection));
            e.Handled = true;
            return;
        }

        // Escape closes only the topmost item, in this order: the Word save-risk prompt, the
        // conflict prompt, the unsaved-changes prompt, the palette, the About panel, the find bar,
        // then focus mode. When none is open, the key stays unhandled.
        if (e.Key != Key.Escape)
        {
            return;
        }

        if (WordSaveRiskOverlay.Visibility == Visibility.Visible)
        {
            // Escape cancels rather than choosing one of the save options.
            _wordSaveRiskCompletion?.TrySetResult(WordSaveRiskChoice.Cancel);
        }
        else if (ConflictOverlay.Visibility == Visibility.Visible)
        {
            // Escape maps to the least destructive action.
            _conflictCompletion?.TrySetResult(ConflictChoice.Cancel);
        }
        else if (UnsavedOverlay.Visibility == Visibility.Visible)
        {
            // Cancel is the least destructive choice.
            _unsavedCompletion?.TrySetResult(UnsavedChoice.Cancel);
        }
        else if (PaletteOverlay.Visibility == Visibility.Visible)
        {
            ClosePalette();
        }
        else if (AboutOverlay.Visibility == Visibility.Visible)
        {
            CloseAbout();
        }
        else if (IsDocumentFindOpen)
        {
            CloseDocumentFind(beginEditing: true);
        }
        else if (_isFocusMode)
        {
            ToggleFocusMode();
        }
        else
        {
            return;
        }

        e.Handled = true;
    }

    private bool TryHandleVisualReplacementHistoryShortcut(KeyEventArgs e)
    {
        // Decides who handles Ctrl+Z and Ctrl+Y in Visual mode: the native PDF editor, then the
        // HTML controller, then the Word editor, then the rich text box, and finally the visual
        // replacement history. Notes editing, other modes and other modifiers keep their normal
        // handling. A false result leaves the key to the focused control.
        if (NotesOwnEditCommands
            || _editorMode != EditorMode.Visual
            || Keyboard.Modifiers != ModifierKeys.Control)
        {
            return false;
        }

        var isUndo = e.Key == Key.Z;
        var isRedo = e.Key == Key.Y;
        if (!isUndo && !isRedo)
        {
            return false;
        }

        // Consume the shortcut while shell commands are unavailable, e.g.
        // during an in-progress save.
        if (!CanExecuteShellCommand())
        {
            e.Handled = true;
            return true;
        }

        if (ActivePdfEditor is { } nativePdfEditor)
        {
            // The PDF editor keeps its own edit history.
            var handled = isUndo ? nativePdfEditor.Undo() : nativePdfEditor.Redo();
            if (handled)
            {
                e.Handled = true;
            }
            return handled;
        }

        // HTML documents keep their own history. An unhandled result falls through to the focused
        // control.
        if (_activeDocumentSession is { } activeDocument
            && GetEditorState(activeDocument).Controller is HtmlDocumentEditorController htmlController)
        {
            var handled = isUndo ? htmlController.Undo() : htmlController.Redo();
            if (handled)
            {
                e.Handled = true;
            }
            return handled;
        }

        // Word documents keep their own undo stack, so never route the
        // keyboard path to the visual replacement history.
        if (IsActiveWordDocument)
        {
            return false;
        }

        // Let the rich text box handle the shortcut when it has its own
        // undo or redo available.
        if ((isUndo && VisualEditor.CanUndo)
            || (isRedo && VisualEditor.CanRedo))
        {
            return false;
        }

        // This is reached only when the rich text box has nothing to undo or redo. The Markdown
        // snapshots recorded by ApplySemanticBlockFormat are therefore replayed once the box's own
        // history is used up.
        var handledMarkdownHistoryShortcut = isUndo ? UndoVisualReplacement() : RedoVisualReplacement();
        if (handledMarkdownHistoryShortcut)
        {
            e.Handled = true;
        }

        return handledMarkdownHistoryShortcut;
    }

    private bool TryHandleTextZoomShortcut(KeyEventArgs e)
    {
        // Any zoom chord is consumed, even when nothing changes. A native zoom controller takes
        // priority. Otherwise text documents step _textZoomPercent within TextZoom's limits, and
        // other document types ignore the key.
        var modifiers = Keyboard.Modifiers;
        var ctrl = modifiers == ModifierKeys.Control;
        // Zoom in accepts Ctrl+Plus, Ctrl+Shift+Plus and the numeric keypad Add key.
        var zoomIn = (e.Key == Key.OemPlus && (ctrl || modifiers == (ModifierKeys.Control | ModifierKeys.Shift)))
            || (e.Key == Key.Add && ctrl);
        var zoomOut = (e.Key == Key.OemMinus && ctrl) || (e.Key == Key.Subtract && ctrl);
        var zoomReset = (e.Key == Key.D0 && ctrl) || (e.Key == Key.NumPad0 && ctrl);

        if (!zoomIn && !zoomOut && !zoomReset)
        {
            return false;
        }

        // The key is marked handled before the availability check, so zoom keys are swallowed
        // during saves as well.
        e.Handled = true;
        if (!CanExecuteShellCommand())
        {
            return true;
        }

        if (ActiveZoomController is { } zoomController)
        {
            if (zoomIn)
            {
                zoomController.ZoomIn();
            }
            else if (zoomOut)
            {
                zoomController.ZoomOut();
            }
            else
            {
                zoomController.ResetZoom();
            }
            // The zoom chrome is updated after every controller call, so the display follows the
            // controller's own zoom value.
            UpdateNativeZoomChrome(zoomController);
        }
        else if (IsActiveTextDocument && zoomIn && _textZoomPercent < TextZoom.MaximumPercent)
        {
            SetTextZoom(TextZoom.Increase(_textZoomPercent), true, true);
        }
        else if (IsActiveTextDocument && zoomOut && _textZoomPercent > TextZoom.MinimumPercent)
        {
            SetTextZoom(TextZoom.Decrease(_textZoomPercent), true, true);
        }
        else if (IsActiveTextDocument && zoomReset)
        {
            SetTextZoom(TextZoom.DefaultPercent, true, true);
        }

        return true;
    }

    private void Window_DragOver(object sender, DragEventArgs e)
    {
        // When the data carries no file-drop list, the event stays unhandled. A list with no
        // openable file shows the no-drop effect.
        if (!TryGetOpenableDropPaths(e.Data, out var supportedPaths))
        {
            return;
        }

        e.Effects = supportedPaths.Length > 0 ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    private async void Window_Drop(object sender, DragEventArgs e)
    {
        if (!TryGetOpenableDropPaths(e.Data, out var supportedPaths))
        {
            return;
        }

        e.Handled = true;
        e.Effects = supportedPaths.Length > 0 ? DragDropEffects.Copy : DragDropEffects.None;
        if (supportedPaths.Length == 0)
        {
            ShowToast("Drop a supported document to open it.");
            return;
        }

        // Files open in drop order, and each open is awaited before the next one starts.
        foreach (var path in supportedPaths)
        {
            await ExecuteGuardedAsync(() => OpenPathAsync(path));
        }
    }

    internal static bool TryGetOpenableDropPaths(
        IDataObject data,
        [NotNullWhen(true)] out string[]? openablePaths)
    {
        ArgumentNullException.ThrowIfNull(data);

        // Returns false only when there is no file-drop list. A list with nothing openable returns
        // true with an empty array, which callers treat as an unsupported drop.
        if (!data.GetDataPresent(DataFormats.FileDrop)
            || data.GetData(DataFormats.FileDrop) is not string[] droppedPaths)
        {
            openablePaths = [];
            return false;
        }

        // Only existing files in a supported format are kept. They are made absolute and
        // deduplicated without regard to case, so dropping C:\a.md and c:\A.MD opens one document.
        openablePaths = droppedPaths
            .Where(path => File.Exists(path) && DocumentFormatRegistry.IsSupportedPath(path))
            .Select(Path.GetFullPath)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        return true;
    }

    private async void WriteModeButton_Click(object sender, RoutedEventArgs e)
        => await ExecuteGuardedAsync(() => SetModeTask(EditorMode.Write));

    private async void VisualModeButton_Click(object sender, RoutedEventArgs e)
        => await ExecuteGuardedAsync(() => SetModeTask(EditorMode.Visual));

    private void NeutralThemePaletteMenuItem_Click(object sender, RoutedEventArgs e)
        => SetThemePalette(ThemePalette.Neutral);

    private void ClassicThemePaletteMenuItem_Click(object sender, RoutedEventArgs e)
        => SetThemePalette(ThemePalette.Classic);

    private void SystemThemeMenuItem_Click(object sender, RoutedEventArgs e)
        => ApplyTheme(ThemeVariant.System, showNotification: true);

    private void LightThemeMenuItem_Click(object sender, RoutedEventArgs e)
        => ApplyTheme(ThemeVariant.Light, showNotification: true);

    private void DarkThemeMenuItem_Click(object sender, RoutedEventArgs e)
        => ApplyTheme(ThemeVariant.Dark, showNotification: true);

    /// <summary>
    /// Both panel buttons toggle the requested state rather than the current visibility.
    /// </summary>
    private void FilesTabButton_Click(object sender, RoutedEventArgs e)
        => SetSidebar(!_isSidebarRequested, persist: true);

    private void OutlineTabButton_Click(object sender, RoutedEventArgs e)
        => SetOutlinePanel(!_isOutlinePanelRequested, persist: true);

    private void CloseDocumentOutlineButton_Click(object sender, RoutedEventArgs e)
        => SetOutlinePanel(false, persist: true);

    private async void HeadingMenuItem_Click(object sender, RoutedEventArgs e)
    {
        // Each heading menu item carries its level as a string Tag. An item without a numeric tag
        // is ignored.
        if (sender is not MenuItem { Tag: string value }
            || !int.TryParse(value, out var level))
        {
            return;
        }

        await ExecuteGuardedAsync(() => ApplyParagraphStyleAsync(level));
    }

    private Task ApplyParagraphStyleAsync(int level)
    {
        // Applies level 0, a normal paragraph, through heading level 6. Read-only documents, Read
        // mode, PDF documents and notes editing are ignored. Word documents map the level to a
        // Word formatting operation. Markdown uses block formatting in the visual editor in Visual
        // mode, or the text editor's heading command otherwise.
        if (!CanExecuteShellCommand()
            || NotesOwnEditCommands
            || _activeDocumentSession is not { IsReadOnly: false } document
            || _editorMode == EditorMode.Read
            || IsActivePdfDocument)
        {
            return Task.CompletedTask;
        }

        if (IsActiveWordDocument)
        {
            // On the Word path a level outside 0 to 6 throws, while the Markdown path below
            // returns without doing anything.
            WordFormattingOperation operation = level switch
            {
                0 => WordFormattingOperation.Normal,
                1 => WordFormattingOperation.Heading1,
                2 => WordFormattingOperation.Heading2,
                3 => WordFormattingOperation.Heading3,
                4 => WordFormattingOperation.Heading4,
                5 => WordFormattingOperation.Heading5,
                6 => WordFormattingOperation.Heading6,
                _ => throw new ArgumentOutOfRangeException(nameof(level)),
            };
            return ApplyWordFormattingAsync(operation);
        }

        if (!CanExecuteShellCommand() || !CanUseMarkdownFormatting())
        {
            return Task.CompletedTask;
        }
        if (level is < 0 or > 6)
        {
            return Task.CompletedTask;
        }

        if (_editorMode == EditorMode.Visual)
        {
            ApplySemanticBlockFormat(() => MarkdownSelectionFormatting.ApplyParagraphStyle(VisualEditor, level));
            VisualEditor.Focus();
        }
        else
        {
            EnsureEditorVisible();
            // SetHeading returns false when the caret is not in a paragraph or heading it can
            // change, and the user is told so with a toast.
            if (!FormattingService.SetHeading(Editor, level))
            {
                ShowToast("Select text in an editable Markdown paragraph or heading.");
            }
        }

        ScheduleWordFormattingRefresh();
        CommandManager.InvalidateRequerySuggested();
        return Task.CompletedTask;
    }

    private void ApplySemanticBlockFormat(Action apply)
    {
        // Treats a visual block change in Markdown terms. The Markdown before and after is
        // compared, and an unchanged result leaves the history and dirty state untouched.
        var snapshot = GetCurrentMarkdown();
        apply();

        var formattedMarkdown = GetCurrentMarkdown();
        if (string.Equals(snapshot, formattedMarkdown, StringComparison.Ordinal))
        {
            return;
        }

        var visualHistoryBoundary = VisualEditor;
        // Switching IsUndoEnabled off and back on clears the rich text box's own undo stack.
        // Ctrl+Z then falls through to the replacement history and restores the whole snapshot,
        // instead of undoing part of the block change.
        if (visualHistoryBoundary.IsUndoEnabled)
        {
            visualHistoryBoundary.IsUndoEnabled = false;
            visualHistoryBoundary.IsUndoEnabled = true;
        }
        _visualReplacementHistory.RecordReplacement(snapshot);

        // The dirty flag comes from comparing with the last saved text, so formatting that returns
        // the document to its saved content clears it.
        SetDirty(!string.Equals(formattedMarkdown, _lastSavedText, StringComparison.Ordinal), false);
        ScheduleDocumentRefresh();
        CommandManager.InvalidateRequerySuggested();
    }

    private async void WorkspaceTree_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Only files open. Double-clicking a directory leaves the event unhandled.
        if (WorkspaceTree.SelectedItem is WorkspaceNode { IsDirectory: false } node)
        {
            e.Handled = true;
            await ExecuteGuardedAsync(() => OpenPathAsync(node.FullPath));
        }
    }

    private async void WorkspaceTree_KeyDown(object sender, KeyEventArgs e)
    {
        if (!TryResolveWorkspaceActivation(e.Key, WorkspaceTree.SelectedItem, out var path))
        {
            return;
        }

        e.Handled = true;
        await ExecuteGuardedAsync(() => OpenPathAsync(path));
    }

    private async void RecentFilesList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (RecentFilesList.SelectedItem is string path)
        {
            e.Handled = true;
            await ExecuteGuardedAsync(() => OpenPathAsync(path));
        }
    }

    private async void RecentFilesList_KeyDown(object sender, KeyEventArgs e)
    {
        if (!TryResolveRecentActivation(e.Key, RecentFilesList.SelectedItem, out var path))
        {
            return;
        }

        e.Handled = true;
        await ExecuteGuardedAsync(() => OpenPathAsync(path));
    }

    private void OutlineList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (NavigateToSelectedOutline())
        {
            e.Handled = true;
        }
    }

    private void OutlineList_KeyDown(object sender, KeyEventArgs e)
    {
        if (!TryResolveOutlineActivation(e.Key, OutlineList.SelectedItem, out var item))
        {
            return;
        }
        // Handled reflects whether the navigation succeeded.
        e.Handled = NavigateToOutline(item);
    }

    private bool NavigateToSelectedOutline()
        => OutlineList.SelectedItem is DocumentOutlineItem item && NavigateToOutline(item);

    private bool NavigateToOutline(DocumentOutlineItem item)
    {
        if (_editorMode == EditorMode.Visual)
        {
            return NavigateToVisualOutline(item);
        }

        // An empty line count returns early, because Math.Clamp throws when the minimum of 1
        // exceeds the maximum.
        if (Editor.Document.LineCount == 0)
        {
            return false;
        }

        EnsureEditorVisible();
        var lineNumber = Math.Clamp(item.LineNumber, 1, Editor.Document.LineCount);
        var line = Editor.Document.GetLineByNumber(lineNumber);
        Editor.CaretOffset = line.Offset;
        Editor.ScrollToLine(lineNumber);
        Editor.Focus();
        return true;
    }

    private bool NavigateToVisualOutline(DocumentOutlineItem item)
    {
        // The item is resolved against the FlowDocument using the whole outline list. The method
        // returns false when no position matches.
        if (!VisualOutlineNavigation.TryFindTarget(
            VisualEditor.Document,
            OutlineItems,
            item,
            out var target))
        {
            return false;
        }

        VisualEditor.CaretPosition = target;
        // Paragraph is null when the target is not inside a paragraph, and in that case no
        // scrolling happens.
        target.Paragraph?.BringIntoView();
        VisualEditor.Focus();
        return true;
    }

    internal static bool IsActivationKey(Key key)
        => key is Key.Enter or Key.Space;
}
