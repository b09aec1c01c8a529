/*
 * Holds the main window's state and builds it: services created as fields, collections the UI
 * binds to, and a constructor that wires format adapters, editor controllers, timers and event
 * handlers. The constructor first builds the services that wrap field-initialized ones. It then
 * calls InitializeComponent, and only after that touches named controls. The Closed handler undoes
 * that wiring: it stops timers, cancels pending work, unsubscribes from each session's controller
 * events and disposes sessions and lazily created services. ConfigureEditor and the context-menu
 * helpers set up the source editor, visual editor and preview surfaces.
 */
using ICSharpCode.AvalonEdit;
using ICSharpCode.AvalonEdit.Document;
using MimeKit;
using Ixberex.Documents;
using CalleVia.Editor;
using CalleVia.Layout;
using CalleVia.Models;
using CalleVia.Pdf;
using CalleVia.Services;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shell;
using System.Windows.Threading;

namespace CalleVia;

public partial class MainWindow : Window
{
   private double _documentFindPanelHeight = DefaultDocumentFindPanelHeight;
   /// <summary>
   /// Both start at -1 rather than zero, which puts replace tracking in an unset state before any
   /// results exist.
   /// </summary>
   private long _replaceResultsGeneration = -1;
   private int _nextReplaceIndex = -1;

   public BulkObservableCollection<DocumentFindResultRow> FindResults { get; } = [];
   private readonly List<IDisposable> _documentFindHighlights = [];
   private readonly Dictionary<Guid, DocumentFormatMemory> _formatMemories = [];
   private readonly ReferenceNotesStore _referenceNotes = new();
   /// <summary>
   /// Only the 650 ms interval is set here; the timer does nothing until a Tick handler is attached
   /// and it is started.
   /// </summary>
   private readonly DispatcherTimer _notesWriteTimer = new() { Interval = TimeSpan.FromMilliseconds(650) };
   private readonly TypingAssistanceService _typingAssistance = new();
   private readonly MarkdownColorizer _sourceSyntaxColorizer = new();
   private readonly DocumentFileService _fileService = new();
   private readonly HtmlDocumentService _htmlDocumentService = new();
   private readonly EmlDocumentService _emlDocumentService = new();
   private readonly WordDocumentService _wordDocumentService = new();
   /// <summary>
   /// Lazy defers construction until the first Value access, which lets the Closed handler test
   /// IsValueCreated and skip disposing a service that was never built.
   /// </summary>
   private readonly Lazy<PdfDocumentService> _pdfDocumentServiceFactory = new(() => new PdfDocumentService());
   private readonly Lazy<OpenAiPdfOcrService> _pdfOcrServiceFactory = new(() => new OpenAiPdfOcrService());
   private readonly WorkspaceService _workspaceService = new();
   private readonly MarkdownAnalysisService _analysisService = new();
   private readonly MarkdownFlowDocumentRenderer _renderer = new();
   private readonly MarkdownVisualDocumentService _visualDocumentService = new();
   /// <summary>
   /// Not readonly, so the history object can be swapped for a fresh one; it is constructed with
   /// 10.
   /// </summary>
   private MarkdownReplacementHistory _visualReplacementHistory = new(10);
   private readonly TextDocument _inactiveSourceDocument = new();
   private readonly DocumentSessionManager _documentSessionManager = new();
   private readonly Dictionary<Guid, DocumentSessionEditorState> _documentEditorStates = [];
   private readonly SettingsService _settingsService = new();
   private readonly ThemeManager _themeManager = new();
   /// <summary>
   /// An initial and maximum count of 1 lets only one caller hold the gate at a time, so document
   /// analysis runs one pass at a time.
   /// </summary>
   private readonly SemaphoreSlim _documentAnalysisGate = new(1, 1);

   private AppSettings _settings = new();
   private string _displayName = "Welcome";
   private string _lastSavedText = string.Empty;
   /// <summary>
   /// Starts as UTF-8's code page, 65001.
   /// </summary>
   private int _encodingCodePage = Encoding.UTF8.CodePage;
   private EditorMode _editorMode = EditorMode.Visual;
   private int _textZoomPercent = TextZoom.DefaultPercent;
   private string _visualMarkdown = string.Empty;
   private bool _isSidebarRequested = true;
   private bool _isOutlinePanelRequested = true;
   private SourceFileAccessStatus _sourceFileAccessStatus = SourceFileAccessStatus.Hidden;

