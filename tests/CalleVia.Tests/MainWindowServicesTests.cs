/*
 * Checks the window-level services without any UI: settings persistence through SettingsService,
 * tab bookkeeping in DocumentSessionManager, and reference notes that follow a tab when it is
 * saved under a new path. Each test instance owns a temporary folder that Dispose deletes
 * recursively.
 */
using CalleVia.Models;
using CalleVia.Services;

namespace CalleVia.Tests;

public sealed class MainWindowServicesTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("callevia-main-").FullName;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    [Fact]
    public async Task SettingsSurviveSaveAndLoad()
    {
        // The test never creates the "settings" subfolder. A second service pointed at the first
        // one's SettingsDirectory reads back what was saved.
        var service = new SettingsService(Path.Combine(_folder, "settings"));
        await service.SaveAsync(new AppSettings
        {
            Theme = ThemeVariant.Dark, ThemePalette = ThemePalette.Classic, TextZoomPercent = 130,
            RecentFiles = ["/a.md"], LastWorkspacePath = "/w", WindowLeft = 10,
        });

        var loaded = await new SettingsService(service.SettingsDirectory).LoadAsync();

        Assert.Equal((ThemeVariant.Dark, ThemePalette.Classic, 130, "/w", 10d),
            (loaded.Theme, loaded.ThemePalette, loaded.TextZoomPercent, loaded.LastWorkspacePath, loaded.WindowLeft));
        Assert.Equal(["/a.md"], loaded.RecentFiles);
        // A single file in the folder means the save left no temporary file behind.
        Assert.Single(Directory.GetFiles(service.SettingsDirectory));
    }

    [Fact]
    public async Task DamagedSettingsFileGivesDefaults()
    {
        var service = new SettingsService(_folder);
        await service.SaveAsync(new AppSettings { TextZoomPercent = 150 });
        string file = Assert.Single(Directory.GetFiles(_folder));
        // Cutting the JSON off mid-value makes the file unparsable. LoadAsync is expected to
        // return defaults, zoom 100 and the System theme, instead of throwing.
        await File.WriteAllTextAsync(file, "{ \"TextZoomPercent\": ");

        var loaded = await service.LoadAsync();

        Assert.Equal(100, loaded.TextZoomPercent);
        Assert.Equal(ThemeVariant.System, loaded.Theme);
    }

    [Fact]
    public void ClosingTabsShowsTheNeighbourAndTheLastLeavesNone()
    {
        var manager = new DocumentSessionManager();
        DocumentSession a = new(manager.CreateUntitledName()), b, c;
        manager.Add(a);
        // b is added without being activated, so c, added last, is the active tab.
        manager.Add(b = new DocumentSession(manager.CreateUntitledName()), activate: false);
        manager.Add(c = new DocumentSession(manager.CreateUntitledName()));
        Assert.Equal(["Untitled", "Untitled 2", "Untitled 3"], manager.Documents.Select(d => d.DisplayName));

        // Removing the inactive b returns the still-active c. Removing c returns its neighbour a,
        // and removing the last tab returns null.
        Assert.Same(c, manager.Remove(b));
        Assert.Same(a, manager.Remove(c));
        Assert.Null(manager.Remove(a));
        Assert.Empty(manager.Documents);
    }

    [Fact]
    public void OpenTabIsFoundUnderAnotherSpellingOfItsPath()
    {
        var manager = new DocumentSessionManager();
        var session = new DocumentSession("notes.md") { Path = Path.Combine(_folder, "Notes.md") };
        manager.Add(session);

        // The lookup is expected to resolve the .. segment and ignore case, so this spelling still
        // finds the tab.
        Assert.Same(session, manager.FindByPath(Path.Combine(_folder, "sub", "..", "NOTES.md")));
        Assert.Null(manager.FindByPath(Path.Combine(_folder, "other.md")));
    }

    [Fact]
    public void NotesFollowAnUntitledTabToItsSaveAsPath()
    {
        var store = new ReferenceNotesStore(_folder);
        var tab = new DocumentSession("Untitled");
        store.SetText(tab, "check the figures");
        tab.Path = Path.Combine(_folder, "report.md");

        // With no previous path, SavedAs moves the untitled tab's notes to its new path. A fresh
        // store over the same folder finds them there, so they were written to disk.
        store.SavedAs(tab, previousPath: null);

        var reopened = new DocumentSession("report.md") { Path = tab.Path };
        Assert.Equal("check the figures", new ReferenceNotesStore(_folder).GetText(reopened));
    }
}
