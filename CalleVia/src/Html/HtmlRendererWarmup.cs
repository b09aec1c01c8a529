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
        // Unobserved fire-and-forget.
        _ = TakeUnusedHost()?.DisposeAsync();
        _lifetime.Dispose();
    }
}

/// <summary>Immutable process-memory reading used to derive per-resource budgets.</summary>
internal readonly record struct HtmlResourceMemorySnapshot(
    long EffectiveMemoryLimitBytes,
    long CurrentMemoryLoadBytes,
    long HighMemoryLoadThresholdBytes,
    bool Is64BitProcess);

/// <summary>
/// Per-resource ceilings derived from a snapshot: compressed bytes and decoded pixels
/// are both capped.
/// </summary>
internal readonly record struct HtmlResourceMemoryBudget(
    long MaximumCompressedBytes,
    long MaximumDecodedPixels);

/// <summary>Pure policy object so the memory accounting is testable without WebView.</summary>
internal sealed class HtmlAdaptiveResourceBudgetPolicy
{
    internal const long Mebibyte = 1024L * 1024L;
    internal const long Gibibyte = 1024L * Mebibyte;

    public HtmlResourceMemoryBudget Calculate(HtmlResourceMemorySnapshot snapshot)
    {
        // A limit of zero or less means memory could not be read, so 8 GiB is assumed.
        var effective = snapshot.EffectiveMemoryLimitBytes > 0
            ? snapshot.EffectiveMemoryLimitBytes
            : 8L * Gibibyte;
        // A 32-bit process is capped at 2 GiB regardless of the observed memory.
        if (!snapshot.Is64BitProcess)
            effective = Math.Min(effective, 2L * Gibibyte);
        // When no high-load threshold is reported, the effective limit is used instead.
        var high = snapshot.HighMemoryLoadThresholdBytes > 0
            ? snapshot.HighMemoryLoadThresholdBytes
            : effective;
        var available = Math.Max(0L, high - Math.Max(0L, snapshot.CurrentMemoryLoadBytes));
        // Little headroom shrinks the budgets. Under 512 MiB free they drop to fixed floors, and
        // under 2 GiB free they are halved.
        var reserveDivisor = available < 512L * Mebibyte ? 4 :
                             available < 2L * Gibibyte ? 2 : 1;

        // The per-tab share is 1/256 of the limit, kept within 96–512 MiB. For example, 16 GiB
        // gives 64 MiB, which is raised to 96 MiB. A 32-bit process is fixed at 96 MiB.
        var perTab = Math.Clamp(effective / 256L, 96L * Mebibyte, snapshot.Is64BitProcess ? 512L * Mebibyte : 96L * Mebibyte);
        // A divisor of 4 fixes compressed bytes at 16 MiB. Otherwise the result is at least 32
        // MiB, e.g. 96 / 2 = 48 MiB.
        var maximumCompressed = reserveDivisor == 4 ? 16L * Mebibyte :
                                Math.Max(32L * Mebibyte, perTab / reserveDivisor);
        // Decoded pixels scale with the total memory tier and the same headroom
        // divisor as the byte budget.
        var pixelTier = effective >= 64L * Gibibyte ? 800_000_000L :
                        effective >= 24L * Gibibyte ? 400_000_000L : 200_000_000L;
        // The same tiers apply to pixels. A divisor of 4 gives 16 million, and 200 million / 2
        // gives 100 million, never less than 50 million.
        var maximumPixels = reserveDivisor == 4
            ? 16_000_000L
            : Math.Max(50_000_000L, pixelTier / reserveDivisor);
        return new(maximumCompressed, maximumPixels);
    }
}
