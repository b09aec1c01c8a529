using System.Windows.Input;

namespace CalleVia.Commands;

/// <summary>
/// Shared routed commands for menus, toolbars and the palette; each command's key gestures are
/// registered once here, so two commands given the same key and modifiers would compete for one
/// shortcut.
/// </summary>
public static class AppCommands
{
    /// <summary>
    /// Builds a command with exactly one key gesture; the command name passed in is what identifies
    /// it, so it should match the property name.
    /// </summary>
    private static RoutedUICommand Create(string text, string name, Key key, ModifierKeys modifiers) =>
        new(text, name, typeof(AppCommands), [new KeyGesture(key, modifiers)]);

    /// <summary>
    /// Builds a command with any number of gestures; passing none gives a command with no shortcut,
    /// reachable only from menus or the palette.
    /// </summary>
    private static RoutedUICommand Create(string text, string name, params InputGesture[] gestures) =>
        new(text, name, typeof(AppCommands), new InputGestureCollection(gestures));

    public static RoutedUICommand NewDocument { get; } = Create("New", nameof(NewDocument), Key.N, ModifierKeys.Control);
    public static RoutedUICommand NewHtmlDocument { get; } = Create("New HTML document", nameof(NewHtmlDocument), Key.N, ModifierKeys.Control | ModifierKeys.Shift);
    public static RoutedUICommand NewEmailDocument { get; } = Create("New email", nameof(NewEmailDocument), Key.M, ModifierKeys.Control | ModifierKeys.Shift);
    public static RoutedUICommand OpenDocument { get; } = Create("Open…", nameof(OpenDocument), Key.O, ModifierKeys.Control);
    public static RoutedUICommand OpenFolder { get; } = Create("Open folder…", nameof(OpenFolder), Key.O, ModifierKeys.Control | ModifierKeys.Shift);
    public static RoutedUICommand SaveDocument { get; } = Create("Save", nameof(SaveDocument), Key.S, ModifierKeys.Control);
    public static RoutedUICommand SaveDocumentAs { get; } = Create("Save as…", nameof(SaveDocumentAs), Key.S, ModifierKeys.Control | ModifierKeys.Shift);
    /// <summary>
    /// No shortcut is bound here, so this command runs only from a menu or the palette.
    /// </summary>
    public static RoutedUICommand SaveMultipleFormats { get; } = new("Save in Multiple Formats…", nameof(SaveMultipleFormats), typeof(AppCommands));
    public static RoutedUICommand CloseDocument { get; } = Create("Close document", nameof(CloseDocument), Key.W, ModifierKeys.Control);
    /// <summary>
    /// Ctrl+Tab also moves focus between controls in WPF, so this gesture only wins where the
    /// command binding gets the key first.
    /// </summary>
    public static RoutedUICommand NextDocument { get; } = Create("Next document", nameof(NextDocument), Key.Tab, ModifierKeys.Control);
    public static RoutedUICommand PreviousDocument { get; } = Create("Previous document", nameof(PreviousDocument), Key.Tab, ModifierKeys.Control | ModifierKeys.Shift);
    public static RoutedUICommand Exit { get; } = new("Exit", nameof(Exit), typeof(AppCommands));
    public static RoutedUICommand ToggleSidebar { get; } = Create("Toggle sidebar", nameof(ToggleSidebar), Key.B, ModifierKeys.Control | ModifierKeys.Shift);
    public static RoutedUICommand ToggleNotes { get; } = new("Notes", nameof(ToggleNotes), typeof(AppCommands));
    public static RoutedUICommand ToggleTheme { get; } = Create("Toggle theme", nameof(ToggleTheme), Key.T, ModifierKeys.Control | ModifierKeys.Alt);
    public static RoutedUICommand ShowPalette { get; } = Create("Command palette", nameof(ShowPalette), Key.P, ModifierKeys.Control | ModifierKeys.Shift);
    public static RoutedUICommand ShowAbout { get; } = new("About CalleVia", nameof(ShowAbout), typeof(AppCommands));
    public static RoutedUICommand SetVisualMode { get; } = Create("Visual mode", nameof(SetVisualMode), Key.D1, ModifierKeys.Control | ModifierKeys.Alt);
    public static RoutedUICommand SetWriteMode { get; } = Create("Source mode", nameof(SetWriteMode), Key.D2, ModifierKeys.Control | ModifierKeys.Alt);
    public static RoutedUICommand SetSplitMode { get; } = Create("Split mode", nameof(SetSplitMode), Key.D3, ModifierKeys.Control | ModifierKeys.Alt);
    public static RoutedUICommand SetReadMode { get; } = Create("Read mode", nameof(SetReadMode), Key.D4, ModifierKeys.Control | ModifierKeys.Alt);
    /// <summary>
    /// OemPipe is the backslash key on a US layout; on other layouts the same physical key may
    /// carry a different character.
    /// </summary>
    public static RoutedUICommand ToggleVisualSource { get; } = Create("Toggle Visual / Source", nameof(ToggleVisualSource), Key.OemPipe, ModifierKeys.Control);
    /// <summary>
    /// F11 with no modifier fires even while typing in the editor, so the focused surface must not
    /// handle F11 itself.
    /// </summary>
    public static RoutedUICommand ToggleFocusMode { get; } = Create("Focus mode", nameof(ToggleFocusMode), Key.F11, ModifierKeys.None);
    /// <summary>
    /// Three gestures cover Ctrl+= on the main row, Ctrl+Shift+= (which types the plus sign) and
    /// Ctrl with the keypad plus.
    /// </summary>
    public static RoutedUICommand ZoomIn { get; } = Create("Zoom in", nameof(ZoomIn),
        new KeyGesture(Key.OemPlus, ModifierKeys.Control),
        new KeyGesture(Key.OemPlus, ModifierKeys.Control | ModifierKeys.Shift),
        new KeyGesture(Key.Add, ModifierKeys.Control));
    public static RoutedUICommand ZoomOut { get; } = Create("Zoom out", nameof(ZoomOut),
        new KeyGesture(Key.OemMinus, ModifierKeys.Control),
        new KeyGesture(Key.Subtract, ModifierKeys.Control));
    /// <summary>
    /// Ctrl+0 on the top row and Ctrl with the keypad 0 both reset the zoom, since they arrive as
    /// different keys.
    /// </summary>
    public static RoutedUICommand ResetZoom { get; } = Create("Reset zoom", nameof(ResetZoom),
        new KeyGesture(Key.D0, ModifierKeys.Control),
        new KeyGesture(Key.NumPad0, ModifierKeys.Control));
    public static RoutedUICommand ToggleAutoSave { get; } = new("Toggle auto-save", nameof(ToggleAutoSave), typeof(AppCommands));
    /// <summary>
    /// Ctrl+B here and Ctrl+Shift+B for ToggleSidebar differ only by Shift, so WPF must match the
    /// modifiers exactly to keep them apart.
    /// </summary>
    public static RoutedUICommand Bold { get; } = Create("Bold", nameof(Bold), Key.B, ModifierKeys.Control);
    public static RoutedUICommand Italic { get; } = Create("Italic", nameof(Italic), Key.I, ModifierKeys.Control);
    public static RoutedUICommand Underline { get; } = Create("Underline", nameof(Underline), Key.U, ModifierKeys.Control);
    public static RoutedUICommand AlignLeft { get; } = Create("Align left", nameof(AlignLeft), Key.L, ModifierKeys.Control);
    public static RoutedUICommand AlignCenter { get; } = Create("Align center", nameof(AlignCenter), Key.E, ModifierKeys.Control);
    public static RoutedUICommand AlignRight { get; } = Create("Align right", nameof(AlignRight), Key.R, ModifierKeys.Control);
    public static RoutedUICommand AlignJustify { get; } = Create("Justify", nameof(AlignJustify), Key.J, ModifierKeys.Control);
    public static RoutedUICommand InsertLink { get; } = Create("Insert link", nameof(InsertLink), Key.K, ModifierKeys.Control);
    /// <summary>
    /// OemTilde is the backtick key on a US layout, which matches the inline code marker.
    /// </summary>
    public static RoutedUICommand InsertCode { get; } = Create("Inline code", nameof(InsertCode), Key.OemTilde, ModifierKeys.Control);
    public static RoutedUICommand InsertQuote { get; } = new("Block quote", nameof(InsertQuote), typeof(AppCommands));
    public static RoutedUICommand InsertBulletList { get; } = new("Bullet list", nameof(InsertBulletList), typeof(AppCommands));
    public static RoutedUICommand InsertNumberedList { get; } = new("Numbered list", nameof(InsertNumberedList), typeof(AppCommands));
    public static RoutedUICommand InsertTaskList { get; } = new("Task list", nameof(InsertTaskList), typeof(AppCommands));
    public static RoutedUICommand InsertCodeBlock { get; } = new("Code block", nameof(InsertCodeBlock), typeof(AppCommands));
    public static RoutedUICommand InsertTable { get; } = new("Table", nameof(InsertTable), typeof(AppCommands));
    public static RoutedUICommand InsertRule { get; } = new("Horizontal rule", nameof(InsertRule), typeof(AppCommands));
    public static RoutedUICommand OpenRecent { get; } = new("Open recent", nameof(OpenRecent), typeof(AppCommands));
    public static RoutedUICommand ClearRecent { get; } = new("Clear recent files", nameof(ClearRecent), typeof(AppCommands));
}
