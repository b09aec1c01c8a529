/*
 * Wires the window's WPF commands to async handlers, decides when each command may run, and opens
 * the documents the user picks. Bind and BindWordFormatting wrap each action in
 * ExecuteGuardedAsync, so cancellations are ignored and any other exception becomes an error box.
 * Each can-execute check in these bindings passes through CanExecuteShellCommand, which blocks
 * commands while a save, transition, close, overlay or pending prompt is active. Capability
 * predicates look at the active session's controller type, read-only flag and editor mode.
 * OpenDocumentAsync feeds each chosen file to OpenPathAsync, which picks a format adapter, reuses
 * a parked or already-open session where it can, and otherwise opens the file by editor kind.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using ICSharpCode.AvalonEdit.Document;
using CalleVia.Commands;
using CalleVia.Editor;
using CalleVia.Models;
using CalleVia.Services;

namespace CalleVia;

using DocumentFormat = CalleVia.Models.DocumentFormat;

public partial class MainWindow
{
    /// <summary>
    /// OpenPathAsync uses this registry to match a path to a format adapter, and it rejects files
    /// with no adapter before the active editor is prepared for a transition.
    /// </summary>
    private readonly DocumentFormatAdapterRegistry _documentFormatAdapters;

    /// <summary>
    /// Each Bind pairs a command with an async action and an optional predicate, and Bind ANDs that
    /// predicate with CanExecuteShellCommand.
    /// </summary>
    private void ConfigureCommands()
    {
        Bind(AppCommands.NewDocument, NewDocumentAsync);
        Bind(AppCommands.NewHtmlDocument, NewHtmlDocumentAsync);
        Bind(AppCommands.NewEmailDocument, NewEmailDocumentAsync);
        Bind(AppCommands.OpenDocument, OpenDocumentAsync);
        Bind(AppCommands.OpenFolder, OpenFolderAsync);
        // Save and Save As differ only in the first argument to SaveDocumentAsync. Both are
        // disabled when no session is active or the session is read-only.
        Bind(AppCommands.SaveDocument, () => SaveDocumentAsync(false, false, null), CanSaveActiveDocument);
        Bind(AppCommands.SaveDocumentAs, () => SaveDocumentAsync(true, false, null), CanSaveActiveDocument);
        // Save multiple formats only needs an active session, so unlike Save it stays enabled for
        // read-only documents.
        Bind(AppCommands.SaveMultipleFormats, SaveMultipleFormatsAsync, () => _activeDocumentSession is not null);
        Bind(AppCommands.CloseDocument, () => CloseDocumentAsync(null));
        // The offset of +1 or -1 picks the neighbouring document in one direction or the other.
        Bind(AppCommands.NextDocument, () => SelectAdjacentDocumentAsync(1));
        Bind(AppCommands.PreviousDocument, () => SelectAdjacentDocumentAsync(-1));
        // Synchronous actions return Task.CompletedTask so they fit the Func<Task> that Bind
        // expects.
        Bind(AppCommands.Exit, () => { Close(); return Task.CompletedTask; });
        Bind(AppCommands.ToggleSidebar, () => { SetSidebar(!_isSidebarRequested, true); return Task.CompletedTask; });
        Bind(AppCommands.ToggleNotes, () => { SetNotesPanel(!_isNotesRequested, true); return Task.CompletedTask; });
        // Light switches to Dark, and any other current theme switches to Light.
        Bind(AppCommands.ToggleTheme, () => { ApplyTheme(_themeManager.Current == ThemeVariant.Light ? ThemeVariant.Dark : ThemeVariant.Light, true); return Task.CompletedTask; });
        Bind(AppCommands.ShowPalette, () => { ShowPalette(); return Task.CompletedTask; });
        Bind(AppCommands.ShowAbout, () => { ShowAbout(); return Task.CompletedTask; });

        // Visual mode has no extra predicate. The other modes ask the active controller through
        // SupportsMode, which also disables them when no session is open.
        Bind(AppCommands.SetVisualMode, () => SetModeTask(EditorMode.Visual));
        Bind(AppCommands.SetWriteMode, () => SetModeTask(EditorMode.Write), () => CanUseEditorMode(EditorMode.Write));
        Bind(AppCommands.SetSplitMode, () => SetModeTask(EditorMode.Split), () => CanUseEditorMode(EditorMode.Split));
        Bind(AppCommands.SetReadMode, () => SetModeTask(EditorMode.Read), () => CanUseEditorMode(EditorMode.Read));
        // From Visual this goes to Write. From any other mode, including Split or Read, it goes to
        // Visual. It is enabled only when Write is supported.
        Bind(AppCommands.ToggleVisualSource, () => SetModeTask(_editorMode == EditorMode.Visual ? EditorMode.Write : EditorMode.Visual), () => CanUseEditorMode(EditorMode.Write));
        Bind(AppCommands.ToggleFocusMode, () => { ToggleFocusMode(); return Task.CompletedTask; });
        Bind(AppCommands.ZoomIn, ZoomInActiveDocumentAsync, CanZoomInActiveDocument);
        Bind(AppCommands.ZoomOut, ZoomOutActiveDocumentAsync, CanZoomOutActiveDocument);
        Bind(AppCommands.ResetZoom, ResetActiveDocumentZoomAsync, CanResetActiveDocumentZoom);
        // With no document open, the capabilities fall back to Markdown's, so auto-save can still
        // be toggled.
        Bind(AppCommands.ToggleAutoSave, () => { ToggleAutoSave(); return Task.CompletedTask; }, () => ActiveFormatCapabilities.SupportsAutoSave);

        // Bold supplies a source action that wraps the selection in ** with the placeholder "bold
        // text", a visual-editor action and a Word operation. It is enabled for editable Markdown
        // or Word documents.
        Bind(
            AppCommands.Bold,
            () => FormatAsync(
                () => FormattingService.WrapSelection(Editor, "**", "**", "bold text"),
                () => EditingCommands.ToggleBold.Execute(null, VisualEditor),
                false,
                true,
                WordFormattingOperation.Bold),
            CanUseSafeRichTextFormatting);
        Bind(AppCommands.Italic, () => FormatAsync(() => FormattingService.WrapSelection(Editor, "*", "*", "italic text"), () => EditingCommands.ToggleItalic.Execute(null, VisualEditor), false, true, WordFormattingOperation.Italic), CanUseSafeRichTextFormatting);
        // Underline and alignment have only a Word predicate, so they go through
        // BindWordFormatting.
        BindWordFormatting(AppCommands.Underline, WordFormattingOperation.Underline);
        BindWordFormatting(AppCommands.AlignLeft, WordFormattingOperation.AlignLeft);
        BindWordFormatting(AppCommands.AlignCenter, WordFormattingOperation.AlignCenter);
        BindWordFormatting(AppCommands.AlignRight, WordFormattingOperation.AlignRight);
        BindWordFormatting(AppCommands.AlignJustify, WordFormattingOperation.AlignJustify);

        // Both the source path and the visual path insert the same fixed placeholder URL. Link is
        // enabled only when Markdown formatting is allowed.
        Bind(
            AppCommands.InsertLink,
            () => FormatAsync(
                () => FormattingService.WrapSelection(Editor, "[", "](https://example.com)", "link text"),
                () => MarkdownVisualFormatting.InsertLink(VisualEditor, "https://example.com"),
                false,
                false,
                null),
            CanUseMarkdownFormatting);
        Bind(AppCommands.InsertCode, () => FormatAsync(() => FormattingService.WrapSelection(Editor, "`", "`", "code"), () => MarkdownVisualFormatting.ToggleInlineCode(VisualEditor), false, false, null), CanUseMarkdownFormatting);
        Bind(AppCommands.InsertQuote, () => FormatBlockAsync(() => FormattingService.ToggleLinePrefix(Editor, "> "), () => MarkdownVisualFormatting.ToggleBlockQuote(VisualEditor), null), CanUseMarkdownFormatting);
        // Lists are enabled for Word as well as Markdown, so they route through ToggleListAsync
        // instead of a Markdown-only helper.
        Bind(AppCommands.InsertBulletList, () => ToggleListAsync(false), CanUseSafeRichTextFormatting);
        Bind(AppCommands.InsertNumberedList, () => ToggleListAsync(true), CanUseSafeRichTextFormatting);
        Bind(AppCommands.InsertTaskList, () => FormatBlockAsync(() => FormattingService.ToggleLinePrefix(Editor, "- [ ] "), () => MarkdownVisualFormatting.ToggleTask(VisualEditor), null), CanUseMarkdownFormatting);
        Bind(AppCommands.InsertCodeBlock, ToggleCodeBlockAsync, CanUseMarkdownFormatting);
        // The table text is a header row, a separator and one data row of two columns. The source
        // form ends with a newline and the visual form does not.
        Bind(
            AppCommands.InsertTable,
            () => FormatAsync(
                () => FormattingService.InsertBlock(Editor, "| Column | Column |\n| --- | --- |\n| Value | Value |\n", -1),
                () => MarkdownVisualFormatting.InsertMarkdownTable(VisualEditor, "| Column | Column |\n| --- | --- |\n| Value | Value |"),
                true,
                false,
                null),
            CanUseMarkdownFormatting);
        Bind(AppCommands.InsertRule, () => FormatAsync(() => FormattingService.InsertBlock(Editor, "\n---\n", -1), () => MarkdownVisualFormatting.InsertThematicBreak(VisualEditor), true, false, null), CanUseMarkdownFormatting);

        // Find is bound directly rather than through Bind, so it has no async error guard. It
        // still respects CanExecuteShellCommand.
        CommandBindings.Add(new CommandBinding(
            ApplicationCommands.Find,
            (_, args) =>
            {
                args.Handled = true;
                OpenFind();
            },
            (_, args) =>
            {
                args.CanExecute = CanExecuteShellCommand();
                args.Handled = true;
            }));

        // Cut, Copy, Paste and SelectAll are taken only when the active controller implements the
        // clipboard interface. Otherwise the command is left unhandled for other bindings.
        AddNativeClipboardBinding(ApplicationCommands.Cut, controller => controller.Cut());

        CommandBindings.Add(new CommandBinding(
            ApplicationCommands.Replace,
            (_, args) =>
            {
                args.Handled = true;
                OpenDocumentReplace();
            },
            (_, args) =>
            {
                args.Handled = true;
                args.CanExecute = CanExecuteShellCommand();
            }));

        AddNativeClipboardBinding(ApplicationCommands.Copy, controller => controller.Copy());
        AddNativeClipboardBinding(ApplicationCommands.Paste, controller => controller.Paste());
        AddNativeClipboardBinding(ApplicationCommands.SelectAll, controller => controller.SelectAll());
    }

    /// <summary>
    /// The value that execute returns becomes Handled, so a controller that declines leaves the
    /// command free to keep routing.
    /// </summary>
    private void AddNativeClipboardBinding(ICommand command, Func<IDocumentClipboardController, bool> execute)
    {
        CommandBindings.Add(new CommandBinding(
            command,
            (_, args) =>
            {
                // If the Notes panel owns the edit commands, no session is active, or the
                // controller lacks clipboard support, the handler returns without marking the
                // command handled.
                if (NotesOwnEditCommands
                    || _activeDocumentSession is not { } session
                    || GetEditorState(session).Controller is not IDocumentClipboardController controller)
                    return;

                args.Handled = execute(controller);
            },
            (_, args) =>
            {
                // An early return here sets neither CanExecute nor Handled, so another binding
                // decides whether the command is enabled.
                if (NotesOwnEditCommands
                    || _activeDocumentSession is not { } session
                    || GetEditorState(session).Controller is not IDocumentClipboardController)
                {
                    return;
                }

                // Copy and SelectAll stay enabled for read-only sessions and in Read mode. Cut and
                // Paste also need an editable session outside Read mode.
                args.CanExecute = CanExecuteShellCommand()
                    && (command == ApplicationCommands.Copy
                        || command == ApplicationCommands.SelectAll
                        || (!session.IsReadOnly && _editorMode != EditorMode.Read));
                args.Handled = true;
            }));
    }

    /// <summary>
    /// A null canExecute counts as true.
    /// </summary>
    private void Bind(ICommand command, Func<Task> action, Func<bool>? canExecute = null)
    {
        CommandBindings.Add(new CommandBinding(
            command,
            async (_, args) =>
            {
                // Handled is set before the await because an async event handler returns to WPF at
                // its first await. Setting it later would have no effect on routing.
                args.Handled = true;
                await ExecuteGuardedAsync(action);
            },
            (_, args) =>
            {
                args.CanExecute = CanExecuteShellCommand() && (canExecute?.Invoke() ?? true);
                args.Handled = true;
            }));
    }

    /// <summary>
    /// Builds Word-only bindings. The named wordOperation argument lets the FormatAsync parameters
    /// in between keep their default values.
    /// </summary>
    private void BindWordFormatting(ICommand command, WordFormattingOperation operation)
    {
        CommandBindings.Add(new CommandBinding(
            command,
            async (_, args) =>
            {
                args.Handled = true;
                await ExecuteGuardedAsync(() => FormatAsync(
                    () => FormattingService.WrapSelection(Editor, string.Empty, string.Empty, "text"),
                    () => MarkdownVisualFormatting.ToggleInlineCode(VisualEditor),
                    wordOperation: operation));
            },
            (_, args) =>
            {
                args.CanExecute = CanExecuteShellCommand() && CanUseWordFormatting();
                args.Handled = true;
            }));
    }

    /// <summary>
    /// Returns false while a save, save preparation, document transition or close workflow runs,
    /// while the palette or About overlay is visible, or while an unsaved-changes, conflict or Word
    /// save-risk prompt is pending.
    /// </summary>
    private bool CanExecuteShellCommand() =>
        !_isSaving
        && !_isSavePreparing
        && !_isDocumentTransitioning
        && !_closeWorkflowRunning
        && PaletteOverlay.Visibility != Visibility.Visible
        && AboutOverlay.Visibility != Visibility.Visible
        && _unsavedCompletion is null
        && _conflictCompletion is null
        && _wordSaveRiskCompletion is null;

    /// <summary>
    /// These properties test the runtime type of the active session's controller. Each is false
    /// when no session is active.
    /// </summary>
    private bool IsActiveWordDocument =>
        _activeDocumentSession is not null
        && GetEditorState(_activeDocumentSession).Controller is WordDocumentEditorController;

    private bool IsActivePdfDocument =>
        _activeDocumentSession is not null
        && GetEditorState(_activeDocumentSession).Controller is PdfDocumentEditorController;

    private bool IsActiveHtmlDocument =>
        _activeDocumentSession is not null
        && GetEditorState(_activeDocumentSession).Controller is HtmlDocumentEditorController;

    private bool IsActiveEmailDocument =>
        _activeDocumentSession is not null
        && GetEditorState(_activeDocumentSession).Controller is EmailDocumentEditorController;

    /// <summary>
    /// Unlike the checks above, this one is true when no session is active.
    /// </summary>
    private bool IsActiveTextDocument =>
        _activeDocumentSession is null
        || GetEditorState(_activeDocumentSession).Controller is TextDocumentEditorController;

    /// <summary>
    /// Returns null when no session is active or the controller has no zoom support. The zoom
    /// predicates use that null case.
    /// </summary>
    private IDocumentZoomController? ActiveZoomController =>
        _activeDocumentSession is not null
            ? GetEditorState(_activeDocumentSession).Controller as IDocumentZoomController
            : null;

    /// <summary>
    /// With no session, the Markdown format's capabilities are used as the default.
    /// </summary>
    private DocumentFormatCapabilities ActiveFormatCapabilities =>
        _activeDocumentSession is null
            ? DocumentFormatRegistry.Get(DocumentFormat.Markdown).Capabilities
            : GetEditorState(_activeDocumentSession).Workspace.Definition.Capabilities;

    /// <summary>
    /// The property pattern is false for a null session, so Save is disabled when nothing is open.
    /// </summary>
    private bool CanSaveActiveDocument() => _activeDocumentSession is { IsReadOnly: false };

    private bool CanUseEditorMode(EditorMode mode) =>
        _activeDocumentSession is not null
        && GetEditorState(_activeDocumentSession).Controller.SupportsMode(mode);

    /// <summary>
    /// These are commands that have both a Markdown and a Word implementation.
    /// </summary>
    private bool CanUseSafeRichTextFormatting() => CanUseMarkdownFormatting() || CanUseWordFormatting();

    /// <summary>
    /// Word formatting needs an editable Word session in Visual mode while the Notes panel does not
    /// own the edit commands.
    /// </summary>
    private bool CanUseWordFormatting() =>
        !NotesOwnEditCommands
        && IsActiveWordDocument
        && _activeDocumentSession is { IsReadOnly: false }
        && _editorMode == EditorMode.Visual;

    /// <summary>
    /// Markdown formatting works in any mode except Read, so it covers the source, split and visual
    /// editors.
    /// </summary>
    private bool CanUseMarkdownFormatting() =>
        !NotesOwnEditCommands
        && ActiveFormattingProfile == DocumentFormattingProfile.Markdown
        && _activeDocumentSession is { IsReadOnly: false }
        && _editorMode != EditorMode.Read;

    /// <summary>
    /// Cancellations, including TaskCanceledException, end the action silently. Any other exception
    /// is shown with its message instead of escaping the async event handler.
    /// </summary>
    private async Task ExecuteGuardedAsync(Func<Task> action)
    {
        try
        {
            await action();
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                this,
                "CalleVia couldn't complete that action.\n\n" + ex.Message,
                "CalleVia",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    private async Task NewDocumentAsync()
    {
        // A second request during a transition, save or close returns silently.
        if (_isDocumentTransitioning || _isSaving || _isSavePreparing || _closeWorkflowRunning)
            return;

        // The flag and the requery disable the shell's commands while the current editor is
        // prepared for the transition.
        _isDocumentTransitioning = true;
        CommandManager.InvalidateRequerySuggested();
        try
        {
            // If preparation returns false, the method stops here, and finally still clears the
            // flag.
            if (!await PrepareActiveEditorForTransitionAsync("creating a new document"))
                return;

            // The new session is an untitled Markdown document with empty text, UTF-8 encoding and
            // that encoding's code page, 65001.
            var session = CreateDocumentSession(string.Empty, _documentSessionManager.CreateUntitledName(), null, null, "utf-8", System.Text.Encoding.UTF8.CodePage, false, false, DocumentFormat.Markdown);
            // The session is added inactive and then activated separately, with captureCurrent set
            // to false.
            _documentSessionManager.Add(session, activate: false);
            ActivateDocumentSession(session, captureCurrent: false, queueRefresh: true);
            SetMode(EditorMode.Visual, false);
            FocusActiveSurface();
        }
        finally
        {
            _isDocumentTransitioning = false;
            CommandManager.InvalidateRequerySuggested();
        }
    }

    private async Task OpenDocumentAsync()
    {
        // When no default directory resolves, the dialog keeps its own default location.
        var initialDirectory = FileDialogLocation.ResolveSafeDefaultDirectory();
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Open document",
            Filter = "Supported documents (*.pdf;*.docx;*.eml;*.html;*.htm;*.md;*.markdown;*.mdown;*.mkd;*.txt)|*.pdf;*.docx;*.eml;*.html;*.htm;*.md;*.markdown;*.mdown;*.mkd;*.txt|Email messages (*.eml)|*.eml|HTML documents (*.html;*.htm)|*.html;*.htm|PDF documents (*.pdf)|*.pdf|Word documents (*.docx)|*.docx|Markdown documents (*.md;*.markdown;*.mdown;*.mkd)|*.md;*.markdown;*.mdown;*.mkd|Text documents (*.txt)|*.txt|All files (*.*)|*.*",
            CheckFileExists = true,
            Multiselect = true,
            ClientGuid = FileDialogLocation.OpenDocumentClientGuid
        };

        if (initialDirectory is not null)
            dialog.DefaultDirectory = initialDirectory;

        // ShowDialog returns bool?, so a cancelled or dismissed dialog (false) opens nothing. The
        // selected files are opened one at a time, each awaited before the next.
        if (dialog.ShowDialog(this) == true)
            foreach (var file in dialog.FileNames)
                await OpenPathAsync(file);
    }

    private async Task OpenPathAsync(string path)
    {
        // Like NewDocumentAsync, this returns silently while another transition, save or close is
        // running.
        if (_isDocumentTransitioning || _isSaving || _isSavePreparing || _closeWorkflowRunning)
            return;

        // Files with no adapter get a toast. Explicitly unsupported paths, such as legacy or
        // macro-enabled Word files, get a more specific message.
        if (!_documentFormatAdapters.TryGetForPath(path, out var formatAdapter))
        {
            ShowToast(DocumentFormatRegistry.IsExplicitlyUnsupportedPath(path)
                ? "Legacy and macro-enabled Word files aren't supported. Save a .docx copy in Word first."
                : "That file type isn't supported yet.");
            return;
        }

        var formatDefinition = formatAdapter.Definition;

        if (!await PrepareActiveEditorForTransitionAsync("opening another document"))
            return;

        // If a parked session already owns this path, it is activated and converted to the target
        // format instead of opening a second session.
        var parkedOwner = FindParkedFileOwner(path);
        if (parkedOwner is not null)
        {
            ActivateDocumentSession(parkedOwner, captureCurrent: true, queueRefresh: true);
            await ConvertActiveDocumentAsync(formatDefinition.Format);
            return;
        }

        // Flow, paged, HTML and email documents use their own open routines. Markup and plain text
        // are handled inline here.
        switch (formatDefinition.EditorKind)
        {
            case DocumentEditorKind.FlowDocument:
                await OpenWordDocumentAsync(path);
                break;
            case DocumentEditorKind.PagedCanvas:
                await OpenPdfDocumentAsync(path);
                break;
            case DocumentEditorKind.Html:
                await OpenHtmlDocumentAsync(path);
                break;
            case DocumentEditorKind.Email:
                await OpenEmailDocumentAsync(path);
                break;
            case DocumentEditorKind.Markup:
            case DocumentEditorKind.PlainText:
            {
                // The path is normalized so that different spellings of the same file find the
                // session that is already open.
                var absolutePath = DocumentSessionManager.NormalizePath(path);
                var existing = _documentSessionManager.FindByPath(absolutePath);
                if (existing is not null)
                {
                    ActivateDocumentSession(existing, captureCurrent: true, queueRefresh: true);
                    SetMode(EditorMode.Visual, false);
                    FocusActiveSurface();
                    ShowToast("Switched to " + existing.DisplayName);
                    return;
                }

                _isDocumentTransitioning = true;
                CommandManager.InvalidateRequerySuggested();
                // The rich-text editor's read-only state is saved here so finally can restore it
                // after the editors are locked for the load.
                var openingVisualEditor = ActiveRichTextEditor;
                var previousVisualReadOnly = openingVisualEditor?.IsReadOnly;
                TextDocumentWorkspace? openedWorkspace = null;
                var workspaceOwnershipTransferred = false;

                try
                {
                    // Both editors are locked during the async load so the current document can't
                    // be changed while the file is read.
                    Editor.IsReadOnly = true;
                    if (openingVisualEditor is not null)
                        openingVisualEditor.IsReadOnly = true;
                    SaveStateText.Text = "Opening…";

                    // This cast needs the adapter for Markup and PlainText to return a
                    // TextDocumentWorkspace. Any other workspace type throws InvalidCastException.
                    openedWorkspace = (TextDocumentWorkspace)await formatAdapter.OpenAsync(absolutePath);
                    // The transition is checked again after the load. If it is declined, the
                    // workspace has no session yet, so finally disposes it.
                    if (!await PrepareActiveEditorForTransitionAsync("opening another document"))
                        return;

                    // The active session is captured for replacement only when
                    // CanReuseActivePlaceholder allows it.
                    var reusableSession = CanReuseActivePlaceholder() ? _activeDocumentSession : null;
                    var session = CreateTextDocumentSession(openedWorkspace, Path.GetFileName(openedWorkspace.SourcePath), false);
                    // From here the session holds the workspace, so finally must not dispose it
                    // even if a later step throws.
                    workspaceOwnershipTransferred = true;
                    if (reusableSession is not null)
                    {
                        // The active pointer is cleared before the placeholder is removed. Its
                        // editor state is then removed and disposed so it releases its resources.
                        _activeDocumentSession = null;
                        _documentSessionManager.Remove(reusableSession);
                        if (_documentEditorStates.Remove(reusableSession.Id, out var reusableSessionState))
                            await reusableSessionState.DisposeAsync();
                    }

                    _documentSessionManager.Add(session, activate: false);
                    ActivateDocumentSession(session, captureCurrent: false, queueRefresh: true);
                    SetMode(EditorMode.Visual, false);
                    AddRecentFile(openedWorkspace.SourcePath);
                    ShowToast("Opened " + Path.GetFileName(openedWorkspace.SourcePath));
                    FocusActiveSurface();
                }
                finally
                {
                    // A workspace is disposed here only if it was opened but no session took
                    // ownership of it.
                    if (!workspaceOwnershipTransferred && openedWorkspace is not null)
                        await openedWorkspace.DisposeAsync();
                    // Editor stays read-only only when a non-text document ended up active. With
                    // no session, or a text session, it becomes writable.
                    Editor.IsReadOnly = _activeDocumentSession is not null
                        && !IsActiveTextDocument;
                    // The rich-text editor gets back its earlier read-only state. A missing
                    // earlier value counts as false.
                    if (openingVisualEditor is not null)
                        openingVisualEditor.IsReadOnly = previousVisualReadOnly ?? false;
                    _isDocumentTransitioning = false;
                    UpdateSaveStatus();
                    CommandManager.InvalidateRequerySuggested();
                }

                break;
            }
            default:
                // An editor kind with no case here throws. When the call comes through a guarded
                // command, ExecuteGuardedAsync shows the error.
                throw new NotSupportedException($"No shell host is registered for the '{formatDefinition.EditorKind}' editor family.");
        }
    }
}
