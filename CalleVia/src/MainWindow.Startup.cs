/*
 * Runs the main window's startup. Saved settings are loaded and applied to the window, theme,
 * panels and zoom before the window becomes visible. Supported files named on the command line are
 * then opened, or a welcome document if there are none, and the last workspace is restored. Also
 * holds timing constants and a helper that enables or disables the editor showing a given PDF
 * document.
 */
using System.Runtime.CompilerServices;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using ICSharpCode.AvalonEdit;
using ICSharpCode.AvalonEdit.Editing;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using CalleVia.Models;
using CalleVia.Editor;
using CalleVia.Pdf;
using CalleVia.Services;

#pragma warning disable CS8073, CS0169, CS0219, CS0414, CS1591

namespace CalleVia;

public partial class MainWindow : Window
{
    private static readonly TimeSpan DocumentFindDelay = TimeSpan.FromMilliseconds(180);

    private static readonly TimeSpan PreviewDelay = TimeSpan.FromMilliseconds(190);
    private static readonly TimeSpan AutoSaveDelay = TimeSpan.FromMilliseconds(1200);

    private static readonly TimeSpan WordFormattingRefreshDelay = TimeSpan.FromMilliseconds(80);

    private void SetPdfEditorEnabled(CalleVia.Models.PdfDocumentOpenResult target, bool enabled)
    {
        // Matches by object identity of the workspace document, so if no open editor holds that
        // exact instance, nothing changes.
        var controller = _documentEditorStates.Values
            .FirstOrDefault(candidate => candidate.Controller is CalleVia.Editor.PdfDocumentEditorController pdf &&
                                         ReferenceEquals(pdf.TypedWorkspace.Document, target))
            ?.Controller as CalleVia.Editor.PdfDocumentEditorController;
        if (controller is not null) controller.Editor.IsEnabled = enabled;
    }

    private async Task InitializeApplicationAsync()
    {
        // Settings must load first because every call below reads _settings; persist: false avoids
        // writing back values that were just read.
        _settings = await _settingsService.LoadAsync();
        ApplyWindowSettings();
        ApplyTheme(_settings.Theme, false);
        SetSidebar(_settings.IsSidebarVisible, persist: false);
        SetNotesPanel(_settings.IsNotesPanelVisible, persist: false);
        SetOutlinePanel(_settings.IsOutlinePanelVisible, persist: false);
        SetTextZoom(_settings.TextZoomPercent, persist: false, notify: false);
        _editorMode = CalleVia.Models.EditorMode.Visual;
        LoadRecentFiles();
        UpdateResponsiveLayout();
        Opacity = 1;

        // Skip(1) drops the executable path. Paths are made absolute before the case-insensitive
        // Distinct, so ".\a.md" and "C:\dir\A.MD" from C:\dir open once.
        var startupFiles = Environment.GetCommandLineArgs()
            .Skip(1)
            .Where(path => File.Exists(path) && CalleVia.Services.DocumentFormatRegistry.IsSupportedPath(path))
            .Select(System.IO.Path.GetFullPath)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

        // Each file is awaited in turn, so documents open one at a time in argument order.
        if (startupFiles.Length != 0)
            foreach (var path in startupFiles)
                await OpenPathAsync(path);
        else
            LoadWelcomeDocument();
        SetMode(CalleVia.Models.EditorMode.Visual, persist: false);
        if (!string.IsNullOrWhiteSpace(_settings.LastWorkspacePath)) await LoadWorkspaceAsync(_settings.LastWorkspacePath, false);
        FocusActiveSurface();
    }
}
