/*
 * Shows the name of the folder that holds a bound document path. It shows empty text when the path
 * is blank, has no parent, or makes the path API throw; converting back does nothing.
 */
using System.Globalization;
using System.Windows.Data;

namespace CalleVia.Converters;

/// <summary>
/// Displays the containing folder of a document path. For a root-level
/// file, the parent path itself is used.
/// </summary>
public sealed class ParentFolderNameConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is not string path || string.IsNullOrWhiteSpace(path))
        {
            return string.Empty;
        }

        try
        {
            string? parentPath = global::System.IO.Path.GetDirectoryName(path);

            // GetDirectoryName gives null for a root such as "C:\" and empty for a bare name such
            // as "a.md", so both show nothing.
            if (string.IsNullOrWhiteSpace(parentPath))
            {
                return string.Empty;
            }

            char[] separators = new[]
            {
                global::System.IO.Path.DirectorySeparatorChar,
                global::System.IO.Path.AltDirectorySeparatorChar
            };

            string trimmed = parentPath.TrimEnd(separators);
            string folderName = global::System.IO.Path.GetFileName(trimmed);

            // For "C:\docs\a.md" this shows "docs". For "C:\a.md" the parent "C:\" trims to "C:",
            // whose file name is empty, so "C:\" is shown.
            return string.IsNullOrWhiteSpace(folderName) ? parentPath : folderName;
        }
        catch (ArgumentException)
        {
            return string.Empty;
        }
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => Binding.DoNothing;
}
