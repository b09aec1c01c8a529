using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using CalleVia.Models;

namespace CalleVia.Services;

/// <summary>Keeps each document's Reference notes in the settings folder.</summary>
/// <remarks>The in-memory copy is the truth while the program runs. It is written on Flush, when an
/// untitled tab gains its file location and adopts its previous note (SavedAs), and when the tab
/// closes — so quitting with just Ctrl+S saves the notes too.
///
/// Writes never overwrite blindly. When another program has written the file since Ixberex last read
/// it, the other program's text is kept in a labelled conflict file. A missing file is recreated,
/// since the note exists here.</remarks>
internal sealed class ReferenceNotesStore
{
    private static readonly UTF8Encoding Utf8 = new(encoderShouldEmitUTF8Identifier: false,
        throwOnInvalidBytes: true);

    private readonly string _directory;
    /// <summary>
    /// Weak keys let a discarded tab's note be collected even if Close is never called.
    /// </summary>
    private readonly ConditionalWeakTable<DocumentSession, Note> _tabs = new();
    private readonly List<Note> _pending = [];

    public ReferenceNotesStore(string? settingsDirectory = null) =>
        _directory = Path.Combine(settingsDirectory ?? new SettingsService().SettingsDirectory,
            "ReferenceNotes");

    /// <summary>A conflict file's path, for the status bar.</summary>
    public event Action<string>? ConflictCopyCreated;

    public void Track(DocumentSession session) => ForTab(session);

    public string GetText(DocumentSession session) => Load(ForTab(session));

    /// <summary>True when this untitled tab holds text that nothing on disk was ever written for.</summary>
    public bool HasUnfiledNotes(DocumentSession session) =>
        _tabs.TryGetValue(session, out Note? note) && note.Path is null && !string.IsNullOrEmpty(note.Text);

    public void SetText(DocumentSession session, string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        Note note = ForTab(session);
        // Loading first means an unchanged edit neither queues a write nor counts as a change.
        if (Load(note) == text)
            return;
        note.Text = text;
        // Untitled notes have no file yet; they stay in memory until SavedAs gives them a path.
        if (note.Path is not null && !_pending.Contains(note))
            _pending.Add(note);
    }

    /// <summary>A tab has been saved to its file location: the notes follow it there.</summary>
    public void SavedAs(DocumentSession session, string? previousPath)
    {
        if (session.Path is null)
            return;
        // A tab never seen before gets a note for its old path, so a rename still carries that
        // file's notes over.
        Note previous = _tabs.GetValue(session, _ => new Note(previousPath));
        string path = DocumentSessionManager.NormalizePath(session.Path);
        // Saving under the same path, in any letter case, keeps the current note and only flushes.
        if (!StringComparer.OrdinalIgnoreCase.Equals(previous.Path, path))
        {
            Note note = new(path);
            _tabs.AddOrUpdate(session, note);
            // An untitled tab with no text has nothing to carry over and is not queued.
            if (previous.Path is not null || !string.IsNullOrEmpty(previous.Text))
            {
                note.CopyFrom = previous;
                _pending.Add(note);
            }
        }
        Flush();
    }

    /// <summary>Writes every pending note. Cheap when nothing changed.</summary>
    public void Flush()
    {
        foreach (Note note in _pending.ToArray())
        {
            ResolveCopy(note);
            string? conflictPath = null;
            string? text = note.Text;
            // Null text means the note was never loaded, so there is nothing to write; text equal
            // to the baseline needs no write.
            if (text is not null && text != note.Baseline)
            {
                conflictPath = Write(note.Path!, text, note.Baseline);
                note.Baseline = text;
            }
            // Removed only after a successful write, so a failing write leaves the note pending
            // for the next Flush.
            _pending.Remove(note);
            if (conflictPath is not null)
                ConflictCopyCreated?.Invoke(conflictPath);
        }
    }

    /// <summary>The tab is about to be discarded: its notes are written and released with it.</summary>
    public void Close(DocumentSession session)
    {
        Flush();
        _tabs.Remove(session);
    }

