/*
 * Packages a draft's id, generation, persistence and terminal states and two pending-change flags
 * into a read-only EventArgs for state-change handlers.
 */
namespace CalleVia.Email.Composer;

using System;
using Ixberex.Editor.Email.Composer;

public sealed class EmailComposerControllerStateChangedEventArgs : EventArgs
{
	/// <summary>
	/// Internal, so only code in this assembly can create these args; handlers elsewhere can only
	/// read them.
	/// </summary>
	internal EmailComposerControllerStateChangedEventArgs(
		EmailDraftId draftId,
		long generation,
		EmailDraftPersistenceState persistenceState,
		EmailDraftTerminalState terminalState,
		bool hasUncommittedSurfaceInput,
		bool hasUnpersistedChanges)
	{
		DraftId = draftId;
		Generation = generation;
		PersistenceState = persistenceState;
		TerminalState = terminalState;
		HasUncommittedSurfaceInput = hasUncommittedSurfaceInput;
		HasUnpersistedChanges = hasUnpersistedChanges;
	}

	/// <summary>
	/// Each property is get-only and set once by the constructor, so one handler cannot change what
	/// later handlers see.
	/// </summary>
	public EmailDraftId DraftId { get; }
	public long Generation { get; }
	public EmailDraftPersistenceState PersistenceState { get; }
	public EmailDraftTerminalState TerminalState { get; }
	public bool HasUncommittedSurfaceInput { get; }
	public bool HasUnpersistedChanges { get; }
}
