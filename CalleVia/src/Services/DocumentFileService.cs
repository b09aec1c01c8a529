/*
 * Reads and writes the editor's Markdown and plain-text files while keeping their Unicode
 * encoding. ReadAsync sniffs a byte-order mark from the first bytes, decodes the rest strictly,
 * and reports the code page and whether a mark was present. WriteAsync takes those same two values
 * back, so a save can reproduce the original encoding. Writes go to a temporary file in the target
 * directory that then replaces the target in one move.
 */
using System.Buffers;
using System.Collections.Generic;
using System.IO;
using System.Text;
using CalleVia.Models;

namespace CalleVia.Services;

public sealed class DocumentFileService
{
    private const int Utf8CodePage = 65001;

    /// <summary>
    /// Compared case-insensitively, so "NOTES.MD" is accepted.
    /// </summary>
    public static readonly IReadOnlySet<string> SupportedExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        ".md", ".markdown", ".mdown", ".mkd", ".txt"
    };

    public bool CanOpen(string path) => IsSupportedPath(path);

    public static bool IsSupportedPath(string? path) =>
        !string.IsNullOrWhiteSpace(path) && SupportedExtensions.Contains(Path.GetExtension(path));

    /// <summary>
    /// A missing file throws FileNotFoundException before the stream is opened; the result carries
    /// the full path, text, last write time, encoding name, code page and byte-order-mark flag.
    /// </summary>
    public async Task<Models.DocumentFile> ReadAsync(string path, CancellationToken cancellationToken = default)
    {
        var fullPath = Path.GetFullPath(path);
        if (!File.Exists(fullPath))
            throw new FileNotFoundException("The Markdown document could not be found.", fullPath);

        // Sharing read, write and delete lets the file be opened while another program still holds
        // it.
        await using var stream = new FileStream(
            fullPath,
            FileMode.Open,
            FileAccess.Read,
            FileShare.ReadWrite | FileShare.Delete,
            bufferSize: 32 * 1024,
            options: FileOptions.Asynchronous | FileOptions.SequentialScan);

        // Four bytes are enough to recognise every supported byte-order mark; read may be smaller
        // for tiny files.
        byte[] prefix = new byte[4];
        int read = await stream.ReadAsync(prefix.AsMemory(), cancellationToken);
        var (detectedEncoding, markerLength, hasMarker) = DetectEncoding(prefix.AsSpan(0, read));
        // Positioning just past the mark keeps it out of the text; with no mark the stream goes
        // back to 0.
        stream.Position = markerLength;
        try
        {
            // Mark detection is off because the mark is already skipped; the strict encoding makes
            // invalid bytes throw DecoderFallbackException instead of becoming replacement
            // characters.
            using var reader = new StreamReader(stream, detectedEncoding, detectEncodingFromByteOrderMarks: false, bufferSize: 32 * 1024, leaveOpen: true);
            string text = await reader.ReadToEndAsync(cancellationToken);
            var lastWriteTimeUtc = File.GetLastWriteTimeUtc(fullPath);
            return new(fullPath, text, lastWriteTimeUtc, detectedEncoding.WebName, detectedEncoding.CodePage, hasMarker);
        }
        catch (DecoderFallbackException exception)
        {
            // Replacement characters would change the source and make a safe save impossible.
            throw new InvalidDataException("The document is not valid UTF-8 and does not contain a supported byte-order mark. Convert it to UTF-8, UTF-16, or UTF-32 before opening it in CalleVia.", exception);
        }
    }

    /// <summary>
    /// Default save: UTF-8 without a byte-order mark.
    /// </summary>
    public Task<DateTime> WriteAsync(string path, string text, CancellationToken cancellationToken = default) =>
        WriteAsync(path, text, Utf8CodePage, false, cancellationToken);

    /// <summary>
    /// Writes the whole text to a fresh temporary file and flushes it before moving it over the
    /// target, so the target is replaced only after the new content is fully written. Returns the
    /// target's last write time after the move.
    /// </summary>
    public async Task<DateTime> WriteAsync(string path, string text, int encodingCodePage, bool emitByteOrderMark, CancellationToken cancellationToken = default)
    {
        var fullPath = Path.GetFullPath(path);
        var directory = Path.GetDirectoryName(fullPath)
            ?? throw new InvalidOperationException("The selected path has no parent directory.");
        Directory.CreateDirectory(directory);

        var encoding = CreateEncoding(encodingCodePage, emitByteOrderMark);
        // A leading dot and a GUID give a distinct name in the target's own directory, which keeps
        // the final move on one volume; CreateNew refuses to reuse an existing file.
        var temporaryPath = Path.Combine(directory, $".{Path.GetFileName(fullPath)}.{Guid.NewGuid():N}.tmp");
        try
        {
            await using (var stream = new FileStream(
                temporaryPath,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None,
                bufferSize: 32 * 1024,
                options: FileOptions.Asynchronous | FileOptions.WriteThrough))
            await using (var writer = new StreamWriter(stream, encoding))
            {
                await writer.WriteAsync(text.AsMemory(), cancellationToken);
                await writer.FlushAsync(cancellationToken);
            }

            // If writing failed above, this line is never reached and the existing document stays
            // as it was.
            File.Move(temporaryPath, fullPath, overwrite: true);
            return File.GetLastWriteTimeUtc(fullPath);
        }
        finally
        {
            // Removes the temporary file after a failed write or move; after a successful move it
            // no longer exists.
            if (File.Exists(temporaryPath)) File.Delete(temporaryPath);
        }
    }

    /// <summary>
    /// Returns the decoder, how many bytes the mark occupies and whether one was found.
    /// </summary>
    private static (Encoding Encoding, int ByteOrderMarkLength, bool HasByteOrderMark) DetectEncoding(ReadOnlySpan<byte> prefix)
    {
        // UTF-32 little-endian is tested before UTF-16 little-endian because its mark FF FE 00 00
        // starts with the UTF-16 mark FF FE.
        if (prefix.Length >= 4 && prefix[0] == 0xFF && prefix[1] == 0xFE && prefix[2] == 0 && prefix[3] == 0)
            return (new UTF32Encoding(bigEndian: false, byteOrderMark: true, throwOnInvalidCharacters: true), 4, true);
        if (prefix.Length >= 4 && prefix[0] == 0 && prefix[1] == 0 && prefix[2] == 0xFE && prefix[3] == 0xFF)
            return (new UTF32Encoding(bigEndian: true, byteOrderMark: true, throwOnInvalidCharacters: true), 4, true);
        if (prefix.Length >= 3 && prefix[0] == 0xEF && prefix[1] == 0xBB && prefix[2] == 0xBF)
            return (new UTF8Encoding(encoderShouldEmitUTF8Identifier: true, throwOnInvalidBytes: true), 3, true);
        if (prefix.Length >= 2 && prefix[0] == 0xFF && prefix[1] == 0xFE)
            return (new UnicodeEncoding(bigEndian: false, byteOrderMark: true, throwOnInvalidBytes: true), 2, true);
        if (prefix.Length >= 2 && prefix[0] == 0xFE && prefix[1] == 0xFF)
            return (new UnicodeEncoding(bigEndian: true, byteOrderMark: true, throwOnInvalidBytes: true), 2, true);
        // No mark means strict UTF-8 with nothing to skip.
        return (new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true), 0, false);
    }

    /// <summary>
    /// Maps the code pages DetectEncoding can report, UTF-8, UTF-16 and UTF-32 in both byte orders,
    /// to strict encodings whose mark the StreamWriter writes only when emitByteOrderMark is true.
    /// Any other code page is refused.
    /// </summary>
    private static Encoding CreateEncoding(int codePage, bool emitByteOrderMark) => codePage switch
    {
        Utf8CodePage => new UTF8Encoding(emitByteOrderMark, throwOnInvalidBytes: true),
        1200 => new UnicodeEncoding(bigEndian: false, byteOrderMark: emitByteOrderMark, throwOnInvalidBytes: true),
        1201 => new UnicodeEncoding(bigEndian: true, byteOrderMark: emitByteOrderMark, throwOnInvalidBytes: true),
        12000 => new UTF32Encoding(bigEndian: false, byteOrderMark: emitByteOrderMark, throwOnInvalidCharacters: true),
        12001 => new UTF32Encoding(bigEndian: true, byteOrderMark: emitByteOrderMark, throwOnInvalidCharacters: true),
        _ => throw new NotSupportedException($"CalleVia cannot safely write encoding code page {codePage}."),
    };
}
