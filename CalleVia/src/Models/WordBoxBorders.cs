/*
 * Groups four optional side borders; any side left out defaults to null.
 */
namespace CalleVia.Models;

public sealed record WordBoxBorders(WordBorder? Top = null, WordBorder? Right = null, WordBorder? Bottom = null, WordBorder? Left = null);
