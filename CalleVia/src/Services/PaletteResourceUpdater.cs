/*
 * Switches a WPF theme to a new palette of primitive tokens and recolors the shared semantic
 * brushes in place to match it. Apply checks that neither palette holds any Brush values. It then
 * swaps the new palette into the slot the old one held among the owner's merged dictionaries. Next
 * it finds the brush dictionary by its contents and copies each mapped color, the overlay opacity
 * and the gradient stops from the new palette into the existing brush objects. Because the brush
 * instances are kept and only their values change, anything already holding those brushes picks up
 * the new palette.
 */
namespace CalleVia.Services
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Windows;
    using System.Windows.Media;

    /// <summary>
    /// Refreshes stable semantic brushes from the active primitive token palette.
    /// </summary>
    internal static class PaletteResourceUpdater
    {
        /// <summary>
        /// Each role names a brush and two palette tokens. For example, "Ribbon" reads
        /// RibbonGradientBrush, Color.RibbonGradientStart and Color.RibbonGradientEnd. Each such
        /// brush needs at least two gradient stops.
        /// </summary>
        private static readonly string[] GradientRoles =
        [
            "Ribbon",
            "Navigation",
            "Sidebar",
            "DocumentHeader",
            "Document"
        ];

        /// <summary>
        /// Maps each semantic brush key to the palette color token it takes. Tokens may be shared:
        /// WindowBackdropBrush and WindowOuterBrush both read Color.WindowOuter. Every key here
        /// must exist in the brush dictionary as an unfrozen SolidColorBrush.
        /// </summary>
        private static readonly IReadOnlyDictionary<string, string> BrushColorResources =
            new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["WindowOuterBrush"] = "Color.WindowOuter",
                ["WindowInnerBrush"] = "Color.WindowInner",
                ["TitleBarBrush"] = "Color.TitleBar",
                ["ToolbarBrush"] = "Color.Toolbar",
                ["SidebarBrush"] = "Color.Sidebar",
                ["EditorBrush"] = "Color.Editor",
                ["PreviewBrush"] = "Color.Preview",
                ["SurfaceBrush"] = "Color.Surface0",
                ["SurfaceBrushAlt"] = "Color.Surface1",
                ["SurfaceBrushElevated"] = "Color.Surface2",
                ["SurfaceBrushStrong"] = "Color.Surface3",
                ["BorderBrush"] = "Color.BorderSoft",
                ["BorderStrongBrush"] = "Color.BorderStrong",
                ["MenuDividerBrush"] = "Color.MenuDivider",
                ["SplitterHoverBrush"] = "Color.SplitterHover",
                ["AccentBrush"] = "Color.Accent",
                ["AccentBrightBrush"] = "Color.AccentBright",
                ["AccentHoverBrush"] = "Color.AccentHover",
                ["AccentPressedBrush"] = "Color.AccentPressed",
                ["AccentSoftBrush"] = "Color.AccentSoft",
                ["AccentMutedBrush"] = "Color.AccentMuted",
                ["AccentForegroundBrush"] = "Color.AccentForeground",
                ["TextPrimaryBrush"] = "Color.TextPrimary",
                ["TextSecondaryBrush"] = "Color.TextSecondary",
                ["TextMutedBrush"] = "Color.TextMuted",
                ["ScrollBarThumbBrush"] = "Color.ScrollBarThumb",
                ["ScrollBarThumbHoverBrush"] = "Color.ScrollBarThumbHover",
                ["OutlineScrollBarThumbBrush"] = "Color.OutlineScrollBarThumb",
                ["OutlineScrollBarThumbHoverBrush"] = "Color.OutlineScrollBarThumbHover",
                ["TextStrongBrush"] = "Color.TextStrong",
                ["CodeSurfaceBrush"] = "Color.CodeSurface",
                ["CodeBorderBrush"] = "Color.CodeBorder",
                ["CodeForegroundBrush"] = "Color.CodeForeground",
                ["SyntaxKeywordBrush"] = "Color.SyntaxKeyword",
                ["SyntaxTypeBrush"] = "Color.SyntaxType",
                ["SyntaxStringBrush"] = "Color.SyntaxString",
                ["SyntaxNumberBrush"] = "Color.SyntaxNumber",
                ["SyntaxCommentBrush"] = "Color.SyntaxComment",
                ["SyntaxFunctionBrush"] = "Color.SyntaxFunction",
                ["SyntaxOperatorBrush"] = "Color.SyntaxOperator",
                ["SyntaxPropertyBrush"] = "Color.SyntaxProperty",
                ["SyntaxImportKeywordBrush"] = "Color.SyntaxImportKeyword",
                ["SyntaxDecoratorBrush"] = "Color.SyntaxDecorator",
                ["SyntaxFunctionDefinitionBrush"] = "Color.SyntaxFunctionDefinition",
                ["SyntaxParameterBrush"] = "Color.SyntaxParameter",
                ["SyntaxSelfParameterBrush"] = "Color.SyntaxSelfParameter",
                ["SyntaxKeywordArgumentBrush"] = "Color.SyntaxKeywordArgument",
                ["SyntaxDocCommentBrush"] = "Color.SyntaxDocComment",
                ["SyntaxOwnershipKeywordBrush"] = "Color.SyntaxOwnershipKeyword",
                ["SyntaxStorageKeywordBrush"] = "Color.SyntaxStorageKeyword",
                ["SyntaxTechKeywordBrush"] = "Color.SyntaxTechKeyword",
                ["SelectionBrush"] = "Color.Selection",
                ["SelectionForegroundBrush"] = "Color.SelectionForeground",
                ["TextSelectionBrush"] = "Color.TextSelection",
                ["TextSelectionForegroundBrush"] = "Color.TextSelectionForeground",
                ["HoverBrush"] = "Color.Hover",
                ["PressedBrush"] = "Color.Pressed",
                ["OverlayBrush"] = "Color.Overlay",
                ["SuccessBrush"] = "Color.Success",
                ["WarningBrush"] = "Color.Warning",
                ["DangerBrush"] = "Color.Danger",
                ["DangerHoverBrush"] = "Color.DangerHover",
                ["DangerPressedBrush"] = "Color.DangerPressed",
                ["DangerForegroundBrush"] = "Color.DangerForeground",
                ["WindowBackdropBrush"] = "Color.WindowOuter"
            };

        /// <summary>
        /// Both palettes are validated before anything changes, so a palette holding a brush leaves
        /// the owner untouched. Errors found after the swap leave the replacement merged, with
        /// brushes updated only up to the failing key.
        /// </summary>
        public static void Apply(
            ResourceDictionary owner,
            ResourceDictionary current,
            ResourceDictionary replacement)
        {
            ArgumentNullException.ThrowIfNull(owner);
            ArgumentNullException.ThrowIfNull(current);
            ArgumentNullException.ThrowIfNull(replacement);
            EnsurePrimitivePalette(current);
            EnsurePrimitivePalette(replacement);

            // The active palette must be one of the owner's merged dictionaries, because the
            // replacement takes over its exact position.
            int index = owner.MergedDictionaries.IndexOf(current);
            if (index < 0)
            {
                throw new InvalidOperationException(
                    "The active palette is not merged into the supplied resource owner.");
            }

            // Replacing at the same index keeps the merge order, so lookup precedence among the
            // dictionaries does not change.
            owner.MergedDictionaries[index] = replacement;
            // The brush dictionary is recognised by its shape rather than by a reference: the
            // first merged dictionary with a SolidColorBrush under EditorBrush and a
            // TextPrimaryBrush key. The replacement can never match, because it was checked to
            // contain no brushes.
            var brushes = owner.MergedDictionaries.FirstOrDefault(dictionary =>
                dictionary.Contains("EditorBrush") &&
                dictionary["EditorBrush"] is SolidColorBrush &&
                dictionary.Contains("TextPrimaryBrush"))
                ?? throw new InvalidOperationException(
                    "The stable semantic brush dictionary is missing.");

            foreach ((string brushKey, string paletteKey) in BrushColorResources)
            {
                var brush = (SolidColorBrush)brushes[brushKey];
                // The brushes are changed in place, and a frozen Freezable rejects changes, so
                // this is reported clearly instead of failing later in SetCurrentValue.
                if (brush.IsFrozen)
                {
                    throw new InvalidOperationException(
                        $"Theme brush '{brushKey}' is frozen and cannot refresh its resource reference.");
                }

                // The pattern rejects both a missing token (the lookup yields null) and a token
                // whose value is not a Color.
                if (replacement[paletteKey] is not Color color)
                {
                    throw new InvalidOperationException(
                        $"Theme palette '{replacement.Source}' is missing color token '{paletteKey}'.");
                }

                // SetCurrentValue changes the effective color without clearing any binding or
                // resource reference set on the property.
                brush.SetCurrentValue(SolidColorBrush.ColorProperty, color);
            }

            // Unlike the color loop, this cast and the gradient casts below are not checked first.
            // A missing or wrongly typed token throws from the cast itself.
            var overlay = (SolidColorBrush)brushes["OverlayBrush"];
            overlay.SetCurrentValue(
                Brush.OpacityProperty,
                (double)replacement["Opacity.Overlay"]);

            // Stop 0 takes the role's start color and stop 1 its end color.
            foreach (string role in GradientRoles)
            {
                var gradient = (LinearGradientBrush)brushes[role + "GradientBrush"];
                gradient.GradientStops[0].SetCurrentValue(
                    GradientStop.ColorProperty,
                    (Color)replacement["Color." + role + "GradientStart"]);
                gradient.GradientStops[1].SetCurrentValue(
                    GradientStop.ColorProperty,
                    (Color)replacement["Color." + role + "GradientEnd"]);
            }

            // DocumentGradientBrush is also among GradientRoles. Here its first stop additionally
            // takes its offset from the palette.
            var documentGradient = (LinearGradientBrush)brushes["DocumentGradientBrush"];
            documentGradient.GradientStops[0].SetCurrentValue(
                GradientStop.OffsetProperty,
                (double)replacement["DocumentGradientStartOffset"]);
        }

        /// <summary>
        /// Throws on the first value that is a Brush, in key order. An empty palette passes.
        /// </summary>
        private static void EnsurePrimitivePalette(ResourceDictionary palette)
        {
            object? brushKey = palette.Keys.Cast<object>()
                .FirstOrDefault(key => palette[key] is Brush);
            if (brushKey is not null)
            {
                throw new InvalidOperationException(
                    $"Theme palette '{palette.Source}' contains brush resource '{brushKey}'. " +
                    "Theme palettes must contain primitive tokens only.");
            }
        }
    }
}
