/*
 * Reads a .docx file fully into memory and checks the raw ZIP against size, entry-count,
 * compression and entry-name limits before the Open XML SDK opens it. It then walks the package's
 * parts and body, collecting compatibility and security issues, and builds a WordDocumentGraph and
 * a WPF FlowDocument for editing. Saving runs the other way: the FlowDocument becomes a graph,
 * which is written to a temporary file beside the destination, either as a new package or as a
 * byte copy of the opened source that is then updated. That file is validated and re-parsed
 * through the same path that opening uses before it replaces the destination. The open result
 * carries the source bytes, their SHA-256 and the write time, and is handed to
 * VerifySourceHasNotChanged whenever a save targets the source path.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Validation;
using DocumentFormat.OpenXml.Wordprocessing;
using CalleVia.Models;
using A = DocumentFormat.OpenXml.Drawing;
using M = DocumentFormat.OpenXml.Math;
using V = DocumentFormat.OpenXml.Vml;
using Wp = DocumentFormat.OpenXml.Drawing.Wordprocessing;
using W14 = DocumentFormat.OpenXml.Office2010.Word;
using W15 = DocumentFormat.OpenXml.Office2013.Word;
using FontFamily = System.Windows.Media.FontFamily;
using Paragraph = System.Windows.Documents.Paragraph;

namespace CalleVia.Services;

/// <summary>Namespace-aware WordprocessingML editor package with an isolated FlowDocument presentation.</summary>
public sealed partial class WordDocumentService
{
    /// <summary>
    /// Size in bytes of both the FileStream buffer and the pooled buffer that the read loops rent,
    /// which is 64 KiB.
    /// </summary>
    private const int CopyBufferSize = 64 * 1024;
    /// <summary>
    /// 914,400 EMU per inch divided by 96 device-independent pixels per inch gives 9,525 EMU per
    /// DIP.
    /// </summary>
    private const long EmusPerDip = 9_525;
    private const string WordprocessingNamespace = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
    private const string DrawingNamespace = "http://schemas.openxmlformats.org/drawingml/2006/picture";
    private const string MarkupCompatibilityNamespace = "http://schemas.openxmlformats.org/markup-compatibility/2006";
    private const string RelationshipsNamespace = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
    private const string Word2010Namespace = "http://schemas.microsoft.com/office/word/2010/wordml";

    /// <summary>
    /// Set once in the constructor and read by every size check in ReadPackageAsync and
    /// PreflightPackage.
    /// </summary>
    private readonly WordDocumentLimits _limits;

    public WordDocumentService(WordDocumentLimits? limits = null)
    {
        // These defaults are passed in the record's positional order. ValidateLimits runs on these
        // and on caller-supplied limits alike, so a bad limits object fails at construction rather
        // than during an open.
        _limits = limits ?? new WordDocumentLimits(
            100L * 1024 * 1024,
            10_000,
            512L * 1024 * 1024,
            16L * 1024 * 1024,
            128L * 1024 * 1024,
            200);
        ValidateLimits(_limits);
    }

    /// <summary>
    /// Checks only the string and never touches the disk. For example, "Report.DOCX" passes while
    /// "report.doc", null and "   " fail. SaveCoreAsync applies the same test to destination paths.
    /// </summary>
    public bool CanOpen(string? path) => !string.IsNullOrWhiteSpace(path)
        && string.Equals(Path.GetExtension(path), ".docx", StringComparison.OrdinalIgnoreCase);

    public async Task<WordDocumentOpenResult> OpenAsync(string path, CancellationToken cancellationToken = default)
    {
        // The full path is used for every later step and is returned as SourcePath, so
        // SaveCoreAsync can compare it against the save destination with PathsEqual.
        var fullPath = Path.GetFullPath(path);
        if (!File.Exists(fullPath))
        {
            throw new FileNotFoundException("The Word document could not be found.", fullPath);
        }

        if (!CanOpen(fullPath))
        {
            throw new NotSupportedException("Only unencrypted .docx Word documents are supported.");
        }

        // Everything after this point works on these in-memory bytes, so changes made to the file
        // on disk afterwards do not affect what is parsed, hashed or later cloned on save.
        var packageBytes = await ReadPackageAsync(fullPath, cancellationToken);
        // Throws on any limit breach before the SDK sees the bytes. Here the returned entry names
        // are only used for the signature check below.
        var preflight = PreflightPackage(packageBytes, cancellationToken);
        var issues = new IssueCollector();
        // A signature is detected only by an entry under "_xmlsignatures/", compared
        // case-insensitively. The Security issue it adds is enough on its own to make the report
        // ReadOnly.
        if (preflight.EntryNames.Any(name => name.StartsWith("_xmlsignatures/", StringComparison.OrdinalIgnoreCase)))
        {
            issues.Add(
                "digital-signature",
                "The package contains a digital signature. Editing would invalidate it.",
                WordCompatibilityIssueSeverity.Security);
        }

        WordDocumentGraph graph;
        WordCompatibilityReport compatibility;
        FlowDocument flowDocument;
        try
        {
            // The stream is opened non-writable over the same byte array, so parsing cannot alter
            // packageBytes.
            using var stream = new MemoryStream(packageBytes, false);
            using var document = WordprocessingDocument.Open(stream, false, CreateOpenSettings());
            var mainPart = document.MainDocumentPart
                ?? throw new WordDocumentSecurityException("The package has no main Word document part.");
            var body = mainPart.Document?.Body
                ?? throw new WordDocumentSecurityException("The package has no Word document body.");

            // All inspections write into the one collector before parsing. Parsing can add more
            // issues, and the graph's Presentation is then filled in by the with-expression.
            InspectMainDocument(mainPart.Document!, issues);
            InspectBody(body, issues);
            AnalyzePackage(document, issues);
            graph = ParseBody(mainPart, body, issues) with
            {
                Presentation = ParseDocumentPresentation(mainPart, body)
            };
        }
        catch (WordDocumentSecurityException)
        {
            // Security exceptions from preflight or inspection pass through unchanged rather than
            // being rewrapped below.
            throw;
        }
        catch (Exception exception) when (exception is OpenXmlPackageException or InvalidDataException or IOException or FormatException)
        {
            // SDK, format and I/O failures are turned into one exception type for callers. Any
            // other exception type propagates as it is.
            throw new WordDocumentSecurityException("The file is not a valid, readable, unencrypted Word document.", exception);
        }

        cancellationToken.ThrowIfCancellationRequested();
        // The state is Editable only when no issue of any severity was collected. The same rule is
        // applied in ParsePreparedPackage, and the two must stay in step.
        compatibility = new WordCompatibilityReport(
            issues.Count == 0 ? WordCompatibilityState.Editable : WordCompatibilityState.ReadOnly,
            issues.ToArray());
        // The graph and FlowDocument are built even when issues exist, so a ReadOnly document can
        // still be displayed.
        flowDocument = CreateFlowDocument(graph);
        // The hash covers the exact bytes that were parsed, not a fresh read of the file.
        var sourceHash = SHA256.HashData(packageBytes);

        return new WordDocumentOpenResult(
            fullPath,
            File.GetLastWriteTimeUtc(fullPath),
            packageBytes,
            sourceHash,
            graph,
            flowDocument,
            compatibility);
    }

    /// <summary>
    /// Font falls back to Segoe UI when the default style has no family, and size falls back to 11
    /// points when FontSizePoints is null, zero or negative. NaN LineHeight lets WPF choose line
    /// spacing, and an infinite ColumnWidth keeps the content in a single column.
    /// </summary>
    public FlowDocument CreateFlowDocument(WordDocumentGraph graph)
    {
        ArgumentNullException.ThrowIfNull(graph);
        var presentation = graph.Presentation;
        var defaultStyle = presentation?.DefaultTextStyle;

        var document = new FlowDocument
        {
            Background = Brushes.Transparent,
            FontFamily = new FontFamily(string.IsNullOrWhiteSpace(defaultStyle?.FontFamily)
                ? "Segoe UI"
                : defaultStyle!.FontFamily!),
            FontSize = PointsToDips(defaultStyle?.FontSizePoints is > 0 ? defaultStyle.FontSizePoints.Value : 11),
            LineHeight = double.NaN,
            ColumnWidth = double.PositiveInfinity
        };
        // Foreground is set only when the colour parses. Otherwise the WPF default stays, and
        // whichever brush results is passed down to AppendFlowBlocks.
        if (TryCreateBrush(defaultStyle?.ColorHex, out var defaultBrush))
        {
            document.Foreground = defaultBrush;
        }

        double? usableContentWidth = null;
        // Without section data the page size and padding keep WPF defaults and no usable width is
        // passed on. As an example, an 816 DIP page with 96 DIP left and right padding leaves 624
        // DIP; padding wider than the page clamps to 0.
        if (presentation?.Section is { } section)
        {
            document.PageWidth = TwipsToDips(section.PageWidthTwips);
            document.PageHeight = TwipsToDips(section.PageHeightTwips);
            document.PagePadding = new Thickness(
                TwipsToDips(section.MarginLeftTwips),
                TwipsToDips(section.MarginTopTwips),
                TwipsToDips(section.MarginRightTwips),
                TwipsToDips(section.MarginBottomTwips));
            usableContentWidth = Math.Max(0, document.PageWidth - document.PagePadding.Left - document.PagePadding.Right);
        }

        // The presentation is stored on the FlowDocument itself so that CreateGraph can read it
        // back and carry it into the saved graph.
        document.SetValue(SourceDocumentPresentationProperty, presentation);
        AppendFlowBlocks(
            document.Blocks,
            graph.Blocks,
            defaultStyle,
            document.Foreground,
            usableContentWidth);

        // Guarantees at least one block even when the graph had none.
        if (document.Blocks.Count == 0)
        {
            document.Blocks.Add(new Paragraph());
        }

        return document;
    }

    /// <summary>
    /// When the FlowDocument did not come from CreateFlowDocument, the presentation is null and the
    /// default text style passed to ReadFlowBlocks is null too. The graph is passed to
    /// ValidateUniqueParagraphIdentifiers before being returned.
    /// </summary>
    public WordDocumentGraph CreateGraph(FlowDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);
        var presentation = document.GetValue(SourceDocumentPresentationProperty) as WordDocumentPresentation;
        var graph = new WordDocumentGraph(ReadFlowBlocks(document.Blocks, presentation?.DefaultTextStyle).ToArray(), presentation);
        ValidateUniqueParagraphIdentifiers(graph);
        return graph;
    }

    public Task<WordDocumentSaveResult> SaveNormalizedCopyAsync(
        FlowDocument document,
        string destinationPath,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(document);
        // Passing a null opened document sends this down the new-package path, so nothing from any
        // source package is cloned.
        var graph = NormalizeForSaveCopy(CreateGraph(document));
        return SaveCoreAsync(null, graph, destinationPath, cancellationToken);
    }

    /// <summary>
    /// Values outside 1 to 6 read as 0, meaning Normal. An unset property or a stray 7 both give 0.
    /// </summary>
    internal static int GetFlowHeadingLevel(Paragraph paragraph)
    {
        ArgumentNullException.ThrowIfNull(paragraph);
        var value = (int)paragraph.GetValue(HeadingLevelProperty);
        return value is >= 1 and <= 6 ? value : 0;
    }

    /// <summary>
    /// Level 0 clears the heading marker and the three local font values so the paragraph inherits
    /// document defaults again. Levels 1 to 6 set them locally, with the size coming from
    /// HeadingFontSize.
    /// </summary>
    internal static void SetFlowHeadingLevel(Paragraph paragraph, int level)
    {
        ArgumentNullException.ThrowIfNull(paragraph);
        if (level is < 0 or > 6)
        {
            throw new ArgumentOutOfRangeException(nameof(level), level, "A Word paragraph style must be Normal or Heading 1 through Heading 6.");
        }

        if (level == 0)
        {
            paragraph.ClearValue(HeadingLevelProperty);
            paragraph.ClearValue(TextElement.FontFamilyProperty);
            paragraph.ClearValue(TextElement.FontWeightProperty);
            paragraph.ClearValue(TextElement.FontSizeProperty);
            return;
        }

        paragraph.SetValue(HeadingLevelProperty, level);
        paragraph.FontFamily = new FontFamily("Segoe UI");
        paragraph.FontWeight = FontWeights.Bold;
        paragraph.FontSize = PointsToDips(HeadingFontSize(level));
    }

    public Task<WordDocumentSaveResult> SaveAsync(
        WordDocumentOpenResult openedDocument,
        FlowDocument document,
        string destinationPath,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(document);
        var graph = CreateGraph(document);
        return SaveAsync(openedDocument, graph, destinationPath, cancellationToken);
    }

    public async Task<WordDocumentSaveResult> SaveAsync(
        WordDocumentOpenResult openedDocument,
        WordDocumentGraph graph,
        string destinationPath,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(openedDocument);
        ArgumentNullException.ThrowIfNull(graph);
        // Refuses to write over the original structure when the opened package was not
        // lossless-saveable. SaveNormalizedCopyAsync is the route for such documents.
        if (!openedDocument.Compatibility.CanSaveLosslessly)
        {
            throw new InvalidOperationException(
                "This Word package cannot be updated losslessly. Save a normalized copy instead.");
        }

        return await SaveCoreAsync(openedDocument, graph, destinationPath, cancellationToken);
    }

    /// <summary>
    /// Same path as a normalized copy but without NormalizeForSaveCopy, so the graph is written as
    /// given into a freshly created package.
    /// </summary>
    public async Task<WordDocumentSaveResult> SaveNewAsync(
        WordDocumentGraph graph,
        string destinationPath,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(graph);
        return await SaveCoreAsync(null, graph, destinationPath, cancellationToken);
    }

    private async Task<WordDocumentSaveResult> SaveCoreAsync(
        WordDocumentOpenResult? openedDocument,
        WordDocumentGraph graph,
        string destinationPath,
        CancellationToken cancellationToken)
    {
        // Steps run in this order: prepare and validate a temporary file on a worker thread, then
        // build the refreshed FlowDocument on the calling thread, then publish on a worker thread.
        // The destination is untouched until the last step.
        var fullPath = Path.GetFullPath(destinationPath);
        if (!CanOpen(fullPath))
        {
            throw new NotSupportedException("Word documents must be saved with the .docx extension.");
        }

        var destinationDirectory = Path.GetDirectoryName(fullPath)
            ?? throw new InvalidOperationException("The selected path has no parent directory.");
        Directory.CreateDirectory(destinationDirectory);
        // The dot-prefixed name with a GUID avoids collisions between concurrent saves. Keeping it
        // in the destination directory keeps the final Replace or Move on the same volume.
        var temporaryPath = Path.Combine(
            destinationDirectory,
            $".{Path.GetFileName(fullPath)}.{Guid.NewGuid():N}.tmp");

        try
        {
            var prepared = await Task.Run(() =>
            {
                cancellationToken.ThrowIfCancellationRequested();
                // The source is checked for outside changes only when overwriting the opened file.
                // Saving to any other path skips this check.
                if (openedDocument is not null && PathsEqual(fullPath, openedDocument.SourcePath))
                {
                    VerifySourceHasNotChanged(openedDocument, cancellationToken);
                }

                if (openedDocument is null)
                {
                    CreateNewPackage(temporaryPath, graph);
                }
                else
                {
                    // The original bytes are cloned wholesale so every OPC part,
                    // margin, SectPr section, header, footer, and relationship
                    // remains intact before the graph updates the main body only.
                    File.WriteAllBytes(temporaryPath, openedDocument.SourcePackage);
                    // UpdateClonedPackage edits the temporary copy in place, so a failure here
                    // leaves the destination unchanged and the finally block removes the copy.
                    UpdateClonedPackage(temporaryPath, graph);
                }
                cancellationToken.ThrowIfCancellationRequested();
                ValidateSavedPackage(temporaryPath, cancellationToken);
                cancellationToken.ThrowIfCancellationRequested();

                // The prepared file is re-read and parsed exactly as an opened file would be. If
                // the result would not be lossless-saveable, the save aborts rather than
                // publishing a package that could not be edited again the same way.
                var packageBytes = File.ReadAllBytes(temporaryPath);
                var parsed = ParsePreparedPackage(packageBytes, cancellationToken);
                if (!parsed.Compatibility.CanSaveLosslessly)
                {
                    throw new InvalidDataException(
                        "The prepared Word package unexpectedly fell outside the editable compatibility subset.");
                }

                return new PreparedSave(
                    packageBytes,
                    SHA256.HashData(packageBytes),
                    File.GetLastWriteTimeUtc(temporaryPath),
                    parsed.Graph,
                    parsed.Compatibility);
            }, cancellationToken);

            // FlowDocument is a WPF dispatcher object, so it is created here on the caller's
            // thread instead of inside Task.Run.
            var refreshedFlowDocument = CreateFlowDocument(prepared.Graph);
            var refreshedDocument = new WordDocumentOpenResult(
                fullPath,
                prepared.LastWriteTimeUtc,
                prepared.PackageBytes,
                prepared.Sha256,
                prepared.Graph,
                refreshedFlowDocument,
                prepared.Compatibility);

            await Task.Run(() =>
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Repeated just before publishing to cover changes made to the source while the
                // package was being prepared.
                if (openedDocument is not null && PathsEqual(fullPath, openedDocument.SourcePath))
                {
                    VerifySourceHasNotChanged(openedDocument, cancellationToken);
                }

                PublishPreparedPackage(temporaryPath, fullPath);
            }, cancellationToken);

            return new WordDocumentSaveResult(
                fullPath,
                prepared.LastWriteTimeUtc,
                prepared.PackageBytes.Length,
                refreshedDocument);
        }
        finally
        {
            // Runs on success, failure and cancellation alike. After a successful Move or Replace
            // the temporary path no longer exists, so nothing is deleted.
            if (File.Exists(temporaryPath))
            {
                File.Delete(temporaryPath);
            }
        }
    }

    private static void PublishPreparedPackage(string temporaryPath, string destinationPath)
    {
        // Validation has completed before this method is called. In particular,
        // OpenXmlValidator runs only on an unpublished temporary file, so this
        // replacement can never expose a partial or invalid Word package.
        if (File.Exists(destinationPath))
        {
            // No backup file is kept, and metadata errors during replacement are ignored.
            File.Replace(temporaryPath, destinationPath, destinationBackupFileName: null, ignoreMetadataErrors: true);
            return;
        }

        // No destination exists, so a plain move publishes the file.
        File.Move(temporaryPath, destinationPath);
    }

    /// <summary>
    /// Mirrors the parsing in OpenAsync but without the signature check or exception wrapping, and
    /// with InvalidDataException for a missing part or body. The preflight result is discarded; the
    /// call is made only for its limit checks.
    /// </summary>
    private ParsedPackage ParsePreparedPackage(byte[] packageBytes, CancellationToken cancellationToken)
    {
        PreflightPackage(packageBytes, cancellationToken);
        var issues = new IssueCollector();
        using var stream = new MemoryStream(packageBytes, false);
        using var document = WordprocessingDocument.Open(stream, false, CreateOpenSettings());
        var mainPart = document.MainDocumentPart
            ?? throw new InvalidDataException("The prepared Word package has no main document part.");
        var body = mainPart.Document?.Body
            ?? throw new InvalidDataException("The prepared Word package has no document body.");

        InspectMainDocument(mainPart.Document!, issues);
        InspectBody(body, issues);
        AnalyzePackage(document, issues);
        var graph = ParseBody(mainPart, body, issues) with
        {
            Presentation = ParseDocumentPresentation(mainPart, body)
        };
        var compatibility = new WordCompatibilityReport(
            issues.Count == 0 ? WordCompatibilityState.Editable : WordCompatibilityState.ReadOnly,
            issues.ToArray());
        return new ParsedPackage(graph, compatibility);
    }

    private async Task<byte[]> ReadPackageAsync(string fullPath, CancellationToken cancellationToken)
    {
        var info = new FileInfo(fullPath);
        // An empty file is rejected here as well, with the same message as an oversized one.
        if (info.Length <= 0 || info.Length > _limits.MaxPackageBytes)
        {
            throw new WordDocumentSecurityException(
                $"The Word package exceeds the {_limits.MaxPackageBytes:N0}-byte compressed-file limit.");
        }

        // Guards the int cast for the MemoryStream capacity below whenever the configured limit is
        // above int.MaxValue.
        if (info.Length > int.MaxValue)
        {
            throw new WordDocumentSecurityException("The Word package is too large to inspect safely.");
        }

        await using var stream = new FileStream(
            fullPath,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read,
            CopyBufferSize,
            FileOptions.Asynchronous | FileOptions.SequentialScan);
        using var destination = new MemoryStream((int)info.Length);
        var buffer = ArrayPool<byte>.Shared.Rent(CopyBufferSize);
        try
        {
            while (true)
            {
                var read = await stream.ReadAsync(buffer.AsMemory(0, buffer.Length), cancellationToken);
                if (read == 0)
                {
                    break;
                }

                // Bytes are counted as they arrive, so a file that grows after FileInfo was read
                // still stops at the limit.
                if (destination.Length + read > _limits.MaxPackageBytes)
                {
                    throw new WordDocumentSecurityException(
                        "The Word package grew beyond its safe size limit while reading.");
                }

                destination.Write(buffer, 0, read);
            }

            return destination.ToArray();
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(buffer);
        }
    }

    private PackagePreflight PreflightPackage(byte[] packageBytes, CancellationToken cancellationToken)
    {
        try
        {
            using var stream = new MemoryStream(packageBytes, false);
            using var archive = new ZipArchive(stream, ZipArchiveMode.Read, false);
            // An archive with no entries is rejected with the same message as one with too many.
            if (archive.Entries.Count == 0 || archive.Entries.Count > _limits.MaxEntryCount)
            {
                throw new WordDocumentSecurityException(
                    $"The Word package exceeds the {_limits.MaxEntryCount:N0}-entry safety limit.");
            }

            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            long totalExpanded = 0;
            var buffer = ArrayPool<byte>.Shared.Rent(CopyBufferSize);
            try
            {
                foreach (var entry in archive.Entries)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    var normalizedName = ValidateEntryName(entry.FullName);
                    // Names are compared after normalization and without case, so
                    // "Word/Document.xml" and "word/document.xml" count as duplicates.
                    if (!names.Add(normalizedName))
                    {
                        throw new WordDocumentSecurityException(
                            $"The Word package contains duplicate entry '{normalizedName}'.");
                    }

                    // Directory entries carry no data and skip the size checks, but they still
                    // count toward duplicates and the entry limit.
                    if (normalizedName.EndsWith("/", StringComparison.Ordinal))
                    {
                        continue;
                    }

                    // Entries ending in .xml or .rels get the XML-part limit, and every other
                    // entry gets the binary-part limit.
                    var limit = IsXmlPart(normalizedName) ? _limits.MaxXmlPartBytes : _limits.MaxBinaryPartBytes;
                    if (entry.Length < 0 || entry.Length > limit)
                    {
                        throw new WordDocumentSecurityException(
                            $"Package part '{normalizedName}' exceeds its safe expanded-size limit.");
                    }

                    // The ratio check applies only to parts over 1 MiB. With a limit of 200, a 2
                    // MiB part stored in 8 KiB has a ratio of 256 and is rejected. A zero
                    // compressed length is rejected outright, which also avoids dividing by zero.
                    if (entry.Length > 1024 * 1024 &&
                        (entry.CompressedLength == 0 ||
                         entry.Length / (double)entry.CompressedLength > _limits.MaxCompressionRatio))
                    {
                        throw new WordDocumentSecurityException(
                            $"Package part '{normalizedName}' has an unsafe compression ratio.");
                    }

                    // The declared length is advisory. Count every decompressed
                    // byte against the actual archive without writing it to disk;
                    // a forged central-directory size cannot request a huge array
                    // here, and expansion stops at the configured ceiling.
                    long entryBytes = 0;
                    using var source = entry.Open();
                    while (true)
                    {
                        var read = source.Read(buffer, 0, buffer.Length);
                        if (read == 0)
                        {
                            break;
                        }

                        entryBytes += read;
                        totalExpanded += read;
                        if (entryBytes > limit || totalExpanded > _limits.MaxExpandedBytes)
                        {
                            throw new WordDocumentSecurityException(
                                "The Word package expands beyond its configured safety limits.");
                        }
                    }
                }
            }
            finally
            {
                ArrayPool<byte>.Shared.Return(buffer);
            }

            // Checked after the loop, so size and name errors take precedence over a missing
            // required part. The lookup is case-insensitive like the set itself.
            if (!names.Contains("[Content_Types].xml") || !names.Contains("word/document.xml"))
            {
                throw new WordDocumentSecurityException("The file is not a complete WordprocessingML package.");
            }

            return new PackagePreflight(names);
        }
        catch (WordDocumentSecurityException)
        {
            throw;
        }
        catch (Exception exception) when (exception is InvalidDataException or IOException)
        {
            throw new WordDocumentSecurityException("The file is not a valid, readable .docx ZIP package.", exception);
        }
    }

    /// <summary>
    /// Backslashes become slashes first, so "word\..\x.xml" is caught by the same segment test as
    /// "word/../x.xml". Names that are blank, rooted, contain a colon, or have "." or ".." segments
    /// are rejected. The normalized form is returned and used for duplicate checks.
    /// </summary>
    private static string ValidateEntryName(string name)
    {
        var normalized = name.Replace('\\', '/');
        if (string.IsNullOrWhiteSpace(normalized)
            || normalized.StartsWith("/", StringComparison.Ordinal)
            || normalized.Contains(':', StringComparison.Ordinal)
            || normalized.Split('/').Any(segment => segment is "." or ".."))
        {
            throw new WordDocumentSecurityException($"The Word package contains unsafe entry name '{name}'.");
        }

        return normalized;
    }

    private static bool IsXmlPart(string name) =>
        name.EndsWith(".xml", StringComparison.OrdinalIgnoreCase) ||
        name.EndsWith(".rels", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// AutoSave is off because packages are only opened read-only here, and the part character cap
    /// is 16 Mi characters. With NoProcess, markup-compatibility content is not processed by the
    /// SDK.
    /// </summary>
    private static OpenSettings CreateOpenSettings() => new()
    {
        AutoSave = false,
        MaxCharactersInPart = 16 * 1024 * 1024,
        MarkupCompatibilityProcessSettings = new MarkupCompatibilityProcessSettings(
            MarkupCompatibilityProcessMode.NoProcess,
            FileFormatVersions.Microsoft365)
    };

    /// <summary>
    /// Breadth-first walk over every part reachable from the package. Parts reachable by several
    /// relationships are inspected once, keyed by URI. Unsafe parts are recognised by the runtime
    /// type name of the SDK part class.
    /// </summary>
    private static void AnalyzePackage(WordprocessingDocument package, IssueCollector issues)
    {
        var queue = new Queue<OpenXmlPart>();
        var visited = new HashSet<Uri>();
        foreach (var pair in package.Parts)
        {
            queue.Enqueue(pair.OpenXmlPart);
        }

        while (queue.Count > 0)
        {
            var part = queue.Dequeue();
            if (!visited.Add(part.Uri))
            {
                continue;
            }

            var typeName = part.GetType().Name;
            if (UnsafePartTypeNames.Contains(typeName))
            {
                issues.Add(
                    "active-or-embedded-content",
                    $"Unsupported active or embedded content is stored in {part.Uri}.",
                    WordCompatibilityIssueSeverity.Security);
            }

            foreach (var relationship in part.ExternalRelationships)
            {
                // An external relationship passes only when it is a hyperlink whose URI
                // IsSafeHyperlink accepts. Every other external target adds a Security issue.
                if (!(relationship.RelationshipType.EndsWith("/hyperlink", StringComparison.OrdinalIgnoreCase) && IsSafeHyperlink(relationship.Uri)))
                {
                    issues.Add(
                        "external-relationship",
                        $"External relationship '{relationship.RelationshipType}' is not safe to edit or follow.",
                        WordCompatibilityIssueSeverity.Security);
                }
            }

            foreach (var relationship in part.HyperlinkRelationships)
            {
                if (!IsSafeHyperlink(relationship.Uri))
                {
                    issues.Add(
                        "unsafe-hyperlink",
                        $"Hyperlink scheme '{(relationship.Uri.IsAbsoluteUri ? relationship.Uri.Scheme : string.Empty)}' is not allowed.",
                        WordCompatibilityIssueSeverity.Security);
                }
            }

            foreach (var pair in part.Parts)
            {
                queue.Enqueue(pair.OpenXmlPart);
            }
        }
    }

    /// <summary>
    /// Paragraphs and tables become blocks in body order. Section properties are skipped here
    /// without adding an issue, since ParseDocumentPresentation receives the body separately.
    /// </summary>
    private static WordDocumentGraph ParseBody(MainDocumentPart mainPart, Body body, IssueCollector issues)
    {
        var blocks = new List<WordBlock>();
        foreach (var child in body.ChildElements)
        {
            if (child is DocumentFormat.OpenXml.Wordprocessing.Paragraph paragraph)
            {
                blocks.Add(ParseParagraph(mainPart, paragraph, issues));
                continue;
            }

            if (child is DocumentFormat.OpenXml.Wordprocessing.Table table)
            {
                blocks.Add(ParseTable(mainPart, table, issues));
                continue;
            }

            if (child is SectionProperties)
            {
                continue;
            }

            issues.Add(
                "unsupported-body-content",
                $"Unsupported body element '{child.LocalName}' is present.",
                WordCompatibilityIssueSeverity.LossRisk);
            // The unsupported element's text is kept as a plain paragraph so it stays visible, and
            // elements with no text add no block. Either way the LossRisk issue already makes the
            // document ReadOnly.
            if (!string.IsNullOrEmpty(child.InnerText))
            {
                blocks.Add(new WordParagraph([new WordTextRun(child.InnerText)]));
            }
        }

        var graph = new WordDocumentGraph(blocks);
        // Runs after all blocks are collected so identifiers can be compared across the whole
        // body.
        InspectUniqueParagraphIdentifiers(graph, issues);
        return graph;
    }
}
