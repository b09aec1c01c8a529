/*
 * Picks starting folders for native file dialogs, accepting only plain drive-letter paths.
 * ResolveSafeDefaultDirectory tries the user profile, then Documents, then the root of the system
 * directory's drive, and returns null when none of them qualifies. ResolveDocumentDirectory
 * returns a document's containing folder under the same test. IsLocalDrivePath, which both rely
 * on, judges only the text of a path and never touches the disk.
 */
using System;
using System.IO;

namespace CalleVia.Services;

/// <summary>Keeps native file dialogs on local anchors instead of cloud-backed default folders.</summary>
internal static class FileDialogLocation
{
    internal static readonly Guid OpenDocumentClientGuid = new("A665ED13-08C3-4BF6-A8A7-344F56DA1AA4");
    internal static readonly Guid OpenFolderClientGuid = new("6BC9216C-E8EC-40CF-A63A-A084710F92F3");
    internal static readonly Guid SaveDocumentClientGuid = new("DF0138A1-B154-4479-9B78-0E4112DE273D");

    internal static string? ResolveSafeDefaultDirectory()
    {
        string? documents = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        string? userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        return ResolveSafeDefaultDirectory(documents, userProfile, Environment.SystemDirectory);
    }

    /// <summary>
    /// Callers pass the folders in; blank entries and entries without a drive letter are skipped,
    /// in the order profile then Documents.
    /// </summary>
    internal static string? ResolveSafeDefaultDirectory(string? documentsDirectory, string? userProfileDirectory, string? systemDirectory)
    {
        foreach (string? configured in new[] { userProfileDirectory, documentsDirectory })
        {
            if (IsLocalDrivePath(configured)) return configured!.Trim();
        }

        try
        {
            // Example: a system directory of C:\Windows\System32 yields C:\.
            string? systemRoot = string.IsNullOrWhiteSpace(systemDirectory) ? null : Path.GetPathRoot(systemDirectory.Trim());
            return IsLocalDrivePath(systemRoot) ? systemRoot : null;
        }
        catch (Exception exception) when (exception is ArgumentException or NotSupportedException) { return null; }
    }

    internal static string? ResolveDocumentDirectory(string? documentPath)
    {
        if (!IsLocalDrivePath(documentPath)) return null;
        try
        {
            // A document sitting at a drive root yields null, since GetDirectoryName of a root
            // such as C:\ returns null.
            string? directory = Path.GetDirectoryName(documentPath!.Trim());
            return IsLocalDrivePath(directory) ? directory : null;
        }
        catch (Exception exception) when (exception is ArgumentException or NotSupportedException) { return null; }
    }

    internal static bool IsLocalDrivePath(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return false;
        string trimmed = path.Trim();
        // UNC, extended-device, and device namespaces may be offline/network volumes or shell objects.
        if (trimmed.Length < 3 || !char.IsAsciiLetter(trimmed[0]) || trimmed[1] != ':') return false;
        // A separator must follow the colon, so drive-relative forms like C:Data are rejected
        // while C:\Data passes.
        if (trimmed[2] != Path.DirectorySeparatorChar && trimmed[2] != Path.AltDirectorySeparatorChar) return false;
        try { return Path.IsPathFullyQualified(trimmed); }
        catch (Exception exception) when (exception is ArgumentException or NotSupportedException) { return false; }
    }
}
