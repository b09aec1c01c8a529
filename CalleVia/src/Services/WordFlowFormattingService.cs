/*
 * Queries and changes the formatting of the selection in a WPF RichTextBox that holds a
 * Word-derived flow document. Query and CreateQueryBatch first check the calling thread, the
 * editor's read-only and enabled state, and whether the live document converts into a
 * WordDocumentGraph. They then read heading level, alignment, list marker or inline properties
 * across the selection and summarize them as on, off, mixed or unavailable. Apply runs the same
 * checks. It then either toggles typing attributes at a caret, or builds the result on a scratch
 * document or a split graph, converts it back and swaps the editor's top-level blocks in one
 * change. Refusals come back as result objects, not exceptions.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using CalleVia.Models;

namespace CalleVia.Services;

/// <summary>
/// Reports and changes formatting for an editable Word flow document without saving it to disk.
/// </summary>
public sealed class WordFlowFormattingService
{
	/// <summary>
	/// Document service shared by queries and Apply. Its CreateGraph doubles as a validator, and
	/// CreateFlowDocument turns a validated graph back into WPF blocks.
	/// </summary>
	private readonly WordDocumentService _documents;

	/// <summary>
	/// Creates a formatting service that uses a document service to preserve supported Word structure.
	/// </summary>
	public WordFlowFormattingService(WordDocumentService documents)
	{
		// A null service fails construction at once, so every later call can use the field without
		// checking it.
		_documents = documents ?? throw new ArgumentNullException(nameof(documents));
	}

	/// <summary>
	/// Queries the formatting state of the current selection in the visual editor.
	/// </summary>
	public WordFormattingQueryResult Query(RichTextBox editor, WordFormattingOperation operation)
	{
		ArgumentNullException.ThrowIfNull(editor);
		// A value outside the enum, such as an integer cast to it, is answered as unsupported
		// rather than thrown.
		if (!Enum.IsDefined<WordFormattingOperation>(operation))
			return UnsupportedQuery(operation);
		return QuerySelection(editor, operation, GetQueryUnavailableReason(editor));
	}

	/// <summary>
	/// Computes the unavailable reason once and reuses it for every operation the returned function
	/// is asked about. That check includes building a full document graph, so a toolbar refresh
	/// pays for it once. The captured reason reflects the editor at the moment the batch was
	/// created.
	/// </summary>
	internal Func<WordFormattingOperation, WordFormattingQueryResult> CreateQueryBatch(RichTextBox editor)
	{
		ArgumentNullException.ThrowIfNull(editor);
		var unavailableReason = GetQueryUnavailableReason(editor);
		return operation => Enum.IsDefined<WordFormattingOperation>(operation)
			? QuerySelection(editor, operation, unavailableReason)
			: UnsupportedQuery(operation);
	}

	/// <summary>
	/// Returns null when formatting may proceed, otherwise a user-facing reason. The thread test
	/// comes first, because WPF dependency properties such as IsReadOnly throw when read from a
	/// thread other than the dispatcher's.
	/// </summary>
	private string? GetQueryUnavailableReason(RichTextBox editor)
	{
		if (!editor.Dispatcher.CheckAccess())
			return "Word formatting is only available from the document window.";
		if (editor.IsReadOnly || !editor.IsEnabled)
			return "This Word document is read-only, so its formatting cannot be changed.";
		try
		{
			// The graph itself is discarded. The call serves only to prove the live document maps
			// onto the supported model; any recoverable exception marks it unformattable.
			_documents.CreateGraph(editor.Document);
		}
		catch (Exception exception) when (IsRecoverable(exception))
		{
			return "This document contains content that CalleVia cannot format safely.";
		}
		return null;
	}

	private static WordFormattingQueryResult UnsupportedQuery(WordFormattingOperation operation)
		=> UnavailableQuery(operation, "This formatting command is not supported for Word documents.");

	/// <summary>
	/// A query is available only when no earlier reason applies and GetState finds a defined state.
	/// For example, a mixed selection yields a message like "Heading 2 is mixed for the current
	/// selection."
	/// </summary>
	private static WordFormattingQueryResult QuerySelection(RichTextBox editor,
		WordFormattingOperation operation, string? unavailableReason)
	{
		if (unavailableReason != null)
			return UnavailableQuery(operation, unavailableReason);
		var state = GetState(editor, operation);
		if (state == WordFormattingState.Unavailable)
			return UnavailableQuery(operation, "The current selection cannot be formatted safely with this command.");
		return new WordFormattingQueryResult(operation, state, true,
			$"{GetLabel(operation)} is {DescribeState(state)} for the current selection.");
	}

	/// <summary>
	/// Applies one modeled formatting operation to the selected text without saving the document.
	/// </summary>
	public WordFormattingApplyResult Apply(RichTextBox editor, WordFormattingOperation operation)
	{
		ArgumentNullException.ThrowIfNull(editor);
		if (!Enum.IsDefined<WordFormattingOperation>(operation))
			return Refused(operation, WordFormattingRefusalReason.CommandUnavailable,
				"This formatting command is not supported for Word documents.");
		// Thread and read-only checks repeat those in GetQueryUnavailableReason but map to
		// distinct refusal reasons, so callers can tell the cases apart.
		if (!editor.Dispatcher.CheckAccess())
			return Refused(operation, WordFormattingRefusalReason.WrongThread,
				"Word formatting is only available from the document window.");
		if (editor.IsReadOnly || !editor.IsEnabled)
			return Refused(operation, WordFormattingRefusalReason.ReadOnlyEditor,
				"This Word document is read-only, so its formatting cannot be changed.");

		WordDocumentGraph before;
		try
		{
			// Both validates the live document and supplies the graph that the paragraph-tag path
			// splits and restyles.
			before = _documents.CreateGraph(editor.Document);
		}
		catch (Exception exception) when (IsRecoverable(exception))
		{
			return Refused(operation, WordFormattingRefusalReason.UnsupportedDocumentStructure,
				"This document contains content that CalleVia cannot format safely.");
		}

		// Measured on the live editor. An empty result covers a caret that is not inside any
		// Paragraph.
		var paragraphs = GetSelectedParagraphs(editor).ToArray();
		if (paragraphs.Length == 0)
			return Refused(operation, WordFormattingRefusalReason.NoEditableContent,
				"Place the insertion point in editable Word text before applying formatting.");
		// List toggles need every selected paragraph to share one nearest list, table cell or
		// document. A selection that runs from a table cell into body text is refused.
		if ((operation is WordFormattingOperation.Bullets or WordFormattingOperation.Numbering) &&
			!HasSingleListEditingScope(paragraphs))
		{
			return Refused(operation, WordFormattingRefusalReason.UnsupportedSelection,
				"Select paragraphs in one document area, list, or table cell before changing list formatting.");
		}
		// Only built-in toggle commands are checked. A command binding on this editor could run
		// different code that the scratch-document comparison cannot account for.
		if (TryGetEditingCommand(operation, out var command) && HasLocalCommandOverride(editor, command!))
		{
			return Refused(operation, WordFormattingRefusalReason.UnsafeResult,
				GetLabel(operation) + " was not applied because the editor command was overridden and cannot be validated safely.");
		}

		// Captured before any rebuild, so the same range can be re-applied to the scratch editor
		// and to the live editor afterwards.
		var selection = SelectionBookmark.Capture(editor);
		if (editor.Selection.IsEmpty && IsInlineTypingOperation(operation))
		{
			// Inline typing state is applied directly at the insertion point.
			return ApplyInlineTypingState(editor, paragraphs, operation);
		}

		// Work on a disposable flow document. This prevents WPF styles,
		// augmented list resources, or temporary formatting changes from being
		// merged into the live editor unless the complete operation validates
		// as one document graph.
		(int FirstParagraph, int LastParagraph)? styled = null;
		(FlowDocument FlowDocument, WordDocumentGraph Graph) paragraphResult;
		try
		{
			// Headings, Normal and list changes on a real selection go through the graph model,
			// where partly selected paragraphs can be split. Alignment, and any paragraph tag at a
			// bare caret, run against the scratch editor instead.
			if (!editor.Selection.IsEmpty && IsParagraphTag(operation))
			{
				// Preserve document-order boundaries in the model instead of
				// relying on block identity after a flow-document rebuild. This keeps
				// repeated identical paragraph content independently targetable.
				var result = ApplySelectedParagraphTag(editor, before, operation);
				var after = result.After;
				styled = result.Range;
				// A null range means no paragraph piece was styled, for example when the selection
				// only touches paragraphs at zero width.
				if (styled == null)
					return Refused(operation, WordFormattingRefusalReason.UnsupportedSelection,
						"Select text in a Word paragraph before applying a paragraph style.");
				paragraphResult = new(_documents.CreateFlowDocument(after), after);
			}
			else
			{
				// A second RichTextBox hosts a fresh flow document built from the unchanged graph.
				// Commands and property changes therefore never touch the live editor before the
				// result is validated.
				var scratch = new RichTextBox { Document = _documents.CreateFlowDocument(before) };
				selection.Restore(scratch);
				var styleParagraphs = GetSelectedParagraphs(scratch).ToArray();
				// The paragraphs are recomputed inside the scratch editor because ApplyCore sets
				// properties on the Paragraph objects it is given, and those must belong to the
				// scratch document.
				if (styleParagraphs.Length == 0 || !ApplyCore(scratch, styleParagraphs, operation))
					return Refused(operation, WordFormattingRefusalReason.CommandUnavailable, GetLabel(operation) + " is not available for the current selection.");
				// Converting the scratch document back to a graph both validates the result and
				// normalizes it through the same model as the live document.
				var after = _documents.CreateGraph(scratch.Document);
				paragraphResult = new(_documents.CreateFlowDocument(after), after);
			}
			// Only the graph path needs this. It round-trips the rebuilt flow document so that a
			// graph which converts out but not back in is refused before the live editor changes.
			if (styled != null)
				_documents.CreateGraph(paragraphResult.FlowDocument);
		}
		catch (Exception exception) when (IsRecoverable(exception))
		{
			return Refused(operation, WordFormattingRefusalReason.UnsafeResult,
				GetLabel(operation) + " was not applied because the selection could not be changed safely.");
		}
		// Reached only after every conversion in the try block succeeded. The live document is
		// replaced here, never earlier.
		Apply(paragraphResult);
		return new WordFormattingApplyResult(operation, WordFormattingApplyStatus.Applied,
			WordFormattingRefusalReason.None, GetLabel(operation) + " applied.");

		// Local function that installs the prepared blocks. It captures the editor, the styled
		// range and the selection bookmark from the enclosing call.
		void Apply((FlowDocument FlowDocument, WordDocumentGraph Graph) result)
		{
			// Replace top-level blocks in one editor transaction. A flow
			// document cannot live in two places at once, so detach all
			// prepared blocks before adding them to the editor collection.
			var blocks = result.FlowDocument.Blocks.ToArray();
			foreach (var block in blocks)
				result.FlowDocument.Blocks.Remove(block);
			// BeginChange and EndChange group the clear and the re-adds into one change unit, so
			// undo treats the replacement as a single step.
			editor.BeginChange();
			try
			{
				editor.Document.Blocks.Clear();
				foreach (var block in blocks)
					editor.Document.Blocks.Add(block);
				if (styled is { } resultRange)
				{
					var resultingParagraphs = EnumerateParagraphs(editor.Document.Blocks).ToArray();
					// The range holds paragraph indices in the order EnumerateParagraphs yields
					// them, including paragraphs inside lists and tables. The selection spans from
					// the first styled paragraph's content start to the last one's content end.
					editor.Selection.Select(
						resultingParagraphs[resultRange.FirstParagraph].ContentStart.GetInsertionPosition(LogicalDirection.Forward),
						resultingParagraphs[resultRange.LastParagraph].ContentEnd.GetInsertionPosition(LogicalDirection.Backward));
				}
				else
				{
					// Alignment and other scratch-path results restore the original offsets,
					// clamped to the new document's length.
					selection.Restore(editor);
				}
			}
			finally
			{
				editor.EndChange();
			}
		}
	}

	/// <summary>
	/// Runs the toggle on the live editor, because with an empty selection the command only changes
	/// the caret's typing attributes. It then validates the document, turning any recoverable
	/// failure into an UnsafeResult refusal.
	/// </summary>
	private WordFormattingApplyResult ApplyInlineTypingState(RichTextBox editor, IReadOnlyList<Paragraph> paragraphs,
		WordFormattingOperation operation)
	{
		try
		{
			if (!ApplyCore(editor, paragraphs, operation))
				return Refused(operation, WordFormattingRefusalReason.CommandUnavailable,
					GetLabel(operation) + " is not available for the current selection.");
			// The command changes only the editor's current typing attributes.
			// Validating the resulting document catches a change that cannot
			// remain within the supported graph.
			_documents.CreateGraph(editor.Document);
			return new WordFormattingApplyResult(operation, WordFormattingApplyStatus.Applied,
				WordFormattingRefusalReason.None, GetLabel(operation) + " applied.");
		}
		catch (Exception exception) when (IsRecoverable(exception))
		{
			return Refused(operation, WordFormattingRefusalReason.UnsafeResult,
				GetLabel(operation) + " was not applied because the typing state could not be changed safely.");
		}
	}

	/// <summary>
	/// Only these three operations are routed to ApplyInlineTypingState for an empty selection.
	/// Other operations at a caret take the scratch-document path.
	/// </summary>
	private static bool IsInlineTypingOperation(WordFormattingOperation operation)
		=> operation is WordFormattingOperation.Bold or WordFormattingOperation.Italic or WordFormattingOperation.Underline;

	/// <summary>
	/// Paragraph-level operations set properties directly on each given paragraph; Normal maps to
	/// heading level 0. Inline and list operations run WPF editing commands on the editor's own
	/// selection, so the paragraphs argument is not used for them. The method returns false for a
	/// command that cannot execute or an unlisted operation.
	/// </summary>
	private static bool ApplyCore(RichTextBox editor, IReadOnlyList<Paragraph> paragraphs, WordFormattingOperation operation)
	{
		switch (operation)
		{
			case WordFormattingOperation.Normal:
			case WordFormattingOperation.Heading1:
			case WordFormattingOperation.Heading2:
			case WordFormattingOperation.Heading3:
			case WordFormattingOperation.Heading4:
			case WordFormattingOperation.Heading5:
			case WordFormattingOperation.Heading6:
				var level = HeadingLevel(operation);
				foreach (var paragraph in paragraphs)
					WordDocumentService.SetFlowHeadingLevel(paragraph, level);
				return true;
			case WordFormattingOperation.AlignLeft:
			case WordFormattingOperation.AlignCenter:
			case WordFormattingOperation.AlignRight:
			case WordFormattingOperation.AlignJustify:
				var alignment = operation switch
				{
					WordFormattingOperation.AlignCenter => TextAlignment.Center,
					WordFormattingOperation.AlignRight => TextAlignment.Right,
					WordFormattingOperation.AlignJustify => TextAlignment.Justify,
					_ => TextAlignment.Left,
				};
				foreach (var paragraph in paragraphs)
					paragraph.TextAlignment = alignment;
				return true;
			case WordFormattingOperation.Bold:
				return ExecuteEditingCommand(editor, EditingCommands.ToggleBold);
			case WordFormattingOperation.Italic:
				return ExecuteEditingCommand(editor, EditingCommands.ToggleItalic);
			case WordFormattingOperation.Underline:
				return ExecuteEditingCommand(editor, EditingCommands.ToggleUnderline);
			case WordFormattingOperation.Bullets:
				return ExecuteEditingCommand(editor, EditingCommands.ToggleBullets);
			case WordFormattingOperation.Numbering:
				return ExecuteEditingCommand(editor, EditingCommands.ToggleNumbering);
			default:
				return false;
		}
	}

	/// <summary>
	/// CanExecute is asked with the editor as target, so a command that does not apply to the
	/// current selection returns false instead of doing nothing silently.
	/// </summary>
	private static bool ExecuteEditingCommand(RichTextBox editor, RoutedUICommand command)
	{
		if (!command.CanExecute(null, editor))
			return false;
		command.Execute(null, editor);
		return true;
	}

	/// <summary>
	/// Lists exactly the operations that ApplyCore executes as editing commands, so the override
	/// check in Apply covers each of them.
	/// </summary>
	private static bool TryGetEditingCommand(WordFormattingOperation operation, out RoutedUICommand? command)
	{
		command = operation switch
		{
			WordFormattingOperation.Bold => EditingCommands.ToggleBold,
			WordFormattingOperation.Italic => EditingCommands.ToggleItalic,
			WordFormattingOperation.Underline => EditingCommands.ToggleUnderline,
			WordFormattingOperation.Bullets => EditingCommands.ToggleBullets,
			WordFormattingOperation.Numbering => EditingCommands.ToggleNumbering,
			_ => null,
		};
		return command is not null;
	}

	private static bool HasLocalCommandOverride(RichTextBox editor, RoutedUICommand command)
	{
		// CommandManager.RegisterClassCommandBinding registers global bindings
		// and leaves CommandBindings empty. Only an editor-specific binding can
		// replace or shadow these built-in semantics for the current document.
		foreach (CommandBinding binding in editor.CommandBindings)
		{
			// Both reference identity and Equals are accepted, so a binding to the same built-in
			// command counts as an override either way.
			if (ReferenceEquals(binding.Command, command) || Equals(binding.Command, command))
				return true;
		}
		return false;
	}

	private static WordFormattingState GetState(RichTextBox editor, WordFormattingOperation operation)
	{
		DependencyProperty? property;
		object? value;
		// This integer range test needs Normal through Heading6 to stay contiguous in the enum.
		// Any value declared between them would be treated as a heading.
		if ((int)operation is >= (int)WordFormattingOperation.Normal and <= (int)WordFormattingOperation.Heading6)
		{
			var paragraphs = GetSelectedParagraphs(editor).ToArray();
			if (paragraphs.Length == 0)
				return WordFormattingState.Unavailable;
			var expected = HeadingLevel(operation);
			// Normal is expected as level 0, so it reads as on only for paragraphs without a
			// heading level.
			return Summarize(paragraphs.Select(
				paragraph => WordDocumentService.GetFlowHeadingLevel(paragraph) == expected));
		}
		if (operation is WordFormattingOperation.AlignLeft or WordFormattingOperation.AlignCenter
			or WordFormattingOperation.AlignRight or WordFormattingOperation.AlignJustify)
		{
			var paragraphs = GetSelectedParagraphs(editor).ToArray();
			if (paragraphs.Length == 0)
				return WordFormattingState.Unavailable;
			var expected = operation switch
			{
				WordFormattingOperation.AlignCenter => TextAlignment.Center,
				WordFormattingOperation.AlignRight => TextAlignment.Right,
				WordFormattingOperation.AlignJustify => TextAlignment.Justify,
				_ => TextAlignment.Left,
			};
			return Summarize(paragraphs.Select(paragraph => paragraph.TextAlignment == expected));
		}
		if (operation is WordFormattingOperation.Bullets or WordFormattingOperation.Numbering)
		{
			var paragraphs = GetSelectedParagraphs(editor).ToArray();
			if (paragraphs.Length == 0 || !HasSingleListEditingScope(paragraphs))
				return WordFormattingState.Unavailable;
			var expected = operation == WordFormattingOperation.Bullets
				? TextMarkerStyle.Disc
				: TextMarkerStyle.Decimal;
			return Summarize(paragraphs.Select(paragraph =>
			{
				// Reads the marker of the nearest List ancestor. A paragraph outside any list
				// counts as off, so a half-listed selection reports mixed.
				var parent = FindAncestor<List>(paragraph.Parent);
				return parent is not null && parent.MarkerStyle == expected;
			}));
		}
		property = operation switch
		{
			WordFormattingOperation.Bold => TextElement.FontWeightProperty,
			WordFormattingOperation.Italic => TextElement.FontStyleProperty,
			WordFormattingOperation.Underline => Inline.TextDecorationsProperty,
			_ => null,
		};
		if (property is null)
			return WordFormattingState.Unavailable;
		// WPF returns UnsetValue when the selected text carries differing values for the property;
		// that case is reported as mixed.
		value = editor.Selection.GetPropertyValue(property);
		if (ReferenceEquals(value, DependencyProperty.UnsetValue))
			return WordFormattingState.Mixed;
		// Bold uses SemiBold as its threshold, so SemiBold, Bold and heavier weights count as on
		// while Medium counts as off. Italic also accepts Oblique. Underline needs any decoration
		// located at the underline position.
		var active = operation switch
		{
			WordFormattingOperation.Bold => value is FontWeight weight && weight >= FontWeights.SemiBold,
			WordFormattingOperation.Italic => value is FontStyle style && (style == FontStyles.Italic || style == FontStyles.Oblique),
			WordFormattingOperation.Underline => value is TextDecorationCollection decorations &&
				decorations.Any(decoration => decoration.Location == TextDecorationLocation.Underline),
			_ => false,
		};
		return active ? WordFormattingState.On : WordFormattingState.Off;
	}

	/// <summary>
	/// At a caret, only the caret's paragraph is yielded, or nothing when the caret is not in a
	/// Paragraph. Otherwise, every paragraph whose content range overlaps the selection is yielded,
	/// in document order.
	/// </summary>
	private static IEnumerable<Paragraph> GetSelectedParagraphs(RichTextBox editor)
	{
		var selection = editor.Selection;
		var paragraphs = EnumerateParagraphs(editor.Document.Blocks).ToArray();
		if (selection.IsEmpty)
		{
			if (selection.Start.Paragraph is { } paragraph)
				yield return paragraph;
			yield break;
		}
		foreach (var paragraph in paragraphs)
		{
			if (selection.Start.CompareTo(paragraph.ContentEnd) < 0 &&
				selection.End.CompareTo(paragraph.ContentStart) > 0)
			{
				// A selection's end boundary is exclusive: selecting exactly
				// one preceding paragraph's inline content must not also style
				// the following zero-length paragraph. Keep a fully selected
				// empty paragraph in multi-paragraph selections.
				var endKeepsParagraph = !ReferenceEquals(paragraph, selection.End.Paragraph) ||
					ContentOffset(paragraph, selection.End) != 0;
				var startKeepsParagraph = !ReferenceEquals(paragraph, selection.Start.Paragraph) ||
					ContentOffset(paragraph, selection.Start) !=
					ContentOffset(paragraph, paragraph.ContentEnd);
				if (ReferenceEquals(selection.Start.Paragraph, selection.End.Paragraph) || (endKeepsParagraph && startKeepsParagraph))
					yield return paragraph;
			}
		}
	}

	/// <summary>
	/// Yields paragraphs in document order, recursing into list items and table cells row by row.
	/// Blocks of any other type are skipped together with their children. Apply's styled range and
	/// ApplySelectedParagraphTag's index depend on this order.
	/// </summary>
	private static IEnumerable<Paragraph> EnumerateParagraphs(BlockCollection blocks)
	{
		foreach (var block in blocks)
		{
			switch (block)
			{
				case Paragraph paragraph:
					yield return paragraph;
					break;
				case List list:
					foreach (var item in list.ListItems)
					foreach (var paragraph in EnumerateParagraphs(item.Blocks))
						yield return paragraph;
					break;
				case Table table:
					foreach (var rowGroup in table.RowGroups)
					foreach (var row in rowGroup.Rows)
					foreach (var cell in row.Cells)
					foreach (var paragraph in EnumerateParagraphs(cell.Blocks))
						yield return paragraph;
					break;
			}
		}
	}

	/// <summary>
	/// An empty list is rejected. Otherwise every paragraph must resolve to the same scope object;
	/// two items of one list pass, while a list item plus a top-level paragraph fails.
	/// </summary>
	private static bool HasSingleListEditingScope(IReadOnlyList<Paragraph> paragraphs)
	{
		if (paragraphs.Count == 0)
			return false;
		var scope = GetListEditingScope(paragraphs[0]);
		return scope is not null && paragraphs.All(paragraph => ReferenceEquals(scope, GetListEditingScope(paragraph)));
	}

	private static object? GetListEditingScope(Paragraph paragraph)
	{
		// Climbs only through FrameworkContentElement parents and returns the first List,
		// TableCell or FlowDocument met. Nested lists resolve to their innermost list.
		for (var ancestor = paragraph.Parent; ancestor is not null;
			ancestor = ancestor is FrameworkContentElement element ? element.Parent : null)
		{
			switch (ancestor)
			{
				case List list:
					return list;
				case TableCell cell:
					return cell;
				case FlowDocument document:
					return document;
			}
		}
		return null;
	}

	/// <summary>
	/// Climbs logical parents from the item itself, so the item is returned when it already matches
	/// T.
	/// </summary>
	private static T? FindAncestor<T>(DependencyObject? item) where T : DependencyObject
	{
		while (item is not null)
		{
			if (item is T match)
				return match;
			item = item is FrameworkContentElement element ? element.Parent : null;
		}
		return null;
	}

	/// <summary>
	/// Both flags together give Mixed. An empty sequence sets neither flag and gives Off.
	/// </summary>
	private static WordFormattingState Summarize(IEnumerable<bool> values)
	{
		var hasTrue = false;
		var hasFalse = false;
		foreach (var value in values)
		{
			hasTrue |= value;
			hasFalse |= !value;
		}
		return hasTrue && hasFalse ? WordFormattingState.Mixed :
			hasTrue ? WordFormattingState.On : WordFormattingState.Off;
	}

	/// <summary>
	/// Normal and every non-heading operation map to 0, which callers treat as no heading.
	/// </summary>
	private static int HeadingLevel(WordFormattingOperation operation) => operation switch
	{
		WordFormattingOperation.Heading1 => 1,
		WordFormattingOperation.Heading2 => 2,
		WordFormattingOperation.Heading3 => 3,
		WordFormattingOperation.Heading4 => 4,
		WordFormattingOperation.Heading5 => 5,
		WordFormattingOperation.Heading6 => 6,
		_ => 0,
	};

	private static string GetLabel(WordFormattingOperation operation) => operation switch
	{
		WordFormattingOperation.Normal => "Normal paragraph style",
		WordFormattingOperation.Heading1 => "Heading 1",
		WordFormattingOperation.Heading2 => "Heading 2",
		WordFormattingOperation.Heading3 => "Heading 3",
		WordFormattingOperation.Heading4 => "Heading 4",
		WordFormattingOperation.Heading5 => "Heading 5",
		WordFormattingOperation.Heading6 => "Heading 6",
		WordFormattingOperation.Bold => "Bold",
		WordFormattingOperation.Italic => "Italic",
		WordFormattingOperation.Underline => "Underline",
		WordFormattingOperation.AlignLeft => "Align left",
		WordFormattingOperation.AlignCenter => "Align center",
		WordFormattingOperation.AlignRight => "Align right",
		WordFormattingOperation.AlignJustify => "Justify",
		WordFormattingOperation.Bullets => "Bulleted list",
		WordFormattingOperation.Numbering => "Numbered list",
		_ => "Word formatting",
	};

	private static string DescribeState(WordFormattingState state) => state switch
	{
		WordFormattingState.On => "on",
		WordFormattingState.Off => "off",
		WordFormattingState.Mixed => "mixed",
		_ => "unavailable",
	};

	/// <summary>
	/// Marks the result as not available while keeping the operation, so the caller can disable
	/// that command and show the reason.
	/// </summary>
	private static WordFormattingQueryResult UnavailableQuery(WordFormattingOperation operation, string reason)
		=> new(operation, WordFormattingState.Unavailable, false, reason);

	private static WordFormattingApplyResult Refused(WordFormattingOperation operation,
		WordFormattingRefusalReason reason, string accessibleReason)
		=> new(operation, WordFormattingApplyStatus.Refused, reason, accessibleReason);

	/// <summary>
	/// Only these three runtime failures propagate. Every other exception, including invalid casts
	/// and index errors during graph mapping, becomes a refusal.
	/// </summary>
	private static bool IsRecoverable(Exception exception)
		=> exception is not (OutOfMemoryException or StackOverflowException or AccessViolationException);

	/// <summary>
	/// Paragraph tags are the operations Apply routes through the graph model when the selection is
	/// not empty.
	/// </summary>
	private static bool IsParagraphTag(WordFormattingOperation operation)
		=> (int)operation is >= (int)WordFormattingOperation.Normal and <= (int)WordFormattingOperation.Heading6
		|| operation is WordFormattingOperation.Bullets or WordFormattingOperation.Numbering;

	/// <summary>
	/// Walks the graph's blocks alongside the live paragraphs array using one shared index. Each
	/// WordParagraph must correspond to the next live paragraph in EnumerateParagraphs order. The
	/// method returns the rewritten graph and the first and last result-paragraph indices that were
	/// styled.
	/// </summary>
	private static (WordDocumentGraph After, (int FirstParagraph, int LastParagraph)? Range) ApplySelectedParagraphTag(
		RichTextBox editor, WordDocumentGraph graph, WordFormattingOperation operation)
	{
		var selection = editor.Selection;
		var paragraphs = EnumerateParagraphs(editor.Document.Blocks).ToArray();
		var index = 0;
		var resultIndex = 0;
		(int, int)? styled = null;
		var listOperation = operation is WordFormattingOperation.Bullets or WordFormattingOperation.Numbering;
		var marker = operation == WordFormattingOperation.Numbering
			? WordListMarkerKind.Decimal : WordListMarkerKind.Bullet;
		// Decided once for the whole selection. When every selected paragraph already carries this
		// marker the list is removed; a mixed or off selection gets the marker.
		var removeList = listOperation && GetState(editor, operation) == WordFormattingState.On;

		IReadOnlyList<WordBlock> Map(IReadOnlyList<WordBlock> blocks)
		{
			var result = new List<WordBlock>();
			foreach (var block in blocks)
			{
				if (block is WordTable table)
				{
					var rows = table.Rows.Select(row => row with
					{
						Cells = row.Cells.Select(cell => cell with { Blocks = Map(cell.Blocks) }).ToArray(),
					}).ToArray();
					result.Add(table with { Rows = rows });
					continue;
				}
				// Any block other than a table must be a paragraph. Another kind throws
				// InvalidCastException, which Apply reports as an unsafe result.
				var source = (WordParagraph)block;
				var live = paragraphs[index++];
				// Paragraphs outside the selection are copied unchanged, but still advance
				// resultIndex so the styled range keeps pointing at the right output paragraph.
				if (selection.Start.CompareTo(live.ContentEnd) >= 0 || selection.End.CompareTo(live.ContentStart) <= 0)
				{
					result.Add(source);
					resultIndex++;
					continue;
				}
				// Length is counted in content units: text characters, plus one for each other
				// inline. This matches what ContentOffset counts on the live paragraph.
				var length = source.Inlines.Sum(InlineLength);
				int start = selection.Start.CompareTo(live.ContentStart) <= 0 ? 0 :
					ContentOffset(live, selection.Start),
					end = selection.End.CompareTo(live.ContentEnd) >= 0 ? length :
					ContentOffset(live, selection.End);
				// A zero-width overlap inside a non-empty paragraph leaves it untouched. An empty
				// paragraph, whose length is 0, is still styled.
				if (end == start && length > 0)
				{
					result.Add(source);
					resultIndex++;
					continue;
				}
				// For example, "Hello world" (length 11) with the selection covering offsets 6 to
				// 11 becomes an unchanged "Hello " piece and a styled "world" piece, with no tail.
				if (start > 0)
				{
					result.Add(Piece(source, 0, start, length));
					resultIndex++;
				}
				var styledPart = Piece(source, start, end, length);
				if (listOperation)
				{
					// A paragraph already in a list of the same marker kind keeps its existing
					// list data. Any other paragraph gets a new list entry of the requested kind.
					var existing = styledPart.List;
					styledPart = styledPart with
					{
						List = removeList ? null :
							existing?.MarkerKind == marker ? styledPart.List : new(marker, 0, 1),
					};
				}
				else
				{
					var level = HeadingLevel(operation);
					// Normal yields level 0, stored as null, which clears an existing heading.
					styledPart = styledPart with { HeadingLevel = level == 0 ? null : level };
				}
				// Preserve the expected selected range even if paragraph
				// normalization deliberately discards unsupported attributes.
				styled = (styled?.Item1 ?? resultIndex, resultIndex);
				result.Add(styledPart);
				resultIndex++;
				if (end < length)
				{
					result.Add(Piece(source, end, length, length));
					resultIndex++;
				}
			}
			return result;
		}

		// Map recurses into table cells, so the shared paragraph index continues through cells in
		// the same row and cell order EnumerateParagraphs uses.
		var blocksAfter = Map(graph.Blocks);
		return (graph with { Blocks = blocksAfter }, styled);
	}

	private static WordParagraph Piece(WordParagraph paragraph, int start, int end, int length)
	{
		// A piece covering the whole paragraph returns the original record, so attributes and
		// presentation stay as they were.
		if (start == 0 && end == length)
			return paragraph;
		// Non-content attributes describe one stable identity and must not be
		// duplicated when a paragraph is split.
		var attributes = start == 0 ? paragraph.PreservedAttributes : paragraph.PreservedAttributes?
			.Where(attribute => attribute.LocalName is not ("paraId" or "textId")).ToArray();
		var presentation = paragraph.Presentation;
		// A page break stays before the first piece and a bottom border after the last.
		if (presentation is not null)
			presentation = presentation with
			{
				PageBreakBefore = start == 0 ? presentation.PageBreakBefore : null,
				BottomBorder = end == length ? presentation.BottomBorder : null,
			};
		return paragraph with
		{
			Inlines = Slice(paragraph.Inlines, start, end),
			PreservedAttributes = attributes,
			Presentation = presentation,
		};
	}

	/// <summary>
	/// Start and end are offsets into the inlines laid end to end. For runs "ab" and "cde", the
	/// range 1 to 4 yields "b" and "cd". Hyperlinks are sliced recursively through their own
	/// inlines.
	/// </summary>
	private static IReadOnlyList<WordInline> Slice(IReadOnlyList<WordInline> inlines, int start, int end)
	{
		var result = new List<WordInline>();
		var offset = 0;
		foreach (var inline in inlines)
		{
			var length = InlineLength(inline);
			var partStart = Math.Max(0, start - offset);
			var partEnd = Math.Min(length, end - offset);
			if (partStart < partEnd)
			{
				WordInline part;
				if (partStart == 0 && partEnd == length)
					part = inline;
				else if (inline is WordTextRun text)
					part = text with { Text = text.Text[partStart..partEnd] };
				else if (inline is WordHyperlink hyperlink)
					part = hyperlink with { Inlines = Slice(hyperlink.Inlines, partStart, partEnd) };
				else
					throw new InvalidOperationException("An indivisible Word inline cannot be split.");
				result.Add(part);
			}
			offset += length;
			// Stops once the end offset is reached, so trailing inlines are never measured.
			if (offset >= end)
				break;
		}
		return result;
	}

	/// <summary>
	/// Each inline other than a text run or hyperlink counts as one unit, so it is either kept
	/// whole or left out by Slice.
	/// </summary>
	private static int InlineLength(WordInline inline) => inline switch
	{
		WordTextRun text => text.Text.Length,
		WordHyperlink hyperlink => hyperlink.Inlines.Sum(InlineLength),
		_ => 1,
	};

	/// <summary>
	/// Counts content units from the paragraph start up to limit, capped at the paragraph end. Text
	/// characters count one each, as do embedded elements and LineBreak starts; other element tags
	/// count nothing.
	/// </summary>
	private static int ContentOffset(Paragraph paragraph, TextPointer limit)
	{
		var offset = 0;
		for (var position = paragraph.ContentStart;
			position.CompareTo(limit) < 0 && position.CompareTo(paragraph.ContentEnd) < 0;
			position = position.GetNextContextPosition(LogicalDirection.Forward) ?? paragraph.ContentEnd)
		{
			var context = position.GetPointerContext(LogicalDirection.Forward);
			if (context == TextPointerContext.Text)
				offset += Math.Min(position.GetTextRunLength(LogicalDirection.Forward),
					position.GetOffsetToPosition(limit));
			else if (context == TextPointerContext.EmbeddedElement ||
				(context == TextPointerContext.ElementStart && position.GetAdjacentElement(LogicalDirection.Forward) is LineBreak))
			{
				offset++;
			}
		}
		return offset;
	}

	/// <summary>
	/// Stores symbol offsets from the document start. These count element tags as well as
	/// characters, so a rebuilt document restores the same spot only when its markup before that
	/// point has the same shape.
	/// </summary>
	private readonly record struct SelectionBookmark(int StartOffset, int EndOffset)
	{
		public static SelectionBookmark Capture(RichTextBox editor)
		{
			var start = editor.Document.ContentStart;
			return new(start.GetOffsetToPosition(editor.Selection.Start),
				start.GetOffsetToPosition(editor.Selection.End));
		}

		public void Restore(RichTextBox editor)
		{
			var start = editor.Document.ContentStart;
			var max = start.GetOffsetToPosition(editor.Document.ContentEnd);
			// Offsets beyond the new document's end are clamped. A missing position falls back to
			// the start, and the end falls back to the restored start.
			var first = start.GetPositionAtOffset(Math.Clamp(StartOffset, 0, max), LogicalDirection.Forward) ?? start;
			var last = start.GetPositionAtOffset(Math.Clamp(EndOffset, 0, max), LogicalDirection.Forward) ?? first;
			editor.Selection.Select(first, last);
		}
	}
}
