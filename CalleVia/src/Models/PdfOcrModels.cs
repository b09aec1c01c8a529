namespace CalleVia.Models;
/// <summary>
/// Selects which OCR model runs the recognition.
/// </summary>
public enum PdfOcrModel
{
    Luna,
    Terra
}

public enum PdfOcrBlockKind
{
    Heading,
    Paragraph,
    List,
    Table,
    Formula,
    Code,
    Caption,
    Other
}
