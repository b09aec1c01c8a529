/*
 * Holds a fixed table of six document format definitions and answers lookups by format value, by
 * path and by extension. The table is built once in static initializers and projected into two
 * dictionaries: one keyed by format, and one keyed by extension that ignores case. Path lookups
 * extract the extension, give it a leading dot and query the extension dictionary. The Word
 * extensions listed separately are never in that dictionary, so they resolve to no format and are
 * detected only through the explicitly-unsupported checks.
 */
using System.Collections.ObjectModel;
using System.IO;
using CalleVia.Models;

namespace CalleVia.Services;

using DocumentFormat = CalleVia.Models.DocumentFormat;

/// <summary>Closed registry of supported and explicitly unsupported document formats.</summary>
public static class DocumentFormatRegistry
{
    /// <summary>
    /// Static initializers run in textual order, so this table must stay above the two dictionaries
    /// built from it. Moved below them, it would still be null while they are built and the type
    /// initializer would fail. List order is the order exposed by Formats.
    /// </summary>
    private static readonly ReadOnlyCollection<DocumentFormatDefinition> RegisteredFormats =
        Array.AsReadOnly(
        [
            CreateDefinition(
                DocumentFormat.Markdown,
                "Markdown",
                ".md",
                [".md", ".markdown", ".mdown", ".mkd"],
                isText: true,
                DocumentStorageKind.Text,
                DocumentEditorKind.Markup,
                new DocumentFormatCapabilities(true, true, true, true, true)),
            CreateDefinition(
                DocumentFormat.PlainText,
                "Plain text",
                ".txt",
                [".txt"],
                isText: true,
                DocumentStorageKind.Text,
                DocumentEditorKind.PlainText,
                new DocumentFormatCapabilities(true, true, true, false, true)),
            CreateDefinition(
                DocumentFormat.WordOpenXml,
                "Word document",
                ".docx",
                [".docx"],
                isText: false,
                DocumentStorageKind.Package,
                DocumentEditorKind.FlowDocument,
                new DocumentFormatCapabilities(true, true, false, false, false)),
            CreateDefinition(
                DocumentFormat.Pdf,
                "PDF document",
                ".pdf",
                [".pdf"],
                isText: false,
                DocumentStorageKind.PagedBinary,
                DocumentEditorKind.PagedCanvas,
                new DocumentFormatCapabilities(true, true, false, false, false)),
            CreateDefinition(
                DocumentFormat.Html,
                "HTML document",
                ".html",
                [".html", ".htm"],
                isText: false,
                DocumentStorageKind.WebMarkup,
                DocumentEditorKind.Html,
                new DocumentFormatCapabilities(true, true, true, true, false)),
            CreateDefinition(
                DocumentFormat.EmailRfc822,
                "Email message",
                ".eml",
                [".eml"],
                isText: false,
                DocumentStorageKind.MimeMessage,
                DocumentEditorKind.Email,
                new DocumentFormatCapabilities(true, true, true, false, false))
        ]);

    /// <summary>
    /// ToDictionary throws on a repeated key, so each format value may appear only once in the
    /// table. A duplicate fails the type initializer on first use of the class.
    /// </summary>
    private static readonly IReadOnlyDictionary<DocumentFormat, DocumentFormatDefinition> FormatsByKind =
        RegisteredFormats.ToDictionary(definition => definition.Format);

