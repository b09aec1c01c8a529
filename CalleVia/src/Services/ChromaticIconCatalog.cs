/*
 * Picks a native pixel size for the command icons and loads the matching PNG frames into a
 * resource dictionary, never scaling an image. SelectPixelSize scales the logical size on both
 * axes, takes the smaller result as the slot, and returns the largest supported tier that fits.
 * ApplyPixelSize takes a tier from that list and a Light or Dark palette. It replaces each
 * resource named in ResourceSlugs with a frozen bitmap from the application package, after
 * checking that the bitmap decoded at exactly the tier size. Callers pass the tier from
 * SelectPixelSize to ApplyPixelSize.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media.Imaging;

namespace CalleVia.Services;

internal static class ChromaticIconCatalog
{
    /// <summary>
    /// This overload assumes a 20-DIP icon at the same scale on both axes.
    /// </summary>
    public static int SelectPixelSize(double dpiScale) =>
        SelectPixelSize(dpiScale, dpiScale, 20);

    public static int SelectPixelSize(double dpiScale, double logicalDipSize) =>
        SelectPixelSize(dpiScale, dpiScale, logicalDipSize);

    public static int SelectPixelSize(double dpiScaleX, double dpiScaleY, double logicalDipSize)
    {
        ValidateScale(dpiScaleX, nameof(dpiScaleX));
        ValidateScale(dpiScaleY, nameof(dpiScaleY));
        if (!double.IsFinite(logicalDipSize) || logicalDipSize <= 0)
            throw new ArgumentOutOfRangeException(nameof(logicalDipSize));
        // Example: scales 1.25 × 1.5 at 20 DIP give slots of 25 and 30, so the limit is 25 and the
        // tier is 25. A scale of 1.125 gives 22.5, which rounds away from zero to 23, and the tier
        // is 20.
        var widthFittingLimit = Math.Max(
            1,
            (int)Math.Round(dpiScaleX * logicalDipSize, MidpointRounding.AwayFromZero)
        );
        var heightFittingLimit = Math.Max(
            1,
            (int)Math.Round(dpiScaleY * logicalDipSize, MidpointRounding.AwayFromZero)
        );
        var fittingLimit = Math.Min(widthFittingLimit, heightFittingLimit);
        // A slot under 16 pixels throws instead of choosing a smaller image. For example, a scale
        // of 0.75 at 20 DIP gives 15.
        if (fittingLimit < PixelSizeValues[0])
            throw new InvalidOperationException(
                $"A {logicalDipSize:0.###}-DIP command icon at {dpiScaleX:P1} × {dpiScaleY:P1} "
                    + $"has only a {widthFittingLimit}x{heightFittingLimit} pixel slot, smaller than "
                    + $"the smallest native command tier ({PixelSizeValues[0]}px). Resizing is forbidden."
            );
        // This depends on PixelSizeValues being in ascending order. After the check above, 16
        // always fits, so the default of 0 is never returned. Any slot above 160 gets 160.
        return PixelSizeValues.LastOrDefault(size => size <= fittingLimit);
    }

    public static void ApplyPixelSize(
        ResourceDictionary dictionary,
        string paletteName,
        int pixelSize
    )
    {
        ArgumentNullException.ThrowIfNull(dictionary);
        ArgumentException.ThrowIfNullOrWhiteSpace(paletteName);
        // The size must be exactly one of the tiers, such as a value SelectPixelSize returned.
        if (!PixelSizeValues.Contains(pixelSize))
            throw new ArgumentOutOfRangeException(nameof(pixelSize));
        // The palette name becomes a folder segment in the asset path, and any name other than
        // Light or Dark throws.
        var palette = paletteName switch
        {
            "Light" => "Light",
            "Dark" => "Dark",
            _ => throw new ArgumentOutOfRangeException(
                nameof(paletteName),
                paletteName,
                "Chromatic command artwork is available only for Light and Dark palettes."
            ),
        };
        // Every key must already exist in the dictionary. The first missing key throws, and
        // entries replaced earlier in the loop stay replaced.
        foreach (var (resourceName, slug) in ResourceSlugs)
        {
            var key = "CalleVia.IconSource." + resourceName;
            if (!dictionary.Contains(key))
                throw new InvalidOperationException(
                    $"The {palette} icon dictionary is missing required command resource '{key}'."
                );
            var source = new BitmapImage();
            source.BeginInit();
            // OnLoad decodes the whole image during EndInit, so PixelWidth and PixelHeight are
            // known for the check below.
            source.CacheOption = BitmapCacheOption.OnLoad;
            source.UriSource = new Uri(
                $"pack://application:,,,/CalleVia;component/Assets/Icons/ChromaticGradient/{palette}/{pixelSize}/{slug}.png",
                UriKind.Absolute
            );
            source.EndInit();
            if (source.PixelWidth != pixelSize || source.PixelHeight != pixelSize)
                throw new InvalidOperationException(
                    $"Command resource '{source.UriSource}' decoded as {source.PixelWidth}x{source.PixelHeight}; "
                        + $"the native {pixelSize}x{pixelSize} frame is required and resizing is forbidden."
                );
            // Freezing makes the bitmap immutable, which lets it be shared across threads.
            source.Freeze();
            dictionary[key] = source;
        }
    }

    private static void ValidateScale(double value, string parameterName)
    {
        if (!double.IsFinite(value) || value <= 0)
            throw new ArgumentOutOfRangeException(parameterName);
    }

    /// <summary>
    /// The tiers must stay in ascending order, because SelectPixelSize takes the last one that
    /// fits.
    /// </summary>
    private static readonly int[] PixelSizeValues =
    [
        16,
        20,
        24,
        25,
        30,
        32,
        35,
        36,
        40,
        42,
        45,
        48,
        50,
        54,
        56,
        60,
        64,
        70,
        72,
        80,
        84,
        90,
        96,
        100,
        108,
        112,
        120,
        128,
        144,
        160
    ];

    /// <summary>
    /// A read-only view over the same array, so it always lists the tiers ApplyPixelSize accepts.
    /// </summary>
    public static IReadOnlyList<int> SupportedPixelSizes { get; } =
        Array.AsReadOnly(PixelSizeValues);

    /// <summary>
    /// Maps each resource-key suffix to the PNG file name under the palette and size folders.
    /// </summary>
    public static IReadOnlyDictionary<string, string> ResourceSlugs { get; } =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["Add"] = "add-tab",
            ["Bold"] = "bold",
            ["Code"] = "inline-code",
            ["Expand"] = "fullscreen",
            ["Export"] = "export",
            ["Files"] = "files",
            ["Find"] = "search",
            ["Focus"] = "focus",
            ["FolderAdd"] = "folder-add",
            ["Italic"] = "italic",
            ["Link"] = "link",
            ["Menu"] = "menu",
            ["More"] = "more",
            ["New"] = "new-document",
            ["OpenFile"] = "open-file",
            ["OpenFolder"] = "open-folder",
            ["Outline"] = "outline",
            ["PaneClose"] = "pane-close",
            ["Print"] = "print",
            ["Read"] = "read",
            ["Redo"] = "redo",
            ["Replace"] = "replace",
            ["Save"] = "save",
            ["SaveAs"] = "save-as",
            ["Settings"] = "settings",
            ["Sidebar"] = "sidebar",
            ["Source"] = "source",
            ["Split"] = "split",
            ["TabClose"] = "tab-close",
            ["Theme"] = "theme",
            ["Undo"] = "undo",
            ["Visual"] = "visual",
            ["ZoomIn"] = "zoom-in",
            ["ZoomOut"] = "zoom-out",
            ["ZoomReset"] = "reset-zoom"
        }.AsReadOnly();
}
