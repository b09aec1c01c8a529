namespace CalleVia.Services;
/// <summary>
/// Refused always comes with a WordFormattingRefusalReason other than None.
/// </summary>
public enum WordFormattingApplyStatus
{
    Applied,
    Refused
}
public enum WordFormattingOperation
{
    Normal,
    Heading1,
    Heading2,
    Heading3,
    Heading4,
    Heading5,
    Heading6,
    Bold,
    Italic,
    Underline,
    AlignLeft,
    AlignCenter,
    AlignRight,
    AlignJustify,
    Bullets,
    Numbering
}
public enum WordFormattingRefusalReason
{
    None,
    ReadOnlyEditor,
    WrongThread,
    NoEditableContent,
    UnsupportedDocumentStructure,
    UnsupportedSelection,
    CommandUnavailable,
    UnsafeResult,
    /// <summary>
    /// The formatting change failed and undoing it also failed, so the document may be left partly
    /// changed.
    /// </summary>
    RollbackFailed
}
public enum WordFormattingState
{
    Off,
    On,
    /// <summary>
    /// Mixed means the selection spans text where the formatting is both on and off.
    /// </summary>
    Mixed,
    Unavailable
}
