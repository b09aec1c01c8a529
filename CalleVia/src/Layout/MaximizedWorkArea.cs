/*
 * Keeps a maximized borderless window inside its monitor's work area. A hook on the window's
 * message loop rewrites the maximize bounds to the work area, relative to the monitor's origin.
 * When the window state or certain window messages change, an update is queued on the dispatcher.
 * That update sets the frame element's Margin so the frame fits inside the work area, or resets it
 * to zero when the window is not maximized. Only one update is pending at a time. Closed aborts
 * it, removes the hook and unsubscribes every handler.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;

namespace CalleVia.Layout;

internal sealed class MaximizedWorkArea
{
    private readonly Window _window;
    private readonly FrameworkElement _frame;
    private HwndSource? _source;
    private DispatcherOperation? _pendingUpdate;

    internal static void Attach(Window window, FrameworkElement frame)
    {
        // No reference is returned or stored; the instance stays reachable through the window
        // event handlers until Closed removes them.
        new MaximizedWorkArea(window, frame);
    }

    private MaximizedWorkArea(Window window, FrameworkElement frame)
    {
        _window = window;
        _frame = frame;
        window.SourceInitialized += SourceInitialized;
        window.StateChanged += StateChanged;
        window.Closed += Closed;
    }

    private void SourceInitialized(object? sender, EventArgs e)
    {
        // The window handle exists only once SourceInitialized has fired, so the hook can't be
        // installed earlier.
        _source = HwndSource.FromHwnd(new System.Windows.Interop.WindowInteropHelper(_window).Handle);
        _source?.AddHook(WindowMessage);
        QueueUpdate();
    }

    private void StateChanged(object? sender, EventArgs e) => QueueUpdate();

    private void Closed(object? sender, EventArgs e)
    {
        _pendingUpdate?.Abort();
        if (_source is { IsDisposed: false }) _source.RemoveHook(WindowMessage);
        _source = null;
        _window.SourceInitialized -= SourceInitialized;
        _window.StateChanged -= StateChanged;
        _window.Closed -= Closed;
    }

    private IntPtr WindowMessage(IntPtr hwnd, int message, IntPtr wparam, IntPtr lparam, ref bool handled)
    {
        switch (message)
        {
            // For this message, lparam points to a MinMaxInfo. Its maximize position and size are
            // replaced with the work area expressed relative to the monitor's top-left corner.
            case 0x0024 when lparam != IntPtr.Zero && TryGetMonitor(hwnd, out var monitorInfo):
                var minMax = Marshal.PtrToStructure<MinMaxInfo>(lparam)!;
                Int32Rect monitor = monitorInfo.Monitor.ToRect();
                Int32Rect relative = RelativeWorkArea(monitor, monitorInfo.Work.ToRect());
                minMax.MaxPosition = new NativePoint(relative.X, relative.Y);
                minMax.MaxSize = new NativePoint(relative.Width, relative.Height);
                // Writing the struct back is what makes the change take effect, because the
                // marshalled copy is separate from the native memory.
                Marshal.StructureToPtr(minMax, lparam, false);
                break;
            // These other messages only requeue an update while the window is maximized, and the
            // message is always left unhandled.
            case 0x001A or 0x0047 or 0x007E or 0x02E0 when _window.WindowState == WindowState.Maximized:
                QueueUpdate();
                break;
        }
        return IntPtr.Zero;
    }

    private void QueueUpdate()
    {
        // Calls are coalesced: nothing is queued before the source exists or while an update is
        // still pending, and Loaded priority lets the pending layout run first.
        if (_source is not null && _pendingUpdate is null)
            _pendingUpdate = _window.Dispatcher.BeginInvoke(DispatcherPriority.Loaded, UpdateFrame);
    }

    private void UpdateFrame()
    {
        // The pending marker is cleared first so that messages arriving during or after this
        // update can queue another one.
        _pendingUpdate = null;
        var insets = new Thickness();
        if (_window.WindowState == WindowState.Maximized && _source is { IsDisposed: false } source)
        {
            var origin = new NativePoint();
            if (!TryGetMonitor(source.Handle, out MonitorInfo monitor) ||
                !GetClientRect(source.Handle, out NativeRect client) ||
                !ClientToScreen(source.Handle, ref origin))
                return;
            // The client area is turned into screen pixels so it can be compared directly with the
            // monitor's work rectangle.
            var clientRect = new Int32Rect(origin.X, origin.Y,
                client.Right - client.Left, client.Bottom - client.Top);
            insets = ContentInsets(clientRect, monitor.Work.ToRect(), VisualTreeHelper.GetDpi(_window));
        }
        if (_frame.Margin != insets)
            _frame.SetCurrentValue(FrameworkElement.MarginProperty, insets);
    }

    /// <summary>
    /// Example: monitor (1920,0) and work (1920,0,1920,1040) give (0,0,1920,1040).
    /// </summary>
    internal static Int32Rect RelativeWorkArea(Int32Rect monitor, Int32Rect work) =>
        new(work.X - monitor.X, work.Y - monitor.Y, work.Width, work.Height);

    /// <summary>
    /// Overhang is measured in physical pixels and divided by the DPI scale to get
    /// device-independent units. Example: client (-8,-8,1936,1056) with work (0,0,1920,1040) gives
    /// 8 on each side, which becomes about 5.33 at a scale of 1.5. Negative overhang is clamped to
    /// zero.
    /// </summary>
    internal static Thickness ContentInsets(Int32Rect client, Int32Rect work, DpiScale dpi) => new(
        Math.Max(0, work.X - client.X) / dpi.DpiScaleX,
        Math.Max(0, work.Y - client.Y) / dpi.DpiScaleY,
        Math.Max(0, client.X + client.Width - work.X - work.Width) / dpi.DpiScaleX,
        Math.Max(0, client.Y + client.Height - work.Y - work.Height) / dpi.DpiScaleY);

    private static bool TryGetMonitor(IntPtr hwnd, out MonitorInfo info)
    {
        // The Size field has to be set before the native call.
        info = new MonitorInfo { Size = Marshal.SizeOf<MonitorInfo>() };
        IntPtr monitor = MonitorFromWindow(hwnd, 2);
        // A lookup that succeeds but reports an empty work area is still treated as failure.
        return monitor != IntPtr.Zero && GetMonitorInfoW(monitor, ref info) &&
            info.Work.Right > info.Work.Left && info.Work.Bottom > info.Work.Top;
    }

    [DllImport("user32.dll")]
    private static extern IntPtr MonitorFromWindow(IntPtr hwnd, uint flags);

    [DllImport("user32.dll", ExactSpelling = true)]
    private static extern bool GetMonitorInfoW(IntPtr monitor, ref MonitorInfo info);

    [DllImport("user32.dll")]
    private static extern bool GetClientRect(IntPtr hwnd, out NativeRect rect);

    [DllImport("user32.dll")]
    private static extern bool ClientToScreen(IntPtr hwnd, ref NativePoint point);

    private struct NativePoint
    {
        public int X;
        public int Y;
        public NativePoint(int x, int y) { X = x; Y = y; }
    }

    private struct NativeRect
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
        public readonly Int32Rect ToRect() => new(Left, Top, Right - Left,
            Bottom - Top);
    }

    /// <summary>
    /// The field order follows the native structure, because marshalling copies it in declaration
    /// order.
    /// </summary>
    private struct MinMaxInfo
    {
        public NativePoint Reserved;
        public NativePoint MaxSize;
        public NativePoint MaxPosition;
        public NativePoint MinTrackSize;
        public NativePoint MaxTrackSize;
    }

    private struct MonitorInfo
    {
        public int Size;
        public NativeRect Monitor;
        public NativeRect Work;
        public uint Flags;
    }
}
