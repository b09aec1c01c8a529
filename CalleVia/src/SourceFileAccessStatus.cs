/*
 * Holds the display and accessibility strings for the source-file access indicator.
 */
namespace CalleVia;

internal readonly record struct SourceFileAccessStatus(
    bool IsVisible,
    bool IsReadOnly,
    string Text,
    string ToolTip,
    string DotBrushResourceKey,
    string AccessibleName,
    string AccessibleStatus,
    string AccessibleHelpText)
{
    /// <summary>
    /// The hidden state keeps an accessible name while its other strings are empty.
    /// </summary>
    public static SourceFileAccessStatus Hidden { get; } = new(
        false,
        false,
        string.Empty,
        string.Empty,
        string.Empty,
        "Source file access",
        string.Empty,
        string.Empty);
}
