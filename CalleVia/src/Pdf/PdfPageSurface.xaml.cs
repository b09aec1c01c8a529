/*
 * Shows one rendered PDF page and, on a canvas above it, draws search hits, masks and redrawn text
 * for pending history operations, selection highlights and a caret, and hosts an inline TextBox
 * editor. Every page assignment, Loaded or Unloaded event bumps a generation counter and replaces
 * the cancellation source, so only the newest asynchronous page load may refresh the view and
 * reopen a pending block edit. Mouse and key handlers convert display points to PDF space through
 * a transform built from the page descriptor and zoom, then select text blocks, open an editor or
 * forward object edits to the owning editor view model. Editor state lives in shared fields:
 * commit, cancel and page changes all end in RemoveInlineEditor, which resets that state. Typing
 * in a block editor records pending text on the owner and queues a debounced background preflight
 * whose result is dropped once stale.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using CalleVia.Services;

namespace CalleVia.Pdf;

public partial class PdfPageSurface
{
    /// <summary>
    /// Registered with a null default and the PageChanged callback, so every assignment, including
    /// one to null, closes editing for the previous page before the new one is wired up.
    /// </summary>
    public static readonly DependencyProperty PageProperty =
        DependencyProperty.Register(nameof(Page), typeof(PdfEditorPageViewModel), typeof(PdfPageSurface),
            new PropertyMetadata(null, PageChanged));

    /// <summary>
    /// True only from a single-click mouse down that opened a block editor until the matching mouse
    /// up; while set, the surface holds mouse capture and mouse moves extend the editor selection
    /// from the stored anchor.
    /// </summary>
    private bool _isInitialTextDrag;
    /// <summary>
    /// Anchor offset, in block text characters, taken from the selection built at that mouse down;
    /// drag selections always run from here to the pointer's caret offset.
    /// </summary>
    private int _initialTextDragAnchor;
    /// <summary>
    /// Block open in the block-kind editor; null for Add and Replace editors and when no editor is
    /// shown. RenderOverlay skips the selection highlight for this block because the TextBox shows
    /// its own selection.
    /// </summary>
    private PdfEditorTextBlock? _editingBlock;
    /// <summary>
    /// Background sample used as the block editor fill and passed to ReplaceTextBlock on commit; it
    /// also decides tooltip, help text and outline colour. A restored pending edit supplies its own
    /// sample instead.
    /// </summary>
    private PdfBackgroundSample _editingBackground;
    /// <summary>
    /// Block text captured when editing began; TextChanged compares the canonical editor text
    /// against it to decide whether to record or clear the owner's pending edit.
    /// </summary>
    private string _editingOriginalText = string.Empty;
    private TextBox? _inlineEditor;
    /// <summary>
    /// Outline drawn just below the block editor; like the editor it survives overlay rebuilds and
    /// is resized whenever the editor's size changes.
    /// </summary>
    private Rectangle? _inlineEditorOutline;
    /// <summary>
    /// Selects the commit path in CommitInlineEdit: AddText for Add, ReplaceTextBlock for Block,
    /// ReplaceSelection otherwise.
    /// </summary>
    private InlineEditKind _inlineEditKind;
    /// <summary>
    /// PDF-space point clicked with the AddText tool; it becomes the origin of the new text on
    /// commit.
    /// </summary>
    private PdfEditorPoint _inlineAddOrigin;
    /// <summary>
    /// Owner captured when editing began, so commit and cancel still reach it after Page changes;
    /// code falls back to Page.Owner while it is null.
    /// </summary>
    private PdfEditorViewModel? _editingOwner;
    /// <summary>
    /// Page index of the open editor, -1 when there is none; Add commits pass it to AddText.
    /// </summary>
    private int _inlinePageIndex = -1;
    /// <summary>
    /// Set by IME start and update events and cleared by the final text input; while set, Escape
    /// and commits are refused so a composition in progress is not cut off.
    /// </summary>
    private bool _isImeComposing;
    /// <summary>
    /// Records a commit refused during composition; the final composition event then queues the
    /// commit once.
    /// </summary>
    private bool _commitAfterIme;
    /// <summary>
    /// Reentrancy guard: set while SelectionChanged reselects a normalized range, so the nested
    /// SelectionChanged returns at once instead of looping.
    /// </summary>
    private bool _normalizingInlineSelection;
    /// <summary>
    /// True while the editor shows the block's line breaks projected to U+2028; conversion to
    /// canonical text, copy and paste all depend on it.
    /// </summary>
    private bool _inlineLineBreakProjection;
    /// <summary>
    /// Source for the current debounced preflight; each new keystroke or editor removal cancels and
    /// replaces or clears it.
    /// </summary>
    private CancellationTokenSource? _liveValidationCancellation;
    /// <summary>
    /// Incremented for every queued preflight and every editor removal; a finishing preflight
    /// applies its result only if the value still matches its own.
    /// </summary>
    private long _liveValidationGeneration;
    /// <summary>
    /// Incremented on every Page change and on Unload; asynchronous loads compare their captured
    /// value against it before touching the view.
    /// </summary>
    private long _pageAssignmentGeneration;
    private CancellationTokenSource? _pageAssignmentCancellation;
    /// <summary>
    /// Last item status announced; a LiveRegionChanged event is raised only when the status text
    /// differs, so redraws with unchanged status stay silent.
    /// </summary>
    private string _lastAutomationStatus = string.Empty;
    public PdfPageSurface() => InitializeComponent();

    public PdfEditorPageViewModel? Page
    {
        get => (PdfEditorPageViewModel?)GetValue(PageProperty);
        set => SetValue(PageProperty, value);
    }

    protected override void OnDpiChanged(DpiScale oldDpi, DpiScale newDpi)
    {
        base.OnDpiChanged(oldDpi, newDpi);
        // DPI is appearance only. Display coordinates remain derived from the
        // stable PDF geometry, so monitor-scale changes cannot desynchronize
        // selection, hit testing, location maps, or write-time mutation checks.
        Page?.Owner.SetDeviceScale(newDpi.DpiScaleX);
    }

    /// <summary>
    /// Built anew on every read from the effective descriptor and current zoom, so no stale
    /// transform survives a zoom change; null while there is no page.
    /// </summary>
    private PdfCoordinateTransform? CoordinateTransform => Page is null
        ? null
        : new PdfCoordinateTransform(Page.EffectiveDescriptor, Page.Owner.ZoomScale);

    private static void PageChanged(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs args)
    {
        var surface = (PdfPageSurface)dependencyObject;
        // Any open edit is committed first; when the commit is refused (IME composition or a
        // failed edit), the editor is still removed but the owner's pending block edit is kept, so
        // RestorePendingBlockEdit can reopen it later.
        if (!surface.CommitInlineEdit())
        {
            surface.DetachInlineEditorPreservingPending();
        }
        // Capture and drag state are cleared so a drag begun on the previous page cannot keep
        // extending a selection on the new one.
        surface.ReleaseMouseCapture();
        surface._isInitialTextDrag = false;
        surface.CancelAssignedPageRequest();
        // The old request is cancelled and the generation bumped before anything else, so an
        // in-flight load for the previous page fails its generation check; this happens even when
        // the new value is null.
        long assignmentGeneration = Interlocked.Increment(ref surface._pageAssignmentGeneration);

        if (args.OldValue is PdfEditorPageViewModel oldPage)
        {
            oldPage.PropertyChanged -= surface.Page_PropertyChanged;
            // Unsubscribing before the owner unloads the old page keeps its later property changes
            // from redrawing this surface.
            oldPage.Owner.OnPageUnloaded(oldPage);
        }
        if (args.NewValue is PdfEditorPageViewModel newPage)
        {
            newPage.PropertyChanged += surface.Page_PropertyChanged;
            AutomationProperties.SetName(surface, newPage.AccessibleName);
            AutomationProperties.SetHelpText(surface, "Click text to place the caret. Drag or hold Shift to select, type or paste normally, and press Ctrl+Enter to commit.");
        }

        surface.RefreshVisualState();
        // A load starts here only if the surface is already in the tree; otherwise the Loaded
        // handler starts it with the generation set just above.
        if (surface.IsLoaded && args.NewValue is PdfEditorPageViewModel page)
        {
            var cancellation = surface.BeginAssignedPageRequest();
            surface.EnsureAssignedPageAsync(page, assignmentGeneration, cancellation);
        }
    }

    /// <summary>
    /// Reads the generation without incrementing it, so the value matches the one PageChanged last
    /// set; async void, with all failures handled inside EnsureAssignedPageCoreAsync.
    /// </summary>
    private async void PdfPageSurface_Loaded(object sender, RoutedEventArgs e)
    {
        var page = Page;
        if (page is null) return;
        long generation = Volatile.Read(ref _pageAssignmentGeneration);
        var cancellation = BeginAssignedPageRequest();
        await EnsureAssignedPageCoreAsync(page, generation, cancellation);
    }

    /// <summary>
    /// Yields at Loaded priority first so layout for the newly assigned page can run before the
    /// load request; async void because PageChanged cannot await, and the core method catches its
    /// own exceptions.
    /// </summary>
    private async void EnsureAssignedPageAsync(
        PdfEditorPageViewModel page,
        long assignmentGeneration,
        CancellationToken assignmentToken)
    {
        await Dispatcher.Yield(DispatcherPriority.Loaded);
        await EnsureAssignedPageCoreAsync(page, assignmentGeneration, assignmentToken);
    }

    private async Task EnsureAssignedPageCoreAsync(
        PdfEditorPageViewModel page,
        long assignmentGeneration,
        CancellationToken assignmentToken)
    {
        try
        {
            // Stops before any work when the surface was unloaded, a newer assignment superseded
            // this one, or Page now holds a different page.
            if (!IsLoaded || assignmentGeneration != Volatile.Read(ref _pageAssignmentGeneration) ||
                !ReferenceEquals(Page, page)) return;
            // The device scale is pushed to the owner before loading so the request uses the
            // monitor's current DPI.
            page.Owner.SetDeviceScale(VisualTreeHelper.GetDpi(this).DpiScaleX);
            await page.Owner.EnsurePageForActiveViewAsync(page, assignmentToken);

            // When the first request returned without an image or an error and the page is still
            // current, the method yields at Render priority and asks exactly once more.
            if (page.Image is null && !page.HasRenderError && IsLoaded &&
                assignmentGeneration == Volatile.Read(ref _pageAssignmentGeneration) &&
                ReferenceEquals(Page, page))
            {
                await Dispatcher.Yield(DispatcherPriority.Render);
                await page.Owner.EnsurePageForActiveViewAsync(page, assignmentToken);
            }
            // Only a still-current assignment refreshes visuals and reopens a pending block edit
            // belonging to this page.
            if (IsLoaded && assignmentGeneration == Volatile.Read(ref _pageAssignmentGeneration) &&
                ReferenceEquals(Page, page))
            {
                RefreshVisualState();
                RestorePendingBlockEdit(page);
                return;
            }

            // Reached when the assignment became stale during the awaits, so the owner is told
            // this surface no longer shows the page.
            page.Owner.OnPageUnloaded(page);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            // Other failures become a status notice only while the page is still assigned; N0
            // formats the page number with the current culture's group separators.
            if (ReferenceEquals(Page, page))
                page.Owner.ReportStatusNotice($"Page {page.PageNumber:N0} text selection is unavailable · {exception.Message}");
        }
    }

    private void PdfPageSurface_Unloaded(object sender, RoutedEventArgs e)
    {
        // Bumping the generation makes any load still awaiting discard its result; the rest
        // repeats PageChanged's teardown for the page that stays assigned.
        Interlocked.Increment(ref _pageAssignmentGeneration);
        CancelAssignedPageRequest();
        if (!CommitInlineEdit()) DetachInlineEditorPreservingPending();
        ReleaseMouseCapture();
        _isInitialTextDrag = false;
        if (Page is not null) Page.Owner.OnPageUnloaded(Page);
    }

    /// <summary>
    /// Cancels and disposes any previous source first, so at most one assignment token is live; the
    /// new source is kept in the field and only its token handed out.
    /// </summary>
    private CancellationToken BeginAssignedPageRequest()
    {
        CancelAssignedPageRequest();
        var cancellation = new CancellationTokenSource();
        _pageAssignmentCancellation = cancellation;
        return cancellation.Token;
    }

    private void CancelAssignedPageRequest()
    {
        // Interlocked.Exchange removes the source from the field before cancelling, so a second
        // call finds null and cannot cancel or dispose the same source twice.
        var cancellation = Interlocked.Exchange(ref _pageAssignmentCancellation, null);
        cancellation?.Cancel();
        cancellation?.Dispose();
    }

    private void Page_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Only these properties change the loading or error panels or the overlay; an
        // AccessibleName change updates just the automation name.
        if (e.PropertyName is nameof(PdfEditorPageViewModel.Version)
            or nameof(PdfEditorPageViewModel.DisplayWidth)
            or nameof(PdfEditorPageViewModel.DisplayHeight)
            or nameof(PdfEditorPageViewModel.Image)
            or nameof(PdfEditorPageViewModel.IsRendering)
            or nameof(PdfEditorPageViewModel.RenderError))
        {
            RefreshVisualState();
        }
        if (e.PropertyName == nameof(PdfEditorPageViewModel.AccessibleName) && Page is not null)
            AutomationProperties.SetName(this, Page.AccessibleName);
    }

    private void RefreshVisualState()
    {
        // Returns until a page exists and the named overlay canvas is available.
        if (Page is null || OverlayCanvas is null) return;
        // The loading panel shows while there is neither an image nor a render error; the error
        // panel shows whenever an error is present.
        LoadingPanel.Visibility = Page.Image is null && !Page.HasRenderError
            ? Visibility.Visible : Visibility.Collapsed;
        ErrorPanel.Visibility = Page.HasRenderError ? Visibility.Visible : Visibility.Collapsed;
        AutomationProperties.SetHelpText(this, Page.Owner.SelectionActionHelp);
        RenderOverlay();
        RefreshAutomationMetadata();
    }

    private void RefreshAutomationMetadata()
    {
        // Builds the automation name and item status from the selected text block when it lies on
        // this page, otherwise uses the plain page name and a ready status.
        var page = Page;
        if (page is null) return;
        string name = page.AccessibleName;
        string status = "PDF page ready for caret-based text editing.";
        var block = page.Owner.SelectedTextBlock;
        if (block is not null && block.PageIndex == page.PageIndex)
        {
            // Control characters become spaces and the result is trimmed; text longer than 80
            // characters keeps its first 77 plus "...", so a 100-character block reads as exactly
            // 80 characters.
            string preview = new(block.Text.Select(character => char.IsControl(character) ? ' ' : character).ToArray());
            preview = preview.Trim();
            if (preview.Length > 80) preview = string.Concat(preview.AsSpan(0, 77), "...");
            name = string.IsNullOrEmpty(preview)
                ? $"{page.AccessibleName}. Empty PDF text block"
                : $"{page.AccessibleName}. PDF text: {preview}";
            // Without a text selection the whole block counts as selected, matching
            // RenderOverlay's default.
            var selection = page.Owner.TextSelection ?? new PdfEditorTextSelection(block.Id, 0, block.Text.Length);
            // Offsets are shown one-based: a caret at offset 0 reads "character 1", and a
            // selection with Start 4 and End 9 reads "Characters 5 through 9".
            status = selection.IsEmpty
                ? $"{(block.IsSafelyEditable ? "Editable" : "View-only")} text block. Caret at character {selection.ActiveOffset + 1}."
                : $"{(block.IsSafelyEditable ? "Editable" : "View-only")} text block. Characters {selection.Start + 1} through {selection.End} selected.";
        }
        AutomationProperties.SetName(this, name);
        AutomationProperties.SetItemStatus(this, status);
        AutomationProperties.SetHelpText(this, page.Owner.SelectionActionHelp);
        // Name, status and help are always reapplied, but the live-region event fires only on a
        // status change, so redraws do not repeat announcements.
        if (string.Equals(status, _lastAutomationStatus, StringComparison.Ordinal)) return;
        _lastAutomationStatus = status;
        // An existing peer is reused, or one is created, so the event can be raised even before
        // automation clients have asked for the element.
        var peer = UIElementAutomationPeer.FromElement(this) ?? UIElementAutomationPeer.CreatePeerForElement(this);
        peer?.RaiseAutomationEvent(AutomationEvents.LiveRegionChanged);
    }

    private void RenderOverlay()
    {
        var page = Page;
        // Rebuilds the whole overlay in a fixed order: search hits, masks for pending operations,
        // redrawn edited text, the block selection and caret, then the object selection box; later
        // children draw over earlier ones.
        if (page is null || CoordinateTransform is not { } transform) return;
        var retainedInlineEditor = _inlineEditor;

        // Walks backwards so RemoveAt never shifts an unvisited index; the open editor and its
        // outline are kept, preserving focus, caret and TextBox undo across redraws.
        for (int i = OverlayCanvas.Children.Count - 1; i >= 0; i--)
        {
            var child = OverlayCanvas.Children[i];
            if (!ReferenceEquals(child, retainedInlineEditor) &&
                !ReferenceEquals(child, _inlineEditorOutline))
                OverlayCanvas.Children.RemoveAt(i);
        }

        var searchBrush = FindResource("AccentSoftBrush") as Brush ?? Brushes.Gold;

        foreach (var result in page.Owner.GetSearchResults(page.PageIndex))
        {
            AddHighlight(transform.ToDisplay(result.Bounds), searchBrush, 0.55);
        }

        // Only history operations for this page are replayed. Each case masks the original region
        // in its preview background colour and records which object or block ids need their new
        // text drawn on top.
        var currentOperations = page.Owner.History.CurrentOperations
            .Where(operation => operation.PageIndex == page.PageIndex)
            .ToArray();
        var editedObjectIds = new HashSet<Guid>();
        var editedBlockIds = new HashSet<Guid>();
        var temporaryBlockPreviewIds = new HashSet<Guid>();
        foreach (var operation in currentOperations)
        {
            switch (operation)
            {
                // The guarded case must precede the plain one: a uniform background gets a solid
                // mask and a redraw, while a nonuniform one falls through to a temporary preview.
                case PdfReplaceTextBlockOperation block when block.HasUniformPreviewBackground:
                {
                    DrawMask(transform.ToDisplay(block.Bounds), block.PreviewBackgroundArgb);
                    editedBlockIds.Add(block.TargetBlockId);
                    break;
                }
                case PdfReplaceTextBlockOperation block:
                    temporaryBlockPreviewIds.Add(block.TargetBlockId);
                    break;
                case PdfReplaceOcrTextBlockOperation recognized:
                    DrawMask(transform.ToDisplay(recognized.Bounds), recognized.BackgroundArgb);
                    editedBlockIds.Add(recognized.TargetBlockId);
                    break;
                case PdfDeleteTextGroupOperation delete:
                    DrawMask(transform.ToDisplay(delete.Bounds), delete.PreviewBackgroundArgb);
                    break;
                case PdfReplaceTextGroupOperation replace:
                    DrawMask(transform.ToDisplay(replace.OriginalBounds), replace.PreviewBackgroundArgb);
                    // When the replacement text has one text element per fragment the edit is
                    // drawn under the target object's id; otherwise the effective object carrying
                    // AddedObjectId is drawn.
                    editedObjectIds.Add(PdfTextFragmentUtilities.HasOneTextElementPerFragment(
                        replace.ReplacementText,
                        replace.FragmentLocators)
                            ? replace.TargetObjectId
                            : replace.AddedObjectId);
                    break;
                case PdfMoveTextGroupOperation move:
                    DrawMask(transform.ToDisplay(move.Bounds), move.PreviewBackgroundArgb);
                    editedObjectIds.Add(move.TargetObjectId);
                    break;
                case PdfDeleteTextOperation delete:
                    DrawMask(transform.ToDisplay(delete.Bounds), delete.PreviewBackgroundArgb);
                    editedObjectIds.Add(delete.TargetObjectId);
                    break;
                case PdfReplaceTextOperation replace:
                    DrawMask(transform.ToDisplay(replace.Bounds), replace.PreviewBackgroundArgb);
                    editedObjectIds.Add(replace.TargetObjectId);
                    break;
                case PdfMoveTextOperation move:
                    // A move without a locator gets no mask but is still redrawn at its new place.
                    if (move.Locator is { } locator)
                        DrawMask(transform.ToDisplay(locator.OriginalBounds), move.PreviewBackgroundArgb);
                    editedObjectIds.Add(move.TargetObjectId);
                    break;
                // Added text covers nothing, so it gets no mask, only a redraw.
                case PdfAddTextOperation add:
                    editedObjectIds.Add(add.AddedObjectId);
                    break;
                case PdfOverlayOcrTextOperation overlay:
                    DrawMask(transform.ToDisplay(overlay.CoveredBounds), overlay.BackgroundArgb);
                    editedObjectIds.Add(overlay.AddedObjectId);
                    break;
                // A cover operation only masks; it records no id, so no text is redrawn there.
                case PdfCoverOcrTextOperation cover:
                    DrawMask(transform.ToDisplay(cover.Bounds), cover.BackgroundArgb);
                    break;
            }
        }

        // Redrawn text is added after every mask so it always renders above the masked originals.
        foreach (var item in page.Owner.GetEffectiveTextObjects(page.PageIndex)
            .Where(item => editedObjectIds.Contains(item.Id)))
            DrawText(item, transform);
        foreach (var block in page.Owner.GetEffectiveTextBlocks(page.PageIndex)
            .Where(item => editedBlockIds.Contains(item.Id)))
            DrawTextBlock(block, transform);
        foreach (var block in page.Owner.GetEffectiveTextBlocks(page.PageIndex)
            .Where(item => temporaryBlockPreviewIds.Contains(item.Id)))
            DrawTemporaryBlockPreview(block, transform);

        var selectedBlock = page.Owner.SelectedTextBlock;
        // The block selection is skipped for the block open in the editor, whose TextBox shows the
        // selection itself; other selected blocks get rounded highlights plus a caret when the
        // selection is empty.
        if (selectedBlock is not null && selectedBlock.PageIndex == page.PageIndex
            && _editingBlock?.Id != selectedBlock.Id)
        {
            var selection = page.Owner.TextSelection
                ?? new PdfEditorTextSelection(selectedBlock.Id, 0, selectedBlock.Text.Length);
            var selectionBrush = FindResource("SelectionBrush") as Brush ?? Brushes.DodgerBlue;
            foreach (var rect in PdfTextBlockInteraction.GetSelectionBounds(selectedBlock, selection))
            {
                AddHighlight(transform.ToDisplay(rect), selectionBrush, 0.28, null, 2);
            }
            if (selection.IsEmpty) DrawCaret(selectedBlock, selection.ActiveOffset, transform);
        }

        var currentSelection = page.Owner.Selection;
        if (currentSelection is null || currentSelection.PageIndex != page.PageIndex) return;
        // The object selection box is clipped to the canvas; if nothing lies inside, no highlight
        // or outline is drawn.
        var selectionBounds = transform.ToDisplay(PdfTextFragmentUtilities.GetCohesiveSelectionBounds(currentSelection));
        var canvasBounds = new Rect(0, 0,
            Math.Max(0, OverlayCanvas.ActualWidth), Math.Max(0, OverlayCanvas.ActualHeight));
        selectionBounds.Intersect(canvasBounds);
        if (selectionBounds.IsEmpty) return;

        var accentBrush = FindResource("SelectionBrush") as Brush ?? Brushes.DodgerBlue;
        AddHighlight(selectionBounds, accentBrush, 0.28, null, 2.5);
        // High contrast uses the system highlight brush; otherwise the outline is accent-coloured
        // when the selection is editable directly or by overlay, and warning-coloured when it is
        // neither.
        var stroke = SystemParameters.HighContrast
            ? SystemColors.HighlightBrush
            : currentSelection.IsSafelyEditable || currentSelection.CanOverlayEdit
                ? FindResource("AccentBrightBrush") as Brush ?? Brushes.DodgerBlue
                : FindResource("WarningBrush") as Brush ?? Brushes.DarkOrange;
        AddOutline(selectionBounds, stroke, 1.35, 2.5);
    }

    /// <summary>
    /// Defaults to opaque white; both sides are at least 1 so zero-size bounds still paint, and the
    /// mask ignores hit testing so clicks reach the surface.
    /// </summary>
    private void DrawMask(Rect bounds, uint argb = 0xFFFFFFFF)
    {
        var masked = new Rectangle
        {
            Width = Math.Max(1, bounds.Width),
            Height = Math.Max(1, bounds.Height),
            Fill = CreateBrush(argb),
            IsHitTestVisible = false
        };
        Canvas.SetLeft(masked, bounds.X);
        Canvas.SetTop(masked, bounds.Y);
        OverlayCanvas.Children.Add(masked);
    }

    private void DrawText(PdfEditorTextObject item, PdfCoordinateTransform transform)
    {
        var bounds = transform.ToDisplay(item.Bounds);
        // The effective PDF point size is converted to device-independent pixels and zoomed: 12 pt
        // at zoom 1.5 gives 12 × 96 / 72 × 1.5 = 24, never below 1.
        double effectivePdfPointSize = PdfTextFragmentUtilities.EffectiveFontSize(item.Style, item.Bounds);
        double fontSize = Math.Max(1, effectivePdfPointSize * 96.0 / 72.0 * Page!.Owner.ZoomScale);
        // A non-finite horizontal scale becomes 1; otherwise it is clamped between
        // MinimumReadableHorizontalScale and 4.
        double horizontalScale = double.IsFinite(item.Style.HorizontalScale)
            ? Math.Clamp(item.Style.HorizontalScale, PdfTextLayoutFitter.MinimumReadableHorizontalScale, 4.0) : 1.0;

        // Width is divided by the horizontal scale because the ScaleTransform stretches it back:
        // bounds 100 wide at scale 2 give a 50-wide TextBlock rendered 100 wide. Height is at
        // least 1.25 times the font size so a tight box cannot clip the line.
        var text = new TextBlock
        {
            Text = item.Text,
            Width = Math.Max(1, bounds.Width / horizontalScale),
            Height = Math.Max(Math.Max(1, bounds.Height),
                fontSize * 1.25),
            FontSize = fontSize,
            FontWeight = item.Style.IsBold ? System.Windows.FontWeights.Bold : System.Windows.FontWeights.Normal,
            FontStyle = item.Style.IsItalic ? System.Windows.FontStyles.Italic : System.Windows.FontStyles.Normal,
            Foreground = CreateBrush(item.Style.Argb),
            TextWrapping = TextWrapping.NoWrap,
            TextTrimming = TextTrimming.None,
            RenderTransformOrigin = new Point(0, 0),
            RenderTransform = new ScaleTransform(horizontalScale, 1),
            IsHitTestVisible = false
        };
        // The normalized standard font picks the screen font: names starting with Times map to
        // Times New Roman, Courier to Courier New, anything else to Arial; an ArgumentException or
        // an empty family falls back to the body font resource.
        if (!string.IsNullOrWhiteSpace(item.Style.FontFamily))
        {
            try
            {
                string standardFont = PdfDocumentWorkspace.NormalizeStandardFont(item.Style);
                text.FontFamily = new System.Windows.Media.FontFamily(
                    standardFont.StartsWith("Times", StringComparison.Ordinal) ? "Times New Roman" :
                    standardFont.StartsWith("Courier", StringComparison.Ordinal) ? "Courier New" : "Arial");
            }
            catch (ArgumentException)
            {
                text.SetResourceReference(TextBlock.FontFamilyProperty, "FontFamily.Body");
            }
        }
        else
        {
            text.SetResourceReference(TextBlock.FontFamilyProperty, "FontFamily.Body");
        }
        Canvas.SetLeft(text, bounds.X);
        Canvas.SetTop(text, bounds.Y);
        OverlayCanvas.Children.Add(text);
    }

    private void DrawTextBlock(PdfEditorTextBlock block, PdfCoordinateTransform transform)
    {
        // Each line takes one of three paths: explicit runs are drawn one by one with their own
        // horizontal scale, glyphs tied to source spans go through DrawNativeStyledLine, and
        // anything else is drawn as a whole line in the block style.
        foreach (var line in block.Lines)
        {
            if (line.Runs is { Count: > 0 })
            {
                foreach (var run in line.Runs)
                {
                    // The matrix is cleared so the run is placed by its bounds alone; each run
                    // gets a fresh id since it is drawn only and never looked up.
                    DrawText(new PdfEditorTextObject(
                        Guid.NewGuid(), block.PageIndex, run.Text, run.Bounds,
                        block.Style with { Matrix = null, HorizontalScale = run.HorizontalScale },
                        block.Source, block.IsSafelyEditable), transform);
                }
                continue;
            }
            // Requires SourceBlock, which DrawNativeStyledLine dereferences without a check.
            if (block.SourceBlock is not null &&
                line.Glyphs.Any(glyph => glyph.SourceSpanIndex >= 0))
            {
                DrawNativeStyledLine(block, line, transform);
                continue;
            }
            DrawText(new PdfEditorTextObject(
                line.Id, block.PageIndex, line.Text, line.Bounds,
                block.Style with { Matrix = null },
                block.Source, block.IsSafelyEditable), transform);
        }
    }

    private void DrawNativeStyledLine(
        PdfEditorTextBlock block,
        PdfEditorTextLine line,
        PdfCoordinateTransform transform)
    {
        // Splits the line into consecutive glyph runs that share a source span index and draws
        // each with that span's font, size, colour and matrix, so mixed-style lines keep their
        // styling.
        var descriptor = block.SourceBlock!;
        // Offsets between the source descriptor and the editor block, subtracted from the span
        // matrix translation to make it relative to the block.
        double originX = descriptor.Bounds.Left - block.Bounds.X;
        double originY = descriptor.Bounds.Bottom - block.Bounds.Y;

        // Glyphs are ordered by text offset and grouped by consecutive equal span index: indices
        // 0,0,1,1,1,0 form runs of two, three and one glyph, and the trailing 0 stays a separate
        // run.
        var glyphs = line.Glyphs.OrderBy(glyph => glyph.Start).ToArray();
        for (int glyphIndex = 0; glyphIndex < glyphs.Length;)
        {
            int sourceSpanIndex = glyphs[glyphIndex].SourceSpanIndex;
            int runEnd = glyphIndex + 1;
            while (runEnd < glyphs.Length && glyphs[runEnd].SourceSpanIndex == sourceSpanIndex)
                ++runEnd;

            var runGlyphs = glyphs[glyphIndex..runEnd];
            // Run bounds are the union of glyph bounds in bottom-up PDF coordinates, so bottom is
            // the minimum Y and top the maximum Top.
            double left = runGlyphs.Min(glyph => glyph.Bounds.X);
            double bottom = runGlyphs.Min(glyph => glyph.Bounds.Y);
            double right = runGlyphs.Max(glyph => glyph.Bounds.Right);
            double top = runGlyphs.Max(glyph => glyph.Bounds.Top);
            var style = block.Style with { Matrix = null };
            // When no span carries the index, for example -1, the run keeps the block style with
            // its matrix cleared.
            var sourceSpan = descriptor.SourceSpans.FirstOrDefault(candidate => candidate.SourceSpanIndex == sourceSpanIndex);

            if (sourceSpan is not null)
            {
                // The editor line's origin is display-left/bottom, while the
                // extractor's glyph matrix is in unrotated PDF user space.
                var localMatrix = new PdfEditorMatrix(
                    sourceSpan.Matrix.A, sourceSpan.Matrix.B,
                    sourceSpan.Matrix.C, sourceSpan.Matrix.D,
                    sourceSpan.Matrix.E - originX,
                    sourceSpan.Matrix.F - originY);
                // The horizontal scale is the ratio of the horizontal to the vertical matrix scale; a
                // near-zero vertical scale (below 0.0001) falls back to 1 to avoid dividing by
                // zero.
                double verticalScale = Math.Sqrt(localMatrix.C * localMatrix.C + localMatrix.D * localMatrix.D);
                // Example: a matrix with A 2, B 0, C 0, D 1 has vertical scale 1 and horizontal
                // scale 2 / 1 = 2.
                double horizontalScale = verticalScale > 0.0001
                    ? Math.Sqrt(localMatrix.A * localMatrix.A + localMatrix.B * localMatrix.B) / verticalScale
                    : 1.0;
                string standardFont = PdfDocumentWorkspace.NormalizeStandardFont(sourceSpan.FontName);
                // Colour is packed as alpha << 24 | red << 16 | green << 8 | blue; bold comes from
                // "Bold" in the normalized font name, italic from "Italic" or "Oblique".
                style = new PdfEditorTextStyle(sourceSpan.FontName, sourceSpan.FontSize,
                    (uint)((sourceSpan.FillColor.Alpha << 24) | (sourceSpan.FillColor.Red << 16) |
                           (sourceSpan.FillColor.Green << 8) | sourceSpan.FillColor.Blue),
                    localMatrix, standardFont.Contains("Bold", StringComparison.Ordinal),
                    standardFont.Contains("Italic", StringComparison.Ordinal) ||
                    standardFont.Contains("Oblique", StringComparison.Ordinal), horizontalScale);
            }

            DrawText(new PdfEditorTextObject(
                Guid.NewGuid(), block.PageIndex, string.Concat(runGlyphs.Select(glyph => glyph.Text)),
                new PdfEditorRect(left, bottom, right - left, top - bottom),
                style, block.Source, block.IsSafelyEditable), transform);
            // The loop jumps to the end of the run just drawn, so every glyph is drawn exactly
            // once.
            glyphIndex = runEnd;
        }
    }

    /// <summary>
    /// Used for block replacements without a uniform background: an opaque elevated panel with a
    /// dashed warning border hides the original, then the block text is drawn over it.
    /// </summary>
    private void DrawTemporaryBlockPreview(PdfEditorTextBlock block, PdfCoordinateTransform transform)
    {
        var bounds = transform.ToDisplay(block.Bounds);
        var background = new Rectangle
        {
            Width = Math.Max(1, bounds.Width),
            Height = Math.Max(1, bounds.Height),
            Fill = FindResource("SurfaceBrushElevated") as Brush ?? SystemColors.WindowBrush,
            Stroke = FindResource("WarningBrush") as Brush ?? Brushes.DarkOrange,
            StrokeThickness = 1,
            StrokeDashArray = new DoubleCollection { 3, 2 },
            Opacity = 0.96,
            IsHitTestVisible = false,
            ToolTip = "Temporary edited-text preview. The original textured background is preserved by the PDF save engine."
        };
        Canvas.SetLeft(background, bounds.X);
        Canvas.SetTop(background, bounds.Y);
        OverlayCanvas.Children.Add(background);
        DrawTextBlock(block, transform);
    }

    private void DrawCaret(PdfEditorTextBlock block, int offset, PdfCoordinateTransform transform)
    {
        // The offset is clamped into the text and then normalized, so the caret never lands inside
        // a newline sequence or surrogate pair.
        offset = PdfTextBlockInteraction.NormalizeCaretOffset(
            block.Text, Math.Clamp(offset, 0, block.Text.Length));
        // Chooses the last line starting at or before the offset, falling back to the first line;
        // a block without lines draws no caret.
        var line = block.Lines.LastOrDefault(candidate => offset >= candidate.Start)
            ?? block.Lines.FirstOrDefault();
        if (line is null) return;
        var glyph = line.Glyphs.FirstOrDefault(candidate =>
            offset >= candidate.Start && offset <= candidate.Start + candidate.Length);
        // With a glyph covering the offset, the caret sits at its left edge when the offset equals
        // its start and at its right edge otherwise; without one it sits at the line's left or
        // right edge.
        double x = glyph is null
            ? offset <= line.Start ? line.Bounds.X : line.Bounds.Right
            : offset <= glyph.Start ? glyph.Bounds.X : glyph.Bounds.Right;
        // Width is 0.75 divided by the transform scale, at least 0.2, in PDF units: a scale of 1.5
        // gives 0.5, so the drawn width stays roughly constant as zoom changes.
        var caret = transform.ToDisplay(new PdfEditorRect(
            x, line.Bounds.Y, Math.Max(0.75 / transform.Scale, 0.2), Math.Max(1, line.Bounds.Height)));
        var marker = new Rectangle
        {
            Width = Math.Max(1, caret.Width),
            Height = Math.Max(2, caret.Height),
            Fill = SystemParameters.HighContrast
                ? SystemColors.HighlightBrush
                : FindResource("AccentBrightBrush") as Brush ?? Brushes.DodgerBlue,
            IsHitTestVisible = false
        };
        Canvas.SetLeft(marker, caret.X);
        Canvas.SetTop(marker, caret.Y);
        OverlayCanvas.Children.Add(marker);
    }

    /// <summary>
    /// Shared by search hits and block selections; both sides are at least 1, the stroke appears
    /// only when a brush is given, and hit testing is off.
    /// </summary>
    private void AddHighlight(Rect bounds, Brush? fill, double opacity,
        Brush? stroke = null, double cornerRadius = 0)
    {
        var rect = new Rectangle
        {
            Width = Math.Max(1, bounds.Width),
            Height = Math.Max(1, bounds.Height),
            Fill = fill,
            Opacity = opacity,
            Stroke = stroke,
            StrokeThickness = stroke is null ? 0 : 1.5,
            RadiusX = cornerRadius,
            RadiusY = cornerRadius,
            IsHitTestVisible = false
        };
        Canvas.SetLeft(rect, bounds.X);
        Canvas.SetTop(rect, bounds.Y);
        OverlayCanvas.Children.Add(rect);
    }

    /// <summary>
    /// Draws only a stroke, snapped to device pixels, with a transparent fill that ignores hit
    /// testing.
    /// </summary>
    private void AddOutline(Rect bounds, Brush stroke, double thickness, double cornerRadius = 0)
    {
        var rect = new Rectangle
        {
            Width = Math.Max(1, bounds.Width),
            Height = Math.Max(1, bounds.Height),
            Fill = Brushes.Transparent,
            Stroke = stroke,
            StrokeThickness = thickness,
            RadiusX = cornerRadius,
            RadiusY = cornerRadius,
            SnapsToDevicePixels = true,
            IsHitTestVisible = false
        };
        Canvas.SetLeft(rect, bounds.X);
        Canvas.SetTop(rect, bounds.Y);
        OverlayCanvas.Children.Add(rect);
    }

    private void PdfPageSurface_PreviewMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        var page = Page;
        if (page is null || CoordinateTransform is not { } transform) return;
        // Clicks inside the inline editor are left to the TextBox so it can place its own caret
        // and selection.
        if (e.OriginalSource is DependencyObject source && _inlineEditor is not null &&
            IsDescendantOf(source, _inlineEditor)) return;
        Focus();
        var displayPoint = e.GetPosition(OverlayCanvas);
        var point = transform.ToPdf(displayPoint);

        // With the AddText tool any click clears the selection and opens the Add editor at the
        // clicked point instead of hit testing text.
        if (page.Owner.Tool == PdfEditorTool.AddText)
        {
            page.Owner.Select(null);
            BeginInlineAdd(point, displayPoint);
            e.Handled = true;
            return;
        }

        var block = HitTestBlock(point);
        if (block is null)
        {
            // A click on empty page commits the open edit; if the commit is refused, the click is
            // swallowed and the editor stays open.
            if (!CommitInlineEdit()) { e.Handled = true; return; }
            page.Owner.Select(null);
            e.Handled = true;
            return;
        }

        // Clicking another block commits the current edit first; clicking the block already being
        // edited keeps its editor without committing.
        if (_editingBlock?.Id != block.Id && !CommitInlineEdit())
        {
            e.Handled = true;
            return;
        }

        // The owner may refuse when an uncommitted edit on another block cannot be committed; the
        // click then does nothing.
        if (!page.Owner.CommitPendingBlockEditBefore(block.Id))
        {
            e.Handled = true;
            return;
        }

        int offset = PdfTextBlockInteraction.FindCaretOffset(block, point);
        var existing = page.Owner.SelectedTextBlock?.Id == block.Id
            ? page.Owner.TextSelection : null;
        // Three or more clicks select the whole block, two select a word, Shift extends from the
        // previous anchor when this block already had a selection, and any other click places a
        // caret.
        var selection = e.ClickCount switch
        {
            >= 3 => new PdfEditorTextSelection(block.Id, 0, block.Text.Length),
            2 => PdfTextBlockInteraction.SelectWord(block, offset),
            _ when System.Windows.Input.Keyboard.Modifiers.HasFlag(System.Windows.Input.ModifierKeys.Shift) && existing is { } previous
                => new PdfEditorTextSelection(block.Id, previous.AnchorOffset, offset),
            _ => new PdfEditorTextSelection(block.Id, offset, offset)
        };
        // The selection is stored before the editability checks, so view-only blocks and OCR text
        // on textured backgrounds stay selectable even though no editor opens.
        page.Owner.SelectTextBlock(block, selection);
        var background = SampleBackground(block.Bounds);
        if (!block.IsSafelyEditable)
        {
            page.Owner.ReportStatusNotice(block.EditRefusalReason
                ?? "This PDF text region is selectable, but its source structure is not safe to change.");
            e.Handled = true;
            return;
        }
        if (!background.IsUniformOpaque && block.Source == PdfEditorTextSource.Ocr)
        {
            page.Owner.ReportStatusNotice(
                "This recognized text sits on a textured or nonuniform background. It remains selectable, but automatic covering is disabled to protect the original appearance.");
            e.Handled = true;
            return;
        }

        BeginBlockEditing(block, selection, background);
        // Only a single click starts a drag; capture keeps move and up events coming here even if
        // the pointer leaves the surface.
        if (e.ClickCount == 1)
        {
            _isInitialTextDrag = true;
            _initialTextDragAnchor = selection.AnchorOffset;
            CaptureMouse();
        }
        e.Handled = true;
    }

    private void PdfPageSurface_PreviewMouseMove(object sender, System.Windows.Input.MouseEventArgs e)
    {
        // Works only during a drag begun by a single click on an open block editor, and only while
        // the left button is still down.
        if (!_isInitialTextDrag || _editingBlock is null || _inlineEditor is null ||
            e.LeftButton != System.Windows.Input.MouseButtonState.Pressed ||
            CoordinateTransform is not { } transform) return;
        var point = transform.ToPdf(e.GetPosition(OverlayCanvas));
        int offset = PdfTextBlockInteraction.FindCaretOffset(_editingBlock, point);
        ApplyEditorSelection(new PdfEditorTextSelection(_editingBlock.Id, _initialTextDragAnchor, offset));
        // Retain ownership through MouseUp so selection stops if movement
        // leaves the page surface before the sampled button state changes.
        e.Handled = true;
    }

    private void PdfPageSurface_PreviewMouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Ends the drag, releases capture and moves keyboard focus into the editor so typing
        // continues there.
        if (!_isInitialTextDrag) return;
        _isInitialTextDrag = false;
        ReleaseMouseCapture();
        _inlineEditor?.Focus();
        e.Handled = true;
    }

    private void PdfPageSurface_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // Keys typed inside the editor are left to the TextBox and its own handler.
        if (Page is null || _inlineEditor?.IsKeyboardFocusWithin == true) return;
        // Delete on a selected block opens the editor and blanks the selected range, which becomes
        // a pending edit rather than an immediate commit; a view-only block only reports a notice.
        if (e.Key == System.Windows.Input.Key.Delete && Page.Owner.SelectedTextBlock is { } activeBlock)
        {
            if (BeginEditingBlockFromKeyboard(activeBlock) && _inlineEditor is { } editor)
            {
                var selection = Page.Owner.TextSelection
                    ?? new PdfEditorTextSelection(activeBlock.Id, 0, activeBlock.Text.Length);
                editor.Select(selection.Start, selection.Length);
                editor.SelectedText = string.Empty;
            }
            e.Handled = true;
            return;
        }
        if (e.Key == System.Windows.Input.Key.Delete)
        {
            // Without a text block, Delete removes the object selection, using the sampled
            // background of its bounds as the fill or opaque white when nothing is selected.
            Page.Owner.DeleteSelection(Page.Owner.Selection is { } deleted ? SampleBackgroundArgb(deleted.Bounds) : 0xFFFFFFFF);
            e.Handled = true;
            return;
        }
        if (e.Key is System.Windows.Input.Key.Enter or System.Windows.Input.Key.F2 &&
            Page.Owner.HasSelection)
        {
            BeginEditingSelection();
            e.Handled = true;
        }
        else if (e.Key == System.Windows.Input.Key.C &&
            System.Windows.Input.Keyboard.Modifiers == System.Windows.Input.ModifierKeys.Control)
        {
            CopySelection();
            e.Handled = true;
        }
        else if (Page.Owner.SelectedTextBlock is null &&
            System.Windows.Input.Keyboard.Modifiers == System.Windows.Input.ModifierKeys.Control &&
            e.Key is System.Windows.Input.Key.Left or System.Windows.Input.Key.Right
            or System.Windows.Input.Key.Up or System.Windows.Input.Key.Down)
        {
            var direction = e.Key switch
            {
                System.Windows.Input.Key.Left => new System.Windows.Vector(-1, 0),
                System.Windows.Input.Key.Right => new System.Windows.Vector(1, 0),
                System.Windows.Input.Key.Up => new System.Windows.Vector(0, -1),
                _ => new System.Windows.Vector(0, 1)
            };
            Page.Owner.MoveSelection(
                CoordinateTransform?.DisplayDeltaToPdf(direction) ?? default,
                Page.Owner.Selection is { } moved ? SampleBackgroundArgb(moved.Bounds) : 0xFFFFFFFF);
            e.Handled = true;
        }
    }

    /// <summary>
    /// The pick radius is about 4.5 screen pixels in PDF units: 0.75 (72 / 96) divided by a zoom of
    /// at least 0.25. At zoom 1 that is 3.375; at zoom 0.25 it would be 13.5 and clamps to 4; at
    /// zoom 8 it is 0.42 and clamps to 0.75.
    /// </summary>
    private PdfEditorTextBlock? HitTestBlock(PdfEditorPoint point)
    {
        if (Page is null) return null;
        const double targetRadiusPixels = 4.5;
        double displayPixel = 0.75 / Math.Max(0.25, Page.Owner.ZoomScale);
        double maximumRadius = Math.Clamp(
            targetRadiusPixels * displayPixel, 0.75, 4.0);
        return PdfTextBlockInteraction.HitTestBlock(
            Page.Owner.GetEffectiveTextBlocks(Page.PageIndex), point, maximumRadius);
    }

    /// <summary>
    /// Same radius rule as HitTestBlock, applied to the page's effective text objects.
    /// </summary>
    private PdfEditorTextObject? HitTestText(PdfEditorPoint point)
    {
        if (Page is null) return null;
        const double targetRadiusPixels = 4.5;
        double displayPixel = 0.75 / Math.Max(0.25, Page.Owner.ZoomScale);
        double maximumRadius = Math.Clamp(
            targetRadiusPixels * displayPixel, 0.75, 4.0);
        return PdfTextHitTester.HitTest(
            Page.Owner.GetEffectiveTextObjects(Page.PageIndex), point, maximumRadius);
    }

    internal bool BeginEditingSelection()
    {
        // A selected text block on this page takes priority; otherwise an editable object
        // selection is matched to the block with its id or the block containing its centre, and
        // only without such a block does the single-line Replace editor open. Returns whether an
        // editor is now open.
        var page = Page;
        if (page is null) return false;
        if (page.Owner.SelectedTextBlock is { } selectedBlock &&
            selectedBlock.PageIndex == page.PageIndex)
            return BeginEditingBlockFromKeyboard(selectedBlock);
        if (page.Owner.Selection is not { } item || item.PageIndex != page.PageIndex) return false;
        if (!page.Owner.CanEditSelection)
        {
            page.Owner.ReportStatusNotice(page.Owner.SelectionActionHelp);
            return false;
        }

        var block = page.Owner.GetEffectiveTextBlocks(page.PageIndex).FirstOrDefault(candidate =>
            candidate.Id == item.Id || candidate.Bounds.Contains(item.Bounds.Center));
        if (block is not null)
        {
            page.Owner.SelectTextBlock(block,
                new PdfEditorTextSelection(block.Id, 0, block.Text.Length));
            return BeginEditingBlockFromKeyboard(block);
        }

        BeginInlineReplace(item);
        return _inlineEditor is not null;
    }

    /// <summary>
    /// Shares the Delete key's two paths and returns whether anything happened: a block selection
    /// becomes a pending edit, while an object selection is deleted through the owner.
    /// </summary>
    internal bool DeleteSelectedText()
    {
        var page = Page;
        if (page?.Owner.SelectedTextBlock is { } block &&
            block.PageIndex == page.PageIndex)
        {
            if (!BeginEditingBlockFromKeyboard(block) || _inlineEditor is not { } editor) return false;
            var selection = page.Owner.TextSelection ?? new PdfEditorTextSelection(block.Id, 0, block.Text.Length);
            editor.Select(selection.Start, selection.Length);
            editor.SelectedText = string.Empty;
            return true;
        }

        return page is not null &&
            page.Owner.DeleteSelection(page.Owner.Selection is { } deleted ? SampleBackgroundArgb(deleted.Bounds) : 0xFFFFFFFF);
    }

    /// <summary>
    /// Status queries for external commands; each reports false while no editor is open.
    /// </summary>
    internal bool IsInlineEditing => _inlineEditor is not null;
    internal bool IsImeComposing => _isImeComposing;
    internal bool CanUndoInline => _inlineEditor?.CanUndo == true;
    internal bool CanRedoInline => _inlineEditor?.CanRedo == true;
    internal bool CanCopyInline => _inlineEditor?.SelectionLength > 0;
    internal bool CanCutInline => _inlineEditor is { IsReadOnly: false, SelectionLength: > 0 };

    /// <summary>
    /// Clipboard access failures surface as ExternalException and are reported as no paste being
    /// possible.
    /// </summary>
    internal bool CanPasteInline
    {
        get
        {
            if (_inlineEditor is not { IsReadOnly: false }) return false;
            try
            {
                return Clipboard.ContainsText();
            }
            catch (System.Runtime.InteropServices.ExternalException)
            {
                return false;
            }
        }
    }

    internal bool UndoInline()
    {
        if (_inlineEditor?.CanUndo != true) return false;
        _inlineEditor.Undo();
        return true;
    }

    internal bool RedoInline()
    {
        if (_inlineEditor?.CanRedo != true) return false;
        _inlineEditor.Redo();
        return true;
    }

    /// <summary>
    /// Copy, cut and paste first check the matching Can property, then report clipboard failures as
    /// false rather than throwing.
    /// </summary>
    internal bool CopyInline()
    {
        if (!CanCopyInline || _inlineEditor is null) return false;
        try
        {
            _inlineEditor.Copy();
            return true;
        }
        catch (System.Runtime.InteropServices.ExternalException)
        {
            return false;
        }
    }

    internal bool CutInline()
    {
        if (!CanCutInline || _inlineEditor is null) return false;
        try
        {
            _inlineEditor.Cut();
            return true;
        }
        catch (System.Runtime.InteropServices.ExternalException)
        {
            return false;
        }
    }

    internal bool PasteInline()
    {
        if (!CanPasteInline || _inlineEditor is null) return false;
        try
        {
            _inlineEditor.Paste();
            return true;
        }
        catch (System.Runtime.InteropServices.ExternalException)
        {
            return false;
        }
    }

    internal bool SelectAllInline()
    {
        if (_inlineEditor is null) return false;
        _inlineEditor.SelectAll();
        return true;
    }

    /// <summary>
    /// Refused during IME composition so the escape is not lost mid-composition; otherwise the
    /// pending block edit is cleared and focus returns to the surface.
    /// </summary>
    internal bool CancelInlineEditing()
    {
        if (_inlineEditor is null || _isImeComposing) return false;
        CancelInlineEdit();
        Focus();
        return true;
    }

    internal bool CommitInlineEditing() => CommitInlineEdit();

    /// <summary>
    /// Opens a fixed 220 by 34 single-line box at the click; owner and page index are set after
    /// ShowLegacyInlineEditor because removing the previous editor resets both.
    /// </summary>
    private void BeginInlineAdd(PdfEditorPoint pdfPoint, Point displayPoint)
    {
        _inlineEditKind = InlineEditKind.Add;
        _inlineAddOrigin = pdfPoint;
        ShowLegacyInlineEditor(string.Empty, new Rect(displayPoint.X, displayPoint.Y, 220, 34));
        _editingOwner = Page?.Owner;
        _inlinePageIndex = Page?.PageIndex ?? -1;
    }

    /// <summary>
    /// Opens the single-line editor over the selection's display bounds, prefilled with its text;
    /// does nothing without a transform.
    /// </summary>
    private void BeginInlineReplace(PdfEditorTextObject selection)
    {
        if (CoordinateTransform is not { } transform) return;
        _inlineEditKind = InlineEditKind.Replace;
        ShowLegacyInlineEditor(selection.Text, transform.ToDisplay(selection.Bounds));
        _editingOwner = Page?.Owner;
        _inlinePageIndex = selection.PageIndex;
    }

    /// <summary>
    /// Refuses blocks on other pages and blocks not safely editable; keeps an existing selection in
    /// this block or selects all of it, then opens the block editor. Unlike the mouse path it
    /// applies no OCR background check.
    /// </summary>
    private bool BeginEditingBlockFromKeyboard(PdfEditorTextBlock block)
    {
        if (Page is null || block.PageIndex != Page.PageIndex) return false;
        if (!block.IsSafelyEditable)
        {
            Page.Owner.ReportStatusNotice(block.EditRefusalReason
                ?? "This PDF text region is selectable, but its source structure is not safe to change.");
            return false;
        }
        var selection = Page.Owner.TextSelection?.BlockId == block.Id
            ? Page.Owner.TextSelection.Value
            : new PdfEditorTextSelection(block.Id, 0, block.Text.Length);
        var background = SampleBackground(block.Bounds);
        BeginBlockEditing(block, selection, background);
        return _inlineEditor is not null;
    }

    private void BeginBlockEditing(
        PdfEditorTextBlock block,
        PdfEditorTextSelection selection,
        PdfBackgroundSample background)
    {
        // Switching to a different block commits the open edit first; a refused commit leaves that
        // editor in place and opens nothing.
        if (_inlineEditor is not null && _editingBlock?.Id != block.Id && !CommitInlineEdit()) return;
        var owner = _editingOwner ?? Page?.Owner;
        if (owner is not null && !owner.CommitPendingBlockEditBefore(block.Id)) return;
        // The pending edit is read before CancelInlineEdit, which clears it on the owner; the
        // local copy is re-recorded at the end so restoring it keeps the uncommitted text.
        var pending = owner?.PendingBlockEdit;
        var restoredPending = pending is not null && pending.Block.Id == block.Id
            ? pending : null;
        // The displayed original is the uncommitted workspace text, not the
        // source descriptor. Restore its temporary surface sample so reopening
        // continues editing the same local edit instead of losing the
        // estimated background.
        if (restoredPending is not null) background = restoredPending.Background;
        CancelInlineEdit();
        if (CoordinateTransform is not { } transform) return;
        _inlineEditKind = InlineEditKind.Block;
        _editingBlock = block;
        _editingOriginalText = block.Text;
        // Only the editing presentation is projected to U+2028. The immutable
        // document text and saved PDF still keep the canonical source newline.
        string visibleEditingText = PdfInlineLineBreaks.Project(
            block, out _inlineLineBreakProjection);
        // Restored pending text is already canonical and is shown as is, so the U+2028 projection
        // is switched off for this session.
        if (restoredPending is not null && restoredPending.Text != block.Text)
        {
            visibleEditingText = restoredPending.Text;
            _inlineLineBreakProjection = false;
        }
        _editingBackground = background;
        // Owner and page index are captured again because CancelInlineEdit reset them.
        _editingOwner = Page?.Owner;
        _inlinePageIndex = block.PageIndex;

        var bounds = transform.ToDisplay(block.Bounds);
        var measurement = PdfInlineTextLayout.Measure(
            block, transform, VisualTreeHelper.GetDpi(this).PixelsPerDip);
        double fontSize = measurement.FontSize;
        double minimumHeight = measurement.MinimumHeight;
        // The editor may grow down to 4 units above the canvas bottom, but never below the
        // measured minimum height.
        double availableHeight = Math.Max(
            minimumHeight,
            OverlayCanvas.ActualHeight - Math.Max(0, measurement.Top) - 4);

        // PDF text blocks and OCR boxes can be vertically close. Limit the
        // editor's height so it stops above any horizontally overlapping
        // block below it.
        foreach (var candidate in Page!.Owner.GetEffectiveTextBlocks(block.PageIndex)
            .Where(candidate => candidate.Id != block.Id))
        {
            var candidateBounds = transform.ToDisplay(candidate.Bounds);
            // A 0.5 tolerance counts blocks that touch this one's bottom edge as below it.
            // Example: editor top 100 and a block below at 140 cap the height at 140 − 100 − 2 =
            // 38, unless the minimum height is larger.
            bool verticallyAfter = candidateBounds.Top >= bounds.Bottom - 0.5;
            bool horizontallyOverlaps = candidateBounds.Left < bounds.Right &&
                candidateBounds.Right > bounds.Left;
            if (!verticallyAfter || !horizontallyOverlaps) continue;
            availableHeight = Math.Min(availableHeight,
                Math.Max(minimumHeight, candidateBounds.Top - measurement.Top - 2));
        }

        // Height NaN lets the TextBox size to its text between MinHeight and MaxHeight, scrolling
        // vertically beyond that; the measured font, wrapping, alignment and horizontal scale keep
        // it aligned with the rendered PDF text.
        _inlineEditor = new TextBox
        {
            Text = visibleEditingText,
            Style = (Style)FindResource("PdfInlineTextBoxStyle"),
            Width = measurement.Width,
            Height = double.NaN,
            MinWidth = 1,
            MinHeight = minimumHeight,
            MaxHeight = availableHeight,
            Padding = new Thickness(0),
            BorderThickness = new Thickness(0),
            FontSize = fontSize,
            FontFamily = measurement.FontFamily,
            FontWeight = block.Style.IsBold ? System.Windows.FontWeights.Bold : System.Windows.FontWeights.Normal,
            FontStyle = block.Style.IsItalic ? System.Windows.FontStyles.Italic : System.Windows.FontStyles.Normal,
            Foreground = CreateBrush(block.Style.Argb),
            Background = CreateBrush(background.Argb),
            AcceptsReturn = true,
            AcceptsTab = false,
            TextWrapping = measurement.Wrapping,
            TextAlignment = measurement.Alignment,
            RenderTransform = new ScaleTransform(measurement.HorizontalScale, 1),
            RenderTransformOrigin = new Point(0, 0),
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden,
            VerticalContentAlignment = VerticalAlignment.Top,
            FlowDirection = block.SourceBlock?.WritingMode ==
                CalleVia.Models.PdfTextWritingMode.HorizontalRightToLeft
                    ? FlowDirection.RightToLeft : FlowDirection.LeftToRight,
            IsUndoEnabled = true
        };
        SpellCheck.SetIsEnabled(_inlineEditor, false);
        TextOptions.SetTextFormattingMode(_inlineEditor, TextFormattingMode.Ideal);
        if (measurement.LineHeight is { } inlineLineHeight)
        {
            _inlineEditor.SetValue(TextBlock.LineHeightProperty, inlineLineHeight);
            _inlineEditor.SetValue(TextBlock.LineStackingStrategyProperty,
                LineStackingStrategy.BlockLineHeight);
        }
        // The outline width is multiplied by the horizontal scale because the editor's
        // RenderTransform stretches it without changing its layout width.
        _inlineEditorOutline = new Rectangle
        {
            Width = measurement.Width * measurement.HorizontalScale,
            Height = minimumHeight,
            Fill = Brushes.Transparent,
            StrokeThickness = 1,
            IsHitTestVisible = false,
            SnapsToDevicePixels = true
        };
        _inlineEditorOutline.SetResourceReference(Shape.StrokeProperty,
            background.IsUniformOpaque ? "AccentBrightBrush" : "WarningBrush");
        AutomationProperties.SetName(_inlineEditor, "Edit PDF text block");
        AutomationProperties.SetHelpText(_inlineEditor,
            GetBlockEditorHelpText(background));
        _inlineEditor.ToolTip = background.IsUniformOpaque
            ? null
            : "Temporary edit surface - the original textured background is preserved when saved.";
        _inlineEditor.PreviewKeyDown += InlineEditor_PreviewKeyDown;
        _inlineEditor.PreviewMouseLeftButtonDown += InlineEditor_PreviewMouseLeftButtonDown;
        _inlineEditor.LostKeyboardFocus += InlineEditor_LostKeyboardFocus;
        _inlineEditor.TextChanged += InlineEditor_TextChanged;
        _inlineEditor.SelectionChanged += InlineEditor_SelectionChanged;
        _inlineEditor.SizeChanged += BlockEditor_SizeChanged;
        DataObject.AddCopyingHandler(_inlineEditor, InlineEditor_Copying);
        DataObject.AddPastingHandler(_inlineEditor, InlineEditor_Pasting);
        System.Windows.Input.TextCompositionManager.AddPreviewTextInputStartHandler(_inlineEditor, InlineEditor_TextComposition);
        System.Windows.Input.TextCompositionManager.AddPreviewTextInputUpdateHandler(_inlineEditor, InlineEditor_TextComposition);
        System.Windows.Input.TextCompositionManager.AddPreviewTextInputHandler(_inlineEditor, InlineEditor_TextComposition);
        // Both elements are clamped inside the canvas and given z-indices above every overlay
        // child, the editor above its outline.
        Canvas.SetLeft(_inlineEditor, Math.Clamp(measurement.Left, 0,
            Math.Max(0, OverlayCanvas.ActualWidth - 1)));
        Canvas.SetTop(_inlineEditor, Math.Clamp(measurement.Top, 0,
            Math.Max(0, OverlayCanvas.ActualHeight - 1)));
        Canvas.SetLeft(_inlineEditorOutline, Canvas.GetLeft(_inlineEditor));
        Canvas.SetTop(_inlineEditorOutline, Canvas.GetTop(_inlineEditor));
        Panel.SetZIndex(_inlineEditorOutline, 10000);
        Panel.SetZIndex(_inlineEditor, 10001);
        OverlayCanvas.Children.Add(_inlineEditorOutline);
        OverlayCanvas.Children.Add(_inlineEditor);
        // Focus is given before the selection is applied so the TextBox shows the selection as
        // active.
        _inlineEditor.Focus();
        ApplyEditorSelection(selection);
        // Restored text that differs from the block is recorded again, since CancelInlineEdit
        // cleared it; otherwise any pending flag is cleared.
        if (restoredPending is not null && !string.Equals(
            restoredPending.Text, block.Text, StringComparison.Ordinal))
        {
            owner!.SetPendingBlockEdit(block, restoredPending.Text, restoredPending.Background);
        }
        else Page.Owner.SetPendingBlockEdit(false);
    }

    private void ShowLegacyInlineEditor(string text, Rect bounds)
    {
        // Replaces any open editor. The box is single-line and at least 96 by 28; its width is
        // clamped to the room left on the canvas, so with a 600-wide canvas, X 550 and bounds 200
        // wide it becomes 96.
        DetachInlineEditorPreservingPending();
        _inlineEditor = new TextBox
        {
            Text = text,
            MinWidth = 96,
            Width = Math.Clamp(bounds.Width, 96,
                Math.Max(96, OverlayCanvas.ActualWidth - bounds.X)),
            MinHeight = 28,
            Padding = new Thickness(5, 2, 5, 2),
            VerticalContentAlignment = VerticalAlignment.Center,
            AcceptsReturn = false,
            TextWrapping = TextWrapping.NoWrap
        };
        _inlineEditor.SetResourceReference(Control.BackgroundProperty, "SurfaceBrushElevated");
        _inlineEditor.SetResourceReference(Control.ForegroundProperty, "TextPrimaryBrush");
        _inlineEditor.SetResourceReference(Control.BorderBrushProperty, "AccentBrightBrush");
        AutomationProperties.SetName(_inlineEditor, _inlineEditKind == InlineEditKind.Add ? "New PDF text" : "Edit PDF text");
        AutomationProperties.SetHelpText(_inlineEditor, "Type single-line text. Press Enter to apply the edit or Escape to cancel.");
        // Only key and focus handlers are attached here: Add and Replace editors record no pending
        // text and run no live preflight.
        _inlineEditor.PreviewKeyDown += InlineEditor_PreviewKeyDown;
        _inlineEditor.LostKeyboardFocus += InlineEditor_LostKeyboardFocus;
        Canvas.SetLeft(_inlineEditor, Math.Clamp(bounds.X, 0, Math.Max(0, OverlayCanvas.ActualWidth - 96)));
        Canvas.SetTop(_inlineEditor, Math.Clamp(bounds.Y, 0, Math.Max(0, OverlayCanvas.ActualHeight - 28)));
        Panel.SetZIndex(_inlineEditor, 10001);
        OverlayCanvas.Children.Add(_inlineEditor);
        _inlineEditor.Focus();
        _inlineEditor.SelectAll();
    }

    private void InlineEditor_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key == System.Windows.Input.Key.Escape)
        {
            // Escape during composition is left to the IME.
            if (_isImeComposing) return;
            CancelInlineEdit();
            Focus();
            e.Handled = true;
        }
        else if (e.Key == System.Windows.Input.Key.Enter)
        {
            // Plain Enter commits Add and Replace editors, while block editors accept it as a
            // newline and commit only with Ctrl+Enter; a failed commit leaves the key unhandled
            // and the editor open.
            if (_inlineEditKind != InlineEditKind.Block ||
                System.Windows.Input.Keyboard.Modifiers.HasFlag(System.Windows.Input.ModifierKeys.Control))
            {
                if (CommitInlineEdit())
                {
                    Focus();
                    e.Handled = true;
                }
            }
        }
    }

    private void InlineEditor_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        // Block edits keep an explicit editor until Escape, Ctrl+Enter, or a
        // page pointer action. Add/Replace inputs commit with Enter.
    }

    private bool CommitInlineEdit()
    {
        // Returns true when there is nothing to commit, so callers may proceed; false means the
        // editor stays and the caller should abandon its action.
        var editor = _inlineEditor;
        var owner = _editingOwner ?? Page?.Owner;
        if (editor is null || owner is null) return true;
        // A commit during composition is deferred: the flag makes the final composition event
        // retry it.
        if (_isImeComposing)
        {
            _commitAfterIme = true;
            owner.ReportStatusNotice("Finish the current text composition before saving this PDF edit.");
            return false;
        }
        string inlineText = GetInlineCanonicalText(editor);

        bool success;
        if (_inlineEditKind == InlineEditKind.Add)
        {
            success = owner.AddText(_inlinePageIndex, _inlineAddOrigin, inlineText);
            // A successful add switches the tool back to Select so the next click selects instead
            // of adding again.
            if (success) owner.Tool = PdfEditorTool.Select;
        }
        else if (_inlineEditKind == InlineEditKind.Block && _editingBlock is not null)
        {
            success = owner.ReplaceTextBlock(_editingBlock, inlineText,
                _editingBackground.Argb, _editingBackground.IsUniformOpaque);
        }
        else
        {
            // Replace commits use the current object selection's sampled background, or opaque
            // white without one.
            success = owner.ReplaceSelection(inlineText,
                owner.Selection is { } replaced ? SampleBackgroundArgb(replaced.Bounds) : 0xFFFFFFFF);
        }

        if (!success)
        {
            // Failures keep the editor open and focused with the owner's status text as tooltip
            // and help; block editors also turn their outline to the warning brush.
            if (_inlineEditKind == InlineEditKind.Block) SetBlockEditorValidation(editor, false, owner.StatusText);
            else
            {
                editor.ToolTip = owner.StatusText;
                AutomationProperties.SetHelpText(editor, owner.StatusText);
                editor.SetResourceReference(Control.BorderBrushProperty, "WarningBrush");
            }
            editor.Focus();
            return false;
        }

        RemoveInlineEditor();
        return true;
    }

    private void CancelInlineEdit()
    {
        (_editingOwner ?? Page?.Owner)?.SetPendingBlockEdit(false);
        RemoveInlineEditor();
    }

    private void RemoveInlineEditor()
    {
        // Cancels and invalidates any preflight even when no editor exists, so a result still in
        // flight cannot touch a later editor.
        _liveValidationCancellation?.Cancel();
        _liveValidationCancellation?.Dispose();
        _liveValidationCancellation = null;
        Interlocked.Increment(ref _liveValidationGeneration);
        if (_inlineEditor is null) return;
        // Every handler attached in BeginBlockEditing or ShowLegacyInlineEditor is detached before
        // the TextBox is dropped; the owner's pending block edit is left as it is.
        _inlineEditor.PreviewKeyDown -= InlineEditor_PreviewKeyDown;
        _inlineEditor.PreviewMouseLeftButtonDown -= InlineEditor_PreviewMouseLeftButtonDown;
        _inlineEditor.LostKeyboardFocus -= InlineEditor_LostKeyboardFocus;
        _inlineEditor.TextChanged -= InlineEditor_TextChanged;
        DataObject.RemoveCopyingHandler(_inlineEditor, InlineEditor_Copying);
        DataObject.RemovePastingHandler(_inlineEditor, InlineEditor_Pasting);
        _inlineEditor.SelectionChanged -= InlineEditor_SelectionChanged;
        _inlineEditor.SizeChanged -= BlockEditor_SizeChanged;
        System.Windows.Input.TextCompositionManager.RemovePreviewTextInputStartHandler(_inlineEditor, InlineEditor_TextComposition);
        System.Windows.Input.TextCompositionManager.RemovePreviewTextInputUpdateHandler(_inlineEditor, InlineEditor_TextComposition);
        System.Windows.Input.TextCompositionManager.RemovePreviewTextInputHandler(_inlineEditor, InlineEditor_TextComposition);
        OverlayCanvas.Children.Remove(_inlineEditor);
        if (_inlineEditorOutline is not null)
        {
            OverlayCanvas.Children.Remove(_inlineEditorOutline);
            _inlineEditorOutline = null;
        }
        _inlineEditor = null;
        _editingBlock = null;
        _editingOriginalText = string.Empty;
        _inlineLineBreakProjection = false;
        _editingOwner = null;
        _inlinePageIndex = -1;
        _isImeComposing = false;
        _commitAfterIme = false;
        // Request an overlay rebuild so no superseded highlight remains after
        // the editor disappears.
        Page?.InvalidateOverlay();
    }

    /// <summary>
    /// Only removes the editor; because it does not clear the owner's pending edit, the uncommitted
    /// text can be reopened by RestorePendingBlockEdit.
    /// </summary>
    private void DetachInlineEditorPreservingPending() => RemoveInlineEditor();

    private void RestorePendingBlockEdit(PdfEditorPageViewModel page)
    {
        // Runs only when no editor is open and the owner's pending edit belongs to this page; the
        // current effective block with that id is preferred over the stored snapshot.
        if (_inlineEditor is not null || page.Owner.PendingBlockEdit is not { } pending ||
            pending.Block.PageIndex != page.PageIndex) return;
        var block = page.Owner.GetEffectiveTextBlocks(page.PageIndex)
            .FirstOrDefault(candidate => candidate.Id == pending.Block.Id)
            ?? pending.Block;
        // Reopens with the caret at the end of the pending text, then sets CaretIndex again once
        // the editor exists.
        BeginBlockEditing(block,
            new PdfEditorTextSelection(block.Id, pending.Text.Length, pending.Text.Length),
            pending.Background);
        if (_inlineEditor is { } editor) editor.CaretIndex = editor.Text.Length;
    }

    private void BlockEditor_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        if (!ReferenceEquals(sender, _inlineEditor) ||
            _inlineEditorOutline is not { } outline) return;
        // Keeps the outline matched to the editor's rendered size, since the scale transform does
        // not change the size the editor reports.
        double horizontalScale = (_inlineEditor?.RenderTransform as ScaleTransform)?.ScaleX ?? 1.0;
        outline.Width = Math.Max(1, e.NewSize.Width * horizontalScale);
        outline.Height = Math.Max(1, e.NewSize.Height);
    }

    private void InlineEditor_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Only block editors record pending text and validate live.
        if (_inlineEditKind != InlineEditKind.Block ||
            _editingBlock is not { } block ||
            _inlineEditor is not { } editor ||
            Page is null) return;

        var canonicalText = GetInlineCanonicalText(editor);
        // Preserve uncommitted typing even if this editor is disposed. Keep
        // only the latest text per block.
        if (!string.Equals(canonicalText, _editingOriginalText, StringComparison.Ordinal))
            (_editingOwner ?? Page.Owner).SetPendingBlockEdit(block, canonicalText, _editingBackground);
        else (_editingOwner ?? Page.Owner).SetPendingBlockEdit(false);

        // The fast synchronous check runs first; if it fails, any queued preflight is cancelled so
        // a late success cannot hide the failure.
        if (!PdfEditorViewModel.ValidateBlockText(canonicalText, out string validationMessage))
        {
            _liveValidationCancellation?.Cancel();
            SetBlockEditorValidation(editor, false, validationMessage);
            return;
        }

        QueueLivePreflight(block, canonicalText, editor);
    }

    private async void QueueLivePreflight(PdfEditorTextBlock block, string text, TextBox editor)
    {
        // Each call cancels the previous preflight, so with the 160 ms delay only a pause in
        // typing actually runs one.
        _liveValidationCancellation?.Cancel();
        _liveValidationCancellation?.Dispose();
        _liveValidationCancellation = new CancellationTokenSource();
        var token = _liveValidationCancellation.Token;
        long generation = Interlocked.Increment(ref _liveValidationGeneration);
        try
        {
            await Task.Delay(160, token);
            // Run the expensive preflight away from the WPF dispatcher; this
            // method resumes on that dispatcher.
            var result = await Task.Run(() =>
            {
                token.ThrowIfCancellationRequested();
                bool isValid = PdfTextBlockInteraction.TryPreflightReplacement(
                    block, text, out var message, token);
                token.ThrowIfCancellationRequested();
                return (isValid, message);
            }, token);
            // The result is dropped if it was cancelled, a newer preflight or an editor removal
            // changed the generation, the editor was replaced, or its text no longer matches what
            // was checked.
            if (token.IsCancellationRequested ||
                generation != Volatile.Read(ref _liveValidationGeneration) ||
                !ReferenceEquals(_inlineEditor, editor) ||
                !string.Equals(GetInlineCanonicalText(editor), text,
                    StringComparison.Ordinal)) return;
            if (result.isValid) SetBlockEditorValidation(editor, true, string.Empty);
            else SetBlockEditorValidation(editor, false, result.message);
        }
        catch (OperationCanceledException) { }
        catch (Exception exception)
        {
            // Unexpected errors are shown as validation failures, but only for the editor and
            // generation that started the check.
            if (ReferenceEquals(_inlineEditor, editor) &&
                generation == Volatile.Read(ref _liveValidationGeneration))
                SetBlockEditorValidation(editor, false, exception.Message);
        }
    }

    private void SetBlockEditorValidation(TextBox editor, bool isValid, string message)
    {
        // A valid state restores the background-dependent tooltip, help text and outline colour;
        // an invalid one shows the message and turns the outline to the warning brush.
        if (isValid)
        {
            editor.ToolTip = _editingBackground.IsUniformOpaque
                ? null
                : "Temporary edit surface - the original textured background is preserved when saved.";
            AutomationProperties.SetHelpText(editor, GetBlockEditorHelpText(_editingBackground));
            _inlineEditorOutline?.SetResourceReference(Shape.StrokeProperty,
                _editingBackground.IsUniformOpaque ? "AccentBrightBrush" : "WarningBrush");
            return;
        }

        editor.ToolTip = message;
        AutomationProperties.SetHelpText(editor, message);
        _inlineEditorOutline?.SetResourceReference(Shape.StrokeProperty, "WarningBrush");
    }

    private static string GetBlockEditorHelpText(PdfBackgroundSample background) =>
        background.IsUniformOpaque
            ? "Edit text normally. Press Ctrl+Enter or leave the block to commit; press Escape to cancel."
            : "Temporary editor preview over a nonuniform background. The PDF engine preserves the real background when saving. Press Ctrl+Enter to commit or Escape to cancel.";

    private void InlineEditor_PreviewMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Only double and triple clicks in a block editor are handled here; single clicks stay
        // with the TextBox.
        if (_inlineEditKind != InlineEditKind.Block ||
            _editingBlock is not { } block ||
            _inlineEditor is not { } editor ||
            e.ClickCount < 2) return;

        if (e.ClickCount >= 3)
        {
            // A triple click selects all text and reports it to the owner as a full-block
            // selection.
            editor.SelectAll();
            Page?.Owner.UpdateTextSelection(new PdfEditorTextSelection(block.Id, 0, editor.Text.Length));
            e.Handled = true;
            return;
        }

        // With the display projection, a TextBox.Text character index is the
        // canonical PDF insertion offset. Build the same source/projection
        // pair used by the keyboard path for the current editor text.
        var canonicalText = GetInlineCanonicalText(editor);
        // The word is found in a layout built from the current editor text when it differs from
        // the block, so word boundaries follow the edited text rather than the original.
        var current = string.Equals(canonicalText, block.Text, StringComparison.Ordinal)
            ? block
            : PdfEditorTextLayoutFactory.WithText(block, canonicalText);
        int offset = editor.GetCharacterIndexFromPoint(
            e.GetPosition(editor), snapToText: true);
        var selection = PdfTextBlockInteraction.SelectWord(
            current, Math.Clamp(offset, 0, editor.Text.Length));
        ApplyEditorSelection(selection);
        e.Handled = true;
    }

    private void InlineEditor_SelectionChanged(object sender, RoutedEventArgs e)
    {
        if (_normalizingInlineSelection ||
            _editingBlock is not { } block ||
            _inlineEditor is not { } editor ||
            Page is null) return;

        // The TextBox range is reported with the anchor at its start and the active end at its
        // end, both clamped into the text.
        int anchor = Math.Clamp(editor.SelectionStart, 0, editor.Text.Length);
        int active = Math.Clamp(anchor + editor.SelectionLength, anchor, editor.Text.Length);
        int normalizedAnchor = PdfTextBlockInteraction.NormalizeCaretOffset(editor.Text, anchor);
        int normalizedActive = PdfTextBlockInteraction.NormalizeCaretOffset(editor.Text, active);

        // Shift+Left/Right and mouse extension must never strand the caret in
        // the middle of a newline sequence or surrogate pair.
        if (normalizedAnchor != anchor || normalizedActive != active)
        {
            // Reselecting triggers SelectionChanged again; the guard makes that nested call return
            // at once.
            _normalizingInlineSelection = true;
            try { editor.Select(normalizedAnchor, Math.Max(0, normalizedActive - normalizedAnchor)); }
            finally { _normalizingInlineSelection = false; }
        }

        // The owner always receives the normalized offsets, so its selection agrees with the
        // editor.
        Page.Owner.UpdateTextSelection(new PdfEditorTextSelection(
            block.Id, normalizedAnchor, normalizedActive));
    }

    private void InlineEditor_TextComposition(object sender, System.Windows.Input.TextCompositionEventArgs e)
    {
        // Start and update events mark a composition in progress; the final input event ends it.
        if (e.RoutedEvent == System.Windows.Input.TextCompositionManager.PreviewTextInputStartEvent ||
            e.RoutedEvent == System.Windows.Input.TextCompositionManager.PreviewTextInputUpdateEvent) _isImeComposing = true;
        else
        {
            _isImeComposing = false;
            if (_inlineLineBreakProjection && e.Text.Contains('\u2028') &&
                _inlineEditor is { } editor)
            {
                // A soft break arriving through IME text is inserted as the
                // canonical line-break form.
                editor.SelectedText = PdfInlineLineBreaks.NormalizeIncomingText(e.Text);
                e.Handled = true;
            }
            // A commit request deferred while composition was active is
            // honored once the IME has committed its text.
            if (_commitAfterIme)
            {
                _commitAfterIme = false;
                // The deferred commit is queued at Background priority so it runs after the
                // current input has been processed.
                Dispatcher.BeginInvoke(DispatcherPriority.Background, new Func<bool>(() => CommitInlineEdit()));
            }
        }
    }

    private void ApplyEditorSelection(PdfEditorTextSelection selection)
    {
        // Selections for other blocks, or with no editor or page, are ignored.
        if (_inlineEditor is null || _editingBlock?.Id != selection.BlockId || Page is null) return;
        // The TextBox gets a clamped start and length, with end never below start, while the owner
        // is given the clamped anchor and active offsets so the direction of the selection is
        // kept.
        int start = Math.Clamp(selection.Start, 0, _inlineEditor.Text.Length);
        int end = Math.Clamp(selection.End, start, _inlineEditor.Text.Length);
        _inlineEditor.Select(start, end - start);
        Page.Owner.UpdateTextSelection(new PdfEditorTextSelection(
            selection.BlockId,
            Math.Clamp(selection.AnchorOffset, 0, _inlineEditor.Text.Length),
            Math.Clamp(selection.ActiveOffset, 0, _inlineEditor.Text.Length)));
    }

    /// <summary>
    /// Converts editor text back to canonical line breaks when the projection is active; every
    /// commit, pending record and preflight uses this form.
    /// </summary>
    private string GetInlineCanonicalText(TextBox editor)
        => PdfInlineLineBreaks.ToCanonical(editor.Text, _inlineLineBreakProjection);

    private void InlineEditor_Copying(object sender, DataObjectCopyingEventArgs e)
    {
        // Only editors showing the U+2028 projection need rewriting, and only when Unicode text
        // was placed.
        if (!_inlineLineBreakProjection) return;
        if (e.DataObject.GetData(DataFormats.UnicodeText) is not string copied) return;
        string canonical = PdfInlineLineBreaks.ToCanonical(copied, true);
        // WPF may place multiple Text renderings on the clipboard. Override all
        // textual representations so no path can reintroduce projected
        // line breaks.
        e.DataObject.SetData(DataFormats.UnicodeText, canonical);
        e.DataObject.SetData(DataFormats.Text, canonical);
        e.DataObject.SetData(DataFormats.StringFormat, canonical);
    }

    private void InlineEditor_Pasting(object sender, DataObjectPastingEventArgs e)
    {
        // An empty or unreadable clipboard cancels the paste.
        string? text = VisualClipboardText.Read(e.SourceDataObject, trimTrailingBreak: true);
        // The clipboard text is read with any trailing line break trimmed.
        if (text is not { Length: > 0 })
        {
            e.CancelCommand();
            return;
        }

        // Paste only the Unicode text, projected for the editor when needed.
        e.DataObject = new DataObject(DataFormats.UnicodeText,
            _inlineLineBreakProjection
                ? PdfInlineLineBreaks.NormalizeIncomingText(text)
                : text);
        e.FormatToApply = DataFormats.UnicodeText;
    }

    private static bool IsDescendantOf(DependencyObject candidate, DependencyObject ancestor)
    {
        // Walks visual parents, falling back to logical parents where there is no visual parent;
        // the candidate itself counts as a descendant.
        for (DependencyObject? current = candidate; current is not null; current =
            VisualTreeHelper.GetParent(current) ?? LogicalTreeHelper.GetParent(current))
            if (ReferenceEquals(current, ancestor)) return true;
        return false;
    }

    private void CopySelection()
    {
        // A block text selection copies its substring with start and length clamped: text of
        // length 10 with Start 8 and Length 5 copies 2 characters. Otherwise the object
        // selection's text is copied; empty text copies nothing and clipboard failures are
        // ignored.
        string? text = Page?.Owner.SelectedTextBlock is { } block &&
            Page.Owner.TextSelection is var selection && selection?.BlockId == block.Id
                ? block.Text.Substring(Math.Clamp(selection.Value.Start, 0, block.Text.Length),
                    Math.Clamp(selection.Value.Length, 0, block.Text.Length - Math.Clamp(selection.Value.Start, 0, block.Text.Length)))
                : Page?.Owner.Selection?.Text;
        if (string.IsNullOrEmpty(text)) return;
        try { Clipboard.SetText(text); }
        catch (System.Runtime.InteropServices.ExternalException) { }
    }

    private static SolidColorBrush CreateBrush(uint argb)
    {
        // Unpacks ARGB by shifting: 0xFF336699 gives alpha 0xFF, red 0x33, green 0x66, blue 0x99.
        // Freezing makes the brush unmodifiable and shareable.
        var brush = new SolidColorBrush(Color.FromArgb(
            (byte)(argb >> 24), (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb));
        brush.Freeze();
        return brush;
    }

    private uint SampleBackgroundArgb(PdfEditorRect pdfBounds)
        => SampleBackground(pdfBounds).Argb;

    private PdfBackgroundSample SampleBackground(PdfEditorRect pdfBounds)
    {
        var page = Page;
        var image = page?.Image;
        // Without a rendered image the sample is opaque white (uint.MaxValue) marked nonuniform,
        // which blocks OCR editing and gives editors the warning outline.
        if (page is null || image is null) return new PdfBackgroundSample(uint.MaxValue, false);
        return PdfBackgroundSampler.SampleWithConfidence(image, page.Descriptor, pdfBounds, page.Owner.ZoomScale);
    }

    private enum InlineEditKind
    {
        Add,
        Replace,
        Block
    }
}
