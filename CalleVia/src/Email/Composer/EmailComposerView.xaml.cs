/*
 * Hosts the HTML body editor, an optional document editor, one recipient lane per
 * EmailRecipientField and the choice boxes, and turns user input into events. Set methods run
 * inside Update, which raises _updating so the change handlers stay silent. Update restores the
 * previous flag afterwards, so nested calls keep events suppressed until the outermost one ends.
 * Events only report intent: removing a token, committing an entry or clicking Send changes
 * nothing on screen, so the controller must answer with the matching Set call. Once
 * SetTerminalState runs, _terminal keeps the editor disabled even if SetBusy(false) follows.
 */
namespace CalleVia.Email.Composer;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CalleVia.Html;
using Ixberex.Editor.Email.Composer;

/// <summary>
/// The composer's surface. It shows what the controller sets and reports what the user does; it
/// keeps no draft state of its own. Changes made through the Set methods raise no events.
/// </summary>
public partial class EmailComposerView : UserControl, IAsyncDisposable
{
    /// <summary>
    /// The constructor fills this with one lane for every EmailRecipientField value, so
    /// SetRecipients and FocusRecipient find each field; each entry pairs the token list with its
    /// text box.
    /// </summary>
    private readonly Dictionary<EmailRecipientField, (ListBox Tokens, TextBox Entry)> _lanes = [];
    /// <summary>
    /// This is true while a Set call runs; the change handlers check it so that programmatic
    /// changes raise no events.
    /// </summary>
    private bool _updating;
    /// <summary>
    /// SetTerminalState sets this once and nothing clears it, so SetBusy can't re-enable a finished
    /// draft.
    /// </summary>
    private bool _terminal;

    /// <summary>
    /// A null htmlBodyEditor throws after InitializeComponent but before any lane is built; the
    /// document editor's host is made visible only when an editor is given.
    /// </summary>
    public EmailComposerView(HtmlEditorView htmlBodyEditor, UIElement? documentEditor = null)
    {
        InitializeComponent();
        HtmlBodyHost.Content = htmlBodyEditor ?? throw new ArgumentNullException(nameof(htmlBodyEditor));
        if (documentEditor is not null)
        {
            DocumentEditorHost.Content = documentEditor;
            DocumentEditorHost.Visibility = Visibility.Visible;
        }
        foreach (var field in Enum.GetValues<EmailRecipientField>())
        {
            AddLane(field);
        }
        // These ids must stay the lowercase form of the EmailDraftSensitivity names, because
        // SetSensitivity selects by sensitivity.ToString().ToLowerInvariant().
        SensitivityBox.ItemsSource = new[]
        {
            new EmailComposerChoiceDisplayItem("normal", "Normal"),
            new EmailComposerChoiceDisplayItem("personal", "Personal"),
            new EmailComposerChoiceDisplayItem("private", "Private"),
            new EmailComposerChoiceDisplayItem("confidential", "Confidential")
        };
        // This runs before any handler can subscribe, so no listener sees the initial Normal
        // selection.
        SensitivityBox.SelectedIndex = 0;
    }

    public event EventHandler? FindRequested;
    public event EventHandler<EmailComposerTextChangedEventArgs>? SubjectChanged;
    public event EventHandler<EmailComposerTextChangedEventArgs>? PlainTextBodyChanged;
    public event EventHandler<EmailComposerRecipientEntryEventArgs>? RecipientEntryCommitted;
    public event EventHandler<EmailComposerRecipientRemovedEventArgs>? RecipientRemoved;
    public event EventHandler<EmailComposerSelectionChangedEventArgs>? IdentityChanged;
    public event EventHandler<EmailComposerSelectionChangedEventArgs>? SignatureChanged;
    public event EventHandler<EmailComposerSelectionChangedEventArgs>? ImportanceChanged;
    public event EventHandler<EmailComposerSelectionChangedEventArgs>? SensitivityChanged;
    public event EventHandler<EmailComposerBodyModeChangedEventArgs>? BodyModeChanged;
    public event EventHandler<EmailComposerFormattingEventArgs>? FormattingRequested;
    public event EventHandler? SaveDraftRequested;
    public event EventHandler? SendRequested;
    public event EventHandler<EmailComposerScheduleRequestedEventArgs>? ScheduleRequested;
    public event EventHandler? PopOutRequested;
    public event EventHandler? DiscardRequested;
    public event EventHandler? AddAttachmentRequested;
    public event EventHandler? AddInlineImageRequested;
    public event EventHandler<EmailComposerAttachmentEventArgs>? RemoveAttachmentRequested;
    public event EventHandler<EmailComposerAttachmentEventArgs>? OpenAttachmentRequested;

