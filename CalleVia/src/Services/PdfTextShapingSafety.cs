/*
 * Detects text that contains a combining mark or a code point in a listed range of scripts,
 * joiners or bidirectional controls, and turns that text into a compatibility exception.
 * RequiresComplexShaping scans the runes and reports the first match. EnsureSimpleShaping wraps
 * that scan as a guard that throws.
 */
using System.Text;
using CalleVia.Models;

namespace CalleVia.Services;

internal static class PdfTextShapingSafety
{
    public static bool RequiresComplexShaping(string value, out int codePoint)
    {
        ArgumentNullException.ThrowIfNull(value);

        // Enumerating runes tests supplementary code points such as 0x10800 as whole values. The
        // loop returns at the first match, so codePoint holds the earliest such value.
        foreach (var candidate in value.EnumerateRunes())
        {
            var category = Rune.GetUnicodeCategory(candidate);
            var isCombiningMark = category is
                System.Globalization.UnicodeCategory.NonSpacingMark or
                System.Globalization.UnicodeCategory.SpacingCombiningMark or
                System.Globalization.UnicodeCategory.EnclosingMark;
            // Combining marks match in any script; any other rune must fall in one of the ranges
            // or equal 0x200C or 0x200D. For example, U+0041 matches none and is skipped.
            var requiresShaping = isCombiningMark || candidate.Value is
                >= 0x0590 and <= 0x08FF or
                >= 0x0900 and <= 0x0DFF or
                >= 0x0E00 and <= 0x0FFF or
                >= 0x1000 and <= 0x109F or
                >= 0x1780 and <= 0x17FF or
                0x200C or 0x200D or
                >= 0x202A and <= 0x202E or
                >= 0x2066 and <= 0x2069 or
                >= 0xA9E0 and <= 0xA9FF or
                >= 0xAA60 and <= 0xAA7F or
                >= 0xFB1D and <= 0xFEFF or
                >= 0x10800 and <= 0x10FFF or
                >= 0x1E800 and <= 0x1EEFF;

            if (!requiresShaping)
            {
                continue;
            }

            codePoint = candidate.Value;
            return true;
        }

        // Zero only signals that nothing matched; callers must read the return value.
        codePoint = 0;
        return false;
    }

    public static void EnsureSimpleShaping(string value)
    {
        if (RequiresComplexShaping(value, out var codePoint))
        {
            // X4 pads to at least four hex digits, so U+05D0 prints as is and U+10800 prints all
            // five digits.
            throw new PdfDocumentCompatibilityException(
                $"PDF text containing U+{codePoint:X4} requires complex shaping that is not available yet.");
        }
    }
}
