/*
 * Keeps the window's menus, toolbars, status bar and editor panes in step with the active document
 * session, and moves text between the visual projection and the source editor when the mode
 * changes. UpdateDocumentFormatUi reads the session's controller and format to set enablement,
 * tooltips, automation help text and visibility. SetMode commits pending visual edits to the
 * source editor before leaving Visual, and builds a projection on entering Visual when none is
 * loaded. It then lays out the grid columns and retargets the Edit commands. Visual text state
 * lives in _visualMarkdown, _visualDocumentLoaded and _visualHasChanges, and is serialized only
 * when the flag says it changed. Undo and redo availability combines the controller's history with
 * a separate whole-document replacement history.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using Microsoft.Win32;

namespace CalleVia;

using CalleVia.Editor;
using CalleVia.Models;
using CalleVia.Services;

public partial class MainWindow
{
    private void UpdateDocumentFormatUi(DocumentSession session)
    {
        // Source syntax colouring applies only to Markdown, and Redraw repaints the lines already
        // shown so the toggle takes effect at once rather than after the next edit.
        _sourceSyntaxColorizer.IsEnabled = session.Format == DocumentFormat.Markdown;
        Editor.TextArea.TextView.Redraw();
        FormatPicker.ShowFormat(session.Format, session.ConversionNote, HasParkedEmail(session));
        // Everything below is driven by the controller held in the session's editor state, and the
        // type checks decide which chrome applies to it.
        var activeController = GetEditorState(session).Controller;
        var definition = activeController.Workspace.Definition;
        var isWordDocument = activeController is WordDocumentEditorController;
        var isPdfDocument = activeController is PdfDocumentEditorController;
        var isTextDocument = activeController is TextDocumentEditorController;
        var isHtmlDocument = activeController is HtmlDocumentEditorController;
        var isEmailDocument = activeController is EmailDocumentEditorController;
        FormatText.Text = GetFormatStatusText(session.Format);
        // The encoding field shows only for text, HTML and email documents, and only when the
        // window is at least 950 wide; at a width of 900 it stays hidden even for a text document.
        var showEncodingStatus = (isTextDocument || isHtmlDocument) && ActualWidth >= 950;
        showEncodingStatus |= isEmailDocument && ActualWidth >= 950;
        SetStatusFieldVisibility(EncodingSeparator, EncodingText, showEncodingStatus);
        // The source editor accepts typing only for text documents, and is read-only for every
        // other controller.
        Editor.IsReadOnly = !isTextDocument;
        if (ActiveRichTextEditor is { } activeRichTextBox)
        {
            activeRichTextBox.IsReadOnly = session.IsReadOnly;
            // The accessible name picks the Word label first, then plain text, and otherwise falls
            // back to the visual Markdown label; the help text is cleared each time.
            AutomationProperties.SetName(activeRichTextBox, isWordDocument
                ? "Word document editor"
                : session.Format == DocumentFormat.PlainText
                    ? "Plain text editor"
                    : "Visual Markdown editor");
            AutomationProperties.SetHelpText(activeRichTextBox, string.Empty);
        }
        // A reason is null when the mode is supported. A null reason means no tooltip, and
        // SetDisabledControlHelp also turns off show-on-disabled for it. For a display name of
        // "Word document" the text reads "Source mode isn't available for word documents."
        var writeDisabledReason = activeController.SupportsMode(EditorMode.Write) ? null : $"Source mode isn't available for {definition.DisplayName.ToLowerInvariant()}s.";
        var unsupportedModeReason = activeController.SupportsMode(EditorMode.Split) ? null : $"Split mode isn't available for {definition.DisplayName.ToLowerInvariant()}s in this release.";
        WriteModeButton.IsEnabled = activeController.SupportsMode(EditorMode.Write);
        // The toolbar button falls back to its normal tooltip when enabled, while the menu items
        // get no tooltip in that case.
        WriteModeButton.ToolTip = writeDisabledReason ?? "Switch to Source mode";
        SourceModeMenuItem.IsEnabled = activeController.SupportsMode(EditorMode.Write);
        SourceModeMenuItem.ToolTip = writeDisabledReason;
        SplitModeMenuItem.IsEnabled = activeController.SupportsMode(EditorMode.Split);
        SplitModeMenuItem.ToolTip = unsupportedModeReason;
        ReadModeMenuItem.IsEnabled = activeController.SupportsMode(EditorMode.Read);
        ReadModeMenuItem.ToolTip = activeController.SupportsMode(EditorMode.Read) ? null : $"Read mode isn't available for {definition.DisplayName.ToLowerInvariant()}s.";
        ToggleVisualSourceMenuItem.IsEnabled = activeController.SupportsMode(EditorMode.Write);
        ToggleVisualSourceMenuItem.ToolTip = writeDisabledReason;
        // The outline tab is disabled for PDF, HTML and email documents; the nested conditional
        // gives each of them its own explanation.
        OutlineTabButton.IsEnabled = !isPdfDocument && !isHtmlDocument && !isEmailDocument;
        OutlineTabButton.ToolTip = isPdfDocument
            ? "PDF page navigation and search are available inside the PDF editor."
            : isHtmlDocument
                ? "HTML outline navigation isn't available in this release."
                : isEmailDocument
                    ? "Email headers, details, and attachments are available inside the message reader."
                    : "Toggle document outline";
        // zoomDocumentName is null for text and Word documents, so those get generic tooltips that
        // note zooming doesn't touch saved formatting.
        var zoomDocumentName = isPdfDocument ? "PDF" : isHtmlDocument ? "HTML" : isEmailDocument ? "email" : null;
        ZoomOutButton.ToolTip = zoomDocumentName != null ? $"Zoom out {zoomDocumentName} (Ctrl+-)" : "Zoom out (Ctrl+-) — does not change saved formatting";
        ZoomInButton.ToolTip = zoomDocumentName != null ? $"Zoom in {zoomDocumentName} (Ctrl++)" : "Zoom in (Ctrl++) — does not change saved formatting";
        ZoomPercentButton.ToolTip = zoomDocumentName != null
            ? $"Reset {zoomDocumentName} zoom to 100% (Ctrl+0)"
            : "Reset zoom to 100% (Ctrl+0)";
        AutomationProperties.SetName(ZoomOutButton, zoomDocumentName != null ? $"Zoom out {zoomDocumentName}" : "Decrease text zoom");
        AutomationProperties.SetName(ZoomInButton, zoomDocumentName != null ? $"Zoom in {zoomDocumentName}" : "Increase text zoom");
        SetDisabledControlHelp(WriteModeButton, writeDisabledReason);
        SetDisabledControlHelp(SourceModeMenuItem, writeDisabledReason);
        SetDisabledControlHelp(SplitModeMenuItem, unsupportedModeReason);
        SetDisabledControlHelp(ReadModeMenuItem, activeController.SupportsMode(EditorMode.Read) ? null : $"Read mode isn't available for {definition.DisplayName.ToLowerInvariant()}s.");
        SetDisabledControlHelp(ToggleVisualSourceMenuItem, writeDisabledReason);
        // Only text documents get a null reason. The Markdown insert commands below receive just
        // tooltips and help text here; their enabled state isn't set in this method.
        var formattingReason = isTextDocument ? null : "This command is specific to Markdown documents.";
        NormalParagraphMenuItem.Visibility = isWordDocument ? Visibility.Visible : Visibility.Collapsed;
        FormatUnderlineMenuItem.Visibility = isWordDocument ? Visibility.Visible : Visibility.Collapsed;
        AlignmentMenu.Visibility = isWordDocument ? Visibility.Visible : Visibility.Collapsed;
        // The paragraph style menu is reset to enabled with no help text on every call, whatever
        // the format.
        ParagraphStyleMenu.IsEnabled = true;
        ParagraphStyleMenu.ToolTip = null;
        SetDisabledControlHelp(ParagraphStyleMenu, null);
        InsertLinkMenuItem.ToolTip = formattingReason;
        InsertCodeMenuItem.ToolTip = formattingReason;
        InsertQuoteMenuItem.ToolTip = formattingReason;
        InsertTaskListMenuItem.ToolTip = formattingReason;
        InsertCodeBlockMenuItem.ToolTip = formattingReason;
        InsertTableMenuItem.ToolTip = formattingReason;
        InsertRuleMenuItem.ToolTip = formattingReason;
        InsertLinkToolbarButton.ToolTip = formattingReason ?? "Insert link (Ctrl+K)";
        InsertCodeToolbarButton.ToolTip = formattingReason ?? "Inline code";
        foreach (var element in new FrameworkElement[] { InsertLinkMenuItem, InsertCodeMenuItem, InsertQuoteMenuItem, InsertTaskListMenuItem, InsertCodeBlockMenuItem, InsertTableMenuItem, InsertRuleMenuItem, InsertLinkToolbarButton, InsertCodeToolbarButton })
        {
            SetDisabledControlHelp(element, formattingReason);
        }
        // The compatibility banner and its status text are collapsed on every format change.
        CompatibilityBanner.Visibility = Visibility.Collapsed;
        CompatibilityStatusSeparator.Visibility = Visibility.Collapsed;
        CompatibilityStatusText.Visibility = Visibility.Collapsed;
        // Word documents get their formatting state refreshed on a schedule. Any other format
        // resets that UI so checks left over from a previous Word document don't stay visible.
        if (isWordDocument)
        {
            ScheduleWordFormattingRefresh();
        }
        else
        {
            ResetWordFormattingUi();
        }

        UpdateResponsiveLayout();
        // Forces WPF to re-query CanExecute on all commands, so command-bound controls pick up the
        // new controller's abilities.
        CommandManager.InvalidateRequerySuggested();
    }

    private void ResetWordFormattingUi()
    {
        // The timer is stopped first so a pending tick can't fire after the reset below.
        _wordFormattingRefreshTimer.Stop();
        foreach (var item in new[] { NormalParagraphMenuItem, Heading1MenuItem, Heading2MenuItem, Heading3MenuItem, Heading4MenuItem, Heading5MenuItem, Heading6MenuItem, FormatBoldMenuItem, FormatItalicMenuItem, FormatUnderlineMenuItem, FormatBulletListMenuItem, FormatNumberedListMenuItem, AlignLeftMenuItem, AlignCenterMenuItem, AlignRightMenuItem, AlignJustifyMenuItem, WordToolbarNormalMenuItem, WordToolbarHeading1MenuItem, WordToolbarHeading2MenuItem, WordToolbarHeading3MenuItem, WordToolbarHeading4MenuItem, WordToolbarHeading5MenuItem, WordToolbarHeading6MenuItem, WordToolbarAlignLeftMenuItem, WordToolbarAlignCenterMenuItem, WordToolbarAlignRightMenuItem, WordToolbarAlignJustifyMenuItem })
        {
            // Each item returns to uncheckable, unchecked and enabled. Local background and font
            // weight are cleared back to style values, and the tooltip and automation strings are
            // emptied.
            item.IsCheckable = false;
            item.IsChecked = false;
            item.IsEnabled = true;
            item.ClearValue(Control.BackgroundProperty);
            item.ClearValue(Control.FontWeightProperty);
            item.ToolTip = null;
            AutomationProperties.SetItemStatus(item, string.Empty);
            AutomationProperties.SetHelpText(item, string.Empty);
            ToolTipService.SetShowOnDisabled(item, false);
        }

        // The toolbar toggles and dropdowns return to the defaults "Normal" and "Align left", with
        // matching automation item status.
        WordBoldToolbarToggle.IsChecked = false;
        WordItalicToolbarToggle.IsChecked = false;
        WordUnderlineToolbarToggle.IsChecked = false;
        WordBulletsToolbarToggle.IsChecked = false;
        WordNumberingToolbarToggle.IsChecked = false;
        WordStyleToolbarMenu.Header = "Normal";
        WordStyleToolbarMenu.IsEnabled = true;
        WordAlignmentToolbarMenu.Header = "Align left";
        WordAlignmentToolbarMenu.IsEnabled = true;
        AutomationProperties.SetItemStatus(WordStyleToolbarMenu, "Normal");
        AutomationProperties.SetItemStatus(WordAlignmentToolbarMenu, "Align left");
    }

    private static void SetDisabledControlHelp(FrameworkElement control, string helpText)
    {
        // A disabled control shows its tooltip only for a non-blank reason. A null reason becomes
        // an empty help text, but a whitespace-only reason is stored as given while
        // show-on-disabled stays off.
        ToolTipService.SetShowOnDisabled(control, !string.IsNullOrWhiteSpace(helpText));
        AutomationProperties.SetHelpText(control, helpText ?? string.Empty);
    }

    /// <summary>
    /// Maps a format to its status-bar label; any value not listed gets "Unknown format".
    /// </summary>
    internal static string GetFormatStatusText(DocumentFormat format) => format switch
    {
        DocumentFormat.Markdown => "Markdown",
        DocumentFormat.WordOpenXml => "Word (.docx)",
        DocumentFormat.Pdf => "PDF (.pdf)",
        DocumentFormat.Html => "HTML (.html/.htm)",
        DocumentFormat.EmailRfc822 => "Email (.eml)",
        DocumentFormat.PlainText => "Plain text (.txt)",
        _ => "Unknown format"
    };

    private void RefreshWordDocumentStatus(DocumentSession session)
    {
        // Calls for a session that is no longer the active one are ignored, so stale counts can't
        // overwrite the status of the document now shown.
        if (!ReferenceEquals(session, _activeDocumentSession)) return;
        var text = new TextRange(VisualEditor.Document.ContentStart, VisualEditor.Document.ContentEnd).Text;
        var words = CountWords(text);
        WordCountText.Text = $"{words:N0} {(words == 1 ? "word" : "words")}";
        // Reading time assumes 225 words per minute, rounded up, with a floor of one minute: 0
        // words gives 1, 226 gives ceil(1.004) = 2, and 450 gives 2.
        var minutes = Math.Max(1, (int)Math.Ceiling(words / 225.0));
        ReadingTimeText.Text = $"{minutes:N0} min read";
        // The outline list is emptied and its empty-state text shown, because this path builds no
        // outline.
        OutlineItems.Clear();
        OutlineEmptyText.Visibility = Visibility.Visible;
    }

    internal static int CountWords(string text)
    {
        // Counts maximal runs of non-whitespace characters, so "a  b\tc" gives 3. Null, empty and
        // whitespace-only input return 0 early.
        if (string.IsNullOrWhiteSpace(text)) return 0;
        var count = 0;
        var inWord = false;
        foreach (var ch in text)
        {
            if (char.IsWhiteSpace(ch))
            {
                inWord = false;
                continue;
            }
            if (!inWord)
            {
                count++;
                inWord = true;
            }
        }
        return count;
    }

    private void SetMode(EditorMode mode, bool persist = true)
    {
        // An out-of-range mode value, such as one cast from an integer, falls back to Visual.
        if (!Enum.IsDefined(mode)) mode = EditorMode.Visual;
        if (!CanUseEditorMode(mode))
        {
            // With no session the message is worded with the Markdown definition. In this branch
            // nothing is changed and the method returns after the toast.
            var disabledDefinition = DocumentFormatRegistry.Get(_activeDocumentSession?.Format ?? DocumentFormat.Markdown);
            ShowToast($"{disabledDefinition.DisplayName}s use their native Visual editor. Source, Split, and Read modes aren't available for {disabledDefinition.DefaultExtension}.");
            return;
        }

        var session = _activeDocumentSession;
        var activeController = session != null ? GetEditorState(session).Controller : null;
        var textController = activeController as TextDocumentEditorController;
        var htmlController = activeController as HtmlDocumentEditorController;
        var emailController = activeController as EmailDocumentEditorController;

        // Leaving Visual for any other mode on a text document first pushes visual edits into the
        // source editor, so Source, Split and Read start from the current text.
        if (textController != null && _editorMode == EditorMode.Visual && mode != EditorMode.Visual)
        {
            CommitVisualChangesToSource();
        }

        // Entering Visual with no projection loaded builds one from a snapshot of the source
        // editor's current text.
        if (textController != null && mode == EditorMode.Visual && !_visualDocumentLoaded)
        {
            PrepareVisualDocument(Editor.Document.CreateSnapshot().Text);
        }

        // The new mode is stored before the toolbar refresh and the controller call, so both run
        // with it already in place.
        _editorMode = mode;
        RefreshFormattingToolbar();
        if (_activeDocumentSession != null)
        {
            _activeDocumentSession.Mode = mode;
            // activeController was derived from the session captured at the start, which is why it
            // is dereferenced with the null-forgiving operator here.
            activeController!.SetMode(mode);
        }

        // HTML and email controllers keep their own editing target in every mode, and Read mode
        // targets the preview viewer. Otherwise the controller's target is used, or the source
        // text area when no session exists. The result is stored for the Split check in
        // UpdateEditingCommandTargets.
        IInputElement activeEditorTarget = htmlController != null
            ? htmlController.EditingTarget
            : emailController != null
                ? emailController.EditingTarget
                : mode == EditorMode.Read
                    ? (IInputElement)PreviewViewer
                    : _activeDocumentSession is { } activeSession
                        ? GetEditorState(activeSession).Controller.EditingTarget
                        : Editor.TextArea;
        _lastEditingCommandSurface = activeEditorTarget;
        // Passing persist: false switches the mode without writing it to settings.
        if (persist) _settings.EditorMode = mode;
        VisualModeButton.IsChecked = mode == EditorMode.Visual;
        WriteModeButton.IsChecked = mode is EditorMode.Write or EditorMode.Split;
        VisualModeMenuItem.IsChecked = mode == EditorMode.Visual;
        SourceModeMenuItem.IsChecked = mode == EditorMode.Write;
        SplitModeMenuItem.IsChecked = mode == EditorMode.Split;
        ReadModeMenuItem.IsChecked = mode == EditorMode.Read;
        // All four hosts are collapsed first, and each branch below makes visible only the ones it
        // needs.
        VisualEditorHost.Visibility = Visibility.Collapsed;
        EditorHost.Visibility = Visibility.Collapsed;
        DocumentSplitter.Visibility = Visibility.Collapsed;
        PreviewHost.Visibility = Visibility.Collapsed;

        // HTML and email documents always use a single full-width visual column whatever mode was
        // requested. They refresh their own status and return before the mode switch.
        if (htmlController != null || emailController != null)
        {
            EditorColumn.Width = new GridLength(1, GridUnitType.Star);
            DocumentSplitterColumn.Width = new GridLength(0);
            PreviewColumn.Width = new GridLength(0);
            VisualEditorHost.Visibility = Visibility.Visible;
            if (htmlController != null)
            {
                RefreshHtmlDocumentStatus(_activeDocumentSession!, htmlController);
            }
            else
            {
                RefreshEmailDocumentStatus(_activeDocumentSession!, emailController!);
            }
            FocusActiveSurface();
            UpdateEditingCommandTargets();
            // The find refresh is skipped while a find result is being navigated, so it doesn't
            // run in the middle of that navigation.
            if (!_isNavigatingDocumentFindResult)
            {
                ScheduleDocumentFindRefresh(preserveSelection: true);
            }
            return;
        }

        switch (mode)
        {
            case EditorMode.Visual:
                EditorColumn.Width = new GridLength(1, GridUnitType.Star);
                DocumentSplitterColumn.Width = new GridLength(0);
                PreviewColumn.Width = new GridLength(0);
                VisualEditorHost.Visibility = Visibility.Visible;
                // In Visual mode a PDF editor refreshes its page status and zoom chrome; any other
                // editor shows "Visual" in the caret field.
                if (ActivePdfEditor is { } pdfEditorForVisualMode)
                {
                    RefreshPdfDocumentStatus(_activeDocumentSession, pdfEditorForVisualMode);
                    UpdatePdfZoomChrome(pdfEditorForVisualMode);
                }
                else
                {
                    CaretText.Text = "Visual";
                }
                FocusActiveSurface();
                break;
            case EditorMode.Write:
                EditorColumn.Width = new GridLength(1, GridUnitType.Star);
                DocumentSplitterColumn.Width = new GridLength(0);
                PreviewColumn.Width = new GridLength(0);
                EditorHost.Visibility = Visibility.Visible;
                UpdateCaretStatus();
                FocusActiveSurface();
                break;
            // Split shows the source editor and preview side by side with a 5-wide splitter
            // column. Unlike the other modes it doesn't move focus.
            case EditorMode.Split:
                EditorColumn.Width = new GridLength(1, GridUnitType.Star);
                DocumentSplitterColumn.Width = new GridLength(5);
                PreviewColumn.Width = new GridLength(1, GridUnitType.Star);
                EditorHost.Visibility = Visibility.Visible;
                DocumentSplitter.Visibility = Visibility.Visible;
                PreviewHost.Visibility = Visibility.Visible;
                UpdateCaretStatus();
                // Split and Read make the preview visible, so they queue an immediate document
                // refresh for it.
                QueueImmediateDocumentRefresh();
                break;
            case EditorMode.Read:
                EditorColumn.Width = new GridLength(0);
                DocumentSplitterColumn.Width = new GridLength(0);
                PreviewColumn.Width = new GridLength(1, GridUnitType.Star);
                PreviewHost.Visibility = Visibility.Visible;
                QueueImmediateDocumentRefresh();
                FocusActiveSurface();
                break;
        }
        // Every path through the switch ends by retargeting the Edit commands to the surface
        // chosen above.
        UpdateEditingCommandTargets();
        if (!_isNavigatingDocumentFindResult)
        {
            ScheduleDocumentFindRefresh(preserveSelection: true);
        }
    }

    private void PrepareVisualDocument(string markdown)
    {
        // Clearing the replacement history makes a freshly prepared projection a new undo
        // baseline. The one-argument LoadVisualDocument overload keeps the history, which is why
        // restore uses it.
        if (!IsActiveTextDocument) return;
        var document = CreateTextProjection(_activeDocumentSession!.Format, markdown, GetDocumentBaseDirectory());
        _visualReplacementHistory.Clear();
        LoadVisualDocument(markdown, document);
    }

    private void LoadVisualDocument(string markdown)
    {
        var document = CreateTextProjection(_activeDocumentSession!.Format, markdown, GetDocumentBaseDirectory());
        LoadVisualDocument(markdown, document);
    }

    private FlowDocument CreateTextProjection(DocumentFormat format, string text, string? baseDirectory)
    {
        // Plain text gets a literal projection, and other text formats go through the visual
        // document service; both are scaled by the current text zoom.
        if (format == DocumentFormat.PlainText)
        {
            return PlainTextVisualDocument.Create(text, TextZoom.ToScale(_textZoomPercent));
        }
        return _visualDocumentService.CreateDocument(text, baseDirectory, TextZoom.ToScale(_textZoomPercent));
    }

    private string SerializeTextProjection(FlowDocument document)
    {
        // The serializer is chosen by how the FlowDocument itself was built, not by the session's
        // format.
        if (PlainTextVisualDocument.IsLiteral(document))
        {
            return PlainTextVisualDocument.Serialize(document);
        }
        return _visualDocumentService.ToMarkdown(document);
    }

    private void LoadVisualDocument(string markdown, FlowDocument document)
    {
        // The flag is raised for the whole swap and lowered in finally, so it resets even if an
        // assignment throws.
        _suppressVisualChanges = true;
        try
        {
            VisualEditor.Document = document;
            // The undo limit is reapplied after each document assignment. Loading counts as a
            // clean state: the stored source text matches the projection and no changes are
            // pending.
            VisualEditor.UndoLimit = 100;
            _visualMarkdown = markdown;
            _visualDocumentLoaded = true;
            _visualHasChanges = false;
        }
        finally
        {
            _suppressVisualChanges = false;
        }
    }

    private bool UndoVisualReplacement()
    {
        if (!IsActiveTextDocument || !_visualReplacementHistory.CanUndo) return false;
        // The current text is handed to the history and the text to restore comes back; the Redo
        // call below follows the same pattern.
        var restored = _visualReplacementHistory.Undo(GetCurrentMarkdown());
        RestoreVisualReplacement(restored, "Undid document change");
        return true;
    }

    private bool RedoVisualReplacement()
    {
        if (!IsActiveTextDocument || !_visualReplacementHistory.CanRedo) return false;
        var restored = _visualReplacementHistory.Redo(GetCurrentMarkdown());
        RestoreVisualReplacement(restored, "Redid document change");
        return true;
    }

    private void RestoreVisualReplacement(string markdown, string message)
    {
        LoadVisualDocument(markdown);
        AdvanceDocumentGeneration();
        // The dirty flag is an ordinal comparison with the last saved text, so undoing back to
        // exactly the saved text clears it.
        SetDirty(!string.Equals(markdown, _lastSavedText, StringComparison.Ordinal), refreshSourceAccessAfterSave: false);
        ScheduleDocumentRefresh();
        // After the reload the caret is placed at the last insertion position in the document
        // before focus returns to the editor.
        VisualEditor.CaretPosition = VisualEditor.Document.ContentEnd.GetInsertionPosition(LogicalDirection.Backward);
        VisualEditor.Focus();
        CommandManager.InvalidateRequerySuggested();
        ShowToast(message);
    }

    private void CommitVisualChangesToSource()
    {
        // Pending visual edits are serialized first. The source replace is skipped when its text
        // already equals _visualMarkdown, which avoids marking the document dirty or adding source
        // undo steps.
        if (!IsActiveTextDocument || !_visualDocumentLoaded) return;
        SerializeVisualChanges();
        if (string.Equals(Editor.Text, _visualMarkdown, StringComparison.Ordinal)) return;

        // The whole source text is replaced while the suppression flag is set, and finally clears
        // the flag even if Replace throws.
        _suppressEditorChanges = true;
        try
        {
            Editor.Document.Replace(0, Editor.Document.TextLength, _visualMarkdown);
        }
        finally
        {
            _suppressEditorChanges = false;
        }
        SetDirty(!string.Equals(_visualMarkdown, _lastSavedText, StringComparison.Ordinal), refreshSourceAccessAfterSave: false);
        // The change flag is cleared again because the source now holds the serialized visual
        // text.
        _visualHasChanges = false;
    }

    private string GetCurrentMarkdown()
    {
        // Non-text documents have no Markdown form, so calling this for them throws.
        if (!IsActiveTextDocument)
        {
            throw new InvalidOperationException("This binary document does not have a Markdown representation.");
        }
        // In Visual mode with a projection loaded, the visual editor is authoritative and its
        // pending edits are serialized first. Otherwise the source editor's text is returned.
        if (_editorMode == EditorMode.Visual && _visualDocumentLoaded)
        {
            SerializeVisualChanges();
            return _visualMarkdown;
        }
        return Editor.Text;
    }

    private void SerializeVisualChanges()
    {
        // Serialization is lazy: it runs only for a loaded text projection that is flagged as
        // changed, then recomputes the dirty state.
        if (!IsActiveTextDocument || !_visualDocumentLoaded || !_visualHasChanges) return;
        _visualMarkdown = SerializeTextProjection(VisualEditor.Document);
        _visualHasChanges = false;
        SetDirty(!string.Equals(_visualMarkdown, _lastSavedText, StringComparison.Ordinal), refreshSourceAccessAfterSave: false);
    }

    /// <summary>
    /// A file at "C:\docs\a.md" gives "C:\docs". An unsaved document falls back to the workspace
    /// path, which may itself be null.
    /// </summary>
    private string? GetDocumentBaseDirectory() => string.IsNullOrWhiteSpace(_currentPath)
        ? _workspacePath
        : Path.GetDirectoryName(_currentPath);

    private void UpdateEditingCommandTargets()
    {
        // When the notes editor owns the edit commands, all six menu items target it and document
        // state is ignored.
        if (NotesOwnEditCommands)
        {
            UndoMenuItem.CommandTarget = RedoMenuItem.CommandTarget = NotesEditor;
            CutMenuItem.CommandTarget = CopyMenuItem.CommandTarget = NotesEditor;
            PasteMenuItem.CommandTarget = SelectAllMenuItem.CommandTarget = NotesEditor;
            UpdateHistoryButtons();
            return;
        }

        var session = _activeDocumentSession;
        var controller = session != null ? GetEditorState(session).Controller : null;
        IInputElement visual = controller != null ? controller.EditingTarget : Editor.TextArea;
        // Undo and redo target the preview in Read mode, except for HTML controllers, which always
        // keep their own surface.
        var historyTarget = controller is HtmlDocumentEditorController
            ? visual
            : _editorMode == EditorMode.Read
                ? (IInputElement)PreviewViewer
                : visual;
        // Clipboard and select-all commands also go to the preview in Split mode, but only when
        // the preview was the last editing surface recorded.
        var commandTarget = controller is HtmlDocumentEditorController
            ? visual
            : _editorMode switch
            {
                EditorMode.Split when ReferenceEquals(_lastEditingCommandSurface, PreviewViewer) => (IInputElement)PreviewViewer,
                EditorMode.Read => (IInputElement)PreviewViewer,
                _ => visual,
            };
        UndoMenuItem.CommandTarget = historyTarget;
        RedoMenuItem.CommandTarget = historyTarget;
        CutMenuItem.CommandTarget = commandTarget;
        CopyMenuItem.CommandTarget = commandTarget;
        PasteMenuItem.CommandTarget = commandTarget;
        SelectAllMenuItem.CommandTarget = commandTarget;
        UpdateHistoryButtons();
    }

    private void EditMenu_SubmenuOpened(object sender, RoutedEventArgs e)
    {
        // Targets are refreshed before the menu shows. Undo and Redo enablement is then computed
        // directly from the active surface, gated by whether shell commands can run.
        UpdateEditingCommandTargets();
        var canExecuteShellCommand = CanExecuteShellCommand();
        UndoMenuItem.IsEnabled = canExecuteShellCommand && CanUndoActiveSurface();
        RedoMenuItem.IsEnabled = canExecuteShellCommand && CanRedoActiveSurface();
        TypingAssistanceMenuItem.IsChecked = _settings.IsTypingAssistanceEnabled;
        UpdateHistoryButtons();
    }

    private void TitleBarMenu_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Clicks from anything other than a Menu, or with a source that isn't a dependency object,
        // are left alone.
        if (sender is not Menu menu || e.OriginalSource is not DependencyObject sourceElement)
            return;

        var openMenuItem = FindOpenMenuSwitchTarget(menu, sourceElement, static item => item.IsSubmenuOpen);
        if (openMenuItem == null)
            return;

        // When FindOpenMenuSwitchTarget returns an item, the click is consumed. That item is
        // focused if needed and its submenu opened with SetCurrentValue, which keeps any binding
        // on the property.
        e.Handled = true;
        if (!openMenuItem.IsKeyboardFocusWithin)
        {
            openMenuItem.Focus();
        }
        openMenuItem.SetCurrentValue(MenuItem.IsSubmenuOpenProperty, true);
    }

    private bool CanUndoActiveSurface()
    {
        // The notes editor answers for itself when it owns the commands, and Read mode or no
        // session means nothing to undo.
        if (NotesOwnEditCommands)
            return NotesEditor.CanUndo;
        if (_editorMode == EditorMode.Read || _activeDocumentSession == null)
            return false;

        var controller = GetActiveEditorState().Controller;
        // Text documents in Visual mode can also undo whole-document replacements kept outside the
        // controller; CanRedoActiveSurface mirrors this.
        return controller.CanUndo || (controller is TextDocumentEditorController && _editorMode == EditorMode.Visual && _visualReplacementHistory.CanUndo);
    }

    private bool CanRedoActiveSurface()
    {
        if (NotesOwnEditCommands)
            return NotesEditor.CanRedo;
        if (_editorMode == EditorMode.Read || _activeDocumentSession == null)
            return false;

        var controller = GetActiveEditorState().Controller;
        return controller.CanRedo || (controller is TextDocumentEditorController && _editorMode == EditorMode.Visual && _visualReplacementHistory.CanRedo);
    }

    private void UndoMenuItem_Click(object sender, RoutedEventArgs e) => UndoActiveSurface();
}
