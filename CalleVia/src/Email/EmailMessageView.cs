/*
 * Displays one email message as a header block, an attachment list, a body area and a source pane.
 * The body area shows one of three things: the wrapped HtmlEditorView, a plain-text box or a
 * status panel. The source pane holds three AvalonEdit editors: a raw MIME projection, the HTML
 * body source and the plain-text body source. Callers push state in through the Set and Show
 * methods, which run display text through SafeHeader. User edits flow back out as HeaderChanged
 * and BodySourceChanged events, and _suppressDraftChanges stops text set by code from being
 * reported as typing. The current subview, the availability and editability flags and the two
 * validation dictionaries are shared state that SetSourceSubview, UpdateSourceSubviewChrome and
 * the validation setters keep in step.
 */
using System;
using System.Collections.Generic;
using System.Buffers;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using ICSharpCode.AvalonEdit;
using ICSharpCode.AvalonEdit.Highlighting;
using ICSharpCode.AvalonEdit.Rendering;
using CalleVia.Editor;
using CalleVia.Html;
using CalleVia.Models;
using CalleVia.Services;

namespace CalleVia.Email;

public partial class EmailMessageView : UserControl, IAsyncDisposable
{
    /// <summary>
    /// Font sizes at 100% zoom. SetZoom scales from these, so at 200% the source scale is 32 / 16 =
    /// 2.
    /// </summary>
    private const double BaseSourceFontSize = 16;
    private const double BaseBodyFontSize = 16;

    /// <summary>
    /// Created by or passed to the constructor and hosted in HtmlBodyHost. DisposeAsync unhooks its
    /// events and disposes it, so this control owns its lifetime.
    /// </summary>
    private readonly HtmlEditorView _htmlBodyView;
    private readonly ObservableCollection<EmailAttachmentDisplayItem> _attachments = [];
    /// <summary>
    /// The set rejects duplicate appended warnings by ordinal comparison, and the list beside it
    /// keeps their arrival order for display. SetPresentation clears both.
    /// </summary>
    private readonly HashSet<string> _appendedWarningKeys = new(StringComparer.Ordinal);
    private readonly List<string> _appendedWarnings = [];
    /// <summary>
    /// A message stored here takes precedence over the capability text for that header's tooltip
    /// and help text until it is cleared.
    /// </summary>
    private readonly Dictionary<EmailEditableHeader, string> _headerValidationErrors = [];
    private readonly Dictionary<EmailSourceSubview, string> _sourceValidationErrors = [];
    /// <summary>
    /// Help text holds the full capability description. The reasons map holds only an explicit
    /// reason, or null, and is restored as the tooltip when a validation error is removed.
    /// </summary>
    private readonly Dictionary<EmailEditableHeader, string> _headerCapabilityHelp = [];
    private readonly Dictionary<EmailEditableHeader, string?> _headerCapabilityReasons = [];
    /// <summary>
    /// Warnings text from the last presentation, before any appended warnings. The "None" value is
    /// treated as empty when warnings are appended.
    /// </summary>
    private string _baseWarningsText = "None";
    private bool _showingHtml;
    private bool _lastFocusedSource;
    /// <summary>
    /// True while code writes into headers or body editors, so the TextChanged handlers do not
    /// raise draft-change events. Every writer resets it in a finally block.
    /// </summary>
    private bool _suppressDraftChanges;
    private EmailSourceSubview _sourceSubview = EmailSourceSubview.RawMime;
    private bool _headersEditable;
    private bool _htmlSourceEditable;
    private bool _plainTextSourceEditable;
    private bool _htmlSourceAvailable;
    private bool _plainTextSourceAvailable;
    private TextBox? _focusedHeader;
    /// <summary>
    /// 0 until disposal begins. Interlocked.Exchange flips it to 1 so that only the first
    /// DisposeAsync call does the work.
    /// </summary>
    private int _disposed;

    public EmailMessageView()
        : this(new HtmlEditorView())
    {
    }

    /// <summary>
    /// Named XAML elements exist only after InitializeComponent, so every step that touches them
    /// comes after that call. Setting each UndoStack.SizeLimit to 0 keeps AvalonEdit from recording
    /// any undo history of its own. The final three calls start the control with the raw MIME
    /// subview selected, only the visual pane showing and the loading panel over the body.
    /// </summary>
    internal EmailMessageView(HtmlEditorView htmlBodyView)
    {
        _htmlBodyView = htmlBodyView ?? throw new ArgumentNullException(nameof(htmlBodyView));
        InitializeComponent();
        HtmlBodyHost.Children.Add(_htmlBodyView);
        _htmlBodyView.SetMode(EditorMode.Visual);
        _htmlBodyView.ActivationRequested += HtmlBodyView_ActivationRequested;
        _htmlBodyView.ActiveStateChanged += HtmlBodyView_ActiveStateChanged;
        _htmlBodyView.WebMessageReceived += HtmlBodyView_WebMessageReceived;
        _htmlBodyView.RendererUnavailable += HtmlBodyView_RendererUnavailable;
        SourceEditor.SyntaxHighlighting = HighlightingManager.Instance.GetDefinition("E-mail");
        SourceEditor.Document.UndoStack.SizeLimit = 0;
        SourceEditor.TextArea.TextView.LineTransformers.Add(new SourceTypographyTransformer(SourceEditor));
        HtmlSourceEditor.SyntaxHighlighting = HighlightingManager.Instance.GetDefinition("HTML");
        HtmlSourceEditor.Document.UndoStack.SizeLimit = 0;
        HtmlSourceEditor.TextArea.TextView.LineTransformers.Add(new SourceTypographyTransformer(HtmlSourceEditor));
        PlainTextSourceEditor.Document.UndoStack.SizeLimit = 0;
        PlainTextSourceEditor.TextArea.TextView.LineTransformers.Add(new SourceTypographyTransformer(PlainTextSourceEditor));
        AttachmentsList.ItemsSource = _attachments;
        // No body source has been marked available yet at this point, so this always settles on
        // RawMime. Its real purpose is to sync the toggle buttons and the notice text.
        SetSourceSubview(EmailSourceSubview.RawMime, focus: false);
        SetMode(EditorMode.Visual);
        ShowBodyLoading();
    }

    internal HtmlEditorTheme ResolveTheme() => _htmlBodyView.ResolveTheme();
    internal IInputElement BrowserInputTarget => _htmlBodyView.BrowserInputTarget;
    internal IInputElement SourceInputTarget => ActiveSourceEditor;
    internal IInputElement PlainTextInputTarget => PlainTextBody;
    internal bool IsShowingHtml => _showingHtml;
    internal bool LastFocusedSource => _lastFocusedSource;
    internal bool IsVisualPaneVisible => IsVisible && VisualPane.Visibility == Visibility.Visible;
    internal string SelectedSourceText => SourceEditor.SelectedText;
    internal string SelectedActiveSourceText => ActiveSourceEditor.SelectedText;
    internal string HtmlSourceText => HtmlSourceEditor.Text;
    internal string PlainTextSourceText => PlainTextSourceEditor.Text;
    internal string VisualPlainText => PlainTextBody.Text;
    internal EmailSourceSubview SourceSubview => _sourceSubview;
    internal bool HeadersEditable => _headersEditable;
    /// <summary>
    /// True only when keyboard focus is on one of the six editable header boxes. The focused
    /// element is compared against EditableHeaderFields by reference.
    /// </summary>
    internal bool IsHeaderInputFocused => Keyboard.FocusedElement is TextBox textBox && EditableHeaderFields.Contains(textBox);
    internal bool IsActiveSourceReadOnly => ActiveSourceEditor.IsReadOnly;
    internal bool IsVisualPlainTextReadOnly => PlainTextBody.IsReadOnly;
    internal string SourceProjectionText => SourceEditor.Text;
    internal string WarningsTextValue => WarningsText.Text;
    internal string SelectedPlainText => PlainTextBody.SelectedText;

