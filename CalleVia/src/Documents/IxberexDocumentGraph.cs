using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace Ixberex.Documents;

public enum IxberexDocumentBlockKind { Paragraph, Heading, BulletedListItem, NumberedListItem }

/// <summary>A span of text with the character styles every export format can carry.</summary>
public sealed record IxberexDocumentRun(
    string Text, bool Bold = false, bool Italic = false, bool Underline = false, string? Hyperlink = null);

/// <summary>One paragraph, heading (level 1 to 6) or list item (level 0 and deeper).</summary>
public sealed record IxberexDocumentBlock(
    IxberexDocumentBlockKind Kind, IEnumerable<IxberexDocumentRun> Runs, int HeadingLevel = 0, int ListLevel = 0)
{
    public IEnumerable<IxberexDocumentRun> Runs { get; init; } = Runs.ToArray();
}

/// <summary>Semantic rich-text document shared by conversions, exports and generated attachments.</summary>
public sealed class IxberexDocumentGraph
{
    public IxberexDocumentGraph(IEnumerable<IxberexDocumentBlock> blocks)
    {
        ArgumentNullException.ThrowIfNull(blocks);
        Blocks = blocks.ToArray();
        CharacterCount = Blocks.Sum(block => block.Runs.Sum(run => run.Text.Length));
        // Length-delimited fields keep "ab"+"c" apart from "a"+"bc".
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        foreach (var block in Blocks)
        {
            Append(hash, $"{block.Kind}|{block.HeadingLevel}|{block.ListLevel}|{block.Runs.Count()}");
            foreach (var run in block.Runs)
            {
                Append(hash, $"{run.Bold}|{run.Italic}|{run.Underline}|{run.Hyperlink?.Length ?? -1}|{run.Hyperlink}");
                Append(hash, run.Text);
            }
        }
        Fingerprint = Convert.ToHexString(hash.GetHashAndReset());
    }

    public static IxberexDocumentGraph Empty { get; } = new([]);

    public IReadOnlyList<IxberexDocumentBlock> Blocks { get; }

    /// <summary>True when no block holds any visible text.</summary>
    public bool IsEmpty => Blocks.All(block => block.Runs.All(run => string.IsNullOrWhiteSpace(run.Text)));

    public int CharacterCount { get; }

    /// <summary>SHA-256 hex of the kinds, levels, styles and text of every block.</summary>
    public string Fingerprint { get; }

    private static void Append(IncrementalHash hash, string value)
    {
        var bytes = Encoding.UTF8.GetBytes(value);
        hash.AppendData(Encoding.ASCII.GetBytes(bytes.Length.ToString(CultureInfo.InvariantCulture) + ":"));
        hash.AppendData(bytes);
    }
}
