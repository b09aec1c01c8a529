/*
 * Swaps a tab's editor state with a parked format view, and decides whether parked views with
 * unsaved content must be reviewed before the tab closes. InstallFormat rolls back to the previous
 * state if activation throws.
 */
namespace CalleVia;

using CalleVia.Editor;
using CalleVia.Models;
using CalleVia.Services;

public partial class MainWindow
{
    private void InstallFormat(DocumentSession tab, DocumentSessionEditorState next,
        NativeFormatBookmark nextIdentity)
    {
        DocumentSessionEditorState previous = GetEditorState(tab);
        NativeFormatBookmark previousIdentity = NativeFormatBookmark.Capture(tab);
        // Generations increase by one, so previous generation 4 makes the new one 5. On failure, 4
        // is reapplied and the exception rethrown.
        try { _documentEditorStates[tab.Id] = next; nextIdentity.Apply(tab, previousIdentity.Text.Generation + 1); ActivateDocumentSession(tab, captureCurrent: false, queueRefresh: true); }
        catch { _documentEditorStates[tab.Id] = previous; previousIdentity.Apply(tab, previousIdentity.Text.Generation); ActivateDocumentSession(tab, captureCurrent: false, queueRefresh: true); throw; }
    }

    private bool NeedsParkedReview(DocumentSession tab, DocumentSessionEditorState state)
    {
        if (HasUnsavedSourceEdits(tab, state.Controller)) return true;
        if (tab.Format != DocumentFormat.PlainText || state.TextView is not { } view) return false;
        string retained = GetRetainedMarkdown(tab);
        // For plain text, retained Markdown that differs from the tab needs review unless the
        // parked copy has a path and that Markdown equals its saved text.
        return retained != tab.Markdown && (view.Parked.Path is null || retained != view.Parked.Saved);
    }

    private async Task<bool> ConfirmParkedFormatsAsync(DocumentSession tab)
    {
        if (!_formatMemories.TryGetValue(tab.Id, out DocumentFormatMemory? memory)) return true;
        // Snapshotting to an array keeps the loop apart from the dictionary the review branch
        // edits.
        ParkedDocumentFormat[] candidates = memory.Views.Values.Where(view => view.HasUnsavedContent).ToArray();
        foreach (ParkedDocumentFormat cached in candidates)
        {
            string format = DocumentFormatRegistry.Get(cached.Identity.Text.Format).DisplayName;
            UnsavedChoice choice = await AskUnsavedChoiceAsync("Keep the earlier edits?", cached.Identity.Text.Name + " has an earlier " + format + " working copy in this tab. Review it before closing?", "Review " + format, "Discard on close");
            if (choice == UnsavedChoice.Cancel) return false;
            // Choosing review installs the parked view, parks the current one under its own
            // format, bumps the revision and returns false so the close stops.
            if (choice == UnsavedChoice.Save)
            {
                DocumentSessionEditorState current = GetEditorState(tab);
                NativeFormatBookmark currentIdentity = NativeFormatBookmark.Capture(tab);
                bool needsReview = NeedsParkedReview(tab, current);
                InstallFormat(tab, cached.Editor, cached.Identity);
                memory.Views.Remove(cached.Identity.Text.Format);
                memory.Views[currentIdentity.Text.Format] = new(current, currentIdentity, memory.Revision, needsReview, true);
                memory.Revision++;
                memory.Portable = null;
                memory.ActiveContent = ContentStamp(tab, cached.Editor);
                return false;
            }
        }
        return true;
    }
}
