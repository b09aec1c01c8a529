namespace CalleVia.Html
{
/// <summary>
/// Basic editor colours.
/// </summary>
internal sealed record HtmlEditorTheme(
    string CanvasColor,
    string ForegroundColor,
    string SelectionColor,
    string SelectionForegroundColor)
{
    /// <summary>
    /// Light colours.
    /// </summary>
    public static HtmlEditorTheme Light { get; } = new(
        CanvasColor: "#ffffff",
        ForegroundColor: "#17202a",
        SelectionColor: "#bfe8fa",
        SelectionForegroundColor: "#09131c");
}
}
