/*
 * Keeps bounded undo and redo stacks of before/after snapshots of an email working copy. Record
 * clears redo, then either merges a quick typing edit into the last entry or pushes a new one, and
 * Trim drops the oldest entries past 100 entries or the character budget. TryUndo and TryRedo move
 * an entry between the stacks only when the caller's current state matches its expected endpoint.
 * A running character total covers both stacks and is adjusted at every add, merge and discard.
 */
using CalleVia.Models;

namespace CalleVia.Email;

internal sealed class EmailEditHistory
{
	private static readonly TimeSpan CoalescingWindow = TimeSpan.FromMilliseconds(850);
	private const int MaximumEntries = 100;
	private const long MaximumRetainedCharacters = 64L * 1024 * 1024;

	private readonly List<EmailEditHistoryEntry> _undo = [];
	private readonly List<EmailEditHistoryEntry> _redo = [];
	private long _retainedCharacters;

	public bool CanUndo => _undo.Count != 0;

	public bool CanRedo => _redo.Count != 0;

	public void Record(
		EmailDocumentWorkingCopyState before,
		EmailDocumentWorkingCopyState after,
		string coalescingKey,
		DateTime? timestampUtc = null)
	{
		ArgumentNullException.ThrowIfNull(before);
		ArgumentNullException.ThrowIfNull(after);
		// An edit that changes nothing records no entry and leaves the redo stack intact.
		if (before.Equals(after))
			return;

		var key = string.IsNullOrWhiteSpace(coalescingKey) ? "email-edit" : coalescingKey;
		var timestamp = timestampUtc ?? DateTime.UtcNow;
		// Any new edit discards the redo branch, so its characters leave the running total first.
		_retainedCharacters -= _redo.Sum(GetRetainedCharacters);
		_redo.Clear();

		if (_undo.Count > 0)
		{
			var previous = _undo[^1];
			// Merge only when this edit continues straight from the last one with the same
			// typing-style key within 850 ms; keystrokes at 0, 400 and 1200 ms give one entry,
			// since the merged timestamp moves forward and each gap stays under the window.
			if (previous.After.Equals(before) &&
				string.Equals(previous.CoalescingKey, key, StringComparison.Ordinal) &&
				timestamp - previous.TimestampUtc <= CoalescingWindow &&
				IsTypingKey(key))
			{
				_retainedCharacters -= GetRetainedCharacters(previous);
				var merged = previous with { After = after, TimestampUtc = timestamp };
				_undo[^1] = merged;
				_retainedCharacters += GetRetainedCharacters(merged);
				Trim();
				return;
			}
		}

		var entry = new EmailEditHistoryEntry(before, after, key, timestamp);
		_undo.Add(entry);
		_retainedCharacters += GetRetainedCharacters(entry);
		Trim();
	}

	public bool TryUndo(EmailDocumentWorkingCopyState current, out EmailDocumentWorkingCopyState state)
	{
		ArgumentNullException.ThrowIfNull(current);
		state = current;
		// Refuses when the document no longer matches the newest entry's result, returning current
		// unchanged.
		if (_undo.Count == 0 || !_undo[^1].After.Equals(current))
			return false;

		var entry = _undo[^1];
		_undo.RemoveAt(_undo.Count - 1);
		_redo.Add(entry);
		state = entry.Before;
		return true;
	}

	public bool TryRedo(EmailDocumentWorkingCopyState current, out EmailDocumentWorkingCopyState state)
	{
		ArgumentNullException.ThrowIfNull(current);
		state = current;
		if (_redo.Count == 0 || !_redo[^1].Before.Equals(current))
			return false;

		var entry = _redo[^1];
		_redo.RemoveAt(_redo.Count - 1);
		_undo.Add(entry);
		state = entry.After;
		return true;
	}

	private void Trim()
	{
		while (_undo.Count > MaximumEntries ||
			(_undo.Count > 1 && _retainedCharacters > MaximumRetainedCharacters))
		{
			_retainedCharacters -= GetRetainedCharacters(_undo[0]);
			_undo.RemoveAt(0);
		}
	}

	private static bool IsTypingKey(string key)
	{
		return key.Contains("typing", StringComparison.OrdinalIgnoreCase) ||
			key.Contains("insertText", StringComparison.OrdinalIgnoreCase) ||
			key.Contains("deleteContent", StringComparison.OrdinalIgnoreCase);
	}

	private static long GetRetainedCharacters(EmailEditHistoryEntry entry)
	{
		return GetCharacters(entry.Before) + GetCharacters(entry.After);
	}

	private static long GetCharacters(EmailDocumentWorkingCopyState state)
	{
		return state.Subject.Length + state.From.Length + state.To.Length + state.Cc.Length +
			state.Bcc.Length + state.ReplyTo.Length + (state.PlainTextBody?.Length ?? 0) +
			(state.HtmlBody?.Length ?? 0);
	}
}