   public ObservableCollection<WorkspaceNode> WorkspaceNodes { get; } = [];
   public BulkObservableCollection<DocumentOutlineItem> OutlineItems { get; } = [];
   public ObservableCollection<string> RecentFiles { get; } = [];
   public ObservableCollection<PaletteCommand> FilteredPaletteCommands { get; } = [];

   public MainWindow()
   {
      // These services take the field-initialized word and email services as constructor
      // arguments, so they are built here rather than as field initializers.
      _emlSaveService = new EmlSaveService(_emlDocumentService);
      _wordFlowFormattingService = new WordFlowFormattingService(_wordDocumentService);
      _wordDocumentFingerprintService = new WordDocumentGraphFingerprintService(_wordDocumentService);
      // The PDF service goes in as a factory delegate, so PDFium is only touched when a PDF is
      // actually opened; each open gets its own service, which its workspace owns and disposes.
      // The Closed handler checks IsValueCreated so it never forces the window's own service into
      // existence just to dispose it.
      _documentFormatAdapters = DocumentFormatAdapterRegistry.CreateCurrent(
         _fileService,
         _wordDocumentService,
         () => new PdfDocumentService(),
         _htmlDocumentService,
         _emlDocumentService);
      // The factory gets one creation callback per document kind; the text controller creator is
      // passed twice, so two kinds share it.
      _documentEditorControllerFactory = DocumentEditorControllerFactory.CreateCurrent(
         CreateTextDocumentEditorController,
         CreateTextDocumentEditorController,
         CreateWordDocumentEditorController,
         CreatePdfDocumentEditorController,
         CreateHtmlDocumentEditorController,
         CreateEmailDocumentEditorController);

      // Every line below that touches a named control (splitters, FormatPicker, toolbars, Editor)
      // depends on this call having already created those elements.
      InitializeComponent();
      MaximizedWorkArea.Attach(this, (FrameworkElement)Content);
      InitializeReferenceNotes();
      // Passing true for handledEventsToo makes the handler fire even when the splitter has
      // already marked the key event handled.
      SidebarSplitter.AddHandler(UIElement.KeyDownEvent, new KeyEventHandler(SidePanelSplitter_KeyDown), true);
      NotesRightSplitter.AddHandler(UIElement.KeyDownEvent, new KeyEventHandler(SidePanelSplitter_KeyDown), true);
      EmojiGlyphAdorner.Attach(PreviewViewer);
      // Hovering over the picker starts HTML warmup early, before any format is chosen.
      FormatPicker.MouseEnter += (_, _) => BeginHtmlWarmup();
      // The async lambda awaits the guarded conversion, so a failing conversion goes through
      // ExecuteGuardedAsync instead of escaping the event.
      FormatPicker.FormatRequested += async format => await ExecuteGuardedAsync(() => ConvertActiveDocumentAsync(format));
      _themeManager.RegisterIconScope(Toolbar, StandardStatusBarHeight);
      _themeManager.RegisterIconScope(NavigationRail, StandardStatusBarHeight);
      _themeManager.RegisterIconScope(FormattingToolbar, 20);
      // The window is its own binding source, so XAML bindings resolve against its public
      // collections such as DocumentSessions and OutlineItems.
      DataContext = this;
      // Background priority makes these ticks yield to input and rendering work queued on the
      // dispatcher.
      _previewTimer = new DispatcherTimer(DispatcherPriority.Background) { Interval = PreviewDelay };
      _previewTimer.Tick += PreviewTimer_Tick;
      _autoSaveTimer = new DispatcherTimer(DispatcherPriority.Background) { Interval = AutoSaveDelay };
      _autoSaveTimer.Tick += AutoSaveTimer_Tick;
      _toastTimer = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromSeconds(2.6) };
      // The handler stops the timer before hiding the toast, so each start shows the toast once
      // for 2.6 seconds.
      _toastTimer.Tick += (_, _) => { _toastTimer.Stop(); Toast.Visibility = Visibility.Collapsed; };
      _wordFormattingRefreshTimer = new DispatcherTimer(DispatcherPriority.Background) { Interval = WordFormattingRefreshDelay };
      _wordFormattingRefreshTimer.Tick += (_, _) =>
      {
         // The tick stops the timer first, so one start yields one refresh of both Word and
         // Markdown formatting state.
         _wordFormattingRefreshTimer.Stop();
         RefreshWordFormattingState();
         RefreshMarkdownFormattingState();
      };
      InitializeDocumentFind();
      InitializeTypingAssistance();
      _paletteCommands = CreatePaletteCommands();
      InitializeDocumentSessions();
      ConfigureEditor();
      ConfigureCommands();
      UpdateCaptionButtonState();
      UpdateHistoryButtons();
      _themeManager.ThemeChanging += ThemeManager_ThemeChanging;
      _themeManager.ThemeChanged += ThemeManager_ThemeChanged;
      Loaded += MainWindow_Loaded;
      // Because this handler is async, everything after the first await runs as a continuation
      // after the window has already closed. Cancellation sources are cancelled before they are
      // disposed.
      Closed += async (_, _) =>
      {
         StopHtmlWarmup();
         _documentFindTimer?.Stop();
         _documentFindCancellation?.Cancel();
         _documentFindCancellation?.Dispose();
         _documentFindNavigationCancellation?.Cancel();
         _documentFindNavigationCancellation?.Dispose();
         _documentRefreshCancellation?.Cancel();
         _wordFormattingRefreshTimer.Stop();
         _sourceAccessWatcher?.Dispose();
         if (_pdfOcrServiceFactory.IsValueCreated)
         {
            _pdfOcrServiceFactory.Value.Dispose();
         }

         // For each session, handlers are detached according to its controller type before the
         // session is disposed, so a disposing editor cannot call back into the window. Sessions
         // are awaited one after another.
         foreach (var session in _documentEditorStates.Values)
         {
            if (session.Controller is PdfDocumentEditorController pdf)
            {
               pdf.Editor.StateChanged -= PdfEditor_StateChanged;
               pdf.Editor.OcrRequested -= PdfEditor_OcrRequestedAsync;
            }
            else if (session.Controller is HtmlDocumentEditorController html)
            {
               html.StateChanged -= HtmlEditor_StateChanged;
               html.ReplaceRequested -= DocumentEditor_ReplaceRequested;
               html.SaveRequested -= HtmlEditor_SaveRequested;
            }
            else if (session.Controller is EmailDocumentEditorController email)
            {
               email.StateChanged -= EmailEditor_StateChanged;
               email.ReplaceRequested -= DocumentEditor_ReplaceRequested;
               email.SaveRequested -= EmailEditor_SaveRequested;
            }

            // Checked separately from the chain above, so any controller type that is a find
            // request source also loses its FindRequested handler.
            if (session.Controller is IDocumentFindRequestSource findRequestSource)
            {
               findRequestSource.FindRequested -= DocumentEditor_FindRequested;
            }

            await session.DisposeAsync();
         }

         // As with the OCR service, the window's PDF service is disposed only if something
         // actually created it.
         if (_pdfDocumentServiceFactory.IsValueCreated)
         {
            await _pdfDocumentServiceFactory.Value.DisposeAsync();
         }

         // The theme manager is disposed last, after every session has finished disposing.
         _themeManager.Dispose();
      };
      // Each time the window regains activation, the source file's access status is checked again.
      Activated += (_, _) => RefreshSourceAccessStatus();
      Closing += MainWindow_Closing;
      PreviewKeyDown += MainWindow_PreviewKeyDown;
   }

   /// <summary>
   /// Exposes the session manager's own collection, so changes the manager makes appear in bound
   /// views directly.
   /// </summary>
   public ObservableCollection<DocumentSession> DocumentSessions => _documentSessionManager.Documents;

   protected override void OnDpiChanged(DpiScale oldDpi, DpiScale newDpi)
   {
      base.OnDpiChanged(oldDpi, newDpi);
      // Icon scopes registered in the constructor are rescaled to the new per-axis DPI factors.
      _themeManager.UpdateIconScale(newDpi.DpiScaleX, newDpi.DpiScaleY);
   }

   /// <summary>
   /// An async void event handler; routing the call through ExecuteGuardedAsync keeps
   /// initialization failures from propagating out of Loaded.
   /// </summary>
   private async void MainWindow_Loaded(object sender, RoutedEventArgs e) =>
      await ExecuteGuardedAsync(InitializeApplicationAsync);

   private void ConfigureEditor()
   {
      // Tab inserts spaces, and with an indentation size of 2 one Tab becomes two spaces.
      Editor.Options.ConvertTabsToSpaces = true;
      Editor.Options.IndentationSize = 2;
      Editor.Options.EnableTextDragDrop = true;
      Editor.Options.AllowScrollBelowDocument = true;
      Editor.Options.ShowTabs = false;
      Editor.Options.ShowSpaces = false;
      Editor.Options.ShowEndOfLine = false;
      // AvalonEdit runs line transformers in collection order, so the colorizer is applied after
      // the typography transformer.
      Editor.TextArea.TextView.LineTransformers.Add(new SourceTypographyTransformer(Editor));
      Editor.TextArea.TextView.LineTransformers.Add(_sourceSyntaxColorizer);
      Editor.TextArea.Caret.PositionChanged += (_, _) => UpdateCaretStatus();
      Editor.TextChanged += Editor_TextChanged;
      VisualEditor.ContextMenu = CreateClipboardContextMenu(VisualEditor, canEdit: true);
      Editor.TextArea.ContextMenu = CreateClipboardContextMenu(Editor.TextArea, canEdit: true);
      PreviewViewer.ContextMenu = CreateClipboardContextMenu(PreviewViewer, canEdit: false);
      // The visual editor is the default target for editing commands until another surface is
      // used.
      _lastEditingCommandSurface = VisualEditor;
      UpdateEditorTheme();
   }

   /// <summary>
   /// Editable targets get Emoji, Undo, Cut, Copy, Paste and Select all; read-only targets get
   /// Copy, a separator and Select all.
   /// </summary>
   private ContextMenu CreateClipboardContextMenu(IInputElement target, bool canEdit)
   {
      var menu = new ContextMenu();
      if (canEdit)
      {
         var insertEmoji = new MenuItem { Header = "Emoji" };
         insertEmoji.Click += (_, _) => InsertEmojiFromPicker(target);
         menu.Items.Add(insertEmoji);
         menu.Items.Add(new Separator());

         var undo = new MenuItem { Header = "_Undo" };
         undo.Click += (_, _) => UndoActiveSurface();
         // Undo's enabled state is recomputed every time the menu opens, so it reflects the active
         // surface at that moment.
         menu.Opened += (_, _) => undo.IsEnabled = CanUndoActiveSurface();
         menu.Items.Add(undo);
         menu.Items.Add(new Separator());
         menu.Items.Add(CreateContextCommand("Cu_t", ApplicationCommands.Cut, target, "Ctrl+X"));
      }
      menu.Items.Add(CreateContextCommand("_Copy", ApplicationCommands.Copy, target, "Ctrl+C"));
      // On read-only surfaces a separator takes Paste's slot.
      menu.Items.Add(canEdit ? CreateContextCommand("_Paste", ApplicationCommands.Paste, target, "Ctrl+V") : new Separator());
      menu.Items.Add(CreateContextCommand("Select _all", ApplicationCommands.SelectAll, target, "Ctrl+A"));

      // OfType skips separators, so only real menu items receive the shared style, which is
      // resolved as a dynamic resource and follows theme changes.
      foreach (var item in menu.Items.OfType<MenuItem>())
      {
         item.SetResourceReference(FrameworkElement.StyleProperty, "ContextMenuItemStyle");
      }
      return menu;
   }

   /// <summary>
   /// CommandTarget sends the routed command to the given element instead of whatever currently has
   /// keyboard focus. InputGestureText only displays the shortcut and binds no key.
   /// </summary>
   private static MenuItem CreateContextCommand(string header, ICommand command, IInputElement target, string gesture)
   {
      var item = new MenuItem { Header = header };
      item.Command = command;
      item.CommandTarget = target;
      item.InputGestureText = gesture;
      return item;
   }
}
