/*
 * Table block made of an ordered row list plus optional presentation, usable wherever a WordBlock
 * is expected.
 */
using System.Collections.Generic;

namespace CalleVia.Models;

public sealed record WordTable(IReadOnlyList<WordTableRow> Rows, WordTablePresentation? Presentation = null) : WordBlock;
