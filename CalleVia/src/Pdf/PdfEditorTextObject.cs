/*
 * Immutable records that describe page text for a PDF editor. A text object carries its bounds,
 * style, source and edit flags, plus optional locators and a width limit. Glyph, word and run
 * records each hold a Start and Length span with their own text and geometry, and words hold their
 * glyphs.
 */
using System;
using System.Collections.Generic;

namespace CalleVia.Pdf
{
    public sealed record PdfEditorTextObject(
        Guid Id,
        int PageIndex,
        string Text,
        PdfEditorRect Bounds,
        PdfEditorTextStyle Style,
        PdfEditorTextSource Source,
        bool IsSafelyEditable,
        PdfEditorObjectLocator? Locator = null,
        bool CanOverlayEdit = false,
        IReadOnlyList<PdfEditorObjectLocator>? FragmentLocators = null,
        string? EditRefusalReason = null,
        double? MaximumWidthPoints = null)
    {
        /// <summary>
        /// True only for native text whose FragmentLocators has two or more entries. A null list or
        /// a single locator gives false, as does any non-native source.
        /// </summary>
        public bool IsNativeFragmentGroup => Source == PdfEditorTextSource.Native &&
                                             FragmentLocators is { Count: > 1 };
    }

    public sealed record PdfEditorTextGlyph(
        int Start,
        int Length,
        string Text,
        PdfEditorRect Bounds,
        PdfEditorPoint BaselineOrigin,
        bool IsGeneratedSeparator = false,
        int SourceSpanIndex = -1);

    public sealed record PdfEditorTextWord(
        int Start,
        int Length,
        string Text,
        PdfEditorRect Bounds,
        IReadOnlyList<PdfEditorTextGlyph> Glyphs);

    public sealed record PdfEditorTextRun(
        int Start,
        int Length,
        string Text,
        PdfEditorPoint Origin,
        PdfEditorRect Bounds,
        double HorizontalScale,
        double MaximumWidthPoints);
}
