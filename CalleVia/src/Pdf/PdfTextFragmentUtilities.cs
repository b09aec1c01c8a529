/*
 * Merges native PDF text objects that each carry one visible character into word-level objects,
 * and supplies the geometry helpers used to edit them. GroupLogicalWords orders items by locator
 * object index and checks each with TryGetFragmentText, which extracts its single visible text
 * element and its whitespace flags. It collects consecutive fragments that CanJoin accepts, and
 * FlushWord emits each group as one object with the union of their bounds and all fragment
 * locators. Whitespace on either side of a fragment ends the word. EffectiveFontSize picks the
 * font size most consistent with a box's height, and GetCohesiveSelectionBounds uses it to pad
 * selection rectangles.
 */
using System.Globalization;
namespace CalleVia.Pdf;

internal static class PdfTextFragmentUtilities
{
    /// <summary>
    /// The ratios are fractions of a font scale: the larger absolute matrix D value, but at least
    /// 1. The 0.05 ratio serves both as the scale-match tolerance and as the allowed overlap
    /// between fragments.
    /// </summary>
    private const double BaselineToleranceRatio = 0.10d;
    private const double GapToleranceRatio = 0.18d;
    private const double MatrixScaleToleranceRatio = 0.05d;

    public static IReadOnlyList<PdfEditorTextObject> GroupLogicalWords(IReadOnlyList<PdfEditorTextObject> source)
    {
        ArgumentNullException.ThrowIfNull(source);
        // A single item cannot form a word, so the input list itself is returned, not a copy.
        if (source.Count < 2)
            return source;

        // Items without a locator sort last. OrderBy is stable, so items with equal indexes keep
        // their input order.
        var ordered = source.OrderBy(static item => item.Locator?.ObjectIndex ?? int.MaxValue).ToArray();
        var result = new List<PdfEditorTextObject>(ordered.Length);
        var group = new List<PdfEditorTextObject>();
        FragmentText groupText = default;
        foreach (var item in ordered)
        {
            // An object that is not a one-character fragment closes any open word and passes
            // through unchanged, so it is never merged.
            if (!TryGetFragmentText(item, out var itemText))
            {
                FlushWord(group, result);
                result.Add(item);
                continue;
            }

            if (group.Count > 0)
            {
                var previous = group[^1];
                // The word breaks when the fragments are not adjacent and aligned, or when
                // whitespace separates them.
                if (!CanJoin(previous, item)
                    || groupText.HasTrailingWhitespace
                    || itemText.HasLeadingWhitespace)
                {
                    FlushWord(group, result);
                }
            }

            group.Add(item);
            groupText = itemText;
            // A trailing space closes the word at once, so the fragment holding the space is the
            // last one in its word.
            if (itemText.HasTrailingWhitespace)
                FlushWord(group, result);
        }

        // Emits the word still open when the input runs out.
        FlushWord(group, result);
        return result;
    }

    /// <summary>
    /// Splits the text into grapheme clusters, so a base letter plus a combining mark, or a
    /// surrogate pair, counts as one element.
    /// </summary>
    public static IReadOnlyList<string> GetTextElements(string value)
    {
        ArgumentNullException.ThrowIfNull(value);
        var elements = new List<string>();
        var enumerator = StringInfo.GetTextElementEnumerator(value);
        while (enumerator.MoveNext())
            elements.Add(enumerator.GetTextElement());
        return elements;
    }

    /// <summary>
    /// True when the replacement has exactly one text element per fragment, as "cat" does for three
    /// locators. An empty fragment list gives false.
    /// </summary>
    public static bool HasOneTextElementPerFragment(
        string replacement,
        IReadOnlyList<PdfEditorObjectLocator> fragments)
        => fragments.Count > 0 && GetTextElements(replacement).Count == fragments.Count;

    /// <summary>
    /// Finds the single non-whitespace element and splices the replacement into its place, keeping
    /// the surrounding whitespace: " a " with "b" becomes " b ". It throws when there are no
    /// visible elements or more than one.
    /// </summary>
    public static string ReplaceVisibleTextElement(string original, string replacementElement)
    {
        ArgumentNullException.ThrowIfNull(original);
        ArgumentNullException.ThrowIfNull(replacementElement);
        var enumerator = StringInfo.GetTextElementEnumerator(original);
        int start = -1;
        int length = 0;
        while (enumerator.MoveNext())
        {
            var element = enumerator.GetTextElement();
            if (IsWhitespaceElement(element))
                continue;
            if (start >= 0)
                throw new ArgumentException(
                    "A native PDF fragment must contain exactly one visible text element.",
                    nameof(original));
            // ElementIndex is a UTF-16 offset, so start and length can be used directly with
            // AsSpan.
            start = enumerator.ElementIndex;
            length = element.Length;
        }

        if (start < 0)
            throw new ArgumentException(
                "A native PDF fragment has no visible text element.",
                nameof(original));
        return string.Concat(
            original.AsSpan(0, start),
            replacementElement.AsSpan(),
            original.AsSpan(start + length));
    }

