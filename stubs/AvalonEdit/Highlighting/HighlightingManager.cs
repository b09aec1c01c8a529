// Stand-in for the AvalonEdit editor component, written for this project.
// Syntax highlighting lookup. The stand-in draws no colours and ships no definitions.
namespace ICSharpCode.AvalonEdit.Highlighting;

public interface IHighlightingDefinition
{
}

public class HighlightingManager
{
    private HighlightingManager()
    {
    }

    public static HighlightingManager Instance { get; } = new();

    /// <summary>No definitions are registered in this stand-in, so no name is found.</summary>
    public IHighlightingDefinition? GetDefinition(string name)
    {
        ArgumentNullException.ThrowIfNull(name);
        return null;
    }
}
