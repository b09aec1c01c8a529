/*
 * Validates a multi-format Save As and lists every file it would create, before anything is
 * written. InitialFormats picks which formats start selected. NameError checks a base name and
 * returns a message for the user, or null if the name is valid. Inspect runs that check again,
 * then validates the folder and the formats. It then walks the picker targets in picker order and
 * stops on any path that is open or cannot be replaced. The resulting record holds the full folder
 * path, the base name and one entry per format, noting any file already there.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Threading;
using CalleVia.Editor;
using CalleVia.Models;
using CalleVia.Services;

namespace CalleVia;

using DocumentFormat = CalleVia.Models.DocumentFormat;

/// <summary>The exact files a preflighted Editor › Save As will create.</summary>
internal sealed record MultiFormatSavePlan(
    string Folder,
    string BaseName,
    IReadOnlyList<MultiFormatSaveFile> Files
)
{
    /// <summary>
    /// Remembered names are matched against each picker target's ToString() with ordinal
    /// comparison, so a name with no matching target is dropped. The result follows picker order,
    /// not the order the names were remembered in.
    /// </summary>
    internal static IReadOnlyList<DocumentFormat> InitialFormats(
        DocumentFormat currentFormat,
        IEnumerable<string> rememberedFormats
    )
    {
        var remembered = new HashSet<string>(
            rememberedFormats ?? [],
            StringComparer.Ordinal
        );
        var chosen = DocumentFormatPicker
            .Targets.Select(option => option.Format)
            .Where(format => remembered.Contains(format.ToString()))
            .ToArray();
        // When nothing remembered matches, exactly one format is returned: the current format if
        // the picker offers it, otherwise WordOpenXml.
        if (chosen.Length > 0)
            return chosen;
        return [
            DocumentFormatPicker.Targets.Any(option => option.Format == currentFormat)
                ? currentFormat
                : DocumentFormat.WordOpenXml,
        ];
    }

    /// <summary>
    /// Checks run in order, and the first failure's message is returned: blank, longer than 250
    /// characters, bad characters or a trailing space or period, then a reserved device name.
    /// </summary>
    internal static string? NameError(string baseName)
    {
        if (string.IsNullOrWhiteSpace(baseName))
            return "Enter a file name.";
        if (baseName.Length > 250)
            return "Use a file name of 250 characters or fewer.";
        if (
            baseName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0
            || baseName.EndsWith('.')
            || baseName.EndsWith(' ')
        )
            return "Use a valid file name. Remove path separators, reserved characters and any trailing space or period.";
        // Only the part before the first period is tested, trimmed at the end and upper-cased. For
        // example, "com1.notes" becomes "COM1" and is rejected, while "console" becomes "CONSOLE"
        // and passes, because each list pattern matches exactly four characters.
        var reserved = baseName.Split('.')[0].TrimEnd().ToUpperInvariant();
        if (
            reserved
                is "CON"
                    or "PRN"
                    or "AUX"
                    or "NUL"
                    or "CONIN$"
                    or "CONOUT$"
                    or ['C', 'O', 'M', '0' or '1' or '2' or '3' or '4' or '5' or '6' or '7' or '8' or '9' or '¹' or '²' or '³']
                    or ['L', 'P', 'T', '0' or '1' or '2' or '3' or '4' or '5' or '6' or '7' or '8' or '9' or '¹' or '²' or '³']
        )
            return "Choose a different name. Windows reserves this one for a device.";
        return null;
    }

    internal static string FileName(string baseName, DocumentFormat format) =>
        baseName + DocumentFormatRegistry.Get(format).DefaultExtension;

    internal static MultiFormatSavePlan Inspect(
        string baseName,
        string folder,
        IEnumerable<DocumentFormat> formats,
        IReadOnlyCollection<string> protectedPaths,
        CancellationToken cancellationToken = default
    )
    {
        // Inspect repeats the name check so it throws with the same message even if the caller
        // skipped NameError.
        var error = NameError(baseName);
        if (error is not null)
            throw new ArgumentException(error);
        // The folder is rejected unless fully qualified, so it never resolves against the current
        // directory. Paths starting with \\.\ or \\?\ are rejected too.
        if (
            string.IsNullOrWhiteSpace(folder)
            || !Path.IsPathFullyQualified(folder)
            || folder.StartsWith(@"\\.\", StringComparison.Ordinal)
            || folder.StartsWith(@"\\?\", StringComparison.Ordinal)
        )
            throw new ArgumentException("Choose a destination folder or enter its full path.");
        folder = Path.GetFullPath(folder);
        if (!Directory.Exists(folder))
            throw new DirectoryNotFoundException("Choose an existing destination folder.");
        // Duplicate formats collapse into one. A single format that is not a picker target fails
        // the whole call.
        var selected = formats.ToHashSet();
        if (
            selected.Count is 0
            || selected.Any(format =>
                !DocumentFormatPicker.Targets.Any(option => option.Format == format)
            )
        )
            throw new ArgumentException("Select one or more available formats.");
        // A null list counts as empty. Paths are normalised and compared without regard to case.
        var protectedFullPaths = (protectedPaths ?? [])
            .Select(Path.GetFullPath)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var files = new List<MultiFormatSaveFile>();
        // Cancellation is checked once per picker target, and Files keeps picker order whatever
        // order the caller gave.
        foreach (var (format, _) in DocumentFormatPicker.Targets)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (!selected.Contains(format))
                continue;
            var path = Path.Combine(folder, FileName(baseName, format));
            if (protectedFullPaths.Contains(path))
                throw new IOException(
                    Path.GetFileName(path) + " is open in Write. Choose another file name or folder."
                );
            MultiFormatExistingFile? existing = null;
            try
            {
                // A path that does not exist makes GetAttributes throw FileNotFoundException,
                // which the catch below swallows, so existing stays null and the entry describes a
                // new file. Read-only files, directories and reparse points are refused.
                if (
                    (
                        File.GetAttributes(path)
                        & (
                            FileAttributes.ReadOnly
                            | FileAttributes.Directory
                            | FileAttributes.ReparsePoint
                        )
                    ) != 0
                )
                    throw new IOException(
                        Path.GetFileName(path)
                            + " cannot be replaced. Choose another file name or folder."
                    );
                existing = MultiFormatExistingFile.Read(path, cancellationToken);
            }
            catch (FileNotFoundException)
            {
            }
            // Every selected format gets an entry; a null existing means nothing is at that path
            // yet.
            files.Add(new(format, path, existing));
        }
        return new(folder, baseName, files.AsReadOnly());
    }
}
