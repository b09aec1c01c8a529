/*
 * Colors Markdown in an AvalonEdit view one line at a time, painting token colors on lines covered
 * by a code-syntax index and otherwise applying regex-based styles for headings, inline code,
 * bold, links, quotes, list markers, fences and rules. The index is built off the UI thread:
 * edits, document swaps and visibility changes reset a dispatcher timer, and its tick builds the
 * index from a document snapshot on the thread pool and publishes it on the UI thread. The timer
 * then redraws the view only if that document is still current. At most one build runs at a time,
 * and requests that arrive during a build set a flag that reschedules after it ends.
 */
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Media;

using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Rendering;
using CalleVia.Models;
using CalleVia.Services;

namespace CalleVia.Editor;

public sealed partial class MarkdownColorizer : DocumentColorizingTransformer
{
    /// <summary>
    /// Debounce after a text edit so typing does not start a build per keystroke; other triggers
    /// schedule with zero delay.
    /// </summary>
    private static readonly TimeSpan EditQuietPeriod = TimeSpan.FromMilliseconds(160);
    private TextView? _textView;
    private TextDocument? _document;
    private System.Windows.Threading.DispatcherTimer? _syntaxTimer;
    /// <summary>
    /// Non-null only while a build is in flight, which also serves as the "build running" marker
    /// for RefreshSyntax.
    /// </summary>
    private CancellationTokenSource? _syntaxCancellation;
    /// <summary>
    /// Set when a tick arrives during a running build, so the build's finally block schedules one
    /// more pass.
    /// </summary>
    private bool _rerunSyntax;
    internal bool IsEnabled
    {
        get => _isEnabled;
        set
        {
            // Setting the same value does nothing; a real change reschedules, and disabling only
            // cancels because ShouldIndex then fails.
            if (_isEnabled == value) return;
            _isEnabled = value;
            ScheduleSyntaxRefresh(TimeSpan.Zero);
        }
    }
    private bool _isEnabled = true;

    protected override void OnAddToTextView(TextView textView)
    {
        base.OnAddToTextView(textView);
        _textView = textView;
        // Background priority keeps ticks behind input and rendering on the view's own dispatcher.
        _syntaxTimer = new(System.Windows.Threading.DispatcherPriority.Background,
            textView.Dispatcher);
        _syntaxTimer.Tick += RefreshSyntax;
        textView.DocumentChanged += OnDocumentChanged;
        textView.IsVisibleChanged += OnVisibilityChanged;
        // Called directly so the current document is hooked and an initial build is scheduled
        // without waiting for a document swap.
        OnDocumentChanged(textView, EventArgs.Empty);
    }

    protected override void OnRemoveFromTextView(TextView textView)
    {
        textView.DocumentChanged -= OnDocumentChanged;
        textView.IsVisibleChanged -= OnVisibilityChanged;
        if (_document is not null)
            _document.TextChanged -= OnTextChanged;
        if (_syntaxTimer is not null)
        {
            _syntaxTimer.Stop();
            _syntaxTimer.Tick -= RefreshSyntax;
            _syntaxTimer = null;
        }
        // Cancels an in-flight build; its finally block will not reschedule because the rerun flag
        // is cleared next.
        _syntaxCancellation?.Cancel();
        _rerunSyntax = false;
        _document = null;
        _textView = null;
        base.OnRemoveFromTextView(textView);
    }

    private void OnDocumentChanged(object? sender, EventArgs e)
    {
        // Unhooks the old document before hooking the new one so only one document ever feeds
        // OnTextChanged.
        if (_document is not null)
            _document.TextChanged -= OnTextChanged;
        _document = _textView?.Document;
        if (_document is not null)
            _document.TextChanged += OnTextChanged;
        ScheduleSyntaxRefresh(TimeSpan.Zero);
    }

    private void OnVisibilityChanged(object? sender, DependencyPropertyChangedEventArgs e)
        => ScheduleSyntaxRefresh(TimeSpan.Zero);

