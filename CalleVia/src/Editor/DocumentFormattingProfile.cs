namespace CalleVia.Editor;

/// <summary>
/// None means no formatting commands apply to the active document.
/// </summary>
internal enum DocumentFormattingProfile
{
    None,

    Markdown,

    Word,

    Html,
}
