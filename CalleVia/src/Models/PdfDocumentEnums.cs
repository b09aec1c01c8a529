using System.Security.Cryptography;
using System.Text.Json;
namespace CalleVia.Models;
/// <summary>
/// Each member is one bit, so several kinds of content combine with bitwise OR; None is zero and
/// means no bit is set.
/// </summary>
[Flags]
public enum PdfActiveContent
{
    None = 0,
    JavaScript = 1 << 0,
    Attachments = 1 << 1,
    AcroForm = 1 << 2,
    Xfa = 1 << 3,
    DigitalSignatures = 1 << 4,
    OpenAction = 1 << 5,
    AdditionalActions = 1 << 6,
    LaunchActions = 1 << 7,
    RichMedia = 1 << 8,
    ThreeDimensionalContent = 1 << 9,
    /// <summary>
    /// Bits 0 to 10 are in use; the next member would be 1 &lt;&lt; 11.
    /// </summary>
    CompressedObjectStreams = 1 << 10
}

public enum PdfCompatibilityState
{
    Editable,
    /// <summary>
    /// Edits have to go to a copy so the original file stays unchanged.
    /// </summary>
    SaveCopyRequired,
    Unsupported
}
public enum PdfCompatibilityIssueSeverity { Information, LossRisk, Security }

public enum PdfTextLayerKind
{
    Unknown,
    Native,
    ImageOnly,
    Mixed,
    /// <summary>
    /// Text that came from OCR rather than from the PDF's own text layer.
    /// </summary>
    AiOcr
}

public enum PdfTextBlockKind
{
    Unknown,
    Paragraph,
    Heading,
    ListItem,
    TableCell,
    Header,
    Footer
}

public enum PdfTextWritingMode
{
    HorizontalLeftToRight,
    HorizontalRightToLeft,
    Rotated,
    Vertical
}
