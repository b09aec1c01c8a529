/*
 * Handles input for the main window's title-bar menu, side lists, command palette and modal
 * overlays. A static helper climbs from an input source through visual, content and logical
 * parents to decide whether a top-level menu item should take over while another top-level submenu
 * is open. Three resolvers combine an activation key with the current selection to yield a file
 * path or outline item. Palette handlers move the selection, run the chosen command through
 * ExecuteGuardedAsync, or close the palette. Dialog buttons complete pending completion fields so
 * that awaiting code receives the user's choice.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using CalleVia.Models;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;

namespace CalleVia;

public partial class MainWindow : Window
{
    /// <summary>
    /// The first MenuItem met on the way up decides the result. It is returned only if it is
    /// enabled, has children, is held directly by titleBarMenu, and isSubmenuOpen reports some
    /// top-level item open. Otherwise the result is null and no later ancestor is tried.
    /// </summary>
    internal static MenuItem? FindOpenMenuSwitchTarget(
        Menu titleBarMenu,
        DependencyObject source,
        Func<MenuItem, bool> isSubmenuOpen)
    {
        ArgumentNullException.ThrowIfNull(titleBarMenu);
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(isSubmenuOpen);

        DependencyObject? current = source;
        while (current is not null)
        {
            if (current is MenuItem menuItem)
            {
                return menuItem.IsEnabled
                    && menuItem.HasItems
                    && ItemsControl.ItemsControlFromItemContainer(menuItem) == titleBarMenu
                    && titleBarMenu.Items.OfType<MenuItem>().Any(isSubmenuOpen)
                        ? menuItem
                        : null;
            }

            // Reaching the menu itself or a Popup before any MenuItem ends the search, so the walk
            // never climbs past these boundaries.
            if (ReferenceEquals(current, titleBarMenu) || current is Popup)
                return null;

            current = GetMenuAncestor(current);
        }

        return null;
    }

    /// <summary>
    /// Only a WorkspaceNode that is not a directory qualifies. On failure, path is set to an empty
    /// string and the result is false.
    /// </summary>
    internal static bool TryResolveWorkspaceActivation(Key key, object? selection, out string path)
    {
        if (IsActivationKey(key) && selection is WorkspaceNode { IsDirectory: false } node)
        {
            path = node.FullPath;
            return true;
        }

        path = string.Empty;
        return false;
    }

    /// <summary>
    /// Any string selection is passed through unchanged, including an empty one.
    /// </summary>
    internal static bool TryResolveRecentActivation(Key key, object? selection, out string path)
    {
        if (IsActivationKey(key) && selection is string text)
        {
            path = text;
            return true;
        }

        path = string.Empty;
        return false;
    }

    /// <summary>
    /// On failure, item is null, so callers should check the return value before using it.
    /// </summary>
    internal static bool TryResolveOutlineActivation(Key key, object? selection, out DocumentOutlineItem? item)
    {
        if (IsActivationKey(key) && selection is DocumentOutlineItem outlineItem)
        {
            item = outlineItem;
            return true;
        }

        item = null;
        return false;
    }

    /// <summary>
    /// Visual parents come first. Content elements such as inline text have no visual parent, so
    /// ContentOperations and then FrameworkContentElement.Parent are tried. The logical parent is
    /// the last resort, and a null from it ends the caller's loop.
    /// </summary>
    private static DependencyObject? GetMenuAncestor(DependencyObject source)
    {
        if (source is Visual or Visual3D)
        {
            var visualParent = VisualTreeHelper.GetParent(source);
            if (visualParent is not null)
                return visualParent;
        }

        if (source is ContentElement contentElement)
        {
            if (ContentOperations.GetParent(contentElement) is { } parent)
                return parent;

            if (contentElement is FrameworkContentElement frameworkContentElement
                && frameworkContentElement.Parent is { } frameworkParent)
            {
                return frameworkParent;
            }
        }

        return LogicalTreeHelper.GetParent(source);
    }

    private void PaletteSearch_TextChanged(object sender, TextChangedEventArgs e)
        => RefreshPalette(PaletteSearch.Text);

    private async void PaletteSearch_KeyDown(object sender, KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.Down when PaletteList.Items.Count > 0:
                // With 3 items and index 2, Down stays at 2. With no selection (-1), Down selects
                // 0.
                PaletteList.SelectedIndex = Math.Min(PaletteList.Items.Count - 1, PaletteList.SelectedIndex + 1);
                PaletteList.ScrollIntoView(PaletteList.SelectedItem);
                e.Handled = true;
                break;
            case Key.Up when PaletteList.Items.Count > 0:
                // From -1 or 0, Up lands on 0, since Max(0, -2) and Max(0, -1) are both 0.
                PaletteList.SelectedIndex = Math.Max(0, PaletteList.SelectedIndex - 1);
                PaletteList.ScrollIntoView(PaletteList.SelectedItem);
                e.Handled = true;
                break;
            case Key.Enter:
                // Handled is set before the await, because routing of this key event finishes
                // before the command completes.
                e.Handled = true;
                await ExecuteGuardedAsync(RunSelectedPaletteCommandAsync);
                break;
            case Key.Escape:
                e.Handled = true;
                ClosePalette();
                break;
        }
    }

    private async void PaletteList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        => await ExecuteGuardedAsync(RunSelectedPaletteCommandAsync);

    private void PaletteOverlay_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Only clicks on the backdrop itself close the palette; clicks on elements inside it have
        // a different OriginalSource.
        if (ReferenceEquals(e.OriginalSource, PaletteOverlay))
            ClosePalette();
    }

    private void AboutOverlay_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (ReferenceEquals(e.OriginalSource, AboutOverlay))
            CloseAbout();
    }

    /// <summary>
    /// Stops clicks inside a dialog card from bubbling to the overlay handlers.
    /// </summary>
    private void DialogCard_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        => e.Handled = true;

    private void CloseAboutButton_Click(object sender, RoutedEventArgs e) => CloseAbout();

    /// <summary>
    /// When no unsaved-changes prompt is pending, the field is null and the click does nothing.
    /// </summary>
    private void UnsavedCancelButton_Click(object sender, RoutedEventArgs e)
        => _unsavedCompletion?.TrySetResult(UnsavedChoice.Cancel);

    private void UnsavedDiscardButton_Click(object sender, RoutedEventArgs e)
        => _unsavedCompletion?.TrySetResult(UnsavedChoice.Discard);

    private void UnsavedSaveButton_Click(object sender, RoutedEventArgs e)
        => _unsavedCompletion?.TrySetResult(UnsavedChoice.Save);

    private void ConflictCancelButton_Click(object sender, RoutedEventArgs e)
        => _conflictCompletion?.TrySetResult(ConflictChoice.Cancel);

    private void ConflictSaveCopyButton_Click(object sender, RoutedEventArgs e)
        => _conflictCompletion?.TrySetResult(ConflictChoice.SaveCopy);

    private void ConflictOverwriteButton_Click(object sender, RoutedEventArgs e)
        => _conflictCompletion?.TrySetResult(ConflictChoice.Overwrite);

    private void WordSaveRiskCancelButton_Click(object sender, RoutedEventArgs e)
        => _wordSaveRiskCompletion?.TrySetResult(WordSaveRiskChoice.Cancel);

    private void WordSaveRiskChooseLocationButton_Click(object sender, RoutedEventArgs e)
        => _wordSaveRiskCompletion?.TrySetResult(WordSaveRiskChoice.ChooseLocation);
}
