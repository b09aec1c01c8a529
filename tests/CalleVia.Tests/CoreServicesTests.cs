/*
 * Checks three core services inside a temporary folder that each test creates and deletes. The
 * markdown analyzer must report word, character, reading-time and outline figures. The file
 * service must round-trip a file's encoding and byte order mark, and must refuse malformed UTF-8.
 * The workspace loader must build a filtered, ordered tree. Each test builds its own service, so
 * the folder is the only state a test holds.
 */
using System.Text;
using CalleVia.Services;

namespace CalleVia.Tests;

public sealed class CoreServicesTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for every test, so each test starts with its own empty folder,
    /// and Dispose deletes it with everything written into it.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("callevia-core-").FullName;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    [Fact]
    public void MarkdownStatisticsCountStrippedWordsAndRawCharacters()
    {
        const string markdown = "# Title here\n\nSome **bold** words and `code`.\n";
        var result = new MarkdownAnalysisService().Analyze(markdown);

        // Seven words are counted after the markup is removed: Title, here, Some, bold, words,
        // and, code. The character count is the raw length, with the hash, asterisks and backticks
        // included.
        Assert.Equal(7, result.Statistics.WordCount);
        Assert.Equal(markdown.Length, result.Statistics.CharacterCount);
        // A seven-word text still reports one minute, so a short text never rounds down to zero.
        Assert.Equal(1, result.Statistics.EstimatedReadingMinutes);
        var heading = Assert.Single(result.Outline);
        // Heading levels and line numbers are both 1-based.
        Assert.Equal(("Title here", 1, 1), (heading.Title, heading.Level, heading.LineNumber));
    }

    [Fact]
    public async Task TextSaveKeepsEncodingAndByteOrderMark()
    {
        var path = Path.Combine(_folder, "notes.md");
        // The file is UTF-16 little-endian: the preamble comes first, then the encoded text.
        await File.WriteAllBytesAsync(path, [.. Encoding.Unicode.GetPreamble(), .. Encoding.Unicode.GetBytes("héllo")]);
        var service = new DocumentFileService();

        var file = await service.ReadAsync(path);
        Assert.Equal("héllo", file.Text);
        Assert.True(file.HasByteOrderMark);

        // The write passes back the code page and mark flag that the read returned, so the bytes
        // should keep the same layout.
        await service.WriteAsync(path, "wörld", file.EncodingCodePage, file.HasByteOrderMark);
        byte[] expected = [.. Encoding.Unicode.GetPreamble(), .. Encoding.Unicode.GetBytes("wörld")];
        Assert.Equal(expected, await File.ReadAllBytesAsync(path));
        // The folder still holds exactly one file, so the write leaves no temporary or backup file
        // behind.
        Assert.Single(Directory.GetFiles(_folder));
    }

    [Fact]
    public async Task InvalidUtf8WithoutMarkIsRefused()
    {
        var path = Path.Combine(_folder, "bad.txt");
        // The 0xC3 byte starts a two-byte sequence, but 0x28 is not a continuation byte, so the
        // data is not valid UTF-8 and there is no mark to name another encoding.
        await File.WriteAllBytesAsync(path, [0x61, 0xC3, 0x28]);
        await Assert.ThrowsAsync<InvalidDataException>(() => new DocumentFileService().ReadAsync(path));
    }

    [Fact]
    public async Task WorkspaceTreeListsSupportedFilesAndFoldersThatHoldThem()
    {
        Directory.CreateDirectory(Path.Combine(_folder, "b", "deep"));
        Directory.CreateDirectory(Path.Combine(_folder, "empty"));
        File.WriteAllText(Path.Combine(_folder, "b", "deep", "x.md"), "x");
        File.WriteAllText(Path.Combine(_folder, "a.txt"), "a");
        File.WriteAllText(Path.Combine(_folder, "skip.exe"), "");

        var nodes = await new WorkspaceService().LoadAsync(_folder);

        // The folder with nothing in it and the unsupported file are left out. Folders are listed
        // before files.
        Assert.Equal(["b", "a.txt"], nodes.Select(n => n.Name));
        Assert.Equal("x.md", nodes[0].Children.Single().Children.Single().Name);
    }
}
