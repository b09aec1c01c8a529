/*
 * Exercises the HTML document pipeline against real files in a fresh temporary folder per test:
 * opening through the format adapter, charset, newline and diagnostic analysis, saving, size and
 * depth limits, sanitized projections for the visual editor, the image resource catalog, and the
 * web view bridge. Most tests write bytes through OpenAsync and then drive the returned workspace.
 * ReplaceSource makes an edit, CreateSaveSnapshot feeds SaveAsync, and AcceptSave hands the result
 * back so the workspace is clean again. The Windows-1252 bytes come from the code pages provider,
 * so every test that uses them depends on that provider supplying code page 1252.
 */
using System.Text;
using System.Text.Json;
using CalleVia.Html;
using CalleVia.Models;
using CalleVia.Services;

namespace CalleVia.Tests;

public sealed class HtmlTests : IDisposable
{
    /// <summary>
    /// The encoding is taken from CodePagesEncodingProvider directly, so no process-wide
    /// Encoding.RegisterProvider call is needed. The null-forgiving operator assumes the provider
    /// returns code page 1252.
    /// </summary>
    private static readonly Encoding Windows1252 = CodePagesEncodingProvider.Instance.GetEncoding(1252)!;
    /// <summary>
    /// xUnit builds a new class instance for each test, so each test gets its own empty folder, and
    /// Dispose removes it.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("callevia-html-").FullName;
    private readonly HtmlDocumentService _service = new();

    public void Dispose()
    {
        // One test marks a file ReadOnly. Clearing the attributes first lets the recursive delete
        // remove it, because deleting a read-only file fails on Windows.
        foreach (var file in Directory.GetFiles(_folder))
            File.SetAttributes(file, FileAttributes.Normal);
        Directory.Delete(_folder, recursive: true);
    }

    /// <summary>
    /// Writes the bytes under the given name and opens them the way the app does, through
    /// HtmlDocumentFormatAdapter. Assert.IsType both checks the adapter's result and casts it to
    /// the HTML workspace.
    /// </summary>
    private async Task<(string Path, HtmlDocumentWorkspace Workspace)> OpenAsync(string name, byte[] bytes)
    {
        var path = Path.Combine(_folder, name);
        await File.WriteAllBytesAsync(path, bytes);
        var workspace = await new HtmlDocumentFormatAdapter(_service).OpenAsync(path);
        return (path, Assert.IsType<HtmlDocumentWorkspace>(workspace));
    }

    [Fact]
    public async Task OpenDecodesDeclaredCharsetAndReportsAnalysis()
    {
        // The comment opened before </body> is never closed, which the test expects to be reported
        // as HTML_COMMENT_UNTERMINATED. The single \n makes line feed the detected newline kind.
        const string page = "<!doctype html><html><head><meta charset=\"windows-1252\"></head>\n<body><p>café</p><!-- open</body></html>";
        var (_, workspace) = await OpenAsync("page.htm", Windows1252.GetBytes(page));

        // An exact round trip shows that é was decoded with the declared charset. The Windows-1252
        // byte for é would not decode to é as UTF-8.
        Assert.Equal(page, workspace.CurrentSource);
        Assert.Equal((1252, HtmlEncodingDeclarationKind.MetaCharset), (workspace.Encoding.CodePage, workspace.Encoding.DeclarationKind));
        Assert.Equal(HtmlNewlineKind.LineFeed, workspace.Newlines.Kind);
        Assert.Contains(workspace.Diagnostics, diagnostic => diagnostic.Code == "HTML_COMMENT_UNTERMINATED");
        Assert.NotEmpty(workspace.CompatibilityWarnings);
        Assert.False(workspace.IsDirty);
    }

