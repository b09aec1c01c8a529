using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using CalleVia.Models;
namespace CalleVia.Services;
/// <summary>
/// Recognition is asynchronous and can be cancelled through the token.
/// </summary>
public interface IPdfOcrService
{
    Task<PdfOcrResult> RecognizeAsync(PdfOcrRequest request, CancellationToken cancellationToken = default);
}
internal enum PdfTextBlockAlignment { Left, Center, Right, Justify }