    private void OnTextChanged(object? sender, EventArgs e)
        => ScheduleSyntaxRefresh(EditQuietPeriod);

    /// <summary>
    /// True only when enabled, the view is either not yet loaded or visible, a document is attached
    /// and no published index exists for it; a null view fails the property patterns.
    /// </summary>
    private bool ShouldIndex
        => _isEnabled && _textView is { IsLoaded: false } or { IsVisible: true }
           && _document is not null
           && MarkdownCodeSyntaxCache.Current(_document) is null;

    private void ScheduleSyntaxRefresh(TimeSpan delay)
    {
        // Any new request cancels the running build and drops a pending rerun, so stale work is
        // abandoned rather than published.
        _syntaxCancellation?.Cancel();
        _rerunSyntax = false;
        _syntaxTimer?.Stop();
        if (_syntaxTimer is not { } timer || !ShouldIndex) return;
        timer.Interval = delay;
        timer.Start();
    }

    /// <summary>
    /// Runs as a timer tick; if a build is still unwinding, it only sets the rerun flag and lets
    /// that build's finally block reschedule.
    /// </summary>
    private async void RefreshSyntax(object? sender, EventArgs e)
    {
        _syntaxTimer?.Stop();
        if (!ShouldIndex) return;
        if (_syntaxCancellation is not null)
        {
            _rerunSyntax = true;
            return;
        }
        using var cancellation = new CancellationTokenSource();
        var document = _document!;
        _syntaxCancellation = cancellation;
        // The snapshot lets the worker read stable text while the live document keeps changing on
        // the UI thread.
        var snapshot = document.CreateSnapshot();
        try
        {
            var index = await Task.Run(
                () => MarkdownCodeSyntaxCache.Build(snapshot, cancellation.Token), cancellation.Token);
            // Let a document change that arrived during indexing invalidate this result first.
            await System.Windows.Threading.Dispatcher.Yield(System.Windows.Threading.DispatcherPriority.Background);
            // Publishes only if not cancelled and the view still shows the same document; Publish
            // returning false skips the redraw.
            if (!cancellation.IsCancellationRequested && document == _document
                && MarkdownCodeSyntaxCache.Publish(document, index))
                _textView?.Redraw();
        }
        catch (OperationCanceledException) { }
        finally
        {
            // Clearing the marker before checking the flag lets the rescheduled tick start a fresh
            // build.
            _syntaxCancellation = null;
            if (_rerunSyntax)
                ScheduleSyntaxRefresh(TimeSpan.Zero);
        }
    }