    public static double EffectiveFontSize(PdfEditorTextStyle style, PdfEditorRect bounds)
    {
        ArgumentNullException.ThrowIfNull(style);
        // The scale is the length of the matrix's vertical column (C, D), which is the factor that
        // stretches glyph height.
        var scale = style.Matrix is { } transform
            ? Math.Sqrt(transform.C * transform.C + transform.D * transform.D)
            : 1d;
        var declared = style.FontSizePoints;
        var effective = declared * scale;
        var declaredUsable = double.IsFinite(declared) && declared is >= 1d and <= 500d;
        var effectiveUsable = double.IsFinite(effective) && effective is >= 1d and <= 500d;
        var boundsUsable = double.IsFinite(bounds.Height)
            && bounds.Height is >= 1d and <= 500d;
        // When all three values lie in [1, 500], the candidate whose log ratio to the box height
        // is closer to zero wins. Declared 1, D = 12 and height 10 give errors of 2.30 and 0.18,
        // so 12 is returned. The effective size must win by more than 0.0001.
        if (declaredUsable && effectiveUsable && boundsUsable)
        {
            var declaredError = Math.Abs(Math.Log(declared / bounds.Height));
            var effectiveError = Math.Abs(Math.Log(effective / bounds.Height));
            return effectiveError + 0.0001d < declaredError ? effective : declared;
        }
        // Otherwise the first usable value wins, in this order, with the default style size as the
        // last resort.
        if (declaredUsable)
            return declared;
        if (effectiveUsable)
            return effective;
        if (boundsUsable)
            return bounds.Height;
        return PdfEditorTextStyle.Default.FontSizePoints;
    }

    public static PdfEditorRect GetCohesiveSelectionBounds(PdfEditorTextObject item)
    {
        ArgumentNullException.ThrowIfNull(item);
        var fontSize = EffectiveFontSize(item.Style, item.Bounds);
        var horizontalPadding = Math.Clamp(fontSize * 0.08d, 0.5d, 1.5d);
        // A 12-point font gets 0.96 of horizontal and 0.36 of vertical padding; the clamps bound
        // it for very small or large sizes.
        var verticalPadding = Math.Clamp(fontSize * 0.03d, 0.25d, 0.75d);
        var left = item.Bounds.X - horizontalPadding;
        var right = item.Bounds.Right + horizontalPadding;
        var bottom = item.Bounds.Y - verticalPadding;
        var top = item.Bounds.Top + verticalPadding;
        // This applies only without rotation or shear. With fontSize 12 and baseline F = 700, the
        // box spans at least from 696.64 to 710.08.
        if (item.Style.Matrix is { } transform
            && Math.Abs(transform.B) <= 0.0001d
            && Math.Abs(transform.C) <= 0.0001d
            && double.IsFinite(transform.F))
        {
            // Native word bounds are ink boxes. Extend them around the glyph
            // baseline so that descenders and full ascenders stay inside.
            bottom = Math.Min(bottom, transform.F - fontSize * 0.28d);
            top = Math.Max(top, transform.F + fontSize * 0.84d);
        }
        return new PdfEditorRect(left, bottom, right - left, top - bottom);
    }

    /// <summary>
    /// Rejects objects that are not editable, not native, lack a locator, already span several
    /// fragments, or whose matrix is rotated or sheared. The text must then hold exactly one
    /// visible element: " a " yields "a" with both flags set, while "ab", "a b" and all-whitespace
    /// text yield false.
    /// </summary>
    private static bool TryGetFragmentText(PdfEditorTextObject item, out FragmentText fragment)
    {
        fragment = default;
        if (!item.IsSafelyEditable
            || item.Source != PdfEditorTextSource.Native
            || item.Locator is null
            || (item.FragmentLocators is { Count: > 1 })
            || item.Style.Matrix is not { } matrix
            || Math.Abs(matrix.B) > 0.0001d
            || Math.Abs(matrix.C) > 0.0001d)
        {
            return false;
        }

        var enumerator = StringInfo.GetTextElementEnumerator(item.Text);
        string? core = null;
        bool hasLeadingWhitespace = false;
        bool hasTrailingWhitespace = false;
        bool encounteredCore = false;
        while (enumerator.MoveNext())
        {
            var element = enumerator.GetTextElement();
            if (IsWhitespaceElement(element))
            {
                if (encounteredCore)
                    hasTrailingWhitespace = true;
                else
                    hasLeadingWhitespace = true;
                continue;
            }
            // A second visible element, or one that comes after trailing whitespace, means the
            // object is more than one character.
            if (core is not null || hasTrailingWhitespace)
                return false;
            core = element;
            encounteredCore = true;
        }
        if (core is null)
            return false;

        fragment = new FragmentText(core, hasLeadingWhitespace, hasTrailingWhitespace);
        return true;
    }

