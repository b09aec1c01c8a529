/*
 * Holds the immutable settings for an optional generated-document attachment on an email draft:
 * the output format, the attachment base name and the document graph. The output format maps to an
 * export format. The file extension, file name and content type are all derived from that export
 * format, and all three are null when the output format is None.
 */
using Ixberex.Documents;

namespace Ixberex.Editor.Email.Composer;

public sealed class EmailDraftDocumentPart
{
    public EmailDraftDocumentPart(
        EmailDraftDocumentOutputFormat outputFormat = EmailDraftDocumentOutputFormat.None,
        string attachmentBaseName = "Document",
        IxberexDocumentGraph? document = null)
    {
        // Rejects integers cast to the enum that match no declared member, so the export mapping
        // below only has to handle declared values.
        if (!Enum.IsDefined(outputFormat))
            throw new ArgumentOutOfRangeException(nameof(outputFormat));
        OutputFormat = outputFormat;
        // The base name is stored after normalization, so AttachmentBaseName can differ from the
        // argument.
        AttachmentBaseName = IxberexDocumentFileName.NormalizeBaseName(attachmentBaseName);
        // A null document becomes IxberexDocumentGraph.Empty, so Document is never null.
        Document = document ?? IxberexDocumentGraph.Empty;
    }

    public EmailDraftDocumentOutputFormat OutputFormat { get; }
    public string AttachmentBaseName { get; }
    public IxberexDocumentGraph Document { get; }
    public bool IsEnabled => OutputFormat != EmailDraftDocumentOutputFormat.None;
    /// <summary>
    /// None falls to the default arm and yields null, which in turn makes the generated extension,
    /// file name and content type null.
    /// </summary>
    public IxberexDocumentExportFormat? ExportFormat => OutputFormat switch
    {
        EmailDraftDocumentOutputFormat.Pdf => IxberexDocumentExportFormat.Pdf,
        EmailDraftDocumentOutputFormat.WordOpenXml => IxberexDocumentExportFormat.Docx,
        EmailDraftDocumentOutputFormat.Markdown => IxberexDocumentExportFormat.Markdown,
        EmailDraftDocumentOutputFormat.Html => IxberexDocumentExportFormat.Html,
        EmailDraftDocumentOutputFormat.PlainText => IxberexDocumentExportFormat.PlainText,
        _ => null
    };

    public string? GeneratedFileExtension => ExportFormat is { } format ? IxberexDocumentExportFormatMetadata.FileExtension(format) : null;
    /// <summary>
    /// The extension is appended with no separator added here; for example, base name Report with
    /// an extension of .pdf gives Report.pdf.
    /// </summary>
    public string? GeneratedFileName => GeneratedFileExtension is { } extension ? AttachmentBaseName + extension : null;
    public string? GeneratedContentType => ExportFormat is { } format ? IxberexDocumentExportFormatMetadata.ContentType(format) : null;

    /// <summary>
    /// A null argument keeps the current value, so passing null cannot reset Document to Empty. The
    /// result goes back through the constructor and is validated and normalized again.
    /// </summary>
    public EmailDraftDocumentPart With(
        EmailDraftDocumentOutputFormat? outputFormat = null,
        string? attachmentBaseName = null,
        IxberexDocumentGraph? document = null)
    {
        return new EmailDraftDocumentPart(
            outputFormat ?? OutputFormat,
            attachmentBaseName ?? AttachmentBaseName,
            document ?? Document);
    }

    public static EmailDraftDocumentPart Empty { get; } = new(
        EmailDraftDocumentOutputFormat.None,
        "Document",
        null);
}
