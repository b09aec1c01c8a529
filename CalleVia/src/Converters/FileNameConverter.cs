using System.Globalization;
using System.Windows.Data;

namespace CalleVia.Converters;

/// <summary>
/// Displays a document path by its final path segment, falling back to the
/// full path when there is none or the path is invalid.
/// </summary>
public sealed class FileNameConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Null, non-string and blank values all show as empty.
        if (value is not string path || string.IsNullOrWhiteSpace(path))
        {
            return string.Empty;
        }

        try
        {
            string name = global::System.IO.Path.GetFileName(path);

            // A path ending in a separator has no file name, so the whole path is shown.
            return string.IsNullOrEmpty(name) ? path : name;
        }
        catch (ArgumentException)
        {
            return path;
        }
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => Binding.DoNothing;
}
