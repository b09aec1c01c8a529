/*
 * Keeps per-tab memory of the formats a document has been parked in. It also snapshots a session's
 * text view and compatibility state so a parked format can be restored later.
 */
using System.Windows;
using System.Windows.Threading;
using CalleVia.Models;
using CalleVia.Services;

namespace CalleVia.Editor;

using DocumentFormat = CalleVia.Models.DocumentFormat;

internal sealed class DocumentFormatMemory
{
    internal Dictionary<DocumentFormat, ParkedDocumentFormat> Views { get; } = [];
    internal long Revision { get; set; }
    internal object? ActiveContent { get; set; }
    internal DocumentConversionSource? Portable { get; set; }
    /// <summary>
    /// An exact match wins. For Markdown or Word targets, the lookup falls back to any parked
    /// Markdown view, or a plain-text view that has a text view. Other targets get null.
    /// </summary>
    internal ParkedDocumentFormat? Find(DocumentFormat target) => Views.TryGetValue(target, out var found)
        ? found
        : target is DocumentFormat.Markdown or DocumentFormat.WordOpenXml
            ? Views.Values.FirstOrDefault(v => v.Identity.Text.Format == DocumentFormat.Markdown || (v.Identity.Text.Format == DocumentFormat.PlainText && v.Editor.TextView is not null))
            : null;
}

internal sealed record ParkedDocumentFormat(DocumentSessionEditorState Editor, NativeFormatBookmark Identity, long Revision, bool HasUnsavedContent, bool HasConversionLoss);

internal sealed record NativeFormatBookmark(TextViewBookmark Text, DocumentCompatibilityLevel Compatibility, IReadOnlyList<string> Warnings, string? ConversionNote)
{
    internal static NativeFormatBookmark Capture(DocumentSession tab) => new(
        TextViewBookmark.Capture(tab),
        tab.CompatibilityLevel,
        tab.CompatibilityWarnings,
        tab.ConversionNote);

    internal void Apply(DocumentSession tab, long generation)
    {
        (Text with { Generation = generation }).Apply(tab);
        tab.CompatibilityLevel = Compatibility;
        tab.CompatibilityWarnings = Warnings;
        tab.ConversionNote = ConversionNote;
    }
}
