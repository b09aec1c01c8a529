/*
 * Declares a private nested record that pairs a parsed document graph with its compatibility
 * report inside the partial service class.
 */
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
    /// As a positional record it compares by value over both members and can be deconstructed into
    /// graph and report.
    /// </summary>
    private sealed record ParsedPackage(WordDocumentGraph Graph, WordCompatibilityReport Compatibility);
}
