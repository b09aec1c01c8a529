using System.Windows;
using System.Windows.Threading;

namespace CalleVia;

/// <summary>
/// Provides application-wide hooks that outlive individual windows.
/// </summary>
public partial class App : Application
{
    /// <inheritdoc />
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // Subscribed after base startup so the handler covers every later dispatcher exception on
        // the UI thread.
        DispatcherUnhandledException += OnDispatcherUnhandledException;
    }

    /// <summary>Reports an exception instead of terminating the shared process silently.</summary>
    private static void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        _ = MessageBox.Show($"CalleVia ran into an unexpected problem.\n\n{e.Exception.Message}",
            "CalleVia", MessageBoxButton.OK, MessageBoxImage.Error);
        // Handled stays false, so the message appears and the exception still ends the process.
        e.Handled = false;
    }
}
