/*
 * Parks and restores a document session's state, and keeps a ReversibleMarkdownText map in step
 * with edits from either the source editor or the visual editor. The tracker subscribes to both
 * editors when it is built, and each handler acts only in its own editor modes. Each handler tries
 * to replay the edit incrementally once it has checked that the edit lines up with the map's
 * current text. If the check fails, it resynchronizes the map from the full text. Dispose detaches
 * both handlers.
 */
using CalleVia.Models;
using CalleVia.Services;
using ICSharpCode.AvalonEdit.Document;
using System.Windows.Controls;

namespace CalleVia.Editor
{
    /// <summary>Parked state of one view of a plain-text document.</summary>
    internal sealed record TextViewBookmark(Models.DocumentFormat Format, string Name, string Path, DateTime? LastWrite, string Saved, string Content, bool NeedsSave, bool Dirty, bool Welcome, bool ReadOnly, string EncodingName, int CodePage, bool Bom, EditorMode Mode, long Generation)
    {
        internal static TextViewBookmark Capture(DocumentSession session) => new(session.Format, session.DisplayName, session.Path, session.LastWriteTimeUtc, session.LastSavedText, session.Markdown, session.NeedsConversionSave, session.IsDirty, session.IsWelcome, session.IsReadOnly, session.EncodingName, session.EncodingCodePage, session.HasByteOrderMark, session.Mode, session.Generation);
        internal void Apply(DocumentSession session)
        {
            session.Format = Format; session.DisplayName = Name; session.Path = Path; session.LastWriteTimeUtc = LastWrite; session.LastSavedText = Saved; session.Markdown = Content;
            session.NeedsConversionSave = NeedsSave; session.IsDirty = Dirty; session.IsWelcome = Welcome; session.IsReadOnly = ReadOnly;
            // The record stores no analysis, so Apply resets Analysis to null rather than keeping
            // the one from the previous session state.
            session.EncodingName = EncodingName; session.EncodingCodePage = CodePage; session.HasByteOrderMark = Bom; session.Mode = Mode; session.Generation = Generation; session.Analysis = null;
        }
    }

    internal sealed class ReversibleTextView
    {
        internal ReversibleTextView(ReversibleMarkdownText map, TextViewBookmark parked) { Map = map; Parked = parked; }
        internal ReversibleMarkdownText Map { get; set; }
        internal TextViewBookmark Parked { get; set; }
    }

    internal sealed class ReversibleTextTracker : IDisposable
    {
        private readonly TextDocumentEditorController _editor;
        private readonly ReversibleMarkdownText _map;
        /// <summary>
        /// The handlers stay attached to both editors until Dispose is called.
        /// </summary>
        internal ReversibleTextTracker(TextDocumentEditorController editor, ReversibleMarkdownText map)
        {
            _editor = editor; _map = map;
            editor.SourceDocument.Changed += OnSourceEdit;
            editor.VisualEditor.TextChanged += OnVisualEdit;
        }
        private void OnSourceEdit(object? sender, DocumentChangeEventArgs change)
        {
            if (_editor.Mode is not (EditorMode.Write or EditorMode.Split)) return;
            // The edit is replayed only if the removed text matches the map at that offset. The
            // bounds check keeps AsSpan in range. Any mismatch means the map has drifted, so it is
            // rebuilt from the whole source.
            if (change.Offset <= _map.Text.Length - change.RemovalLength &&
                _map.Text.AsSpan(change.Offset, change.RemovalLength).SequenceEqual(change.RemovedText.Text.AsSpan()))
            {
                _map.ApplyEdit(change.Offset, change.RemovalLength, change.InsertedText.Text);
                return;
            }

            _map.Synchronize(_editor.SourceDocument.Text);
        }
        private void OnVisualEdit(object? sender, TextChangedEventArgs e)
        {
            if (_editor.Mode != EditorMode.Visual) return;
            var document = _editor.VisualEditor.Document;
            string current = PlainTextVisualDocument.Serialize(document);
            if (string.Equals(current, _map.Text, StringComparison.Ordinal)) return;
            var edits = new List<(int offset,int removed,string inserted)>();
            // Both ends of every change are translated at once from visual-document offsets into
            // offsets in the serialized text.
            var visualOffsets = PlainTextVisualDocument.GetTextOffsets(document, e.Changes.SelectMany(change => new[] { change.Offset, change.Offset + change.AddedLength }));
            int adjustment = 0;
            // Changes are walked in offset order. The adjustment holds the net length shift so
            // far, turning new-text offsets into old-text offsets. For example, if one change
            // inserts 3 and removes 1, a later change at new offset 10 maps to old offset 8.
            foreach (TextChange change in e.Changes.OrderBy(c => c.Offset))
            {
                // Breaking early leaves fewer edits than changes, which marks the batch unsafe
                // below.
                if (!visualOffsets.TryGetValue(change.Offset, out int offset)) break;
                if (!visualOffsets.TryGetValue(change.Offset + change.AddedLength, out int end)) break;
                int inserted = end - offset;
                // With a single change, the removed length comes from the length difference. An
                // old length of 10, 2 inserted and a current length of 9 give 3 removed.
                int removed = e.Changes.Count == 1 ? _map.Text.Length + inserted - current.Length : change.RemovedLength;
                if (removed < 0 || inserted < 0 || offset > current.Length - inserted) break;
                edits.Add((offset - adjustment, removed, current.Substring(offset, inserted)));
                adjustment += inserted - removed;
            }
            string old = _map.Text;
            int oldCursor = 0, newCursor = 0;
            // Every unchanged stretch between edits, and the tail after the last one, must be
            // equal in old and current text. Otherwise the map falls back to Synchronize.
            bool safe = edits.Count == e.Changes.Count;
            foreach (var edit in edits)
            {
                int unchanged = edit.offset - oldCursor;
                if (unchanged < 0 || edit.offset > old.Length - edit.removed || newCursor + unchanged > current.Length - edit.inserted.Length ||
                    !old.AsSpan(oldCursor, unchanged).SequenceEqual(current.AsSpan(newCursor, unchanged)))
                { safe = false; break; }
                oldCursor = edit.offset + edit.removed; newCursor += unchanged + edit.inserted.Length;
            }
            if (safe && old.AsSpan(oldCursor).SequenceEqual(current.AsSpan(newCursor)))
            {
                // Edits are applied from last to first, so the old-text offsets of earlier edits
                // stay valid.
                for (int i = edits.Count - 1; i >= 0; i--) _map.ApplyEdit(edits[i].offset, edits[i].removed, edits[i].inserted);
                return;
            }
            _map.Synchronize(current);
        }
        public void Dispose()
        {
            _editor.SourceDocument.Changed -= OnSourceEdit;
            _editor.VisualEditor.TextChanged -= OnVisualEdit;
        }
    }
}
