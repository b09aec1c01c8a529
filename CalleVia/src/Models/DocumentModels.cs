namespace CalleVia.Models;
/// <summary>
/// The order of these values is implicit, so inserting a member in the middle shifts the numbers of
/// every member after it.
/// </summary>
public enum DocumentFormat { Markdown, PlainText, WordOpenXml, Pdf, Html, EmailRfc822 }
public enum DocumentEditorKind { Markup, PlainText, FlowDocument, PagedCanvas, Html, Email }
public enum DocumentStorageKind { Text, Package, PagedBinary, WebMarkup, MimeMessage, CompoundBinary }
public enum DocumentCompatibilityLevel { Unknown, FullFidelity, Limited, Unsupported }
/// <summary>
/// Visual has the highest value even though it is listed last; code should compare modes by name,
/// not by order.
/// </summary>
public enum EditorMode { Write, Split, Read, Visual }
public enum WordCompatibilityState { Editable, ReadOnly }
/// <summary>
/// Records how the encoding was found, from an explicit byte order mark through a meta declaration
/// to a guess.
/// </summary>
public enum HtmlEncodingDeclarationKind
{
    ByteOrderMark,
    MetaCharset,
    MetaHttpEquiv,
    Utf8Heuristic,
    /// <summary>
    /// Used when no declaration was found and the UTF-8 check failed.
    /// </summary>
    Windows1252Fallback,
    UnicodeHeuristic
}
public enum HtmlNewlineKind
{
    None,
    CrLf,
    LineFeed,
    CarriageReturn,
    /// <summary>
    /// Mixed means the file uses more than one line-ending style, so no single style can be written
    /// back without changing some lines.
    /// </summary>
    Mixed
}
public enum MarkdownVisualElementKind
{
    Paragraph,
    Heading,
    Strong,
    Emphasis,
    Strikethrough,
    InlineCode,
    Link,
    BlockQuote,
    BulletedList,
    NumberedList,
    ListItem,
    TaskItem,
    TaskMarker,
    CodeBlock,
    Table,
    TableHeaderRow,
    TableRow,
    TableCell,
    /// <summary>
    /// Markdown that the visual editor cannot model is kept verbatim as this block.
    /// </summary>
    RawMarkdownBlock,
    ThematicBreak,
    SoftBreak,
    HardBreak
}
public enum WordParagraphAlignment { Left, Center, Right, Justify }
public enum WordVerticalScript { Normal, Superscript, Subscript }
public enum WordBreakKind { Line, Page }
public enum WordListMarkerKind { Bullet, Decimal }
public enum WordTableAlignment { Left, Center, Right }
public enum WordTableLayoutKind { Auto, Fixed }
public enum WordTableRowHeightRule { Auto, AtLeast, Exact }
public enum WordCompatibilityIssueSeverity { Information, LossRisk, Security }
/// <summary>
/// Each value states how far the saved PDF was checked, not a guarantee of full fidelity.
/// </summary>
public enum PdfSaveFidelityStatus
{
    SampledSurvivingPagesVerified,
    LocalizedEditsVerifiedAtPreviewResolution
}
public enum ThemePalette { Classic, Neutral }
public enum ThemeVariant { Dark, Light, System }
public enum HtmlParseDiagnosticSeverity { Information, Warning, Error }
public enum SidebarSection { Files, Outline }
