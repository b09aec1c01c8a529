/*
 * Defines the result types for opening and saving a Word document, an image inline, and an
 * IOException subtype for security failures.
 */
using System.IO.Compression;
using System.Numerics;
using System.Security.Cryptography;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using System.Windows.Documents;

namespace CalleVia.Models;

/// <summary>
/// An image inline carries its raw bytes, MIME-style content type, display size and an optional
/// description.
/// </summary>
public sealed record WordImage(ReadOnlyMemory<byte> Content, string ContentType,
    double Width, double Height, string? Description = null) : WordInline;

public sealed class WordDocumentOpenResult
{
    /// <summary>
    /// The raw package bytes are stored privately and exposed only internally, together with their
    /// SHA-256 hash, next to the parsed graph and the FlowDocument.
    /// </summary>
    private readonly byte[]? _sourcePackage;

    internal WordDocumentOpenResult(string sourcePath, DateTime lastWriteTimeUtc, byte[] sourcePackage,
        byte[] sourceSha256, WordDocumentGraph graph, FlowDocument flowDocument, WordCompatibilityReport compatibility)
    {
        SourcePath = sourcePath;
        LastWriteTimeUtc = lastWriteTimeUtc;
        _sourcePackage = sourcePackage;
        SourceSha256 = sourceSha256;
        Graph = graph;
        FlowDocument = flowDocument;
        Compatibility = compatibility;
    }

    public string SourcePath { get; }
    public DateTime LastWriteTimeUtc { get; }
    public WordDocumentGraph Graph { get; }
    public FlowDocument FlowDocument { get; }
    public WordCompatibilityReport Compatibility { get; }
    /// <summary>
    /// The null-forgiving operator relies on the constructor, which is the only place the field is
    /// set and takes a non-nullable array.
    /// </summary>
    internal byte[] SourcePackage => _sourcePackage!;
    internal byte[] SourceSha256 { get; }
}

/// <summary>
/// A save result carries the written file's path, timestamp and length, plus the reopened document.
/// </summary>
public sealed record WordDocumentSaveResult(string Path, DateTime LastWriteTimeUtc, long Length,
    WordDocumentOpenResult OpenedDocument);

/// <summary>
/// Because it derives from IOException, handlers written for general I/O errors also catch it.
/// </summary>
public sealed class WordDocumentSecurityException : IOException
{
    public WordDocumentSecurityException(string message) : base(message) { }
    public WordDocumentSecurityException(string message, Exception innerException) : base(message, innerException) { }
}