    public string Subject => SubjectBox.Text;

    public string PlainTextBody => PlainTextBox.Text;

    /// <summary>
    /// PlainText wins over Html when both read as checked; anything else, including no checked
    /// button, counts as Visual.
    /// </summary>
    internal EmailComposerBodyMode BodyMode => PlainTextMode.IsChecked == true
        ? EmailComposerBodyMode.PlainText
        : HtmlMode.IsChecked == true ? EmailComposerBodyMode.Html : EmailComposerBodyMode.Visual;

    public void SetBusy(bool busy, string? message = null)
    {
        // Clearing busy re-enables the editor only if no terminal state was set, and a null
        // message hides the busy text even while busy.
        Editor.IsEnabled = !busy && !_terminal;
        BusyText.Text = message ?? string.Empty;
        BusyText.Visibility = busy && message is not null ? Visibility.Visible : Visibility.Collapsed;
    }

    public void FocusSubject() => SubjectBox.Focus();

    public void SetStatus(string title, string? detail = null, bool isAdvisory = false)
    {
        StatusTitle.Text = title;
        // Advisory titles are bold; others are set back to normal weight so an earlier advisory
        // doesn't linger.
        StatusTitle.FontWeight = isAdvisory ? FontWeights.Bold : FontWeights.Normal;
        StatusDetail.Text = detail ?? string.Empty;
    }