    protected override void ColorizeLine(DocumentLine line)
    {
        if (!IsEnabled) return;
        string text = CurrentContext.Document.GetText(line);
        if (string.IsNullOrEmpty(text)) return;

        var start = line.Offset;
        var syntax = MarkdownCodeSyntaxCache.Current(CurrentContext.Document);
        // Lines with index spans get the code color first, then each span on top, and skip all
        // Markdown rules.
        if (syntax is not null && syntax.TryGetLine(line, out var syntaxSpans))
        {
            ChangeLinePart(start, line.EndOffset, element =>
                element.TextRunProperties.SetForegroundBrush(ResourceBrush("CodeForegroundBrush", Brushes.Gray)));
            foreach (var span in syntaxSpans)
            {
                // Spans are clipped to the line; for a line at 100–120, a span at 95 with length
                // 10 paints 100–105, and a span that lies wholly outside gives runEnd <= runStart
                // and is skipped.
                var runStart = Math.Max(start, span.Start);
                var runEnd = Math.Min(line.EndOffset, span.Start + span.Length);
                if (runEnd <= runStart) continue;
                ChangeLinePart(runStart, runEnd, element =>
                    element.TextRunProperties.SetForegroundBrush(ResourceBrush(
                        CodeSyntaxPresenter.GetBrushKey(span.Kind), Brushes.Gray)));
            }
            return;
        }

        var firstContent = FirstNonWhitespaceIndex(text);
        // Cheap first-character check avoids running the heading regex on most lines.
        if (firstContent < text.Length && text[firstContent] == '#')
        {
            var heading = HeadingRegex().Match(text);
            if (heading.Success)
            {
                // Level is the number of hashes, 1 to 6, as captured by HeadingRegex.
                int level = heading.Groups[1].Length;
                ChangeLinePart(start, line.EndOffset, element =>
                {
                    var size = element.TextRunProperties.FontRenderingEmSize;
                    element.TextRunProperties.SetForegroundBrush(ResourceBrush("TextStrongBrush", Brushes.White));
                    element.TextRunProperties.SetTypeface(new Typeface(
                        ResourceFontFamily("FontFamily.Display", "Segoe UI Variable Display, Segoe UI"),
                        FontStyles.Normal,
                        FontWeights.SemiBold,
                        FontStretches.Normal));
                    // Scales the current em size by the heading-to-body ratio, so it follows
                    // whatever size the view already uses.
                    element.TextRunProperties.SetFontRenderingEmSize(
                        size * DocumentTypography.HeadingFontSize(level) / DocumentTypography.BodyFontSize);
                });
                // Recolors as many characters from the line start as there are hashes; headings
                // return early, so no inline styles apply.
                ChangeLinePart(start, start + heading.Groups[1].Length, element =>
                    element.TextRunProperties.SetForegroundBrush(ResourceBrush(
                        "AccentBrightBrush", Brushes.DeepSkyBlue)));
                return;
            }
        }

        // Each inline rule is guarded by a plain character test so its regex runs only on lines
        // that could match; later rules run over earlier ones where they overlap.
        if (text.IndexOf('`') >= 0)
        {
            ApplyMatches(line, text, CodeRegex(), "CodeForegroundBrush", Brushes.CadetBlue);
        }

        if (text.Contains("**", StringComparison.Ordinal)
            || text.Contains("__", StringComparison.Ordinal))
        {
            ApplyMatches(line, text, BoldRegex(), "TextStrongBrush", Brushes.White, FontWeights.Bold);
        }

        if (text.IndexOf('[') >= 0
            && text.Contains("](", StringComparison.Ordinal))
        {
            ApplyMatches(line, text, LinkRegex(), "AccentBrightBrush", Brushes.DeepSkyBlue);
        }

        if (firstContent < text.Length && text[firstContent] == '>')
        {
            var quote = QuoteRegex().Match(text);
            if (quote.Success)
            {
                // Whole-line italic with normal weight runs after the code, bold and link passes,
                // so on quote lines it overrides their colors and bold weight.
                ChangeLinePart(start, line.EndOffset, element =>
                {
                    element.TextRunProperties.SetForegroundBrush(ResourceBrush(
                        "TextSecondaryBrush", Brushes.Gray));
                    element.TextRunProperties.SetTypeface(new Typeface(
                        element.TextRunProperties.Typeface.FontFamily,
                        FontStyles.Italic,
                        FontWeights.Normal,
                        FontStretches.Normal));
                });
                ChangeLinePart(start, start + quote.Length, element =>
                    element.TextRunProperties.SetForegroundBrush(ResourceBrush(
                        "AccentBrightBrush", Brushes.DeepSkyBlue)));
            }
        }

        // Digits are allowed so ordered items like "1." or "2)" reach the regex; an optional task
        // box such as "[x]" is included in the marker.
        if (CouldStartList(text, firstContent))
        {
            var list = ListMarkerRegex().Match(text);
            if (list.Success)
            {
                ChangeLinePart(start + list.Index, start + list.Index + list.Length, element =>
                {
                    element.TextRunProperties.SetForegroundBrush(ResourceBrush(
                        "AccentBrightBrush", Brushes.DeepSkyBlue));
                    element.TextRunProperties.SetTypeface(new Typeface(
                        element.TextRunProperties.Typeface.FontFamily,
                        FontStyles.Normal,
                        FontWeights.SemiBold,
                        FontStretches.Normal));
                });
            }
        }

        // Fence lines (three or more backticks or tildes) and rule lines (three or more of -, * or
        // _ alone) are dimmed as a whole.
        if ((firstContent < text.Length
             && text[firstContent] is '`' or '~'
             && FenceRegex().IsMatch(text))
            || (firstContent < text.Length
                && text[firstContent] is '*' or '-' or '_'
                && RuleRegex().IsMatch(text)))
        {
            ChangeLinePart(start, line.EndOffset, element =>
                element.TextRunProperties.SetForegroundBrush(ResourceBrush(
                    "TextMutedBrush", Brushes.Gray)));
        }
    }

