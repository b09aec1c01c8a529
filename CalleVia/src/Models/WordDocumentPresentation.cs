/*
 * Describes an optional default text style and an optional section layout whose page size and four
 * margins are given in twips.
 */
namespace CalleVia.Models;

public sealed record WordDocumentPresentation(
    WordTextStyle? DefaultTextStyle = null,
    WordSectionPresentation? Section = null);

public sealed record WordSectionPresentation(
    int PageWidthTwips,
    int PageHeightTwips,
    int MarginTopTwips,
    int MarginRightTwips,
    int MarginBottomTwips,
    int MarginLeftTwips);
