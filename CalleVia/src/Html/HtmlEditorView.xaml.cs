/*
 * Hosts a browser-based visual pane and an AvalonEdit source pane in one grid, switching column
 * widths and visibility for each editor mode. Most calls from the owner pass straight through to
 * the injected web view host, and the host's message and unavailability events are raised again as
 * this view's own events. User edits in the source pane raise SourceTextChanged, but text pushed
 * in through SetSourceText does not, because a flag suppresses the handler during the assignment.
 * Load, unload and visibility changes become activation events, and theme colours are read from
 * resources as CSS hex strings.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Runtime.CompilerServices;
using CalleVia.Editor;
using CalleVia.Models;
using CalleVia.Services;
using ICSharpCode.AvalonEdit;
using ICSharpCode.AvalonEdit.Highlighting;

namespace CalleVia.Html;

/// <summary>Native presenter for a trusted visual shell and an inert source pane.</summary>
public partial class HtmlEditorView : UserControl, IAsyncDisposable
{
    /// <summary>
    /// Source pane font size at 100% zoom; SetZoom scales every other size from it.
    /// </summary>
    private const double BaseSourceFontSize = 16.0;
    private readonly IHtmlWebViewHost _webView;
    /// <summary>
    /// True only while SetSourceText assigns text, so SourceEditor_TextChanged does not report
    /// programmatic loads as user edits.
    /// </summary>
    private bool _suppressSourceChanged;
    /// <summary>
    /// Set by Loaded and cleared by Unloaded; visibility changes are reported only while it is
    /// true.
    /// </summary>
    private bool _loaded;
    /// <summary>
    /// An int rather than a bool so Interlocked.Exchange can let exactly one DisposeAsync call run
    /// its body.
    /// </summary>
    private int _disposed;

    internal event EventHandler? ActivationRequested;
    internal event EventHandler<bool>? ActiveStateChanged;
    internal event EventHandler? SourceTextChanged;
    internal event EventHandler<HtmlWebMessageReceivedEventArgs>? WebMessageReceived;
    internal event EventHandler<string>? RendererUnavailable;
    internal event EventHandler? UndoRequested;
    internal event EventHandler? RedoRequested;
    internal event EventHandler<HtmlEditorPaneFocusedEventArgs>? PaneFocused;

    /// <summary>Creates a view for XAML and test factory use.</summary>
    public HtmlEditorView() : this(new WebView2HtmlHost())
    {
    }

    internal HtmlEditorView(IHtmlWebViewHost webView)
    {
        // The null check runs before InitializeComponent, so no half-built view exists with a
        // missing host.
        _webView = webView ?? throw new ArgumentNullException(nameof(webView));
        InitializeComponent();
        // Resource references rather than copied brushes, so selection colours follow later theme
        // resource changes.
        SourceEditor.TextArea.SetResourceReference(ICSharpCode.AvalonEdit.Editing.TextArea.SelectionBrushProperty, "TextSelectionBrush");
        SourceEditor.TextArea.SetResourceReference(ICSharpCode.AvalonEdit.Editing.TextArea.SelectionForegroundProperty, "TextSelectionForegroundBrush");
        // The host's surface is placed in the visual column; the same surface is used by
        // BrowserSurface.
        VisualHost.Children.Add(webView.Surface);
        _webView.MessageReceived += WebView_MessageReceived;
        _webView.Unavailable += WebView_Unavailable;
        // A zero limit keeps AvalonEdit from recording its own undo history; Ctrl+Z and Ctrl+Y are
        // instead raised as UndoRequested and RedoRequested in SourceEditor_PreviewKeyDown.
        SourceEditor.Document.UndoStack.SizeLimit = 0;
        SourceEditor.SyntaxHighlighting = HighlightingManager.Instance.GetDefinition("HTML");
        SourceEditor.TextArea.TextView.LineTransformers.Add(new SourceTypographyTransformer(SourceEditor));
    }

    internal FrameworkElement BrowserSurface => _webView.Surface;
    internal IInputElement BrowserInputTarget => _webView.InputTarget;
    internal IInputElement SourceInputTarget => SourceEditor;
    internal string SourceText => SourceEditor.Text;
    internal bool IsWebViewInitialized => _webView.IsInitialized;

    internal void SetSourceText(string source)
    {
        ArgumentNullException.ThrowIfNull(source);
        _suppressSourceChanged = true;
        try
        {
            // Identical text is skipped so the document and caret are not reset when nothing
            // changed.
            if (!string.Equals(SourceEditor.Text, source, StringComparison.Ordinal))
            {
                // The caret is clamped to the new length: a caret at 120 with an 80-character
                // source lands at 80.
                var caret = Math.Min(SourceEditor.CaretOffset, source.Length);
                SourceEditor.Text = source;
                SourceEditor.CaretOffset = caret;
            }
        }
        finally
        {
            // Reset in finally so that even if the assignment throws, later user edits still raise
            // SourceTextChanged.
            _suppressSourceChanged = false;
        }
    }

    internal void SetMode(EditorMode mode)
    {
        // Read and Visual share the visual-only layout; Split gives both panes a star column with
        // a one-pixel splitter column between them, and any other value throws.
        switch (mode)
        {
            case EditorMode.Read:
            case EditorMode.Visual:
                VisualColumn.Width = new GridLength(1, GridUnitType.Star);
                SplitterColumn.Width = new GridLength(0);
                SourceColumn.Width = new GridLength(0);
                VisualHost.Visibility = Visibility.Visible;
                SourceEditor.Visibility = Visibility.Collapsed;
                EditorSplitter.Visibility = Visibility.Collapsed;
                break;
            case EditorMode.Write:
                VisualColumn.Width = new GridLength(0);
                SplitterColumn.Width = new GridLength(0);
                SourceColumn.Width = new GridLength(1, GridUnitType.Star);
                VisualHost.Visibility = Visibility.Collapsed;
                SourceEditor.Visibility = Visibility.Visible;
                EditorSplitter.Visibility = Visibility.Collapsed;
                break;
            case EditorMode.Split:
                VisualColumn.Width = new GridLength(1, GridUnitType.Star);
                SplitterColumn.Width = new GridLength(1, GridUnitType.Pixel);
                SourceColumn.Width = new GridLength(1, GridUnitType.Star);
                VisualHost.Visibility = Visibility.Visible;
                SourceEditor.Visibility = Visibility.Visible;
                EditorSplitter.Visibility = Visibility.Visible;
                break;
            default:
                throw new ArgumentOutOfRangeException(nameof(mode));
        }
    }

    internal void ShowLoading(string message = "Preparing a safe visual preview…")
    {
        StateTitle.Text = "Opening HTML";
        StateMessage.Text = message;
        StateOverlay.Visibility = Visibility.Visible;
    }

    internal void ShowError(string message)
    {
        StateTitle.Text = "Visual mode is unavailable";
        StateMessage.Text = message;
        StateOverlay.Visibility = Visibility.Visible;
    }

    internal void HideState()
    {
        StateOverlay.Visibility = Visibility.Collapsed;
    }

    internal void ShowVisualReadOnlyNotice(string message)
    {
        VisualNoticeText.Text = message;
        VisualNotice.Visibility = Visibility.Visible;
    }

    internal void HideVisualReadOnlyNotice()
    {
        VisualNotice.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Forwards to the host; the caller supplies the security session, and RecoverWebViewAsync
    /// takes one the same way.
    /// </summary>
    internal Task InitializeWebViewAsync(HtmlWebViewSecuritySession security, CancellationToken cancellationToken = default)
    {
        return _webView.InitializeAsync(security, cancellationToken);
    }

    internal Task NavigateAsync(HtmlTrustedShellDocument shell, CancellationToken cancellationToken = default)
    {
        return _webView.NavigateAsync(shell, cancellationToken);
    }

    internal Task PostMessageAsync(string json, CancellationToken cancellationToken = default)
    {
        return _webView.PostMessageAsync(json, cancellationToken);
    }

    internal Task SetActiveAsync(bool active, CancellationToken cancellationToken = default)
    {
        return _webView.SetActiveAsync(active, cancellationToken);
    }

    internal Task RecoverWebViewAsync(HtmlWebViewSecuritySession security, CancellationToken cancellationToken = default)
    {
        return _webView.RecoverAsync(security, cancellationToken);
    }

    internal void SetZoom(int percent)
    {
        // Zoom is clamped to 25–400 percent; 150 gives a browser zoom factor of 1.5 and a source
        // font of 24.
        var normalized = Math.Clamp(percent, 25, 400);
        _webView.ZoomFactor = normalized / 100.0;
        // The 9-point floor makes the panes diverge at low zoom: at 25% the raw size 4 becomes 9,
        // so the source scale is 9/16 = 0.5625 while the browser uses 0.25.
        var fontSize = Math.Max(9, BaseSourceFontSize * normalized / 100.0);
        SourceTypographyTransformer.ApplyZoom(SourceEditor, fontSize / BaseSourceFontSize);
    }

    /// <summary>
    /// Each colour falls back to a fixed value when its resource is missing or not a solid brush.
    /// </summary>
    internal HtmlEditorTheme ResolveTheme()
    {
        return new HtmlEditorTheme(
            CanvasColor: GetColor("PreviewBrush", Colors.White),
            ForegroundColor: GetColor("TextPrimaryBrush", Color.FromRgb(23, 32, 42)),
            SelectionColor: GetColor("TextSelectionBrush", Color.FromRgb(212, 237, 249)),
            SelectionForegroundColor: GetColor("TextSelectionForegroundBrush", Color.FromRgb(20, 40, 56)));
    }

    internal void FocusDocument(EditorMode mode)
    {
        // Only Write mode focuses the source editor; Read, Visual and Split focus the web view.
        if (mode == EditorMode.Write)
            SourceEditor.Focus();
        else
            _webView.Focus();
    }


    internal IDisposable PresentSourceFindHighlights(string query)
    {
        return FindHighlights.Show(SourceEditor, query);
    }

    internal bool FindInSource(string query, bool backwards)
    {
        // An empty query or empty text returns false and leaves the selection unchanged.
        if (string.IsNullOrEmpty(query) || SourceEditor.Text.Length == 0)
            return false;

        var comparison = StringComparison.CurrentCultureIgnoreCase;
        int index;
        if (backwards)
        {
            // Searches backwards from one character before the selection start, or from the last
            // character when the selection starts at 0. On a miss it wraps to search the whole
            // text from the end, unless the first search already started there. Example: length
            // 10, selection start 3 searches from offset 2, then from 9.
            var start = SourceEditor.SelectionStart > 0 ? SourceEditor.SelectionStart - 1 : SourceEditor.Text.Length - 1;
            index = SourceEditor.Text.LastIndexOf(query, start, comparison);
            if (index < 0 && start < SourceEditor.Text.Length - 1)
                index = SourceEditor.Text.LastIndexOf(query, comparison);
        }
        else
        {
            // Starts after the current selection end so a repeated call finds the next match, then
            // wraps to search from offset 0 if the first pass started later and missed.
            var start = Math.Min(SourceEditor.Text.Length, SourceEditor.SelectionStart + SourceEditor.SelectionLength);
            index = SourceEditor.Text.IndexOf(query, start, comparison);
            if (index < 0 && start > 0)
                index = SourceEditor.Text.IndexOf(query, comparison);
        }

        // A match is selected and scrolled into view, but focus is not moved, unlike
        // NavigateToSourceRange.
        if (index < 0) return false;
        SourceEditor.Select(index, query.Length);
        SourceEditor.ScrollToLine(SourceEditor.Document.GetLineByOffset(index).LineNumber);
        return true;
    }

    internal bool NavigateToSourceRange(int start, int length, string expectedText)
    {
        // The range must lie inside the text and match expectedText ordinally, so stale offsets
        // return false instead of selecting the wrong text; the bounds checks run before
        // Substring.
        if (start < 0 || length < 0 || start + length > SourceEditor.Text.Length ||
            !string.Equals(SourceEditor.Text.Substring(start, length), expectedText, StringComparison.Ordinal))
            return false;
        SourceEditor.Select(start, length);
        SourceEditor.ScrollToLine(SourceEditor.Document.GetLineByOffset(start).LineNumber);
        SourceEditor.Focus();
        return true;
    }

    internal string SelectedSourceText => SourceEditor.SelectedText;

    internal void ReplaceSourceSelection(string text)
    {
        SourceEditor.SelectedText = text;
    }

    internal void SelectAllSource()
    {
        SourceEditor.SelectAll();
    }

    public async ValueTask DisposeAsync()
    {
        // Exchange returns the previous value, so every call after the first returns at once.
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        // Handlers are detached before the host is disposed, so late host events no longer reach
        // this view's subscribers.
        _webView.MessageReceived -= WebView_MessageReceived;
        _webView.Unavailable -= WebView_Unavailable;
        await _webView.DisposeAsync().ConfigureAwait(true);
    }

    private void SourceEditor_TextChanged(object? sender, EventArgs args)
    {
        // Only edits made outside SetSourceText are reported.
        if (!_suppressSourceChanged)
            SourceTextChanged?.Invoke(this, EventArgs.Empty);
    }

    private void SourceEditor_GotKeyboardFocus(object? sender, KeyboardFocusChangedEventArgs args)
    {
        PaneFocused?.Invoke(this, new HtmlEditorPaneFocusedEventArgs(isVisual: false));
    }

    private void SourceEditor_PreviewKeyDown(object? sender, KeyEventArgs args)
    {
        // Only Control shortcuts without Alt are routed; Shift is allowed and selects redo for Z.
        if ((Keyboard.Modifiers & ModifierKeys.Control) != ModifierKeys.Control || (Keyboard.Modifiers & ModifierKeys.Alt) != 0)
            return;
        // AvalonEdit normally consumes Ctrl+Y/Ctrl+Z itself. On some HTML/XML
        // source documents its local key bindings can miss those commands.
        // Route only those shortcuts to the shared editor controller.
        if (args.Key == Key.Z)
        {
            // Ctrl+Shift+Z redoes and plain Ctrl+Z undoes.
            if ((Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift)
                RedoRequested?.Invoke(this, EventArgs.Empty);
            else
                UndoRequested?.Invoke(this, EventArgs.Empty);
            // Marking the key handled stops AvalonEdit from also processing it.
            args.Handled = true;
        }
        else if (args.Key == Key.Y)
        {
            // Ctrl+Y redoes, with or without Shift.
            RedoRequested?.Invoke(this, EventArgs.Empty);
            args.Handled = true;
        }
    }

    private void WebView_MessageReceived(object? sender, HtmlWebMessageReceivedEventArgs args)
    {
        WebMessageReceived?.Invoke(this, args);
    }

    private void WebView_Unavailable(object? sender, string message)
    {
        RendererUnavailable?.Invoke(this, message);
    }

    private void HtmlEditorView_Loaded(object sender, RoutedEventArgs args)
    {
        _loaded = true;
        // Loading asks the owner to activate the view; Unloaded reports it inactive.
        ActivationRequested?.Invoke(this, EventArgs.Empty);
    }

    private void HtmlEditorView_Unloaded(object sender, RoutedEventArgs args)
    {
        _loaded = false;
        ActiveStateChanged?.Invoke(this, false);
    }

    private void HtmlEditorView_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs args)
    {
        // Visibility changes before load or after unload are ignored.
        if (_loaded)
            ActiveStateChanged?.Invoke(this, IsVisible);
    }

    private string GetColor(string resourceKey, Color fallback)
    {
        // Anything other than a SolidColorBrush uses the fallback; the opaque fallback (23, 32,
        // 42) becomes "#17202A".
        var brush = TryFindResource(resourceKey) as SolidColorBrush;
        var color = brush?.Color ?? fallback;
        // Opaque colours are written as #RRGGBB and any alpha as CSS #RRGGBBAA.
        return color.A != 255
            ? $"#{color.R:X2}{color.G:X2}{color.B:X2}{color.A:X2}"
            : $"#{color.R:X2}{color.G:X2}{color.B:X2}";
    }
}

/// <summary>
/// Says whether the visual pane (true) or the source pane (false) took focus; this view raises it
/// only with false.
/// </summary>
internal sealed class HtmlEditorPaneFocusedEventArgs : EventArgs
{
    public HtmlEditorPaneFocusedEventArgs(bool isVisual) => IsVisual = isVisual;
    public bool IsVisual { get; }
}