    public void SetValidationMessage(string? message)
    {
        ValidationText.Text = message ?? string.Empty;
        // A whitespace-only message is kept in the text but hidden.
        ValidationText.Visibility = string.IsNullOrWhiteSpace(message) ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>Plain text drops formatting, so it is shown only when the caller allows a lossy view.</summary>
    internal void ApplyBodyMode(EmailComposerBodyMode mode, bool allowLossy)
    {
        // The method returns without touching the radio buttons or hosts, so a refused switch
        // leaves the current mode shown.
        if (mode == EmailComposerBodyMode.PlainText && !allowLossy)
        {
            return;
        }
        // Inside Update, BodyMode_Checked stays silent, so a mode the controller applies doesn't
        // echo back as BodyModeChanged.
        Update(() =>
        {
            (mode switch
            {
                EmailComposerBodyMode.PlainText => PlainTextMode,
                EmailComposerBodyMode.Html => HtmlMode,
                _ => VisualMode
            }).IsChecked = true;
            // Html and Visual share the HTML host; only plain text swaps in the text box.
            var plain = mode == EmailComposerBodyMode.PlainText;
            PlainTextBox.Visibility = plain ? Visibility.Visible : Visibility.Collapsed;
            HtmlBodyHost.Visibility = plain ? Visibility.Collapsed : Visibility.Visible;
        });
    }

    /// <summary>
    /// Every text command targets the plain text box whatever mode is shown, and returns false when
    /// the box can't run it, for example Undo with nothing to undo.
    /// </summary>
    public bool UndoText() => RunOnPlainText(ApplicationCommands.Undo);

    public bool RedoText() => RunOnPlainText(ApplicationCommands.Redo);

    public bool Copy() => RunOnPlainText(ApplicationCommands.Copy);

    public bool Cut() => RunOnPlainText(ApplicationCommands.Cut);

    public bool Paste() => RunOnPlainText(ApplicationCommands.Paste);

    public bool SelectAllText() => RunOnPlainText(ApplicationCommands.SelectAll);

    public bool SelectSubjectRange(int offset, int length, string expectedText)
        => SelectRange(SubjectBox, offset, length, expectedText);

    public bool SelectPlainTextRange(int offset, int length, string expectedText)
    {
        // The view switches to plain text first, even when the range check then fails; the switch
        // runs inside Update, so it raises no BodyModeChanged.
        ApplyBodyMode(EmailComposerBodyMode.PlainText, allowLossy: true);
        return SelectRange(PlainTextBox, offset, length, expectedText);
    }

    public bool FocusRecipient(string tokenId)
    {
        // Lanes are searched in dictionary order and the first token with the id wins. The method
        // returns whether focus moved, or false when no lane holds the id.
        foreach (var (tokens, _) in _lanes.Values)
        {
            var item = tokens.Items.OfType<EmailComposerRecipientDisplayItem>()
                .FirstOrDefault(recipient => recipient.TokenId == tokenId);
            if (item is not null)
            {
                tokens.SelectedItem = item;
                tokens.ScrollIntoView(item);
                return tokens.Focus();
            }
        }
        return false;
    }

    public void SetSubject(string subject) => Update(() => SubjectBox.Text = subject);

    public void SetPlainTextBody(string text) => Update(() => PlainTextBox.Text = text);

    public void SetIdentities(IEnumerable<EmailComposerIdentityDisplayItem> identities, string? selectedIdentityId)
        => SetChoices(IdentityBox, identities, selectedIdentityId);

    public void SetRecipients(EmailRecipientField field, IEnumerable<EmailComposerRecipientDisplayItem> recipients)
        => _lanes[field].Tokens.ItemsSource = recipients.ToArray();

    public void SetAttachments(IEnumerable<EmailComposerAttachmentDisplayItem> attachments)
        => AttachmentList.ItemsSource = attachments.ToArray();

    public void SetSignatures(IEnumerable<EmailComposerChoiceDisplayItem> signatures, string? selectedSignatureId)
        => SetChoices(SignatureBox, signatures, selectedSignatureId ?? string.Empty);

    public void SetImportanceOptions(IEnumerable<EmailComposerChoiceDisplayItem> options, string selectedId)
        => SetChoices(ImportanceBox, options, selectedId);

    public void SetSensitivity(EmailDraftSensitivity sensitivity)
        => Update(() => SensitivityBox.SelectedValue = sensitivity.ToString().ToLowerInvariant());

    public void SetScheduledTime(DateTimeOffset? requestedSendAt)
        => ScheduleBox.Text = requestedSendAt?.ToLocalTime().ToString("g") ?? string.Empty;

    public void SetSendEnabled(bool enabled, string? disabledReason)
    {
        SendButton.IsEnabled = ScheduleButton.IsEnabled = enabled;
        // The reason shows as a tooltip only while the buttons are disabled.
        SendButton.ToolTip = ScheduleButton.ToolTip = enabled ? null : disabledReason;
    }

    /// <summary>A sent, scheduled or discarded draft stays on screen, read-only.</summary>
    public void SetTerminalState(EmailDraftTerminalState state)
    {
        // _terminal is set first so a later SetBusy can't re-enable the editor; BusyText keeps its
        // text but is hidden.
        _terminal = true;
        Editor.IsEnabled = false;
        BusyText.Visibility = Visibility.Collapsed;
        // Any state other than Sent or Scheduled shows as Discarded.
        SetStatus(state switch
        {
            EmailDraftTerminalState.Sent => "Sent",
            EmailDraftTerminalState.Scheduled => "Scheduled",
            _ => "Discarded"
        });
    }

    public ValueTask DisposeAsync()
    {
        // This detaches the hosted editors so the view no longer holds them; it disposes neither
        // and completes at once.
        HtmlBodyHost.Content = null;
        DocumentEditorHost.Content = null;
        return ValueTask.CompletedTask;
    }

    private void AddLane(EmailRecipientField field)
    {
        // ReplyTo gets a hyphenated label; other fields show their enum name.
        var label = field == EmailRecipientField.ReplyTo ? "Reply-To" : field.ToString();
        var tokens = new ListBox { DisplayMemberPath = nameof(EmailComposerRecipientDisplayItem.DisplayText), BorderThickness = new Thickness(0) };
        // A WrapPanel lets tokens flow onto several lines instead of one row.
        tokens.ItemsPanel = new ItemsPanelTemplate(new FrameworkElementFactory(typeof(WrapPanel)));
        AutomationPropertiesName(tokens, label + " recipients");
        // Delete or Backspace on a selected token removes it.
        tokens.KeyDown += (_, args) =>
        {
            if (args.Key is Key.Delete or Key.Back && tokens.SelectedItem is EmailComposerRecipientDisplayItem item)
            {
                // This only reports the removal; the token stays listed until the controller calls
                // SetRecipients without it.
                RecipientRemoved?.Invoke(this, new EmailComposerRecipientRemovedEventArgs(item.TokenId));
                args.Handled = true;
            }
        };
        var entry = new TextBox { MinWidth = 160, Margin = new Thickness(0, 2, 0, 2) };
        AutomationPropertiesName(entry, label);
        // Enter, semicolon or comma ends one entry.
        entry.PreviewKeyDown += (_, args) =>
        {
            // A key pressed on a blank box falls through, so a lone semicolon or comma is typed as
            // text. For example, "  x  " commits as "x", and the box is cleared before the event,
            // so a handler sees it empty.
            if (args.Key is Key.Enter or Key.OemSemicolon or Key.OemComma && !string.IsNullOrWhiteSpace(entry.Text))
            {
                var value = entry.Text.Trim();
                entry.Clear();
                RecipientEntryCommitted?.Invoke(this, new EmailComposerRecipientEntryEventArgs(field, value));
                args.Handled = true;
            }
        };
        // Caption and tokens dock left; the entry box is added last, so it fills the remaining
        // width because a DockPanel fills with its last child by default.
        var lane = new DockPanel { Margin = new Thickness(0, 2, 0, 2) };
        var caption = new TextBlock { Text = label, Width = 64, VerticalAlignment = VerticalAlignment.Center };
        DockPanel.SetDock(caption, Dock.Left);
        DockPanel.SetDock(tokens, Dock.Left);
        lane.Children.Add(caption);
        lane.Children.Add(tokens);
        lane.Children.Add(entry);
        RecipientLanes.Children.Add(lane);
        _lanes[field] = (tokens, entry);
    }

    private static void AutomationPropertiesName(DependencyObject element, string name)
        => System.Windows.Automation.AutomationProperties.SetName(element, name);

    /// <summary>
    /// The items are copied and then selected by value, both inside Update, so the box's
    /// SelectionChanged raises nothing.
    /// </summary>
    private void SetChoices<T>(ComboBox box, IEnumerable<T> items, string? selectedId) => Update(() =>
    {
        box.ItemsSource = items.ToArray();
        box.SelectedValue = selectedId;
    });

    private void Update(Action action)
    {
        // The old flag is saved instead of reset to false, so an Update nested in another keeps
        // events suppressed until the outer one finishes; finally restores it even if the action
        // throws.
        var updating = _updating;
        _updating = true;
        try
        {
            action();
        }
        finally
        {
            _updating = updating;
        }
    }

    private bool RunOnPlainText(RoutedUICommand command)
    {
        if (!command.CanExecute(null, PlainTextBox))
        {
            return false;
        }
        command.Execute(null, PlainTextBox);
        return true;
    }

    /// <summary>Selects the range only while it still holds the expected text.</summary>
    private static bool SelectRange(TextBox box, int offset, int length, string expectedText)
    {
        // The range must lie inside the current text and match expectedText ordinally, so a
        // request that has gone stale after edits selects nothing. For example, in "Hello world",
        // offset 6, length 5 and "world" selects; if the text became "Hello there", the same call
        // returns false.
        if (offset < 0 || length < 0 || offset + length > box.Text.Length ||
            !string.Equals(box.Text.Substring(offset, length), expectedText, StringComparison.Ordinal))
        {
            return false;
        }
        box.Focus();
        box.Select(offset, length);
        return true;
    }

    /// <summary>
    /// This is null when nothing is selected, and the open and remove handlers then do nothing.
    /// </summary>
    private string? SelectedAttachmentId()
        => (AttachmentList.SelectedItem as EmailComposerAttachmentDisplayItem)?.AttachmentId;

    private void Raise(EventHandler<EmailComposerSelectionChangedEventArgs>? handler, ComboBox box)
    {
        // Set calls are skipped, and so is any selected value that isn't a string, such as null
        // after the items are replaced, so the raised Id is never null.
        if (!_updating && box.SelectedValue is string id)
        {
            handler?.Invoke(this, new EmailComposerSelectionChangedEventArgs(id));
        }
    }

    private void View_PreviewKeyDown(object sender, KeyEventArgs args)
    {
        // Only Ctrl alone counts, so Ctrl+Shift+F does nothing here. The preview event runs before
        // child controls see the key, and Handled stops them acting on it.
        if (args.Key == Key.F && Keyboard.Modifiers == ModifierKeys.Control)
        {
            FindRequested?.Invoke(this, EventArgs.Empty);
            args.Handled = true;
        }
    }

    private void Identity_SelectionChanged(object sender, SelectionChangedEventArgs args) => Raise(IdentityChanged, IdentityBox);

    private void Signature_SelectionChanged(object sender, SelectionChangedEventArgs args) => Raise(SignatureChanged, SignatureBox);

    private void Importance_SelectionChanged(object sender, SelectionChangedEventArgs args) => Raise(ImportanceChanged, ImportanceBox);

    private void Sensitivity_SelectionChanged(object sender, SelectionChangedEventArgs args) => Raise(SensitivityChanged, SensitivityBox);

    private void Subject_TextChanged(object sender, TextChangedEventArgs args)
    {
        if (!_updating)
        {
            // The event carries the full current subject, not the change.
            SubjectChanged?.Invoke(this, new EmailComposerTextChangedEventArgs(SubjectBox.Text));
        }
    }

    private void PlainText_TextChanged(object sender, TextChangedEventArgs args)
    {
        if (!_updating)
        {
            PlainTextBodyChanged?.Invoke(this, new EmailComposerTextChangedEventArgs(PlainTextBox.Text));
        }
    }

    private void BodyMode_Checked(object sender, RoutedEventArgs args)
    {
        // The radio buttons fire while InitializeComponent builds them; the view is not wired yet.
        if (!_updating && IsInitialized)
        {
            // BodyMode reads all three buttons, so the event carries the mode that is now checked.
            BodyModeChanged?.Invoke(this, new EmailComposerBodyModeChangedEventArgs(BodyMode));
        }
    }

    private void Format_Click(object sender, RoutedEventArgs args)
    {
        // The button's Tag must be the name of an EmailComposerFormattingCommand member, or
        // Enum.Parse throws.
        var command = Enum.Parse<EmailComposerFormattingCommand>((string)((FrameworkElement)sender).Tag);
        FormattingRequested?.Invoke(this, new EmailComposerFormattingEventArgs(
            command,
            command == EmailComposerFormattingCommand.Link ? LinkBox.Text.Trim() : null));
    }

    private void Send_Click(object sender, RoutedEventArgs args) => SendRequested?.Invoke(this, EventArgs.Empty);

    private void Schedule_Click(object sender, RoutedEventArgs args)
    {
        // TryParse uses the current culture and, when the text has no offset, the local zone,
        // which matches the form SetScheduledTime writes.
        if (DateTimeOffset.TryParse(ScheduleBox.Text, out var sendAt))
        {
            ScheduleRequested?.Invoke(this, new EmailComposerScheduleRequestedEventArgs(sendAt));
        }
        else
        {
            // The example time is one hour from now, in the same short form.
            SetValidationMessage("Enter the date and time to send at, for example " + DateTime.Now.AddHours(1).ToString("g") + ".");
        }
    }

    private void SaveDraft_Click(object sender, RoutedEventArgs args) => SaveDraftRequested?.Invoke(this, EventArgs.Empty);

    private void Discard_Click(object sender, RoutedEventArgs args) => DiscardRequested?.Invoke(this, EventArgs.Empty);

    private void PopOut_Click(object sender, RoutedEventArgs args) => PopOutRequested?.Invoke(this, EventArgs.Empty);

    private void Attach_Click(object sender, RoutedEventArgs args) => AddAttachmentRequested?.Invoke(this, EventArgs.Empty);

    private void InlineImage_Click(object sender, RoutedEventArgs args) => AddInlineImageRequested?.Invoke(this, EventArgs.Empty);

    private void OpenAttachment_Click(object sender, RoutedEventArgs args)
    {
        if (SelectedAttachmentId() is { } id)
        {
            OpenAttachmentRequested?.Invoke(this, new EmailComposerAttachmentEventArgs(id));
        }
    }

    private void RemoveAttachment_Click(object sender, RoutedEventArgs args)
    {
        if (SelectedAttachmentId() is { } id)
        {
            RemoveAttachmentRequested?.Invoke(this, new EmailComposerAttachmentEventArgs(id));
        }
    }
}
