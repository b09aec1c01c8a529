// One window with the real composer: the controller and its view, hosted by FolderComposerHost
// (a plain stand-in for a mail program and its server, see that file).
using System.Windows;
using CalleVia.Email.Composer;

internal static class Program
{
    [STAThread]
    private static void Main(string[] args)
    {
        var folder = args.Length > 0 ? args[0] : Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CalleVia", "ComposerExample");
        var host = new FolderComposerHost(folder);
        var app = new Application();
        var window = new Window { Title = "Composer example: " + folder, Width = 900, Height = 700 };
        var controller = new EmailComposerController(host.OpenLatestDraft(), host);
        var saved = false;
        window.Content = controller.Surface;
        window.Loaded += async (_, _) => await controller.InitializeAsync();
        // Unsaved edits are saved before the window goes.
        window.Closing += async (_, closing) =>
        {
            if (saved || !controller.HasUnpersistedChanges)
                return;
            closing.Cancel = true;
            await controller.SaveDraftAsync();
            saved = true;
            window.Close();
        };
        app.Run(window);
    }
}
