/*
 * Display records carry what the view shows: attachments, choices, sender identities and recipient
 * tokens with their validity. The event-argument classes carry what the user did back to whoever
 * handles the view's events. Ids in these types are strings that link a shown item back to its
 * source, so a handler matches on TokenId, AttachmentId or Id, not on the displayed text.
 */
namespace CalleVia.Email.Composer;

using Ixberex.Editor.Email.Composer;

public sealed record EmailComposerAttachmentDisplayItem(
    string AttachmentId,
    string FileName,
    string Detail,
    string AccessibleName,
    bool IsBusy);

public sealed record EmailComposerChoiceDisplayItem(string Id, string DisplayName);

public sealed record EmailComposerIdentityDisplayItem(
    string IdentityId,
    string DisplayName,
    string Address,
    string DisplayText);

/// <summary>
/// IsValid and ValidationMessage travel with the token, but a recipient lane binds only
/// DisplayText.
/// </summary>
public sealed record EmailComposerRecipientDisplayItem(
    string TokenId,
    string DisplayName,
    string Address,
    string DisplayText,
    bool IsValid,
    string? ValidationMessage);

public sealed class EmailComposerAttachmentEventArgs(string attachmentId) : EventArgs
{
    public string AttachmentId { get; } = attachmentId;
}

public sealed class EmailComposerBodyModeChangedEventArgs : EventArgs
{
    internal EmailComposerBodyModeChangedEventArgs(EmailComposerBodyMode mode) => Mode = mode;

    internal EmailComposerBodyMode Mode { get; }
}

public sealed class EmailComposerFormattingEventArgs : EventArgs
{
    internal EmailComposerFormattingEventArgs(EmailComposerFormattingCommand command, string? value)
    {
        Command = command;
        Value = value;
    }

    internal EmailComposerFormattingCommand Command { get; }

    /// <summary>The link address for Link; null for the other commands.</summary>
    public string? Value { get; }
}

/// <summary>
/// When the view raises this, Value is already trimmed and not blank, and the entry box has already
/// been cleared.
/// </summary>
public sealed class EmailComposerRecipientEntryEventArgs(EmailRecipientField lane, string value) : EventArgs
{
    public EmailRecipientField Lane { get; } = lane;
    public string Value { get; } = value;
}

public sealed class EmailComposerRecipientRemovedEventArgs(string tokenId) : EventArgs
{
    public string TokenId { get; } = tokenId;
}

public sealed class EmailComposerScheduleRequestedEventArgs(DateTimeOffset scheduledAt) : EventArgs
{
    public DateTimeOffset ScheduledAt { get; } = scheduledAt;
}

/// <summary>
/// Id is null only if a raiser passes null; the view raises this only when the selected value is a
/// string.
/// </summary>
public sealed class EmailComposerSelectionChangedEventArgs(string? id) : EventArgs
{
    public string? Id { get; } = id;
}

public sealed class EmailComposerTextChangedEventArgs(string value) : EventArgs
{
    public string Value { get; } = value;
}