    internal event EventHandler? ActivationRequested;
    internal event EventHandler<bool>? ActiveStateChanged;
    internal event EventHandler<HtmlWebMessageReceivedEventArgs>? WebMessageReceived;
    internal event EventHandler<string>? RendererUnavailable;
    internal event EventHandler<EmailHeaderChangedEventArgs>? HeaderChanged;
    internal event EventHandler<EmailBodySourceChangedEventArgs>? BodySourceChanged;
    internal event EventHandler<EmailSourceSubviewChangedEventArgs>? SourceSubviewChanged;
    internal event EventHandler? UndoRequested;
    internal event EventHandler? RedoRequested;
    internal event EventHandler? DraftCommitRequested;
    internal event EventHandler<EmailEditorPaneFocusedEventArgs>? PaneFocused;

    /// <summary>
    /// Fills the read-only display from a presentation. Each value gets its own fallback text and
    /// character cap through SafeHeader. Warnings start over from the presentation, and the
    /// attachment list is rebuilt.
    /// </summary>
    internal void SetPresentation(EmailMessagePresentation presentation)
    {
        ArgumentNullException.ThrowIfNull(presentation);

        SubjectText.Text = SafeHeader(presentation.Subject, "(No subject)", 512);
        FromText.Text = SafeHeader(presentation.From, "(Unknown sender)", 2048);
        ToText.Text = SafeHeader(presentation.To, "(No recipients)", 2048);
        CcText.Text = SafeHeader(presentation.Cc, string.Empty, 2048);
        DateText.Text = SafeHeader(presentation.Date, "(No date)", 256);
        SenderText.Text = SafeHeader(presentation.Sender, "—", 2048);
        ReplyToText.Text = SafeHeader(presentation.ReplyTo, string.Empty, 2048);
        BccText.Text = SafeHeader(presentation.Bcc, string.Empty, 2048);
        MessageIdText.Text = SafeHeader(presentation.MessageId, "—", 1024);
        SecurityText.Text = SafeHeader(presentation.Security, "Unsigned / unencrypted", 2048);
        // Clearing the appended keys lets warnings seen for a previous message be appended again
        // for this one.
        _appendedWarningKeys.Clear();
        _appendedWarnings.Clear();
        _baseWarningsText = SafeHeader(presentation.Warnings, "None", 4096);
        WarningsText.Text = _baseWarningsText;
        UpdateOptionalHeaderVisibility();

        _attachments.Clear();
        // At most 2000 attachments are listed. With 2,345 attachments in an en-US culture, the
        // heading reads "ATTACHMENTS (2,345; showing first 2,000)" and the notice starts "345
        // additional attachments".
        foreach (var item in presentation.Attachments.Take(2000))
        {
            var fileName = SafeHeader(item.FileName, "Unnamed attachment", 512);
            var detail = SafeHeader(item.Detail, "Attachment", 512);
            _attachments.Add(new EmailAttachmentDisplayItem(
                fileName,
                detail,
                SafeHeader(item.AccessibleName, $"Attachment {fileName}, {detail}", 1024)));
        }
        AttachmentsList.Visibility = _attachments.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        NoAttachmentsText.Visibility = _attachments.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        // The total comes from presentation.Attachments, but the zero check uses the displayed
        // list. N0 inserts the current culture's group separators.
        AttachmentsHeading.Text = _attachments.Count == 0
            ? "ATTACHMENTS"
            : presentation.Attachments.Count > 2000
                ? $"ATTACHMENTS ({presentation.Attachments.Count:N0}; showing first {2000:N0})"
                : $"ATTACHMENTS ({_attachments.Count:N0})";
        if (presentation.Attachments.Count > 2000)
        {
            AttachmentNotice.Text = $"{presentation.Attachments.Count - 2000:N0} additional attachments are not shown. Attachment opening is unavailable in this release.";
            AttachmentNotice.Visibility = Visibility.Visible;
        }

        // Automation names are set after the text, so screen readers announce the label together
        // with the sanitized or fallback value actually shown.
        AutomationProperties.SetName(SubjectText, "Subject: " + SubjectText.Text);
        AutomationProperties.SetName(FromText, "From: " + FromText.Text);
        AutomationProperties.SetName(ToText, "To: " + ToText.Text);
        AutomationProperties.SetName(CcText, "Cc: " + CcText.Text);
        AutomationProperties.SetName(DateText, "Date: " + DateText.Text);
        AutomationProperties.SetName(SenderText, "Sender: " + SenderText.Text);
        AutomationProperties.SetName(ReplyToText, "Reply-To: " + ReplyToText.Text);
        AutomationProperties.SetName(BccText, "Bcc: " + BccText.Text);
        AutomationProperties.SetName(MessageIdText, "Message ID: " + MessageIdText.Text);
        AutomationProperties.SetName(SecurityText, "Message security: " + SecurityText.Text);
        AutomationProperties.SetName(WarningsText, "Message warnings: " + WarningsText.Text);
    }

    /// <summary>
    /// Stores the three editability flags, then applies read-only state to the headers, the visual
    /// plain-text box and the two body-source editors. Built-in TextBox undo is turned off for the
    /// headers and the plain-text box.
    /// </summary>
    internal void SetAuthoringCapabilities(
        bool headersEditable,
        bool htmlSourceEditable,
        bool plainTextSourceEditable,
        bool visualPlainTextEditable,
        string? refusalReason = null)
    {
        _headersEditable = headersEditable;
        _htmlSourceEditable = htmlSourceEditable;
        _plainTextSourceEditable = plainTextSourceEditable;
        foreach (var header in EditableHeaderFields)
        {
            header.IsReadOnly = !headersEditable;
            // Keeps a caret in read-only boxes, so keyboard users can still move through and
            // select the text.
            header.IsReadOnlyCaretVisible = true;
            header.IsUndoEnabled = false;
        }
        PlainTextBody.IsReadOnly = !visualPlainTextEditable;
        PlainTextBody.IsUndoEnabled = false;
        HtmlSourceEditor.IsReadOnly = !htmlSourceEditable;
        PlainTextSourceEditor.IsReadOnly = !plainTextSourceEditable;
        // Both refresh calls read the flags stored above, so they must come after them. Optional
        // header rows depend on _headersEditable, and the notice text depends on the
        // source-editability flags.
        UpdateOptionalHeaderVisibility();
        UpdateSourceSubviewChrome();
        // A blank refusal reason counts as none. Otherwise the sanitized reason replaces the
        // default help text on the whole control.
        var reason = string.IsNullOrWhiteSpace(refusalReason) ? null : SafeHeader(refusalReason, string.Empty, 2048);
        AutomationProperties.SetHelpText(
            this,
            reason ?? (headersEditable
                ? "Editable email message. Raw MIME is always a read-only projection."
                : "Read-only email message. Raw MIME is available as a bounded projection."));
    }

    /// <summary>
    /// Overrides edit permission for one header. The help and reason are stored so that
    /// SetHeaderValidationError can restore them later. While a validation error exists for this
    /// header, it keeps priority for the tooltip and help text.
    /// </summary>
    internal void SetHeaderCapability(EmailEditableHeader header, bool canEdit, string? reason = null)
    {
        var textBox = GetHeaderTextBox(header);
        textBox.IsReadOnly = !canEdit;
        textBox.IsReadOnlyCaretVisible = true;
        var safeReason = string.IsNullOrWhiteSpace(reason) ? null : SafeHeader(reason, string.Empty, 2048);
        // For example, Cc with canEdit false and no reason gives "Read-only Cc field".
        var capabilityHelp = safeReason
            ?? (canEdit ? $"Editable {FormatHeaderName(header)} field" : $"Read-only {FormatHeaderName(header)} field");
        _headerCapabilityHelp[header] = capabilityHelp;
        _headerCapabilityReasons[header] = safeReason;
        if (_headerValidationErrors.TryGetValue(header, out var validationError))
        {
            textBox.ToolTip = validationError;
            AutomationProperties.SetHelpText(textBox, validationError);
        }
        else
        {
            textBox.ToolTip = safeReason;
            AutomationProperties.SetHelpText(textBox, capabilityHelp);
        }
    }

