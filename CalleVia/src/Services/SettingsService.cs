using System.Text.Json;
using System.Text.Json.Serialization;
using CalleVia.Models;

namespace CalleVia.Services;

/// <summary>Loads and saves the user's <see cref="AppSettings"/> as a JSON file in the settings folder.</summary>
public sealed class SettingsService
{
    // The window position is NaN until the window has been placed once.
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals,
    };

    public SettingsService(string? settingsDirectory = null) =>
        SettingsDirectory = settingsDirectory ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CalleVia");

    public string SettingsDirectory { get; }

    private string SettingsPath => Path.Combine(SettingsDirectory, "settings.json");

    /// <summary>A missing, unreadable or damaged file gives the default settings, so start-up never fails on it.</summary>
    public async Task<AppSettings> LoadAsync()
    {
        try
        {
            await using FileStream stream = File.OpenRead(SettingsPath);
            return await JsonSerializer.DeserializeAsync<AppSettings>(stream, JsonOptions) ?? new AppSettings();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return new AppSettings();
        }
    }

    /// <summary>Writes through a temporary file, so a failed write leaves the previous settings in place.</summary>
    public async Task SaveAsync(AppSettings settings)
    {
        Directory.CreateDirectory(SettingsDirectory);
        string temp = SettingsPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            await using (FileStream stream = new(temp, FileMode.CreateNew, FileAccess.Write))
                await JsonSerializer.SerializeAsync(stream, settings, JsonOptions);
            File.Move(temp, SettingsPath, overwrite: true);
        }
        finally
        {
            File.Delete(temp);
        }
    }
}
