using System.Windows;
using Microsoft.Win32;
namespace CalleVia.Services;
/// <summary>
/// Disposable because it listens for system theme changes; ThemeStateChanged is raised when dark
/// mode or high contrast changes.
/// </summary>
public interface ISystemThemeProvider : IDisposable
{
    bool UsesDarkTheme { get; }
    bool IsHighContrast { get; }
    event EventHandler? ThemeStateChanged;
}
