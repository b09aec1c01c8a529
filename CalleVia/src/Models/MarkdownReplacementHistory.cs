/*
 * Keeps bounded undo and redo stacks of whole Markdown texts. Undo and Redo push the current text
 * onto the opposite stack and return the newest entry of their own, which callers must adopt as
 * the current text.
 */
using System;
using System.Collections.Generic;

namespace CalleVia.Models;

public sealed class MarkdownReplacementHistory
{
    public const int DefaultCapacity = 10;

    private readonly int _capacity;
    private readonly List<string> _undo = [];
    private readonly List<string> _redo = [];

    public MarkdownReplacementHistory(int capacity = DefaultCapacity)
    {
        // Because capacity is at least 1, Push always has room after it drops one entry.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(capacity);

        _capacity = capacity;
    }

    public bool CanUndo => _undo.Count > 0;
    public bool CanRedo => _redo.Count > 0;

    public void RecordReplacement(string currentMarkdown)
    {
        ArgumentNullException.ThrowIfNull(currentMarkdown);

        Push(_undo, currentMarkdown);
        // A new replacement makes the older redo entries no longer apply.
        _redo.Clear();
    }

    public string Undo(string currentMarkdown)
    {
        ArgumentNullException.ThrowIfNull(currentMarkdown);

        if (!CanUndo)
        {
            throw new InvalidOperationException("There is no document replacement to undo.");
        }

        Push(_redo, currentMarkdown);
        return Pop(_undo);
    }

    public string Redo(string currentMarkdown)
    {
        ArgumentNullException.ThrowIfNull(currentMarkdown);

        if (!CanRedo)
        {
            throw new InvalidOperationException("There is no document replacement to redo.");
        }

        Push(_undo, currentMarkdown);
        return Pop(_redo);
    }

    public void InvalidateRedo() => _redo.Clear();

    public void Clear()
    {
        _undo.Clear();
        _redo.Clear();
    }

    private void Push(List<string> history, string markdown)
    {
        // Drops the oldest entry at index 0. With a capacity of 10, the eleventh push removes the
        // first entry, so the list stays at 10.
        if (history.Count == _capacity)
        {
            history.RemoveAt(0);
        }

        history.Add(markdown);
    }

    /// <summary>
    /// Callers check CanUndo or CanRedo first, because an empty list would give index -1 here.
    /// </summary>
    private static string Pop(List<string> history)
    {
        int index = history.Count - 1;
        string markdown = history[index];
        history.RemoveAt(index);
        return markdown;
    }
}
