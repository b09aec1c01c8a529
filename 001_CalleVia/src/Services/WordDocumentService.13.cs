using System.IO.Packaging;
using System.Security.Cryptography;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using CalleVia.Models;

namespace CalleVia.Services;

public sealed partial class WordDocumentService
{
    /// <summary>
    /// In-memory save result: package bytes with their SHA-256 hash and write time, kept alongside
    /// the graph and compatibility report.
    /// </summary>
    private sealed record PreparedSave(
        byte[] PackageBytes,
        byte[] Sha256,
        DateTime LastWriteTimeUtc,
        WordDocumentGraph Graph,
        WordCompatibilityReport Compatibility);

    /// <summary>
    /// Result of parsing a package: document graph plus its compatibility report.
    /// </summary>
    private sealed record ParsedPackage(WordDocumentGraph Graph, WordCompatibilityReport Compatibility);
}