    private Note ForTab(DocumentSession session) =>
        _tabs.GetValue(session, tab => new Note(tab.Path));

    /// <summary>The notes for this tab, read from disk on first use.</summary>
    private string Load(Note note)
    {
        ResolveCopy(note);
        if (note.Text is null)
        {
            note.Baseline = note.Path is null ? string.Empty : ReadFile(FileFor(note.Path));
            note.Text = note.Baseline;
        }
        return note.Text;
    }

    private void ResolveCopy(Note note)
    {
        Note? source = note.CopyFrom;
        if (source is null)
            return;
        // Taken rather than shared: the tab has taken the document itself, and two tabs of one file
        // must not hold one mutable copy.
        string text = Load(source);
        // An empty source leaves this note to load from its own file, so an existing note at the
        // new location is not replaced by nothing.
        if (text.Length > 0)
        {
            // An empty baseline makes Flush treat the taken text as changed and write it at the
            // new path.
            note.Baseline = string.Empty;
            note.Text = text;
        }
        note.CopyFrom = null;
    }

    private string FileFor(string documentPath)
    {
        // Upper-casing before hashing gives one note file per path regardless of letter case,
        // matching the case-insensitive path comparison in SavedAs.
        string key = Convert.ToHexString(
            SHA256.HashData(Encoding.UTF8.GetBytes(documentPath.ToUpperInvariant())));
        return Path.Combine(_directory, key + ".txt");
    }

    private static string ReadFile(string file)
    {
        try
        {
            using FileStream stream = new(file, FileMode.Open, FileAccess.Read,
                FileShare.Read | FileShare.Delete);
            using StreamReader reader = new(stream, Utf8);
            return reader.ReadToEnd();
        }
        // An absent note file is an empty note.
        catch (FileNotFoundException) { return string.Empty; }
        catch (DirectoryNotFoundException) { return string.Empty; }
    }

    /// <summary>Writes the note, and returns the conflict file when another program got there
    /// first.</summary>
    private string? Write(string documentPath, string text, string? baseline)
    {
        Directory.CreateDirectory(_directory);
        string file = FileFor(documentPath);
        string stem = Guid.NewGuid().ToString("N");
        string temp = Path.Combine(_directory, stem + ".tmp");
        try
        {
            // CreateNew with a fresh GUID name means no two writers share a temp file; flushing to
            // disk before the swap keeps a crash from leaving a half-written note in place.
            using (FileStream stream = new(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                stream.Write(Utf8.GetBytes(text));
                stream.Flush(true);
            }
            if (!File.Exists(file))
            {
                try
                {
                    File.Move(temp, file);
                    return null;
                }
                catch (IOException) when (File.Exists(file)) { }
            }
            // The other program's text must survive the swap; labelling it is what makes the
            // outcome the existing conflict flow rather than silent loss.
            string conflict = Path.ChangeExtension(file, stem + ".previous.txt");
            // File.Replace moves the file on disk into the conflict path and the new text into
            // place in one step, so the other program's text is never lost, even when the file
            // reappeared after the existence check.
            File.Replace(temp, file, conflict);
            try
            {
                string found = ReadFile(conflict);
                // An empty file, our own last-written text, or text equal to what we are writing
                // now is not a conflict, so that label is deleted.
                if (found.Length > 0 && found != baseline && found != text)
                    return conflict;
                File.Delete(conflict);
            }
            // The other program's file is already in place; a label that cannot be judged is kept.
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                                           or DecoderFallbackException)
            {
                return conflict;
            }
            return null;
        }
        finally
        {
            // Normally already moved away; this removes the temp file only when the move or
            // replace failed.
            File.Delete(temp);
        }
    }

    // ConditionalWeakTable needs a reference type.
    private sealed class Note(string? path)
    {
        public string? Path { get; } = path is null ? null : DocumentSessionManager.NormalizePath(path);
        public string? Text { get; set; }
        public string? Baseline { get; set; }
        /// <summary>The note whose text this one takes over on first use.</summary>
        public Note? CopyFrom { get; set; }
    }
}
