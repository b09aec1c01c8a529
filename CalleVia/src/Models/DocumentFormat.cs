/*
 * Names each document format that a session or format definition can carry.
 */
namespace CalleVia.Models;

public enum DocumentFormat
{
    Markdown,
    Text,
    OpenDocumentText,
    WordDocument,
    Rtf,
    WebPage,
    Epub,
    EmailMessage,
    PortableDocumentFormat
}
