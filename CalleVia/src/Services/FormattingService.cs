using ICSharpCode.AvalonEdit;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Editing;
using System;
using System.Linq;
namespace CalleVia.Services;

public static class FormattingService
{
    public static void WrapSelection(TextEditor editor, string prefix, string suffix, string placeholder)
    {
        var doc = editor.Document; if (doc is null) return;
        var start = editor.SelectionStart; var len = editor.SelectionLength;
        var selected = len > 0 ? doc.GetText(start, len) : placeholder;
        // An empty selection wraps the placeholder, which is then selected so typing replaces it.
        doc.Replace(start, len, prefix + selected + suffix);
        editor.Select(start + prefix.Length, selected.Length);
        // Setting the caret after Select places it at the end of the selected text.
        editor.CaretOffset = start + prefix.Length + selected.Length;
        editor.Focus();
    }

    // A regular edit action is one undo operation.
    public static bool ToggleLinePrefix(TextEditor editor, string prefix)
    {
        var document = editor.Document;
        // Rectangle selections are refused because their lines do not form one contiguous range.
        if (document is null || editor.IsReadOnly || editor.TextArea.Selection is RectangleSelection) return false;
        var start = editor.SelectionStart; var length = editor.SelectionLength;
        var end = start + length;
        var first = document.GetLineByOffset(start);
        // A nonempty range ending exactly at a line start belongs only to
        // the preceding lines. An empty caret toggles its containing line.
        var lastOffset = length > 0 ? end - 1 : end;
        // The clamp keeps a caret at offset zero of an empty document inside the document.
        var last = document.GetLineByOffset(Math.Clamp(lastOffset, 0, document.TextLength));
        // A selection that does not cover complete lines is styled as source text instead.
        if (length > 0 && (start > first.Offset || end < last.EndOffset))
            return MarkdownSourceSelectionStyle.TryApply(editor, prefix);
        var lines = Enumerable.Range(first.LineNumber, last.LineNumber - first.LineNumber + 1)
                              .Select(document.GetLineByNumber).ToArray();
        using (document.RunUpdate())
        {
            // Remove the prefix only when every line already carries it; otherwise add it to each line.
            var allPrefixed = lines.All(line => document.GetText(line).StartsWith(prefix, StringComparison.Ordinal));
            // Lines are edited from last to first, so earlier line offsets stay valid while later
            // lines change length.
            foreach (var line in Enumerable.Reverse(lines))
            {
                // The removal is capped at the line length, which keeps a deletion inside the line
                // it belongs to.
                if (allPrefixed) document.Remove(line.Offset, Math.Min(prefix.Length, line.Length));
                else document.Insert(line.Offset, prefix);
            }
        }
        editor.Focus();
        return true;
    }

    // A zero-level request removes existing heading syntax and is idempotent.
    // Replace mutates AvalonEdit's rope; text-editor.Text = ... would bypass it.
    public static bool SetHeading(TextEditor editor, int level)
    {
        var doc = editor.Document;
        if (doc is null || editor.IsReadOnly || editor.TextArea.Selection is RectangleSelection
            || level is < 0 or > 6) return false;
        // A character selection is styled as source text.
        if (editor.SelectionLength > 0)
        {
            var headingMarker = level == 0 ? string.Empty : new string('#', level) + " ";
            return MarkdownSourceSelectionStyle.TryApply(editor, headingMarker);
        }
        var line = doc.GetLineByOffset(editor.CaretOffset);
        var text = doc.GetText(line);
        // Remove only a leading heading marker and one following space.
        var markerWidth = 0;
        while (markerWidth < text.Length && text[markerWidth] == '#') markerWidth++;
        if (markerWidth > 0 && markerWidth < text.Length && text[markerWidth] == ' ') markerWidth++;
        var hashes = text.TakeWhile(c => c == '#').Count();
        // Exactly one to six markers followed by a tab, a space or the line end form
        // a heading; anything else is ordinary text and is kept whole.
        if (hashes is < 1 or > 6 || (hashes < text.Length && text[hashes] is not ('\t' or ' '))) markerWidth = 0;
        var content = text[markerWidth..]; var marker = level == 0 ? string.Empty : new string('#', level) + " ";
        doc.Replace(line.Offset, line.Length, marker + content);
        // The caret is clamped to the new document length after the line is rewritten.
        editor.CaretOffset = Math.Min(doc.TextLength, line.Offset + marker.Length + content.Length);
        editor.Focus();
        return true;
    }

    public static void InsertBlock(TextEditor editor, string block, int caretOffsetWithinBlock = -1)
    {
        var doc = editor.Document; if (doc is null) return;
        var start = editor.SelectionStart; var len = editor.SelectionLength;
        doc.Replace(start, len, block);
        // A negative offset places the caret after the inserted block.
        editor.CaretOffset = start + (caretOffsetWithinBlock >= 0 ? caretOffsetWithinBlock : block.Length);
        editor.Focus();
    }

    // A selection is fenced as it stands. Without a selection, a fence with a
    // placeholder is inserted and the caret is placed at the placeholder.
    public static bool InsertCodeBlock(TextEditor editor)
    {
        if (editor.Document is null || editor.IsReadOnly || editor.TextArea.Selection is RectangleSelection) return false;
        if (editor.SelectionLength > 0) return MarkdownSourceSelectionStyle.TryFence(editor);
        // Offset 4 lands just after the opening fence and its newline, at the start of the
        // placeholder word.
        InsertBlock(editor, "```\ncode\n```\n", 4); return true;
    }
}
