/*
 * Maps a document format to its formatting profile: Markdown, Word and HTML get their own, and
 * every other format and null get None.
 */
using CalleVia.Models;
using CalleVia.Services;

namespace CalleVia.Editor;

using DocumentFormat = CalleVia.Models.DocumentFormat;

internal static class DocumentFormattingProfiles
{
    public static DocumentFormattingProfile For(DocumentFormat? format) => format switch
    {
        DocumentFormat.Markdown => DocumentFormattingProfile.Markdown,
        DocumentFormat.WordOpenXml => DocumentFormattingProfile.Word,
        DocumentFormat.Html => DocumentFormattingProfile.Html,
        _ => DocumentFormattingProfile.None
    };
}
