namespace CalleVia.Models;
/// <summary>
/// RawText holds element content that is kept as-is rather than parsed as markup.
/// </summary>
public enum HtmlSourceTokenKind { Text, StartTag, EndTag, Comment, Doctype, ProcessingInstruction, Declaration, RawText }
