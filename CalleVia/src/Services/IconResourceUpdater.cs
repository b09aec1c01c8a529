/*
 * Replaces one merged ResourceDictionary inside an owner's MergedDictionaries with another at the
 * same index, after checking the replacement's icon opacity values. If any check fails, an
 * exception is thrown before the owner is modified.
 */
using System.Windows;

namespace CalleVia.Services;

/// <summary>
/// Replaces a merged icon palette dictionary. The replacement is fully
/// validated before it is merged into the resource owner.
/// </summary>
internal static class IconResourceUpdater
{
    /// <summary>
    /// Replaces an exact merged dictionary at its current position.
    /// The candidate is validated before it is merged.
    /// </summary>
    public static void Apply(
        ResourceDictionary owner,
        ResourceDictionary current,
        ResourceDictionary replacement)
    {
        ArgumentNullException.ThrowIfNull(owner);
        ArgumentNullException.ThrowIfNull(current);
        ArgumentNullException.ThrowIfNull(replacement);

        // Keeping the existing index preserves the dictionary's lookup precedence, because later
        // merged dictionaries override earlier ones in WPF.
        int index = owner.MergedDictionaries.IndexOf(current);
        if (index < 0)
        {
            throw new InvalidOperationException(
                "The active icon source dictionary is not merged into the supplied resource owner.");
        }

        // Validation throws before the assignment, so a rejected palette is never merged.
        ValidateLayerResources(replacement);
        owner.MergedDictionaries[index] = replacement;
    }

    private static void ValidateLayerResources(ResourceDictionary dictionary)
    {
        // Every key must hold a double; a missing key reads as null and fails. Command colour and
        // monochrome must be exactly 1 and 0 in either order, and the disabled value must lie in
        // [0, 1]. The three accessory values must sum exactly to 1 in floating point; for example,
        // 0.5 + 0.25 + 0.25 passes.
        if (dictionary["Opacity.CommandIcon.Color"] is not double
                commandColor ||
            dictionary["Opacity.CommandIcon.Monochrome"]
                is not double commandMono ||
            dictionary["Opacity.CommandIcon.Disabled"]
                is not double commandDisabled ||
            dictionary["Opacity.AccessoryIcon.Legacy"]
                is not double accessoryLegacy ||
            dictionary["Opacity.AccessoryIcon.DarkJewel"]
                is not double accessoryJewel ||
            dictionary["Opacity.AccessoryIcon.Monochrome"]
                is not double accessoryMono ||
            (commandColor, commandMono) is not ((1d, 0d) or (0d, 1d)) ||
            commandDisabled is < 0d or > 1d ||
            accessoryLegacy + accessoryJewel + accessoryMono != 1d)
        {
            throw new InvalidOperationException(
                $"Icon source palette '{dictionary.Source}' must expose complementary command " +
                "and accessory layers plus a bounded disabled opacity.");
        }
    }
}