    /// <summary>
    /// Flattens each definition into one entry per extension, so ".htm" and ".html" both map to the
    /// HTML definition. With the ignore-case comparer, ".MD" finds Markdown. An extension listed
    /// twice, even in different case, throws while the class initializes. Only the Extensions lists
    /// are indexed, not the default extension.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, DocumentFormatDefinition> FormatsByExtension =
        RegisteredFormats
            .SelectMany(definition => definition.Extensions
                .Select(extension => new
                {
                    Extension = extension,
                    Definition = definition
                }))
            .ToDictionary(
                pair => pair.Extension,
                pair => pair.Definition,
                StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// These are in no definition's Extensions list, so TryGetForPath returns false for "a.doc"
    /// while IsExplicitlyUnsupportedPath returns true.
    /// </summary>
    private static readonly ReadOnlyCollection<string> UnsupportedWordExtensions =
        Array.AsReadOnly([".doc", ".docm"]);

    /// <summary>All supported file-open formats in deterministic discovery order.</summary>
    public static IReadOnlyList<DocumentFormatDefinition> Formats => RegisteredFormats;

    /// <summary>Word extensions intentionally not routed to the OPC opener.</summary>
    public static IReadOnlyList<string> ExplicitlyUnsupportedExtensions => UnsupportedWordExtensions;

    /// <summary>Returns the descriptor for a closed format value.</summary>
    /// <exception cref="ArgumentOutOfRangeException">The format is not registered.</exception>
    public static DocumentFormatDefinition Get(DocumentFormat format)
    {
        // Returns the same definition instance on every call, because the dictionary holds the
        // objects created once in the table.
        if (FormatsByKind.TryGetValue(format, out var definition))
        {
            return definition;
        }

        // Reached only for a value missing from the table, such as an integer cast to
        // DocumentFormat that names no member.
        throw new ArgumentOutOfRangeException(
            nameof(format),
            format,
            "The document format is not registered.");
    }

    /// <summary>Whether a path maps to exactly one supported document format.</summary>
    public static bool IsSupportedPath(string? path) => TryGetForPath(path, out _);

    /// <summary>Attempts to resolve a supported format from a file path or extension.</summary>
    public static bool TryGetFormat(string? path, out DocumentFormat format)
    {
        if (TryGetForPath(path, out var definition))
        {
            format = definition!.Format;
            return true;
        }

        // The out value has meaning only when the method returns true.
        format = default;
        return false;
    }

    /// <summary>Attempts to resolve the descriptor for a supported document path.</summary>
    public static bool TryGetForPath(
        string? path,
        out DocumentFormatDefinition? definition)
    {
        // Null, empty and whitespace paths are rejected before extension extraction.
        if (string.IsNullOrWhiteSpace(path))
        {
            definition = null;
            return false;
        }

        try
        {
            // For "notes.MD" the extension is ".MD", which matches Markdown case-insensitively. A
            // path with no extension yields an empty string and resolves to no format.
            return TryGetByExtension(System.IO.Path.GetExtension(path), out definition);
        }
        catch (ArgumentException)
        {
            // An ArgumentException from extension extraction is reported as an unsupported path
            // instead of being propagated.
            definition = null;
            return false;
        }
    }

    /// <summary>Attempts to resolve a format from a case-insensitive file extension.</summary>
    public static bool TryGetByExtension(
        string? extension,
        out DocumentFormatDefinition? definition)
    {
        var normalized = NormalizeExtension(extension);
        // Callers may pass "md", ".md" or " md "; all normalize to ".md" before the lookup.
        if (normalized != null && FormatsByExtension.TryGetValue(normalized, out var found))
        {
            definition = found;
            return true;
        }

        definition = null;
        return false;
    }

    /// <summary>Identifies legacy/macro Word extensions that must not be treated as OPC.</summary>
    public static bool IsExplicitlyUnsupportedPath(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return false;
        }

        try
        {
            // Uses the same extraction and normalization as TryGetForPath, so "Report.DOCM" yields
            // ".DOCM" and matches.
            return IsExplicitlyUnsupportedExtension(
                System.IO.Path.GetExtension(path));
        }
        catch (ArgumentException)
        {
            return false;
        }
    }

    /// <summary>Identifies an explicitly unsupported Word extension.</summary>
    public static bool IsExplicitlyUnsupportedExtension(string? extension)
    {
        var normalized = NormalizeExtension(extension);
        // Matching ignores case, consistent with the extension dictionary.
        return normalized != null &&
            UnsupportedWordExtensions.Contains(normalized, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Exposes the extension array only through a read-only wrapper.
    /// </summary>
    private static DocumentFormatDefinition CreateDefinition(
        DocumentFormat format,
        string displayName,
        string defaultExtension,
        string[] extensions,
        bool isText,
        DocumentStorageKind storageKind,
        DocumentEditorKind editorKind,
        DocumentFormatCapabilities capabilities)
    {
        return new DocumentFormatDefinition(
            format,
            displayName,
            defaultExtension,
            Array.AsReadOnly(extensions),
            isText,
            storageKind,
            editorKind,
            capabilities);
    }

    private static string? NormalizeExtension(string? extension)
    {
        if (string.IsNullOrWhiteSpace(extension))
        {
            return null;
        }

        var trimmed = extension.Trim();
        // Trims whitespace and adds a dot when it is missing. Case is left unchanged because every
        // lookup ignores case. Null, empty or whitespace input returns null.
        return trimmed.StartsWith('.') ? trimmed : "." + trimmed;
    }
}
