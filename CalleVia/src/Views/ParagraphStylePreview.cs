/*
 * Builds label previews for paragraph style menus, either Markdown-style or from a Word flow
 * document, and holds an attached cap on the menu popup's height. Levels range from 0 (body text)
 * to 6. Markdown previews size themselves from the typography constants scaled by the zoom. Word
 * previews copy the font settings a heading paragraph would have in the given document.
 * PopupHeight computes a height from the screen work area and the window.
 */
namespace CalleVia.Views
{
    using System;
    using Models;
    using Services;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Documents;
    using System.Windows.Interop;

    /// <summary>Theme-aware paragraph previews for attached style menus.</summary>
    public static class ParagraphStylePreview
    {
        /// <summary>
        /// The default of positive infinity means no cap until a value is set.
        /// </summary>
        public static readonly DependencyProperty PopupMaxHeightProperty =
            DependencyProperty.RegisterAttached(
                "PopupMaxHeight",
                typeof(double),
                typeof(ParagraphStylePreview),
                new FrameworkPropertyMetadata(double.PositiveInfinity));

        public static double GetPopupMaxHeight(DependencyObject element)
            => (double)element.GetValue(PopupMaxHeightProperty);

        public static void SetPopupMaxHeight(
            DependencyObject element,
            double value) => element.SetValue(PopupMaxHeightProperty, value);

        /// <summary>
        /// Level 0 gets the body size, normal weight and the body font. Levels 1–2 are bold and
        /// levels 3–6 semibold, using heading sizes. For example, level 3 at some zoom is
        /// HeadingFontSize(3) times TextZoom.ToScale(zoom), semibold, in the display font. The font
        /// family is a resource reference, so it follows theme changes.
        /// </summary>
        internal static AccessText Markdown(
            string label,
            int level,
            int zoomPercent)
        {
            ValidateLevel(level);
            var text = new AccessText { Text = label };
            text.FontSize = (level == 0
                ? DocumentTypography.BodyFontSize
                : DocumentTypography.HeadingFontSize(level)) *
                TextZoom.ToScale(zoomPercent);
            text.FontWeight = level == 0 ? FontWeights.Normal
                : level <= 2 ? FontWeights.Bold : FontWeights.SemiBold;
            text.FontStyle = FontStyles.Normal;
            text.IsHitTestVisible = false;
            text.SetResourceReference(
                AccessText.FontFamilyProperty,
                level == 0 ? "FontFamily.Body" : "FontFamily.Display");
            return text;
        }

        /// <summary>
        /// A throwaway FlowDocument copies the document's font settings so the paragraph inherits
        /// them. The paragraph is added before its heading level is set, so the values read back
        /// reflect heading styling on top of the document's defaults.
        /// </summary>
        internal static AccessText Word(
            string label,
            int level,
            FlowDocument document)
        {
            ValidateLevel(level);
            var source = new FlowDocument
            {
                FontFamily = document.FontFamily,
                FontSize = document.FontSize,
                FontWeight = document.FontWeight,
                FontStyle = document.FontStyle,
                FontStretch = document.FontStretch
            };
            var paragraph = new Paragraph();
            source.Blocks.Add(paragraph);
            WordDocumentService.SetFlowHeadingLevel(paragraph, level);
            return new AccessText
            {
                Text = label,
                FontFamily = paragraph.FontFamily,
                FontSize = paragraph.FontSize,
                FontWeight = paragraph.FontWeight,
                FontStyle = paragraph.FontStyle,
                FontStretch = paragraph.FontStretch,
                IsHitTestVisible = false
            };
        }

        /// <summary>
        /// Takes the smaller of the work area and window heights, using the work area when the
        /// window height is not positive, then subtracts 120 with a floor of 120. For example, work
        /// area 1040 and window 800 give 680; window 0 gives 920; work area 200 and window 150 give
        /// 120.
        /// </summary>
        internal static double PopupHeight(
            double workAreaHeight,
            double windowHeight)
            => Math.Max(120, Math.Min(
                workAreaHeight,
                windowHeight > 0 ? windowHeight : workAreaHeight) - 120);

        /// <summary>
        /// Valid levels are 0 through 6 inclusive.
        /// </summary>
        private static void ValidateLevel(int level)
        {
            if (level is < 0 or > 6)
            {
                throw new ArgumentOutOfRangeException(nameof(level));
            }
        }
    }
}
