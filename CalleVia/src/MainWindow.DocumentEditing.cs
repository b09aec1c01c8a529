/*
 * Loads text into the source and visual editors, tracks edits, and drives the formatting commands,
 * clipboard handling and refresh timers of the visual editor. SetDocumentContent resets the
 * editors with change events muted. It records the saved baseline and encoding in window fields,
 * then copies the same state into the active session and its text controller. Every accepted edit,
 * in either editor, calls AdvanceDocumentGeneration and marks the document dirty. It then restarts
 * the debounced refresh timer, which may also schedule an autosave. Visual pastes are deferred
 * through the dispatcher, and they are dropped if the generation or the visual document changed
 * before they run. Word formatting state is read through one query batch per refresh and pushed to
 * the menus, the toolbar toggles and the automation properties.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Threading;
using CalleVia.Editor;
using CalleVia.Models;
using CalleVia.Services;

namespace CalleVia;

public partial class MainWindow
{
    /// <summary>
    /// Replaces the whole document with freshly loaded text and resets all per-document state:
    /// undo, caret, scroll, saved baseline, encoding, generation and session mode. Format defaults
    /// to Markdown when not given.
    /// </summary>
    private void SetDocumentContent(
        string text,
        string displayName,
        string path,
        DateTime? lastWriteTimeUtc,
        string encodingName,
        int encodingCodePage,
        bool hasByteOrderMark,
        Models.DocumentFormat format = Models.DocumentFormat.Markdown)
    {
        // Both timers are stopped so that a preview or autosave scheduled for the previous content
        // cannot fire while the new text is being installed.
        _previewTimer.Stop();
        _autoSaveTimer.Stop();
        // While this flag is set, Editor_TextChanged returns early, so the assignment below does
        // not mark the document dirty or advance the generation. The finally block restores the
        // flag even if the load throws.
        _suppressEditorChanges = true;
        try
        {
            Editor.Text = text;
            // Clearing the undo stack keeps the user from undoing back into the previous
            // document's text.
            Editor.Document.UndoStack.ClearAll();
            Editor.CaretOffset = 0;
            Editor.ScrollToHome();
        }
        finally
        {
            _suppressEditorChanges = false;
        }

        _visualMarkdown = text;
        // Relative resources resolve against the file's own folder. An unsaved document, whose
        // path is null or blank, falls back to the workspace path.
        FlowDocument projection = CreateTextProjection(
            format,
            text,
            !string.IsNullOrWhiteSpace(path) ? Path.GetDirectoryName(path) : _workspacePath);
        LoadVisualDocument(text, projection);
        // The replacement history holds markdown snapshots of the previous document, so those
        // snapshots cannot be replayed against the new one.
        _visualReplacementHistory.Clear();
        // A blank path is stored as null. ScheduleDocumentRefresh then sees no file and never
        // schedules autosave for it.
        _currentPath = string.IsNullOrWhiteSpace(path) ? null : DocumentSessionManager.NormalizePath(path);
        _displayName = displayName;
        _lastWriteTimeUtc = lastWriteTimeUtc;
        // This is the clean baseline: ApplyVisualPaste compares pasted text against it to decide
        // whether the document is still dirty.
        _lastSavedText = text;
        _encodingCodePage = encodingCodePage;
        _hasByteOrderMark = hasByteOrderMark;
        // Bumping the generation makes any paste deferred before this load fail the generation
        // check in ApplyVisualPaste.
        AdvanceDocumentGeneration();

        // The session is rewritten field by field to match the loaded text. It is opened editable
        // at full fidelity, with no warnings, and in Visual mode.
        if (_activeDocumentSession != null)
        {
            DocumentSession session = _activeDocumentSession;
            DocumentSessionEditorState state = GetEditorState(session);
            session.Path = _currentPath;
            session.DisplayName = displayName;
            session.Format = format;
            session.IsReadOnly = false;
            session.CompatibilityLevel = DocumentCompatibilityLevel.FullFidelity;
            session.CompatibilityWarnings = Array.Empty<string>();
            session.Markdown = text;
            session.LastSavedText = text;
            session.LastWriteTimeUtc = lastWriteTimeUtc;
            session.EncodingName = encodingName;
            session.EncodingCodePage = encodingCodePage;
            session.HasByteOrderMark = hasByteOrderMark;
            session.Generation = _documentGeneration;
            session.Mode = EditorMode.Visual;

            // The controller is marked as holding a clean visual document equal to the text, with
            // the source caret and scroll offsets back at the top.
            TextDocumentEditorController controller = state.RequireText();
            controller.VisualDocumentLoaded = true;
            controller.VisualHasChanges = false;
            controller.VisualMarkdown = text;
            controller.SourceCaretOffset = 0;
            controller.SourceHorizontalOffset = 0d;
            controller.SourceVerticalOffset = 0d;
            controller.SynchronizeDirty(false);
            // The format definition is accepted before the content, so the content is taken in
            // under the definition for this format.
            controller.TypedWorkspace.AcceptDefinition(DocumentFormatRegistry.Get(format));
            controller.TypedWorkspace.AcceptContent(text, _currentPath, lastWriteTimeUtc, encodingName, encodingCodePage, hasByteOrderMark);
            UpdateDocumentFormatUi(session);
        }

        EncodingText.Text = FormatEncodingName(encodingCodePage, hasByteOrderMark, encodingName);
        // With the dirty flag cleared and Visual mode set, the refresh is queued with no delay so
        // the new document shows at once.
        SetDirty(false, true);
        SetMode(EditorMode.Visual, false);
        QueueImmediateDocumentRefresh();
        UpdateCaretStatus();
    }

    /// <summary>
    /// Known code pages map to fixed names. Any other code page uses the upper-cased encoding name,
    /// or "CP n" when no name is given. For example, 65001 with a BOM gives "UTF-8 · BOM", and 1252
    /// named "windows-1252" without a BOM gives "WINDOWS-1252".
    /// </summary>
    private static string FormatEncodingName(int codePage, bool hasByteOrderMark, string encodingName = null)
    {
        string name = codePage switch
        {
            65001 => "UTF-8",
            1200 => "UTF-16 LE",
            1201 => "UTF-16 BE",
            12000 => "UTF-32 LE",
            12001 => "UTF-32 BE",
            _ => string.IsNullOrWhiteSpace(encodingName) ? $"CP {codePage}" : encodingName.ToUpperInvariant()
        };

        if (!hasByteOrderMark)
        {
            return name;
        }

        return name + " · BOM";
    }

    /// <summary>
    /// The generation is a counter that only grows and marks each distinct document state. The
    /// checked addition throws OverflowException at long.MaxValue rather than wrapping back to a
    /// value a stale deferred paste could match. Any pending typing response is cancelled first,
    /// because it belongs to the old state.
    /// </summary>
    private long AdvanceDocumentGeneration()
    {
        CancelTypingResponse();
        long generation = checked(_documentGeneration + 1L);
        _documentGeneration = generation;
        if (_activeDocumentSession != null)
        {
            _activeDocumentSession.Generation = generation;
        }

        return generation;
    }

    /// <summary>
    /// A source edit makes the visual document stale. Clearing the loaded flag makes
    /// VisualEditor_TextChanged ignore visual changes until the visual document is rebuilt. The
    /// replacement history is cleared because its snapshots no longer line up with the text.
    /// </summary>
    private void Editor_TextChanged(object sender, EventArgs e)
    {
        if (_suppressEditorChanges)
        {
            return;
        }

        AdvanceDocumentGeneration();
        _visualDocumentLoaded = false;
        _visualHasChanges = false;
        _visualReplacementHistory.Clear();
        SetDirty(true, false);
        ScheduleDocumentRefresh();
        UpdateHistoryButtons();
    }

    private void VisualEditor_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Events from a rich editor that is not the active one, and programmatic changes made
        // while _suppressVisualChanges is set, are ignored.
        if (sender != (object)ActiveRichTextEditor || _suppressVisualChanges)
        {
            return;
        }

        if (IsActiveWordDocument)
        {
            // A null session makes this comparison false, so a Word document with no session, or a
            // read-only one, only refreshes formatting state and is never marked dirty.
            if (_activeDocumentSession?.IsReadOnly == false)
            {
                AdvanceDocumentGeneration();
                SetDirty(true, false);
                ScheduleDocumentRefresh();
                UpdateHistoryButtons();
            }

            ScheduleWordFormattingRefresh();
            return;
        }

        // Markdown edits count only after the visual document has been loaded. Changes made while
        // it is being rebuilt are ignored.
        if (!_visualDocumentLoaded)
        {
            return;
        }

        _visualHasChanges = true;
        ScheduleWordFormattingRefresh();
        AdvanceDocumentGeneration();
        // Only the redo entries are dropped, so earlier whole-document replacements can still be
        // undone after a typed edit.
        _visualReplacementHistory.InvalidateRedo();
        SetDirty(true, false);
        ScheduleDocumentRefresh();
        UpdateHistoryButtons();
    }

    private void VisualEditor_SelectionChanged(object sender, RoutedEventArgs e)
    {
        if (sender != (object)ActiveRichTextEditor)
        {
            return;
        }

        // The rich editor has no line and column position, so the caret status shows a fixed
        // label. The formatting refresh is debounced through the timer.
        CancelTypingResponse();
        CaretText.Text = "Visual";
        ScheduleWordFormattingRefresh();
    }

    private void RefreshWordFormattingState(bool includeAllGroups = false)
    {
        if (!IsActiveWordDocument)
        {
            return;
        }

        // One query batch serves the whole refresh. Bold, italic and underline are always updated.
        // The list, style and alignment groups are queried only when visible or when
        // includeAllGroups is set, so hidden groups cost no queries.
        Func<WordFormattingOperation, WordFormattingQueryResult> query = _wordFlowFormattingService.CreateQueryBatch(VisualEditor);
        RefreshWordCommandState(query(WordFormattingOperation.Bold), FormatBoldMenuItem, WordBoldToolbarToggle, "Bold (Ctrl+B)");
        RefreshWordCommandState(query(WordFormattingOperation.Italic), FormatItalicMenuItem, WordItalicToolbarToggle, "Italic (Ctrl+I)");
        RefreshWordCommandState(query(WordFormattingOperation.Underline), FormatUnderlineMenuItem, WordUnderlineToolbarToggle, "Underline (Ctrl+U)");

        if (includeAllGroups || WordListFormatActions.Visibility == Visibility.Visible)
        {
            RefreshWordCommandState(query(WordFormattingOperation.Bullets), FormatBulletListMenuItem, WordBulletsToolbarToggle, "Bulleted list");
            RefreshWordCommandState(query(WordFormattingOperation.Numbering), FormatNumberedListMenuItem, WordNumberingToolbarToggle, "Numbered list");
        }

        if (includeAllGroups || WordStyleFormatActions.Visibility == Visibility.Visible)
        {
            RefreshWordStyleState(query);
        }

        if (includeAllGroups || WordAlignmentFormatActions.Visibility == Visibility.Visible)
        {
            RefreshWordAlignmentState(query);
        }
    }

    private void ScheduleWordFormattingRefresh()
    {
        // Stopping and restarting the timer folds a burst of selection and text events into one
        // refresh. For other profiles the timer stays stopped and any pending refresh is dropped.
        _wordFormattingRefreshTimer.Stop();
        if (IsActiveWordDocument || ActiveFormattingProfile == DocumentFormattingProfile.Markdown)
        {
            _wordFormattingRefreshTimer.Start();
        }
    }

    private static void RefreshWordCommandState(
        WordFormattingQueryResult result,
        MenuItem menuItem,
        ToggleButton toolbarToggle,
        string enabledHelp)
    {
        ApplyWordMenuItemState(menuItem, result, enabledHelp);
        ApplyWordToolbarToggleState(toolbarToggle, result, enabledHelp);
    }

    /// <summary>
    /// A menu item cannot show a third state, so Mixed appears as unchecked with an accent
    /// background and semibold text. Other states clear those local values so the theme style
    /// applies again.
    /// </summary>
    private static void ApplyWordMenuItemState(MenuItem item, WordFormattingQueryResult result, string enabledHelp)
    {
        item.IsCheckable = true;
        item.IsChecked = result.State == WordFormattingState.On;
        item.IsEnabled = result.CanApply;
        if (result.State == WordFormattingState.Mixed)
        {
            item.SetResourceReference(Control.BackgroundProperty, "AccentSoftBrush");
            item.FontWeight = FontWeights.SemiBold;
        }
        else
        {
            item.ClearValue(Control.BackgroundProperty);
            item.ClearValue(Control.FontWeightProperty);
        }

        SetWordControlStatus(item, result, enabledHelp);
    }

    private static void ApplyWordToolbarToggleState(ToggleButton toggle, WordFormattingQueryResult result, string enabledHelp)
    {
        // A null IsChecked puts the ToggleButton in its indeterminate state, which represents a
        // Mixed selection.
        toggle.IsChecked = result.State switch
        {
            WordFormattingState.On => true,
            WordFormattingState.Mixed => null,
            _ => false
        };
        toggle.IsEnabled = result.CanApply;
        SetWordControlStatus(toggle, result, enabledHelp);
    }

    private static void SetWordControlStatus(FrameworkElement control, WordFormattingQueryResult result, string enabledHelp)
    {
        string status = result.State switch
        {
            WordFormattingState.On => "On",
            WordFormattingState.Mixed => "Mixed",
            WordFormattingState.Unavailable => "Unavailable",
            _ => "Off"
        };
        // An enabled control shows its command label or shortcut. A disabled one shows the query's
        // reason, and the tooltip is allowed to appear on the disabled control so that reason can
        // be read.
        string help = result.CanApply ? enabledHelp : result.AccessibleReason;
        AutomationProperties.SetItemStatus(control, status);
        AutomationProperties.SetHelpText(control, help);
        control.ToolTip = help;
        ToolTipService.SetShowOnDisabled(control, !result.CanApply);
    }

    /// <summary>
    /// Each paragraph style updates both its main menu item and its toolbar submenu item from the
    /// same query result. The collected results then set the selector's header.
    /// </summary>
    private void RefreshWordStyleState(Func<WordFormattingOperation, WordFormattingQueryResult> query)
    {
        (WordFormattingOperation Operation, string Label, MenuItem MenuItem, MenuItem ToolbarItem)[] entries =
        {
            (WordFormattingOperation.Normal, "Normal", NormalParagraphMenuItem, WordToolbarNormalMenuItem),
            (WordFormattingOperation.Heading1, "Heading 1", Heading1MenuItem, WordToolbarHeading1MenuItem),
            (WordFormattingOperation.Heading2, "Heading 2", Heading2MenuItem, WordToolbarHeading2MenuItem),
            (WordFormattingOperation.Heading3, "Heading 3", Heading3MenuItem, WordToolbarHeading3MenuItem),
            (WordFormattingOperation.Heading4, "Heading 4", Heading4MenuItem, WordToolbarHeading4MenuItem),
            (WordFormattingOperation.Heading5, "Heading 5", Heading5MenuItem, WordToolbarHeading5MenuItem),
            (WordFormattingOperation.Heading6, "Heading 6", Heading6MenuItem, WordToolbarHeading6MenuItem)
        };

        var results = new List<(string, WordFormattingQueryResult)>(entries.Length);
        foreach (var entry in entries)
        {
            WordFormattingQueryResult result = query(entry.Operation);
            ApplyWordMenuItemState(entry.MenuItem, result, entry.Label);
            ApplyWordMenuItemState(entry.ToolbarItem, result, entry.Label);
            results.Add((entry.Label, result));
        }

        UpdateWordSelectorState(WordStyleToolbarMenu, results, "Mixed styles", "Paragraph style");
    }

    /// <summary>
    /// Works the same way as the style refresh, over the four alignment operations.
    /// </summary>
    private void RefreshWordAlignmentState(Func<WordFormattingOperation, WordFormattingQueryResult> query)
    {
        (WordFormattingOperation Operation, string Label, MenuItem MenuItem, MenuItem ToolbarItem)[] entries =
        {
            (WordFormattingOperation.AlignLeft, "Align left", AlignLeftMenuItem, WordToolbarAlignLeftMenuItem),
            (WordFormattingOperation.AlignCenter, "Align center", AlignCenterMenuItem, WordToolbarAlignCenterMenuItem),
            (WordFormattingOperation.AlignRight, "Align right", AlignRightMenuItem, WordToolbarAlignRightMenuItem),
            (WordFormattingOperation.AlignJustify, "Justify", AlignJustifyMenuItem, WordToolbarAlignJustifyMenuItem)
        };

        var results = new List<(string, WordFormattingQueryResult)>(entries.Length);
        foreach (var entry in entries)
        {
            WordFormattingQueryResult result = query(entry.Operation);
            ApplyWordMenuItemState(entry.MenuItem, result, entry.Label);
            ApplyWordMenuItemState(entry.ToolbarItem, result, entry.Label);
            results.Add((entry.Label, result));
        }

        UpdateWordSelectorState(WordAlignmentToolbarMenu, results, "Mixed alignment", "Paragraph alignment");
    }

    /// <summary>
    /// Header precedence: if any entry is Mixed, the mixed label is shown. Otherwise the label of
    /// the first entry that is On is shown, or else the selector name. For example, if Heading 2 is
    /// On and the rest are Off, the header reads "Heading 2". When nothing matches, FirstOrDefault
    /// returns a default tuple whose Result is null.
    /// </summary>
    private static void UpdateWordSelectorState(
        MenuItem selector,
        IReadOnlyList<(string Label, WordFormattingQueryResult Result)> results,
        string mixedLabel,
        string selectorName)
    {
        var active = results.FirstOrDefault(entry => entry.Result.State == WordFormattingState.On);
        string header = results.Any(entry => entry.Result.State == WordFormattingState.Mixed)
            ? mixedLabel
            : active.Result is not null ? active.Label : selectorName;
        // The first entry that cannot apply supplies the reason shown when the selector is
        // disabled. The selector stays enabled while any single entry can still apply.
        WordFormattingQueryResult blocked = results.FirstOrDefault(entry => !entry.Result.CanApply).Result;

        selector.Header = header;
        selector.IsEnabled = results.Any(entry => entry.Result.CanApply);
        AutomationProperties.SetItemStatus(selector, header);
        AutomationProperties.SetHelpText(
            selector,
            !selector.IsEnabled
                ? blocked?.AccessibleReason ?? selectorName + " is unavailable for the current selection."
                : selectorName);
        selector.ToolTip = !selector.IsEnabled ? blocked?.AccessibleReason : selectorName;
        ToolTipService.SetShowOnDisabled(selector, !selector.IsEnabled);
    }

    private void EditingSurface_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        // Remembers the last focused editing surface as the command target. For the source editor,
        // its TextArea is stored instead of the control itself.
        _lastEditingCommandSurface = sender != (object)Editor
            ? sender as IInputElement
            : Editor.TextArea;
        UpdateEditingCommandTargets();
    }

    private void VisualEditor_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Only unmodified keys on the active rich editor are handled here. Word and plain-text
        // documents keep the default RichTextBox editing.
        if (sender != (object)ActiveRichTextEditor || Keyboard.Modifiers != ModifierKeys.None)
        {
            return;
        }

        if (IsActiveWordDocument || _activeDocumentSession?.Format == Models.DocumentFormat.PlainText)
        {
            return;
        }

        if (e.Key == Key.Back || e.Key == Key.Delete)
        {
            if (MarkdownVisualFormatting.TryHandleRawSourceBoundaryDelete(VisualEditor, e.Key))
            {
                // Marking the key handled stops the RichTextBox's default Backspace, Delete or
                // Enter behaviour once the Markdown helper has performed the edit.
                e.Handled = true;
                return;
            }
        }

        if (e.Key == Key.Enter && MarkdownVisualFormatting.TryHandleParagraphBreak(VisualEditor))
        {
            e.Handled = true;
        }
    }

    private void VisualEditor_Copying(object sender, DataObjectCopyingEventArgs e)
    {
        if (sender != (object)ActiveRichTextEditor)
        {
            return;
        }

        // For a Word document the default copy is cancelled and the clipboard is filled by
        // WordVisualClipboard instead.
        if (IsActiveWordDocument)
        {
            e.CancelCommand();
            WordVisualClipboard.Copy(VisualEditor);
            return;
        }

        // When the whole plain-text document is selected, its serialized text is placed on the
        // clipboard in place of the rich editor's own text.
        if (_activeDocumentSession?.Format == Models.DocumentFormat.PlainText && VisualSelectionCoversEntireDocument())
        {
            string plainText = PlainTextVisualDocument.Serialize(VisualEditor.Document);
            e.DataObject.SetData(DataFormats.UnicodeText, plainText, false);
            e.DataObject.SetData(DataFormats.Text, plainText, false);
            return;
        }

        if (VisualEditor.Selection.IsEmpty || ActiveFormattingProfile != DocumentFormattingProfile.Markdown)
        {
            return;
        }

        bool coversEntireDocument = VisualSelectionCoversEntireDocument();
        string markdown;
        // If markdown cannot be produced, because NotSupportedException is thrown or the result is
        // null, the default rich copy goes ahead unchanged.
        try
        {
            markdown = coversEntireDocument
                ? GetCurrentMarkdown()
                : MarkdownVisualDocumentService.TryGetSelectionMarkdown(VisualEditor.Selection, false);
        }
        catch (NotSupportedException)
        {
            return;
        }

        if (markdown == null)
        {
            return;
        }

        // The private markdown format lets a later paste in this window restore the exact source.
        // Copying the whole document also puts the markdown in the plain text formats, so other
        // applications receive the source text.
        e.DataObject.SetData(VisualMarkdownClipboardFormat, markdown, false);
        if (coversEntireDocument)
        {
            // Moving backward from ContentEnd to an insertion position gives the last caret
            // position, which leaves out the document's trailing end.
            TextPointer end = VisualEditor.Document.ContentEnd.GetInsertionPosition(LogicalDirection.Backward);
            string renderedText = new TextRange(VisualEditor.Selection.Start, end).Text;
            VisualClipboardText.AddRenderedFlavor(e.DataObject, renderedText, markdown);
            e.DataObject.SetData(DataFormats.UnicodeText, markdown, false);
            e.DataObject.SetData(DataFormats.Text, markdown, false);
            return;
        }

        VisualClipboardText.AddRenderedFlavor(e.DataObject, VisualEditor.Selection.Text, markdown);
    }

    private void VisualEditor_Pasting(object sender, DataObjectPastingEventArgs e)
    {
        // Pastes into a rich editor that is not the active one are always cancelled.
        if (sender != (object)ActiveRichTextEditor)
        {
            e.CancelCommand();
            return;
        }

        if (IsActiveWordDocument)
        {
            // Word documents accept only Unicode text, with conversion allowed. Any other
            // clipboard content cancels the paste, so rich formats never reach the document.
            if (e.SourceDataObject.GetDataPresent(DataFormats.UnicodeText, true))
            {
                e.FormatToApply = DataFormats.UnicodeText;
                return;
            }

            e.CancelCommand();
            return;
        }

        if (_activeDocumentSession?.Format == Models.DocumentFormat.PlainText)
        {
            // Plain-text paste swaps in a data object that holds only the text. An empty clipboard
            // or a read-only editor cancels it.
            string plainText = VisualClipboardText.Read(e.SourceDataObject, true);
            if (plainText == null || plainText.Length <= 0 || VisualEditor.IsReadOnly)
            {
                e.CancelCommand();
                return;
            }

            e.DataObject = new DataObject(DataFormats.UnicodeText, plainText);
            e.FormatToApply = DataFormats.UnicodeText;
            return;
        }

        // An empty editor, or a selection covering everything, means the paste replaces the whole
        // document rather than inserting into it.
        bool replacesWholeDocument = IsVisualDocumentEmpty(VisualEditor.Document) || VisualSelectionCoversEntireDocument();
        string markdownPayload = null;
        if (e.SourceDataObject is ITypedDataObject typedData)
        {
            // Stored markdown is trusted for a whole-document replacement, or when the rendered
            // flavor from this window's copy is also present. Otherwise HTML is converted. When
            // neither private format is present, raw clipboard text wins if PreferMarkdownSource
            // picks it.
            if (typedData.TryGetData<string>(VisualMarkdownClipboardFormat, false, out string copiedMarkdown)
                && (replacesWholeDocument || typedData.GetDataPresent(VisualRenderedClipboardFormat, false)))
            {
                markdownPayload = copiedMarkdown;
            }
            else
            {
                markdownPayload = HtmlClipboardMarkdown.TryRead(typedData);
                if (!typedData.GetDataPresent(VisualMarkdownClipboardFormat, false)
                    && !typedData.GetDataPresent(VisualRenderedClipboardFormat, false))
                {
                    string clipboardText = VisualClipboardText.Read(e.SourceDataObject, false);
                    if (clipboardText != null && VisualClipboardText.PreferMarkdownSource(clipboardText, markdownPayload))
                    {
                        markdownPayload = clipboardText;
                    }
                }
            }
        }

        // An insertion prefers plain text and falls back to the markdown. A whole-document
        // replacement prefers markdown and falls back to text. This text is what gets inserted
        // when no markdown fragment can be used.
        string text = !replacesWholeDocument
            ? VisualClipboardText.Read(e.SourceDataObject, true) ?? markdownPayload
            : markdownPayload ?? VisualClipboardText.Read(e.SourceDataObject, false);
        if (text == null)
        {
            e.CancelCommand();
            return;
        }

        // The default paste is always cancelled. The real paste runs later at Input priority, with
        // the document, generation and selection captured now so ApplyVisualPaste can tell whether
        // they have since changed.
        e.CancelCommand();
        FlowDocument targetDocument = VisualEditor.Document;
        long targetGeneration = _documentGeneration;
        TextPointer selectionStart = VisualEditor.Selection.Start;
        TextPointer selectionEnd = VisualEditor.Selection.End;
        VisualEditor.Dispatcher.BeginInvoke(
            DispatcherPriority.Input,
            new Action(() => ApplyVisualPaste(text, replacesWholeDocument, targetDocument, targetGeneration, selectionStart, selectionEnd, markdownPayload)));
    }

    private void ApplyVisualPaste(
        string text,
        bool replacesWholeDocument,
        FlowDocument targetDocument,
        long targetGeneration,
        TextPointer selectionStart,
        TextPointer selectionEnd,
        string markdownPayload)
    {
        // The deferred paste is dropped during a document transition, when there is no session or
        // it is read-only, outside Visual mode, or after the generation or the visual document has
        // changed.
        if (_isDocumentTransitioning
            || (_activeDocumentSession?.IsReadOnly ?? true)
            || _editorMode != EditorMode.Visual
            || targetGeneration != _documentGeneration
            || targetDocument != VisualEditor.Document)
        {
            return;
        }

        if (replacesWholeDocument)
        {
            FlowDocument document = _visualDocumentService.TryCreateDocument(
                text,
                out MarkdownVisualSupport _,
                GetDocumentBaseDirectory(),
                TextZoom.ToScale(_textZoomPercent));
            // If the pasted text equals the current markdown, no reload, history entry or
            // generation bump happens. The previous markdown is recorded so the replacement can be
            // undone.
            string previousMarkdown = GetCurrentMarkdown();
            if (!string.Equals(previousMarkdown, text, StringComparison.Ordinal))
            {
                LoadVisualDocument(text, document);
                _visualReplacementHistory.RecordReplacement(previousMarkdown);
                AdvanceDocumentGeneration();
            }

            // Dirtiness is measured against the saved baseline, so pasting back exactly the saved
            // text leaves the document clean.
            SetDirty(!string.Equals(text, _lastSavedText, StringComparison.Ordinal), false);
            ScheduleDocumentRefresh();
            FocusActiveSurface();
            CommandManager.InvalidateRequerySuggested();
            return;
        }

        // The captured range is selected again, because the selection may have moved before this
        // deferred call ran.
        VisualEditor.Selection.Select(selectionStart, selectionEnd);
        if (markdownPayload != null)
        {
            int length = markdownPayload.Length;
            // Only a non-empty markdown fragment of at most 262144 characters is rendered and
            // inserted. A larger one, or a failed insertion, falls back to inserting the plain
            // text.
            if (length > 0 && length <= 262144)
            {
                FlowDocument fragment = _visualDocumentService.CreateDocument(
                    markdownPayload,
                    GetDocumentBaseDirectory(),
                    TextZoom.ToScale(_textZoomPercent));
                if (VisualClipboardText.TryInsertMarkdown(VisualEditor, fragment))
                {
                    return;
                }
            }
        }

        MarkdownVisualFormatting.InsertPlainText(VisualEditor, text);
    }

    /// <summary>
    /// Cancels any refresh in progress and restarts the preview timer with the normal delay, so
    /// rapid edits lead to one refresh. Autosave is scheduled only when the setting is on, the
    /// format supports it, the document is dirty and it has a file path.
    /// </summary>
    private void ScheduleDocumentRefresh()
    {
        _documentRefreshCancellation?.Cancel();
        _previewTimer.Stop();
        _previewTimer.Interval = PreviewDelay;
        _previewTimer.Start();
        if (_settings.AutoSave
            && ActiveFormatCapabilities.SupportsAutoSave
            && _isDirty
            && !string.IsNullOrWhiteSpace(_currentPath))
        {
            ScheduleAutoSave(_activeDocumentSession);
        }
    }

    /// <summary>
    /// A zero interval lets the refresh run on the timer's next tick without waiting out the
    /// preview delay. Unlike ScheduleDocumentRefresh, it never schedules an autosave.
    /// </summary>
    private void QueueImmediateDocumentRefresh()
    {
        _documentRefreshCancellation?.Cancel();
        _previewTimer.Stop();
        _previewTimer.Interval = TimeSpan.Zero;
        _previewTimer.Start();
    }
}