    /// <summary>
    /// Returns text.Length for an all-whitespace line, which every caller tests before indexing.
    /// </summary>
    private static int FirstNonWhitespaceIndex(string text)
    {
        int i = 0;
        while (i < text.Length && char.IsWhiteSpace(text[i])) i++;
        return i;
    }

    private static bool CouldStartList(string text, int firstContent)
        => firstContent < text.Length
           && (text[firstContent] is '*' or '+' or '-'
               || char.IsDigit(text[firstContent]));

    private void ApplyMatches(DocumentLine line, string text, Regex regex,
        string resourceKey, Brush fallback, FontWeight? weight = null)
    {
        foreach (Match match in regex.Matches(text))
        {
            // Match indexes are relative to the line text, so the line offset turns them into
            // document offsets.
            int start = line.Offset + match.Index;
            int end = start + match.Length;
            // Skips empty matches, since ChangeLinePart needs a non-empty range.
            if (start >= end) continue;
            ChangeLinePart(start, end, element =>
            {
                element.TextRunProperties.SetForegroundBrush(ResourceBrush(resourceKey, fallback));
                // Only the weight is replaced; family, style and stretch are kept from the run
                // being styled.
                if (weight.HasValue)
                    element.TextRunProperties.SetTypeface(new Typeface(
                        element.TextRunProperties.Typeface.FontFamily,
                        element.TextRunProperties.Typeface.Style,
                        weight.Value,
                        element.TextRunProperties.Typeface.Stretch));
            });
        }
    }

    /// <summary>
    /// Looks up the brush in the text view's resources, then the application's, then uses the given
    /// fallback.
    /// </summary>
    private Brush ResourceBrush(string key, Brush fallback)
        => CurrentContext.TextView.TryFindResource(key) as Brush
           ?? Application.Current?.TryFindResource(key) as Brush
           ?? fallback;

    private static FontFamily ResourceFontFamily(string key, string fallback)
        => Application.Current?.TryFindResource(key) as FontFamily ?? new FontFamily(fallback);

    [GeneratedRegex(@"^\s*(#{1,6})\s+")]
    private static partial Regex HeadingRegex();
    /// <summary>
    /// The backreference closes a code span only with an equal-length backtick run, so "``a`b``" is
    /// one span.
    /// </summary>
    [GeneratedRegex(@"(`+)(.+?)\1")]
    private static partial Regex CodeRegex();
    [GeneratedRegex(@"\*\*.+?\*\*|__.+?__")]
    private static partial Regex BoldRegex();
    [GeneratedRegex(@"!?\[[^\]]+\]\([^\)]+\)")]
    private static partial Regex LinkRegex();
    [GeneratedRegex(@"^\s*>\s?")]
    private static partial Regex QuoteRegex();
    /// <summary>
    /// Matches leading indentation, a bullet or number with "." or ")", required whitespace and an
    /// optional task box.
    /// </summary>
    [GeneratedRegex(@"^\s*(?:[-+*]|\d+[.)])\s+(?:\[[ xX]\]\s*)?")]
    private static partial Regex ListMarkerRegex();
    [GeneratedRegex(@"^\s*`{3,}|^\s*~{3,}")]
    private static partial Regex FenceRegex();
    [GeneratedRegex(@"^\s*(?:-{3,}|\*{3,}|_{3,})\s*$")]
    private static partial Regex RuleRegex();
}
