// Stand-in for the AvalonEdit editor component, written for this project.
// Text sources, versions and segments. Nothing here uses a WPF type.
namespace ICSharpCode.AvalonEdit.Document;

/// <summary>A range of a document.</summary>
public interface ISegment
{
    int Offset { get; }
    int Length { get; }
    int EndOffset { get; }
}

/// <summary>One state of a text. A document hands out the same object until its next change.</summary>
public interface ITextSourceVersion
{
}

/// <summary>Read access to a text; what a snapshot and a change's removed or inserted text are.</summary>
public interface ITextSource
{
    ITextSourceVersion? Version { get; }
    int TextLength { get; }
    string Text { get; }
}

internal sealed class TextVersion : ITextSourceVersion
{
}

/// <summary>An immutable text, safe to read from any thread.</summary>
internal sealed class StringTextSource(string text, ITextSourceVersion? version = null) : ITextSource
{
    public ITextSourceVersion? Version { get; } = version;
    public int TextLength => Text.Length;
    public string Text { get; } = text;
}

/// <summary>Where a change happened, and the exact text it removed and inserted.</summary>
public class TextChangeEventArgs : EventArgs
{
    internal TextChangeEventArgs(int offset, string removedText, string insertedText)
    {
        Offset = offset;
        RemovedText = new StringTextSource(removedText);
        InsertedText = new StringTextSource(insertedText);
    }
    public int Offset { get; }
    public int RemovalLength => RemovedText.TextLength;
    public ITextSource RemovedText { get; }
    public ITextSource InsertedText { get; }
}

public class DocumentChangeEventArgs : TextChangeEventArgs
{
    internal DocumentChangeEventArgs(int offset, string removedText, string insertedText) : base(offset, removedText, insertedText)
    {
    }
}

/// <summary>Only used as a parameter type by element overrides; this stand-in moves the caret by character.</summary>
public enum CaretPositioningMode
{
    Normal,
}
