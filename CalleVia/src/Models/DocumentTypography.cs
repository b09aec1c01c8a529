namespace CalleVia.Models;

/// <summary>
/// Shared document-surface typography ratios aligned with the effective WebView2 profile.
/// </summary>
public static class DocumentTypography
{
    /// <summary>The effective WebView2 document body size in CSS pixels.</summary>
    public const double BodyFontSize = 16d;

    /// <summary>The effective document body line-height ratio.</summary>
    public const double BodyLineHeightRatio = 1.6d;

    /// <summary>The effective WebView2 body line box in CSS pixels.</summary>
    public const double BodyLineHeight = BodyFontSize * BodyLineHeightRatio;

    /// <summary>The effective WebView2 code font size in CSS pixels.</summary>
    public const double CodeFontSize = 16d;

    /// <summary>The effective WebView2 code line box in CSS pixels.</summary>
    public const double CodeLineHeight = CodeFontSize * BodyLineHeightRatio;

    /// <summary>Presentation mode intentionally renders code at 90 percent of the editable scale.</summary>
    public const double PresentedCodeFontScale = 0.9d;

    /// <summary>The effective presented Markdown and Word code font size in CSS pixels.</summary>
    public const double PresentedCodeFontSize = CodeFontSize * PresentedCodeFontScale;

    /// <summary>The effective presented code line box in CSS pixels.</summary>
    public const double PresentedCodeLineHeight = PresentedCodeFontSize * BodyLineHeightRatio;

    /// <summary>The document-surface heading line-height ratio.</summary>
    public const double HeadingLineHeightRatio = 1.25d;

    /// <summary>Markdown thematic-break margins used by the WebView2 stylesheet.</summary>
    public const double ThematicBreakSpacing = BodyFontSize;

    /// <summary>The visible thematic-break border height in CSS pixels.</summary>
    public const double ThematicBreakThickness = 2d;

    /// <summary>Returns the effective heading font size for a level in the range 1–6.</summary>
    public static double HeadingFontSize(int level) => level switch
    {
        1 => 34.46153846153846d,
        2 => 29.53846153846154d,
        3 => 24.615384615384617d,
        4 => 21.53846153846154d,
        5 => 18.46153846153846d,
        _ => 17.23076923076923d
    };

    /// <summary>Returns the effective heading line box for a level in the range 1–6.</summary>
    public static double HeadingLineHeight(int level) => HeadingFontSize(level) * HeadingLineHeightRatio;
}
