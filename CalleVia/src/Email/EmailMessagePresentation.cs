/*
 * Immutable records hold a message's display text and its attachment rows. Event-argument classes
 * carry editor changes: an edited header's new value, new body source text for a subview with its
 * coalescing key, a switch of source subview, and which editor pane received focus.
 */
using CalleVia.Models;

namespace CalleVia.Email;

internal sealed record EmailAttachmentDisplayItem(
	string FileName,
	string Detail,
	string AccessibleName);

internal sealed record EmailMessagePresentation(
	string Subject,
	string From,
	string To,
	string Cc,
	string Date,
	string Sender,
	string ReplyTo,
	string Bcc,
	string MessageId,
	string Security,
	string Warnings,
	IReadOnlyList<EmailAttachmentDisplayItem> Attachments);

internal sealed class EmailHeaderChangedEventArgs : EventArgs
{
	public EmailHeaderChangedEventArgs(EmailEditableHeader header, string value)
	{
		Header = header;
		Value = value;
	}

	public EmailEditableHeader Header { get; }

	public string Value { get; }
}

internal sealed class EmailBodySourceChangedEventArgs : EventArgs
{
	public EmailBodySourceChangedEventArgs(
		EmailSourceSubview subview,
		string value,
		string coalescingKey)
	{
		Subview = subview;
		Value = value;
		CoalescingKey = coalescingKey;
	}

	public EmailSourceSubview Subview { get; }

	public string Value { get; }

	/// <summary>
	/// Names the kind of change; EmailEditHistory.Record merges consecutive edits only for keys
	/// containing typing, insertText or deleteContent.
	/// </summary>
	public string CoalescingKey { get; }
}

internal sealed class EmailSourceSubviewChangedEventArgs : EventArgs
{
	public EmailSourceSubviewChangedEventArgs(EmailSourceSubview subview)
	{
		Subview = subview;
	}

	public EmailSourceSubview Subview { get; }
}

internal sealed class EmailEditorPaneFocusedEventArgs : EventArgs
{
	public EmailEditorPaneFocusedEventArgs(
		bool isVisual,
		EmailSourceSubview? sourceSubview = null,
		EmailEditableHeader? header = null)
	{
		// Nothing ties these together: the subview and header stay null unless supplied, whatever
		// IsVisual is.
		IsVisual = isVisual;
		SourceSubview = sourceSubview;
		Header = header;
	}

	public bool IsVisual { get; }

	public EmailSourceSubview? SourceSubview { get; }

	public EmailEditableHeader? Header { get; }
}