    [Fact]
    public async Task NewAndBlankDocumentsGetTheDefaultTypography()
    {
        var untitled = _service.CreateUntitledWorkspace();
        Assert.Null(untitled.SourcePath);
        Assert.Contains("ixberex-default-typography", untitled.CurrentSource);
        Assert.False(untitled.IsDirty);

        // A bare page with no charset declaration gets a UTF-8 meta inserted when it is opened.
        // That insertion counts as an unsaved edit, unlike the untitled template above, which
        // starts clean.
        var (_, blank) = await OpenAsync("blank.html", Encoding.UTF8.GetBytes("<html><body></body></html>"));
        Assert.Contains("<meta charset=\"utf-8\">", blank.CurrentSource);
        Assert.True(blank.IsDirty);
    }

    [Fact]
    public async Task SaveWritesEditedSourceInTheOpenedEncoding()
    {
        // The page declares no charset, and the test expects the service to fall back to
        // Windows-1252 for these bytes and keep that encoding for the save.
        var (path, workspace) = await OpenAsync("page.html", Windows1252.GetBytes("<p>naïve</p>"));
        Assert.Equal(HtmlEncodingDeclarationKind.Windows1252Fallback, workspace.Encoding.DeclarationKind);
        // € is not in Latin-1 but is in Windows-1252, so the edited text can still be saved in the
        // opened encoding.
        workspace.ReplaceSource("<p>naïve café €</p>");

        var result = await _service.SaveAsync(workspace.CreateSaveSnapshot(), path, new HtmlDocumentSaveOptions());
        // The test calls AcceptSave with the save result before it checks IsDirty, so AcceptSave
        // is how the workspace learns that the save happened.
        workspace.AcceptSave(result);

        Assert.Equal(Windows1252.GetBytes("<p>naïve café €</p>"), await File.ReadAllBytesAsync(path));
        Assert.False(workspace.IsDirty);
        // Exactly one file in the folder shows that the save left no temporary or backup file
        // beside the page.
        Assert.Single(Directory.GetFiles(_folder));
    }

    [Fact]
    public async Task UnencodableTextIsRefusedUnlessUtf8IsAllowed()
    {
        var (path, workspace) = await OpenAsync("page.html", Windows1252.GetBytes("<p>café</p>"));
        // The emoji has no Windows-1252 form, so the default options cannot save it.
        workspace.ReplaceSource("<p>café 😀</p>");
        var original = await File.ReadAllBytesAsync(path);

        // Without permission to switch encodings, the save throws and the file stays byte-for-byte
        // unchanged, as the next line checks.
        await Assert.ThrowsAsync<HtmlEncodingException>(
            () => _service.SaveAsync(workspace.CreateSaveSnapshot(), path, new HtmlDocumentSaveOptions()));
        Assert.Equal(original, await File.ReadAllBytesAsync(path));

        // With AllowLossyUtf8Conversion set, the file is rewritten as UTF-8 with a preamble, and
        // the result records that the encoding was switched.
        var result = await _service.SaveAsync(workspace.CreateSaveSnapshot(), path, new HtmlDocumentSaveOptions(AllowLossyUtf8Conversion: true));
        Assert.True(result.UsedExplicitLossyConversion);
        byte[] utf8 = [.. Encoding.UTF8.GetPreamble(), .. Encoding.UTF8.GetBytes("<p>café 😀</p>")];
        Assert.Equal(utf8, await File.ReadAllBytesAsync(path));
        // Reopening gives back the text without the preamble, so the BOM is read as an encoding
        // mark and not as content.
        Assert.Equal("<p>café 😀</p>", (await _service.OpenAsync(path)).Source);
    }