    /// <summary>
    /// Callers pass only objects that passed TryGetFragmentText, so the null-forgiving locators and
    /// matrices hold. Joining needs consecutive object indexes, the same font family compared
    /// ordinally, the same ARGB, and A and D scales within 5%.
    /// </summary>
    private static bool CanJoin(PdfEditorTextObject previous, PdfEditorTextObject next)
    {
        var previousLocator = previous.Locator!;
        var nextLocator = next.Locator!;
        var previousMatrix = previous.Style.Matrix!.Value;
        var nextMatrix = next.Style.Matrix!.Value;
        if (nextLocator.ObjectIndex != previousLocator.ObjectIndex + 1
            || !string.Equals(
                previous.Style.FontFamily,
                next.Style.FontFamily,
                StringComparison.Ordinal)
            || previous.Style.Argb != next.Style.Argb
            || !NearlySameScale(previousMatrix.A, nextMatrix.A)
            || !NearlySameScale(previousMatrix.D, nextMatrix.D))
        {
            return false;
        }

        // With D = 10, the baselines may differ by up to 1.0, and the gap may range from -0.5
        // (overlap) to 1.8.
        var fontScale = Math.Max(
            1d,
            Math.Max(Math.Abs(previousMatrix.D), Math.Abs(nextMatrix.D)));
        if (Math.Abs(previousMatrix.F - nextMatrix.F)
            > fontScale * BaselineToleranceRatio)
        {
            return false;
        }

        // The gap runs from the right edge of the previous box to the left edge of the next; a
        // negative value means they overlap.
        var gap = next.Bounds.X - previous.Bounds.Right;
        return gap >= -fontScale * MatrixScaleToleranceRatio
            && gap <= fontScale * GapToleranceRatio;
    }

    private static bool NearlySameScale(double first, double second)
    {
        // The floor of 1 makes small values compare in absolute terms. 10 and 10.4 match (0.4 ≤
        // 0.5), but 10 and 10.6 do not.
        var scale = Math.Max(1d, Math.Max(Math.Abs(first), Math.Abs(second)));
        return Math.Abs(first - second) <= scale * MatrixScaleToleranceRatio;
    }

    private static void FlushWord(
        List<PdfEditorTextObject> fragments,
        ICollection<PdfEditorTextObject> result)
    {
        if (fragments.Count == 0)
            return;
        // A single fragment is emitted as it is, keeping its own text and bounds.
        if (fragments.Count == 1)
        {
            result.Add(fragments[0]);
            fragments.Clear();
            return;
        }

        var locators = fragments.Select(static item => item.Locator!).ToArray();
        // The text joins each fragment's visible character and drops its whitespace. The merged
        // object copies the first fragment's style and locator, clears its refusal reason, and
        // lists every locator in order.
        var text = string.Concat(fragments.Select(static item =>
            TryGetFragmentText(item, out var itemText) ? itemText.Visible : item.Text));
        var left = fragments.Min(static item => item.Bounds.X);
        var bottom = fragments.Min(static item => item.Bounds.Y);
        var right = fragments.Max(static item => item.Bounds.Right);
        var top = fragments.Max(static item => item.Bounds.Top);
        var first = fragments[0];
        result.Add(first with
        {
            Text = text,
            Bounds = new PdfEditorRect(left, bottom, right - left, top - bottom),
            FragmentLocators = locators,
            EditRefusalReason = null
        });
        // Clearing the list lets the caller keep reusing it for the next word.
        fragments.Clear();
    }

    /// <summary>
    /// An empty string also counts as whitespace, because All is true on an empty sequence.
    /// </summary>
    private static bool IsWhitespaceElement(string value)
        => value.All(char.IsWhiteSpace);

    private readonly record struct FragmentText(
        string Visible,
        bool HasLeadingWhitespace,
        bool HasTrailingWhitespace);
}
