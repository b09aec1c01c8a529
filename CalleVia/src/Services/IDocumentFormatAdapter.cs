using System.Threading;
using System.Threading.Tasks;
using CalleVia.Models;
namespace CalleVia.Services;
/// <summary>
/// CanOpen checks a path before OpenAsync loads it into a workspace.
/// </summary>
public interface IDocumentFormatAdapter
{
    DocumentFormatDefinition Definition { get; }
    bool CanOpen(string path);
    Task<IDocumentWorkspace> OpenAsync(string path, CancellationToken cancellationToken = default);
}
