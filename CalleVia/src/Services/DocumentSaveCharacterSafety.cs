using CalleVia.Editor;

namespace CalleVia.Services;

using DocumentFormat = CalleVia.Models.DocumentFormat;

/// <summary>
/// How a text save guards the characters it writes. PreserveLossless reads the written copy back
/// and refuses it unless it holds exactly the text that was meant.
/// </summary>
internal enum DocumentSaveCharacterSafety
{
    PreserveLossless
}

internal static class TextViewBookmarkMarkdown
{
    extension(TextViewBookmark bookmark)
    {
        /// <summary>The view's text when the view holds Markdown, otherwise null.</summary>
        internal string? CheckedCanonicalMarkdown =>
            bookmark.Format == DocumentFormat.Markdown ? bookmark.Content : null;
    }
}
