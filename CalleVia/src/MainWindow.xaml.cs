/*
 * Converts the active document tab from one format to another while keeping the same tab.
 * ConvertActiveDocumentAsync locks the format picker and both editor hosts and snapshots the
 * outgoing editor. It then takes one of three routes: switch the Markdown or plain-text view in
 * place, restore a parked editor for the target format from the tab's format memory, or render a
 * portable graph into a temporary staging session. The incoming editor is installed into the tab
 * and the outgoing one is parked under its old format. CapturePortableFormatAsync supplies that
 * portable graph, and a finally block always hands the UI back.
 */
using Ixberex.Documents;
using ICSharpCode.AvalonEdit;
using ICSharpCode.AvalonEdit.Search;
using Markdig;
using MimeKit;
using CalleVia.Editor;
using CalleVia.Html;
using CalleVia.Models;
using CalleVia.Pdf;
using CalleVia.Services;
using CalleVia.Views;
using System.ComponentModel;
using System.IO;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Windows.Automation;
using Microsoft.Win32;
using CalleVia.Layout;
using CalleVia.Services;

namespace CalleVia;

using DocumentFormat = CalleVia.Models.DocumentFormat;

public partial class MainWindow : Window
{
    private const double DefaultDocumentFindPanelHeight = 228;
    private DispatcherTimer? _documentFindTimer;
    private CancellationTokenSource? _documentFindCancellation;
    private CancellationTokenSource? _documentFindNavigationCancellation;
    private DocumentSearchScope _documentFindScope = DocumentSearchScope.CurrentDocument;
    private IInputElement? _focusBeforeDocumentFind;
    private long _documentFindGeneration;
    private bool _suppressDocumentFindChanges;
    private bool _isCapturingDocumentFindSnapshot;
    private bool _isNavigatingDocumentFindResult;
    private IDocumentSearchController? _documentFindPresentedController;
    private HtmlRendererWarmup? _htmlWarmup;
    private DispatcherOperation? _htmlWarmupRequest;
    private bool _windowClosingWarmup;
    private DocumentSession? _displayedNotesSession;
    private bool _updatingNotes;
    private DispatcherTimer? _typingAssistanceTimer;
    private (DocumentSession Session, FrameworkElement Target, long Generation, bool Completed)? _typingInput;
    private CancellationTokenSource? _typingRequest;
    private DateTime _nextTypingRequest;
    private bool _notifiedTypingFailure;
    private const int MaximumRecentFiles = 10;
    private const double StandardTitleBarHeight = 36;
    private const double StandardDocumentTabStripHeight = 36;
    private const double StandardCaptionHeight = 36;
    private const double StandardToolbarHeight = 48;
    private const double StandardStatusBarHeight = 24;
    private const double SidebarMinimumWidth = 232;
    private const double SidebarMaximumWidth = 360;
    private const double OutlineResponsiveMinimumWidth = 1180;
    private const double DefaultOutlineWidth = 272;
    internal const double SourceAccessResponsiveMinimumWidth = 900;
    internal const string VisualMarkdownClipboardFormat = "CalleVia.Markdown";
    internal const string VisualRenderedClipboardFormat = "CalleVia.RenderedText";
    private readonly EmlSaveService _emlSaveService;
    private readonly WordFlowFormattingService _wordFlowFormattingService;
    private readonly WordDocumentGraphFingerprintService _wordDocumentFingerprintService;
    private readonly DocumentEditorControllerFactory _documentEditorControllerFactory;
    private readonly DispatcherTimer _previewTimer;
    private readonly DispatcherTimer _autoSaveTimer;
    private readonly DispatcherTimer _toastTimer;
    private readonly DispatcherTimer _wordFormattingRefreshTimer;
    private readonly List<PaletteCommand> _paletteCommands;
    private CancellationTokenSource? _workspaceLoadCancellation;
    private CancellationTokenSource? _documentRefreshCancellation;
    private FileSystemWatcher? _sourceAccessWatcher;
    private TaskCompletionSource<UnsavedChoice>? _unsavedCompletion;
    private TaskCompletionSource<ConflictChoice>? _conflictCompletion;
    private TaskCompletionSource<WordSaveRiskChoice>? _wordSaveRiskCompletion;
    private string? _currentPath;
    private string? _workspacePath;
    private DateTime? _lastWriteTimeUtc;
    private bool _hasByteOrderMark;
    private long _documentGeneration;
    private bool _isDirty;
    private bool _suppressEditorChanges;
    private bool _suppressVisualChanges;
    private bool _suppressVisualChangesBeforeThemeChange;
    private int _themeChangeDepth;
    private bool _visualDocumentLoaded;
    private bool _visualHasChanges;
    private bool _isSaving;
    private bool _isSavePreparing;
    /// <summary>
    /// Set for the whole of a conversion and cleared in its finally block, so it marks a format
    /// change in progress.
    /// </summary>
    private bool _isDocumentTransitioning;
    private bool _allowClose;
    private bool _closeWorkflowRunning;
    private bool _isFocusMode;
    private bool _isNotesRequested;
    private WindowState _windowStateBeforeFocus;
    private IInputElement? _lastEditingCommandSurface;
    private DocumentSession? _activeDocumentSession;
    private DocumentSession? _autoSaveSession;
    private bool _suppressDocumentTabSelection;

