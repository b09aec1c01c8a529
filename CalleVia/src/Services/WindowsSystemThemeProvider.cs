/*
 * Reports whether Windows apps use the dark theme and whether high contrast is on, and raises
 * ThemeStateChanged when related system settings change. The dark-theme flag is read from the
 * current user's registry each time it is accessed. The constructor subscribes to static system
 * events, which keep the instance referenced until Dispose unsubscribes.
 */
using System.Windows;
using Microsoft.Win32;

namespace CalleVia.Services;

internal sealed class WindowsSystemThemeProvider : ISystemThemeProvider
{
    private const string PersonalizeRegistryPath = @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize";
    private const string AppsUseLightThemeValue = "AppsUseLightTheme";
    private bool _disposed;

    public WindowsSystemThemeProvider()
    {
        SystemEvents.UserPreferenceChanged += OnUserPreferenceChanged;
        SystemParameters.StaticPropertyChanged += OnSystemParametersChanged;
    }

    public bool UsesDarkTheme
    {
        get
        {
            try
            {
                using var key = Registry.CurrentUser.OpenSubKey(PersonalizeRegistryPath);
                // A stored 0 means apps use dark mode; a missing key, a missing value, or a
                // non-integer value reads as light.
                return key?.GetValue(AppsUseLightThemeValue) is int value && value == 0;
            }
            catch (IOException)
            {
                return false;
            }
            catch (UnauthorizedAccessException)
            {
                return false;
            }
            catch (System.Security.SecurityException)
            {
                return false;
            }
        }
    }

    public bool IsHighContrast => SystemParameters.HighContrast;

    public event EventHandler? ThemeStateChanged;

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        SystemEvents.UserPreferenceChanged -= OnUserPreferenceChanged;
        SystemParameters.StaticPropertyChanged -= OnSystemParametersChanged;
        // Setting the flag makes any later Dispose call return early without unsubscribing a
        // second time.
        _disposed = true;
    }

    private void OnUserPreferenceChanged(object? sender, UserPreferenceChangedEventArgs e)
    {
        // Only these preference categories raise the event; other categories are ignored.
        if (e.Category is UserPreferenceCategory.General or
            UserPreferenceCategory.Color or
            UserPreferenceCategory.VisualStyle)
        {
            ThemeStateChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    private void OnSystemParametersChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // An empty or null property name signals that all static properties may have changed, so
        // it is treated like a HighContrast change.
        if (string.IsNullOrEmpty(e.PropertyName) || e.PropertyName == nameof(SystemParameters.HighContrast))
        {
            ThemeStateChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