    /// <summary>
    /// Shows the ASCII form of the From address under the field. A null or blank value hides the
    /// cue.
    /// </summary>
    internal void SetFromAsciiCue(string? asciiAddress)
    {
        var value = SafeHeader(asciiAddress, string.Empty, 1024);
        FromAsciiCueText.Text = value.Length == 0 ? string.Empty : "ASCII address: " + value;
        FromAsciiCueText.Visibility = value.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// A blank message clears the header's error: the border goes back to 0 and the capability
    /// tooltip and help are restored, or "&lt;Name&gt; field" if none was ever set. A non-blank
    /// message is sanitized, stored and shown with a 1px danger border. The summary line is then
    /// rebuilt from all stored errors.
    /// </summary>
    internal void SetHeaderValidationError(EmailEditableHeader header, string? message)
    {
        var textBox = GetHeaderTextBox(header);
        if (string.IsNullOrWhiteSpace(message))
        {
            _headerValidationErrors.Remove(header);
            textBox.BorderThickness = new Thickness(0);
            textBox.ToolTip = _headerCapabilityReasons.GetValueOrDefault(header);
            AutomationProperties.SetHelpText(textBox, _headerCapabilityHelp.GetValueOrDefault(header, $"{FormatHeaderName(header)} field"));
        }
        else
        {
            var safe = SafeHeader(message, "This field is not valid.", 2048);
            _headerValidationErrors[header] = safe;
            textBox.BorderThickness = new Thickness(1);
            // A resource reference, rather than a fixed brush, lets the border follow later
            // changes to the DangerBrush resource.
            textBox.SetResourceReference(Control.BorderBrushProperty, "DangerBrush");
            textBox.ToolTip = safe;
            AutomationProperties.SetHelpText(textBox, safe);
        }

        // Entries are joined with two spaces, for example "To: bad address  Reply-To: bad
        // address". The line is collapsed when no header has an error.
        HeaderValidationText.Text = string.Join("  ", _headerValidationErrors.Select(pair => $"{FormatHeaderName(pair.Key)}: {pair.Value}"));
        HeaderValidationText.Visibility = _headerValidationErrors.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Errors for the raw MIME subview are dropped, so only the HTML and plain-text sources ever
    /// keep a validation message. UpdateSourceValidationText then shows the message, if any, for
    /// the subview currently selected.
    /// </summary>
    internal void SetSourceValidationError(EmailSourceSubview subview, string? message)
    {
        if (subview == EmailSourceSubview.RawMime)
        {
            return;
        }
        if (string.IsNullOrWhiteSpace(message))
        {
            _sourceValidationErrors.Remove(subview);
        }
        else
        {
            _sourceValidationErrors[subview] = SafeHeader(message, "This body source is not valid.", 2048);
        }
        UpdateSourceValidationText();
    }

    /// <summary>
    /// Enables or disables the HTML and plain-text toggle buttons. An explicit reason replaces the
    /// default tooltip. If the subview now showing has just become unavailable, the view falls back
    /// to raw MIME without taking focus.
    /// </summary>
    internal void SetBodySourceAvailability(
        bool htmlAvailable,
        bool plainTextAvailable,
        string? htmlReason = null,
        string? plainTextReason = null)
    {
        _htmlSourceAvailable = htmlAvailable;
        _plainTextSourceAvailable = plainTextAvailable;
        HtmlSourceButton.IsEnabled = htmlAvailable;
        PlainTextSourceButton.IsEnabled = plainTextAvailable;
        HtmlSourceButton.ToolTip = string.IsNullOrWhiteSpace(htmlReason)
            ? htmlAvailable ? "HTML body source" : "This message has no HTML body alternative."
            : SafeHeader(htmlReason, string.Empty, 2048);
        PlainTextSourceButton.ToolTip = string.IsNullOrWhiteSpace(plainTextReason)
            ? plainTextAvailable ? "Plain-text body alternative" : "This message has no plain-text body alternative."
            : SafeHeader(plainTextReason, string.Empty, 2048);
        // && binds tighter than ||, so this reads as (Html and HTML unavailable) or (PlainText and
        // plain text unavailable).
        if (_sourceSubview == EmailSourceSubview.Html && !htmlAvailable ||
            _sourceSubview == EmailSourceSubview.PlainText && !plainTextAvailable)
        {
            SetSourceSubview(EmailSourceSubview.RawMime, focus: false);
        }
        UpdateSourceSubviewChrome();
    }

    /// <summary>
    /// Loads authoring values into the header boxes with draft changes suppressed, so HeaderChanged
    /// is not raised for them. ValidateAuthoringHeaderText throws on an over-long value. Fields set
    /// before that value keep their new text, and the finally block still clears the flag.
    /// </summary>
    internal void SetEditableHeaders(
        string? subject,
        string? from,
        string? to,
        string? cc,
        string? bcc,
        string? replyTo)
    {
        _suppressDraftChanges = true;
        try
        {
            SubjectText.Text = ValidateAuthoringHeaderText(subject);
            FromText.Text = ValidateAuthoringHeaderText(from);
            ToText.Text = ValidateAuthoringHeaderText(to);
            CcText.Text = ValidateAuthoringHeaderText(cc);
            BccText.Text = ValidateAuthoringHeaderText(bcc);
            ReplyToText.Text = ValidateAuthoringHeaderText(replyTo);
            UpdateOptionalHeaderVisibility();
            // In authoring mode the automation names become plain field labels instead of the
            // "Subject: value" form set by SetPresentation.
            AutomationProperties.SetName(SubjectText, "Subject");
            AutomationProperties.SetName(FromText, "From, exactly one mailbox");
            AutomationProperties.SetName(ToText, "To recipients");
            AutomationProperties.SetName(CcText, "Cc recipients");
            AutomationProperties.SetName(BccText, "Bcc recipients");
            AutomationProperties.SetName(ReplyToText, "Reply-To recipients");
        }
        finally
        {
            _suppressDraftChanges = false;
        }
    }

    /// <summary>
    /// Replaces both body-source texts with draft events suppressed. The visual plain-text box is
    /// updated only when it is the editable body in view, that is when no HTML is showing and the
    /// box is not read-only.
    /// </summary>
    internal void SetEditableBodySources(string? html, string? plainText)
    {
        _suppressDraftChanges = true;
        try
        {
            SetEditorText(HtmlSourceEditor, html ?? string.Empty);
            SetEditorText(PlainTextSourceEditor, plainText ?? string.Empty);
            if (!_showingHtml && !PlainTextBody.IsReadOnly)
            {
                PlainTextBody.Text = plainText ?? string.Empty;
            }
        }
        finally
        {
            _suppressDraftChanges = false;
        }
    }

    /// <summary>
    /// Switches the source pane to one editor. Undefined enum values throw, and a subview not
    /// marked available falls back to raw MIME. SourceSubviewChanged is raised on every call, even
    /// when the subview does not change. Focus moves only when the source pane is showing.
    /// </summary>
    internal void SetSourceSubview(EmailSourceSubview subview, bool focus = true)
    {
        if (!Enum.IsDefined(subview))
        {
            throw new ArgumentOutOfRangeException(nameof(subview));
        }
        if ((subview == EmailSourceSubview.Html && !_htmlSourceAvailable) ||
            (subview == EmailSourceSubview.PlainText && !_plainTextSourceAvailable))
        {
            subview = EmailSourceSubview.RawMime;
        }

        _sourceSubview = subview;
        HtmlSourceEditor.Visibility = subview == EmailSourceSubview.Html ? Visibility.Visible : Visibility.Collapsed;
        PlainTextSourceEditor.Visibility = subview == EmailSourceSubview.PlainText ? Visibility.Visible : Visibility.Collapsed;
        SourceEditor.Visibility = subview == EmailSourceSubview.RawMime ? Visibility.Visible : Visibility.Collapsed;
        UpdateSourceSubviewChrome();
        SourceSubviewChanged?.Invoke(this, new EmailSourceSubviewChangedEventArgs(subview));
        if (focus && SourcePane.Visibility == Visibility.Visible)
        {
            ActiveSourceEditor.Focus();
        }
    }

    /// <summary>
    /// Picks the first subview that is both available and editable, trying HTML, then plain text,
    /// then raw MIME. Non-editable documents always get raw MIME. For example, HTML available but
    /// read-only with plain text available and editable gives PlainText.
    /// </summary>
    internal void SetDefaultSourceSubview(bool canEditDocument)
    {
        var subview = canEditDocument
            ? _htmlSourceAvailable && _htmlSourceEditable
                ? EmailSourceSubview.Html
                : _plainTextSourceAvailable && _plainTextSourceEditable
                    ? EmailSourceSubview.PlainText
                    : EmailSourceSubview.RawMime
            : EmailSourceSubview.RawMime;
        SetSourceSubview(subview, focus: false);
    }

    /// <summary>
    /// Escapes invisible characters with CreateSafeRawSourceProjection before display.
    /// SetSafeSourceProjection takes text that is already escaped and shows it as is.
    /// </summary>
    internal void SetSourceText(string source)
    {
        ArgumentNullException.ThrowIfNull(source);
        SetSafeSourceProjection(CreateSafeRawSourceProjection(source));
    }

    internal void SetSafeSourceProjection(string source)
    {
        ArgumentNullException.ThrowIfNull(source);
        // Resetting the caret to 0 opens each new projection at its start instead of at a leftover
        // offset.
        SourceEditor.Text = source;
        SourceEditor.CaretOffset = 0;
    }

    /// <summary>
    /// Placeholder text in the raw MIME editor while a projection is being prepared. The next
    /// SetSourceText or SetSafeSourceProjection call replaces it.
    /// </summary>
    internal void ShowSourceLoading()
    {
        SourceEditor.Text = "Preparing a display-safe raw-byte projection…";
        SourceEditor.CaretOffset = 0;
    }

    /// <summary>
    /// Read and Visual share a layout. Write gives the whole width to the source pane. Split shows
    /// both panes, separated by a 1px splitter column. Any other value throws before the layout
    /// changes.
    /// </summary>
    internal void SetMode(EditorMode mode)
    {
        switch (mode)
        {
            case EditorMode.Read:
            case EditorMode.Visual:
                VisualColumn.Width = new GridLength(1, GridUnitType.Star);
                SplitterColumn.Width = new GridLength(0);
                SourceColumn.Width = new GridLength(0);
                VisualPane.Visibility = Visibility.Visible;
                BodySplitter.Visibility = Visibility.Collapsed;
                SourcePane.Visibility = Visibility.Collapsed;
                break;
            case EditorMode.Write:
                VisualColumn.Width = new GridLength(0);
                SplitterColumn.Width = new GridLength(0);
                SourceColumn.Width = new GridLength(1, GridUnitType.Star);
                VisualPane.Visibility = Visibility.Collapsed;
                BodySplitter.Visibility = Visibility.Collapsed;
                SourcePane.Visibility = Visibility.Visible;
                break;
            case EditorMode.Split:
                VisualColumn.Width = new GridLength(1, GridUnitType.Star);
                SplitterColumn.Width = new GridLength(1);
                SourceColumn.Width = new GridLength(1, GridUnitType.Star);
                VisualPane.Visibility = Visibility.Visible;
                BodySplitter.Visibility = Visibility.Visible;
                SourcePane.Visibility = Visibility.Visible;
                break;
            default:
                throw new ArgumentOutOfRangeException(nameof(mode));
        }
    }

    internal void ShowBodyLoading()
    {
        BodyStateTitle.Text = "Opening message";
        BodyStateMessage.Text = "Preparing the protected email body surface…";
        BodyState.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Only switches the visible surface and records _showingHtml. It loads nothing into the web
    /// view.
    /// </summary>
    internal void ShowHtmlBody()
    {
        _showingHtml = true;
        HtmlBodyHost.Visibility = Visibility.Visible;
        PlainTextBody.Visibility = Visibility.Collapsed;
        BodyState.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Read-only boxes get a preview capped by CreateBoundedPlainTextPreview, while editable boxes
    /// get the full text unchanged. Suppression keeps this assignment from raising a
    /// plain-visual-typing BodySourceChanged.
    /// </summary>
    internal void ShowPlainTextBody(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        _showingHtml = false;
        _suppressDraftChanges = true;
        try
        {
            PlainTextBody.Text = PlainTextBody.IsReadOnly
                ? CreateBoundedPlainTextPreview(text)
                : text;
        }
        finally
        {
            _suppressDraftChanges = false;
        }
        PlainTextBody.Visibility = Visibility.Visible;
        HtmlBodyHost.Visibility = Visibility.Collapsed;
        BodyState.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Hides both body surfaces and shows the status panel. _showingHtml is cleared, so
    /// FocusDocument and ResolveEditingTarget stop targeting the browser.
    /// </summary>
    internal void ShowEmptyBody(string message = "This message has no displayable body.")
    {
        _showingHtml = false;
        HtmlBodyHost.Visibility = Visibility.Collapsed;
        PlainTextBody.Visibility = Visibility.Collapsed;
        BodyStateTitle.Text = "No message body";
        BodyStateMessage.Text = message;
        BodyState.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Same state change as ShowEmptyBody, with an error title.
    /// </summary>
    internal void ShowBodyError(string message)
    {
        _showingHtml = false;
        HtmlBodyHost.Visibility = Visibility.Collapsed;
        PlainTextBody.Visibility = Visibility.Collapsed;
        BodyStateTitle.Text = "Message body preview is unavailable";
        BodyStateMessage.Text = message;
        BodyState.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Adds up to 16 distinct appended warnings per presentation, each sanitized to 1024 characters
    /// and deduplicated on its sanitized text. Nothing is redrawn unless at least one new warning
    /// was kept.
    /// </summary>
    internal void AppendWarnings(IEnumerable<string> warnings)
    {
        ArgumentNullException.ThrowIfNull(warnings);
        var changed = false;
        foreach (var warning in warnings)
        {
            if (_appendedWarnings.Count >= 16 || string.IsNullOrWhiteSpace(warning))
            {
                continue;
            }

            var safe = SafeHeader(warning, string.Empty, 1024);
            if (safe.Length == 0 || !_appendedWarningKeys.Add(safe))
            {
                continue;
            }

            _appendedWarnings.Add(safe);
            changed = true;
        }

        if (!changed)
        {
            return;
        }

        // A base text of "None" is dropped so it is not shown before real warnings. For example, a
        // base of "None" and inputs ["A", "A", " "] give " A" after the join, which SafeHeader
        // reduces to "A".
        var baseline = string.Equals(_baseWarningsText, "None", StringComparison.Ordinal)
            ? string.Empty
            : _baseWarningsText;
        WarningsText.Text = SafeHeader(string.Join(" ", new[] { baseline }.Concat(_appendedWarnings)), "None", 4096);
        AutomationProperties.SetName(WarningsText, "Message warnings: " + WarningsText.Text);
    }

    /// <summary>
    /// The web-view lifecycle and messaging methods below pass straight through to the wrapped
    /// HtmlEditorView.
    /// </summary>
    internal Task InitializeWebViewAsync(
        HtmlWebViewSecuritySession security,
        CancellationToken cancellationToken = default)
        => _htmlBodyView.InitializeWebViewAsync(security, cancellationToken);

    internal Task NavigateAsync(
        HtmlTrustedShellDocument shell,
        CancellationToken cancellationToken = default)
        => _htmlBodyView.NavigateAsync(shell, cancellationToken);

    internal Task PostMessageAsync(string json, CancellationToken cancellationToken = default)
        => _htmlBodyView.PostMessageAsync(json, cancellationToken);

    internal Task SetActiveAsync(bool active, CancellationToken cancellationToken = default)
        => _htmlBodyView.SetActiveAsync(active, cancellationToken);

    internal Task RecoverWebViewAsync(
        HtmlWebViewSecuritySession security,
        CancellationToken cancellationToken = default)
        => _htmlBodyView.RecoverWebViewAsync(security, cancellationToken);

    /// <summary>
    /// Chooses where focus lands, in order: the active source editor in Write mode, or in Split
    /// mode when the source pane had focus last. Next comes the last focused header, if it is
    /// visible and editable. Then the HTML view, then the visible plain-text box, and finally the
    /// control itself.
    /// </summary>
    internal void FocusDocument(EditorMode mode)
    {
        if (mode == EditorMode.Write ||
            (mode == EditorMode.Split && _lastFocusedSource))
        {
            ActiveSourceEditor.Focus();
            return;
        }

        var header = _focusedHeader;
        if (header is not null && header.IsVisible && !header.IsReadOnly)
        {
            header.Focus();
            return;
        }

        if (_showingHtml)
        {
            _htmlBodyView.FocusDocument(EditorMode.Read);
            return;
        }

        if (PlainTextBody.Visibility == Visibility.Visible)
        {
            PlainTextBody.Focus();
            return;
        }

        Focus();
    }

    internal void FocusSubject()
    {
        SubjectText.Focus();
        SubjectText.SelectAll();
    }

    /// <summary>
    /// A lazy iterator, so highlights are shown only as the caller enumerates. Headers and the
    /// plain-text box come first, then all three source editors, including hidden ones. Only
    /// non-null highlight handles are yielded.
    /// </summary>
    internal IEnumerable<IDisposable> PresentFindHighlights(string query)
    {
        foreach (var presenter in EditableHeaderFields.Append(PlainTextBody))
        {
            if (FindHighlights.Show(presenter, query) is { } presenterHighlight)
            {
                yield return presenterHighlight;
            }
        }

        foreach (var editor in new[] { SourceEditor, HtmlSourceEditor, PlainTextSourceEditor })
        {
            if (FindHighlights.Show(editor, query) is { } highlight)
            {
                yield return highlight;
            }
        }
    }

    /// <summary>
    /// Searches the active source editor from its current selection. On a match, the callback
    /// selects it and scrolls to the line that contains its start.
    /// </summary>
    internal bool FindInSource(string query, bool backwards)
    {
        var editor = ActiveSourceEditor;
        return FindInTextEditor(
            editor.Text,
            query,
            backwards,
            editor.SelectionStart,
            editor.SelectionLength,
            (start, length) =>
            {
                editor.Select(start, length);
                editor.ScrollToLine(editor.Document.GetLineByOffset(start).LineNumber);
            });
    }

    /// <summary>
    /// TextBox line indexes are zero-based, which matches what TextBox.ScrollToLine expects.
    /// </summary>
    internal bool FindInPlainText(string query, bool backwards)
    {
        return FindInTextEditor(
            PlainTextBody.Text,
            query,
            backwards,
            PlainTextBody.SelectionStart,
            PlainTextBody.SelectionLength,
            (start, length) =>
            {
                PlainTextBody.Select(start, length);
                PlainTextBody.ScrollToLine(PlainTextBody.GetLineIndexFromCharacterIndex(start));
            });
    }

    internal void SelectAllSource() => ActiveSourceEditor.SelectAll();

    /// <summary>
    /// Writes into a read-only editor are ignored without any signal.
    /// </summary>
    internal void ReplaceActiveSourceSelection(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        if (!ActiveSourceEditor.IsReadOnly)
        {
            ActiveSourceEditor.SelectedText = text;
        }
    }

    /// <summary>
    /// A focused header box wins. Otherwise Write mode targets the active source editor. Every
    /// other mode, Split included, targets the browser when HTML is showing and the plain-text box
    /// when it is not.
    /// </summary>
    internal IInputElement ResolveEditingTarget(EditorMode mode)
    {
        if (Keyboard.FocusedElement is TextBox header && EditableHeaderFields.Contains(header))
        {
            return header;
        }
        return mode == EditorMode.Write
            ? ActiveSourceEditor
            : _showingHtml ? BrowserInputTarget : PlainTextBody;
    }

    internal string SelectedHeaderText
        => Keyboard.FocusedElement is TextBox header && EditableHeaderFields.Contains(header)
            ? header.SelectedText
            : string.Empty;

    /// <summary>
    /// Returns false, and changes nothing, when focus is not on an editable header box.
    /// </summary>
    internal bool ReplaceFocusedHeaderSelection(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        if (Keyboard.FocusedElement is not TextBox header ||
            !EditableHeaderFields.Contains(header) ||
            header.IsReadOnly)
        {
            return false;
        }
        header.SelectedText = text;
        return true;
    }

    internal bool SelectAllFocusedHeader()
    {
        if (Keyboard.FocusedElement is not TextBox header || !EditableHeaderFields.Contains(header))
        {
            return false;
        }
        header.SelectAll();
        return true;
    }

    internal void SelectAllPlainText() => PlainTextBody.SelectAll();

    internal void ReplacePlainTextSelection(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        if (!PlainTextBody.IsReadOnly)
        {
            PlainTextBody.SelectedText = text;
        }
    }

    /// <summary>
    /// Selects a range in a header only if the text there still equals expectedText, so a range
    /// computed against older text is rejected with false. Refreshing visibility first makes sure a
    /// Cc, Bcc or Reply-To row holding text is shown before it is selected and focused.
    /// </summary>
    internal bool NavigateToHeaderRange(EmailEditableHeader header, int start, int length, string expectedText)
    {
        var textBox = GetHeaderTextBox(header);
        if (!IsExpectedRange(textBox.Text, start, length, expectedText))
        {
            return false;
        }
        UpdateOptionalHeaderVisibility();
        textBox.Select(start, length);
        textBox.BringIntoView();
        textBox.Focus();
        return true;
    }

    /// <summary>
    /// The subview switch happens before the check and stays in effect even when it fails. An
    /// unavailable subview falls back to raw MIME, and the range is then checked against that
    /// editor's text.
    /// </summary>
    internal bool NavigateToSourceRange(EmailSourceSubview subview, int start, int length, string expectedText)
    {
        SetSourceSubview(subview, focus: false);
        var editor = ActiveSourceEditor;
        if (!IsExpectedRange(editor.Text, start, length, expectedText))
        {
            return false;
        }
        editor.Select(start, length);
        editor.ScrollToLine(editor.Document.GetLineByOffset(start).LineNumber);
        editor.Focus();
        return true;
    }

    /// <summary>
    /// The bounds checks run before Substring. For example, with text "abc", start 1, length 2 and
    /// expected "bc" the result is true, and start 2 with length 2 is rejected because 4 &gt; 3.
    /// </summary>
    private static bool IsExpectedRange(string text, int start, int length, string expectedText)
        => start >= 0 &&
           length >= 0 &&
           start + length <= text.Length &&
           string.Equals(text.Substring(start, length), expectedText, StringComparison.Ordinal);

    /// <summary>
    /// Zoom is clamped to 25–400%. The body font never drops below 9. At 50%, 16 × 50 / 100 = 8 is
    /// raised to 9, so the source scale is 9 / 16 = 0.5625. At 400%, the scale is 4.
    /// </summary>
    internal void SetZoom(int percent)
    {
        var bounded = Math.Clamp(percent, 25, 400);
        _htmlBodyView.SetZoom(bounded);
        PlainTextBody.FontSize = Math.Max(9, BaseBodyFontSize * bounded / 100);
        var scale = Math.Max(9, BaseSourceFontSize * bounded / 100) / BaseSourceFontSize;
        SourceTypographyTransformer.ApplyZoom(SourceEditor, scale);
        SourceTypographyTransformer.ApplyZoom(HtmlSourceEditor, scale);
        SourceTypographyTransformer.ApplyZoom(PlainTextSourceEditor, scale);
    }

    /// <summary>
    /// Maps the current subview to its editor, with raw MIME as the default arm.
    /// </summary>
    private TextEditor ActiveSourceEditor => _sourceSubview switch
    {
        EmailSourceSubview.Html => HtmlSourceEditor,
        EmailSourceSubview.PlainText => PlainTextSourceEditor,
        _ => SourceEditor
    };

    /// <summary>
    /// Builds a new list on each access, in the order that the find highlights visit the headers.
    /// </summary>
    private IReadOnlyList<TextBox> EditableHeaderFields
        => [SubjectText, FromText, ToText, CcText, BccText, ReplyToText];

    private TextBox GetHeaderTextBox(EmailEditableHeader header) => header switch
    {
        EmailEditableHeader.Subject => SubjectText,
        EmailEditableHeader.From => FromText,
        EmailEditableHeader.To => ToText,
        EmailEditableHeader.Cc => CcText,
        EmailEditableHeader.Bcc => BccText,
        EmailEditableHeader.ReplyTo => ReplyToText,
        _ => throw new ArgumentOutOfRangeException(nameof(header))
    };

    /// <summary>
    /// Cc, Bcc and Reply-To rows are shown while headers are editable or when they hold text.
    /// </summary>
    private void UpdateOptionalHeaderVisibility()
    {
        SetOptionalHeaderVisibility(CcHeaderRow, CcLabel, CcText, _headersEditable || CcText.Text.Length > 0);
        SetOptionalHeaderVisibility(BccHeaderRow, BccLabel, BccText, _headersEditable || BccText.Text.Length > 0);
        SetOptionalHeaderVisibility(ReplyToHeaderRow, ReplyToLabel, ReplyToText, _headersEditable || ReplyToText.Text.Length > 0);
    }

    /// <summary>
    /// The row height is set to 0 as well as the elements being hidden, so the grid leaves no empty
    /// gap.
    /// </summary>
    private static void SetOptionalHeaderVisibility(RowDefinition row, UIElement label, UIElement value, bool visible)
    {
        row.Height = visible ? GridLength.Auto : new GridLength(0);
        label.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        value.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Syncs the three toggle buttons, the notice line and its automation name to the current
    /// subview, then refreshes the validation line for it.
    /// </summary>
    private void UpdateSourceSubviewChrome()
    {
        HtmlSourceButton.IsChecked = _sourceSubview == EmailSourceSubview.Html;
        PlainTextSourceButton.IsChecked = _sourceSubview == EmailSourceSubview.PlainText;
        RawMimeSourceButton.IsChecked = _sourceSubview == EmailSourceSubview.RawMime;
        SourceSubviewNotice.Text = _sourceSubview switch
        {
            EmailSourceSubview.Html => _htmlSourceEditable
                ? "Editable HTML body source · opaque MIME resources and attachments stay outside this editor"
                : "HTML body source is read only for this message · Raw MIME remains available",
            EmailSourceSubview.PlainText => _plainTextSourceEditable
                ? "Editable plain-text alternative · this is distinct from the HTML body"
                : "Plain-text alternative is read only or absent for this message",
            _ => "Read-only prospective Raw MIME · reflects validated unsaved semantic edits; invisible control bytes are escaped"
        };
        AutomationProperties.SetName(SourceSubviewNotice, SourceSubviewNotice.Text);
        UpdateSourceValidationText();
    }

    /// <summary>
    /// Shows the stored error only for the subview currently selected. Errors for the other subview
    /// stay stored until that subview is shown.
    /// </summary>
    private void UpdateSourceValidationText()
    {
        var isInvalid = _sourceValidationErrors.TryGetValue(_sourceSubview, out var validationError);
        SourceValidationText.Text = isInvalid ? validationError! : string.Empty;
        SourceValidationText.Visibility = isInvalid ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Uses the enum name as is, except that ReplyTo becomes "Reply-To".
    /// </summary>
    private static string FormatHeaderName(EmailEditableHeader header)
        => header == EmailEditableHeader.ReplyTo ? "Reply-To" : header.ToString();

    /// <summary>
    /// An identical value is skipped, which leaves the caret and scroll position untouched.
    /// Otherwise the caret is clamped to the new length: a caret at 120 with 80 characters of new
    /// text ends at 80.
    /// </summary>
    private static void SetEditorText(TextEditor editor, string value)
    {
        if (string.Equals(editor.Text, value, StringComparison.Ordinal))
        {
            return;
        }
        var caret = Math.Min(editor.CaretOffset, value.Length);
        editor.Text = value;
        editor.CaretOffset = caret;
    }

    /// <summary>
    /// Null becomes empty. Text over EmailAuthoringLimits.MaxEditableHeaderCharacters throws
    /// instead of being truncated.
    /// </summary>
    private static string ValidateAuthoringHeaderText(string? value)
    {
        value ??= string.Empty;
        if (value.Length > EmailAuthoringLimits.MaxEditableHeaderCharacters)
        {
            throw new InvalidDataException("The email header exceeds the bounded authoring surface limit.");
        }
        return value;
    }

    /// <summary>
    /// Only the first call proceeds. Events are unhooked before the inner view is disposed, so
    /// nothing it raises during disposal is re-raised from here.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        _htmlBodyView.ActivationRequested -= HtmlBodyView_ActivationRequested;
        _htmlBodyView.ActiveStateChanged -= HtmlBodyView_ActiveStateChanged;
        _htmlBodyView.WebMessageReceived -= HtmlBodyView_WebMessageReceived;
        _htmlBodyView.RendererUnavailable -= HtmlBodyView_RendererUnavailable;
        await _htmlBodyView.DisposeAsync();
    }

    /// <summary>
    /// Finds text case-insensitively under the current culture and wraps once. For example, with
    /// text "abcabc", query "abc" and selection (3, 3), a forward search starts at 6, finds
    /// nothing, then retries from 0 and selects (0, 3). A backward search from selection (3, 3)
    /// starts at 2 and finds 0. An empty query or empty text returns false.
    /// </summary>
    private static bool FindInTextEditor(
        string text,
        string query,
        bool backwards,
        int selectionStart,
        int selectionLength,
        Action<int, int> select)
    {
        if (string.IsNullOrEmpty(query) || text.Length == 0)
        {
            return false;
        }

        var comparison = StringComparison.CurrentCultureIgnoreCase;
        int matchIndex;
        if (backwards)
        {
            // A selection starting at 0 begins a backward search from the last character, which is
            // why no wrap retry is needed in that case.
            var searchStart = selectionStart > 0 ? selectionStart - 1 : text.Length - 1;
            matchIndex = text.LastIndexOf(query, searchStart, comparison);
            if (matchIndex < 0 && searchStart < text.Length - 1)
            {
                matchIndex = text.LastIndexOf(query, comparison);
            }
        }
        else
        {
            var searchStart = Math.Min(text.Length, selectionStart + selectionLength);
            matchIndex = text.IndexOf(query, searchStart, comparison);
            if (matchIndex < 0 && searchStart > 0)
            {
                matchIndex = text.IndexOf(query, comparison);
            }
        }
        if (matchIndex < 0)
        {
            return false;
        }

        select(matchIndex, query.Length);
        return true;
    }

    /// <summary>
    /// Collapses untrusted text to a single display line. Blank input returns the fallback. Line
    /// and paragraph separators, control, format and surrogate runes are dropped. Runs of
    /// whitespace become one space, with no leading space. Output stops once the builder reaches
    /// maximumCharacters UTF-16 units, and "…" is added whenever the input is longer than the
    /// limit.
    /// </summary>
    internal static string SafeHeader(string? value, string fallback, int maximumCharacters)
    {
        ArgumentNullException.ThrowIfNull(fallback);
        if (maximumCharacters <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(maximumCharacters));
        }
        if (string.IsNullOrWhiteSpace(value))
        {
            return fallback;
        }

        var builder = new StringBuilder(Math.Min(value.Length, maximumCharacters));
        var lastWasSpace = false;
        foreach (var rune in value.EnumerateRunes())
        {
            if (builder.Length >= maximumCharacters)
            {
                break;
            }

            // Tab, CR and LF fall in the Control category, so they are dropped rather than turned
            // into spaces: "a\tb" becomes "ab", while "a \n b" becomes "a b".
            var category = Rune.GetUnicodeCategory(rune);
            var isInvisibleFormatting =
                category is UnicodeCategory.LineSeparator or UnicodeCategory.ParagraphSeparator or
                UnicodeCategory.Control or UnicodeCategory.Format or UnicodeCategory.Surrogate;
            if (isInvisibleFormatting)
            {
                continue;
            }

            if (Rune.IsWhiteSpace(rune))
            {
                if (!lastWasSpace && builder.Length > 0)
                {
                    builder.Append(' ');
                    lastWasSpace = true;
                }
                continue;
            }

            builder.Append(rune.ToString());
            lastWasSpace = false;
        }

        // If everything was dropped or was whitespace, the fallback is returned instead of an
        // empty string.
        var result = builder.ToString().Trim();
        if (result.Length == 0)
        {
            return fallback;
        }
        return value.Length > maximumCharacters ? result + "…" : result;
    }

    internal static string CreateSafeRawSourceProjection(string source)
    {
        ArgumentNullException.ThrowIfNull(source);
        var builder = new StringBuilder(source.Length);
        foreach (var rune in source.EnumerateRunes())
        {
            switch (rune.Value)
            {
                case 0x09 or 0x0a or 0x0d:
                    builder.Append(rune.ToString());
                    continue;
            }

            var category = Rune.GetUnicodeCategory(rune);
            var requiresEscaping =
                category is UnicodeCategory.LineSeparator or UnicodeCategory.ParagraphSeparator or
                UnicodeCategory.Control or UnicodeCategory.Format or UnicodeCategory.Surrogate;
            if (!requiresEscaping)
            {
                builder.Append(rune.ToString());
                continue;
            }

            builder.Append(rune.Value <= 0xff
                ? $"\\x{rune.Value:X2}"
                : $"\\u{{{rune.Value:X}}}");
        }
        return builder.ToString();
    }

    /// <summary>
    /// Text of at most 524,288 UTF-16 units is returned as is. Longer text is cut to that length
    /// and followed by a notice.
    /// </summary>
    internal static string CreateBoundedPlainTextPreview(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        const int displayLimit = 512 * 1024;
        if (text.Length <= displayLimit)
        {
            return text;
        }

        var prefixLength = displayLimit;
        // Backs off one unit when the cut would separate a surrogate pair, so the preview never
        // ends on a lone high surrogate. text[prefixLength] is in range because this line runs
        // only when the text is longer than the limit.
        if (char.IsHighSurrogate(text[prefixLength - 1]) && char.IsLowSurrogate(text[prefixLength]))
        {
            prefixLength--;
        }
        return string.Concat(
            text.AsSpan(0, prefixLength),
            "\r\n\r\n[Plain-text preview stopped at the 512 KiB display limit. The workspace retains the complete immutable EML bytes; Source mode shows a bounded display-safe projection.]");
    }

    /// <summary>
    /// The four forwarders below re-raise the inner view's events with this control as the sender.
    /// </summary>
    private void HtmlBodyView_ActivationRequested(object? sender, EventArgs args)
        => ActivationRequested?.Invoke(this, EventArgs.Empty);

    private void HtmlBodyView_ActiveStateChanged(object? sender, bool active)
        => ActiveStateChanged?.Invoke(this, active);

    private void HtmlBodyView_WebMessageReceived(object? sender, HtmlWebMessageReceivedEventArgs args)
        => WebMessageReceived?.Invoke(this, args);

    private void HtmlBodyView_RendererUnavailable(object? sender, string message)
        => RendererUnavailable?.Invoke(this, message);

    /// <summary>
    /// Each source editor's focus handler records that the source pane had focus last and which
    /// subview it was.
    /// </summary>
    private void SourceEditor_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs args)
        => MarkSourcePaneFocused(EmailSourceSubview.RawMime);

    private void HtmlSourceEditor_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs args)
        => MarkSourcePaneFocused(EmailSourceSubview.Html);

    private void PlainTextSourceEditor_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs args)
        => MarkSourcePaneFocused(EmailSourceSubview.PlainText);

    /// <summary>
    /// Marks the visual side as last focused and forgets any remembered header, so FocusDocument
    /// will not return to one.
    /// </summary>
    private void PlainTextBody_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs args)
    {
        _lastFocusedSource = false;
        _focusedHeader = null;
        PaneFocused?.Invoke(this, new EmailEditorPaneFocusedEventArgs(isVisual: true));
    }

    /// <summary>
    /// Remembers the box, so FocusDocument can return to it. PaneFocused is raised only for the six
    /// known header boxes.
    /// </summary>
    private void EditableHeader_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs args)
    {
        _lastFocusedSource = false;
        _focusedHeader = sender as TextBox;
        if (TryResolveHeader(sender, out var header, out _))
        {
            PaneFocused?.Invoke(this, new EmailEditorPaneFocusedEventArgs(isVisual: true, header: header));
        }
    }

    /// <summary>
    /// Reported only when the change is not code-driven, headers are editable and the sender is a
    /// known header box.
    /// </summary>
    private void EditableHeader_TextChanged(object sender, TextChangedEventArgs args)
    {
        if (_suppressDraftChanges || !_headersEditable || !TryResolveHeader(sender, out var header, out var textBox))
        {
            return;
        }

        HeaderChanged?.Invoke(this, new EmailHeaderChangedEventArgs(header, textBox.Text));
    }

    /// <summary>
    /// Only the HTML and plain-text editors raise BodySourceChanged, and only while editable. The
    /// raw MIME editor never does. The last argument tags where the edit came from.
    /// </summary>
    private void EditableSourceEditor_TextChanged(object? sender, EventArgs args)
    {
        if (_suppressDraftChanges || sender is not TextEditor editor)
        {
            return;
        }
        if (ReferenceEquals(editor, HtmlSourceEditor) && _htmlSourceEditable)
        {
            BodySourceChanged?.Invoke(this, new EmailBodySourceChangedEventArgs(
                EmailSourceSubview.Html, editor.Text, "html-source-typing"));
        }
        else if (ReferenceEquals(editor, PlainTextSourceEditor) && _plainTextSourceEditable)
        {
            BodySourceChanged?.Invoke(this, new EmailBodySourceChangedEventArgs(
                EmailSourceSubview.PlainText, editor.Text, "plain-source-typing"));
        }
    }

    /// <summary>
    /// Edits in the visual plain-text box are reported under the PlainText subview, the same
    /// subview used by the plain-text source editor, with a different origin tag.
    /// </summary>
    private void VisualPlainTextBody_TextChanged(object sender, TextChangedEventArgs args)
    {
        if (_suppressDraftChanges || PlainTextBody.IsReadOnly)
        {
            return;
        }
        BodySourceChanged?.Invoke(this, new EmailBodySourceChangedEventArgs(
            EmailSourceSubview.PlainText, PlainTextBody.Text, "plain-visual-typing"));
    }

    /// <summary>
    /// Any sender other than the HTML or plain-text button selects raw MIME. SetSourceSubview still
    /// applies the availability fallback.
    /// </summary>
    private void SourceSubviewButton_Click(object sender, RoutedEventArgs args)
    {
        var subview = ReferenceEquals(sender, HtmlSourceButton)
            ? EmailSourceSubview.Html
            : ReferenceEquals(sender, PlainTextSourceButton)
                ? EmailSourceSubview.PlainText
                : EmailSourceSubview.RawMime;
        SetSourceSubview(subview);
    }

    /// <summary>
    /// Ctrl+E requests undo, while Ctrl+Shift+E and Ctrl+D request redo. Any combination that
    /// includes Alt is ignored. Marking the key handled keeps the editor from also acting on it.
    /// </summary>
    private void EditableSourceEditor_PreviewKeyDown(object sender, KeyEventArgs args)
    {
        if (!Keyboard.Modifiers.HasFlag(ModifierKeys.Control) ||
            Keyboard.Modifiers.HasFlag(ModifierKeys.Alt))
        {
            return;
        }

        if (args.Key == Key.E)
        {
            if (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))
            {
                RedoRequested?.Invoke(this, EventArgs.Empty);
            }
            else
            {
                UndoRequested?.Invoke(this, EventArgs.Empty);
            }
            args.Handled = true;
        }
        else if (args.Key == Key.D)
        {
            RedoRequested?.Invoke(this, EventArgs.Empty);
            args.Handled = true;
        }
    }

    /// <summary>
    /// Clears the remembered header, so a later FocusDocument in a non-source case does not jump
    /// back to a header.
    /// </summary>
    private void MarkSourcePaneFocused(EmailSourceSubview subview)
    {
        _lastFocusedSource = true;
        _focusedHeader = null;
        PaneFocused?.Invoke(this, new EmailEditorPaneFocusedEventArgs(
            isVisual: false,
            sourceSubview: subview));
    }

    /// <summary>
    /// Maps a sender to its header by reference. For any other sender it returns false with Subject
    /// as a placeholder, and textBox is null when the sender is not a TextBox.
    /// </summary>
    private bool TryResolveHeader(
        object? sender,
        out EmailEditableHeader header,
        out TextBox textBox)
    {
        textBox = sender as TextBox;
        if (ReferenceEquals(textBox, SubjectText))
        {
            header = EmailEditableHeader.Subject;
        }
        else if (ReferenceEquals(textBox, FromText))
        {
            header = EmailEditableHeader.From;
        }
        else if (ReferenceEquals(textBox, ToText))
        {
            header = EmailEditableHeader.To;
        }
        else if (ReferenceEquals(textBox, CcText))
        {
            header = EmailEditableHeader.Cc;
        }
        else if (ReferenceEquals(textBox, BccText))
        {
            header = EmailEditableHeader.Bcc;
        }
        else if (ReferenceEquals(textBox, ReplyToText))
        {
            header = EmailEditableHeader.ReplyTo;
        }
        else
        {
            header = EmailEditableHeader.Subject;
            return false;
        }
        return true;
    }

    /// <summary>
    /// Enter and Space on the list show the notice that attachments cannot be opened, instead of
    /// opening anything.
    /// </summary>
    private void AttachmentsList_PreviewKeyDown(object sender, KeyEventArgs args)
    {
        if (args.Key is Key.Enter or Key.Space)
        {
            ShowAttachmentUnavailableNotice();
            args.Handled = true;
        }
    }

    private void AttachmentsList_MouseDoubleClick(object sender, MouseButtonEventArgs args)
    {
        ShowAttachmentUnavailableNotice();
        args.Handled = true;
    }

    /// <summary>
    /// Shows the notice and sets an automation name on it that states opening is unavailable.
    /// </summary>
    private void ShowAttachmentUnavailableNotice()
    {
        AttachmentNotice.Visibility = Visibility.Visible;
        AutomationProperties.SetName(AttachmentNotice, "Attachment opening is unavailable in this authoring phase.");
    }

    /// <summary>
    /// The same shortcuts as the source-editor handler, applied to key presses anywhere inside the
    /// control.
    /// </summary>
    private void EmailMessageView_PreviewKeyDown(object sender, KeyEventArgs args)
    {
        if (!Keyboard.Modifiers.HasFlag(ModifierKeys.Control) ||
            Keyboard.Modifiers.HasFlag(ModifierKeys.Alt))
        {
            return;
        }

        if (args.Key == Key.E)
        {
            if (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))
            {
                RedoRequested?.Invoke(this, EventArgs.Empty);
            }
            else
            {
                UndoRequested?.Invoke(this, EventArgs.Empty);
            }
            args.Handled = true;
        }
        else if (args.Key == Key.D)
        {
            RedoRequested?.Invoke(this, EventArgs.Empty);
            args.Handled = true;
        }
    }

