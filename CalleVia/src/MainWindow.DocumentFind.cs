using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using CalleVia.Editor;
using CalleVia.Html;
using CalleVia.Models;

namespace CalleVia;

/// <summary>
/// The document find/replace panel: it searches the current tab or every open tab through the
/// editors' search controllers, lists the hits, steps through them and marks them in the editor.
/// </summary>
public partial class MainWindow
{
    private bool _documentFindPreserveSelection;

    private bool IsDocumentFindOpen => DocumentFindPanel is { Visibility: Visibility.Visible };

    private void InitializeDocumentFind()
    {
        var timer = _documentFindTimer = new DispatcherTimer { Interval = DocumentFindDelay };
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            var preserveSelection = _documentFindPreserveSelection;
            _ = ExecuteGuardedAsync(() => RefreshDocumentFindAsync(preserveSelection));
        };
        DocumentFindTextBox.MaxLength = DocumentSearchRequest.MaximumQueryCharacters;
        DocumentFindTextBox.TextChanged += (_, _) => ScheduleDocumentFindRefresh(force: true);
        DocumentFindResultsGrid.SelectionChanged += (_, _) => UpdateReplaceActions();
        DocumentFindPanel.Visibility = Visibility.Collapsed;
        CurrentDocumentFindScopeButton.IsChecked = true;
        AllDocumentsFindScopeButton.IsChecked = false;
    }

    private void OpenFind() => ShowDocumentFind(replace: false);

    private void OpenDocumentReplace() => ShowDocumentFind(replace: true);

    private void ShowDocumentFind(bool replace)
    {
        if (!IsDocumentFindOpen)
        {
            _focusBeforeDocumentFind = Keyboard.FocusedElement;
            DocumentFindPanel.Height = _documentFindPanelHeight;
            DocumentFindPanel.Visibility = Visibility.Visible;
        }
        DocumentReplaceRow.Visibility = replace ? Visibility.Visible : Visibility.Collapsed;
        DocumentFindTextBox.Focus();
        DocumentFindTextBox.SelectAll();
        ScheduleDocumentFindRefresh(force: true);
        UpdateReplaceActions();
    }

    /// <summary>
    /// Closing drops the results and every mark. With beginEditing the document takes focus;
    /// otherwise focus goes back to where it was when the panel opened.
    /// </summary>
    private void CloseDocumentFind(bool beginEditing = false)
    {
        if (!IsDocumentFindOpen) return;
        _documentFindTimer?.Stop();
        _documentFindCancellation?.Cancel();
        _documentFindNavigationCancellation?.Cancel();
        _documentFindGeneration++;
        ClearDocumentFindControllerPresentation();
        DocumentFindPanel.Visibility = Visibility.Collapsed;
        FindResults.Clear();
        var previous = _focusBeforeDocumentFind;
        _focusBeforeDocumentFind = null;
        if (beginEditing) FocusActiveSurface();
        else RestoreFocus(previous);
    }

    /// <summary>
    /// Refreshes run after a short delay, so a burst of requests makes one search. Requests that
    /// editors raise while a search is reading them are dropped, as that search is already
    /// running; forced requests (a new query, a scope change, a replace) always go through. The
    /// selected row is kept only when every request merged into the refresh asked to keep it.
    /// </summary>
    private void ScheduleDocumentFindRefresh(bool force = false, bool preserveSelection = false)
    {
        if (_documentFindTimer is null || !IsDocumentFindOpen || (_isCapturingDocumentFindSnapshot && !force)) return;
        _documentFindPreserveSelection = (!_documentFindTimer.IsEnabled || _documentFindPreserveSelection) && preserveSelection;
        _documentFindTimer.Stop();
        _documentFindTimer.Start();
    }

    private async Task RefreshDocumentFindAsync(bool preserveSelection)
    {
        _documentFindCancellation?.Cancel();
        _documentFindCancellation?.Dispose();
        var cancellation = _documentFindCancellation = new CancellationTokenSource();
        var generation = ++_documentFindGeneration;
        var selectedIndex = preserveSelection ? DocumentFindResultsGrid.SelectedIndex : -1;
        ClearDocumentFindControllerPresentation();
        var query = DocumentFindTextBox.Text;
        var rows = new List<DocumentFindResultRow>();
        var notices = new List<string>();
        _isCapturingDocumentFindSnapshot = query.Length > 0;
        if (query.Length > 0)
        {
            var request = new DocumentSearchRequest(query, _documentFindScope, includeLineAndColumn: true);
            try
            {
                foreach (var session in ResolveDocumentFindSessions(_documentFindScope, _activeDocumentSession, DocumentSessions))
                {
                    if (!_documentEditorStates.TryGetValue(session.Id, out var state) || state.Controller is not IDocumentSearchController search) continue;
                    var batch = await search.SearchAsync(request, cancellation.Token);
                    var tabOrder = DocumentSessions.IndexOf(session);
                    rows.AddRange(batch.Hits.Select(hit => new DocumentFindResultRow(session, hit, tabOrder)));
                    if (batch.Notice is { } notice) notices.Add($"{session.DisplayName}: {notice}");
                }
            }
            finally
            {
                if (generation == _documentFindGeneration) _isCapturingDocumentFindSnapshot = false;
            }
        }
        // A newer refresh, or closing the panel, supersedes this one.
        if (generation != _documentFindGeneration) return;
        FindResults.ReplaceAll(rows);
        _replaceResultsGeneration = generation;
        // After a single replace the next result is selected, so repeated replaces step on.
        var select = _nextReplaceIndex >= 0 ? _nextReplaceIndex : selectedIndex;
        _nextReplaceIndex = -1;
        if (select >= 0 && select < rows.Count)
        {
            DocumentFindResultsGrid.SelectedIndex = select;
            DocumentFindResultsGrid.ScrollIntoView(rows[select]);
        }
        var summary = query.Length == 0 ? string.Empty : rows.Count == 0 ? "No matches" : $"{rows.Count:N0} {(rows.Count == 1 ? "match" : "matches")}";
        DocumentFindStatusText.Text = notices.Count == 0 ? summary : $"{summary} · {string.Join(" ", notices)}";
        PresentDocumentFindHighlights(query);
        UpdateReplaceActions();
    }

    /// <summary>The active editor marks the query; its controller clears its own marks later.</summary>
    private void PresentDocumentFindHighlights(string query)
    {
        if (query.Length == 0 || _activeDocumentSession is not { } session || !_documentEditorStates.TryGetValue(session.Id, out var state)) return;
        _documentFindPresentedController = state.Controller as IDocumentSearchController;
        switch (state.Controller)
        {
            case EmailDocumentEditorController email:
                _documentFindHighlights.AddRange(email.PresentFindHighlights(query));
                break;
            case TextDocumentEditorController { Mode: EditorMode.Write or EditorMode.Split }:
                if (FindHighlights.Show(Editor, query) is { } highlight) _documentFindHighlights.Add(highlight);
                break;
            case HtmlDocumentEditorController { Mode: EditorMode.Write, Surface: HtmlEditorView html }:
                _documentFindHighlights.Add(html.PresentSourceFindHighlights(query));
                break;
        }
    }

    /// <summary>
    /// In the current-document scope the results follow the newly active tab. With all tabs in
    /// scope they stay, and only the marks move. A tab switch made to reveal a result changes
    /// nothing.
    /// </summary>
    private void HandleActiveDocumentChangedForFind()
    {
        if (_isNavigatingDocumentFindResult) return;
        ScheduleDocumentFindRefresh(force: true, preserveSelection: _documentFindScope == DocumentSearchScope.AllOpenDocuments);
    }

    private static DocumentSession[] ResolveDocumentFindSessions(
        DocumentSearchScope scope,
        DocumentSession? activeSession,
        IReadOnlyList<DocumentSession> sessions) =>
        scope == DocumentSearchScope.AllOpenDocuments ? [.. sessions] : activeSession is null ? [] : [activeSession];

    /// <summary>F3 and Enter step forward; with Shift they step back.</summary>
    private static bool TryGetDocumentFindDirection(Key key, ModifierKeys modifiers, out int direction)
    {
        direction = modifiers == ModifierKeys.Shift ? -1 : 1;
        return key is Key.F3 or Key.Enter && modifiers is ModifierKeys.None or ModifierKeys.Shift;
    }

    /// <summary>Steps to the next or previous result, wrapping at either end.</summary>
    private async Task NavigateRelativeDocumentFindResultAsync(int direction)
    {
        if (FindResults.Count == 0) return;
        var current = DocumentFindResultsGrid.SelectedIndex;
        var index = current < 0
            ? (direction > 0 ? 0 : FindResults.Count - 1)
            : ((current + direction) % FindResults.Count + FindResults.Count) % FindResults.Count;
        var row = FindResults[index];
        DocumentFindResultsGrid.SelectedIndex = index;
        DocumentFindResultsGrid.ScrollIntoView(row);
        await NavigateToDocumentFindResultAsync(row);
    }

    /// <summary>
    /// Reveals a result: its tab is activated as a tab click would do, the editor is switched to
    /// the mode the hit was found in, and its controller selects the range. A hit the text has
    /// moved away from is reported and the results are refreshed.
    /// </summary>
    private async Task NavigateToDocumentFindResultAsync(DocumentFindResultRow row)
    {
        var session = DocumentSessions.FirstOrDefault(s => s.Id == row.SessionId);
        if (session is null || !_documentEditorStates.TryGetValue(session.Id, out var state) || state.Controller is not IDocumentSearchController search)
        {
            ShowToast("The tab of this result is closed.");
            return;
        }
        if (!CanExecuteShellCommand()) return;
        _documentFindNavigationCancellation?.Cancel();
        _documentFindNavigationCancellation?.Dispose();
        var cancellation = _documentFindNavigationCancellation = new CancellationTokenSource();
        _isNavigatingDocumentFindResult = true;
        try
        {
            if (!ReferenceEquals(session, _activeDocumentSession))
            {
                _isDocumentTransitioning = true;
                try
                {
                    if (!await PrepareActiveEditorForTransitionAsync("opening a find result")) return;
                    ActivateDocumentSession(session, captureCurrent: false, queueRefresh: true);
                    BringDocumentTabIntoView(session);
                }
                finally
                {
                    _isDocumentTransitioning = false;
                    CommandManager.InvalidateRequerySuggested();
                }
            }
            // Split mode shows the source editor too, so a source hit does not leave it.
            var mode = row.Hit.NavigationMode;
            if (state.Controller.Mode != mode && state.Controller.SupportsMode(mode)
                && !(mode == EditorMode.Write && state.Controller.Mode == EditorMode.Split))
            {
                await SetModeTask(mode);
            }
            var result = await search.NavigateToAsync(row.Hit, cancellation.Token);
            if (result.Succeeded) return;
            ShowToast(result.Notice ?? "This result is no longer available.");
            if (result.Status == DocumentSearchNavigationStatus.Stale) ScheduleDocumentFindRefresh(force: true, preserveSelection: true);
        }
        finally
        {
            _isNavigatingDocumentFindResult = false;
        }
    }

    private void DocumentEditor_FindRequested(object? sender, EventArgs e)
    {
        if (CanExecuteShellCommand()) OpenFind();
    }

    private void DocumentEditor_ReplaceRequested(object? sender, EventArgs e)
    {
        if (CanExecuteShellCommand()) OpenDocumentReplace();
    }
}
