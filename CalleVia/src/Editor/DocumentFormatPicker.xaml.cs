/*
 * Builds a document format selector in two forms from one list: a row of grouped radio buttons and
 * a compact drop-down menu, and shows whichever fits the current width. Each button and menu item
 * carries its format in Tag. A click puts the display back on the last format passed to ShowFormat
 * and raises FormatRequested only for a different format. The host moves the selection by calling
 * ShowFormat, or ShowPendingFormat while a switch is opening. The Email choice stays hidden unless
 * ShowFormat reports an email view.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using CalleVia.Models;

namespace CalleVia.Editor;

using DocumentFormat = CalleVia.Models.DocumentFormat;

/// <summary>Document-level save/edit format selector with visible tabbed and compact menu forms.</summary>
public partial class DocumentFormatPicker : UserControl
{
    /// <summary>
    /// These are the formats the user can choose. Email is not in this list; the constructor
    /// appends it, so a lookup here for any format outside the list falls back to the "Email"
    /// label.
    /// </summary>
    internal static readonly (DocumentFormat Format, string Label)[] Targets =
    [
        (DocumentFormat.Markdown, "Markdown"),
        (DocumentFormat.WordOpenXml, "Word"),
        (DocumentFormat.Html, "HTML"),
        (DocumentFormat.Pdf, "PDF"),
        (DocumentFormat.PlainText, "Text")
    ];

    internal event Action<DocumentFormat>? FormatRequested;
    /// <summary>
    /// This stays null until the first ShowFormat call, and until then Choose has no format to
    /// restore.
    /// </summary>
    private DocumentFormat? _current;
    private string? _note;
    private bool _hasEmailView;

    public DocumentFormatPicker()
    {
        InitializeComponent();
        // Email is added as a sixth entry so both forms have a control for it, but it starts
        // collapsed.
        foreach (var target in Targets.Append((Format: DocumentFormat.EmailRfc822, Label: "Email")))
        {
            var format = target.Format;
            var label = target.Label;
            var tip = $"Use {label} for editing and saving this tab";
            var button = new RadioButton
            {
                Content = label, Tag = format, ToolTip = tip, GroupName = "DocumentType",
                Padding = new Thickness(7, 3, 7, 3), MinWidth = 35, MinHeight = 30,
                Focusable = true, IsTabStop = true, FontSize = 12,
                Style = (Style)Resources["FormatSegment"]
            };
            if (format == DocumentFormat.EmailRfc822) { button.Visibility = Visibility.Collapsed; }
            // Screen readers announce the full tooltip sentence rather than the short label.
            AutomationProperties.SetName(button, tip);
            button.Click += Choose;
            Buttons.Children.Add(button);

            var item = new MenuItem
            {
                Header = label, Tag = format, ToolTip = tip, IsCheckable = true,
                FocusVisualStyle = (Style)Resources["FormatKeyFocus"]
            };
            if (format == DocumentFormat.EmailRfc822) { item.Visibility = Visibility.Collapsed; }
            item.Click += Choose;
            Options.Items.Add(item);
        }

        // The compact-or-full choice is checked again on every resize.
        SizeChanged += (_, _) => UpdateLayoutChoice();
    }

    internal void ShowPendingFormat(DocumentFormat target)
    {
        foreach (var radio in Buttons.Children.OfType<RadioButton>())
        {
            // Only the radio row is updated here; the menu checks and _current keep the confirmed
            // format, so a later click still restores to it.
            radio.IsChecked = Equals(radio.Tag, target);
        }
        // For example, PlainText gives "Text"; EmailRfc822 is not in Targets, so FirstOrDefault
        // returns a default tuple whose Label is null, and the label becomes "Email".
        var label = Targets.FirstOrDefault(entry => entry.Format == target).Label ?? "Email";
        Options.Header = label + " ▾";
        AutomationProperties.SetItemStatus(this, "Opening " + label);
    }

    internal void ShowFormat(DocumentFormat format, string? note, bool hasEmailView = false)
    {
        _current = format;
        _note = note;
        // The Email choice stays visible whenever the current format is email, even if the caller
        // passes false.
        _hasEmailView = hasEmailView || format == DocumentFormat.EmailRfc822;
        foreach (var radio in Buttons.Children.OfType<RadioButton>())
        {
            if (Equals(radio.Tag, DocumentFormat.EmailRfc822)) { radio.Visibility = _hasEmailView ? Visibility.Visible : Visibility.Collapsed; }
            radio.IsChecked = Equals(radio.Tag, format);
            // The checked button shows the note, or for example "Current document type: Word";
            // every other button shows its usage hint.
            radio.ToolTip = radio.IsChecked == true ? note ?? $"Current document type: {radio.Content}" : $"Use {radio.Content} for editing and saving this tab";
        }
        foreach (var item in Options.Items.OfType<MenuItem>())
        {
            if (Equals(item.Tag, DocumentFormat.EmailRfc822)) { item.Visibility = _hasEmailView ? Visibility.Visible : Visibility.Collapsed; }
            item.IsChecked = Equals(item.Tag, format);
        }
        var label = Targets.FirstOrDefault(x => x.Format == format).Label ?? "Email";
        Options.Header = label + " ▾";
        Options.ToolTip = note ?? "Choose the save format for this tab";
        AutomationProperties.SetHelpText(this, note ?? "Choose the editing and save format for this tab.");
        AutomationProperties.SetItemStatus(this, label);
        UpdateLayoutChoice();
    }

    private void UpdateLayoutChoice()
    {
        // With an email view, the control switches to compact below 345 wide, otherwise below 295.
        // A width of 320 is compact with email but shows the full row without it.
        var compact = ActualWidth < (_hasEmailView ? 345 : 295);
        Compact.Visibility = compact ? Visibility.Visible : Visibility.Collapsed;
        Group.Visibility = compact ? Visibility.Collapsed : Visibility.Visible;
    }

    private void Choose(object sender, RoutedEventArgs args)
    {
        // Senders whose Tag is not a DocumentFormat are ignored.
        if (sender is not FrameworkElement { Tag: DocumentFormat format }) { return; }
        // The click has already toggled IsChecked on the radio or checkable item. Re-applying the
        // confirmed format undoes that, so the display changes only after the host calls
        // ShowFormat again.
        if (_current.HasValue) { ShowFormat(_current.Value, _note, _hasEmailView); }
        // While _current is null every click is reported; clicking the current format reports
        // nothing.
        if (format != _current) { FormatRequested?.Invoke(format); }
    }
}
