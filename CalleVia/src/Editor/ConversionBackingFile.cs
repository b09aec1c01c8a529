/*
 * Writes a document's bytes to a real file so code that needs a file path can read them, then
 * removes that file and its folder when disposed. CreateAsync picks the extension from the format
 * and creates a fresh temporary subdirectory. It writes the bytes there as "document" plus that
 * extension, and if the write fails it disposes the instance before rethrowing, so a caller only
 * receives an instance whose write completed.
 */
using System.IO;
using CalleVia.Models;
namespace CalleVia.Editor;
internal sealed class ConversionBackingFile : IDisposable
{
    private ConversionBackingFile(string directory, string extension)
    {
        DirectoryPath = directory;
        FilePath = Path.Combine(directory, "document" + extension);
    }
    private string DirectoryPath { get; }
    internal string FilePath { get; }
    internal static async Task<ConversionBackingFile> CreateAsync(
        Models.DocumentFormat format,
        byte[] bytes)
    {
        // Only the Word and PDF formats map to an extension. Any other format throws here, before
        // any directory is created, so there is nothing to clean up.
        string extension = format
            switch
            {
                Models.DocumentFormat.WordOpenXml => ".docx",
                Models.DocumentFormat.Pdf => ".pdf",
                _ => throw new ArgumentOutOfRangeException(nameof(format))
            };
        ConversionBackingFile file = new(
            Directory.CreateTempSubdirectory("CalleVia-").FullName,
            extension);
        try
        {
            await File.WriteAllBytesAsync(file.FilePath, bytes)
                .ConfigureAwait(false);
            return file;
        }
        catch
        {
            file.Dispose();
            throw;
        }
    }
    /// <summary>
    /// The file is deleted first because a non-recursive Directory.Delete fails on a non-empty
    /// folder. I/O and access errors are swallowed so disposal does not throw for them, which can
    /// leave the folder behind.
    /// </summary>
    public void Dispose()
    {
        try
        {
            File.Delete(FilePath);
            if (Directory.Exists(DirectoryPath))
            {
                Directory.Delete(DirectoryPath, recursive: false);
            }
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }
}
