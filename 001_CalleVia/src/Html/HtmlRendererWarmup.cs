using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Microsoft.Web.WebView2.Core;

namespace CalleVia.Html;

/// <summary>One unused renderer-process warmup slot.</summary>
internal sealed class HtmlRendererWarmup : IDisposable
{
    private readonly Panel _owner;
    private readonly CancellationTokenSource _lifetime;
    private readonly Grid _slot;
    private IHtmlWebViewHost? _spare;
    private bool _unavailable;
    private bool _disposed;

    public HtmlRendererWarmup(Panel owner)
    {
        _owner = owner;
        _lifetime = new CancellationTokenSource();
        // The slot is a 1×1 invisible, non-interactive box, so the renderer can initialize in the
        // visual tree without showing itself or taking input.
        _slot = new Grid
        {
            Width = 1,
            Height = 1,
            Opacity = 0,
            IsHitTestVisible = false,
            Focusable = false,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            ClipToBounds = true
        };
    }

    /// <summary>
    /// Creates one unused renderer initialized with a default security session.
    /// Runtime or COM failure disables speculative retries for the session.
    /// </summary>
    internal async Task PrepareAsync()
    {
        if (_disposed || _spare != null || _unavailable)
            return;
        IHtmlWebViewHost? host = null;
        try
        {
            host = new WebView2HtmlHost();
            // The host is recorded as the spare before the await, so a CreateView call made during
            // initialization can take it.
            _spare = host;
            KeyboardNavigation.SetTabNavigation(_slot, KeyboardNavigationMode.None);
            Panel.SetZIndex(_slot, -1);
            _owner.Children.Add(_slot);
            _slot.Children.Add(host.Surface);
            await host.InitializeAsync(new HtmlWebViewSecuritySession(), _lifetime.Token).ConfigureAwait(true);
        }
        catch (Exception ex) when (ex is OperationCanceledException or COMException or InvalidOperationException
            or WebView2RuntimeNotFoundException or DllNotFoundException or UnauthorizedAccessException
            or IOException or TypeInitializationException or BadImageFormatException or ArgumentException)
        {
            // Creating the host failed, so the runtime cannot be used and no later warmup is
            // tried.
            if (host is null)
            {
                _unavailable = true;
                return;
            }
            // Cleanup happens only while the host is still the spare. If a view already took it,
            // that view owns it and disposes it.
            if (ReferenceEquals(_spare, host))
            {
                _unavailable = true;
                TakeUnusedHost();
                await host.DisposeAsync().ConfigureAwait(true);
            }
        }
    }

    /// <summary>
    /// A ready view owning the warmed surface, or a cold one.
    /// </summary>
    internal HtmlEditorView CreateView()
        => new HtmlEditorView(TakeUnusedHost() ?? new WebView2HtmlHost());

    private IHtmlWebViewHost? TakeUnusedHost()
    {
        var host = _spare;
        _spare = null;
        // Removing the surface from the slot detaches it before a new view adds it to its own host
        // grid.
        if (host is not null)
        {
            _slot.Children.Remove(host.Surface);
            _owner.Children.Remove(_slot);
        }
        return host;
    }

    public void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;
        // Cancelling first stops any initialization still running before the spare is removed.
        _lifetime.Cancel();
        var host = TakeUnusedHost();
        // Unobserved fire-and-forget.
        _ = host?.DisposeAsync();
        _lifetime.Dispose();
    }
}