    [Fact]
    public async Task SaveRefusesExternalChangesAndReadOnlyFiles()
    {
        var (path, workspace) = await OpenAsync("page.html", Encoding.UTF8.GetBytes("<p>one</p>"));
        workspace.ReplaceSource("<p>two</p>");
        // Writing the file behind the workspace's back makes it differ from what was opened, so
        // the save must report a conflict instead of overwriting it.
        await File.WriteAllTextAsync(path, "<p>external</p>");
        await Assert.ThrowsAsync<HtmlSourceConflictException>(
            () => _service.SaveAsync(workspace.CreateSaveSnapshot(), path, new HtmlDocumentSaveOptions()));

        var copy = Path.Combine(_folder, "copy.html");
        await File.WriteAllTextAsync(copy, "<p>locked</p>");
        File.SetAttributes(copy, FileAttributes.ReadOnly);
        // The same snapshot aimed at a read-only destination is refused with its own exception
        // type.
        await Assert.ThrowsAsync<HtmlReadOnlySourceException>(
            () => _service.SaveAsync(workspace.CreateSaveSnapshot(), copy, new HtmlDocumentSaveOptions()));
        // Neither refused save changed the externally written file.
        Assert.Equal("<p>external</p>", await File.ReadAllTextAsync(path));
    }

    [Fact]
    public async Task FilesAndProjectionsPastTheLimitsAreRefused()
    {
        var path = Path.Combine(_folder, "big.html");
        // The file is 3 + 100 + 4 = 107 bytes, because File.WriteAllTextAsync writes UTF-8 with no
        // BOM. That is past the 64-byte cap, and the error message is expected to name the cap.
        await File.WriteAllTextAsync(path, "<p>" + new string('x', 100) + "</p>");
        var small = new HtmlDocumentService(new HtmlDocumentLimits(MaxSourceBytes: 64));
        var error = await Assert.ThrowsAsync<InvalidDataException>(() => small.OpenAsync(path));
        Assert.Contains("64-byte", error.Message);

        // Only the depth limit is lowered here. Opening and ReplaceSource succeed, and the nesting
        // is refused only when a projection is built.
        var shallow = new HtmlDocumentService(new HtmlDocumentLimits(MaxDomDepth: 6));
        var workspace = new HtmlDocumentWorkspace(shallow, await shallow.OpenAsync(path));
        workspace.ReplaceSource("<div><div><div><div><p>deep</p></div></div></div></div>");
        Assert.Throws<HtmlProjectionLimitException>(() => workspace.CreateProjectionSnapshot());
    }

    [Fact]
    public async Task SanitizedProjectionDropsActiveContentAndKeepsText()
    {
        // Each kind of active content appears: scripts in head and body, an inline handler, an
        // iframe, a javascript: link, and remote url() references hidden behind CSS escapes in
        // both the style sheet and a style attribute.
        const string page = "<!doctype html><html><head><script>alert(1)</script><style>p { background: u\\72l(https://example.com/a.png) }</style></head><body>" +
            "<p onclick=\"steal()\">Hello <b>world</b></p><iframe src=\"https://example.com\"></iframe><p style=\"background: \\75 rl(https://example.com/b.png)\">styled</p>" +
            "<script>steal()</script><a href=\"javascript:steal()\">link</a></body></html>";
        var (_, workspace) = await OpenAsync("active.html", Encoding.UTF8.GetBytes(page));
        var security = new HtmlWebViewSecuritySession();
        var sanitizer = new HtmlEditorSanitizer();

        // The snapshot's parsed document is disposed right after sanitizing. The projection's
        // resource catalog lives until the end of the test.
        var snapshot = workspace.CreateProjectionSnapshot();
        HtmlSanitizedProjection projection;
        // Sanitize removes the active content. ClassifyVisualEditSafety then weighs the result
        // against the source and its source map, and for this page the visual edits are expected
        // not to be persistable.
        using (snapshot.Document)
            projection = sanitizer.ClassifyVisualEditSafety(
                sanitizer.Sanitize(snapshot.Document, snapshot.DocumentUri, security.SessionToken), snapshot.Source, snapshot.SourceMap);
        using var resources = projection.Resources;

        Assert.Contains("Hello <b>world</b>", projection.BodyHtml);
        Assert.Contains("link", projection.BodyHtml);
        // Text and harmless markup survive, while each active marker is gone under a
        // case-insensitive match. The escaped b.png url counts as active too.
        foreach (var active in new[] { "<script", "onclick", "<iframe", "javascript:", "example.com/b.png" })
            Assert.DoesNotContain(active, projection.BodyHtml, StringComparison.OrdinalIgnoreCase);
        Assert.DoesNotContain("example.com", projection.StyleSheet);
        Assert.False(projection.CanPersistVisualEdits);
    }