    /// <summary>
    /// Works on the tab that is active when called, and returns early without a message if a check
    /// fails or the user backs out. Only NotSupportedException, InvalidDataException and
    /// ArgumentException become a toast; any other exception still runs the finally block and then
    /// propagates.
    /// </summary>
    private async Task ConvertActiveDocumentAsync(DocumentFormat target)
    {
        var tab = _activeDocumentSession;
        // Bails out when there is no tab, the tab is already in the target format, or shell
        // commands are blocked. It also bails when the target is not a picker target, except for
        // email, which is allowed only if an email view is parked.
        if (tab is null || tab.Format == target || !CanExecuteShellCommand() ||
            (DocumentFormatPicker.Targets.All(x => x.Format != target) &&
             (target != DocumentFormat.EmailRfc822 || !HasParkedEmail(tab))))
            return;
        _isDocumentTransitioning = true;
        // Autosave is stopped for the duration and rescheduled in the finally block.
        _autoSaveTimer.Stop();
        FormatPicker.ShowPendingFormat(target);
        FormatPicker.IsEnabled = false;
        // The hosts' earlier enabled states are saved so the finally block puts them back as they
        // were instead of forcing them on.
        var visualEnabled = VisualEditorHost.IsEnabled;
        var sourceEnabled = EditorHost.IsEnabled;
        DocumentSession? staging = null;
        try
        {
            VisualEditorHost.IsEnabled = false;
            EditorHost.IsEnabled = false;
            if (!await PrepareDocumentEditorForSnapshotAsync(tab, "changing document type"))
                return;
            var outgoing = GetEditorState(tab);
            var memory = GetCurrentFormatMemory(tab, outgoing);
            var parkedTarget = memory.Find(target);
            // In-place route: Markdown to plain text, or plain text back to Markdown when a text
            // view exists. It is used only when a text view exists or nothing is parked for the
            // target; otherwise the parked editor wins.
            if ((tab.Format == DocumentFormat.Markdown && target == DocumentFormat.PlainText ||
                 tab.Format == DocumentFormat.PlainText && target == DocumentFormat.Markdown && outgoing.TextView is not null) &&
                (outgoing.TextView is not null || parkedTarget is null))
            {
                await SwitchMarkdownTextViewAsync(tab, target);
                memory.ActiveContent = ContentStamp(tab, GetEditorState(tab));
                return;
            }
            // Captured before any further await so the generation check below can tell whether the
            // tab was edited while the conversion ran.
            var before = NativeFormatBookmark.Capture(tab);
            var reviewSource = HasTextViewToProtect(tab) && NeedsParkedReview(tab, outgoing);
            var lossySource = reviewSource || tab.Format == DocumentFormat.EmailRfc822;
            // A parked editor is reused silently only when its revision equals the memory's
            // revision; a lower revision means it predates later edits.
            var restore = parkedTarget is not null && parkedTarget.Revision == memory.Revision;
            var reviewEarlier = false;
            if (parkedTarget is not null && !restore)
            {
                // A stale parked version is offered to the user only if it holds unsaved content
                // or is the email. A stale version with neither is dropped and replaced by a fresh
                // conversion.
                if (parkedTarget.HasUnsavedContent || target == DocumentFormat.EmailRfc822)
                {
                    var display = parkedTarget.Identity.Text.Name;
                    var email = target == DocumentFormat.EmailRfc822;
                    var chosen = await AskUnsavedChoiceAsync(
                        "Choose the version to open",
                        email
                            ? "Reopen " + display + "? Your current edits stay available in this tab."
                            : display + " has earlier unsaved content. Use the current edits to replace that version, or review the earlier version?",
                        email ? "Reopen email" : "Use current edits",
                        email ? "Stay here" : "Review earlier version");
                    // For email only the Save answer ("Reopen email") proceeds. For other formats
                    // Save ("Use current edits") converts afresh, and Discard ("Review earlier
                    // version") restores the parked editor.
                    if (chosen == UnsavedChoice.Cancel || (email && chosen != UnsavedChoice.Save)) return;
                    reviewEarlier = email || chosen == UnsavedChoice.Discard;
                    restore = reviewEarlier;
                }
            }
            var portable = memory.Portable;
            DocumentSessionEditorState incoming;
            NativeFormatBookmark bookmark;
            if (restore)
            {
                incoming = parkedTarget!.Editor;
                bookmark = parkedTarget.Identity!;
            }
            else
            {
                // Email is never produced by rendering, so reaching here with an email target ends
                // the conversion.
                if (target == DocumentFormat.EmailRfc822) return;
                // A portable graph already held in the format memory is reused; only a missing one
                // is captured.
                portable ??= await CapturePortableFormatAsync(tab, outgoing);
                var stem = System.IO.Path.GetFileNameWithoutExtension(tab.DisplayName);
                if (string.IsNullOrWhiteSpace(stem)) stem = "Untitled";
                var bytes = await DocumentConversionOutput.RenderAsync(
                    portable.Graph,
                    target,
                    stem);
                // The staging session is named from the tab's file stem plus the target's default
                // extension, for example "Notes" becomes "Notes" plus that extension, or
                // "Untitled" when the name has no usable stem.
                staging = await CreateConvertedSessionAsync(target, stem + DocumentFormatRegistry.Get(target).DefaultExtension, bytes);
                incoming = GetEditorState(staging);
                // If a loss-free parked text version of the same format has a saved path, the new
                // text session keeps that save destination.
                if (parkedTarget is not null && !parkedTarget.HasConversionLoss && incoming.Controller is TextDocumentEditorController text)
                    if ((parkedTarget.Identity.Text.Format == target ? parkedTarget.Identity.Text : parkedTarget.Editor.TextView?.Parked) is { Path: not null } parkedText && parkedText.Format == target)
                        RestoreTextSaveDestination(staging, text.TypedWorkspace, parkedText);
                // Kept on the PDF editor state so that CapturePortableFormatAsync can later reuse
                // it while the PDF is not dirty.
                if (target == DocumentFormat.Pdf) incoming.GeneratedPdfContent = portable.Graph;
                // Joins only non-blank parts, so an empty warning means neither the capture nor
                // the style comparison reported anything.
                var warning = string.Join(" ", new[]
                {
                    portable.Warning,
                    DocumentConversionOutput.DescribeStyleChanges(portable.Graph, target)
                }.Where(v => !string.IsNullOrWhiteSpace(v)));
                // Manual conversion owes the user a reason whenever a portable document format can lose structure.
                lossySource |= warning.Length > 0;
                if (lossySource && HasUnsavedSourceEdits(tab, outgoing.Controller))
                    reviewSource = true; // Never park, hide, or replace source with unsaved edits.
                // A parked version that lost content in conversion still points at a saved file,
                // so the note warns that Save will ask for a new destination.
                if (parkedTarget is { HasConversionLoss: true, Identity.Text: { Path: not null } })
                    warning = (warning + " Save chooses a new destination for the converted content.").Trim();
                staging.ConversionNote = warning.Length == 0 ? null : warning;
                bookmark = NativeFormatBookmark.Capture(staging);
            }
            // Aborts if another tab became active or the tab's generation moved since the bookmark
            // was taken; installing now would overwrite newer edits.
            if (!ReferenceEquals(_activeDocumentSession, tab) || tab.Generation != before.Text.Generation)
            {
                ShowToast("The document changed during conversion. Please try again.");
                return;
            }
            // Refuses to install a version whose path is already open in a different tab, so two
            // tabs never share one file.
            if (bookmark.Text.Path is { } path)
            {
                var existing = _documentSessionManager.FindByPath(path);
                if (existing is not null && !ReferenceEquals(existing, tab))
                {
                    ShowToast(System.IO.Path.GetFileName(path) + " is open in another tab. Close it before restoring this version.");
                    return;
                }
            }
            InstallFormat(tab, incoming, bookmark);
            if (staging is not null)
            {
                // The session identity transferred to the active tab. Do not retire its controller below.
                _documentEditorStates.Remove(staging.Id);
                staging = null;
            }
            // Remove the incoming memory before adding the outgoing view.
            if (parkedTarget is not null) memory.Views.Remove(parkedTarget.Identity.Text.Format);
            // The outgoing editor is parked under its old format with the current revision and its
            // review and lossy flags, ready to be restored later.
            memory.Views[before.Text.Format] = new ParkedDocumentFormat(outgoing, before, memory.Revision, reviewSource, lossySource);
            // Raising the revision makes every other parked view stale by the equality test above,
            // and the portable graph is cleared because it no longer matches the content now
            // shown.
            if (reviewEarlier) memory.Revision++;
            memory.Portable = reviewEarlier ? null : portable;
            memory.ActiveContent = ContentStamp(tab, incoming);
            // A stale parked editor that a fresh conversion replaced is detached and disposed
            // here, since no view refers to it any more.
            if (!restore && parkedTarget is not null)
            {
                DetachDocumentHandlers(parkedTarget.Editor);
                await parkedTarget.Editor.DisposeAsync();
            }
            // A restored editor can still be in the wrong text view, for example Markdown parked
            // when plain text is wanted, so the view is switched and the content stamp refreshed.
            if (restore && tab.Format != target && !reviewEarlier) { await SwitchMarkdownTextViewAsync(tab, target); memory.ActiveContent = ContentStamp(tab, GetEditorState(tab)); }
            if (!string.IsNullOrEmpty(tab.ConversionNote)) ShowToast(tab.ConversionNote!);
        }
        catch (Exception exception) when (exception is NotSupportedException or InvalidDataException or ArgumentException)
        {
            ShowToast("Conversion unavailable. " + exception.Message);
        }
        finally
        {
            // The staging session is disposed only if it was never installed. The nested finally
            // restores the UI even if that disposal throws.
            try { if (staging is not null) await DisposeConversionSessionAsync(staging); }
            finally { _isDocumentTransitioning = false; FormatPicker.IsEnabled = true; VisualEditorHost.IsEnabled = visualEnabled; EditorHost.IsEnabled = sourceEnabled;
                // The picker is reset from the tab's actual format, replacing the pending format
                // shown at the start, which may not have been reached.
                if (_activeDocumentSession is { } tabState) FormatPicker.ShowFormat(tabState.Format, tabState.ConversionNote, HasParkedEmail(tabState));
                ScheduleAutoSave(); CommandManager.InvalidateRequerySuggested(); FocusActiveSurface(); }
        }
    }

