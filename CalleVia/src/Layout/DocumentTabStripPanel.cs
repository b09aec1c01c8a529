/*
 * Lays out a document tab strip in one row from the panel's children: the first child holds the
 * tabs, the second is a button placed right after them, and any further children are measured at
 * zero and arranged into an empty rect. The button is measured first at its natural width. The
 * tabs then get whatever width is left after the button and ReservedCaptionWidth are taken away.
 * Arrange repeats the same width split through GetAvailableTabsWidth, so both passes agree on
 * where the tabs end.
 */
using System.Windows;
using System.Windows.Controls;

namespace CalleVia.Layout;

public sealed class DocumentTabStripPanel : Panel
{
    /// <summary>
    /// The validation callback rejects NaN, infinities and negative widths, and any accepted change
    /// triggers a new measure pass.
    /// </summary>
    public static readonly DependencyProperty ReservedCaptionWidthProperty =
        DependencyProperty.Register(nameof(ReservedCaptionWidth), typeof(double), typeof(DocumentTabStripPanel),
            new FrameworkPropertyMetadata(0d, FrameworkPropertyMetadataOptions.AffectsMeasure),
            value => value is double width && double.IsFinite(width) && width >= 0d);

    public double ReservedCaptionWidth
    {
        get => (double)GetValue(ReservedCaptionWidthProperty);
        set => SetValue(ReservedCaptionWidthProperty, value);
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        UIElement? tabs = InternalChildren.Count > 0 ? InternalChildren[0] : null;
        UIElement? add = InternalChildren.Count > 1 ? InternalChildren[1] : null;
        double height = double.IsFinite(availableSize.Height) ? availableSize.Height : double.PositiveInfinity;
        // The button is measured with unlimited width so that its natural width is known before
        // the tabs' share is worked out.
        add?.Measure(new Size(double.PositiveInfinity, height));
        double addWidth = add?.DesiredSize.Width ?? 0;
        double availableWidth = double.IsFinite(availableSize.Width)
            ? GetAvailableTabsWidth(availableSize.Width, addWidth)
            : double.PositiveInfinity;
        tabs?.Measure(new Size(availableWidth, height));
        // The tabs' desired width is clamped so that an oversized tabs child cannot push the
        // button or the caption area outside the panel.
        double tabsWidth = Math.Min(tabs?.DesiredSize.Width ?? 0, availableWidth);
        for (int index = 2; index < InternalChildren.Count; index++)
            InternalChildren[index].Measure(new Size(0, 0));
        // Example: for an available width of 800, a button of 40 and a caption width of 120, the
        // tabs are offered 640; if they want 300, the panel asks for 300 + 40 + 120 = 460.
        double width = tabsWidth + addWidth + ReservedCaptionWidth;
        if (double.IsFinite(availableSize.Width))
            width = Math.Min(width, availableSize.Width);
        return new Size(width, Math.Max(tabs?.DesiredSize.Height ?? 0, add?.DesiredSize.Height ?? 0));
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        UIElement? tabs = InternalChildren.Count > 0 ? InternalChildren[0] : null;
        UIElement? add = InternalChildren.Count > 1 ? InternalChildren[1] : null;
        // The button's width is clamped to the final width, and the tabs then get at most what
        // remains after the button and the caption reserve.
        double addWidth = Math.Min(add?.DesiredSize.Width ?? 0, finalSize.Width);
        double tabsWidth = Math.Min(tabs?.DesiredSize.Width ?? 0,
            GetAvailableTabsWidth(finalSize.Width, addWidth));
        tabs?.Arrange(new Rect(0, 0, tabsWidth, finalSize.Height));
        // The button follows the tabs directly rather than sitting at the right edge, and any
        // space after it is left empty for the caption area.
        add?.Arrange(new Rect(tabsWidth, 0, addWidth, finalSize.Height));
        for (int index = 2; index < InternalChildren.Count; index++)
            InternalChildren[index].Arrange(Rect.Empty);
        return finalSize;
    }

    private double GetAvailableTabsWidth(double totalWidth, double addWidth)
    {
        // Example: with a total of 100, a button of 40 and a reserve of 120, beforeCaption is 60,
        // the inset is capped at 60 and the tabs get 0; both steps keep the result from going
        // negative.
        double beforeCaption = Math.Max(0, totalWidth - addWidth);
        double captionInset = Math.Min(ReservedCaptionWidth, beforeCaption);
        return Math.Max(0, beforeCaption - captionInset);
    }
}