    [Fact]
    public void ComparisonTextIsNotReadAsATag()
    {
        // In "1 < 2" the < is followed by a space, so it must stay text. Only the two real p
        // elements become start tags.
        var tokens = HtmlSourceAnalyzer.Analyze("<p>1 < 2</p><p>x</p>", new HtmlDocumentLimits()).SourceMap.Tokens;

        Assert.Equal(["p", "p"], tokens.Where(token => token.Kind == HtmlSourceTokenKind.StartTag).Select(token => token.Name));
    }

    [Fact]
    public void AnImageUsedTwiceInAReusingCatalogKeepsOneUri()
    {
        // A small PNG header is written beside page.html, so the relative name dot.png resolves to
        // a real image file.
        byte[] png = [0x89, (byte)'P', (byte)'N', (byte)'G', 0x0D, 0x0A, 0x1A, 0x0A, 0, 0, 0, 13, .. "IHDR"u8, 0, 0, 0, 1, 0, 0, 0, 1, 8, 6, 0, 0, 0];
        File.WriteAllBytes(Path.Combine(_folder, "dot.png"), png);
        // The page URI serves only as the base for resolving relative names, and no page file is
        // written.
        var page = new Uri(Path.Combine(_folder, "page.html"));
        var session = new HtmlWebViewSecuritySession().SessionToken;
        using var earlier = new HtmlEditorResourceCatalog(session, page);
        Assert.True(earlier.TryRewriteImageSource("dot.png", out var first));
        // current is built with earlier as its reusableResources. It is expected to return the
        // same URI that earlier issued, both on first use and on repeat use.
        using var current = new HtmlEditorResourceCatalog(session, page, reusableResources: earlier);

        Assert.True(current.TryRewriteImageSource("dot.png", out var reused));
        Assert.True(current.TryRewriteImageSource("dot.png", out var again));
        Assert.Equal((first, first), (reused, again));
    }

    [Fact]
    public void BridgeAcceptsOnlyItsOwnSessionAndGeneration()
    {
        var security = new HtmlWebViewSecuritySession();
        using var resources = new HtmlEditorResourceCatalog(security.SessionToken, null);
        // A bare projection with no style sheet content and no resources, marked persistable, is
        // enough to publish.
        var projection = new HtmlSanitizedProjection("t", "<p>x</p>", "", new Dictionary<string, string>(),
            new Dictionary<string, string>(), resources, [], CanPersistVisualEdits: true);
        var first = security.Publish(projection);
        // Builds a protocol 1 draft message carrying the session token and generation that the
        // bridge must match.
        string Message(string session, long generation) => JsonSerializer.Serialize(new
        {
            protocol = 1, session, generation, type = "draft", payload = new { bodyHtml = "<p>y</p>", inputType = "insertText" }
        });

        Assert.True(security.TryAcceptMessage(first.Uri, Message(security.SessionToken, security.Generation), out var command));
        Assert.Equal((HtmlEditorBridgeCommandKind.VisualDraftChanged, "<p>y</p>", "insertText"), (command!.Kind, command.BodyHtml, command.InputType));
        // A token from another security session is rejected, even with the current generation.
        Assert.False(security.TryAcceptMessage(first.Uri, Message(new HtmlWebViewSecuritySession().SessionToken, security.Generation), out _));

        // After a second publish, a message is accepted only with the new generation and the new
        // publication's Uri. The old Uri and the previous generation are both rejected.
        var second = security.Publish(projection);
        Assert.False(security.TryAcceptMessage(second.Uri, Message(security.SessionToken, security.Generation - 1), out _));
        Assert.False(security.TryAcceptMessage(first.Uri, Message(security.SessionToken, security.Generation), out _));
        Assert.True(security.TryAcceptMessage(second.Uri, Message(security.SessionToken, security.Generation), out _));
    }
}
