/*
 * Runs the main window's email and HTML document work. It saves an EML message through a loop that
 * picks, checks and retries a destination. It creates new HTML and email documents and opens HTML
 * files. It also keeps the formatting toolbar, the paragraph-style menu and the Markdown toggles
 * matched to the active session's format profile and editor mode. The create methods, and opening
 * a file not already open, return at once while _isDocumentTransitioning, _isSaving,
 * _isSavePreparing or _closeWorkflowRunning is set; they set the transition flag themselves and
 * clear it in finally. Each keeps a new workspace in a local until a session owns it, and disposes
 * it on any earlier exit.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.TextFormatting;
using System.Windows.Threading;
using ICSharpCode.AvalonEdit;
using ICSharpCode.AvalonEdit.Editing;
using Microsoft.Win32;
using CalleVia.Editor;
using CalleVia.Html;
using CalleVia.Models;
using CalleVia.Services;
using CalleVia.Views;

namespace CalleVia;

using DocumentFormat = CalleVia.Models.DocumentFormat;

public partial class MainWindow
{
    /// <summary>
    /// Saves the session's email workspace and returns true only when the save service gives back a
    /// result. Each pass of the loop settles a destination, checks its format and protection,
    /// captures a precondition, prepares the editor, asks for any consent and then calls the save
    /// service. A recoverable outcome either clears the destination and loops back to the dialog,
    /// or ends with false. This lets the user pick another path without starting the command again.
    /// </summary>
    private async Task<bool> SaveEmailDocumentAsync(DocumentSession session, bool saveAs, bool automatic)
    {
        // Email messages are never saved automatically.
        if (automatic)
        {
            return false;
        }

        var email = GetEditorState(session).RequireEmail();

        var workspace = email.TypedWorkspace;
        // A Refused disposition blocks Save As as well as Save. The capability message is shown
        // when there is one, and a fixed text otherwise.
        if (workspace.EditCapabilities.SaveDisposition == EmailSaveDisposition.Refused)
        {
            ShowToast(workspace.EditCapabilities.Message ?? "This protected email message cannot be edited or saved.");
            return false;
        }

        // Save As starts with no destination, so the dialog is shown. A plain Save reuses the
        // session path, and a draft without a path also falls through to the dialog.
        string? destination = saveAs ? null : session.Path;
        // Holds a path this call must not write to: the source of a SaveAsOnly message, or a
        // destination that just proved read-only or changed on disk.
        string? protectedDestination = null;
        EmlDestinationPrecondition? destinationPrecondition = null;

        while (true)
        {
            var capabilities = workspace.EditCapabilities;
            // Capabilities are read again on each pass. A dirty SaveAsOnly message always goes to
            // the dialog, and ??= keeps any path that is already protected instead of replacing it
            // with the source path.
            if (workspace.IsDirty && capabilities.SaveDisposition == EmailSaveDisposition.SaveAsOnly)
            {
                protectedDestination ??= workspace.SourcePath;
                destination = null;
            }

            if (string.IsNullOrWhiteSpace(destination))
            {
                // Canceling the dialog ends the save with false and leaves the session as it was.
                destination = SelectEmailSaveDestination(session);
                if (destination is null)
                {
                    return false;
                }
                if (IsParkedSaveDestination(destination))
                {
                    return false;
                }

                // If another session already holds the chosen path, that session is activated and
                // the save stops. The same session is allowed, so Save As onto its own file goes
                // on.
                var existing = _documentSessionManager.FindByPath(destination);
                if (existing is not null && !ReferenceEquals(existing, session))
                {
                    ActivateDocumentSession(existing, captureCurrent: false, queueRefresh: true);
                    ShowToast($"{existing.DisplayName} is already open");
                    return false;
                }
            }

            // Only a path the registry maps to EmailRfc822 is accepted. An unknown extension or
            // any other format clears the destination, and the next pass shows the dialog again.
            if (!DocumentFormatRegistry.TryGetFormat(destination, out var destinationFormat) ||
                destinationFormat is not DocumentFormat.EmailRfc822)
            {
                ShowToast("Email messages must be saved with the .eml extension.");
                destination = null;
                destinationPrecondition = null;
                continue;
            }

            // The destination is compared with the protected path, so the loop cannot write over a
            // protected original or a path that just failed.
            if (protectedDestination is not null && PathsEqual(destination, protectedDestination))
            {
                ShowToast("Choose a different filename so the protected original email stays unchanged.");
                destination = null;
                destinationPrecondition = null;
                continue;
            }

            // Capture the destination decision that the user reviewed before any confirmation
            // or potentially slow surface synchronization, then revalidate it at the atomic commit.
            if (destinationPrecondition is null &&
                (saveAs || workspace.SourcePath is null || !PathsEqual(destination, workspace.SourcePath)))
            {
                // A precondition is captured only for a new target: Save As, a workspace without a
                // source path, or a path other than the source. An IO or access error while
                // inspecting it is reported, and the loop returns to the dialog with the
                // precondition reset.
                try
                {
                    destinationPrecondition = await _emlSaveService.CaptureDestinationPreconditionAsync(destination).ConfigureAwait(true);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    ShowToast($"That EML destination can't be used · {ex.Message}");
                    destination = null;
                    destinationPrecondition = null;
                    continue;
                }
            }

            // The editor is prepared after the destination checks. Dirty state and capabilities
            // are then read again below, and a false result ends the save.
            if (!await PrepareDocumentEditorForSnapshotAsync(session, "saving this email message").ConfigureAwait(true))
            {
                return false;
            }

            EmlUnsignedCopyConsent? unsignedCopyConsent = null;
            capabilities = workspace.EditCapabilities;
            // Consent is asked only for a dirty message whose capabilities require it. No is the
            // default button, and declining ends the save with false.
            if (workspace.IsDirty && capabilities.RequiresUnsignedCopyConsent)
            {
                var response = MessageBox.Show(
                    this,
                    "This message contains unverified transport-authentication metadata such as DKIM, ARC, SPF, or Authentication-Results. Editing invalidates that metadata.\n\nCreate this exact EML as an unsigned copy and remove the stale transport-authentication fields? The original message will remain unchanged.",
                    "Create unsigned email copy?",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning,
                    MessageBoxResult.No);
                if (response != MessageBoxResult.Yes)
                {
                    ShowToast("Email save canceled · original authentication metadata preserved");
                    return false;
                }

                // The consent is issued for this exact destination and goes to the save service
                // together with the precondition.
                unsignedCopyConsent = workspace.AuthorizeUnsignedCopy(destination);
            }

            EmlDocumentSaveResult? result = null;
            Exception? recoverableFailure = null;

            // _isSaving stays set for the service call. The finally below clears it and refreshes
            // status and command state whether the save returned, failed recoverably or threw.
            _isSaving = true;
            CommandManager.InvalidateRequerySuggested();
            SaveStateText.Text = "Saving email message…";
            try
            {
                result = await _emlSaveService.SaveAsync(
                    workspace,
                    destination,
                    new EmlSaveOptions(unsignedCopyConsent, destinationPrecondition)).ConfigureAwait(true);
            }
            catch (Exception ex) when (
                ex is EmlSourceConflictException or EmlDestinationConflictException
                or EmlReadOnlyDestinationException
                or EmlMutationNotSupportedException or EmlValidationException or EmlFidelityException)
            {
                // Only the six listed exception types are kept for handling below. Any other
                // exception leaves the method once finally has run.
                recoverableFailure = ex;
            }
            finally
            {
                _isSaving = false;
                UpdateSaveStatus();
                CommandManager.InvalidateRequerySuggested();
            }

            if (result is not null)
            {
                // Session fields come from the save result, not from the requested destination.
                session.Path = DocumentSessionManager.NormalizePath(result.Path);
                session.DisplayName = Path.GetFileName(session.Path);
                session.LastWriteTimeUtc = result.LastWriteTimeUtc;
                System.Diagnostics.Debug.Assert(!email.IsDirty, "The EML workspace must finish dirty and saved in the same model action.");
                session.IsDirty = email.IsDirty;
                session.IsReadOnly = workspace.EditCapabilities.SaveDisposition == EmailSaveDisposition.Refused;
                session.IsWelcome = false;
                // The window-level path, name, timestamp and dirty state are refreshed only when
                // the saved session is the one on screen.
                if (ReferenceEquals(session, _activeDocumentSession))
                {
                    _currentPath = session.Path;
                    _displayName = session.DisplayName;
                    _lastWriteTimeUtc = session.LastWriteTimeUtc;
                    RefreshSourceAccessStatus(preserveOwnerOnlyReadOnly: true);
                    SetDirty(email.IsDirty);
                    UpdateDocumentFormatUi(session);
                    RefreshEmailDocumentStatus(session, email);
                }
                AddRecentFile(session.Path);
                // N0 prints the notice count with group separators and no decimals, so 1204
                // notices read as 1,204.
                ShowToast(email.IsDirty
                    ? $"Saved {session.DisplayName} · newer edits remain unsaved"
                    : result.Diagnostics.Count > 0
                        ? $"Saved {session.DisplayName} · {result.Diagnostics.Count:N0} MIME notice(s)"
                        : $"Saved {session.DisplayName}");
                return true;
            }

            // A read-only destination becomes the protected path, so choosing it again is refused
            // by the check above. The precondition is cleared so it is captured again for the next
            // choice.
            if (recoverableFailure is EmlReadOnlyDestinationException)
            {
                ShowToast("The EML destination is read-only. Choose a different path.");
                protectedDestination = destination;
                destination = null;
                destinationPrecondition = null;
                continue;
            }

            // A source or destination conflict means the file changed on disk. Yes, the default,
            // turns the save into a copy with the conflicting path protected; No ends with false.
            if (recoverableFailure is EmlSourceConflictException or EmlDestinationConflictException)
            {
                var response = MessageBox.Show(
                    this,
                    "The EML changed outside CalleVia. The external revision will not be overwritten.\n\nSave your edits as a separate copy?",
                    "Email file changed",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning,
                    MessageBoxResult.Yes);
                if (response != MessageBoxResult.Yes)
                {
                    ShowToast("Email save canceled · external changes preserved");
                    return false;
                }

                protectedDestination = destination;
                destination = null;
                destinationPrecondition = null;
                continue;
            }

            // From here on, recoverableFailure is one of the three content errors and is shown as
            // a toast. The throw covers any other held exception and the case where neither a
            // result nor a failure was set.
            if (recoverableFailure is not (EmlMutationNotSupportedException or EmlValidationException or EmlFidelityException))
            {
                throw recoverableFailure ?? new InvalidOperationException("The email save did not complete.");
            }

            ShowToast($"Email wasn't saved · {recoverableFailure.Message}");
            return false;
        }
    }

    /// <summary>
    /// Shows the EML save dialog and returns the chosen file name, or null when it is canceled. The
    /// suggested name reuses the display name's stem, so a session named Notes.eml suggests
    /// Notes.eml again.
    /// </summary>
    private string? SelectEmailSaveDestination(DocumentSession session)
    {
        var stem = Path.GetFileNameWithoutExtension(session.DisplayName);
        // A blank stem, or one matching the untitled name in any letter case, becomes the
        // canonical spelling; untitled email.eml therefore suggests Untitled Email.eml.
        if (string.IsNullOrWhiteSpace(stem) || stem.Equals("Untitled Email", StringComparison.OrdinalIgnoreCase))
        {
            stem = "Untitled Email";
        }

        var dialog = new SaveFileDialog
        {
            Title = "Save email message",
            Filter = "Email message (*.eml)|*.eml",
            DefaultExt = ".eml",
            AddExtension = true,
            OverwritePrompt = true,
            FileName = stem + ".eml",
            ClientGuid = FileDialogLocation.SaveDocumentClientGuid
        };

        // DefaultDirectory is set only when a default folder resolves, and InitialDirectory only
        // when the session path yields a folder. Either one may stay unset.
        var defaultDirectory = FileDialogLocation.ResolveSafeDefaultDirectory();
        if (defaultDirectory is not null)
        {
            dialog.DefaultDirectory = defaultDirectory;
        }
        var directory = FileDialogLocation.ResolveDocumentDirectory(session.Path);
        if (directory is not null)
        {
            dialog.InitialDirectory = directory;
        }

        return dialog.ShowDialog(this) == true ? dialog.FileName : null;
    }

    /// <summary>
    /// Copies the email controller's workspace state into its session whenever the controller
    /// reports a change, and into window state when that session is active. Senders that are not
    /// email controllers, and controllers with no session, are ignored.
    /// </summary>
    private void EmailEditor_StateChanged(object? sender, EventArgs args)
    {
        if (sender is not EmailDocumentEditorController email)
        {
            return;
        }

        var session = FindSession(email);
        if (session is null)
        {
            return;
        }

        var info = email.TypedWorkspace;
        // Path is copied even when it is null, but the display name changes only for a non-blank
        // source, so an unsaved draft keeps its current name.
        session.Path = info.SourcePath;
        if (!string.IsNullOrWhiteSpace(info.SourcePath))
        {
            session.DisplayName = Path.GetFileName(info.SourcePath);
        }
        session.LastWriteTimeUtc = info.LastWriteTimeUtc;
        session.Mode = email.Mode;
        session.IsDirty = email.IsDirty;
        session.IsReadOnly = info.EditCapabilities.SaveDisposition == EmailSaveDisposition.Refused;

        // Mode, dirty flag, status and command targets are window-wide, so only the active session
        // updates them; history buttons and command state are refreshed for every change.
        if (ReferenceEquals(session, _activeDocumentSession))
        {
            _editorMode = email.Mode;
            SetDirty(email.IsDirty, refreshSourceAccessAfterSave: false);
            RefreshEmailDocumentStatus(session, email);
            UpdateEditingCommandTargets();
        }

        UpdateHistoryButtons();
        CommandManager.InvalidateRequerySuggested();
    }

    /// <summary>
    /// Sends the controller's own save request through the general save path for the controller's
    /// session, which need not be the active one.
    /// </summary>
    private async void EmailEditor_SaveRequested(object? sender, EventArgs args)
    {
        if (sender is EmailDocumentEditorController email && FindSession(email) is { } session)
        {
            await ExecuteGuardedAsync(() => SaveDocumentAsync(saveAs: false, automatic: false, session)).ConfigureAwait(true);
        }
    }

    /// <summary>
    /// Returns true only when there is an editable active session, shell commands may run, and the
    /// target is the visible, writable active rich-text editor or the source editor's TextArea with
    /// a document. Any other element, including hidden or read-only editors, gives false.
    /// </summary>
    private bool CanEditContextTarget(IInputElement? target)
    {
        var session = _activeDocumentSession;
        if (session is null || session.IsReadOnly || !CanExecuteShellCommand())
        {
            return false;
        }

        return target switch
        {
            RichTextBox editor when editor.IsVisible && !editor.IsReadOnly => ReferenceEquals(ActiveRichTextEditor, editor),
            TextArea textArea when textArea.IsVisible && textArea.Document is not null =>
                ReferenceEquals(Editor.TextArea, textArea) && !Editor.IsReadOnly,
            _ => false
        };
    }

    /// <summary>
    /// Inserts the picked emoji into the target. The target is checked before and after the modal
    /// picker, and the active session must be unchanged, because other window events can run while
    /// the dialog is open.
    /// </summary>
    private void InsertEmojiFromPicker(IInputElement? target)
    {
        if (!CanEditContextTarget(target))
        {
            return;
        }

        var session = _activeDocumentSession;
        var picker = new EmojiPickerDialog
        {
            Owner = this,
            CaptionTheme = _themeManager.Current
        };
        if (picker.ShowDialog() != true
            || picker.SelectedEmoji is null
            || !ReferenceEquals(_activeDocumentSession, session)
            || !CanEditContextTarget(target))
        {
            return;
        }

        switch (target)
        {
            case RichTextBox richTextBox:
                // Text documents insert through MarkdownVisualFormatting.InsertPlainText. Other
                // rich text replaces the selection in one change block and then collapses the
                // selection to its end, so the caret sits after the emoji.
                if (IsActiveTextDocument)
                {
                    MarkdownVisualFormatting.InsertPlainText(richTextBox, picker.SelectedEmoji);
                }
                else
                {
                    using (richTextBox.DeclareChangeBlock())
                    {
                        richTextBox.Selection.Text = picker.SelectedEmoji;
                        var cursor = richTextBox.Selection.End;
                        richTextBox.Selection.Select(cursor, cursor);
                    }
                }
                richTextBox.Focus();
                break;
            // In AvalonEdit, an empty selection makes ReplaceSelectionWithText insert at the
            // caret.
            case TextArea textArea:
                textArea.Selection.ReplaceSelectionWithText(picker.SelectedEmoji);
                textArea.Focus();
                break;
        }
    }

    /// <summary>
    /// Maps the active session's format, or null when there is no session, to a profile. Every
    /// handler below reads it fresh, so the profile follows session switches.
    /// </summary>
    private DocumentFormattingProfile ActiveFormattingProfile =>
        DocumentFormattingProfiles.For(_activeDocumentSession?.Format);

    /// <summary>
    /// Replaces each style item's header with a rendered preview when this submenu opens.
    /// OriginalSource is compared because SubmenuOpened bubbles up from nested submenus.
    /// </summary>
    private void ParagraphStyleMenu_SubmenuOpened(object sender, RoutedEventArgs e)
    {
        if (!ReferenceEquals(sender, e.OriginalSource) || sender is not MenuItem submenu ||
            ActiveFormattingProfile is not (DocumentFormattingProfile.Markdown or DocumentFormattingProfile.Word))
        {
            return;
        }
        ParagraphStylePreview.SetPopupMaxHeight(
            submenu,
            ParagraphStylePreview.PopupHeight(SystemParameters.WorkArea.Height, ActualHeight));

        foreach (var item in submenu.Items.OfType<MenuItem>())
        {
            // Only items tagged 0 to 6 get a preview, with 0 standing for Paragraph as in the
            // style header. A tag of 7, a non-number or no tag leaves the item as it is.
            if (!int.TryParse((item.Tag ?? string.Empty).ToString(), out var level)
                || level is < 0 or > 6)
            {
                continue;
            }
            // The label text is taken from AccessText or from the header's string form, so the
            // preview renders plain text.
            string title = item.Header is AccessText accessText
                ? accessText.Text
                : (item.Header ?? string.Empty).ToString();
            item.Header = ActiveFormattingProfile == DocumentFormattingProfile.Word
                ? ParagraphStylePreview.Word(title, level, VisualEditor.Document)
                : ParagraphStylePreview.Markdown(title, level, _textZoomPercent);
            // Underscores mark access keys in WPF headers, so they are removed from the accessible
            // name; _Heading 1 is read as Heading 1.
            AutomationProperties.SetName(item, title.Replace("_", string.Empty));
        }
    }

    private void RefreshFormattingToolbar()
    {
        if (FormattingToolbar is null)
        {
            return;
        }

        var profile = ActiveFormattingProfile;
        bool htmlActive = profile == DocumentFormattingProfile.Html;
        // For HTML, the toolbar and the HTML actions appear only in Split or Visual mode. Any
        // profile also needs to be other than None, outside focus mode and not in Read mode.
        bool htmlVisualSurfaceActive = htmlActive &&
            _editorMode is EditorMode.Split or EditorMode.Visual;
        FormattingToolbar.Visibility =
            profile != DocumentFormattingProfile.None &&
            (!htmlActive || htmlVisualSurfaceActive) &&
            !_isFocusMode &&
            _editorMode != EditorMode.Read
                ? Visibility.Visible
                : Visibility.Collapsed;

        QuickFormatActions.Visibility = Visibility.Visible;
        MarkdownQuickFormatActions.Visibility = profile == DocumentFormattingProfile.Markdown
            ? Visibility.Visible
            : Visibility.Collapsed;
        WordQuickFormatActions.Visibility = profile == DocumentFormattingProfile.Word
            ? Visibility.Visible
            : Visibility.Collapsed;
        HtmlQuickFormatActions.Visibility = htmlVisualSurfaceActive
            ? Visibility.Visible
            : Visibility.Collapsed;
        // Because of &&, RequireHtml is reached only while the HTML visual surface is active. The
        // actions are enabled only when that controller reports an editable visual selection.
        HtmlQuickFormatActions.IsEnabled = htmlVisualSurfaceActive &&
            GetActiveEditorState().RequireHtml().CanFormatVisualSelection;
        HtmlQuickFormatActions.ToolTip = HtmlQuickFormatActions.IsEnabled
            ? null
            : "HTML formatting requires an editable Visual selection.";
        // A read-only or missing session disables the whole toolbar and explains why in its
        // tooltip.
        bool editable = _activeDocumentSession is { IsReadOnly: false };
        FormattingToolbar.IsEnabled = editable;
        FormattingToolbar.ToolTip = editable ? null : "This document is read-only.";
        RefreshMarkdownFormattingState();
    }

    /// <summary>
    /// The Visual selection is queried only in Visual mode. In other modes formatted stays null, so
    /// the actions stay enabled, the toggles read off and the menu header reads Paragraph style.
    /// </summary>
    private void RefreshMarkdownFormattingState()
    {
        if (MarkdownStyleMenu is null || ActiveFormattingProfile != DocumentFormattingProfile.Markdown)
        {
            return;
        }

        bool visual = _editorMode == EditorMode.Visual;
        var formatted = visual
            ? MarkdownSelectionFormatting.Query(VisualEditor)
            : null;
        MarkdownQuickFormatActions.IsEnabled = formatted?.CanFormat ?? true;
        MarkdownQuickFormatActions.ToolTip = (formatted is { CanFormat: false })
            ? "This selection contains source-only content, code, or too many paragraphs. Edit its syntax in Source mode."
            : null;
        ToolTipService.SetShowOnDisabled(MarkdownQuickFormatActions, true);

        MarkdownStyleMenu.IsEnabled = formatted?.CanStyle ?? true;
        // Heading 0 reads Paragraph and heading 3 reads Heading 3. A null heading in Visual mode
        // shows Mixed styles.
        MarkdownStyleMenu.Header = visual
            ? formatted?.Heading is int level
                ? level == 0 ? "Paragraph" : $"Heading {level}"
                : "Mixed styles"
            : "Paragraph style";
        AutomationProperties.SetItemStatus(MarkdownStyleMenu, MarkdownStyleMenu.Header.ToString());
        MarkdownStyleMenu.ToolTip = formatted is { CanStyle: false }
            ? "Choose ordinary paragraphs or headings outside a list or table to change paragraph style."
            : "Paragraph style — changes document structure, not font size";
        ToolTipService.SetShowOnDisabled(MarkdownStyleMenu, true);

        foreach (var item in MarkdownStyleMenu.Items.OfType<MenuItem>())
        {
            item.IsCheckable = true;
            // An item is checked only in Visual mode, and only when its numeric tag equals the
            // selection's heading level; an item without a numeric tag stays unchecked.
            item.IsChecked = visual &&
                int.TryParse((item.Tag ?? string.Empty).ToString(), out var tagLevel) &&
                formatted?.Heading == tagLevel;
        }

        SetMarkdownToggle(MarkdownBoldToggle, formatted?.Bold, visual);
        SetMarkdownToggle(MarkdownItalicToggle, formatted?.Italic, visual);
        SetMarkdownToggle(MarkdownBulletsToggle, formatted?.Bullets, visual);
        SetMarkdownToggle(MarkdownNumberingToggle, formatted?.Numbering, visual);
        SetMarkdownToggle(MarkdownQuoteToggle, formatted?.Quote, visual);
    }

    /// <summary>
    /// Outside Visual mode the toggle is cleared and announced as inserting syntax. In Visual mode
    /// a null value puts the toggle in its indeterminate state and announces Mixed.
    /// </summary>
    private static void SetMarkdownToggle(ToggleButton button, bool? value, bool visual)
    {
        button.IsChecked = visual ? value : false;
        AutomationProperties.SetItemStatus(button,
            !visual ? "Insert Markdown syntax" : value == null ? "Mixed" : value == true ? "On" : "Off");
    }

    /// <summary>
    /// Runs the HTML visual formatting command named by the button's string Tag. It does nothing
    /// for a tag that does not parse, for a profile other than HTML, or for a read-only session.
    /// </summary>
    private void HtmlFormat_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: string tag } ||
            !CanExecuteShellCommand() ||
            ActiveFormattingProfile != DocumentFormattingProfile.Html ||
            _activeDocumentSession is not { IsReadOnly: false })
        {
            return;
        }

        // A link gets the same placeholder address as Insert Link in the Markdown editors; the
        // user edits it in source.
        if (Enum.TryParse<HtmlVisualFormattingCommand>(tag, out var command))
        {
            GetActiveEditorState().RequireHtml().ExecuteVisualFormatting(
                command, command == HtmlVisualFormattingCommand.Link ? "https://example.com" : null);
        }
    }

    /// <summary>
    /// Runs the button's command on mouse-down and marks the event handled, which stops the
    /// button's own click handling, so the command runs here once.
    /// </summary>
    private void FormattingButton_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is not ButtonBase { Command: { } command } button)
        {
            return;
        }
        e.Handled = true;
        // Routed commands get the window as their target, so CanExecute and Execute are routed
        // from the window rather than from the button.
        if (command is RoutedCommand routed)
        {
            if (routed.CanExecute(button.CommandParameter, this))
            {
                routed.Execute(button.CommandParameter, this);
            }
        }
        else if (command.CanExecute(button.CommandParameter))
        {
            command.Execute(button.CommandParameter);
        }
        // A Word formatting refresh is scheduled after every press, whether or not the command
        // ran.
        ScheduleWordFormattingRefresh();
    }

    /// <summary>
    /// Creates an untitled HTML session in Visual mode. The workspace belongs to the session once
    /// CreateHtmlDocumentSession returns; before that, any exit disposes it in finally.
    /// </summary>
    private async Task NewHtmlDocumentAsync()
    {
        if (_isDocumentTransitioning || _isSaving || _isSavePreparing || _closeWorkflowRunning)
        {
            return;
        }

        _isDocumentTransitioning = true;
        CommandManager.InvalidateRequerySuggested();
        HtmlDocumentWorkspace? workspace = null;
        bool workspaceOwnershipTransferred = false;
        try
        {
            if (!await PrepareActiveEditorForTransitionAsync("creating a new HTML document").ConfigureAwait(true))
            {
                return;
            }
            workspace = _htmlDocumentService.CreateUntitledWorkspace();
            var session = CreateHtmlDocumentSession(workspace, CreateUntitledHtmlName());
            workspaceOwnershipTransferred = true;
            _documentSessionManager.Add(session);
            ActivateDocumentSession(session, captureCurrent: false, queueRefresh: true);
            SetMode(EditorMode.Visual, persist: false);
            // The HTML controller is initialized after activation and mode selection, and focus
            // moves to the surface only once that has finished.
            await GetEditorState(session).RequireHtml().EnsureInitializedAsync().ConfigureAwait(true);
            FocusActiveSurface();
            ShowToast("Created a new HTML document");
        }
        finally
        {
            if (!workspaceOwnershipTransferred && workspace is not null)
            {
                await workspace.DisposeAsync().ConfigureAwait(true);
            }
            _isDocumentTransitioning = false;
            UpdateSaveStatus();
            CommandManager.InvalidateRequerySuggested();
        }
    }

    /// <summary>
    /// Starts an unsent draft (X-Unsent: 1) with the caret in Subject; having no path, it is saved
    /// with Save As.
    /// </summary>
    private async Task NewEmailDocumentAsync()
    {
        if (_isDocumentTransitioning || _isSaving || _isSavePreparing || _closeWorkflowRunning)
        {
            return;
        }

        _isDocumentTransitioning = true;
        CommandManager.InvalidateRequerySuggested();
        EmlDocumentWorkspace? workspace = null;
        bool workspaceOwnershipTransferred = false;
        try
        {
            if (!await PrepareActiveEditorForTransitionAsync("creating a new email").ConfigureAwait(true))
            {
                return;
            }
            // If creation fails, workspace stays null, so finally has nothing to dispose.
            workspace = await new EmlComposeService(_emlDocumentService).CreateAsync().ConfigureAwait(true);
            var session = CreateEmailDocumentSession(workspace);
            workspaceOwnershipTransferred = true;
            // Unlike the HTML path, the session is added without activation and activated without
            // a queued refresh; focus then goes to the first compose field rather than the
            // surface.
            _documentSessionManager.Add(session, activate: false);
            ActivateDocumentSession(session, captureCurrent: false, queueRefresh: false);
            SetMode(EditorMode.Visual, persist: false);
            var controller = GetEditorState(session).RequireEmail();
            await controller.EnsureInitializedAsync().ConfigureAwait(true);
            controller.FocusInitialComposeField();
            ShowToast("Created a new email draft");
        }
        finally
        {
            if (!workspaceOwnershipTransferred && workspace is not null)
            {
                await workspace.DisposeAsync().ConfigureAwait(true);
            }
            _isDocumentTransitioning = false;
            UpdateSaveStatus();
            CommandManager.InvalidateRequerySuggested();
        }
    }

    private string CreateUntitledHtmlName() =>
        CreateUntitledHtmlName(DocumentSessions);

    /// <summary>
    /// Returns the first free untitled HTML name, comparing display names without regard to case.
    /// With sessions named Untitled HTML and untitled html 2, the loop tries Untitled HTML 2, finds
    /// it taken, and returns Untitled HTML 3. The bare name counts as the first, so no name ends in
    /// 1.
    /// </summary>
    internal static string CreateUntitledHtmlName(IEnumerable<DocumentSession> sessions)
    {
        ArgumentNullException.ThrowIfNull(sessions);
        var names = sessions.Select(session => session.DisplayName)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (!names.Contains("Untitled HTML"))
        {
            return "Untitled HTML";
        }

        for (int number = 2; ; number++)
        {
            var candidate = $"Untitled HTML {number}";
            if (!names.Contains(candidate))
            {
                return candidate;
            }
        }
    }

    /// <summary>
    /// Opens an HTML file, or switches to the session that already holds it. A new path is read
    /// before the active editor is prepared, so a failed read leaves the current document
    /// untouched.
    /// </summary>
    private async Task OpenHtmlDocumentAsync(string path)
    {
        if (_isDocumentTransitioning || _isSaving || _isSavePreparing || _closeWorkflowRunning)
        {
            return;
        }

        string fullPath = DocumentSessionManager.NormalizePath(path);
        var existing = _documentSessionManager.FindByPath(fullPath);
        if (existing is not null)
        {
            // Switching to an already open file only needs the active editor prepared; this branch
            // never sets the transition flag.
            if (!await PrepareActiveEditorForTransitionAsync("opening another document"))
            {
                return;
            }

            ActivateDocumentSession(existing, captureCurrent: false, queueRefresh: true);
            SetMode(EditorMode.Visual, persist: false);
            FocusActiveSurface();
            ShowToast($"Switched to {existing.DisplayName}");
            return;
        }

        _isDocumentTransitioning = true;
        CommandManager.InvalidateRequerySuggested();
        HtmlDocumentWorkspace? openedWorkspace = null;
        bool workspaceOwnershipTransferred = false;
        try
        {
            SaveStateText.Text = "Opening HTML document…";
            var adapter = _documentFormatAdapters.Get(DocumentFormat.Html);
            openedWorkspace = (HtmlDocumentWorkspace)await adapter.OpenAsync(fullPath).ConfigureAwait(true);
            // A workspace without a source path is rejected. finally then disposes it, since no
            // session owns it yet.
            string openedPath = openedWorkspace.SourcePath
                ?? throw new InvalidDataException("The opened HTML workspace did not retain its source path.");

            if (!await PrepareActiveEditorForTransitionAsync("opening another document").ConfigureAwait(true))
            {
                return;
            }

            // A reusable placeholder is replaced rather than kept next to the opened file. The
            // active reference is cleared, the placeholder leaves the manager, and its editor
            // state is disposed before the new session is added.
            var placeholder = CanReuseActivePlaceholder() ? _activeDocumentSession : null;
            var session = CreateHtmlDocumentSession(openedWorkspace);
            workspaceOwnershipTransferred = true;
            if (placeholder is not null)
            {
                _activeDocumentSession = null;
                _documentSessionManager.Remove(placeholder);
                if (_documentEditorStates.Remove(placeholder.Id, out var editorState))
                {
                    await editorState.DisposeAsync().ConfigureAwait(true);
                }
            }

            _documentSessionManager.Add(session);
            ActivateDocumentSession(session, captureCurrent: false, queueRefresh: true);
            SetMode(EditorMode.Visual, persist: false);
            await GetEditorState(session).RequireHtml().EnsureInitializedAsync().ConfigureAwait(true);
            AddRecentFile(openedPath);
            ShowToast($"Opened {session.DisplayName}");
            FocusActiveSurface();
        }
        finally
        {
            // The workspace is disposed only when the read worked but no session took it, for
            // example when preparing the active editor returned false.
            if (!workspaceOwnershipTransferred && openedWorkspace is not null)
            {
                await openedWorkspace.DisposeAsync().ConfigureAwait(true);
            }
            _isDocumentTransitioning = false;
            UpdateSaveStatus();
            CommandManager.InvalidateRequerySuggested();
        }
    }
}