    /// <summary>
    /// Returns the graph that gets rendered into the target format, trying cheaper or more faithful
    /// sources before a general capture.
    /// </summary>
    private async Task<DocumentConversionSource> CapturePortableFormatAsync(
        DocumentSession tab,
        DocumentSessionEditorState state)
    {
        // Retained Markdown takes priority and is parsed on a worker thread.
        if (GetRetainedMarkdown(tab) is { } retained)
            return await Task.Run(() => DocumentConversionSource.FromMarkdown(retained));
        // If there are no unsaved edits, prefer its already saved graph.
        if (state.Controller is PdfDocumentEditorController { IsDirty: false } &&
            state.GeneratedPdfContent is { } saved)
            return new DocumentConversionSource(saved, null);
        // Word content is taken from the live visual editor only when the typed document can be
        // saved losslessly and a conversion backing exists.
        if (state.ConversionBacking is not null &&
            state.Controller is WordDocumentEditorController { TypedWorkspace.Document.Compatibility.CanSaveLosslessly: true } word)
        {
            var graph = _wordDocumentService.CreateGraph(word.VisualEditor.Document);
            // When the presentation equals the one in the loaded workspace document, it is cleared
            // from the graph before conversion.
            if (graph.Presentation == word.TypedWorkspace.Document.Graph.Presentation)
            {
                graph = graph with { Presentation = null };
            }
            return await Task.Run(() => DocumentConversionSource.FromWord(graph));
        }
        // Every other case falls back to general capture from the controller and the tab's
        // Markdown.
        return await DocumentConversionSource.CaptureAsync(state.Controller, tab.Markdown);
    }
}
