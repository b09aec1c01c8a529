/*
 * Works out the release number shown to users once, from the assembly's attributes, and holds the
 * saved user preferences with their defaults. ProductVersion is computed when the type is first
 * used. It prefers the informational version with any '+' metadata suffix cut off, and falls back
 * to the assembly version. AppSettings is a plain property bag whose initializers give a new
 * instance its defaults.
 */
namespace CalleVia.Models;

using System.Reflection;

public static class ApplicationProductInfo
{
    // Single source of truth for the user-visible, dotted release number.
    public static string ProductVersion { get; } = ResolveProductVersion(
        typeof(ApplicationProductInfo).Assembly
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion,
        typeof(ApplicationProductInfo).Assembly.GetName().Version);

    public static string DisplayVersion => $"Version {ProductVersion}";

    /// <summary>
    /// Examples: "1.4.2+abc123" gives "1.4.2"; a null informational version with Version(2, 5, 1,
    /// 0) gives "2.5.1"; both null gives "unavailable".
    /// </summary>
    internal static string ResolveProductVersion(string? informationalVersion, Version? assemblyVersion)
    {
        if (!string.IsNullOrWhiteSpace(informationalVersion))
        {
            var text = informationalVersion.Trim();
            int metadataStart = text.IndexOf('+');
            if (metadataStart >= 0)
                text = text[..metadataStart].TrimEnd();
            // A value made only of metadata, such as "+abc", trims to empty here and falls through
            // to the assembly version.
            if (text.Length > 0)
                return text;
        }
        if (assemblyVersion is null)
            return "unavailable";
        // Build is -1 for a Version built from two components, and ToString(3) would throw then,
        // so only major.minor is printed.
        return assemblyVersion.Build >= 0
            ? assemblyVersion.ToString(3)
            : assemblyVersion.ToString(2);
    }
}

/// <summary>User preferences.</summary>
public sealed class AppSettings
{
    public const int CurrentSchemaVersion = 2;

    /// <summary>
    /// A new instance carries the current schema number, 2, unless a stored value overwrites it.
    /// </summary>
    public int SchemaVersion { get; set; } = CurrentSchemaVersion;
    public ThemeVariant Theme { get; set; } = ThemeVariant.System;
    public ThemePalette? ThemePalette { get; set; }
    public EditorMode EditorMode { get; set; } = EditorMode.Visual;
    public bool IsSidebarVisible { get; set; }
    public bool IsNotesPanelVisible { get; set; }
    public bool NotesOnLeft { get; set; }
    public double NotesLeftWidth { get; set; } = 272d;
    public double NotesRightWidth { get; set; } = 272d;
    public bool IsOutlinePanelVisible { get; set; } = true;
    public double SidebarWidth { get; set; } = 272d;
    public bool AutoSave { get; set; }
    public bool IsTypingAssistanceEnabled { get; set; }
    public int TextZoomPercent { get; set; } = 100;
    public List<string> RecentFiles { get; set; } = [];
    public List<string> LastExportFormats { get; set; } = [];
    public string? LastWorkspacePath { get; set; }
    /// <summary>
    /// Left and top default to NaN rather than a coordinate, so a fresh instance holds no stored
    /// window position.
    /// </summary>
    public double WindowLeft { get; set; } = double.NaN;
    public double WindowTop { get; set; } = double.NaN;
    public double WindowWidth { get; set; } = 1280d;
    public double WindowHeight { get; set; } = 820d;
    public bool IsMaximized { get; set; }
}
