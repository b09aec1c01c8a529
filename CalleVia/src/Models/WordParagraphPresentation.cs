/*
 * Optional paragraph presentation settings; a null default leaves that setting unspecified.
 */
namespace CalleVia.Models;

public sealed record WordParagraphPresentation(
    WordBorder? BottomBorder = null,
    bool? PageBreakBefore = null,
    bool? KeepWithNext = null,
    bool? KeepLines = null,
    int? AutoLineSpacingUnits = null);
