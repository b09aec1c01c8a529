/*
 * Turns a bound document path into an icon kind name chosen by the path's extension; converting
 * back does nothing.
 */
using System.Globalization;
using System.IO;
using System.Windows.Data;

namespace CalleVia.Converters;

/// <summary>
/// Maps a document path to an icon kind by its file extension.
/// </summary>
public sealed class DocumentIconKindConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => SelectKind(value as string);

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => Binding.DoNothing;

    internal static string SelectKind(string? path)
    {
        // A null path or a non-string value becomes empty, which has no extension and so yields
        // Generic; lowercasing lets "Report.PDF" match ".pdf".
        string extension = global::System.IO.Path.GetExtension(path ?? string.Empty).ToLowerInvariant();

        return extension switch
        {
            ".md" or ".markdown" or ".mdown" or ".mkd" => "Markdown",
            ".pdf" => "Pdf",
            ".docx" => "Docx",
            ".htm" or ".html" => "Html",
            ".eml" or ".msg" => "Email",
            _ => "Generic",
        };
    }
}
