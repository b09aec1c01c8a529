/*
 * Holds one export's content and chooses how each format gets written. Formats registered with
 * AddNative use their own writer. Any other format is either marked unavailable with a reason or
 * converted from the portable source's graph. Notes and Unavailable collect a message per format
 * for the picker's targets. Call AddNative before SetConversionUnavailable or UsePortableSource,
 * because those two skip only formats that already have a writer.
 */
using System.IO;
using CalleVia.Models;

namespace CalleVia.Services;

using DocumentFormat = CalleVia.Models.DocumentFormat;

internal sealed class MultiFormatExportSnapshot
{
    private readonly Dictionary<DocumentFormat, Func<string, Task>> _nativeWriters = new();
    private DocumentConversionSource? _portable;

    public MultiFormatExportSnapshot(string exactMarkdown)
    {
        ExactMarkdown = exactMarkdown;
        Notes = new Dictionary<DocumentFormat, string>();
        Unavailable = new Dictionary<DocumentFormat, string>();
    }

    /// <summary>The exact current editor buffer; never the persisted document file.</summary>
    internal string ExactMarkdown { get; }
    internal Dictionary<DocumentFormat, string> Notes { get; }
    internal Dictionary<DocumentFormat, string> Unavailable { get; }

    internal void AddNative(DocumentFormat format, Func<string, Task> writer, string? note = null)
    {
        // Dictionary.Add throws ArgumentException if the same format is registered twice.
        _nativeWriters.Add(format, writer);
        if (note is not null) Notes[format] = note;
    }

    internal void SetConversionUnavailable(string reason)
    {
        // Only formats without a native writer are marked, so native formats stay exportable.
        foreach (var target in Editor.DocumentFormatPicker.Targets)
            if (!_nativeWriters.ContainsKey(target.Format)) Unavailable[target.Format] = reason;
    }

    internal void UsePortableSource(DocumentConversionSource portable)
    {
        _portable = portable;
        foreach (var target in Editor.DocumentFormatPicker.Targets)
        {
            if (_nativeWriters.ContainsKey(target.Format)) continue;
            // Joins the source warning and the per-format style description, dropping blank parts.
            // If only the warning is present, the note is the warning alone.
            string note = string.Join(" ", new[] { portable.Warning, DocumentConversionOutput.DescribeStyleChanges(portable.Graph, target.Format) }
                .Where(value => !string.IsNullOrWhiteSpace(value)));
            // This replaces any earlier note for that format, but only when something remains
            // after the join.
            if (note.Length > 0) Notes[target.Format] = note;
        }
    }

    internal async Task RenderAsync(DocumentFormat format, string stage, string title)
    {
        // Unavailable is checked before the writers, so a format marked unavailable throws even if
        // a writer is added later.
        if (Unavailable.TryGetValue(format, out string? reason)) throw new NotSupportedException(reason);
        if (_nativeWriters.TryGetValue(format, out var writer)) await writer(stage);
        else
        {
            // A non-native format with no portable source set throws InvalidOperationException,
            // which callers such as the publisher report as an error.
            byte[] bytes = await DocumentConversionOutput.RenderAsync((_portable
                ?? throw new InvalidOperationException("No convertible content available.")).Graph,
                format, title);
            await File.WriteAllBytesAsync(stage, bytes);
        }
    }
}
