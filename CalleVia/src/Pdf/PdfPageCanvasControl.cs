using System.Threading.Tasks;
namespace CalleVia.Pdf;
/// <summary>
/// The values are set explicitly so that stored or bound numbers stay stable.
/// </summary>
public enum PdfEditorTool
{
    Select = 0,
    AddText = 1
}

/// <summary>Source of an extracted or edited PDF text run.</summary>
public enum PdfEditorTextSource
{
    Native,
    Ocr,
    Added
}
/// <summary>
/// Returns a Task so the raising control can await the handler's recognition work.
/// </summary>
public delegate Task PdfOcrRequestedEventHandler(object sender, PdfOcrRequestEventArgs e);
