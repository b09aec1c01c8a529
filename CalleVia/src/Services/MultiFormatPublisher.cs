/*
 * Publishes every file in a save plan together. It checks each destination, then creates a
 * uniquely named staging folder inside the destination folder. The render callback writes each
 * format to its stage path. All destinations are then checked again, this time including their
 * contents, before each stage file is moved or swapped into place. Expected failures come back as
 * an error message together with the files already committed. The finally block always tries to
 * remove leftover stage files and the staging folder.
 */
using System.IO;
using CalleVia.Models;

namespace CalleVia.Services;

using DocumentFormat = CalleVia.Models.DocumentFormat;

/// <summary>
/// Saved lists the files committed before any failure, in plan order. Error is null on success.
/// </summary>
internal sealed record MultiFormatPublication(IReadOnlyList<MultiFormatSaveFile> Saved, string? Error);

/// <summary>
/// Stages all formats in the destination folder, revalidates destination identity,
/// then commits. A writer, conflict check, or generated output failure leaves every
/// original destination writable and removes unpublished stage files.
/// </summary>
internal static class MultiFormatPublisher
{
    internal static async Task<MultiFormatPublication> PublishAsync(
        MultiFormatSavePlan plan, Func<DocumentFormat, string, Task> render,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(render);
        var saved = new List<MultiFormatSaveFile>();
        var staged = new Dictionary<MultiFormatSaveFile, string>();
        string? folder = null;
        try
        {
            // This first pass checks only attributes, existence, length and timestamp, not
            // contents, before anything is rendered.
            folder = await Task.Run(() =>
            {
                foreach (var file in plan.Files) ValidateDestination(file, false, cancellationToken);
                return Directory.CreateDirectory(Path.Combine(plan.Folder,
                    $".CalleVia-{Guid.NewGuid():N}")).FullName;
            }, cancellationToken);
            foreach (var file in plan.Files)
            {
                cancellationToken.ThrowIfCancellationRequested();
                string path = Path.Combine(folder, MultiFormatSavePlan.FileName(plan.BaseName, file.Format));
                // The path is recorded before rendering, so a render that fails partway still has
                // its stage file deleted in finally.
                staged.Add(file, path);
                await render(file.Format, path);
            }
            await Task.Run(() =>
            {
                // Every destination is rechecked with contents before the first commit, so a
                // change to any one of them aborts the whole publish with nothing replaced.
                foreach (var file in plan.Files) ValidateDestination(file, true, cancellationToken);
                foreach (var file in plan.Files)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // Each destination is checked again right before its own commit, which narrows
                    // the time in which it could change unnoticed.
                    ValidateDestination(file, true, cancellationToken);
                    // A new file is moved into place. An existing file is replaced with no backup
                    // kept, because the backup argument is null.
                    if (file.Existing is null) File.Move(staged[file], file.Path);
                    else File.Replace(staged[file], file.Path, null);
                    // A file is added only after its commit succeeds, so on a later error Saved
                    // holds exactly the published files.
                    saved.Add(file);
                }
            }, cancellationToken);
            return new MultiFormatPublication(saved, null);
        }
        catch (Exception error) when (error is IOException or InvalidDataException
            or UnauthorizedAccessException or ArgumentException or InvalidOperationException
            or NotSupportedException or OperationCanceledException)
        {
            // Only the listed exception types become a result. Others propagate, and finally still
            // runs.
            return new MultiFormatPublication(saved, error.Message);
        }
        finally
        {
            if (folder is not null) await Task.Run(() =>
            {
                // A stage file that has already been committed no longer exists at its stage path.
                // Delete errors are ignored so cleanup continues.
                foreach (var stageFile in staged.Values)
                    try { File.Delete(stageFile); } catch (IOException) { } catch (UnauthorizedAccessException) { }
                // This deletion is not recursive, so it fails silently if anything is left inside
                // the folder.
                try { Directory.Delete(folder); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            });
        }
    }

    private static void ValidateDestination(MultiFormatSaveFile file, bool verifyContents,
        CancellationToken cancellationToken)
    {
        var info = new FileInfo(file.Path);
        // Read-only files and reparse points such as links are refused as destinations.
        if (info.Exists && (info.Attributes & (FileAttributes.ReadOnly | FileAttributes.ReparsePoint)) != 0)
            throw new IOException("Choose another name for " + info.Name + ". The destination is read-only or a link.");
        // Existence must match the plan: a new file must still be absent, an existing one still
        // present, and a directory with that name fails either way.
        if (Directory.Exists(file.Path) || info.Exists != (file.Existing is not null))
            throw new IOException(info.Name + " changed after you selected the destination. Review the filenames and try again.");
        // Length and last-write time must match the recorded file. When verifyContents is set, the
        // file is also read back and compared with the recorded value.
        if (file.Existing is { } existing && (info.Length != existing.Length || info.LastWriteTimeUtc != existing.LastWriteTimeUtc
            || (verifyContents && MultiFormatExistingFile.Read(file.Path, cancellationToken) != existing)))
            throw new IOException(info.Name + " changed after you selected the destination. Review the filenames and try again.");
    }
}