    /// <summary>
    /// Asks for a draft commit when focus leaves a header box, the visual plain-text box or any
    /// AvalonEdit editor, including the read-only raw MIME editor.
    /// </summary>
    private void EmailMessageView_PreviewLostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs args)
    {
        if (args.OldFocus is TextBox textBox &&
            (EditableHeaderFields.Contains(textBox) || ReferenceEquals(textBox, PlainTextBody)) ||
            args.OldFocus is ICSharpCode.AvalonEdit.TextEditor)
        {
            DraftCommitRequested?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Below 620 pixels wide, the details panel moves under the main area at a 2:1 row ratio with a
    /// top border. At 620 or wider, it sits in a 280-pixel right column with a left border.
    /// </summary>
    private void MessageLayout_SizeChanged(object sender, SizeChangedEventArgs args)
    {
        if (args.NewSize.Width < 620)
        {
            MessageMainColumn.MinWidth = 260;
            MessageDetailsColumn.MinWidth = 0;
            MessageDetailsColumn.Width = new GridLength(0);
            MessageMainRow.Height = new GridLength(2, GridUnitType.Star);
            MessageDetailsRow.Height = new GridLength(1, GridUnitType.Star);
            Grid.SetRow(MessageDetailsPanel, 1);
            Grid.SetColumn(MessageDetailsPanel, 0);
            MessageDetailsPanel.BorderThickness = new Thickness(0, 1, 0, 0);
            return;
        }

        MessageMainColumn.MinWidth = 260;
        MessageDetailsColumn.MinWidth = 200;
        MessageDetailsColumn.Width = new GridLength(280);
        MessageMainRow.Height = new GridLength(1, GridUnitType.Star);
        MessageDetailsRow.Height = new GridLength(0);
        Grid.SetRow(MessageDetailsPanel, 0);
        Grid.SetColumn(MessageDetailsPanel, 1);
        MessageDetailsPanel.BorderThickness = new Thickness(1, 0, 0, 0);
    }
}
