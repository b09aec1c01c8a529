/*
 * Holds one outline heading entry; Text and Line are aliases of Title and LineNumber.
 */
namespace CalleVia.Models;

public sealed record DocumentOutlineItem(string Title, int Level, int LineNumber)
{
    public string Text => Title;

    public int Line => LineNumber;
}
