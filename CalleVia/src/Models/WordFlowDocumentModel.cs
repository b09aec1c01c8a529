/*
 * Immutable records describe a Word paragraph: its inline content, an optional heading level and
 * alignment, spacing and indents in points, list membership, and Open XML attributes kept as
 * prefix, local name, namespace and value.
 */
using System.Collections.Generic;

namespace CalleVia.Models;

public sealed record WordOpenXmlAttribute(
    string Prefix,
    string LocalName,
    string NamespaceUri,
    string Value);

/// <summary>
/// A list item defaults to level 0 with numbering starting at 1, and needs no source numbering id.
/// </summary>
public sealed record WordListInfo(
    WordListMarkerKind MarkerKind,
    int Level = 0,
    int StartNumber = 1,
    int? SourceNumberingId = null);

/// <summary>
/// Every formatting parameter defaults to null, so an unset value stays distinct from an explicit
/// zero.
/// </summary>
public sealed record WordParagraph(
    IReadOnlyList<WordInline> Inlines,
    int? HeadingLevel = null,
    WordParagraphAlignment? Alignment = null,
    double? SpaceBeforePoints = null,
    double? SpaceAfterPoints = null,
    double? LineSpacingPoints = null,
    double? LeftIndentPoints = null,
    double? RightIndentPoints = null,
    double? FirstLineIndentPoints = null,
    WordListInfo? List = null,
    IReadOnlyList<WordOpenXmlAttribute>? PreservedAttributes = null,
    WordParagraphPresentation? Presentation = null) : WordBlock;
